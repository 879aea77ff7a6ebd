/*
 * Dialog for editing material profiles on a list of cloned entries, written back to the store only
 * when "Fertig" is clicked. The list box shows the names, and the form shows one profile's
 * numbers. _shown records which entry the form belongs to. On every selection change, Store first
 * copies the form text into that entry and then Show loads the newly selected one. Rebuilding the
 * list resets _shown to -1, so the selection events it raises cannot write stale form text into
 * the wrong entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AssWin
{
    /// <summary>Manage material profiles and their cutting speed.</summary>
    internal class MaterialEditorWindow : Window
    {
        /// <summary>
        /// Kept index-for-index with the list box items; FillList rebuilds the list box from this
        /// list.
        /// </summary>
        private readonly List<Mat> _items;
        private readonly ListBox _list = new();
        /// <summary>
        /// Index of the entry whose values are in the form, or -1 while no entry is bound; Store
        /// does nothing while it is out of range.
        /// </summary>
        private int _shown = -1;
        private readonly TextBox _name = new(), _speed = new(), _bridge = new(),
                                 _frame = new(), _bleed = new(), _clean = new();

        /// <summary>
        /// Set only in Save_Click, to the name of the profile that was selected when the dialog was
        /// confirmed.
        /// </summary>
        public string SelectedName { get; private set; } = "";

        public MaterialEditorWindow(string current)
        {
            _items = MaterialStore.Items.Select(m => m.Clone()).ToList();
            Title = "Materialprofile & Schnittgeschwindigkeiten";
            Width = 700; Height = 440;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var dock = new DockPanel { Margin = new Thickness(10) };

            var bottom = new StackPanel { Orientation = Orientation.Horizontal,
                                          HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "Fertig", Width = 90, Padding = new Thickness(4), IsDefault = true };
            var cancel = new Button { Content = "Abbrechen", Width = 90, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(4), IsCancel = true };
            ok.Click += Save_Click;
            bottom.Children.Add(ok); bottom.Children.Add(cancel);
            DockPanel.SetDock(bottom, Dock.Bottom);
            dock.Children.Add(bottom);

            // Left: profile list + buttons
            var left = new DockPanel { Width = 250, Margin = new Thickness(0, 0, 14, 0) };
            var profBtns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            profBtns.Children.Add(Btn("Neu", NewMat));
            profBtns.Children.Add(Btn("Löschen", DeleteMat));
            profBtns.Children.Add(Btn("Standard laden", ResetMat));
            DockPanel.SetDock(profBtns, Dock.Bottom);
            left.Children.Add(profBtns);
            var lbl = new TextBlock { Text = "Profile", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(lbl, Dock.Top);
            left.Children.Add(lbl);
            left.Children.Add(_list);
            DockPanel.SetDock(left, Dock.Left);
            dock.Children.Add(left);

            // Right: detail form
            var grid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Top };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Row(grid, "Profilname:", _name, "");
            Row(grid, "Schnittgeschwindigkeit:", _speed, "mm/s");
            Row(grid, "Stegbreite (Reglerwert):", _bridge, "");
            Row(grid, "Randzugabe (Rahmen):", _frame, "mm");
            Row(grid, "Überlappung (Bleed):", _bleed, "");
            Row(grid, "Detail-Bereinigung:", _clean, "");
            dock.Children.Add(grid);

            Content = dock;

            // FindIndex gives -1 for an unknown name, and Math.Max turns that into 0, so the first
            // profile is preselected; the handler is attached afterwards, so Show is called
            // directly for the initial entry.
            FillList(Math.Max(0, _items.FindIndex(m => m.Name == current)));
            // Store must run before Show, or the edits made to the previous entry would be
            // overwritten by the next entry's values.
            _list.SelectionChanged += (_, _) => { Store(); Show(_list.SelectedIndex); };
            Show(_list.SelectedIndex);
            Loc.Track(this);
        }

        private static Button Btn(string t, Action a)
        {
            var b = new Button { Content = t, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(8, 3, 8, 3) };
            b.Click += (_, _) => a();
            return b;
        }

        private void FillList(int sel)
        {
            _shown = -1;
            _list.Items.Clear();
            foreach (var m in _items) _list.Items.Add(m.Name);
            // The index is clamped into range, so asking for 7 with 5 profiles selects index 4.
            _list.SelectedIndex = _items.Count == 0 ? -1 : Math.Clamp(sel, 0, _items.Count - 1);
        }

        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// A comma is accepted as the decimal separator, so "2,5" reads as 2.5; negative or
        /// unparsable text returns def, which keeps the profile's previous value.
        /// </summary>
        private static double P(TextBox t, double def)
        {
            return double.TryParse(t.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out double v) && v >= 0 ? v : def;
        }

        /// <summary>
        /// For an index out of range, the fields keep their old text and _shown stays out of range,
        /// so a later Store ignores them.
        /// </summary>
        private void Show(int i)
        {
            _shown = -1;
            if (i >= 0 && i < _items.Count)
            {
                var m = _items[i];
                _name.Text = m.Name; _speed.Text = F(m.Speed); _bridge.Text = F(m.Bridge);
                _frame.Text = F(m.Frame); _bleed.Text = F(m.Bleed); _clean.Text = F(m.Clean);
            }
            _shown = i;
        }

        private void Store()
        {
            if (_shown < 0 || _shown >= _items.Count) return;
            var m = _items[_shown];
            string nm = _name.Text.Trim();
            // A name is taken only if it is non-empty and not used by another profile; otherwise
            // the old name stays.
            if (nm.Length > 0 && !_items.Where((_, k) => k != _shown).Any(x => x.Name == nm)) m.Name = nm;
            // Speed never falls below 1, so an entry of "0" is stored as 1.
            m.Speed = Math.Max(1, P(_speed, m.Speed));
            m.Bridge = P(_bridge, m.Bridge);
            m.Frame = P(_frame, m.Frame);
            m.Bleed = P(_bleed, m.Bleed);
            m.Clean = P(_clean, m.Clean);
            if (_list.Items.Count > _shown && (string)_list.Items[_shown]! != m.Name)
            {
                // Replacing the selected entry clears the selection, so it is selected again.
                int i = _shown; bool selected = _list.SelectedIndex == i;
                _list.Items[i] = m.Name;
                if (selected) _list.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Uses the selected profile, or the first default when none is selected, as a template,
        /// and appends a copy with an unused name: the base name from Loc.T, then that name with 2,
        /// 3 and so on appended.
        /// </summary>
        private void NewMat()
        {
            // Saves the current form first, because FillList resets _shown and the pending edits
            // would otherwise be lost.
            Store();
            int sel = _list.SelectedIndex;
            var m = (sel >= 0 && sel < _items.Count ? _items[sel] : MaterialStore.Defaults()[0]).Clone();
            string baseName = Loc.T("Neues Profil"), n = baseName;
            int k = 2;
            while (_items.Any(x => x.Name == n)) n = $"{baseName} {k++}";
            m.Name = n;
            _items.Add(m);
            FillList(_items.Count - 1);
            Show(_items.Count - 1);
        }

        private void DeleteMat()
        {
            int i = _list.SelectedIndex;
            // Keeps at least one profile, and does nothing when nothing is selected.
            if (i < 0 || _items.Count <= 1) return;
            // Unbinding the form before removal prevents its text from being stored into the entry
            // that moves up into index i; edits to the deleted entry are discarded.
            _shown = -1;
            _items.RemoveAt(i);
            // Deleting the last of four entries (i=3) selects the new last index, 2.
            FillList(Math.Min(i, _items.Count - 1));
            Show(_list.SelectedIndex);
        }

        private void ResetMat()
        {
            if (MessageBox.Show(this, "Alle Profile auf die Standardprofile zurücksetzen? Eigene Profile gehen verloren.",
                                "Materialprofile", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Unsaved edits are discarded, and nothing reaches the store until Save_Click runs.
            _items.Clear();
            _items.AddRange(MaterialStore.Defaults());
            FillList(0);
            Show(0);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Store();
            int i = _list.SelectedIndex;
            // Falls back to the first profile when nothing is selected.
            SelectedName = i >= 0 && i < _items.Count ? _items[i].Name : _items[0].Name;
            // Runs after Store, so the form's last edits are included in what is saved.
            MaterialStore.Save(_items);
            DialogResult = true;
        }

        /// <summary>
        /// Appends one auto-height row with the label in column 0 and the box in column 1; a box
        /// without a unit is widened from 90 to 260 because it has no unit text beside it.
        /// </summary>
        private static void Row(Grid grid, string label, TextBox box, string unit)
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            Grid.SetRow(l, r); grid.Children.Add(l);
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            box.Width = unit == "" ? 260 : 90;
            box.Padding = new Thickness(3);
            p.Children.Add(box);
            if (unit != "") p.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(6, 0, 0, 0),
                                                           VerticalAlignment = System.Windows.VerticalAlignment.Center, Opacity = .7 });
            Grid.SetRow(p, r); Grid.SetColumn(p, 1); grid.Children.Add(p);
        }
    }
}
