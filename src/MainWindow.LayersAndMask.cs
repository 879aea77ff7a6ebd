using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace AssWin
{
    public partial class MainWindow : Window
    {
        // Entering a name/color cell selects its text and makes its row the
        // selected layer.
        private void RowBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.SelectAll();
                // The row is selected only when it differs from the current selection, so focusing
                // the same row again does not reselect it.
                if (tb.DataContext is LayerItem li && LayerList.SelectedIndex != li.Index)
                    LayerList.SelectedIndex = li.Index;
            }
        }

        // Enter applies (same as focus-loss); Escape reverts the box to the
        // current saved value first. Either way focus goes back to the layer list.
        private void RowBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                if (e.Key == Key.Escape && sender is TextBox tb && tb.DataContext is LayerItem li)
                    tb.Text = (tb.ToolTip as string)?.StartsWith("Farbe") == true ? li.Hex : li.Title;
                // Clearing focus raises LostFocus, which runs the commit handler. That is how
                // Enter applies the edit.
                Keyboard.ClearFocus();
                LayerList.Focus();
                e.Handled = true;
            }
        }

        // The layer NAME lives on the WORKING copy, so a rename is a core edit.
        private void RowName_Commit(object sender, RoutedEventArgs e)
        {
            if (!_hasResult || !(sender is TextBox tb) || !(tb.DataContext is LayerItem li)) return;
            string text = tb.Text.Trim();
            // If the text already matches the shown name, nothing is sent to the core and the
            // dirty flag stays unset.
            if (text == LayerDisplayName(li.Index)) { tb.Text = li.Title; return; }
            Ass.ass_layer_set_name(_h, li.Index, text);
            _dirty = true;
            RefreshLayers(li.Index);
            Status.Text = "Ebenenname geändert";
        }

        // The layer COLOR lives on the WORKING copy, so editing it is a core edit
        // too, and undoable.
        private void RowColor_Commit(object sender, RoutedEventArgs e)
        {
            if (!_hasResult || !(sender is TextBox tb) || !(tb.DataContext is LayerItem li)) return;
            int idx = li.Index;

            string text = tb.Text.Trim();
            // This prefix lets a bare hex value such as FF8800 parse as #FF8800.
            if (!text.StartsWith("#")) text = "#" + text;
            Color c;
            try { c = (Color)ColorConverter.ConvertFromString(text); }
            catch { tb.Text = li.Hex; Status.Text = "Farbe nicht lesbar (Beispiel: #FF8800)"; return; }

            (int R, int G, int B) before = LayerRgb(idx);
            // Only RGB is compared, so alpha is ignored. An unchanged colour pushes no undo entry.
            if (before.R == c.R && before.G == c.G && before.B == c.B) { tb.Text = li.Hex; return; }

            // The sliders are committed before the core edit, so the edit applies to the current
            // result.
            CommitSettings();     // save the sliders first
            Ass.ass_layer_set_color(_h, idx, c.R, c.G, c.B);
            RefreshLayers(idx);
            // These locals hold the new channels as ints, so the redo lambda captures plain values
            // rather than the Color.
            int nr = c.R, ng = c.G, nb = c.B;

            PushUndo(new UndoEntry(
                () => { if (_hasResult) { Ass.ass_layer_set_color(_h, idx, before.R, before.G, before.B); RefreshLayers(idx); } },
                () => { if (_hasResult) { Ass.ass_layer_set_color(_h, idx, nr, ng, nb);                   RefreshLayers(idx); } }
            ));
            Status.Text = "Ebenenfarbe geändert";
        }

        // Row of LayerList: swatch, step, name box and colour box. RowBox_KeyDown tells the two
        // boxes apart by their tooltip.
        private DataTemplate LayerRowTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(FrameworkElement.WidthProperty, 16.0);
            swatch.SetValue(FrameworkElement.HeightProperty, 16.0);
            swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Brush"));
            row.AppendChild(swatch);
            var step = new FrameworkElementFactory(typeof(TextBlock));
            step.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Step"));
            row.AppendChild(step);
            row.AppendChild(RowBox("Title", "Name der Ebene", RowName_Commit));
            row.AppendChild(RowBox("Hex", "Farbe (Hex)", RowColor_Commit));
            return new DataTemplate { VisualTree = row };
        }

        private FrameworkElementFactory RowBox(string path, string tip, RoutedEventHandler commit)
        {
            var box = new FrameworkElementFactory(typeof(TextBox));
            box.SetBinding(TextBox.TextProperty,
                new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.OneWay });
            box.SetValue(FrameworkElement.ToolTipProperty, tip);
            box.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(RowBox_GotFocus));
            box.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(RowBox_KeyDown));
            box.AddHandler(UIElement.LostFocusEvent, commit);
            return box;
        }
        // ---------------- Layer order ----------------

        private void MoveLayer(int from, int to)
        {
            int n = Ass.ass_layer_count(_h);
            // The bounds check also rejects the -1 and n that the arrow buttons produce at the
            // ends of the list. An equal from and to is a no-op with no undo entry.
            if (!_hasResult || from < 0 || to < 0 || from >= n || to >= n || from == to) return;
            CommitSettings();       // make sure the cached result is the current one
            Ass.ass_layer_move(_h, from, to);
            RefreshLayers(to);

            // A single move is reversed by moving the layer back from the target to the source
            // index.
            PushUndo(new UndoEntry(
                () => { if (_hasResult) { Ass.ass_layer_move(_h, to, from); RefreshLayers(from); } },
                () => { if (_hasResult) { Ass.ass_layer_move(_h, from, to); RefreshLayers(to); } }));
            Status.Text = "Reihenfolge geändert";
        }

        // The arrows follow the on-screen meaning: "up" raises a layer towards the
        // TOP of the pile - i.e. decreases its list index.
        private void LayerUp_Click(object sender, RoutedEventArgs e)
        {
            if (LayerList.SelectedItem is LayerItem li) MoveLayer(li.Index, li.Index - 1);
        }
        private void LayerDown_Click(object sender, RoutedEventArgs e)
        {
            if (LayerList.SelectedItem is LayerItem li) MoveLayer(li.Index, li.Index + 1);
        }

        // Lightest layer on top, darkest at the bottom.
        private void LayerSort_Click(object sender, RoutedEventArgs e)
        {
            int n = Ass.ass_layer_count(_h);
            if (!_hasResult || n < 2) return;

            CommitSettings();
            List<(int R, int G, int B)> before = Enumerable.Range(0, n).Select(LayerRgb).ToList();
            Ass.ass_layer_sort_light_to_dark(_h);
            RefreshLayers(0);
            var after = Enumerable.Range(0, n).Select(LayerRgb).ToList();
            // The old place of each layer now in the list; equal colours keep their order.
            var from = new List<int>();
            foreach (var c in after) from.Add(Enumerable.Range(0, n).First(j => before[j] == c && !from.Contains(j)));

            // Undo moves every layer back to its old place, with its name, bridges and master flag.
            PushUndo(new UndoEntry(
                () => { if (_hasResult) { var at = from.ToList();
                          for (int t = 0; t < at.Count; t++)
                              for (int p = at.IndexOf(t); p > t; p--) { Ass.ass_layer_move(_h, p, p - 1); (at[p], at[p - 1]) = (at[p - 1], at[p]); }
                        RefreshLayers(0); } },
                () => { if (_hasResult) Ass.ass_layer_sort_light_to_dark(_h); RefreshLayers(0); }
            ));
            Status.Text = "Ebenen von hell nach dunkel sortiert";
        }

        // ---------------- Manual bridges ----------------
        // Bridge mode: two clicks draw a straight strut between them, attached to the
        // CURRENTLY SELECTED layer.
        private void BridgeMode_Changed(object sender, RoutedEventArgs e)
        {
            // Toggling the mode in either direction drops a half-set start point.
            _bridgeStart = null;
            ShowLayer();
            Status.Text = BridgeModeCheck.IsChecked == true
                ? "Steg setzen: Startpunkt im Bild klicken (rechte Maustaste verschiebt)"
                : "Steg setzen aus";
        }

        // image position -> the work-space position bridges are saved in
        private void BridgeClick(MouseButtonEventArgs e)
        {
            if (!(LayerList.SelectedItem is LayerItem li)) return;
            if (!TryImagePoint(e, out double fx, out double fy)) return;
            if (Ass.ass_image_size(_h, out int iw, out int ih) != 0 ||
                Ass.ass_work_size(_h, out int ww, out int wh) != 0) return;
            // Image pixels are scaled to work-space pixels. With fx = 1000, iw = 4000 and ww =
            // 2000, wx = 500.
            double wx = fx / iw * ww, wy = fy / ih * wh;

            if (_bridgeStart == null)
            {
                _bridgeStart = (wx, wy);
                ShowLayer();
                Status.Text = "Startpunkt gesetzt – jetzt den Endpunkt klicken";
                return;
            }
            var (sx, sy) = _bridgeStart.Value;
            // The pending start is cleared before the add, so a rejected strut also starts a new
            // pair of clicks.
            _bridgeStart = null;

            int idx = li.Index;
            var pts = new double[4];
            // The settings are committed before the bridge is stored on the current result.
            CommitSettings();
            // A return of 1 means the strut was too short and nothing was added; below 0 means the
            // add failed. In both cases no undo entry is pushed. On success, pts receives the four
            // coordinates of the added bridge.
            int rc = Ass.ass_bridge_add(_h, idx, sx, sy, wx, wy, 1, pts);
            if (rc == 1) { ShowLayer(); Status.Text = "Steg zu kurz – nichts gesetzt"; return; }
            if (rc < 0)  { ShowLayer(); return; }

            // Redo re-adds exactly the coordinates the first add returned, with the flag passed as
            // 0 instead of 1. The copy keeps the lambda independent of the local array.
            var keep = (double[])pts.Clone();
            PushUndo(new UndoEntry(
                () => { if (_hasResult) { Ass.ass_bridge_remove_last(_h, idx); ShowLayer(); } },
                () => { if (_hasResult) { Ass.ass_bridge_add(_h, idx, keep[0], keep[1], keep[2], keep[3], 0, new double[4]); ShowLayer(); } }
            ));
            ShowLayer();
            Status.Text = "Steg gesetzt (Strg+Z nimmt ihn zurück)";
        }

        private void BridgeRemove_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasResult || !(LayerList.SelectedItem is LayerItem li)) return;
            int idx = li.Index;
            if (Ass.ass_bridge_count(_h, idx) <= 0) { Status.Text = "Diese Ebene hat keine manuellen Stege"; return; }
            CommitSettings();
            Ass.ass_bridge_remove_last(_h, idx);
            // The removed bridge's ends are not known here, so the removal cannot be undone, and
            // the history goes: its bridge entries would now take away or add the wrong bridges.
            _undo.Clear(); _redo.Clear(); UpdateUndoButtons();
            _bridgeStart = null;
            ShowLayer();
            Status.Text = "Letzter Steg entfernt";
        }

        // ---------------- Adhesive-foil (Fototapete) mode ----------------
        // In this mode everything goes on ONE master foil without bridges, so the
        // splitting and bridge controls are disabled.
        private void UpdateAdhesiveState()
        {
            // Checked events can fire while the XAML is still loading, before these named elements
            // are assigned.
            if (AdhesiveCheck == null || MasterUseCheck == null) return;
            bool on = AdhesiveCheck.IsChecked == true;
            SplitCheck.IsEnabled   = !on;
            BridgeSlider.IsEnabled = !on;
            StyleBox.IsEnabled     = !on;
            SubFoilBox.IsEnabled   = !on;
            StableCheck.IsEnabled  = !on;
            SpanSlider.IsEnabled   = !on;
            MaxBridgeBox.IsEnabled = !on;
            MasterUseCheck.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Adhesive_Changed(object sender, RoutedEventArgs e)
        {
            UpdateAdhesiveState();
            // While settings are being restored, only the control states are updated and the
            // result is kept.
            if (_restoring) return;
            if (_hasResult)
            {
                // The layer selection is cleared before the result is dropped, so no layer row
                // stays selected once the result is reset.
                LayerList.SelectedIndex = -1;
                ResetResult();
                ShowOriginal();
            }
            Status.Text = AdhesiveCheck.IsChecked == true
                ? "Klebefolien-Modus an – bitte neu berechnen (eine Master-Folie, keine Stege)"
                : "Klebefolien-Modus aus – bitte neu berechnen";
        }

        // Per-layer inclusion in the master foil.
        private void MasterUse_Changed(object sender, RoutedEventArgs e)
        {
            // _fillingLayer skips the core call when the checkbox is being set from the selected
            // layer rather than by the user.
            if (_fillingLayer || !_hasResult || !(LayerList.SelectedItem is LayerItem li)) return;
            int idx = li.Index;
            bool master = MasterUseCheck.IsChecked == true;
            Ass.ass_layer_set_in_master(_h, idx, master ? 1 : 0);
            Status.Text = master
                ? "Ebene geht in die Master-Folie ein"
                : "Ebene bleibt aus der Master-Folie draußen";
        }

        // ---------------- Zoom & pan ----------------
        // All buttons act on the canvas point currently under the center of the
        // picture area, so zooming never jumps the crop around.

        private void ZoomBy(double f)
        {
            double cx = ViewHost.ActualWidth / 2, cy = ViewHost.ActualHeight / 2;
            // Cap the effective factor by what the scale can actually absorb.
            double ns = Math.Clamp(_scale.ScaleX * f, 0.2, 40.0);
            double applied = ns / _scale.ScaleX;
            // This keeps the canvas point under the view centre fixed. With cx = 400, _move.X = 0
            // and applied 1.25, the new _move.X is 400 - 400 * 1.25 = -100.
            _move.X = cx - (cx - _move.X) * applied;
            _move.Y = cy - (cy - _move.Y) * applied;
            _scale.ScaleX = _scale.ScaleY = ns;
            // Nearest-neighbor up close (inspect exact dithering), smooth when zoomed out
            RenderOptions.SetBitmapScalingMode(Preview, ns > 3 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
            UpdateZoomLabel();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomBy(1.25);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomBy(1 / 1.25);
        private void Zoom100_Click(object sender, RoutedEventArgs e) => ResetView();
        private void UpdateZoomLabel()
        {
            ZoomLabel.Text = $"{Math.Round(_scale.ScaleX * 100)} %";
            UpdateFormatOverlay();
        }

        // Pipette / image editing buttons: open their bottom expander and switch
        // the corresponding tool, so they actually DO something.
        private void PipetteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PipetteBtn.IsChecked == true) { EditExpander.IsExpanded = true; ToolPick.IsChecked = true; }
            else ToolOff.IsChecked = true;
        }

        private void EditImageBtn_Click(object sender, RoutedEventArgs e)
        {
            EditExpander.IsExpanded = true;
            EditExpander.BringIntoView();
        }

        private void SprayBtn_Click(object sender, RoutedEventArgs e)
        {
            SprayExpander.IsExpanded = true;
            SprayExpander.BringIntoView();
        }

        // ---------------- UI helpers ----------------
        private void UpdateLayerHeader()
        {
            if (!_hasResult || !(LayerList.SelectedItem is LayerItem li)) { LayerHeaderText.Text = ""; return; }
            LayerHeaderText.Text = $"{Loc.T("Ebene")} {li.Index + 1}: {li.Title} ({li.Hex})";
        }

        private void UpdateInfo()
        {
            if (InfoFoils == null) return;
            if (!_hasImage)
            {
                InfoFoils.Text = InfoMotif.Text = InfoTotal.Text = "–";
            }
            else
            {
                double motifMM = Num(MotifWidth, 200);
                double margin = Num(FrameMargin, 20);
                Ass.ass_image_size(_h, out int iw, out int ih);
                // Height follows the image aspect. For 200 mm and a 4000 × 3000 image this gives
                // 150 mm. A zero width gives 0.
                double motifH = iw > 0 ? motifMM * ih / iw : 0;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                InfoMotif.Text = $"{motifMM.ToString("F1", ci)} × {motifH.ToString("F1", ci)} mm";
                // The frame margin is added on both sides: 200 mm with a 20 mm margin gives 240
                // mm.
                InfoTotal.Text = $"{(motifMM + 2 * margin).ToString("F1", ci)} × {(motifH + 2 * margin).ToString("F1", ci)} mm";

                int n = _hasResult ? Ass.ass_foil_count(_h) : 0;
                if (n <= 0) InfoFoils.Text = "–";
                else if (AdhesiveCheck.IsChecked == true)
                    InfoFoils.Text = Loc.T("1 Master-Folie");
                else InfoFoils.Text = Loc.T(Ass.ass_has_split(_h) == 0 ? $"{n} Folien" : $"{n} Folien (A/B)");
            }
            // Every info refresh also pushes the preset and motif width into the core.
            if (_h != 0)
            {
                Ass.ass_set_string(_h, "presetName", Tag(PresetBox));
                Ass.ass_set_double(_h, "motifWidthMM", Num(MotifWidth, 200));
            }
            InfoCutPath.Text = InfoCutTime.Text = "–";
            if (_hasResult && Ass.ass_cut_stats(_h, out double cutM, out int cutSec) == 0)
            {
                InfoCutPath.Text = cutM.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m";
                // Whole minutes plus zero-padded seconds, so 125 s shows as "~2 min 05 s".
                InfoCutTime.Text = $"~{cutSec / 60} min {cutSec % 60:00} s";
            }
            InfoMaterial.Text = (PresetBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "–";
        }

        // ---------------- Background removal + manual mask ----------------
        // The brush refines the mask: Add = make more ("wall"), Remove = keep ("motif").

        private int MaskMode
        {
            get
            {
                if (MaskAddBtn.IsChecked == true) return 1;     // wall: add to the mask
                if (MaskSubBtn.IsChecked == true) return 2;     // keep: remove from it
                return 0;
            }
        }

        private void MaskBtn_Click(object sender, RoutedEventArgs e)
        {
            // Add and Remove are radios
            if (sender == MaskAddBtn && MaskAddBtn.IsChecked == true) MaskSubBtn.IsChecked = false;
            if (sender == MaskSubBtn && MaskSubBtn.IsChecked == true) MaskAddBtn.IsChecked = false;

            if (MaskMode != 0)
            {
                // A mask tool and a working tool don't mix.
                ToolOff.IsChecked = true;
                // With the mask taking the clicks, the pipette and bridge mode are both switched
                // off.
                PipetteBtn.IsChecked = false;           // pipette tool off when the mask gets the clicks
                BridgeModeCheck.IsChecked = false;      // and bridge mode off too
                Status.Text = _hasResult
                    ? "Maske: im Bild malen, beim Loslassen wird neu berechnet"
                    : "Maske: erst berechnen, dann malen";
            }
            UpdateMaskUi();
        }

        // Clear all strokes.
        private void MaskReset_Click(object sender, RoutedEventArgs e)
        {
            if (_maskStrokes.Count == 0) return;
            var before = _maskStrokes.ToList();
            // The reset is applied and its undo pushed before a single recompute runs.
            SetMaskStrokes(new List<(double, double, double, bool)>());
            PushUndo(new UndoEntry(
                () => { SetMaskStrokes(before); RecomputeMask(); },
                () => { SetMaskStrokes(new List<(double, double, double, bool)>()); RecomputeMask(); }));
            RecomputeMask();
        }
        private void MaskSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInitialized) return;
            MaskSizeLabel.Text = $"{Math.Round(MaskSizeSlider.Value)}";
        }
        private void UpdateMaskUi()
        {
            if (MaskPanel == null || RemoveBgCheck == null) return;

            bool removing = RemoveBgCheck.IsChecked == true;
            MaskPanel.Visibility = removing ? Visibility.Visible : Visibility.Collapsed;
            if (IllustrationCheck != null) IllustrationCheck.Visibility = removing ? Visibility.Visible : Visibility.Collapsed;
            if (!removing)
            {
                MaskAddBtn.IsChecked = false;
                MaskSubBtn.IsChecked = false;
            }

            MaskSizeBox.Visibility = MaskToolVisibility();
            MaskResetBtn.Visibility = MaskToolVisibility();
            MaskResetBtn.IsEnabled = _maskStrokes.Count > 0;
            // With no mask tool active, the brush ring is removed from the view.
            if (MaskMode == 0) MaskOv.Pointer = null;
            SyncMaskOverlay();

            Visibility MaskToolVisibility()
                => MaskMode != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Rebuild the displayed mask from the core's own strokes (after a file
        // load - the core has them itself, we only need the copy for drawing).
        private void LoadMaskFromCore()
        {
            _maskStrokes.Clear();
            int n = Ass.ass_mask_count(_h);
            if (n > 0)
            {
                // Each stroke takes four doubles: x, y, radius and an add flag, where a value
                // above 0.5 means add.
                double[] buf = new double[n * 4];
                Ass.ass_mask_get(_h, buf, n);
                for (int i = 0; i < n; i++)
                    _maskStrokes.Add((buf[i * 4], buf[i * 4 + 1], buf[i * 4 + 2], buf[i * 4 + 3] > 0.5));
            }
            UpdateMaskUi();
        }

        // Replace the whole mask (undo): rebuild core + overlay together, so the
        // two can never drift apart.
        private void SetMaskStrokes(List<(double x, double y, double r, bool add)> list)
        {
            // The core mask is cleared and every stroke replayed, so the core and the overlay copy
            // hold the same list.
            Ass.ass_mask_clear(_h);
            _maskStrokes.Clear();
            foreach (var s in list)
            {
                Ass.ass_mask_stroke(_h, s.x, s.y, s.r, s.add ? 1 : 0);
                _maskStrokes.Add(s);
            }
            UpdateMaskUi();
        }

        // Hand the view the current geometry and strokes (image space + brush).
        private void SyncMaskOverlay()
        {
            if (MaskOv == null) return;
            if (_hasImage && _hasResult
                && Ass.ass_image_size(_h, out int iw, out int ih) == 0
                && Ass.ass_work_size(_h, out int ww, out int wh) == 0)
            {
                MaskOv.ImgW = iw; MaskOv.ImgH = ih;
                MaskOv.WorkW = ww; MaskOv.WorkH = wh;
            }
            // While no mask tool is active the overlay gets an empty list, and the strokes stay
            // hidden.
            MaskOv.Strokes = MaskMode != 0 ? _maskStrokes : new List<(double, double, double, bool)>();
            MaskOv.Visibility = MaskMode != 0 ? Visibility.Visible : Visibility.Collapsed;
            MaskOv.InvalidateVisual();
        }

        // Re-run the computation from scratch.
        private void RecomputeMask() => Compute_Click(this, new RoutedEventArgs());

        // image position -> (work-space position, brush size in work px from the slider).
        private bool MaskPoint(MouseEventArgs e, out double wx, out double wy, out double rWork, out double fx, out double fy)
        {
            wx = wy = rWork = 0; fx = fy = 0;
            if (!TryImagePoint(e, out fx, out fy)) return false;
            if (Ass.ass_image_size(_h, out int iw, out int ih) != 0) return false;
            if (Ass.ass_work_size(_h, out int ww, out int wh) != 0) return false;
            wx = fx / iw * ww;
            wy = fy / ih * wh;
            // The slider value is used directly as the radius in work pixels.
            rWork = MaskSizeSlider.Value;   // brush size in work px
            return true;
        }

        // Mouse down: start a stroke with its first dot.
        private bool MaskDown(MouseButtonEventArgs e)
        {
            // The click counts as handled even without a result, so it never reaches other tools.
            if (!_hasResult) { Status.Text = "Maske: erst „Berechnen“, dann malen"; return true; }
            _maskPainting = true;
            // The stroke count at mouse-down marks where this drag begins. It sets the undo point
            // and limits the duplicate check to dots of this drag.
            _maskCountBefore = _maskStrokes.Count;
            MaskAdd(e);
            ViewHost.CaptureMouse();
            return true;
        }

        private void MaskAdd(MouseEventArgs e)
        {
            if (!MaskPoint(e, out double x, out double y, out double r, out _, out _)) return;
            // don't pile identical dots when the mouse doesn't move
            if (_maskStrokes.Count > _maskCountBefore)
            {
                var last = _maskStrokes[^1];
                // A dot is skipped when it lies within a quarter radius of the previous one on
                // both axes. With r = 20 that is under 5 px.
                if (Math.Abs(last.x - x) < r / 4 && Math.Abs(last.y - y) < r / 4) return;
            }
            bool add = MaskMode == 1;
            Ass.ass_mask_stroke(_h, x, y, r, add ? 1 : 0);
            _maskStrokes.Add((x, y, r, add));
            MaskOv.InvalidateVisual();
        }

        // Brush cursor: a ring in the view at the brush's real canvas size,
        // so painting near a detail shows exactly what the dot will cover
        private void MaskMove(MouseEventArgs e)
        {
            if (MaskMode == 0) return;
            if (MaskPoint(e, out _, out _, out double r, out double fx, out double fy)
                && Ass.ass_image_size(_h, out int iw, out _) == 0
                && Ass.ass_work_size(_h, out int ww, out _) == 0)
                MaskOv.Pointer = (fx, fy, r * iw / ww);   // work px -> image px
            else MaskOv.Pointer = null;
            if (_maskPainting) MaskAdd(e);
            MaskOv.InvalidateVisual();
        }

        private void MaskUp()
        {
            _maskPainting = false;
            ViewHost.ReleaseMouseCapture();
            // A click with no new dot, for example one skipped by MaskPoint, pushes no undo entry
            // and triggers no recompute.
            if (_maskStrokes.Count == _maskCountBefore) return;     // a plain click
            var all = _maskStrokes.ToList();
            // The strokes before this drag form the undo state, and the full list forms the redo
            // state.
            var before = all.Take(_maskCountBefore).ToList();
            PushUndo(new UndoEntry(
                () => { SetMaskStrokes(before); RecomputeMask(); },
                () => { SetMaskStrokes(all);    RecomputeMask(); }));
            UpdateMaskUi();
            RecomputeMask();
        }

        // ---------------- Spray path: guns + feed ----------------
        // Fills the gun list once, on first use.
        private void InitSpray()
        {
            if (_sprayInit) return;
            _sprayInit = true;
            // _applyingGun stays set while the list is filled and the saved profile applied, and
            // is cleared afterwards.
            _applyingGun = true;
            SprayGunBox.Items.Add(new ComboBoxItem { Tag = "custom", Content = "Eigene Einstellung" });
            int n = Ass.ass_spray_gun_count();
            for (int i = 0; i < n; i++)
            {
                // The fixed buffers receive NUL-terminated UTF-8 text, and nums[5] is shown as the
                // nozzle size. A gun whose call returns non-zero is left out.
                var idBuf = new byte[64];
                var titleBuf = new byte[128];
                var nums = new double[6];
                if (Ass.ass_spray_gun(i, idBuf, idBuf.Length, titleBuf, titleBuf.Length, nums) == 0)
                {
                    var id = Cstr(idBuf);
                    var name = Cstr(titleBuf);
                    _guns.Add((id, name, nums));
                    SprayGunBox.Items.Add(new ComboBoxItem
                    {
                        Tag = id,
                        Content = $"{name} (Düse {nums[5].ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} mm)",
                    });
                }
            }
            // Index 0 is the custom entry added first.
            SprayGunBox.SelectedIndex = 0;   // the custom entry

            var mine = LoadSprayProfile();
            if (mine != null) AddMineGun(mine);
            _applyingGun = false;
            // The tick handler is attached only once, because _sprayInit returns early on every
            // later call.
            _sprayTimer.Tick += (_, _) => SprayStep();
        }

        private static string Cstr(byte[] b)
        {
            // The text ends at the first NUL, or spans the whole buffer if there is none.
            int nul = Array.IndexOf(b, (byte)0);
            return System.Text.Encoding.UTF8.GetString(b, 0, nul < 0 ? b.Length : nul);
        }
    }
}
