/*
 * Writes a text-only PDF project report. WriteReport makes a PdfPage around a new PdfWriter, opens
 * the first page through PdfNewPage, then writes each section with PdfWriteWrapped. Every call
 * takes the page by ref, so the write position and the writer it changes carry over to the next
 * call. Headings come first and are translated through Loc.T. Wrap splits text into lines that fit
 * a width, using a rough per-character width estimate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace AssWin;

public partial class MainWindow : Window
{
    // ---- Projekt-Bericht (PDF, nur Text) ----------------------------------------

    /// <summary>Zerlegt Text in Zeilen, die bei size pt in width pt passen (Helvetica-Breiten
    /// grob geschätzt); umbrochen wird an Leerzeichen und Zeilenumbrüchen.</summary>
    private static List<string> Wrap(string text, double size, double width)
    {
        // Estimates the width in em: 0.28 for a space, 0.67 for an uppercase letter and 0.52 for
        // any other character, then scales by the font size. For example, "Ab c" at 10 pt is (0.67
        // + 0.52 + 0.28 + 0.52) × 10 = 19.9 pt.
        static double W(string s, double size)
        {
            double w = 0;
            foreach (char c in s) w += c == ' ' ? 0.28 : char.IsUpper(c) ? 0.67 : 0.52;
            return w * size;
        }
        var lines = new List<string>();
        // CRLF is reduced to LF first, so no stray '\r' stays at the end of a word. Every
        // paragraph yields at least one line, and an empty paragraph yields a blank line.
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            string cur = "";
            foreach (var word in para.Split(' '))
            {
                string next = cur.Length == 0 ? word : cur + " " + word;
                // A word moves to a new line only when the current line already has text, so a
                // single word wider than width stays whole on its own line. Repeated spaces give
                // empty words and are kept.
                if (cur.Length > 0 && W(next, size) > width) { lines.Add(cur); cur = word; }
                else cur = next;
            }
            lines.Add(cur);
        }
        return lines;
    }

    /// <summary>Schreibt den Projekt-Bericht: Eckdaten, Folien in Sprühreihenfolge, Kosten und
    /// die Prüfung vor dem Export (findings).</summary>
    private void WriteReport(string path, List<string> findings)
    {
        var page = new PdfPage { pdf = new PdfWriter() };
        PdfNewPage(ref page);
        (double, double, double) head = (0.15, 0.3, 0.55);
        // Each heading gets 8 pt of extra space above it and is drawn at 12 pt bold in the heading
        // colour.
        void Heading(string s) { page.y += 8; PdfWriteWrapped(Loc.T(s), size: 12, bold: true, col: head, page: ref page); }

        PdfWriteWrapped(Loc.T("Projekt-Bericht · ") + _lastBase, size: 16, bold: true, page: ref page);

        Heading("ECKDATEN");
        // Bleach wins over adhesive foil, and both win over the split check; the German key is
        // translated only where it is written.
        string mode = BleachCheck.IsChecked == true ? "Bleach (eine Schablone)"
            : AdhesiveCheck.IsChecked == true ? "Klebefolie (Master-Folie)"
            : Ass.ass_has_split(_h) != 0 ? "Folien-Schablonen mit Split A/B" : "Folien-Schablonen";
        // Seconds are shown as minutes and padded seconds, so 125 s becomes "2 min 05 s".
        Ass.ass_cut_stats(_h, out double cutM, out int cutSec);
        foreach (var s in new[]
        {
            Loc.T("Motiv ") + InfoMotif.Text,
            Loc.T("Gesamt inkl. Rahmen ") + InfoTotal.Text,
            Loc.T("Modus: ") + Loc.T(mode),
            Loc.T("Folien: ") + InfoFoils.Text,
            Loc.T("Material: ") + InfoMaterial.Text,
            Loc.T("Schnittweg ") + cutM.ToString("0.00", CultureInfo.InvariantCulture) + " m",
            Loc.T("Schnittzeit ca. ") + $"{cutSec / 60} min {cutSec % 60:00} s",
            Loc.T("Sprühpistole / Düse: ") + Loc.T((SprayGunBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "–"),
        })
            PdfWriteWrapped(s, page: ref page);

        Heading("FOLIEN IN SPRÜHREIHENFOLGE");
        for (int i = 0; i < _ws.Layers.Count; i++)
        {
            var l = _ws.Layers[i];
            var (r, g, b) = LayerRgb(i);
            PdfWriteWrapped($"{i + 1}. {LayerDisplayName(i)} (#{r:X2}{g:X2}{b:X2}) ≈ {Fmt(l.Ml, "0.0")} ml"
                            + Loc.T(OversprayText(l, i)), bold: true, page: ref page);
            string recipe = LayerRecipe(i);
            if (recipe != "") PdfWriteWrapped(recipe, x: 55, width: 500, page: ref page);
            // Einfache Näherung: K aus dem hellsten Kanal, C/M/Y aus dem Rest.
            double k = 1 - Math.Max(r, Math.Max(g, b)) / 255.0;
            // For example, RGB (255, 128, 0) gives k = 0, C 0 %, M about 50 % and Y 100 %. Pure
            // black gives k = 1, and the guard returns 0 instead of dividing by zero.
            string P(int v) => Fmt(k >= 1 ? 0 : (1 - v / 255.0 - k) / (1 - k) * 100, "0");
            PdfWriteWrapped(Loc.T("Mischung (CMYK-Näherung): ")
                            + $"C {P(r)} % · M {P(g)} % · Y {P(b)} % · K {Fmt(k * 100, "0")} %", x: 55, width: 500, page: ref page);
        }

        Heading("KOSTEN");
        PdfWriteWrapped(CostText(), page: ref page);

        Heading("PRÜFUNG");
        // An empty findings list still writes one line, so the section never appears blank.
        if (findings.Count == 0) PdfWriteWrapped(Loc.T("Keine Auffälligkeiten."), page: ref page);
        foreach (var f in findings) PdfWriteWrapped("– " + f, page: ref page);

        page.pdf.Save(path);
    }
}
