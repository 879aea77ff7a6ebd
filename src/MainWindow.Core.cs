/*
 * Connects the window's controls to the native core, which is reached through the handle _h and
 * the Ass calls. Before each core action (compute, suggest, export), ApplySettings copies every
 * control value into the core. Opening an image or a project clears the old result, history, view
 * and mask, then shows the loaded image. A project file is loaded twice: the core reads it, and
 * ReadProjectIntoControls reads the same JSON to set the controls. The flags _hasImage, _hasResult
 * and _dirty decide which actions run and whether the user is asked to save first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

// Die Schnittstelle zwischen Oberfläche und Rechenkern.
namespace AssWin
{
    public partial class MainWindow
    {
        // Alle Einstellungen zurücksetzen
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reset unless the user confirms with OK; Cancel or closing the box leaves
            // every setting unchanged.
            if (System.Windows.MessageBox.Show(
                "Alle Einstellungen, manuellen Stege, Ebenennamen und Maskenstriche gehen "
              + "auf die Grundwerte zurück. Das Bild bleibt geladen.",
                "Zurücksetzen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            // The flag is raised while many controls change at once and is lowered in finally, so
            // it cannot stay set if one of the setters throws.
            _restoring = true;
            try
            {
                RebuildPresetBox("Mylar-Folie 0.125 mm (Laser)");
                MotifWidth.Text = "200";
                FrameMargin.Text = "20";
                SelectTag(SubstrateBox, "white");
                TolSlider.Value = 10;
                RemoveBgCheck.IsChecked = false;
                IllustrationCheck.IsChecked = true;
                SelectTag(FormatBox, "none");
                BleachCheck.IsChecked = false;
                // The argument is the palette entry to select; ApplySettings falls back to the
                // same value 2 when the palette tag does not parse.
                RebuildPaletteBox(2);
                SelectTag(TracerBox, "smoothFit");
                KSlider.Value = 4;
                BleedSlider.Value = 1;
                CleanSlider.Value = 2;
                SmoothSlider.Value = 3;
                BridgeSlider.Value = 5;
                SelectTag(StyleBox, "straight");
                SplitCheck.IsChecked = true;
                StableCheck.IsChecked = true;
                SpanSlider.Value = 60;
                MaxBridgeBox.Text = "0";
                AdhesiveCheck.IsChecked = false;
                WeedCheck.IsChecked = false;
                WeedGrid.Text = "50";
                WeedGap.Text = "3";
                SelectTag(SubFoilBox, "1");
                PassCheck.IsChecked = true;
                SelectTag(PassTypeBox, "hole");
                PassSize.Text = "10";
                HoleDia.Text = "8";
                Overcut.Text = "0.5";
                EngraveCheck.IsChecked = true;
            }
            finally { _restoring = false; }
            // Bridges and layer names exist only in a computed result, so without one there is
            // nothing to clear in the core.
            if (_hasResult)
            {
                // Manuelle Stege entfernen
                int layerCount = Ass.ass_layer_count(_h);
                for (int i = 0; i < layerCount; i++)
                {
                    // Removes bridges one at a time and stops at the first nonzero return, which
                    // empties the layer's bridge list however many bridges it held.
                    while (Ass.ass_bridge_remove_last(_h, i) == 0) { }
                    // Layer names go back to the localized default, numbered from 1, so layer
                    // index 0 becomes "Farbe 1".
                    Ass.ass_layer_set_name(_h, i, Loc.T("Farbe") + " " + (i + 1));
                }
            }
            // Maskenstriche entfernen
            SetMaskStrokes(new List<(double X, double Y, double Radius, bool Add)>());
            UpdateLabels();
            UpdateInfo();
            UpdateAdhesiveState();
            // Takes a new settings snapshot after all controls hold their defaults, so the stored
            // state matches what the user now sees.
            _current = CaptureSettings();
            Status.Text = "Einstellungen zurückgesetzt";
            _dirty = true;
            // Recomputes right away only if a result was showing, so the displayed layers match
            // the default settings.
            if (_hasResult) Compute_Click(this, new RoutedEventArgs());
        }

        // Materialprofile bearbeiten
        private void Materials_Click(object sender, RoutedEventArgs e)
        {
            // The editor opens on the profile currently chosen in the preset box.
            MaterialEditorWindow win = new MaterialEditorWindow(Tag(PresetBox)) { Owner = this };
            if (!(win.ShowDialog() ?? false)) return;   // Auswahl am Profil bleibt unverändert
            // Rebuilds the list because profiles may have been added or renamed, then selects the
            // profile chosen in the editor.
            RebuildPresetBox(win.SelectedName);
            // Pushes the settings at once so the core gets the new preset name and its speed.
            ApplySettings();
            UpdateInfo();
            Status.Text = "Materialprofile gespeichert";
        }

        /// <summary>
        /// Writes every control value to the core under its key. Every core action calls this
        /// first, because the core never reads the controls itself. Number boxes go through Num
        /// with a default that is used when the text does not parse.
        /// </summary>
        private void ApplySettings()
        {
            Ass.ass_set_double(_h, "motifWidthMM", Num(MotifWidth, 200));
            Ass.ass_set_double(_h, "kLayers", KSlider.Value);
            Ass.ass_set_double(_h, "bridgeWidth", BridgeSlider.Value);
            Ass.ass_set_double(_h, "bleedPx", BleedSlider.Value);
            Ass.ass_set_double(_h, "cleanVal", CleanSlider.Value);
            Ass.ass_set_double(_h, "rdpEpsilon", SmoothSlider.Value);
            Ass.ass_set_double(_h, "frameMarginMM", Num(FrameMargin, 20));
            Ass.ass_set_double(_h, "splitMode", SplitCheck.IsChecked == true ? 1 : 0);
            // With adhesive or bleach mode on, the sub-foil count is forced to 1. Otherwise the
            // selected tag is parsed, and 1 is used if it is not a number.
            Ass.ass_set_double(_h, "subFoilCount",
                AdhesiveCheck.IsChecked == true || BleachCheck.IsChecked == true
                    ? 1 : (int.TryParse(Tag(SubFoilBox), out int count) ? count : 1));
            Ass.ass_set_double(_h, "stableBridges", StableCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "maxSpanMM", SpanSlider.Value);
            // Negative text is raised to 0, so "-5" is sent as 0.
            Ass.ass_set_double(_h, "maxBridgeMM", Math.Max(0, Num(MaxBridgeBox, 0)));
            Ass.ass_set_double(_h, "bleachMode", BleachCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "passmarks", PassCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "passHole", Tag(PassTypeBox) == "cross" ? 0 : 1);
            Ass.ass_set_double(_h, "passSizeMM", Num(PassSize, 10));
            Ass.ass_set_double(_h, "holeDiameterMM", Num(HoleDia, 8));
            Ass.ass_set_double(_h, "overcutMM", Num(Overcut, 0.5));
            Ass.ass_set_double(_h, "engraveText", EngraveCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "weedingLines", WeedCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "adhesive", AdhesiveCheck.IsChecked == true ? 1 : 0);
            // The weeding grid is held to 10–200 mm and the gap to 0.5–10 mm; for example, 5 is
            // sent as 10 and 250 as 200.
            Ass.ass_set_double(_h, "weedingGridMM", Math.Clamp(Num(WeedGrid, 50), 10, 200));
            Ass.ass_set_double(_h, "weedingGapMM", Math.Clamp(Num(WeedGap, 3), 0.5, 10));
            Ass.ass_set_string(_h, "substrate", Tag(SubstrateBox));
            Ass.ass_set_double(_h, "toleranceDE", TolSlider.Value);
            Ass.ass_set_double(_h, "removeBackground", RemoveBgCheck.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "english", Loc.English ? 1 : 0);
            Ass.ass_set_string(_h, "formatID", Tag(FormatBox) is string fv && fv.Length > 0 ? fv : "none");
            Ass.ass_set_double(_h, "formatLandscape", FormatLandscape.IsChecked == true ? 1 : 0);
            Ass.ass_set_double(_h, "formatCustomW", Num(FormatW, 300));
            Ass.ass_set_double(_h, "formatCustomH", Num(FormatH, 400));
            Ass.ass_set_string(_h, "bridgeStyle", Tag(StyleBox));
            Ass.ass_set_string(_h, "tracingEngine", Tag(TracerBox) is string tv && tv.Length > 0 ? tv : "smoothFit");
            Ass.ass_set_string(_h, "presetName", Tag(PresetBox));
            // Looks up the speed of the selected material profile; 0 is sent when no profile
            // matches the name.
            Ass.ass_set_double(_h, "presetSpeed", MaterialStore.Find(Tag(PresetBox))?.Speed ?? 0);
            Ass.ass_set_double(_h, "illustrationMode", IllustrationCheck.IsChecked == true ? 1 : 0);
            // Spray settings are sent only after the spray controls have been set up.
            if (_sprayInit) ApplySpraySettings();
            Ass.ass_set_double(_h, "paletteIndex", int.TryParse(Tag(PaletteBox), out int pi) ? pi : 2);
        }

        // Eingabebild bzw. markierte Ebene anzeigen
        private static BitmapSource MakeBitmap(int w, int h, byte[] bgra)
        {
            // Bgra32 uses 4 bytes per pixel, so each row is w*4 bytes long; for example, 100 px
            // wide means a 400-byte stride.
            BitmapSource bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null,
                bgra, w * 4);
            // Freezing makes the bitmap read-only, which lets WPF share it across threads.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Shows the core's input image. If there is no image or either core call returns nonzero,
        /// it returns without a message and the preview keeps its old picture.
        /// </summary>
        private void ShowOriginal()
        {
            if (!_hasImage) return;
            if (Ass.ass_image_size(_h, out int w, out int h) != 0) return;
            // The buffer holds 4 bytes per pixel; a 100×50 image needs 20000 bytes. Its length is
            // passed along so the core knows how much it may write.
            byte[] data = new byte[w * h * 4];
            if (Ass.ass_image_bgra(_h, data, data.Length) != 0) return;
            Preview.Source = MakeBitmap(w, h, data);
        }

        private void ShowOriginal_Click(object sender, RoutedEventArgs e)
        {
            // Clears the layer selection so no layer stays marked while the original is shown.
            LayerList.SelectedIndex = -1;
            ShowOriginal();
        }

        /// <summary>
        /// Drops everything that belongs to a computed result and turns off the controls that need
        /// one. Both open handlers call this after a new image or project is loaded.
        /// </summary>
        private void ResetResult()
        {
            _hasResult = false;
            LayerList.ItemsSource = null;
            _bridgeStart = null;              // Anklick-Stand gehört zum alten Pfad
            ResetSpray();                     // alter Vorschau-Pin gilt nicht mehr
            LayerEditPanel.IsEnabled = false;
            BridgeModeCheck.IsEnabled = BridgeBackBtn.IsEnabled = false;
            BridgeModeCheck.IsChecked = false;
            ExportButton.IsEnabled = false;
            ResetWorkshop();
            StopCutSim();
            UpdateLayerHeader();
            UpdateInfo();
        }

        // Bilddatei öffnen
        private void OpenImage_Click(object sender, RoutedEventArgs e)
        {
            // The user can save or cancel here before the current work is replaced; cancelling
            // ends the handler.
            if (!ConfirmDiscard()) return;
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Bilder (PNG, JPG, BMP, TIF)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Alle Dateien|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;
            // A nonzero result means the core did not take the image; the previous image and
            // result stay as they were.
            if (LoadImageIntoCore(dlg.FileName, out string msg) != 0)
            {
                System.Windows.MessageBox.Show(msg, "Bild konnte nicht geladen werden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _hasImage = true;
            SaveButton.IsEnabled = true;
            ResetResult();
            ResetHistory();
            ResetView();
            // Reads the mask back from the core after the load, so the window shows the mask for
            // the new image.
            LoadMaskFromCore();
            ShowOriginal();
            // The file name without its extension is kept in _lastBase.
            _lastBase = Path.GetFileNameWithoutExtension(dlg.FileName);
            UpdateTileInfo();
            Status.Text = "Bild geladen: " + Path.GetFileName(dlg.FileName);
        }

        // Projekt laden
        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard()) return;
            OpenFileDialog dlg = new OpenFileDialog { Filter = "ASS-Projekt (*.abstencil)|*.abstencil|Alle Dateien|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            // The core loads the project first. If that fails, nothing in the window changes.
            if (Ass.ass_load_project(_h, dlg.FileName) != 0)
            {
                System.Windows.MessageBox.Show(Ass.LastError(), "Projekt konnte nicht geladen werden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Any error while reading the JSON into the controls is ignored, because the core
            // already holds the project. Controls that were not reached keep their earlier values.
            try { ReadProjectIntoControls(dlg.FileName); } catch { }
            // The image flag comes from the core: a project without an image returns a nonzero
            // size call, which leaves saving disabled.
            _hasImage = Ass.ass_image_size(_h, out _, out _) == 0;
            SaveButton.IsEnabled = _hasImage;
            ResetResult();
            ResetHistory();
            ResetView();
            LoadMaskFromCore();
            ShowOriginal();
            _lastBase = Path.GetFileNameWithoutExtension(dlg.FileName);
            UpdateTileInfo();
            Status.Text = "Projekt geladen: " + Path.GetFileName(dlg.FileName);
        }

        // Einstellungen aus dem Projekt übernehmen.
        // Nur die Einstellungen, die die Oberfläche kennt; unbekannte Felder bleiben unangetastet.
        private void ReadProjectIntoControls(string path)
        {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = doc.RootElement;
                // GetDouble throws when the value is not a number. The caller catches that, which
                // stops the reading at that key.
                if (root.TryGetProperty("motifWidthMM", out JsonElement v))
                    MotifWidth.Text = Inv(v.GetDouble());
                if (root.TryGetProperty("kLayers", out v))
                    KSlider.Value = Math.Clamp(v.GetInt32(), 1, 16);
                if (root.TryGetProperty("bridgeWidth", out v))
                    BridgeSlider.Value = Math.Clamp(v.GetDouble(), 0, 20);
                if (root.TryGetProperty("rdpEpsilon", out v))
                    SmoothSlider.Value = Math.Clamp(v.GetDouble(), 1, 10);
                if (root.TryGetProperty("splitMode", out v))
                    SplitCheck.IsChecked = v.GetBoolean();
                // These three start at their defaults so a project without the keys does not keep
                // values from the project opened before it.
                StableCheck.IsChecked = true;
                SpanSlider.Value = 60;
                MaxBridgeBox.Text = "0";
                // The JSON key here is maxBridgeLengthMM, not the maxBridgeMM key that
                // ApplySettings sends. Negative values are raised to 0.
                if (root.TryGetProperty("maxBridgeLengthMM", out v) && v.ValueKind == JsonValueKind.Number)
                    MaxBridgeBox.Text = Inv(Math.Max(0, v.GetDouble()));
                // Only a JSON true turns background removal on; a missing key, or any other value,
                // turns it off.
                RemoveBgCheck.IsChecked = root.TryGetProperty("removeBackground", out v)
                                          && v.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("isBleachMode", out v))
                    BleachCheck.IsChecked = v.GetBoolean();
                if (root.TryGetProperty("isAdhesive", out v)
                    && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    AdhesiveCheck.IsChecked = v.GetBoolean();
                if (root.TryGetProperty("bridgeStyle", out v) && v.ValueKind == JsonValueKind.String)
                    SelectTag(StyleBox, v.GetString() ?? "");
                // The remaining settings come from the nested "settings" object, and are read only
                // when that object is present.
                if (root.TryGetProperty("settings", out JsonElement st)
                    && st.ValueKind == JsonValueKind.Object)
                {
                    if (st.TryGetProperty("substrate", out v) && v.ValueKind == JsonValueKind.String)
                        SelectTag(SubstrateBox, v.GetString() ?? "");
                    if (st.TryGetProperty("frameMarginMM", out v))
                        FrameMargin.Text = Inv(v.GetDouble());
                    // Tolerance is clamped to 0–20. It falls back to 10 when the key is missing or
                    // is not a number.
                    TolSlider.Value = st.TryGetProperty("substrateToleranceDE", out v) && v.ValueKind == JsonValueKind.Number
                                      ? Math.Clamp(v.GetDouble(), 0, 20) : 10;
                    SelectTag(FormatBox, st.TryGetProperty("formatID", out v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "none" : "none");
                    // If SelectTag finds no entry for a tag the file names, the index stays below
                    // 0, and the first entry is chosen instead.
                    if (FormatBox.SelectedIndex < 0) FormatBox.SelectedIndex = 0;
                    if (st.TryGetProperty("formatLandscape", out v)
                        && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        FormatLandscape.IsChecked = v.GetBoolean();
                        // Both radio buttons are set, so portrait is always the opposite of
                        // landscape.
                        FormatPortrait.IsChecked = !v.GetBoolean();
                    }
                    if (st.TryGetProperty("formatCustomW", out v) && v.ValueKind == JsonValueKind.Number)
                        FormatW.Text = Inv(v.GetDouble());
                    if (st.TryGetProperty("formatCustomH", out v) && v.ValueKind == JsonValueKind.Number)
                        FormatH.Text = Inv(v.GetDouble());
                    // Refreshes the format controls after all format values are set, so they
                    // reflect the final combination.
                    UpdateFormatUi();
                    if (st.TryGetProperty("passmarksEnabled", out v)
                        && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        PassCheck.IsChecked = v.GetBoolean();
                    if (st.TryGetProperty("engraveText", out v)
                        && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        EngraveCheck.IsChecked = v.GetBoolean();
                    SelectTag(TracerBox, st.TryGetProperty("tracingEngine", out v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "smoothFit" : "smoothFit");
                    if (TracerBox.SelectedIndex < 0) TracerBox.SelectedIndex = 0;
                    // The sub-foil count is clamped to 1–8 and turned into a string to match the
                    // combo tags; for example, 12 selects "8".
                    SelectTag(SubFoilBox, st.TryGetProperty("subFoilCount", out v) && v.ValueKind == JsonValueKind.Number
                              ? Math.Clamp(v.GetInt32(), 1, 8).ToString() : "1");
                    if (SubFoilBox.SelectedIndex < 0) SubFoilBox.SelectedIndex = 0;
                    if (st.TryGetProperty("stableBridges", out v)
                        && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        StableCheck.IsChecked = v.GetBoolean();
                    if (st.TryGetProperty("bridgeMaxSpanMM", out v) && v.ValueKind == JsonValueKind.Number)
                        SpanSlider.Value = Math.Clamp(v.GetDouble(), 30, 120);
                    if (st.TryGetProperty("weedingLines", out v)
                        && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        WeedCheck.IsChecked = v.GetBoolean();
                    ReadSpraySettings(st);
                    if (st.TryGetProperty("weedingGridMM", out v) && v.ValueKind == JsonValueKind.Number)
                        WeedGrid.Text = Inv(v.GetDouble());
                    if (st.TryGetProperty("weedingGapMM", out v) && v.ValueKind == JsonValueKind.Number)
                        WeedGap.Text = Inv(v.GetDouble());
                    if (st.TryGetProperty("bleedPx", out v))
                        BleedSlider.Value = Math.Clamp(v.GetInt32(), 0, 5);
                    if (st.TryGetProperty("cleanVal", out v))
                        CleanSlider.Value = Math.Clamp(v.GetInt32(), 0, 10);
                }
                // Labels and the adhesive state are brought up to date once, after every control
                // has been set.
                UpdateLabels();
                UpdateAdhesiveState();
            }
        }

        // Berechnung
        private async void Compute_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasImage)
            {
                System.Windows.MessageBox.Show("Bitte zuerst ein Bild oder Projekt öffnen.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The current controls go to the core before computing, so the result matches what is
            // on screen.
            ApplySettings();
            SetBusy(true, "Berechne … (das dauert einige Sekunden)");
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // The handle is copied into a local, and the background task uses that copy.
            long h = _h;
            // The compute runs on a worker thread so the window stays responsive. A negative
            // result means failure; otherwise it is the number of layers.
            int res = await Task.Run(() => Ass.ass_compute(h));
            SetBusy(false, "");
            if (res < 0)
            {
                Status.Text = "Berechnung fehlgeschlagen";
                System.Windows.MessageBox.Show(Ass.LastError(), "Berechnung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _hasResult = true;
            // Shows the new layers, starting at index 0.
            RefreshLayers(0);
            ExportButton.IsEnabled = true;
            UpdateInfo();
            LayerEditPanel.IsEnabled = true;
            BridgeModeCheck.IsEnabled = BridgeBackBtn.IsEnabled = true;
            SprayPanel.IsEnabled = true;
            WorkshopPanel.IsEnabled = true;
            UpdateTileInfo();
            // res is the number of layers, shown together with the elapsed time to one decimal
            // place.
            Status.Text = $"{res} Ebenen berechnet in {sw.Elapsed.TotalSeconds:F1} s";
        }

        // Ebenenliste wechselt: Bearbeitungsfelder und Vorschau nachziehen
        private void LayerList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A bridge start point that has been clicked belongs to the previous layer's path, so
            // it is dropped.
            _bridgeStart = null;          // Anklick-Stand gehört zum alten Pfad
            FillLayerEdit();
            ShowLayer();
        }

        // Anzeigeumschalter, Farbebene, Name, Visier oder Maskenmodus haben sich geändert.
        // Ebenenvorschau neu zeichnen.
        private void Part_Changed(object sender, RoutedEventArgs e) => ShowLayer();

        // Vorschlag einholen
        private async void Suggest_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasImage) { Status.Text = "Zuerst ein Bild öffnen"; return; }
            ApplySettings();
            SuggestButton.IsEnabled = false;
            Status.Text = "Analysiere …";
            // The core fills three counts, in order: economical, balanced and detailed.
            int[] sug = new int[3];
            int res = await Task.Run(() => Ass.ass_layer_suggest(_h, sug));
            SuggestButton.IsEnabled = true;
            if (res != 0) { Status.Text = Ass.LastError(); return; }
            // Each button keeps its count as an int in Tag, which SugPick_Click reads back.
            SugEco.Content = $"Sparsam\n{sug[0]}"; SugEco.Tag = sug[0];
            SugBal.Content = $"Ausgewogen\n{sug[1]}"; SugBal.Tag = sug[1];
            SugDet.Content = $"Detailreich\n{sug[2]}"; SugDet.Tag = sug[2];
            SuggestGrid.Visibility = Visibility.Visible;
            Status.Text = $"Empfehlung: {sug[1]} Farbebenen (ausgewogen)";
        }

        private void SugPick_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons carrying an int tag act; the count is clamped to the slider range 1–16.
            if (sender is System.Windows.Controls.Button b && b.Tag is int n) KSlider.Value = Math.Clamp(n, 1, 16);
        }

        // Auswahl der Ebenendrucke geändert
        private void PartPick_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // When _partBusy is set, the change is skipped and the preview is not redrawn.
            if (!_partBusy) ShowLayer();
        }

        // Export
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // In demo mode Block returns true and the export ends here.
            if (DemoMode.Block()) return;
            if (!_hasResult) return;
            ApplySettings();
            // Vor dem Export prüfen lassen; bei Befunden fragen, ob trotzdem exportiert werden soll.
            SetBusy(true, "Prüfe vor dem Export …");
            List<string> issues;
            // If the check throws, it counts as no findings and the export goes on without a
            // warning.
            try { issues = await CheckExportAsync(); }
            catch { issues = new List<string>(); }
            finally { SetBusy(false, ""); }
            if (issues.Count > 0)
            {
                // At most 12 findings are listed. With 15 findings, 12 lines are shown, followed
                // by "… (+3)".
                string detail = string.Join("\n• ", issues.Take(12))
                                + (issues.Count > 12 ? "\n• … (+" + (issues.Count - 12) + ")" : "");
                if (System.Windows.MessageBox.Show(
                        Loc.T("Vor dem Export ist Folgendes aufgefallen:") + "\n\n"
                        + "• " + detail + "\n\n"
                        + Loc.T("Trotzdem exportieren?"),
                        "Export-Prüfung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            OpenFolderDialog dlg = new OpenFolderDialog { Title = "Ausgabeordner für SVG und DXF wählen" };
            if (dlg.ShowDialog(this) != true) return;
            // Settings are sent again after the dialogs, just before the export runs.
            ApplySettings();
            SetBusy(true, "Exportiere …");
            // Waiting for a render-priority dispatch lets the busy state appear on screen before
            // the synchronous export holds the UI thread.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // The timestamp down to the second gives each export its own file base name in the
            // chosen folder.
            string basePath = Path.Combine(dlg.FolderName,
                "Schablone_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            int res = Ass.ass_export(_h, basePath);
            SetBusy(false, "");
            if (res < 0)
            {
                Status.Text = "Export fehlgeschlagen";
                System.Windows.MessageBox.Show(Ass.LastError(), "Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A nonnegative result is the number of files written.
            Status.Text = $"{res} Dateien exportiert nach {basePath}";
        }

        // Fenster: Voreinstellungen laden, beim Schließen ungesichertes Projekt sichern
        private void InitWorkflow()
        {
            // Handlers are only attached here; presets are read when the Loaded event fires.
            Closing += Window_Closing;
            Loaded += (_, _) =>
            {
                PresetStore.Load();
                RebuildUserPresets(null);
                ApplyInfoState(PresetStore.LoadInfo());
            };
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Cancelling the save prompt keeps the window open.
            if (!ConfirmDiscard()) e.Cancel = true;
        }

        // Fragt, ob ungespeicherte Änderungen verworfen werden sollen. true = weitermachen.
        private bool ConfirmDiscard()
        {
            // With no unsaved changes, or with no image loaded, there is nothing to lose, so the
            // caller goes on without asking.
            if (!_dirty || !_hasImage) return true;
            MessageBoxResult res = System.Windows.MessageBox.Show(
                "Es gibt ungespeicherte Änderungen. Projekt jetzt speichern?",
                "Ungespeicherte Änderungen", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (res == MessageBoxResult.Cancel) return false;
            // No discards the changes and continues. Yes continues only if SaveProjectDialog
            // reports that the save succeeded.
            return res != MessageBoxResult.Yes || SaveProjectDialog();
        }
    }
}
