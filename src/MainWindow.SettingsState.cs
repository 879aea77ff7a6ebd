/*
 * Holds the window's settings-persistence helpers: a debounced trigger for undo commits, euro
 * price formatting, an immutable snapshot record of all settings, and text output that wraps lines
 * and starts new PDF pages as it fills them.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace AssWin;

public partial class MainWindow : Window
{
    // ── Settings persistence ─────────────────────────────────────────────────
    private void UndoableChange()
    {
        // While _restoring is set, changes leave the timer untouched.
        if (_restoring) return;
        // Stop then Start restarts the interval, so a burst of edits fires the timer only once,
        // after they pause.
        _commitTimer.Stop(); _commitTimer.Start();
    }

    /// <summary>
    /// Formats with the current culture, so 3.5 gives "3.50 €" or "3,50 €".
    /// </summary>
    internal static string Euro2(double v) => v.ToString("0.00", CultureInfo.CurrentCulture) + " €";
    internal static string Euro4(double v) => v.ToString("0.0000", CultureInfo.CurrentCulture) + " €";

    private sealed record UndoEntry(Action Undo, Action Redo);

    internal sealed record SettingsState(
        string MotifWidth, string FrameMargin, string Substrate,
        bool Bleach, double K,
        double Bleed, double Clean, double Smooth, double BridgeW,
        string Style, bool Split,
        bool Pass, string PassType, string PassSize,
        string HoleDia, string Overcut,
        bool Engrave, bool Weed,
        string Preset, string Palette, bool Adhesive,
        string WeedGrid, string WeedGap, bool Stable,
        double Span, string MaxBridge, string Tracer, string SubFoil);

    private static readonly string[] ConvertExt = { ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".tif", ".tiff", ".gif" };

    /// <summary>
    /// Resets y to 40, the same top margin the overflow check uses at the bottom.
    /// </summary>
    private static void PdfNewPage(ref PdfPage page) { page.pdf.NewPage(); page.y = 40; }
    private static void PdfWriteWrapped(string s, [Optional, DefaultParameterValue(40d)] double x,
        [Optional, DefaultParameterValue(10d)] double size, [Optional, DefaultParameterValue(false)] bool bold,
        [Optional] (double r, double g, double b)? col, [Optional, DefaultParameterValue(515d)] double width, ref PdfPage page)
    {
        foreach (var ln in Wrap(s, size, width))
        {
            // With size 10 and y 790, 790+14 = 804 exceeds 802, so a new page starts.
            if (page.y + size + 4 > 842 - 40) PdfNewPage(ref page);
            // Here page.y counts down from the top, so 842 - page.y - size turns it into a position
            // measured from the bottom.
            page.pdf.Text(x, 842 - page.y - size, ln, size, bold, col);
            // Each line takes its font size plus 4 points of spacing.
            page.y += size + 4;
        }
    }
}
