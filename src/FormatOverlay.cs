namespace AssWin;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

/// <summary>Warstwa formatu i znaczników pasowania na wyświetlanym obrazie motywu;
/// czysta nakładka, bez wpływu na wynik.</summary>
public class FormatOverlay : FrameworkElement
{
    public double ImgW, ImgH;            // rozmiar wyświetlanego obrazu (px)
    public double MotifW, MotifH;        // motyw (mm), do skali
    public double FrameMM;               // ramka druku wokół motywu
    public double PassR;                 // promień znacznika pasowania
    public (double W, double H)? Fmt;    // wybrany zaw-ćw (mm) lub null
    public bool Marks;                   // rysować narożne znaczniki pasowania
    public bool Hole;                    // otwór w środku znacznika zamiast krzyża
    public bool Warn;                    // motyw wystaje poza wybrany format
    /// <summary>Powiększenie wyświetlania; grubość linii jest przez nie dzielona.</summary>
    public double Zoom = 1.0;

    /// <summary>Geometria warstwy formatu (mm, współrzędne jak: lewy-górny naroża motywu = 0,0).</summary>
    public static (Rect Rect, Point[] Marks, bool Warn, bool MarkWarn) Layout(double motifW, double motifH,
        (double W, double H)? fmt, double frameMM, double passR, bool marks)
    {
        // With no format chosen the sheet is the motif itself, and warn and markWarn both stay
        // false.
        double W = fmt?.W ?? motifW, H = fmt?.H ?? motifH;
        // The sheet is centred on the motif; e.g. a 200x100 motif on 210x297 gives a rect at (-5,
        // -98.5).
        var fmtRect = new Rect((motifW - W) / 2, (motifH - H) / 2, W, H);
        // Marks sit mid-way across the frame band; a 10 mm frame puts them 5 mm outside each motif
        // corner.
        double off = frameMM / 2;
        Point[] pts = marks ? new[] { new Point(-off, -off), new Point(motifW + off, -off),
            new Point(-off, motifH + off), new Point(motifW + off, motifH + off) } : Array.Empty<Point>();
        // The 0.01 mm tolerance keeps an exact fit from warning because of rounding.
        bool warn = fmt != null && (motifW > W + 0.01 || motifH > H + 0.01);
        // znacznik o promieniu r mieści się w formacie, gdy jego środek leży w prostokącie
        // zwężonym o r; tolerancja 0,01 mm na zaokrąglenia geometrii.
        var inner = new Rect(fmtRect.X + passR - 0.01, fmtRect.Y + passR - 0.01,
            Math.Max(0, fmtRect.Width - 2 * (passR - 0.01)), Math.Max(0, fmtRect.Height - 2 * (passR - 0.01)));
        bool markWarn = fmt != null && pts.Any(p => !inner.Contains(p));
        return (fmtRect, pts, warn, markWarn);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // MotifW <= 0 returns early because ppm divides by it.
        if (ImgW <= 0 || ImgH <= 0 || MotifW <= 0) return;
        double w = ActualWidth, h = ActualHeight;
        double sc = Math.Min(w / ImgW, h / ImgH);
        double dw = ImgW * sc, dh = ImgH * sc;
        double ox = (w - dw) / 2, oy = (h - dh) / 2;
        // The displayed image width is taken to span MotifW mm.
        double ppm = dw / MotifW;
        Point P(double x, double y) => new(ox + x * ppm, oy + y * ppm);
        var l = Layout(MotifW, MotifH, Fmt, FrameMM, PassR, Marks);
        // Zoom is floored at 0.01, so a zero zoom never divides by zero.
        double th = 1.6 / Math.Max(Zoom, 0.01);   // stała grubość ekranowa niezależnie od skali
        var col = Warn ? new SolidColorBrush(Color.FromRgb(255, 140, 60)) : new SolidColorBrush(Color.FromRgb(235, 235, 235));
        var dash = new Pen(col, th) { DashStyle = new DashStyle(new[] { 3.0, 3 }, 0) };
        // A wider translucent dark pen under each dashed line keeps it visible on both light and
        // dark images.
        var dark = new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), th * 2.2);
        if (Fmt != null)   // wybrany format: obrys arkusza
        {
            var r = new Rect(P(l.Rect.X, l.Rect.Y), new Size(l.Rect.Width * ppm, l.Rect.Height * ppm));
            dc.DrawRectangle(null, dark, r);
            dc.DrawRectangle(null, dash, r);
        }
        double m = PassR * ppm;   // promień znacznika w mm -> px wyświetlania
        foreach (var pt in l.Marks)
        {
            var c = P(pt.X, pt.Y);
            if (Hole)
            {
                dc.DrawEllipse(null, dark, c, m, m);
                dc.DrawEllipse(null, dash, c, m, m);
            }
            else  // krzyż: poziomo + pionowo
            {
                foreach (var pen in new[] { dark, dash })
                {
                    dc.DrawLine(pen, new Point(c.X - m, c.Y), new Point(c.X + m, c.Y));
                    dc.DrawLine(pen, new Point(c.X, c.Y - m), new Point(c.X, c.Y + m));
                }
            }
        }
    }
}
