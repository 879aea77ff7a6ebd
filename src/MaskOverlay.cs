namespace AssWin;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Podgląd maski: dokonane pociągnięcia (dodające lub usuwające) i aktualny zasięg pędzla.
/// Bez wpływu na wynik (czysta warstwa nakładki, ImgW/ImgH jak w FormatOverlay).
/// </summary>
public class MaskOverlay : FrameworkElement
{
    public List<(double X, double Y, double R, bool Add)> Strokes = new();
    public double ImgW, ImgH, WorkW, WorkH;
    public (double X, double Y, double R)? Pointer;

    protected override void OnRender(DrawingContext dc)
    {
        if (ImgW <= 0 || ImgH <= 0 || WorkW <= 0) return;
        double w = ActualWidth, h = ActualHeight;
        double sc = Math.Min(w / ImgW, h / ImgH);
        double ox = (w - ImgW * sc) / 2, oy = (h - ImgH * sc) / 2;
        // Strokes are in work px: workToImg maps them to image px, then sc maps them to screen.
        double workToImg = ImgW / WorkW;
        var fill = new SolidColorBrush(Color.FromArgb(90, 60, 220, 90));
        var del = new SolidColorBrush(Color.FromArgb(90, 235, 60, 60));
        fill.Freeze(); del.Freeze();
        foreach (var (x, y, r, a) in Strokes)
            dc.DrawEllipse(a ? fill : del, null, new Point(ox + x * workToImg * sc, oy + y * workToImg * sc), r * workToImg * sc, r * workToImg * sc);
        // Pointer is already in image px, so only sc applies, unlike Strokes.
        if (Pointer is { } p)
            dc.DrawEllipse(null, new Pen(Brushes.White, 1.2), new Point(ox + p.X * sc, oy + p.Y * sc), p.R * sc, p.R * sc);
    }
}
