namespace AssWin;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Animacja drogi narzędzia: ścieżki rysowane po kolei według postępu Progress,
/// bieżąca ścieżka częściowo, z zaznaczoną końcówką narzędzia.
/// </summary>
public class CutSimOverlay : FrameworkElement
{
    public List<double[]> Paths = new();
    public double WorkW, WorkH, Progress;
    /// <summary>Rysuj tylko w zakładce symulacji.</summary>
    public bool Active;

    protected override void OnRender(DrawingContext dc)
    {
        if (!Active || WorkW <= 0 || WorkH <= 0 || Paths.Count == 0) return;
        double w = ActualWidth, h = ActualHeight;
        // One scale for both axes keeps the aspect ratio; ox and oy centre the work area in the
        // space left over.
        double sc = Math.Min(w / WorkW, h / WorkH);
        double ox = (w - WorkW * sc) / 2, oy = (h - WorkH * sc) / 2;
        // Each path is a flat array of x,y pairs, so point k sits at indices 2k and 2k+1.
        Point Pt(double[] a, int k) => new(ox + a[k * 2] * sc, oy + a[k * 2 + 1] * sc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), null, new Rect(ox, oy, WorkW * sc, WorkH * sc));
        int total = Paths.Count;
        // prog counts finished paths plus a fraction of the next one; e.g. Progress = 0.5 with 5 paths
        // gives 2.5: two full paths and half of the third.
        double prog = Math.Min(1.0, Progress) * total;
        int full = Math.Min(total, (int)prog);
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
            for (int i = 0; i < full; i++)
            {
                var pl = Paths[i]; int n = pl.Length / 2;
                gc.BeginFigure(Pt(pl, 0), false, false);
                for (int k = 1; k < n; k++) gc.LineTo(Pt(pl, k), true, false);
            }
        geo.Freeze();
        dc.DrawGeometry(null, new Pen(Brushes.Orange, 1.4), geo);
        // Once Progress reaches 1 every path is full, and no partial path or tip is drawn.
        if (full < total)
        {
            var pl = Paths[full]; int n = pl.Length / 2;
            double len = 0;
            for (int k = 1; k < n; k++) len += Math.Sqrt(Math.Pow(pl[k * 2] - pl[k * 2 - 2], 2) + Math.Pow(pl[k * 2 + 1] - pl[k * 2 - 1], 2));
            // The fraction scales the path's total length, so progress within a path follows
            // distance, not vertex count.
            double target = len * (prog - full), acc = 0;
            Point tip = Pt(pl, 0);
            var g2 = new StreamGeometry();
            using (var gc = g2.Open())
            {
                gc.BeginFigure(tip, false, false);
                for (int k = 1; k < n; k++)
                {
                    double sl = Math.Sqrt(Math.Pow(pl[k * 2] - pl[k * 2 - 2], 2) + Math.Pow(pl[k * 2 + 1] - pl[k * 2 - 1], 2));
                    if (acc + sl >= target)
                    {
                        // A zero-length segment gives u = 0 instead of dividing by zero.
                        double u = sl > 0 ? (target - acc) / sl : 0;
                        double xx = pl[k * 2 - 2] + (pl[k * 2] - pl[k * 2 - 2]) * u, yy = pl[k * 2 - 1] + (pl[k * 2 + 1] - pl[k * 2 - 1]) * u;
                        tip = new Point(ox + xx * sc, oy + yy * sc); gc.LineTo(tip, true, false); break;
                    }
                    acc += sl; tip = Pt(pl, k); gc.LineTo(tip, true, false);
                }
            }
            g2.Freeze();
            dc.DrawGeometry(null, new Pen(Brushes.Yellow, 2), g2);
            dc.DrawEllipse(Brushes.Red, null, tip, 4, 4);
        }
    }
}
