/*
 * Manages named settings presets kept in PresetStore, the help menu and manual, the info buttons
 * of all sections, and a check run before export. Saving and loading first call CommitSettings
 * with the commit timer stopped, so captured or replaced state includes edits still waiting on it.
 * Loading restores a preset's state and pushes an undo entry that pairs the earlier state with the
 * loaded one. The export check gathers human-readable messages from the format warning, a
 * cutting-bed fit test and a flood-fill analysis of each layer's mask, which runs on a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AssWin
{
    /// <summary>
    /// Voreinstellungen: speichern, laden, löschen.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Baut die Liste der Voreinstellungen neu auf und wählt den
        /// Eintrag select (falls angegeben).</summary>
        private void RebuildUserPresets(string select)
        {
            // The list is refilled in PresetStore.Items order, and each item's Tag holds the name
            // that Tag(UserPresetBox) reads back later.
            UserPresetBox.Items.Clear();
            foreach (Preset p in PresetStore.Items)
                UserPresetBox.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Name });
            if (select != null) SelectTag(UserPresetBox, select);
            // If select is null or SelectTag left nothing selected, the first item is chosen, so
            // Load and Delete act on a visible entry.
            if (UserPresetBox.SelectedIndex < 0 && UserPresetBox.Items.Count > 0)
                UserPresetBox.SelectedIndex = 0;
            bool any = UserPresetBox.Items.Count > 0;
            // With an empty store, both Load and Delete are disabled.
            PresetLoadBtn.IsEnabled = PresetDeleteBtn.IsEnabled = any;
        }

        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            // The selected preset's name is offered as the default, so overwriting it takes only
            // one confirmation.
            var dialog = new NameDialog("Voreinstellung speichern",
                "Name der Voreinstellung:", Tag(UserPresetBox)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            string name = dialog.Value;
            // Names are compared exactly with ==, so "Test" and "test" are different presets.
            int existing = PresetStore.Items.FindIndex(p => p.Name == name);
            if (existing >= 0 &&
                MessageBox.Show("Eine Voreinstellung mit diesem Namen gibt es schon. Überschreiben?",
                    "Voreinstellung", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    != MessageBoxResult.Yes)
                return;

            // The timer is stopped and the commit is run now, so CaptureSettings does not miss
            // edits still waiting on the timer.
            _commitTimer.Stop();
            CommitSettings();
            var preset = new Preset { Name = name, State = CaptureSettings() };
            // An overwritten preset keeps its place in the list; a new one is appended at the end.
            if (existing >= 0) PresetStore.Items[existing] = preset;
            else PresetStore.Items.Add(preset);
            PresetStore.Save();
            RebuildUserPresets(name);
            Status.Text = Loc.T("Voreinstellung gespeichert: ") + name;
        }

        private void PresetLoad_Click(object sender, RoutedEventArgs e)
        {
            // Find returns the first match; with no selection nothing matches, p is null and the
            // next line returns.
            Preset p = PresetStore.Items.Find(x => x.Name == Tag(UserPresetBox));
            if (p?.State == null) return;

            _commitTimer.Stop();
            CommitSettings();
            // The undo target is _current when set, otherwise a fresh capture of the committed
            // settings.
            SettingsState before = _current ?? CaptureSettings();
            SettingsState after = p.State;
            RestoreSettings(after);
            // The state is restored first and then recorded: undo restores before, redo restores
            // after.
            PushUndo(new UndoEntry(() => RestoreSettings(before), () => RestoreSettings(after)));
            UpdateInfo();
            Status.Text = Loc.T("Voreinstellung geladen: ") + p.Name;
        }

        private void PresetDelete_Click(object sender, RoutedEventArgs e)
        {
            string name = Tag(UserPresetBox);
            // An empty tag means no preset is selected.
            if (name == "") return;
            if (MessageBox.Show("Diese Voreinstellung löschen?",
                    "Voreinstellung", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;
            // RemoveAll removes every entry with this name, including duplicates.
            PresetStore.Items.RemoveAll(p => p.Name == name);
            PresetStore.Save();
            RebuildUserPresets(null);
            Status.Text = Loc.T("Voreinstellung gelöscht: ") + name;
        }
    }

    /// <summary>
    /// Hilfe im Menü: Bedienungsanleitung (die PDF neben dem Programm),
    /// Kurzbeschreibungen ein- oder ausschalten.
    /// </summary>
    public partial class MainWindow
    {
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || b.ContextMenu == null) return;
            // Die Menüeinträge beim Aufklappen des Hilfe-Menüs in der gewählten Sprache beschriften.
            foreach (var item in b.ContextMenu.Items.OfType<MenuItem>())
            {
                // On the first opening Tag is empty, so the untranslated header becomes the key;
                // keeping it in Tag means later openings translate from that key rather than from
                // an already translated header.
                string key = item.Tag as string ?? (item.Header as string ?? "");
                item.Tag = key;
                item.Header = Loc.T(key);
            }
            // The menu opens above the button.
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = PlacementMode.Top;
            b.ContextMenu.IsOpen = true;
        }

        private void HelpManual_Click(object sender, RoutedEventArgs e)
        {
            string folder = AppContext.BaseDirectory;
            // Englische Installationen bekommen die englische PDF, falls vorhanden.
            string[] names = Loc.English
                ? new[] { "Manual-EN.pdf", "Anleitung-EN.pdf", "Anleitung.pdf" }
                : new[] { "Anleitung.pdf", "Bedienungsanleitung.pdf", "Handbuch.pdf" };
            // Only the first file that exists is opened; the loop returns even if starting it
            // fails, so later names are not tried.
            foreach (string pdf in names)
            {
                string path = Path.Combine(folder, pdf);
                if (!File.Exists(path)) continue;
                try
                {
                    // UseShellExecute hands the PDF to the shell, which opens it in the default
                    // viewer.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Bedienungsanleitung",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }
            // Reached only when none of the candidate files exists.
            MessageBox.Show("Die Bedienungsanleitung (PDF) liegt dieser Version noch nicht bei. Kurzbeschreibungen findest du über den „i“-Knopf in jedem Bereich.",
                "Bedienungsanleitung", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void HelpInfoOn_Click(object sender, RoutedEventArgs e) => ApplyInfoState(true);
        private void HelpInfoOff_Click(object sender, RoutedEventArgs e) => ApplyInfoState(false);

        /// <summary>
        /// Stellt den „i" (Kurzbeschreibungen) in allen Bereichen ein und merkt
        /// sich das für den nächsten Start. Die Vorlage wird zuerst angewandt
        /// (ApplyTemplate erzeugt den Knopf), bevor sein Zustand gesetzt wird.
        /// </summary>
        private void ApplyInfoState(bool on)
        {
            // The search walks the visual tree depth-first.
            foreach (var x in AllExpanders(this))
            {
                x.ApplyTemplate();
                if (x.Template?.FindName("InfoBtn", x) is ToggleButton b) b.IsChecked = on;
            }
            PresetStore.SaveInfo(on);
        }

        /// <summary>
        /// Expanders without a Section key are not returned, but their children are still searched;
        /// a matching Expander is returned before its descendants.
        /// </summary>
        private static IEnumerable<Expander> AllExpanders(DependencyObject root)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is Expander ex && Section.GetKey(ex) != null) yield return ex;
                foreach (var x in AllExpanders(child)) yield return x;
            }
        }

        /// <summary>
        /// Prüfung vor dem Export: meldet, was beim Schneiden schiefgehen
        /// kann (frei liegende Inseln, winzige Öffnungen, Übergröße fürs
        /// Plotterbett).
        /// </summary>
        private async Task<List<string>> CheckExportAsync()
        {
            var issues = new List<string>();
            if (FormatWarn.Visibility == Visibility.Visible && FormatWarn.Text.Length > 0)
                issues.Add(FormatWarn.Text);

            int n = Ass.ass_layer_count(_h);
            // With no layers, or a failing work-size call (nonzero result), only the issues found
            // so far are returned.
            if (n <= 0 || Ass.ass_work_size(_h, out int w, out int ht) != 0) return issues;
            // Pixels per millimetre of motif width; with w = 2000 and a width of 200 mm this is
            // 10. The width is clamped to at least 1 to avoid dividing by zero.
            double pxPerMm = w / Math.Max(1, Num(MotifWidth, 200));

            // Wie breit und wie hoch die fertige Folie ist. Passt sie nicht
            // aufs Bett, lässt sie sich nicht in einem Stück schneiden; dann
            // hilft der Kachel-Export. Beide Ausrichtungen werden
            // geprüft (hochkant/quer umstellen).
            double footW = Num(MotifWidth, 200);
            // Height follows the image's aspect ratio: 200 mm wide with 2000 × 1000 px gives 100
            // mm, and a 20 mm margin makes 240 × 140 mm.
            double footH = footW * ht / w;
            double m = Num(FrameMargin, 20);
            double footPrW = footW + 2 * m, footPrH = footH + 2 * m;
            double bedW = Num(TileBedW, 600), bedH = Num(TileBedH, 900);
            // Both orientations are tried, so 240 × 140 fits a 600 × 900 bed either way round.
            if (!((footPrW <= bedW && footPrH <= bedH) || (footPrH <= bedW && footPrW <= bedH)))
                issues.Add(Loc.T("Folie ") + footPrW.ToString("0") + " × " + footPrH.ToString("0") +
                           Loc.T(" mm passt nicht auf das Plotterbett (") + bedW.ToString("0") + " × " + bedH.ToString("0") +
                           Loc.T(" mm). Kachel-Export unter „Werkstatt & Auswertung“ nutzen."));

            // Die Flood-Fills über alle Ebenen laufen im Hintergrund, damit
            // die Oberfläche nicht einfriert.
            long h = _h;
            bool split = Ass.ass_has_split(h) != 0;
            var names = new string[n];
            // Names and the split flag are read before Task.Run, so the background work uses only
            // the handle, the arrays and captured numbers.
            for (int i = 0; i < n; i++) names[i] = LayerDisplayName(i);
            var res = await Task.Run(() =>
            {
                var r = new List<(int kind, int holes, int islands)>();
                // One mask buffer of w × ht bytes is reused for every layer.
                byte[] mask = new byte[w * ht];
                for (int i = 0; i < n; i++)
                {
                    // Maskenrückgabe prüfen – ein fehlgeschlagener Lauf darf
                    // keinen Mischzustand messen.
                    if (Ass.ass_layer_mask(h, i, 0, mask, mask.Length) < 0) { r.Add((0, 0, 0)); continue; }
                    // The threshold is pxPerMm² pixels, about 1 mm²: 100 pixels at 10 px/mm. At
                    // 1.5 px/mm the 2.25 is raised to the minimum of 4.
                    r.Add(AnalyzeMask(mask, w, ht, Math.Max(4, pxPerMm * pxPerMm))); // kleiner als ~1 mm² = winzig
                }
                return r;
            });

            for (int i = 0; i < n; i++)
            {
                // Layers are numbered from 1 for display.
                string tag = (i + 1) + " (" + names[i] + ")";
                var (kind, holes, islands) = res[i];
                // Kind 1 means the layer is all foil and kind 2 means it has no foil; a failed
                // mask gives (0, 0, 0) and no message.
                if (kind == 1) issues.Add(Loc.T("Ebene ") + tag + Loc.T(": nichts zu schneiden (keine Öffnungen)."));
                else if (kind == 2) issues.Add(Loc.T("Ebene ") + tag + Loc.T(": keine Folie vorhanden."));
                // Islands are reported only when the layer has no split.
                if (islands > 0 && !split)
                    issues.Add(Loc.T("Ebene ") + tag + ": " + islands + Loc.T(" frei liegende Inseln (fallen heraus, Stege setzen)."));
                if (holes > 0) issues.Add(Loc.T("Ebene ") + tag + ": " + holes + Loc.T(" winzige Öffnungen (unter ca. 1 mm²)."));
            }
            return issues;
        }

        /// <summary>
        /// Zählt zusammenhängende Gebiete, die den Rand nicht berühren: die frei
        /// schwebenden Inseln (Folie, die beim Schneiden herausfällt) und die
        /// winzigen Öffnungen (kleiner als minOpenPx).
        /// </summary>
        private static (int kind, int holes, int islands) AnalyzeMask(
            byte[] m, int w, int h, double minOpenPx)
        {
            // Every nonzero byte counts as foil.
            int foil = 0;
            for (int i = 0; i < m.Length; i++) if (m[i] != 0) foil++;
            if (foil == 0) return (2, 0, 0);           // keine Folie
            if (foil == m.Length) return (1, 0, 0);    // nichts zu schneiden
            // seen ensures each pixel joins exactly one region, so the scan visits each pixel a
            // bounded number of times.
            var seen = new bool[m.Length];
            var stack = new Stack<int>();
            int holes = 0, islands = 0;
            for (int start = 0; start < m.Length; start++)
            {
                if (seen[start]) continue;
                // Only unseen pixels of the same class as start (foil or opening) are accepted;
                // marking them on push keeps duplicates off the stack.
                void Visit(int q) { if (seen[q] || ((m[q] != 0) != ((m[start] != 0)))) return;
                    seen[q] = true; stack.Push(q); }
                bool isFoil = m[start] != 0; int size = 0; bool touchesBorder = false;
                seen[start] = true; stack.Push(start);
                while (stack.Count > 0)
                {
                    int q = stack.Pop(); size++;
                    // q = y · w + x; with w = 10, q = 23 gives x = 3 and y = 2.
                    int x = q % w, y = q / w;
                    // A region touching the image edge connects to the outside and counts as
                    // neither an island nor a hole.
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1) touchesBorder = true;
                    // Nachbarn: Folie hängt auch über Ecken zusammen, Öffnungen
                    // nur über Kanten – Öffnungen, die sich nur an einer Ecke
                    // berühren, gelten als getrennt.
                    if (x > 0) Visit(q - 1);
                    if (x < w - 1) Visit(q + 1);
                    if (y > 0) Visit(q - w);
                    if (y < h - 1) Visit(q + w);
                    // Foil spreads over all eight neighbours and openings only over the four edge
                    // neighbours.
                    if (isFoil)
                    {
                        if (x > 0 && y > 0) Visit(q - w - 1);
                        if (x < w - 1 && y > 0) Visit(q - w + 1);
                        if (x > 0 && y < h - 1) Visit(q + w - 1);
                        if (x < w - 1 && y < h - 1) Visit(q + w + 1);
                    }
                }
                if (touchesBorder) continue;
                // Foil regions count as islands only if they reach minOpenPx; openings count as
                // holes only if smaller. With minOpenPx = 100, a 40-pixel opening is a hole and a
                // 150-pixel one is not.
                if (isFoil) { if (size >= minOpenPx) islands++; }
                else if (size < minOpenPx) holes++;
            }
            // Kind 0 means the mask has both foil and openings.
            return (0, holes, islands);
        }
    }
}
