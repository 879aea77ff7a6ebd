using System;
using System.Windows;
using System.Windows.Media;

namespace AssWin;

/// <summary>Start: Fenster aufbauen, Rechenkern verbinden, Zustand herstellen.</summary>
public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // One zoom-and-pan transform for the image and the overlays sitting on it; InitWorkshop
        // shares it with the other overlays.
        Preview.RenderTransform = FormatOv.RenderTransform = MaskOv.RenderTransform =
            new TransformGroup { Children = { _scale, _move } };
        // The Images size to the fitted picture and sit centred in the padded box; they scale about
        // that box's corner, as the other overlays and RulerOverlay's org do.
        Preview.LayoutUpdated += (_, _) => { ScaleAboutBox(Preview); ScaleAboutBox(FamilyOv); };
        RulerOv.View = () => (_scale.ScaleX, _move.X, _move.Y);
        _move.Changed += (_, _) => RulerOv.InvalidateVisual();
        SubstrateBox.SelectionChanged += (_, _) => UpdateSubstrateBackdrop();
        WeaveBox.SelectionChanged += (_, _) => { SubstrateTexture.CanvasWeave = WeaveBox.SelectedIndex; UpdateSubstrateBackdrop(); };
        InitWorkflow();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The language must be known before anything is tracked.
        Loc.LoadSetting();
        bool core = false;
        try
        {
            _h = Ass.ass_session_create();
            core = true;
            Status.Text = $"Kern geladen (Schnittstelle {Ass.ass_version()})";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // The window stays without a session; the settings panel, from which every job
            // reaches the core, stays disabled.
            MessageBox.Show(this, "Der Rechenkern (StencilBridge.dll) konnte nicht geladen werden:\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            SettingsPanel.IsEnabled = false;
        }
        MaterialStore.Load();
        RebuildPresetBox("Mylar-Folie 0.125 mm (Laser)");
        if (core)
        {
            PaletteStore.Load();
            PaletteStore.Push(_h);
        }
        RebuildPaletteBox(2);
        FillFormatBox();
        if (core) InitSpray();
        InitUndo();
        InitWorkshop();
        ResetSpray();
        ResetResult();
        UpdateLabels();
        UpdateSprayLabels();
        UpdateFamLabel();
        UpdateToggleTexts();
        UpdateMaskUi();
        UpdateAdhesiveState();
        UpdateSubstrateBackdrop();
        FamilyToolChanged();
        if (DemoMode.On) ApplyDemo();
        LangBox.SelectedIndex = Loc.English ? 1 : 0;
        Loc.Track(this);
    }

    /// <summary>Puts the image's transform origin on the padded box's corner (its margin).</summary>
    private static void ScaleAboutBox(FrameworkElement image)
    {
        if (image.ActualWidth <= 0 || image.ActualHeight <= 0) return;
        var at = VisualTreeHelper.GetOffset(image);
        var origin = new Point(-(at.X - image.Margin.Left) / image.ActualWidth,
                               -(at.Y - image.Margin.Top) / image.ActualHeight);
        if (image.RenderTransformOrigin != origin) image.RenderTransformOrigin = origin;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        if (_h != 0) Ass.ass_session_destroy(_h);
    }
}
