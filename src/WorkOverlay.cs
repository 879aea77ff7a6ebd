/*
 * Draws translucent red warning dots at Hot points and dashed outlines for Tiles. Both are placed
 * over a work area of WorkW by WorkH, scaled uniformly to fit the element and centred.
 */
namespace AssWin;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Nakładka obszaru roboczego: punkty ostrzeżeń i przerywane obrysy kafli.
/// Współrzędne podłoża (mm).
/// </summary>
public class WorkOverlay : FrameworkElement
{
    public List<Point> Hot = new();     // punkty ostrzeżeń
    public List<Rect> Tiles = new();    // kafle (przerywana ramka)
    public double WorkW, WorkH;

    protected override void OnRender(DrawingContext dc)
    {
        if (WorkW <= 0 || WorkH <= 0) return;
        double w = ActualWidth, h = ActualHeight;
        // The smaller axis ratio keeps the aspect ratio, and ox, oy centre the leftover space on
        // the other axis.
        double sc = Math.Min(w / WorkW, h / WorkH);
        double ox = (w - WorkW * sc) / 2, oy = (h - WorkH * sc) / 2;
        var hot = new SolidColorBrush(Color.FromArgb(70, 255, 60, 60));
        hot.Freeze();
        var hotPen = new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 70, 70)), 1.5);
        hotPen.Freeze();
        // Dots keep a fixed 7 px radius at any scale; only their centres are mapped.
        foreach (var p in Hot) dc.DrawEllipse(hot, hotPen, new Point(ox + p.X * sc, oy + p.Y * sc), 7, 7);
        var tilePen = new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 170, 40)), 1.5)
        {
            DashStyle = new DashStyle(new[] { 5.0, 3 }, 0),
        };
        tilePen.Freeze();
        // Tile rectangles are mapped through the same offset and scale as the dots, so they line
        // up with them.
        foreach (var t in Tiles) dc.DrawRectangle(null, tilePen, new Rect(ox + t.X * sc, oy + t.Y * sc, t.Width * sc, t.Height * sc));
    }
}
