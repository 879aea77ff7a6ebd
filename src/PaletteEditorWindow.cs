/*
 * Edits the colour palettes as working copies and writes them back only on save. The constructor
 * copies PaletteStore.Palettes into Pal objects. The list on the left shows their names, and the
 * grid on the right shows the rows of the selected palette. Each button changes _items and then
 * calls FillList, which rebuilds the list and chooses the selection; that selection change reloads
 * the grid through ShowRows. Any open grid edit is committed before rows or ItemsSource change.
 * Save_Click checks and normalises the colours, hands them to PaletteStore.Save and closes. Cancel
 * simply drops the copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AssWin
{
    /// <summary>Manage colour palettes: names and colours (name + hex).</summary>
    internal class PaletteEditorWindow : Window
    {
        /// <summary>
        /// Rows is observable, so adding or removing a colour shows in the grid at once.
        /// </summary>
        private sealed class Pal
        {
            public string Name = "";
            public ObservableCollection<ColorRow> Rows = new();
        }

        /// <summary>
        /// The names and RGB of the computed layers; only TakeLayers reads them.
        /// </summary>
        private readonly List<(string Name, int R, int G, int B)> _layers;
        private readonly List<Pal> _items;
        private readonly ListBox _list = new();
        private readonly DataGrid _grid = new() { AutoGenerateColumns = false, CanUserAddRows = false,
                                                  HeadersVisibility = DataGridHeadersVisibility.Column };

        /// <summary>
        /// Set only by a successful save: the palette selected at that moment, never below 0.
        /// </summary>
        public int SelectedIndex { get; private set; }

        public PaletteEditorWindow(List<(string Name, int R, int G, int B)> layers, int selected)
        {
            _layers = layers;
            // The dialog edits copies, so Cancel leaves PaletteStore.Palettes untouched.
            _items = Copy(PaletteStore.Palettes);
            Title = "Paletten verwalten";
            Width = 720; Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var dock = new DockPanel { Margin = new Thickness(10) };

            var bottom = new StackPanel { Orientation = Orientation.Horizontal,
                                          HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "Speichern", Width = 90, Padding = new Thickness(4), IsDefault = true };
            var cancel = new Button { Content = "Abbrechen", Width = 90, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(4), IsCancel = true };
            ok.Click += Save_Click;
            bottom.Children.Add(ok); bottom.Children.Add(cancel);
            DockPanel.SetDock(bottom, Dock.Bottom);
            dock.Children.Add(bottom);

            // Left: palette list + buttons
            var left = new DockPanel { Width = 250, Margin = new Thickness(0, 0, 14, 0) };
            var palBtns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            palBtns.Children.Add(Btn("Neu", NewPal));
            palBtns.Children.Add(Btn("Umbenennen", RenamePal));
            palBtns.Children.Add(Btn("Löschen", DeletePal));
            palBtns.Children.Add(Btn("Standard laden", ResetPal));
            DockPanel.SetDock(palBtns, Dock.Bottom);
            left.Children.Add(palBtns);
            left.Children.Add(Label("Paletten"));
            left.Children.Add(_list);
            DockPanel.SetDock(left, Dock.Left);
            dock.Children.Add(left);

            // Right: colours of the selected palette
            var right = new DockPanel();
            var colBtns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            colBtns.Children.Add(Btn("Farbe hinzufügen", AddColor));
            colBtns.Children.Add(Btn("Farbe entfernen", RemoveColor));
            colBtns.Children.Add(Btn("Farben der Ebenen übernehmen", TakeLayers));
            DockPanel.SetDock(colBtns, Dock.Bottom);
            right.Children.Add(colBtns);
            right.Children.Add(Label("Farben (Name und Hex bearbeiten)"));
            // The swatch column is a Border whose Background is bound to ColorRow.Swatch.
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetBinding(Border.BackgroundProperty, new Binding(nameof(ColorRow.Swatch)));
            swatch.SetValue(Border.MarginProperty, new Thickness(2));
            _grid.Columns.Add(new DataGridTemplateColumn { Width = 36, CellTemplate = new DataTemplate { VisualTree = swatch } });
            // PropertyChanged updates the swatch while the hex is typed.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Name", Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                Binding = new Binding(nameof(ColorRow.Name)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Hex", Width = 100,
                Binding = new Binding(nameof(ColorRow.Hex)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            right.Children.Add(_grid);
            dock.Children.Add(right);

            Content = dock;

            // The handler is attached before FillList sets the first selection, so the grid is
            // filled from the start.
            _list.SelectionChanged += (_, _) => ShowRows();
            FillList(selected);
            Loc.Track(this);
        }

        /// <summary>
        /// A new Pal and new ColorRows are created for each palette, so edits never reach the
        /// stored Palette objects.
        /// </summary>
        private static List<Pal> Copy(List<Palette> src) =>
            src.Select(p => new Pal { Name = p.Name,
                Rows = new(p.Colors.Select(c => new ColorRow { Name = c.Name, Hex = c.Hex })) }).ToList();

        private static TextBlock Label(string t)
        {
            var l = new TextBlock { Text = t, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(l, Dock.Top);
            return l;
        }

        private static Button Btn(string t, Action a)
        {
            var b = new Button { Content = t, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(8, 3, 8, 3) };
            b.Click += (_, _) => a();
            return b;
        }

        private Pal Current => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;

        // A cell still being edited is committed first; changing the rows or ItemsSource under an
        // open edit throws.
        private void Commit() => _grid.CommitEdit(DataGridEditingUnit.Row, true);

        /// <summary>
        /// The list is rebuilt from the names so that renames show. The selection is clamped into
        /// range: sel 5 with 3 palettes selects 2, and no palettes gives -1.
        /// </summary>
        private void FillList(int sel)
        {
            _list.Items.Clear();
            foreach (var p in _items) _list.Items.Add(p.Name);
            _list.SelectedIndex = _items.Count == 0 ? -1 : Math.Clamp(sel, 0, _items.Count - 1);
        }

        private void ShowRows()
        {
            Commit();
            _grid.ItemsSource = Current?.Rows;
        }

        private void NewPal()
        {
            var dlg = new NameDialog("Eingabe", "Name der neuen Palette:", Loc.T("Neue Palette")) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // The new palette starts with no colours; Save refuses it until it holds at least one
            // valid hex.
            _items.Add(new Pal { Name = dlg.Value });
            FillList(_items.Count - 1);
        }

        private void RenamePal()
        {
            var p = Current;
            if (p == null) return;
            var dlg = new NameDialog("Eingabe", "Neuer Name:", p.Name) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            p.Name = dlg.Value;
            // Rebuilding with the same index shows the new name and keeps the palette selected.
            FillList(_list.SelectedIndex);
        }

        private void DeletePal()
        {
            int i = _list.SelectedIndex;
            if (i < 0) return;
            // At least one palette must remain, the same rule PaletteStore.Load applies to the
            // file.
            if (_items.Count <= 1)
            {
                MessageBox.Show(this, "Es muss mindestens eine Palette bleiben.", "Paletten verwalten",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(this, $"Palette „{_items[i].Name}“ löschen?", "Paletten verwalten",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _items.RemoveAt(i);
            // The neighbour is selected. For example, deleting index 2 of 3 leaves 2 palettes and
            // selects Min(2, 1) = 1.
            FillList(Math.Min(i, _items.Count - 1));
        }

        private void ResetPal()
        {
            if (MessageBox.Show(this, "Alle Paletten durch die Standardpaletten ersetzen? Eigene Änderungen gehen verloren.",
                                "Paletten verwalten", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only the working copy is replaced; nothing is written until "Speichern".
            _items.Clear();
            // Defaults parses the core's built-in palettes again, so the copies start fresh.
            _items.AddRange(Copy(PaletteStore.Defaults()));
            FillList(0);
        }

        private void AddColor()
        {
            var p = Current;
            if (p == null) return;
            Commit();
            var row = new ColorRow { Name = Loc.T("Neue Farbe") };
            p.Rows.Add(row);
            // The new row is selected and scrolled into view so it can be edited straight away.
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row);
        }

        private void RemoveColor()
        {
            var p = Current;
            // Only works when a grid row is selected.
            if (p == null || _grid.SelectedItem is not ColorRow row) return;
            Commit();
            p.Rows.Remove(row);
        }

        private void TakeLayers()
        {
            var p = Current;
            if (p == null) return;
            if (_layers.Count == 0)
            {
                MessageBox.Show(this, "Es gibt noch keine berechneten Ebenen.", "Paletten verwalten",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Commit();
            // Layer colours are appended rather than replacing the rows, so pressing twice adds
            // them twice.
            foreach (var l in _layers) p.Rows.Add(new ColorRow { Name = l.Name, Hex = $"#{l.R:X2}{l.G:X2}{l.B:X2}" });
            Title = $"Paletten verwalten – {_layers.Count} Farbe(n) übernommen";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Commit();
            var result = new List<Palette>();
            // Palettes are checked in order. The first one without a valid colour is selected, a
            // warning is shown and the method returns, so nothing is written and the dialog stays
            // open.
            for (int i = 0; i < _items.Count; i++)
            {
                // A hex that TryHex rejects is not saved; the rest is written as "#RRGGBB".
                var colors = new List<PaletteColor>();
                foreach (var c in _items[i].Rows)
                    if (ColorRow.TryHex(c.Hex, out int r, out int g, out int b))
                        colors.Add(new PaletteColor { Name = c.Name, Hex = $"#{r:X2}{g:X2}{b:X2}" });
                if (colors.Count == 0)
                {
                    _list.SelectedIndex = i;
                    MessageBox.Show(this, $"Die Palette „{_items[i].Name}“ hat keine Farben.", "Paletten verwalten",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                result.Add(new Palette { Name = _items[i].Name, Colors = colors });
            }
            // A missing selection (-1) becomes 0.
            SelectedIndex = Math.Max(0, _list.SelectedIndex);
            // Save replaces PaletteStore.Palettes in memory even if writing the file fails.
            PaletteStore.Save(result);
            DialogResult = true;
        }
    }
}
