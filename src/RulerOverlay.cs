/*
 * Draws mm rulers in an 18 px band along the top and left edges, and a dashed print-frame outline
 * when WithFrame is set. Each render calls View for the current zoom and pan, then builds the same
 * pad-and-fit mapping as the displayed image. Motif mm are converted to screen px through that
 * mapping. Nothing is drawn until View is set and ImgW and MotifW are positive.
 */
namespace AssWin;

using System;
using System.Windows;
using System.Windows.Media;

/// <summary>Linijki w mm wzdłuż górnej i lewej krawędzi podglądu, zgodne z bieżącym
/// powiększeniem i przesunięciem widoku (View).</summary>
public class RulerOverlay : FrameworkElement
{
    public double ImgW, ImgH, MotifW, MotifH, FrameMM;   // obraz (px), motyw i ramka (mm)
    public bool WithFrame;                               // odmierzanie od krawędzi ramki druku
    public double Pad = 10;                              // margines obrazu w panelu (px)
    public Func<(double S, double Mx, double My)>? View;

    protected override void OnRender(DrawingContext dc)
    {
        if (ImgW <= 0 || MotifW <= 0 || View == null) return;
        var (s, mx, my) = View();
        double W = ActualWidth, H = ActualHeight;
        // Pad is taken off both sides. The 10 px floor keeps the scale positive when the panel is
        // narrower than 2 * Pad.
        double bw = Math.Max(10, W - 2 * Pad), bh = Math.Max(10, H - 2 * Pad);
        double sc = Math.Min(bw / ImgW, bh / ImgH);
        double dw = ImgW * sc, dh = ImgH * sc;
        double ox = (bw - dw) / 2, oy = (bh - dh) / 2;
        double ppm = dw / MotifW;
        double pxmm = s * ppm;                    // mm obrazu -> px ekranu
        double off = WithFrame ? FrameMM : 0;     // przy ramce oś liczona od krawędzi druku
        var back = new SolidColorBrush(Color.FromArgb(0xE1, 30, 30, 30));
        var major = new Pen(Brushes.Gainsboro, 1);
        var minor = new Pen(new SolidColorBrush(Color.FromRgb(130, 130, 130)), 1);
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double[] NICE = { 0.5d, 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000 };
        double step = NICE[^1];
        // The major step is the first NICE value that puts ticks at least 60 px apart. For
        // example, pxmm = 3 gives 20 mm (60 px), since 10 mm would be only 30 px. If no value
        // fits, the step stays at 2000.
        foreach (double n in NICE) if (n * pxmm >= 60) { step = n; break; }
        // Minor ticks split the step into fifths only when they would be at least 6 px apart. For
        // 20 mm at 3 px/mm that is 12 px, giving 4 mm ticks; otherwise minor and major ticks
        // coincide.
        double sub = step * pxmm / 5 >= 6 ? step / 5 : step;
        void Axis(bool horiz)
        {
            double u = horiz ? W : H;                 // długość osi
            double org = Pad + (horiz ? s * ox + mx : s * oy + my);   // pozycja obrazu 0 w px ekranu
            // The visible range starts 18 px in, past the band where the other ruler sits.
            double cmin = (18 - org) / pxmm;          // zakres widocznych wartości
            double cmax = (u - org) / pxmm;
            // The first tick is rounded down to a multiple of sub in frame-relative units, so
            // labels fall on round values from the print edge. The 1e-9 slack in the loop keeps
            // the last tick despite float drift.
            double a = Math.Floor((cmin + off) / sub) * sub;
            for (double v = a; v <= cmax + off + 1e-9; v += sub)
            {
                double p = org + (v - off) * pxmm;
                if (p < 18) continue;
                // A tick is major when v is a whole multiple of step. The check uses a tolerance
                // because v grows by repeated addition and drifts.
                bool maj = Math.Abs(v / step - Math.Round(v / step)) < 1e-6;
                double tl = maj ? 11 : 5;
                if (horiz) dc.DrawLine(maj ? major : minor, new Point(p, 18 - tl), new Point(p, 18));
                else dc.DrawLine(maj ? major : minor, new Point(18 - tl, p), new Point(18, p));
                if (maj)
                {
                    var txt = new FormattedText(v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 9, Brushes.Gainsboro, ppd);
                    if (horiz) dc.DrawText(txt, new Point(p + 2, 0));
                    else // obrócony napis (-90°)
                    {
                        // Translate first, then rotate -90°, so the label reads upward and ends
                        // just above the tick. Both transforms are popped so the next tick starts
                        // untransformed.
                        dc.PushTransform(new TranslateTransform(0, p - 2));
                        dc.PushTransform(new RotateTransform(-90));
                        dc.DrawText(txt, new Point(0, 0));
                        dc.Pop(); dc.Pop();
                    }
                }
            }
        }
        // Tryb ramki: przerywany obrys obszaru druku.
        if (WithFrame)
        {
            var orange = new Pen(Brushes.Orange, 1.2); orange.DashStyle = new DashStyle(new[] { 4.0, 3 }, 0);
            // The frame corners are the motif corners pushed out by FrameMM, mapped with the same
            // pad, zoom and pan as the ticks.
            double x0 = Pad + s * (ox - FrameMM * ppm) + mx, y0 = Pad + s * (oy - FrameMM * ppm) + my;
            double x1 = Pad + s * (ox + (MotifW + FrameMM) * ppm) + mx, y1 = Pad + s * (oy + (MotifH + FrameMM) * ppm) + my;
            dc.DrawRectangle(null, orange, new Rect(new Point(x0, y0), new Point(x1, y1)));
        }
        // The bands are painted after the frame outline, so the outline never shows over the
        // rulers. They are painted before the ticks, so the ticks stay on top.
        dc.DrawRectangle(back, null, new Rect(0, 0, W, 18));
        dc.DrawRectangle(back, null, new Rect(0, 0, 18, H));
        Axis(true); Axis(false);
        dc.DrawLine(major, new Point(0, 18), new Point(W, 18));   // krawędzie pasów linijek
        dc.DrawLine(major, new Point(18, 0), new Point(18, H));
    }
}
