/*
 * Connects the WPF controls to the native core through `Ass` for six jobs: an animated cut
 * preview, selecting and recolouring pixels of similar colour, a sheet-format overlay with
 * automatic preview margins, image import, editing layer names, colours and recipes, and the
 * palette editor. Most calls pass the handle `_h`. Text and buffers come back in two calls: the
 * first passes null and 0 to get the length, and the second fills an array of that size. The flags
 * `_restoring` and `_fillingLayer` are set while code fills controls, so change handlers ignore
 * those programmatic updates.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AssWin;

/// <summary>Hält die WPF-Oberfläche und ruft die Rechenkern-Brücke (`Ass`).</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Toggles the cut simulation. The first click attaches the timer handler once, guarded by
    /// `_cutInit`, so later clicks never stack handlers. Each tick sets progress to elapsed seconds
    /// divided by CutSeconds. It stops at 1.15, so the animation runs 15% of CutSeconds past one
    /// full pass.
    /// </summary>
    private void CutSim_Click(object sender, RoutedEventArgs e)
    {
        if (!_cutInit)
        {
            _cutInit = true;
            // eine volle Messer-Runde dauert einige Sekunden
            _cutTimer.Tick += (_, _) =>
            {
                double p = (DateTime.Now - _cutStart).TotalSeconds / CutSeconds;
                CutOv.Progress = p;
                CutOv.InvalidateVisual();
                if (p >= 1.15) StopCutSim();
            };
        }

        // A click while the timer runs or the overlay is active only stops the simulation.
        if (_cutTimer.IsEnabled || CutOv.Active)   // nochmal klicken = stoppen
        {
            StopCutSim();
            return;
        }

        // The click has already checked the toggle button, so every early exit unchecks it again.
        if (!_hasResult || LayerList.SelectedItem is not LayerItem sel)
        {
            CutSimBtn.IsChecked = false;
            Status.Text = Loc.T("Schnittsimulation: erst berechnen und eine Ebene wählen");
            return;
        }

        int part = PartBCheck.IsChecked == true ? 1 : 0;
        // With a null buffer and length 0 the call returns how many doubles the paths need. Zero,
        // a negative count or a failed work-size query aborts.
        int count = Ass.ass_layer_paths(_h, sel.Index, part, null, 0);
        if (count <= 0 || Ass.ass_work_size(_h, out int ww, out int wh) != 0)
        {
            CutSimBtn.IsChecked = false;
            Status.Text = Loc.T("Keine Schnittpfade in dieser Ebene");
            return;
        }

        var flat = new double[count];
        Ass.ass_layer_paths(_h, sel.Index, part, flat, count);
        CutOv.Paths.Clear();
        // The flat array holds, for each path, a point count n followed by n x/y pairs. For
        // example, [2, 0,0, 10,5, ...] yields one 4-value path. A count below 2 or a truncated
        // tail ends parsing, and any paths after it are dropped.
        for (int i = 0; i < flat.Length;)
        {
            int n = (int)flat[i++];
            if (n < 2 || i + n * 2 > flat.Length) break;
            var pts = new double[n * 2];
            Array.Copy(flat, i, pts, 0, n * 2);
            CutOv.Paths.Add(pts);
            i += n * 2;
        }
        CutOv.WorkW = ww;
        CutOv.WorkH = wh;
        CutOv.Progress = 0;
        CutOv.Active = true;
        CutSimBtn.IsChecked = true;
        CutSimBtn.Content = Loc.T("■ Stopp");
        // The start time is set before the timer starts, so the first tick measures from this
        // moment.
        _cutStart = DateTime.Now;
        _cutTimer.Start();
    }

    // ---- Farbfamilie — gleichfarbige Fläche per Klick wählen und umfärben -----

    private bool FamByHue => FamHue.IsChecked == true;

    /// <summary>
    /// Shows the family panel only for the family tool; leaving the tool also clears any selection
    /// overlay.
    /// </summary>
    private void FamilyToolChanged()
    {
        if (FamilyPanel == null) return;
        FamilyPanel.Visibility = CurrentTool == Tool.Family ? Visibility.Visible : Visibility.Collapsed;
        if (CurrentTool != Tool.Family) FamilyDiscard();
    }

    /// <summary>Überlagerung und Zähler wieder auf den leeren Zustand.</summary>
    private void FamilyDiscard()
    {
        _famPt = null;
        if (FamilyOv != null) FamilyOv.Source = null;
        if (FamCount != null) FamCount.Text = Loc.T("Ins Bild klicken");
        if (FamApplyBtn != null) FamApplyBtn.IsEnabled = false;
    }

    /// <summary>Klick aufs Bild; <paramref name="ix"/>/<paramref name="iy"/> sind Bildpixel.</summary>
    private void FamilyClick(int ix, int iy)
    {
        // Remembers the clicked pixel, so later tolerance or option changes recompute the
        // selection from the same point.
        _famPt = (ix, iy);
        UpdateFamily();
    }

    /// <summary>Markiert die gewählte Fläche im Bild; die Zahl ist die Treffer-Bildpunktmenge.</summary>
    private void UpdateFamily()
    {
        // Without a stored point, or when the image size cannot be read, the overlay is reset
        // instead.
        if (_famPt is not (int ix, int iy) || Ass.ass_image_size(_h, out int iw, out int ih) != 0)
        {
            FamilyDiscard();
            return;
        }
        // The mask has one byte per image pixel, and the core marks hits as non-zero. The return
        // value is the hit count, and a negative value is an error whose text is shown in the
        // counter.
        var mask = new byte[iw * ih];
        int hit = Ass.ass_family_select(_h, ix, iy, FamByHue ? 1 : 0, FamTolSlider.Value,
            FamConn.IsChecked == true ? 1 : 0, mask, mask.Length);
        if (hit < 0) { FamCount.Text = Ass.LastError(); return; }

        var px = new byte[iw * ih * 4];
        // Hit pixels get B=200, G=0, R=255, A=150, a half-transparent tint. All other pixels stay
        // at zero, which is fully transparent.
        for (int i = 0, o = 0; i < mask.Length; i++, o += 4)
            if (mask[i] != 0) { px[o] = 200; px[o + 1] = 0; px[o + 2] = 255; px[o + 3] = 150; } // BGRA
        var bmp = BitmapSource.Create(iw, ih, 96, 96, PixelFormats.Bgra32, null, px, iw * 4);
        // Freezing makes the bitmap immutable before it becomes the overlay's source.
        bmp.Freeze();
        FamilyOv.Source = bmp;
        FamCount.Text = $"{hit} " + Loc.T("Bildpunkte");
        // Apply is only enabled when at least one pixel matched.
        FamApplyBtn.IsEnabled = hit > 0;
    }

    private void Family_Opt(object sender, RoutedEventArgs e)
    {
        if (FamTolLabel == null || FamTolSlider == null) return;   // vor der Initialisierung
        UpdateFamLabel();
        if (_famPt != null) UpdateFamily();
    }

    private void FamTol_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (FamTolLabel == null) return;        // ValueChanged feuert bereits beim Aufbau des XAML
        UpdateFamLabel();
        if (_famPt != null) UpdateFamily();
    }

    /// <summary>
    /// The slider value is truncated to an integer, and a degree sign is added in hue mode.
    /// </summary>
    private void UpdateFamLabel()
        => FamTolLabel.Text = Loc.T("Toleranz: ") + ((int)FamTolSlider.Value) + (FamByHue ? "°" : "");

    private void FamApply_Click(object sender, RoutedEventArgs e)
    {
        // Applies with the same point, mode, tolerance and connectivity as the preview, plus the
        // colour-check flag and the edit colour. The overlay is cleared in every case; the image
        // undo entry and status message follow only when n, the changed pixel count, is positive.
        if (_famPt is not (int ix, int iy)) return;
        var (r, g, b) = EditColor();
        int n = Ass.ass_family_apply(_h, ix, iy, FamByHue ? 1 : 0, FamTolSlider.Value,
            FamConn.IsChecked == true ? 1 : 0, FamColorCheck.IsChecked == true ? 1 : 0, r, g, b);
        FamilyDiscard();
        if (n > 0)
        {
            PushImageUndo();
            AfterEdit($"Farbfamilie angewendet ({n} Pixel)");
        }
        else Status.Text = Loc.T("Nichts geändert");
    }

    private void FamDiscard_Click(object sender, RoutedEventArgs e) => FamilyDiscard();

    // ---- Format des Vorhabens (reine Prüfung — schneidet nie zu) ---------------
    /// <summary>Füllt die Formatauswahl einmalig aus dem Kern, gruppiert.</summary>
    private void FillFormatBox()
    {
        // The format list is read from the core only while `_formats` is empty. The buffer gets
        // one extra byte, but only the reported fn bytes are decoded. Any exception is swallowed,
        // and formats added before the failure stay in the list.
        if (_formats.Count == 0)
        {
            try
            {
                int fn = Ass.ass_formats_json(null, 0);
                var fbuf = new byte[fn + 1];
                Ass.ass_formats_json(fbuf, fbuf.Length);
                using var fdoc = JsonDocument.Parse(Encoding.UTF8.GetString(fbuf, 0, fn));
                foreach (var f in fdoc.RootElement.EnumerateArray())
                    _formats.Add((f.GetProperty("id").GetString() ?? "", f.GetProperty("group").GetString() ?? "",
                                  f.GetProperty("name").GetString() ?? "", f.GetProperty("widthMM").GetDouble(),
                                  f.GetProperty("heightMM").GetDouble()));
            }
            catch { }
        }
        // Remembers the selected tag and rebuilds every item, so group names pass through Loc.T
        // again. `_restoring` keeps Format_Changed quiet during the rebuild.
        string keep = Tag(FormatBox);
        _restoring = true;
        FormatBox.Items.Clear();
        FormatBox.Items.Add(new ComboBoxItem { Content = Loc.T("Kein Format"), Tag = "none" });
        foreach (var f in _formats)
            FormatBox.Items.Add(new ComboBoxItem { Content = Loc.T(f.Group) + " " + f.Name, Tag = f.Id });
        FormatBox.Items.Add(new ComboBoxItem { Content = Loc.T("Eigenes Format"), Tag = "custom" });
        // Reselects the previous tag, falling back to "none", and then to the first item if the
        // tag no longer exists.
        SelectTag(FormatBox, string.IsNullOrEmpty(keep) ? "none" : keep);
        if (FormatBox.SelectedIndex < 0) FormatBox.SelectedIndex = 0;
        _restoring = false;
        UpdateFormatUi();
    }

    /// <summary>Gewähltes Format in mm als Quer-/Hoch-geordnetes Paar; null ohne Format.</summary>
    private (double w, double h)? FormatSize()
    {
        // An empty tag or "none" means no format. Custom sizes are clamped to at least 10 mm each,
        // with 300 and 400 passed to Num as second arguments.
        string id = Tag(FormatBox);
        if (id == "" || id == "none") return null;
        double wMM, hMM;
        if (id == "custom")
        {
            wMM = Math.Max(10, Num(FormatW, 300));
            hMM = Math.Max(10, Num(FormatH, 400));
        }
        else
        {
            var f = _formats.FirstOrDefault(x => x.Id == id);
            // An id not found in the list yields the default tuple, whose Id is null, so no size
            // is returned.
            if (f.Id == null) return null;
            wMM = f.W;
            hMM = f.H;
        }
        // The smaller side goes to a and the larger to b, then orientation decides the order. A
        // custom 400×300 gives (300, 400) in portrait and (400, 300) in landscape.
        double a = Math.Min(wMM, hMM), b = Math.Max(wMM, hMM);
        return FormatLandscape.IsChecked == true ? (b, a) : (a, b);
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores selection events before initialisation and while FillFormatBox rebuilds the
        // list.
        if (!IsInitialized || _restoring || FormatDetail == null) return;
        UpdateFormatUi();
    }

    private void Format_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized || FormatDetail == null) return;  // vor dem Aufbau des XAML
        UpdateFormatUi();
    }

    /// <summary>Vorschau ein/ausblenden.</summary>
    private void FormatToggle_Click(object sender, RoutedEventArgs e) => UpdateFormatOverlay();

    /// <summary>
    /// Hides the details for "none" and shows the size inputs only for "custom". The label uses
    /// "0.#", so 210.5 stays "210.5" and 297 shows as "297".
    /// </summary>
    private void UpdateFormatUi()
    {
        if (FormatDetail == null) return;
        string id = Tag(FormatBox);
        bool has = id != "" && id != "none";
        FormatDetail.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        FormatCustomPanel.Visibility = id == "custom" ? Visibility.Visible : Visibility.Collapsed;
        var sz = FormatSize();
        FormatSizeLabel.Text = sz == null ? "" : $"{sz.Value.w:0.#} × {sz.Value.h:0.#} mm";
        UpdateFormatOverlay();
    }

    private void UpdateFormatOverlay()
    {
        UpdateFormatOverlayCore();
        UpdateRulers();   // das Format ist eine Ebene der Leiste
    }

    private void UpdateFormatOverlayCore()
    {
        // Draws the format overlay and sizes the shared margin around the preview. Whenever the
        // preview is off, there is no image, or the motif width is not positive, every layer goes
        // back to a 10 px margin.
        if (FormatOv == null || FormatToggle == null) return;
        var src = Preview.Source as BitmapSource;
        double motifWmm = Num(MotifWidth, 200);
        if (FormatToggle.IsChecked != true || !_hasImage || src == null || src.PixelWidth <= 0 || motifWmm <= 0)
        {
            FormatOv.Visibility = Visibility.Collapsed;
            FormatWarn.Visibility = Visibility.Collapsed;
            Preview.Margin = MaskOv.Margin = FormatOv.Margin = WorkOv.Margin = CutOv.Margin = FamilyOv.Margin =
                new Thickness(10);
            return;
        }
        int iw = src.PixelWidth, ih = src.PixelHeight;
        // The motif height follows the pixel aspect ratio: 200 mm wide at 1000×1500 px gives 300
        // mm.
        double motifHmm = motifWmm * ih / iw;          // Bild nie verzerrt
        double margin = Num(FrameMargin, 20);
        // Registration marks are drawn only when the registration box is checked and the adhesive
        // box is not.
        bool marks = PassCheck.IsChecked == true && AdhesiveCheck.IsChecked != true;
        bool hole = Tag(PassTypeBox) != "cross";       // Loch = Kreis, also Ø einzeln
        // passR is a radius: half the hole diameter for holes, or half the cross size otherwise.
        double passR = (hole ? Num(HoleDia, 8) : Num(PassSize, 10)) / 2;
        var fmt = FormatSize();
        // Layout returns the sheet rectangle in motif millimetres, whose left/top may be negative,
        // plus two warning flags. The second value is not used.
        var (sheet, _, outside, beyondFormat) = FormatOverlay.Layout(motifWmm, motifHmm, fmt, margin, passR, marks);
        // Rand um das Bild so weit, dass Passermarken und Format sichtbar bleiben.
        double hostW = ViewHost.ActualWidth, hostH = ViewHost.ActualHeight;
        double pad = 10;
        if (hostW > 40 && hostH > 40)
        {
            // The margin changes the available area, and the area sets scale in pixels per mm,
            // which in turn sets the margin, so three passes refine it. With a host of 800×600,
            // pad 10, a 1000×1000 px image and a 200 mm motif: avail is 780×580, the fit is 0.58
            // and the scale is 2.9 px/mm.
            for (int i = 0; i < 3; i++)     // drei Näherungsschritte
            {
                double availW = Math.Max(10, hostW - 2 * pad), availH = Math.Max(10, hostH - 2 * pad);
                double scale = Math.Min(availW / iw, availH / ih) * iw / motifWmm;
                double need = 0;
                if (marks)
                    need = (margin / 2 + Math.Max(Num(PassSize, 10), Num(HoleDia, 8))) * scale;
                if (fmt != null)
                {
                    // The largest overhang of the sheet beyond the motif on any side, in mm.
                    // Negative X or Y means the sheet reaches past the left or top edge.
                    double over = Math.Max(Math.Max(-sheet.X, -sheet.Y), Math.Max(sheet.Right - motifWmm, sheet.Bottom - motifHmm));
                    need = Math.Max(need, over * scale);   // Überstand ist in mm, der Rand in Pixeln
                }
                // Continuing the example with marks, margin 20, PassSize 10 and HoleDia 8: need =
                // (10 + 10) × 2.9 = 58, so pad becomes 68. The pad is clamped between 10 and a
                // third of the smaller host side.
                pad = Math.Clamp(need + 10, 10, Math.Min(hostW, hostH) / 3);
            }
        }
        // The picture and all its overlays share one margin so they stay aligned with the image.
        Preview.Margin = MaskOv.Margin = FormatOv.Margin = WorkOv.Margin = CutOv.Margin = FamilyOv.Margin =
            new Thickness(pad);
        FormatOv.ImgW = iw; FormatOv.ImgH = ih;
        FormatOv.MotifW = motifWmm; FormatOv.MotifH = motifHmm;
        FormatOv.FrameMM = margin;
        FormatOv.PassR = passR;
        FormatOv.Marks = marks;
        FormatOv.Hole = hole;
        FormatOv.Fmt = fmt;
        // The overlay gets the current view zoom from the scale transform.
        FormatOv.Zoom = _scale.ScaleX;
        FormatOv.Warn = outside || beyondFormat;
        FormatOv.Visibility = Visibility.Visible;
        FormatOv.InvalidateVisual();
        // Both conditions raise the warning flag, but when the motif exceeds the format its
        // message takes precedence over the registration-mark message.
        string wmsg = outside ? "Das Motiv ist größer als das gewählte Format."
            : beyondFormat    ? "Passermarken liegen außerhalb des gewählten Formats." : "";
        FormatWarn.Text = Loc.T(wmsg);
        FormatWarn.Visibility = wmsg == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Lädt eine Bilddatei in den Kern. Endungen aus <c>ConvertExt</c> und Dateien, die der
    /// Kern ablehnt, gehen über eine temporäre PNG-Kopie, die danach wieder gelöscht wird.
    /// </summary>
    private int LoadImageIntoCore(string path, out string error)
    {
        // Returns 0 on success, the core's return code on rejection, or -1 on an exception, with
        // the message in error.
        error = "";
        // tmp records any temporary PNG so that the finally block deletes it on every path and
        // ignores deletion errors.
        string? tmp = null;
        try
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            int rc;
            // Extensions in ConvertExt are always converted first. Others are tried directly and
            // converted only as a fallback; if the conversion throws, the first return code
            // stands.
            if (Array.IndexOf(ConvertExt, ext) >= 0)
            {
                tmp = ConvertToPng(path);     // dekodiert und dreht nach EXIF-Ausrichtung
                rc = Ass.ass_set_image_file(_h, tmp);
            }
            else
            {
                rc = Ass.ass_set_image_file(_h, path);
                if (rc != 0)
                {
                    try { tmp = ConvertToPng(path); rc = Ass.ass_set_image_file(_h, tmp); }
                    catch { /* bleibt beim ersten Befund */ }
                }
            }
            if (rc != 0) { error = Ass.LastError(); return rc; }
            // The base name comes from the original path, never from the temporary file's name.
            Ass.ass_set_string(_h, "baseName", Path.GetFileNameWithoutExtension(path));
            return 0;
        }
        catch (Exception e) { error = e.Message; return -1; }
        finally { if (tmp != null) { try { File.Delete(tmp); } catch { } } }
    }

    /// <summary>
    /// Dekodiert eine Bilddatei, richtet sie nach der EXIF-Ausrichtung aus und legt sie
    /// als temporäre PNG-Datei ab; liefert deren Pfad.
    /// </summary>
    private static string ConvertToPng(string path)
    {
        // With OnLoad, pixels are cached during decoding, so the file stream can be closed right
        // after.
        BitmapFrame src;        // OnLoad: der Frame bleibt nach dem Schließen der Datei gültig
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            src = BitmapDecoder.Create(fs, BitmapCreateOptions.None,
                                       BitmapCacheOption.OnLoad).Frames[0];

        // EXIF-Ausrichtung (Tag 274)
        int orientation = 1;
        // Reads orientation from both metadata query paths and accepts only values 1 to 8. Any
        // metadata exception leaves the default 1, meaning no change.
        try
        {
            if (src.Metadata is BitmapMetadata meta)
                foreach (var q in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
                    if (meta.ContainsQuery(q) && meta.GetQuery(q) is ushort o && o is >= 1 and <= 8)
                    { orientation = o; break; }
        }
        catch { }

        // The image is converted to Bgra32 before any rotation.
        BitmapSource box = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        if (orientation > 1)
        {
            var g = new TransformGroup();
            // Maps the EXIF orientation values: 2 and 4 mirror, 3 turns 180°, 6 and 8 rotate 90°
            // and 270°, and 5 and 7 rotate and then mirror, applied in the group's order.
            switch (orientation)
            {
                case 2: g.Children.Add(new ScaleTransform(-1, 1)); break;
                case 3: g.Children.Add(new RotateTransform(180)); break;
                case 4: g.Children.Add(new ScaleTransform(1, -1)); break;
                case 5: g.Children.Add(new RotateTransform(90)); g.Children.Add(new ScaleTransform(-1, 1)); break;
                case 6: g.Children.Add(new RotateTransform(90)); break;
                case 7: g.Children.Add(new RotateTransform(270)); g.Children.Add(new ScaleTransform(-1, 1)); break;
                case 8: g.Children.Add(new RotateTransform(270)); break;
            }
            box = new TransformedBitmap(box, g);
        }

        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(box));
        // A GUID in the file name keeps parallel imports apart; the caller deletes the file.
        string dest = Path.Combine(Path.GetTempPath(), "ass_import_" + Guid.NewGuid().ToString("N") + ".png");
        using (var fs = File.Create(dest))
            png.Save(fs);
        return dest;
    }

    /// <summary>
    /// When the core reports no name, a 1-based fallback is used, so layer 0 becomes "Ebene 1".
    /// </summary>
    private string LayerDisplayName(int i)
    {
        int n = Ass.ass_layer_name(_h, i, null, 0);
        if (n <= 0) return $"Ebene {i + 1}";
        var buf = new byte[n + 1];
        Ass.ass_layer_name(_h, i, buf, buf.Length);
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    private (int r, int g, int b) LayerRgb(int i)
    {
        long rgb = Ass.ass_layer_color(_h, i);
        // The colour is packed as 0xRRGGBB: 0xFF8800 unpacks to (255, 136, 0).
        return ((int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));
    }

    /// <summary>
    /// Rebuilds the whole list from the core. The selection is clamped, so 7 with 5 layers selects
    /// index 4 and a negative value selects 0; with no layers, nothing is selected.
    /// </summary>
    private void RefreshLayers(int select)
    {
        int n = Ass.ass_layer_count(_h);
        var items = new List<LayerItem>();
        for (int i = 0; i < n; i++)
        {
            var (r, g, b) = LayerRgb(i);
            items.Add(new LayerItem
            {
                Index = i,
                Name = $"{i + 1}  {LayerDisplayName(i)}",
                Step = $"{Loc.T("Schritt")} {i + 1}",    // Ebene = Sprühschritt
                Title = LayerDisplayName(i),
                Hex = $"#{r:X2}{g:X2}{b:X2}",
                Brush = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b)),
            });
        }
        LayerList.ItemsSource = items;
        if (n > 0) LayerList.SelectedIndex = Math.Clamp(select, 0, n - 1);
    }

    private void FillLayerEdit()
    {
        if (!_hasResult || LayerList.SelectedItem is not LayerItem sel) return;
        // While `_fillingLayer` is set, the commit handlers ignore the programmatic text changes
        // made below.
        _fillingLayer = true;
        var (r, g, b) = LayerRgb(sel.Index);
        LayerNameBox.Text = LayerDisplayName(sel.Index);
        LayerColorBox.Text = $"#{r:X2}{g:X2}{b:X2}";
        LayerColorSwatch.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        MasterUseCheck.IsChecked = Ass.ass_layer_in_master(_h, sel.Index) != 0;
        RecipeBox.Text = LayerRecipe(sel.Index);
        _fillingLayer = false;
        UpdateLayerHeader();
    }

    private string LayerRecipe(int i)
    {
        // Same two-call pattern as the layer name; no recipe yields an empty string.
        int n = Ass.ass_layer_recipe(_h, i, null, 0);
        if (n <= 0) return "";
        var buf = new byte[n + 1];
        Ass.ass_layer_recipe(_h, i, buf, buf.Length);
        return Encoding.UTF8.GetString(buf, 0, n);
    }

    /// <summary>Rezept zur gewählten Ebene; speichert direkt (kommt im Jobsheet mit).</summary>
    private void Recipe_Commit(object sender, RoutedEventArgs e)
    {
        // Writes only when the trimmed text differs from the stored recipe, marks the project
        // dirty and pushes no undo entry.
        if (_fillingLayer || !_hasResult || LayerList.SelectedItem is not LayerItem sel) return;
        string txt = RecipeBox.Text.Trim();
        if (txt == LayerRecipe(sel.Index)) return;
        Ass.ass_layer_set_recipe(_h, sel.Index, txt);
        _dirty = true;
        Status.Text = "Rezept gespeichert (kommt ins Jobsheet)";
    }

    // ---- Paletten-Manager ---------
    /// <summary>Paletten-Auswahl ohne Berechnung neu aufbauen (kein Anwenden).</summary>
    private void RebuildPaletteBox(int select)
    {
        // A caller that is restoring settings (the reset) keeps its flag.
        bool was = _restoring;
        // Selection changes during the rebuild are suppressed. Each item's Tag holds the palette
        // index as text, which Palettes_Click reads back, and the caller's flag is restored even
        // if filling throws.
        _restoring = true;
        try
        {
            PaletteBox.Items.Clear();
            for (int i = 0; i < PaletteStore.Palettes.Count; i++)
                PaletteBox.Items.Add(new ComboBoxItem { Content = PaletteStore.Palettes[i].Name, Tag = i.ToString() });
            if (PaletteBox.Items.Count > 0)
                PaletteBox.SelectedIndex = Math.Clamp(select, 0, PaletteBox.Items.Count - 1);
        }
        finally { _restoring = was; }
        _current = CaptureSettings();   // Palettenwechsel zählt nicht als Aufbereitungs-Änderung
    }

    private void Palettes_Click(object sender, RoutedEventArgs e)
    {
        // The current palette index from the tag, or 0 if it cannot be parsed.
        int autoSel = int.TryParse(Tag(PaletteBox), out var s) ? s : 0;
        var ebenen = new List<(string Name, int R, int G, int B)>();
        if (_hasResult)      // direkt nach dem Laden gibt es noch keine Ebenen
            for (int i = 0; i < Ass.ass_layer_count(_h); i++)
            {
                var (r, g, b) = LayerRgb(i);
                ebenen.Add((LayerDisplayName(i), r, g, b));
            }
        // The editor receives the layers as name/colour tuples, plus the current palette index.
        var dlg = new PaletteEditorWindow(ebenen, autoSel) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // After OK, the stored palettes are pushed to the core before the box is rebuilt and the
        // chosen index is written as paletteIndex.
        PaletteStore.Push(_h);
        RebuildPaletteBox(dlg.SelectedIndex);
        Ass.ass_set_double(_h, "paletteIndex", dlg.SelectedIndex);
        if (_hasResult)
        {
            int cur = LayerList.SelectedIndex;     // Ebenennamen/-farben sofort nachziehen
            // Reselects the previous layer, or the first one when none was selected.
            RefreshLayers(cur < 0 ? 0 : cur);
        }
        Status.Text = "Paletten gespeichert";
    }

    private void LayerBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)               // Enter = speichern und zur Ebenen-Liste
        {
            Keyboard.ClearFocus();            // LostFocus übernimmt den zuletzt stehenden Wert
            LayerList.Focus();
            // Marking the key as handled stops Enter from being processed any further.
            e.Handled = true;
        }
    }

    private void LayerName_Commit(object sender, RoutedEventArgs e)
    {
        // Only a changed trimmed name is written. The list is rebuilt and reselects this layer; no
        // undo entry is recorded for names.
        if (_fillingLayer || !_hasResult || LayerList.SelectedItem is not LayerItem it) return;
        string txt = LayerNameBox.Text.Trim();
        if (txt == LayerDisplayName(it.Index)) return;
        Ass.ass_layer_set_name(_h, it.Index, txt);
        _dirty = true;
        RefreshLayers(it.Index);
        Status.Text = "Ebenenname geändert";
    }

    private void LayerColor_Commit(object sender, RoutedEventArgs e)
    {
        if (_fillingLayer || !_hasResult || LayerList.SelectedItem is not LayerItem it) return;
        int idx = it.Index;
        string txt = LayerColorBox.Text.Trim();
        // Adds the missing hash, so "FF8800" is accepted as well. An unreadable value refills the
        // box with the stored colour.
        if (!txt.StartsWith("#")) txt = "#" + txt;
        Color c;
        try { c = (Color)ColorConverter.ConvertFromString(txt); }
        catch { FillLayerEdit(); Status.Text = "Farbe nicht lesbar (Beispiel: #FF8800)"; return; }
        var old = LayerRgb(idx);
        // An unchanged colour creates neither a core call nor an undo entry.
        if (old.r == c.R && old.g == c.G && old.b == c.B) return;
        CommitSettings();
        Ass.ass_layer_set_color(_h, idx, c.R, c.G, c.B);
        RefreshLayers(idx);
        // The new components are copied into locals for the closures, and idx is captured so undo
        // and redo target this layer whatever is selected later. Both do nothing once no result
        // exists.
        int nr = c.R, ng = c.G, nb = c.B;
        PushUndo(new UndoEntry(
            () => { if (_hasResult) { Ass.ass_layer_set_color(_h, idx, old.r, old.g, old.b); RefreshLayers(idx); } },
            () => { if (_hasResult) { Ass.ass_layer_set_color(_h, idx, nr, ng, nb); RefreshLayers(idx); } }));
        Status.Text = "Ebenenfarbe geändert";
    }
}
