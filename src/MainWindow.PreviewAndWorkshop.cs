/*
 * Builds the layer preview, finds thin spots with separable morphology, plans costs and plotter
 * tiles, and runs the tile, PNG, batch and report exports. ShowLayer reads the original image and
 * the layer masks from the Ass core at working size. It composites them into a BGRA buffer, adds
 * thin-spot, compare and bridge-start marks, and hands the buffer to MakeBitmap. MotifMM feeds
 * both Costs and TilePlan, and UpdateTileInfo and UpdateOverlay fill WorkOv's Hot and Tiles lists,
 * which InitWorkshop ties to text-box edits. The handlers share _h, _hasResult, _hasImage, _ws and
 * _lastBase, and Batch_Click swaps _h for each image and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace AssWin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Redraws Preview for the selected layer at the working size. Each enabled layer of the
        /// preview (colours, contours, thin spots, compare split, bridge mark) is painted over the
        /// previous one in that order.
        /// </summary>
        private void ShowLayer()
        {
            // Nothing is drawn before a result exists or while no LayerItem is selected.
            if (!_hasResult || LayerList.SelectedItem is not LayerItem item)
                return;
            // A nonzero status means there is no working size, so the current preview is left as
            // it is.
            if (Ass.ass_work_size(_h, out var ww, out var wh) != 0) return;
            bool withB = PartBCheck.IsChecked == true;
            int n = ww * wh;
            // The part picker is refreshed for this layer and side first, so the index read below
            // belongs to the layer being drawn.
            RefreshPartPick(item.Index, withB ? 1 : 0);
            int selPart = PartPick.Visibility == Visibility.Visible
                ? PartPick.SelectedIndex - 1 : -1;          // -1 = alle Teile
            // Originalbild
            byte[] orig = null;
            // When the size query fails or reports an empty image, orig stays null and both
            // buffers are filled with opaque white.
            if (Ass.ass_image_size(_h, out int ow, out int oh) == 0 && ow > 0 && oh > 0)
            {
                var b = new byte[ow * oh * 4];
                if (Ass.ass_image_bgra(_h, b, b.Length) == 0) orig = b;
            }

            // op is the colour opacity as a fraction, for example slider 40 gives 0.4, and it is 0
            // while colours are switched off.
            double op = ColorsToggle.IsChecked == true ? OpacitySlider.Value / 100.0 : 0;
            // prev is the buffer that gets drawn, and plain keeps the full-opacity composite for
            // the compare split.
            var prev = new byte[n * 4];
            var plain = new byte[n * 4];
            for (int y = 0; y < wh; y++)
            {
                // Nearest-neighbour row mapping from working to image height, for example oh 1000,
                // wh 500, y 3 gives sy 6. The product is taken in long so that large sizes cannot
                // overflow int.
                int sy = oh == wh ? y : (int)((long)y * oh / wh);
                for (int x = 0; x < ww; x++)
                {
                    // Byte offset of the pixel in BGRA order, four bytes per pixel.
                    int i = (y * ww + x) * 4;
                    if (orig == null)
                    {
                        prev[i] = prev[i + 1] = prev[i + 2] = 255; prev[i + 3] = 255;
                        plain[i] = plain[i + 1] = plain[i + 2] = 255; plain[i + 3] = 255;
                        continue;
                    }
                    int sx = ow == ww ? x : (int)((long)x * ow / ww);
                    int o = (sy * ow + sx) * 4;
                    // Alpha of the source pixel as a fraction from 0 to 1.
                    double a = orig[o + 3] / 255.0;
                    for (int c = 0; c < 3; c++)
                    {
                        double g = orig[o + c];
                        // Composites over white with alpha scaled by the opacity. For a = 1, op =
                        // 0.4, g = 0 the result is 153. With colours off, op is 0 and the preview
                        // stays white, while plain always holds the full-opacity image.
                        prev[i + c] = (byte)(255 * (1 - a * op) + g * a * op);
                        plain[i + c] = (byte)(255 * (1 - a) + g * a);
                    }
                    // Alpha is forced to opaque because the colour has already been composited
                    // over white.
                    prev[i + 3] = 255; plain[i + 3] = 255;
                }
            }
            bool cum = CumToggle.IsChecked == true;
            // In cumulative mode layers 0 through the current one are tinted, otherwise only the
            // current layer is tinted.
            int from = cum ? 0 : item.Index;
            byte[] motif = null;                        // Maske der aktuellen Ebene
            // The loop condition also checks ContourToggle, so with contours off no mask is read,
            // motif stays null and the thin-spot pass below is skipped.
            for (int j = from; j <= item.Index && ContourToggle.IsChecked == true; j++)
            {
                var m = new byte[n];
                // Teilansicht: nur das gewählte Teil; alle Teile: ganze Ebene
                int got = (j == item.Index && selPart >= 0)
                        ? Ass.ass_layer_part_mask(_h, j, withB ? 1 : 0, selPart, m, m.Length)
                        : Ass.ass_layer_mask(_h, j, withB ? 1 : 0, m, m.Length);
                // A negative return from the mask call skips that layer.
                if (got < 0) continue;
                long v = Ass.ass_layer_color(_h, j);
                // The colour is packed as 0xRRGGBB, for example 0x123456 gives cr 0x12, cg 0x34
                // and cb 0x56.
                int cr = (int)((v >> 16) & 0xFF), cg = (int)((v >> 8) & 0xFF), cb = (int)(v & 0xFF);
                for (int k = 0; k < n; k++)
                {
                    // Only mask value 255 counts as inside the layer.
                    if (m[k] != 255) continue;
                    int i = k * 4;
                    // Mixes 85 % layer colour into 15 % background, for example white 255 with cb
                    // 0 gives 38. Blue goes into byte 0 because the buffer is BGRA.
                    prev[i] = (byte)(prev[i] * 0.15 + cb * 0.85);
                    prev[i + 1] = (byte)(prev[i + 1] * 0.15 + cg * 0.85);
                    prev[i + 2] = (byte)(prev[i + 2] * 0.15 + cr * 0.85);
                }
                // motif keeps the current layer's mask, or only the selected part of it when a
                // part is chosen.
                if (j == item.Index) motif = m;
            }
            // Sollbruchstellen der aktuellen Ebene
            if (ThinToggle.IsChecked == true && motif != null)
            {
                // Working pixels per millimetre, for example ww 1000 and a 200 mm motif give 5.
                double pxPerMm = ww / Math.Max(1.0, Num(MotifWidth, 200));
                // The radius is half the slider's web thickness in pixels and at least 1. For
                // example, 2 mm at 5 px/mm gives 5 px, and so a radius of 5.
                int rad = Math.Max(1, (int)Math.Round(ThinSlider.Value * pxPerMm / 2.0));   // Stegdicke [mm]
                // hot marks pixels that ThinSpots finds in the zero area of the current mask.
                bool[] hot = ThinSpots(motif, ww, wh, rad);
                for (int k = 0; k < n; k++)
                {
                    if (!hot[k]) continue;
                    int i = k * 4;
                    // Blue and green are scaled down to 35/255 and red gets 220 added, so a white
                    // pixel becomes 35, 35, 255.
                    prev[i] = (byte)(prev[i] * (35 / 255.0));
                    prev[i + 1] = (byte)(prev[i + 1] * (35 / 255.0));
                    prev[i + 2] = (byte)(prev[i + 2] * (35 / 255.0) + 220);   // rot eingefärbt
                }
            }
            // Vergleich: Originalbild links der Linie, Motiv rechts
            if (CompareToggle.IsChecked == true)
            {
                // Column of the split line, for example ww 800 and slider 25 give 200. Columns
                // left of it show the plain image.
                int cut = (int)(ww * CompareSlider.Value / 100.0);
                for (int yy = 0; yy < wh; yy++)
                    for (int xx = 0; xx < Math.Min(cut, ww); xx++)
                    {
                        int i = (yy * ww + xx) * 4;
                        prev[i] = plain[i]; prev[i + 1] = plain[i + 1]; prev[i + 2] = plain[i + 2];
                    }
                // Paints a white divider two columns wide at cut − 1 and cut, clamped to the
                // image.
                for (int yy = 0; yy < wh; yy++)
                    for (int xx = Math.Max(0, cut - 1); xx <= Math.Min(ww - 1, cut); xx++)
                    {
                        int i = (yy * ww + xx) * 4;
                        prev[i] = prev[i + 1] = prev[i + 2] = 255; prev[i + 3] = 255;
                    }
            }
            // Startpunkt der Brücke markieren
            if (_bridgeStart is { } bs)
            {
                // Draws an 11 × 11 magenta square (B 255, G 0, R 255) around the bridge start. The
                // stored coordinates are used directly as working pixels, and the square is
                // clipped to the image.
                int px = (int)bs.x, py = (int)bs.y;
                for (int yy = Math.Max(0, py - 5); yy <= Math.Min(wh - 1, py + 5); yy++)
                    for (int xx = Math.Max(0, px - 5); xx <= Math.Min(ww - 1, px + 5); xx++)
                    {
                        int i = (yy * ww + xx) * 4;
                        prev[i] = 255; prev[i + 1] = 0; prev[i + 2] = 255; prev[i + 3] = 255;
                    }
            }

            Preview.Source = MakeBitmap(ww, wh, prev);
        }

        /// <summary>Sollbruchstellen: Teile, die bei einem min-Radius wegbrechen würden.
        /// Opening (Erodieren→Dilatieren), je Achse getrennt.</summary>
        private static bool[] ThinSpots(byte[] mask, int w, int h, int r)
        {
            // The zero pixels of the mask are opened with a (2r+1)-square: erosion along x then y,
            // then dilation along x then y. Zero pixels that do not survive are returned as spots,
            // for example with r 2 a zero strip 4 px wide disappears while one 5 px wide stays.
            int n = w * h;
            var m = new bool[n];
            for (int i = 0; i < n; i++) m[i] = mask[i] == 0;      // Negativ
            var opened = Morph(Morph(m, w, h, r, true, true), w, h, r, false, true);
            opened = Morph(Morph(opened, w, h, r, true, false), w, h, r, false, false);
            var spots = new bool[n];
            for (int i = 0; i < n; i++) spots[i] = m[i] && !opened[i];
            return spots;
        }

        /// <summary>1D-Morphologie über ein Schiebefenster.</summary>
        private static bool[] Morph(bool[] src, int w, int h, int r, bool horiz, bool erode)
        {
            // Each row or column is processed with a prefix count. For erosion it counts false
            // pixels and for dilation it counts true ones. The window i − r to i + r is clipped at
            // the image edge, so pixels outside the image never count.
            var dst = new bool[src.Length];
            int len = horiz ? w : h, lines = horiz ? h : w;
            // pre[0] stays 0 and entries 1 to len are rewritten for every line, so one array
            // serves all lines.
            var pre = new int[len + 1];
            for (int l = 0; l < lines; l++)
            {
                for (int i = 0; i < len; i++)
                {
                    int p = horiz ? l * w + i : i * w + l;
                    pre[i + 1] = pre[i] + ((erode ? !src[p] : src[p]) ? 1 : 0);
                }
                for (int i = 0; i < len; i++)
                {
                    int lo = Math.Max(0, i - r), hi = Math.Min(len - 1, i + r);
                    int cnt = pre[hi + 1] - pre[lo];
                    // Erosion keeps a pixel only when no false pixel is in its window, and
                    // dilation sets it when any true pixel is. For example, with r 1 and the line
                    // T T F T, erosion at index 1 gives false.
                    bool o = erode ? cnt == 0 : cnt > 0;
                    if (horiz) dst[l * w + i] = o; else dst[i * w + l] = o;
                }
            }
            return dst;
        }

        // ================= Workshop: Kosten, Risiko, Kacheln =================

        private void ResetWorkshop()
        {
            // Drops the workshop result and its texts and hot spots. UpdateTileInfo then rebuilds
            // the tile list and the overlay.
            _ws = null;
            WorkshopPanel.IsEnabled = false;
            WorkshopInfo.Text = "";
            CostInfo.Text = "";
            WeakNote.Text = "";
            WorkOv.Hot.Clear();
            UpdateTileInfo();
            WorkOv.InvalidateVisual();
        }

        /// <summary>Einmaliges Setup nach InitializeComponent: Überlagerung an die Ansicht
        /// koppeln und Eingaben für Kosten/Kacheln beobachten.</summary>
        private void InitWorkshop()
        {
            // The overlays share the preview's transform object, so zooming or panning the preview
            // moves them too.
            WorkOv.RenderTransform = Preview.RenderTransform;
            WorkOv.RenderTransformOrigin = new Point(0, 0);
            CutOv.RenderTransform = Preview.RenderTransform;
            CutOv.RenderTransformOrigin = new Point(0, 0);
            FamilyOv.RenderTransform = Preview.RenderTransform;
            // A change to the bed size, overlap, motif width or margin affects both the tile plan
            // and the foil cost.
            foreach (var tb in new[] { TileBedW, TileBedH, TileOvBox, MotifWidth, FrameMargin })
                tb.TextChanged += (_, _) => { UpdateTileInfo(); UpdateCostInfo(); };
            // Price fields only affect the cost line.
            foreach (var tb in new[] { FoilPriceBox, HourlyBox, PaintPriceBox })
                tb.TextChanged += (_, _) => UpdateCostInfo();
            UpdateTileInfo();
        }

        /// <summary>Sprühkegel und Düse der gewählten Pistole, beide in mm.</summary>
        private (double fanMm, double nozzleMm) SprayFanNozzle()
        {
            // Fallback fan width is eight times the softness slider, at least 10. Gun data
            // entries 4 and 5 override fan and nozzle only when the array is long enough. An
            // unknown tag yields a default tuple with a null array, so the defaults stay.
            double fan = Math.Max(10, SpraySoftSlider.Value * 8.0);
            double nozzle = 0.35;
            if (SprayGunBox.SelectedItem is ComboBoxItem ci)
            {
                var g = _guns.FirstOrDefault(x => x.Id == ci.Tag as string);
                if (g.Vals != null && g.Vals.Length > 5) nozzle = g.Vals[5];
                if (g.Vals != null && g.Vals.Length > 4) fan = g.Vals[4];
            }
            return (fan, nozzle);
        }

        /// <summary>
        /// Formats with the current culture, by default to at most two decimals: 3.14159 gives 3.14
        /// in an English culture and 3,14 in a German one.
        /// </summary>
        private static string Fmt(double v, string f = "0.##")
            => v.ToString(f, CultureInfo.CurrentCulture);

        /// <summary>Kantenlängen des gerade verwendeten Motivs in Millimetern.</summary>
        private (double w, double h) MotifMM()
        {
            // The width comes from MotifWidth, at least 1 mm. The height follows the working-size
            // aspect, for example 200 mm with 1000 × 500 px gives 100 mm. The image aspect is used
            // only without a working size, and a square without either.
            double w = Math.Max(1, Num(MotifWidth, 200));
            if (Ass.ass_work_size(_h, out var cw, out var ch) == 0 && cw > 0)
                return (w, w * ch / cw);
            if (_hasImage && Ass.ass_image_size(_h, out var iw, out var ih) == 0 && iw > 0)
                return (w, w * ih / iw);
            return (w, w);
        }

        /// <summary>
        /// The bool result of RunWorkshopAsync is not used here.
        /// </summary>
        async void Workshop_Click(object sender, RoutedEventArgs e) => await RunWorkshopAsync();

        /// <summary>
        /// The first layer gets no overspray note. For the others a ratio above 0.06 counts as high
        /// and above 0.02 as medium, so 0.03 gives medium.
        /// </summary>
        private static string OversprayText(WorkshopLayer l, int i)
            => i == 0 ? "" : l.Ratio > 0.06 ? " · Überspray hoch: abkleben"
               : l.Ratio > 0.02 ? " · Überspray mittel" : " · Überspray niedrig";

        /// <summary>
        /// Writes one line per workshop layer with its colour as #RRGGBB, the paint in ml and the
        /// number of thin spots, followed by the total and the spray-order line.
        /// </summary>
        private void ShowWorkshop()
        {
            if (_ws == null) { WorkshopInfo.Text = ""; return; }
            var sb = new StringBuilder();
            for (int i = 0; i < _ws.Layers.Count; i++)
            {
                var l = _ws.Layers[i];
                sb.Append($"{i + 1}. {LayerDisplayName(i)} (#{l.R:X2}{l.G:X2}{l.B:X2}) ≈ {Fmt(l.Ml, "0.0")} ml");
                sb.Append(Loc.T(OversprayText(l, i)));
                if (l.Thin > 0) sb.Append(" · " + l.Thin + Loc.T(" bruchgefährdete Stelle(n)"));
                sb.AppendLine();
            }
            sb.AppendLine(Loc.T("Farbe gesamt ≈ ") + Fmt(_ws.Total, "0.0") + Loc.T(" ml inkl. 20 % Reserve (Richtwert)."));
            // The order risk is reported from 0.5 mm² upward, and the suggested light-to-dark
            // figure is added only when it is lower than the current one.
            if (_ws.RiskCur > 0.5)
                sb.AppendLine(Loc.T("Sprühreihenfolge: ") + Fmt(_ws.RiskCur, "0") + Loc.T(" mm² mit heller Farbe über dunkler")
                              + (_ws.RiskSug < _ws.RiskCur
                                 ? " (" + Loc.T("hell → dunkel: ") + Fmt(_ws.RiskSug, "0") + " mm²)." : "."));
            else
                sb.AppendLine(Loc.T("Sprühreihenfolge: unkritisch."));
            // TrimEnd removes the trailing line break left by the last AppendLine.
            WorkshopInfo.Text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Rebuilds the overlay whenever an overlay option changes.
        /// </summary>
        private void WorkOv_Changed(object sender, RoutedEventArgs e)
        {
            UpdateOverlay();
        }

        // ---- Kosten & Kachel-Aufteilung ------------------------------------

        /// <summary>Kosten je Motiv (Folie, Schneiden, Farbe), dazu Folienzahl, Schneidzeit und Schnittweg.</summary>
        private (double foils, double cutting, double paint, int foilCount, int cutSeconds, double cutMeters) Costs()
        {
            // Foil area in m² includes the margin on every side, for example 200 × 100 mm with a
            // 20 mm margin gives 240 × 140 mm, which is 0.0336 m².
            var (motifW, motifH) = MotifMM();
            double marg = Num(FrameMargin, 20);
            double fa = (motifW + 2 * marg) * (motifH + 2 * marg) / 1e6;
            // A negative foil count from the core is treated as 0.
            int n = Math.Max(0, Ass.ass_foil_count(_h));
            Ass.ass_cut_stats(_h, out double cutMeters, out int cutSeconds);
            double foilC = fa * n * Num(FoilPriceBox, 12);
            // The cutting cost is the cut time in hours times the hourly rate, for example 1800 s
            // at 30 gives 15.
            double cutC = cutSeconds / 3600.0 * Num(HourlyBox, 30);
            // Without a workshop result the paint cost is 0.
            double paintC = (_ws?.Total ?? 0) * Num(PaintPriceBox, 0.6);
            return (foilC, cutC, paintC, n, cutSeconds, cutMeters);
        }

        private void UpdateCostInfo()
        {
            // The cost line is empty until both a result and a workshop plan exist.
            if (!_hasResult || _ws == null || CostInfo == null) { if (CostInfo != null) CostInfo.Text = ""; return; }
            CostInfo.Text = CostText();
        }

        private string CostText()
        {
            var c = Costs();
            return Loc.T("Folie ") + Euro2(c.foils) + " · " + Loc.T("Schneiden ") + Euro2(c.cutting) + " · " + Loc.T("Farbe ") + Euro2(c.paint)
                          + "\n" + Loc.T("Summe ≈ ") + Euro2(c.foils + c.cutting + c.paint) + Loc.T(" je Motiv");
        }

        /// <summary>Aufteilung großer Motive in Kacheln: Kachelzahl und Größe.</summary>
        private (int cols, int rows, double tileW, double tileH, double stepW, double stepH) TilePlan()
        {
            var (motifW, motifH) = MotifMM();
            double marg = Num(FrameMargin, 20);
            double ov = Math.Max(0, Num(TileOvBox, 10));
            // (Kacheln, Idealgröße, Schrittweite nach Abzug des Überlaufs) je Achse
            (int n, double ideal, double step) Split(double total, double usable)
            {
                // When the motif fits, one tile of full length is used. Otherwise n tiles overlap
                // by ov. For example, total 1000, usable 560 and ov 10 give n = ceil(990 / 550) =
                // 2, ideal (1000 + 10) / 2 = 505 and step 495, so the second tile ends at 1000.
                if (total <= usable) return (1, total, total);
                int n = (int)Math.Ceiling((total - ov) / (usable - ov));
                double ideal = (total + (n - 1) * ov) / n;
                return (n, ideal, ideal - ov);
            }
            // Folienfeld = Plotter minus Rand je Seite
            double bedW = Math.Max(50, Num(TileBedW, 600));
            double bedH = Math.Max(50, Num(TileBedH, 900));
            // Keeping usable at least 2·ov + 10 means usable − ov is never below 10, so the
            // division in Split stays positive.
            double usableW = Math.Max(ov * 2 + 10, bedW - 2 * marg);
            double usableH = Math.Max(ov * 2 + 10, bedH - 2 * marg);
            var (cols, tileW, stepW) = Split(motifW, usableW);
            var (rows, tileH, stepH) = Split(motifH, usableH);
            // A step is the tile size minus the overlap; UpdateOverlay uses it as the distance
            // between tile origins.
            return (cols, rows, tileW, tileH, stepW, stepH);
        }

        /// <summary>Kachelinformation: Anzahl und Größe der Teilstücke.</summary>
        private void UpdateTileInfo()
        {
            // The method returns early while TileInfo does not exist yet. Without an image the
            // text and tile list are cleared.
            if (TileInfo == null) return;
            if (!_hasImage)
            {
                TileInfo.Text = ""; WorkOv.Tiles.Clear(); WorkOv.InvalidateVisual(); return;
            }
            var plan = TilePlan();
            TileInfo.Text = (plan.cols * plan.rows) <= 1
                ? Loc.T("Das Motiv passt auf eine Folie – keine Aufteilung nötig.")
                : $"{plan.cols} × {plan.rows} = {plan.cols * plan.rows} {Loc.T("Kacheln")} ({Fmt(plan.tileW, "0")} × {Fmt(plan.tileH, "0")} mm)";
            // The overlay is rebuilt so the tile rectangles follow the new plan.
            UpdateOverlay();
        }

        /// <summary>Überlagerung: Schwachstellen und Kachelgrenzen.</summary>
        private void UpdateOverlay()
        {
            if (WorkOv == null) return;
            // Both lists are cleared on every call, and content is only added when a result and a
            // working size exist.
            WorkOv.Hot.Clear(); WorkOv.Tiles.Clear();
            if (_hasResult && Ass.ass_work_size(_h, out int ww, out int wh) == 0)
            {
                WorkOv.WorkW = ww; WorkOv.WorkH = wh;
                if (WeakShowCheck.IsChecked == true && _ws != null)
                    WorkOv.Hot.AddRange(_ws.Hot);
                if (TileShowCheck.IsChecked == true)
                {
                    var plan = TilePlan();
                    if (plan.cols * plan.rows > 1)
                    {
                        // s is millimetres per working pixel, for example 200 mm over 1000 px
                        // gives 0.2. Tile origins are therefore c·stepW/s, so a 495 mm step
                        // becomes 2475 px.
                        double s = Math.Max(1.0, Num(MotifWidth, 200)) / ww;
                        for (int r = 0; r < plan.rows; r++)
                            for (int c = 0; c < plan.cols; c++)
                                WorkOv.Tiles.Add(new Rect(c * plan.stepW / s, r * plan.stepH / s, plan.tileW / s, plan.tileH / s));
                    }
                }
            }
            WorkOv.InvalidateVisual();
        }

        // ---- Export-Optionen ---------------------------------------------------

        private void TilesExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports stop when DemoMode.Block returns true.
            if (DemoMode.Block()) return;
            if (!_hasResult) return;
            var plan = TilePlan();
            if (plan.cols * plan.rows <= 1)
            {
                Status.Text = Loc.T("Das Motiv passt auf eine Folie – keine Aufteilung nötig.");
                return;
            }
            var dlg = new OpenFolderDialog { Title = Loc.T("Ausgabeordner für die Kacheln wählen") };
            if (dlg.ShowDialog(this) != true) return;
            // Current settings are applied to the core before the tiles are written.
            ApplySettings();
            // Each export goes into a new subfolder named with a timestamp.
            string target = Path.Combine(dlg.FolderName, "Kacheln_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            SetBusy(true, "Exportiere Kacheln …");
            // Bed size and overlap use the same clamps as TilePlan.
            int n = Ass.ass_tile_export(_h, target,
                    Math.Max(50, Num(TileBedW, 600)),
                    Math.Max(50, Num(TileBedH, 900)),
                    Math.Max(0, Num(TileOvBox, 10)));
            SetBusy(false, "");
            // A negative count means failure, and the core's last error is shown.
            if (n < 0) { MessageBox.Show(Ass.LastError(), "Kachel-Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            Status.Text = $"{plan.cols * plan.rows} {Loc.T("Kacheln exportiert")} ({n} {Loc.T("Dateien")}) {Loc.T("nach ")}{target}";
        }

        private async void PngSeries_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.Block()) return;
            if (!_hasResult) return;
            var dlg = new OpenFolderDialog { Title = Loc.T("Ausgabeordner für die PNG-Serie wählen") };
            if (dlg.ShowDialog(this) != true) return;
            string target = Path.Combine(dlg.FolderName, "PNG_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // _h and _lastBase are copied to locals so the worker task uses the values from the
            // time of the click.
            long h = _h;
            string baseName = _lastBase;
            int n = Ass.ass_layer_count(h);
            var names = new string[n];
            for (int i = 0; i < n; i++)
                names[i] = new string(LayerDisplayName(i).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            SetBusy(true, "Schreibe PNG-Serie …");
            Task<int> work = Task.Run(() =>
            {
                // Returning −1 makes the handler show Ass.LastError as the status.
                if (Ass.ass_work_size(h, out int w, out int ht) != 0) return -1;
                Directory.CreateDirectory(target);
                int count = 0;
                // One mask buffer is reused for every layer and part.
                var m = new byte[w * ht];
                for (int i = 0; i < n; i++)
                {
                    long v = Ass.ass_layer_color(h, i);
                    // The byte casts keep the low eight bits of each channel.
                    byte r = (byte)(v >> 16), g = (byte)(v >> 8), b = (byte)v;
                    for (int part = 0; part < 2; part++)
                    {
                        // Side B is written only for layers where ass_layer_has_b is nonzero.
                        if (part == 1 && Ass.ass_layer_has_b(h, i) == 0) continue;
                        // Teile: jede Bearbeitungseinheit einzeln
                        int parts = Ass.ass_layer_part_count(h, i, part);
                        string pl = part == 0 ? "A" : "B";
                        // At least one file is written per side. With one part or fewer the
                        // whole-layer mask is used, and with more each part gets its own file.
                        for (int p = 0; p < Math.Max(1, parts); p++)
                        {
                            if ((parts > 1 ? Ass.ass_layer_part_mask(h, i, part, p, m, m.Length)
                                           : Ass.ass_layer_mask(h, i, part, m, m.Length)) < 0) continue;
                            var pix = new byte[w * ht * 4];
                            for (int k = 0, o = 0; k < m.Length; k++, o += 4)
                                if (m[k] == 255) { pix[o] = b; pix[o + 1] = g; pix[o + 2] = r; pix[o + 3] = 255; }
                            var src = BitmapSource.Create(w, ht, 96, 96, PixelFormats.Bgra32, null, pix, w * 4);
                            src.Freeze();
                            var enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(src));
                            // The tag is A or B, with a part number added when there are several,
                            // for example B2, so a file could be named base_step_03_Rot_B2.png.
                            string tag = parts > 1 ? pl + (p + 1) : pl;
                            using var fs = File.Create(Path.Combine(target, $"{baseName}_step_{i + 1:00}_{names[i]}_{tag}.png"));
                            enc.Save(fs);
                            count++;
                        }
                    }
                }
                return count;
            });
            int done;
            // A folder that cannot be written or a full disk ends the series with its message.
            try { done = await work; }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally { SetBusy(false, ""); }
            if (done < 0) { Status.Text = Ass.LastError(); return; }
            Status.Text = $"{done} {Loc.T("PNG-Dateien geschrieben nach ")}{target}";
        }

        private async void Batch_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.Block()) return;
            var dlg = new OpenFileDialog { Multiselect = true, Title = Loc.T("Bilder für den Stapel-Export wählen"),
                                           Filter = "Bilder (PNG, JPG, BMP, TIF)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Alle Dateien|*.*" };
            // Stops when the dialog is cancelled or no file is chosen.
            if (dlg.ShowDialog(this) != true || dlg.FileNames.Length == 0) return;
            var outDlg = new OpenFolderDialog { Title = Loc.T("Ausgabeordner für den Stapel-Export wählen") };
            if (outDlg.ShowDialog(this) != true) return;
            string root = Path.Combine(outDlg.FolderName, "Stapel_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // The output root is created before any work, and a failure there ends the batch with
            // its message.
            try { Directory.CreateDirectory(root); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            int done = 0, failed = 0, total = dlg.FileNames.Length;
            // Stapel: jedes Bild bekommt eine eigene Sitzung, nichts am Hauptfenster ändern
            SetBusy(true, "Stapel-Export startet …");
            // keep holds the window's own value of _h, which is restored after each image and once
            // more at the end.
            long keep = _h;
            // Stems are compared without regard to case, matching file-name behaviour on Windows.
            var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (int i = 0; i < total; i++)
                {
                    string file = dlg.FileNames[i];
                    Status.Text = Loc.T("Bild ") + (i + 1) + Loc.T(" von ") + total + ": " + Path.GetFileName(file);
                    // A zero return from session creation counts as a failure for that image.
                    long s = Ass.ass_session_create();
                    if (s == 0) { failed++; continue; }
                    try
                    {
                        _h = s;         // die Parameterübergabe soll auch an dieser Sitzung wirken
                        int stat;
                        // Settings, palette and image go into the new session while _h points to
                        // it. The inner finally restores _h even if one of these throws.
                        try { ApplySettings(); PaletteStore.Push(s); stat = LoadImageIntoCore(file, out _); }
                        finally { _h = keep; }
                        // A nonzero load status counts as a failure.
                        if (stat != 0) { failed++; continue; }
                        // Computing runs on a worker thread, and a result of 0 or less counts as a
                        // failure.
                        if (await Task.Run(() => Ass.ass_compute(s)) <= 0) { failed++; continue; }
                        // Two images of one name (logo.png, logo.jpg) would write the same files, so
                        // the second keeps its extension in the name.
                        string stem = Path.GetFileNameWithoutExtension(file);
                        // For example, logo.png then logo.jpg gives the folders logo and logo_jpg.
                        if (!stems.Add(stem)) stem += "_" + Path.GetExtension(file).TrimStart('.');
                        string target = Path.Combine(root, stem);
                        // A negative export result counts as a failure, and only images that pass
                        // every step increase done.
                        if (Ass.ass_export(s, target) < 0) { failed++; continue; }
                        done++;
                    }
                    finally { Ass.ass_session_destroy(s); }
                }
            }
            finally { _h = keep; SetBusy(false, ""); }
            // Failures are only mentioned when there are any.
            Status.Text = $"{Loc.T("Fertig: ")}{done}{Loc.T(" von ")}{total}{Loc.T(" exportiert")}" + (failed > 0 ? $", {failed}{Loc.T(" Fehler")}" : "") + $" → {root}";
        }

        private async void Report_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.Block()) return;
            // A report needs an existing result.
            if (!_hasResult) return;
            var dlg = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf",
                FileName = _lastBase + "_Bericht.pdf"
            };
            // The plan is computed anew for the current layers; on failure the report is abandoned.
            if (dlg.ShowDialog(this) != true) return;
            // Wirtschaftlichkeit berechnen
            if (!await RunWorkshopAsync()) return;
            // Busy is set only after the workshop run, which handles its own progress.
            SetBusy(true, "Erstelle Bericht …");
            string done = "";
            try
            {
                // The export findings go into the PDF together with the workshop figures.
                var findings = await CheckExportAsync();
                WriteReport(dlg.FileName, findings);
                done = Loc.T("Projekt-Bericht gespeichert: ") + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Projekt-Bericht", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { SetBusy(false, ""); }
            // The status is set only when the report was written, and a failure leaves only the
            // message box.
            if (done != "") Status.Text = done;
        }
    }
}
