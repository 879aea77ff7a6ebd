/*
 * Builds a small PDF by hand. Each page is kept as a text content stream in a StringBuilder. Text
 * always appends to the last page, so NewPage must run before the first Text. Save writes the
 * objects in a fixed numbering, records each byte offset and ends with the cross-reference table
 * and trailer. All output is encoded as Windows-1252. PdfPage bundles the writer with the current
 * height from the top for the report code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AssWin;

/// <summary>Seitenzustand des Berichts: der Schreiber und die Schreibposition von oben.</summary>
internal struct PdfPage
{
    public PdfWriter pdf;
    public double y;
}

/// <summary>
/// Kleiner eigener PDF-Schreiber: A4-Seiten (595 × 842 pt) mit Text in Helvetica und
/// Helvetica-Bold (WinAnsiEncoding) und RGB-Farbe.
/// </summary>
internal sealed class PdfWriter
{
    private static readonly Encoding Win1252;
    private readonly List<StringBuilder> _pages = new();

    static PdfWriter()
    {
        // Code page 1252 is available only after the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Win1252 = Encoding.GetEncoding(1252);
    }

    public void NewPage() => _pages.Add(new StringBuilder());

    /// <summary>Text ab (x, y) in Punkten, y vom unteren Seitenrand gemessen.</summary>
    public void Text(double x, double y, string text, double size, bool bold, (double r, double g, double b)? colour)
    {
        var (r, g, b) = colour ?? (0, 0, 0);
        // WinAnsi has no "≈"; "~" stands in for it.
        string s = text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace('≈', '~');
        // F1 and F2 are the font names that each page's resources map to objects 3 and 4 in Save.
        _pages[^1].Append($"BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(r)} {N(g)} {N(b)} rg {N(x)} {N(y)} Td ({s}) Tj ET\n");
    }

    public void Save(string path)
    {
        using var f = new FileStream(path, FileMode.Create);
        var offsets = new List<long>();
        void W(string s) { var b = Win1252.GetBytes(s); f.Write(b, 0, b.Length); }
        // Objects are numbered 1, 2, … in call order, and the offset recorded for each feeds the
        // xref table. The calls must therefore follow the numbers used in the references.
        void Obj(string body) { offsets.Add(f.Position); W($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }

        W("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        // 1 Katalog, 2 Seitenbaum, 3/4 Schriften, dann je Seite Seite und Inhalt.
        var kids = new StringBuilder();
        // Page i is object 5 + 2i and its content is 6 + 2i; with two pages that gives 5, 6, 7 and
        // 8.
        for (int i = 0; i < _pages.Count; i++) kids.Append($"{5 + 2 * i} 0 R ");
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        for (int i = 0; i < _pages.Count; i++)
        {
            var content = _pages[i].ToString();
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] " +
                $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            // Length counts Windows-1252 bytes, the same encoding W writes, so it matches the
            // stream. Every Text line ends in "\n", so endstream starts on its own line.
            Obj($"<< /Length {Win1252.GetByteCount(content)} >>\nstream\n{content}endstream");
        }
        long xref = f.Position;
        // Entry 0 is the free head of the list. Each entry is a fixed 20 bytes, with a 10-digit
        // offset.
        var sb = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        W(sb.ToString());
    }

    /// <summary>
    /// At most two decimals with an invariant dot: 595 gives "595" and 0.15 gives "0.15".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
