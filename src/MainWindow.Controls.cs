using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AssWin;

/// <summary>Gemeinsame Felder und Helfer der Bedienelemente.</summary>
public partial class MainWindow
{
    // A short pause after the last settings edit before it is committed as one undo step.
    readonly DispatcherTimer _commitTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    // Animation ticks of the cut simulation.
    readonly DispatcherTimer _cutTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    // One spray stage per tick while the simulation plays.
    readonly DispatcherTimer _sprayTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    readonly Stack<UndoEntry> _undo = new(), _redo = new();
    readonly List<(string Id, string Name, double[] Vals)> _guns = new();
    readonly List<(string Id, string Group, string Name, double W, double H)> _formats = new();
    // No real layer has index -1, so the first RefreshPartPick always builds the list.
    (int, int, int) _partKey = (-1, -1, -1);
    readonly List<(double x, double y, double r, bool add)> _maskStrokes = new();
    ulong _spraySeed = 1;
    readonly ScaleTransform _scale = new();
    readonly TranslateTransform _move = new();
    readonly List<double> _brushPts = new();
    readonly Stopwatch _brushClock = new();

    /// <summary>
    /// The box's number with comma or dot as decimal separator; the default when the text does not
    /// parse. Negative values pass, callers clamp where they need to.
    /// </summary>
    private static double Num(TextBox box, double def)
        => double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : def;

    /// <summary>Invariant text for a text box, the form Num reads back.</summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The selected ComboBoxItem's string Tag, "" when nothing is selected.</summary>
    private static new string Tag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>Selects the item with this Tag; leaves the selection as it is when none has it.</summary>
    private static void SelectTag(ComboBox box, string tag)
    {
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == tag);
        if (item != null) box.SelectedItem = item;
    }

    private void SetBusy(bool on, string text)
    {
        Busy.IsIndeterminate = on;
        Busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Undo and redo (buttons and keys) test SettingsPanel.IsEnabled, so they pause while busy too.
        SettingsPanel.IsEnabled = !on;
        if (!string.IsNullOrEmpty(text)) Status.Text = text;
    }

    private void UpdateLabels()
    {
        // Sliders raise ValueChanged while InitializeComponent builds the window; BrushSizeSlider
        // is the last of them to exist.
        if (BrushSizeSlider == null) return;
        KLabel.Text = "Farbebenen: " + Fmt(KSlider.Value);
        BleedLabel.Text = "Überlappung (Bleed): " + Fmt(BleedSlider.Value);
        CleanLabel.Text = "Detail-Bereinigung: " + Fmt(CleanSlider.Value);
        SmoothLabel.Text = "Glättung (Kontur): " + Fmt(SmoothSlider.Value);
        BridgeLabel.Text = "Stegbreite: " + Fmt(BridgeSlider.Value);
        SpanLabel.Text = "Abstand der Stege (mm): " + Fmt(SpanSlider.Value);
        TolLabel.Text = "Malgrund-Toleranz (ΔE): " + Fmt(TolSlider.Value);
        EditTolLabel.Text = "Toleranz (ΔE): " + Fmt(EditTolSlider.Value);
        EditDriftLabel.Text = "Abweichung vom Mittel (ΔE): " + Fmt(EditDriftSlider.Value);
        BrushSizeLabel.Text = "Pinselgröße (px): " + Fmt(BrushSizeSlider.Value);
    }

    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateLabels();

    private void Tol_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateLabels();

    /// <summary>The chosen material profile sets bridge width, frame margin, bleed and clean.</summary>
    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_restoring || MaterialStore.Find(Tag(PresetBox)) is not Mat m) return;
        BridgeSlider.Value = m.Bridge;
        FrameMargin.Text = Inv(m.Frame);
        BleedSlider.Value = m.Bleed;
        CleanSlider.Value = m.Clean;
        UpdateInfo();
    }

    private void RebuildPresetBox(string select)
    {
        PresetBox.Items.Clear();
        foreach (var m in MaterialStore.Items)
            PresetBox.Items.Add(new ComboBoxItem { Content = m.Name, Tag = m.Name });
        SelectTag(PresetBox, select);
        if (PresetBox.SelectedIndex < 0 && PresetBox.Items.Count > 0) PresetBox.SelectedIndex = 0;
    }

    private void ResetView()
    {
        ZoomBy(1 / _scale.ScaleX);
        _move.X = _move.Y = 0;
    }

    /// <summary>
    /// With "Scrollen = Zoom" the wheel zooms around the view's centre; without it the wheel pans
    /// (Shift sideways) and Ctrl + wheel zooms.
    /// </summary>
    private void View_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (ScrollZoomCheck.IsChecked == true || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            ZoomBy(e.Delta > 0 ? 1.25 : 1 / 1.25);
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) _move.X += e.Delta;
        else _move.Y += e.Delta;
        e.Handled = true;
    }

    private void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FormatBox == null) return;
        Loc.SetEnglish(LangBox.SelectedIndex == 1);
        Section.RefreshInfo(this);
        FillFormatBox();
    }
}
