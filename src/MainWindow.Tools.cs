/*
 * Holds the window's state fields and the image retouching tools. CurrentTool reads which tool
 * toggle is checked, and the mouse handlers route a click to mask painting, bridge mode or the
 * current tool, in that order. Tool clicks map the mouse to image pixels with TryImagePoint and
 * call native edit functions on the handle _h. Any edit that changes pixels pushes an undo entry
 * and clears the computed result. The brush gathers points from mouse down to mouse up, between
 * ass_edit_begin and ass_edit_end, and redraws its preview at most every 40 ms. The right button,
 * and the left button when no tool is active, pan the view through _move.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace AssWin;

public partial class MainWindow : Window
{
    DateTime _cutStart; bool _cutInit; const double CutSeconds = 8;
    (int x, int y)? _famPt;
    bool _fillingLayer; (double x, double y)? _bridgeStart;
    bool _maskPainting; int _maskCountBefore;
    bool _sprayBusy, _applyingGun, _sprayInit; int _sprayStages;

    SettingsState _current;
    bool _restoring;
    bool _partBusy;

    WorkshopData? _ws;
    /// <summary>
    /// Native handle passed to every Ass call in these files.
    /// </summary>
    long _h;
    bool _hasImage, _hasResult;
    bool _drag;
    Point _dragLast;
    bool _dirty;

    void ApplyDemo()
    {
        Title = "AirbrushStencil Studio Demo 1.0";
        DemoBanner.Visibility = Visibility.Visible;
        ExportButton.Content = "Exportieren – nur Vollversion";
    }

    // Tool-Auswahl und der Pinsel-Ablauf.
    bool _brushing;

    Tool CurrentTool
    {
        get
        {
            // If several toggles were checked, the first in this order wins; none checked means
            // Off.
            if (ToolFlatten.IsChecked == true) return Tool.Flatten;
            if (ToolBrush.IsChecked == true) return Tool.Brush;
            if (ToolReplace.IsChecked == true) return Tool.Replace;
            if (ToolFamily.IsChecked == true) return Tool.Family;
            if (ToolPick.IsChecked == true) return Tool.Pick;
            return Tool.Off;
        }
    }

    void Tool_Changed(object sender, RoutedEventArgs e)
    {
        // Change events can fire before the named elements exist, so the handler does nothing
        // until they are set.
        if (ViewHost == null || ToolOff == null) return;
        FamilyToolChanged();
        bool drawing = CurrentTool != Tool.Off;
        ViewHost.Cursor = drawing ? Cursors.Cross : Cursors.Arrow;
        if (drawing && _hasImage)
        {
            // Tools edit the loaded image, so the layer selection is cleared and the original is
            // shown.
            LayerList.SelectedIndex = -1;
            ShowOriginal();
            Status.Text = CurrentTool switch
            {
                Tool.Flatten => "Fläche glätten: ins Bild klicken (rechte Maustaste verschiebt)",
                Tool.Brush => "Pinsel: im Bild malen (rechte Maustaste verschiebt)",
                Tool.Replace => "Farbe ersetzen: auf die Farbe klicken, die ersetzt werden soll",
                Tool.Family => "Farbfamilie: ins Bild klicken, die Auswahl wird markiert, dann Anwenden",
                _ => "Pipette: auf eine Farbe im Bild klicken",
            };
        }
    }

    // Zielfarbe: HTML-Farbwert aus dem Feld im Advanced.
    (int r, int g, int b) EditColor()
    {
        // A value with or without a leading # is accepted; anything ColorConverter cannot parse
        // falls back to red (255,0,0).
        try
        {
            string s = EditColorBox.Text.Trim();
            if (!s.StartsWith("#")) s = "#" + s;
            var c = (Color)ColorConverter.ConvertFromString(s);
            return (c.R, c.G, c.B);
        }
        catch { return (255, 0, 0); }
    }

    void EditColor_Changed(object sender, TextChangedEventArgs e)
    {
        if (EditColorSwatch == null) return;
        var (r, g, b) = EditColor();
        EditColorSwatch.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
    }

    // Kopie des aktuellen Bildes.
    byte[] SnapshotImage(out int w, out int h)
    {
        // The buffer holds w×h BGRA pixels, 4 bytes each; null is returned when either native call
        // reports an error.
        w = h = 0;
        if (Ass.ass_image_size(_h, out w, out h) != 0) return null;
        var buf = new byte[w * h * 4];
        if (Ass.ass_image_bgra(_h, buf, buf.Length) != 0) return null;
        return buf;
    }

    // Retuschen arbeiten am geladenen Bild.
    void RefreshAfterUndo()
    {
        LayerList.SelectedIndex = -1;
        ResetResult();
        ShowOriginal();
    }

    void PushImageUndo()
    {
        CommitSettings();
        // The undo and redo actions read _h when they run, not when they are pushed, and both
        // clear the result and show the original.
        PushUndo(new UndoEntry(
            () => { Ass.ass_edit_undo(_h); RefreshAfterUndo(); },
            () => { Ass.ass_edit_redo(_h); RefreshAfterUndo(); }));
    }

    void AfterEdit(string text)
    {
        LayerList.SelectedIndex = -1;
        ResetResult();
        ShowOriginal();
        Status.Text = text + " – bitte neu berechnen";
    }

    // Maus auf das Bild umrechnen; false, wenn sie danebenliegt.
    bool TryImagePoint(MouseEventArgs e, out double fx, out double fy)
    {
        // The preview is scaled uniformly and centred. For a 200×100 image in a 400×400 view: s=2,
        // ox=0, oy=100, so a mouse at (100,150) maps to (50,25). Points in the empty bands map
        // outside the image and return false.
        fx = fy = 0;
        if (!_hasImage || Ass.ass_image_size(_h, out int w, out int h) != 0) return false;
        var m = e.GetPosition(Preview);
        double vw = Preview.ActualWidth, vh = Preview.ActualHeight;
        if (vw <= 0 || vh <= 0) return false;
        double s = Math.Min(vw / w, vh / h);
        double ox = (vw - w * s) / 2, oy = (vh - h * s) / 2;
        fx = (m.X - ox) / s;
        fy = (m.Y - oy) / s;
        return fx >= 0 && fy >= 0 && fx < w && fy < h;
    }

    void StartPan(MouseEventArgs e)
    {
        _drag = true;
        _dragLast = e.GetPosition(ViewHost);
        ViewHost.CaptureMouse();
    }

    // Rechte Maustaste verschiebt die Ansicht in jedem Werkzeug.
    void View_RightDown(object sender, MouseButtonEventArgs e) => StartPan(e);

    void View_RightUp(object sender, MouseButtonEventArgs e)
    {
        _drag = false;
        // While a brush stroke is running the capture stays until the left button is released.
        if (!_brushing) ViewHost.ReleaseMouseCapture(); // der Pinsel haelt die Maus bis Mouse-Up
    }

    void View_Down(object sender, MouseButtonEventArgs e)
    {
        // Maskenmodus: Malen vor allem anderen.
        if (MaskMode != 0 && RemoveBgCheck.IsChecked == true && e.ClickCount == 1 && MaskDown(e)) return;
        if (BridgeModeCheck.IsChecked == true && _hasResult && CurrentTool == Tool.Off
            && LayerList.SelectedItem is LayerItem && e.ClickCount == 1)
        {
            BridgeClick(e);
            return;
        }
        var tool = CurrentTool;
        if (tool == Tool.Off)
        {
            // Without a tool a double click resets the view and a single click starts panning.
            if (e.ClickCount == 2) { ResetView(); return; } // Doppelklick: Ansicht zurueck
            StartPan(e);
            return;
        }
        // Tools react only to single clicks on a loaded image.
        if (!_hasImage || e.ClickCount > 1) return;
        if (LayerList.SelectedIndex >= 0)
        {
            LayerList.SelectedIndex = -1;
            ShowOriginal();
        }
        if (!TryImagePoint(e, out double fx, out double fy)) return;
        // Truncation gives pixel indices; TryImagePoint's fx < w and fy < h checks keep them
        // inside the image.
        int px = (int)fx, py = (int)fy;
        var (r, g, b) = EditColor();

        if (tool == Tool.Pick)
        {
            var buf = SnapshotImage(out int w, out _);
            if (buf == null) return;
            // Index into the BGRA snapshot; bytes are read red, green, blue, so B=0x10, G=0x20,
            // R=0x30 becomes "#302010".
            int i = (py * w + px) * 4;
            EditColorBox.Text = $"#{buf[i + 2]:X2}{buf[i + 1]:X2}{buf[i]:X2}";
            Status.Text = "Farbe übernommen: " + EditColorBox.Text;
        }
        else if (tool == Tool.Family)
        {
            FamilyClick(px, py);
        }
        else if (tool == Tool.Flatten)
        {
            // n is the number of pixels changed; zero pushes no undo entry and leaves the result
            // intact.
            int n = Ass.ass_edit_flatten(_h, px, py, EditTolSlider.Value, EditDriftSlider.Value,
                FlattenColorCheck.IsChecked == true ? 1 : 0, r, g, b);
            if (n > 0) { PushImageUndo(); AfterEdit($"Fläche geglättet ({n} Pixel)"); }
            else Status.Text = "Nichts geändert";
        }
        else if (tool == Tool.Replace)
        {
            int n = Ass.ass_edit_replace(_h, px, py, r, g, b, EditTolSlider.Value);
            if (n > 0) { PushImageUndo(); AfterEdit($"Farbe ersetzt ({n} Pixel)"); }
            else Status.Text = "Nichts geändert";
        }
        else if (tool == Tool.Brush)
        {
            // Points are kept as flat x,y pairs. ass_edit_begin opens a native edit that View_Up
            // closes, and the mouse is captured so the release arrives even outside the view.
            _brushing = true;
            _brushPts.Clear();
            _brushPts.Add(fx); _brushPts.Add(fy);
            Ass.ass_edit_begin(_h);
            PaintStroke();
            _brushClock.Restart();
            ShowOriginal();
            ViewHost.CaptureMouse();
        }
    }

    void PaintStroke()
    {
        var (r, g, b) = EditColor();
        // The tolerance is passed only when smart mode is on; -1 is passed otherwise.
        double smart = BrushSmartCheck.IsChecked == true ? EditTolSlider.Value : -1;
        Ass.ass_edit_brush(_h, _brushPts.ToArray(), _brushPts.Count / 2,
            BrushSizeSlider.Value, r, g, b, smart);
    }

    void View_Move(object sender, MouseEventArgs e)
    {
        if (MaskMode != 0 || _maskPainting) { MaskMove(e); if (_maskPainting) return; }
        if (_brushing)
        {
            if (TryImagePoint(e, out double fx, out double fy))
            {
                int n = _brushPts.Count;
                // Mouse down has already added one pair, so the last pair sits at n-2 and n-1. A
                // point is added only after moving at least one pixel on some axis.
                double dx = fx - _brushPts[n - 2], dy = fy - _brushPts[n - 1];
                if (Math.Abs(dx) >= 1 || Math.Abs(dy) >= 1)
                {
                    _brushPts.Add(fx); _brushPts.Add(fy);
                    if (_brushClock.ElapsedMilliseconds >= 40) // Vorschau hoechstens alle 40 ms neu zeichnen
                    {
                        PaintStroke();
                        ShowOriginal();
                        _brushClock.Restart();
                    }
                }
            }
            return;
        }
        if (!_drag) return;
        var p = e.GetPosition(ViewHost);
        // Panning accumulates each mouse delta into _move and keeps the latest position for the
        // next move.
        _move.X += p.X - _dragLast.X;
        _move.Y += p.Y - _dragLast.Y;
        _dragLast = p;
    }

    void View_Up(object sender, MouseButtonEventArgs e)
    {
        if (_maskPainting) { MaskUp(); return; }
        if (_brushing)
        {
            _brushing = false;
            // The stroke is painted once more with all its points before the native edit closes.
            PaintStroke(); // letzter Abschnitt genau so gezeichnet wie im fertigen Bild
            Ass.ass_edit_end(_h);
            ViewHost.ReleaseMouseCapture();
            PushImageUndo();
            AfterEdit("Pinselstrich gemalt");
            return;
        }
        _drag = false;
        ViewHost.ReleaseMouseCapture();
    }
}
