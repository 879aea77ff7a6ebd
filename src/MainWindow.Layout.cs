/*
 * Builds the main window's whole control tree in code rather than markup. InitializeComponent
 * creates each control, stores the ones other code reads in the internal fields, attaches their
 * event handlers and nests them into panels through small static factory helpers. Initial values
 * are set before handlers are attached, so building the window runs no handler for them. The
 * result is a docked layout: a status bar at the bottom, a scrolling settings column on the left,
 * and a work area with header, view bar, side panel and preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AssWin
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// These fields are assigned in InitializeComponent and stay null until it has run, so no
        /// handler or Update… method may read them before that.
        /// </summary>
        internal TextBlock Status;
        internal ProgressBar Busy;
        /// <summary>
        /// Holds only a ScrollViewer around the settings sections, so the long column scrolls
        /// inside the window.
        /// </summary>
        internal Grid SettingsPanel;
        internal Button SaveButton;
        internal ToggleButton BridgeModeCheck;
        internal ToggleButton ContourToggle;
        internal Button BridgeBackBtn;
        internal ToggleButton ColorsToggle;
        internal ComboBox SubstrateBox;
        internal StackPanel WeavePanel;
        internal ComboBox WeaveBox;
        internal TextBlock TolLabel;
        internal Slider TolSlider;
        internal ComboBox FormatBox;
        internal StackPanel FormatDetail;
        internal RadioButton FormatPortrait;
        internal RadioButton FormatLandscape;
        internal TextBlock FormatSizeLabel;
        internal StackPanel FormatCustomPanel;
        internal TextBox FormatW;
        internal TextBox FormatH;
        internal CheckBox RemoveBgCheck;
        internal CheckBox IllustrationCheck;
        internal ComboBox PresetBox;
        internal ComboBox PaletteBox;
        internal ComboBox TracerBox;
        internal TextBlock KLabel;
        internal Slider KSlider;
        internal Button SuggestButton;
        internal UniformGrid SuggestGrid;
        /// <summary>
        /// SugEco, SugBal and SugDet start with no content and share SugPick_Click; their grid
        /// stays collapsed until code shows it.
        /// </summary>
        internal Button SugEco;
        internal Button SugBal;
        internal Button SugDet;
        internal TextBlock SmoothLabel;
        internal Slider SmoothSlider;
        internal TextBlock BleedLabel;
        internal Slider BleedSlider;
        internal TextBlock CleanLabel;
        internal Slider CleanSlider;
        internal TextBox MotifWidth;
        internal TextBox FrameMargin;
        internal TextBlock BridgeLabel;
        internal Slider BridgeSlider;
        internal ComboBox StyleBox;
        internal CheckBox StableCheck;
        internal TextBlock SpanLabel;
        internal Slider SpanSlider;
        internal TextBox MaxBridgeBox;
        internal TextBox PassSize;
        internal TextBox HoleDia;
        internal TextBox Overcut;
        internal CheckBox SplitCheck;
        internal ComboBox PassTypeBox;
        internal ComboBox SubFoilBox;
        internal CheckBox PassCheck;
        internal CheckBox AdhesiveCheck;
        internal CheckBox WeedCheck;
        internal TextBox WeedGrid;
        internal TextBox WeedGap;
        internal CheckBox BleachCheck;
        internal CheckBox EngraveCheck;
        internal ComboBox UserPresetBox;
        internal Button PresetSaveBtn;
        internal Button PresetLoadBtn;
        internal Button PresetDeleteBtn;
        internal StackPanel WorkshopPanel;
        internal Button WorkshopBtn;
        internal TextBlock WorkshopInfo;
        internal TextBox MinWebBox;
        internal CheckBox WeakShowCheck;
        internal TextBlock WeakNote;
        internal TextBox FoilPriceBox;
        internal TextBox HourlyBox;
        internal TextBox PaintPriceBox;
        internal TextBlock CostInfo;
        internal TextBox TileBedW;
        internal TextBox TileBedH;
        internal TextBox TileOvBox;
        internal CheckBox TileShowCheck;
        internal TextBlock TileInfo;
        internal Expander SprayExpander;
        internal StackPanel SprayPanel;
        internal ComboBox SprayGunBox;
        internal TextBlock SpraySoftLabel;
        internal Slider SpraySoftSlider;
        internal TextBlock SprayGrainLabel;
        internal Slider SprayGrainSlider;
        internal TextBlock SpraySpatterLabel;
        internal Slider SpraySpatterSlider;
        internal TextBlock SprayFlowLabel;
        internal Slider SprayFlowSlider;
        internal TextBlock SprayStageLabel;
        internal Slider SprayStageSlider;
        internal Button SprayPlayButton;
        internal Button CalibBtn;
        internal Image CalibPhoto;
        internal TextBlock CalibNote;
        internal Expander EditExpander;
        internal RadioButton ToolOff;
        internal RadioButton ToolFlatten;
        internal RadioButton ToolBrush;
        internal RadioButton ToolReplace;
        internal RadioButton ToolFamily;
        internal RadioButton ToolPick;
        internal StackPanel FamilyPanel;
        internal RadioButton FamHue;
        internal RadioButton FamSim;
        internal CheckBox FamConn;
        internal TextBlock FamTolLabel;
        internal Slider FamTolSlider;
        internal CheckBox FamColorCheck;
        internal TextBlock FamCount;
        internal Button FamApplyBtn;
        internal TextBox EditColorBox;
        internal Border EditColorSwatch;
        internal TextBlock EditTolLabel;
        internal Slider EditTolSlider;
        internal TextBlock EditDriftLabel;
        internal Slider EditDriftSlider;
        internal CheckBox FlattenColorCheck;
        internal TextBlock BrushSizeLabel;
        internal Slider BrushSizeSlider;
        internal CheckBox BrushSmartCheck;
        internal ComboBox LangBox;
        internal Button HelpButton;
        internal TextBlock CardExport;
        internal Button ComputeButton;
        internal Border DemoBanner;
        internal Button ExportButton;
        internal TextBlock ZoomLabel;
        internal CheckBox PartBCheck;
        internal ComboBox PartPick;
        internal TextBlock LayerHeaderText;
        internal Button UndoButton;
        internal Button RedoButton;
        internal ToggleButton FormatToggle;
        internal ToggleButton CompareToggle;
        internal Slider CompareSlider;
        internal ToggleButton RulerToggle;
        internal CheckBox RulerFrame;
        internal ToggleButton ThinToggle;
        internal Slider ThinSlider;
        internal TextBlock ThinLabel;
        internal ToggleButton CumToggle;
        internal Slider OpacitySlider;
        internal TextBlock OpacityLabel;
        internal CheckBox ScrollZoomCheck;
        internal ToggleButton PipetteBtn;
        internal StackPanel MaskPanel;
        internal ToggleButton MaskAddBtn;
        internal ToggleButton MaskSubBtn;
        internal StackPanel MaskSizeBox;
        internal Slider MaskSizeSlider;
        internal TextBlock MaskSizeLabel;
        internal Button MaskResetBtn;
        internal ToggleButton CutSimBtn;
        /// <summary>
        /// Its Grid stacks Preview and the overlays in the order they were added, with RulerOv
        /// uppermost; ClipToBounds keeps a zoomed or shifted picture inside the border. The mouse
        /// handlers sit on this border, not on its children.
        /// </summary>
        internal Border ViewHost;
        internal Image Preview;
        internal FormatOverlay FormatOv;
        internal MaskOverlay MaskOv;
        internal WorkOverlay WorkOv;
        internal CutSimOverlay CutOv;
        internal Image FamilyOv;
        internal RulerOverlay RulerOv;
        internal TextBlock FormatWarn;
        internal TextBlock CardLayers;
        internal TextBlock CardInfo;
        internal TextBlock InfoFoils;
        internal TextBlock InfoMotif;
        internal TextBlock InfoTotal;
        internal TextBlock InfoCutPath;
        internal TextBlock InfoCutTime;
        internal TextBlock InfoMaterial;
        internal StackPanel LayerEditPanel;
        internal TextBox LayerNameBox;
        internal Border LayerColorSwatch;
        internal TextBox LayerColorBox;
        internal TextBox RecipeBox;
        internal CheckBox MasterUseCheck;
        /// <summary>
        /// Rows come from LayerRowTemplate; name and colour of the selected layer are edited in
        /// LayerNameBox and LayerColorBox, which commit on LostFocus and pass keys to
        /// LayerBox_KeyDown.
        /// </summary>
        internal ListBox LayerList;

        /// <summary>
        /// Window-level Loaded, Closed and PreviewKeyDown are attached first; PreviewKeyDown
        /// tunnels, so the window sees keys before a focused text box does. Several controls share
        /// one handler: ContourToggle and ColorsToggle use ViewToggle_Click, the compare, ruler,
        /// frame, thin-bridge and build-up controls use Opt_Changed, and most settings sliders use
        /// Slider_Changed. Content is set to the root DockPanel only at the end, once the whole
        /// tree exists.
        /// </summary>
        private void InitializeComponent()
        {
            Loaded += Window_Loaded;
            Closed += Window_Closed;
            PreviewKeyDown += Window_PreviewKeyDown;

            Status = new TextBlock { Text = "Bereit" };
            Busy = Hidden(new ProgressBar());
            SettingsPanel = new Grid();

            // project bar
            SaveButton = new Button { Content = "Projekt speichern …" };
            SaveButton.Click += SaveProject_Click;
            BridgeModeCheck = new ToggleButton { Content = "Stege" };
            BridgeModeCheck.Checked += BridgeMode_Changed;
            BridgeModeCheck.Unchecked += BridgeMode_Changed;
            ContourToggle = new ToggleButton { Content = "Vorschau: AN", IsChecked = true };
            ContourToggle.Click += ViewToggle_Click;
            BridgeBackBtn = new Button { Content = "Steg zurück" };
            BridgeBackBtn.Click += BridgeRemove_Click;
            ColorsToggle = new ToggleButton { Content = "Farben: AN", IsChecked = true };
            ColorsToggle.Click += ViewToggle_Click;
            var projectBar = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                ClickButton(OpenImage_Click, "Bild öffnen …"), SaveButton,
                ClickButton(OpenProject_Click, "Projekt öffnen (.abstencil) …"), BridgeModeCheck, ContourToggle,
                BridgeBackBtn, ClickButton(ResetAll_Click, "Reset"), ColorsToggle);

            // material and format
            SubstrateBox = NewCombo(0, "white|Weiß", "black|Schwarz", "wood|Holz", "walnut|Nussbaum", "metal|Metall",
                "canvas|Leinwand");
            WeaveBox = NewCombo(SubstrateTexture.CanvasWeave, "0|Fein", "1|Mittel", "2|Grob");
            WeavePanel = Fill(new StackPanel(), Caption("Gewebe"), WeaveBox);
            TolLabel = new TextBlock();
            TolSlider = NewSlider(Tol_Changed, 0, 20, 10);
            FormatBox = new ComboBox();
            FormatBox.SelectionChanged += Format_Changed;
            FormatPortrait = new RadioButton { Content = "Hoch", IsChecked = true };
            FormatPortrait.Checked += Format_Changed;
            FormatLandscape = new RadioButton { Content = "Quer" };
            FormatLandscape.Checked += Format_Changed;
            FormatSizeLabel = new TextBlock();
            FormatDetail = Hidden(Fill(new StackPanel(), FormatPortrait, FormatLandscape, FormatSizeLabel));
            FormatW = new TextBox { Text = "300" };
            FormatW.TextChanged += Format_TextChanged;
            FormatH = new TextBox { Text = "400" };
            FormatH.TextChanged += Format_TextChanged;
            FormatCustomPanel = Hidden(Fill(new StackPanel(), Caption("Breite × Höhe (mm):"), FormatW, FormatH));
            RemoveBgCheck = NewToggleCheck((_, _) => UpdateMaskUi(), "Hintergrund entfernen");
            IllustrationCheck = Hidden(new CheckBox { Content = "Illustrations-Modus", IsChecked = true });
            PresetBox = new ComboBox();
            PresetBox.SelectionChanged += Preset_Changed;
            PaletteBox = new ComboBox();
            TracerBox = NewCombo(0, "smoothFit|Glatte Kurven (Bézier)", "polygon|Präzise (Polygone)");

            // tracing
            KLabel = new TextBlock();
            KSlider = NewSlider(Slider_Changed, 1, 16, 4);
            SuggestButton = new Button { Content = "Schichtanzahl empfehlen" };
            SuggestButton.Click += Suggest_Click;
            SugEco = ClickButton(SugPick_Click);
            SugBal = ClickButton(SugPick_Click);
            SugDet = ClickButton(SugPick_Click);
            SuggestGrid = Hidden(Fill(new UniformGrid(), SugEco, SugBal, SugDet));
            SmoothLabel = new TextBlock();
            SmoothSlider = NewSlider(Slider_Changed, 1, 10, 3);
            BleedLabel = new TextBlock();
            BleedSlider = NewSlider(Slider_Changed, 0, 5, 1);
            CleanLabel = new TextBlock();
            CleanSlider = NewSlider(Slider_Changed, 0, 10, 2);
            MotifWidth = new TextBox { Text = "200" };
            FrameMargin = new TextBox { Text = "20" };

            // bridges and cutting
            BridgeLabel = new TextBlock();
            BridgeSlider = NewSlider(Slider_Changed, 0, 20, 5);
            StyleBox = NewCombo(0, "straight|Gerade", "curved|Gebogen", "tapered|Verjüngt");
            StableCheck = new CheckBox { Content = "Stabile Stege", IsChecked = true };
            SpanLabel = new TextBlock();
            SpanSlider = NewSlider(Slider_Changed, 30, 120, 60);
            MaxBridgeBox = new TextBox { Text = "0" };
            PassSize = new TextBox { Text = "10" };
            HoleDia = new TextBox { Text = "8" };
            Overcut = new TextBox { Text = "0.5" };
            SplitCheck = new CheckBox { Content = "Teilung A/B (Split-Modus)", IsChecked = true };
            PassTypeBox = NewCombo(1, "cross|Kreuz", "hole|Loch");
            SubFoilBox = NewCombo(0, "1|Aus", "2", "3", "4", "5", "6", "7", "8");
            PassCheck = new CheckBox { Content = "Passmarken setzen", IsChecked = true };
            AdhesiveCheck = NewToggleCheck(Adhesive_Changed, "Klebefolien-Modus (eine Master-Folie)");
            WeedCheck = new CheckBox { Content = "Weeding-Linien" };
            WeedGrid = new TextBox { Text = "50" };
            WeedGap = new TextBox { Text = "3" };
            BleachCheck = new CheckBox { Content = "Bleach-Modus (dunkles Textil)" };
            EngraveCheck = new CheckBox { Content = "Beschriftung gravieren", IsChecked = true };

            // presets and workshop
            UserPresetBox = new ComboBox();
            PresetSaveBtn = ClickButton(PresetSave_Click, "Speichern …");
            PresetLoadBtn = ClickButton(PresetLoad_Click, "Laden");
            PresetDeleteBtn = ClickButton(PresetDelete_Click, "Löschen");
            WorkshopBtn = ClickButton(Workshop_Click, "Werkstatt analysieren");
            WorkshopInfo = new TextBlock();
            WorkshopPanel = Fill(new StackPanel(), WorkshopBtn, WorkshopInfo);
            MinWebBox = new TextBox { Text = "1.2" };
            WeakShowCheck = NewToggleCheck(WorkOv_Changed, "Schwachstellen im Bild zeigen");
            WeakNote = new TextBlock();
            FoilPriceBox = new TextBox { Text = "12" };
            HourlyBox = new TextBox { Text = "30" };
            PaintPriceBox = new TextBox { Text = "0.6" };
            CostInfo = new TextBlock();
            TileBedW = new TextBox { Text = "600" };
            TileBedH = new TextBox { Text = "900" };
            TileOvBox = new TextBox { Text = "10" };
            TileShowCheck = NewToggleCheck(WorkOv_Changed, "Kachelraster im Bild zeigen");
            TileInfo = new TextBlock();

            // spray simulation
            SprayGunBox = new ComboBox();
            SprayGunBox.SelectionChanged += SprayGun_Changed;
            SpraySoftLabel = new TextBlock();
            SpraySoftSlider = NewSlider(SpraySlider_Changed, 1, 12, 6);
            SprayGrainLabel = new TextBlock();
            SprayGrainSlider = NewSlider(SpraySlider_Changed, 0, 1, 0.5, 0.05);
            SpraySpatterLabel = new TextBlock();
            SpraySpatterSlider = NewSlider(SpraySlider_Changed, 0, 1, 0.5, 0.05);
            SprayFlowLabel = new TextBlock();
            SprayFlowSlider = NewSlider(SpraySlider_Changed, 0.3, 1, 0.65, 0.05);
            SprayStageLabel = new TextBlock();
            SprayStageSlider = NewSlider(SprayStage_Changed, 0, 1, 0);
            SprayPlayButton = ClickButton(SprayPlay_Click, "▶ Abspielen");
            CalibBtn = ClickButton(SprayCalib_Click, "Foto laden & kalibrieren …");
            CalibPhoto = new Image();
            CalibNote = new TextBlock();
            SprayPanel = Fill(new StackPanel(),
                Caption("Pistole"), SprayGunBox, SpraySoftLabel, SpraySoftSlider, SprayGrainLabel, SprayGrainSlider,
                SpraySpatterLabel, SpraySpatterSlider, SprayFlowLabel, SprayFlowSlider,
                ClickButton(SprayRun_Click, "Simulation berechnen und zeigen"), SprayStageLabel, SprayStageSlider,
                SprayPlayButton, ClickButton(SprayReroll_Click, "🎲 Neu würfeln"), CalibBtn, CalibPhoto, CalibNote);
            SprayExpander = new Expander { Header = "Sprüh-Simulation", Content = SprayPanel };
            Section.SetKey(SprayExpander, "spray");

            // image editing
            ToolOff = NewTool("Aus (Zoom und Verschieben)", true);
            ToolFlatten = NewTool("Fläche glätten");
            ToolBrush = NewTool("Pinsel");
            ToolReplace = NewTool("Farbe ersetzen");
            ToolFamily = NewTool("Farbfamilie (alle Töne einer Farbe)");
            ToolPick = NewTool("Pipette (Farbe aus dem Bild)");
            FamHue = new RadioButton { Content = "Farbton (hell bis dunkel)", IsChecked = true };
            FamHue.Checked += Family_Opt;
            FamSim = new RadioButton { Content = "Ähnlich (nahe an der Farbe)" };
            FamSim.Checked += Family_Opt;
            FamConn = NewToggleCheck(Family_Opt, "Nur zusammenhängend", true);
            FamTolLabel = new TextBlock();
            FamTolSlider = NewSlider(FamTol_Changed, 0, 60, 30);
            FamColorCheck = new CheckBox { Content = "Mit gewählter Farbe füllen (sonst ein Ton)" };
            FamCount = new TextBlock { Text = "Ins Bild klicken" };
            FamApplyBtn = ClickButton(FamApply_Click, "Anwenden");
            FamilyPanel = Hidden(Fill(new StackPanel(),
                FamHue, FamSim, FamConn, FamTolLabel, FamTolSlider, FamColorCheck, FamCount,
                FamApplyBtn, ClickButton(FamDiscard_Click, "Verwerfen")));
            EditColorBox = new TextBox { Text = "#FF0000" };
            EditColorBox.TextChanged += EditColor_Changed;
            EditColorSwatch = new Border { Height = 16, Background = System.Windows.Media.Brushes.Red };
            EditTolLabel = new TextBlock();
            EditTolSlider = NewSlider(Slider_Changed, 0, 50, 25);
            EditDriftLabel = new TextBlock();
            EditDriftSlider = NewSlider(Slider_Changed, 0, 30, 15);
            FlattenColorCheck = new CheckBox { Content = "Glätten mit gewählter Farbe (sonst Mittelwert)" };
            BrushSizeLabel = new TextBlock();
            BrushSizeSlider = NewSlider(Slider_Changed, 1, 50, 25);
            BrushSmartCheck = new CheckBox { Content = "Pinsel nur auf ähnliche Farbe (Toleranz oben)" };
            var tools = Fill(new StackPanel(), Caption("Werkzeug (wirkt im Bild, rechte Maustaste = Verschieben)"),
                ToolOff, ToolFlatten, ToolBrush, ToolReplace, ToolFamily, ToolPick);
            EditExpander = new Expander
            {
                Header = "Bildbearbeitung",
                Content = Fill(new StackPanel(),
                    tools, FamilyPanel, Caption("Farbe (Hex)"), EditColorBox, EditColorSwatch, EditTolLabel, EditTolSlider,
                    EditDriftLabel, EditDriftSlider, FlattenColorCheck, BrushSizeLabel, BrushSizeSlider,
                    BrushSmartCheck)
            };
            Section.SetKey(EditExpander, "bearbeitung");

            var settings = Fill(new StackPanel(),
                NewSection("vorlage", "Vorlage & Ansicht", projectBar),
                NewSection("material", "Material & Profile",
                    Caption("Malgrund"), SubstrateBox, WeavePanel, TolLabel, TolSlider, Caption("Format"), FormatBox,
                    FormatDetail, FormatCustomPanel, RemoveBgCheck, IllustrationCheck, Caption("Materialprofil"),
                    PresetBox, ClickButton(Materials_Click, "Materialprofile bearbeiten …"),
                    Caption("Farbpalette (Farbnamen)"), PaletteBox, ClickButton(Palettes_Click, "Paletten verwalten …"),
                    Caption("Vektorisierung"), TracerBox),
                NewSection("farben", "Farbseparation & Details",
                    KLabel, KSlider, SuggestButton, SuggestGrid, SmoothLabel, SmoothSlider, BleedLabel, BleedSlider,
                    CleanLabel, CleanSlider),
                NewSection("geometrie", "Geometrie & Passmarken",
                    Caption("Motivbreite (mm)"), MotifWidth, Caption("Rahmen (mm)"), FrameMargin, BridgeLabel,
                    BridgeSlider, Caption("Steg-Stil"), StyleBox, StableCheck, SpanLabel, SpanSlider,
                    Caption("Max. Steglänge (mm, 0 = unbegrenzt)"), MaxBridgeBox, Caption("Größe (mm)"), PassSize,
                    Caption("Lochdurchmesser (mm)"), HoleDia, Caption("Überschnitt (mm)"), Overcut),
                NewSection("fertigung", "Fertigungs-Modus",
                    SplitCheck, Caption("Passmarken-Art"), PassTypeBox, Caption("Folien je Teil"), SubFoilBox, PassCheck,
                    AdhesiveCheck, WeedCheck, Caption("Raster der Weeding-Linien (mm, 10 bis 200)"), WeedGrid,
                    Caption("Abstand an Konturen (mm, 0,5 bis 10)"), WeedGap, BleachCheck, EngraveCheck),
                NewSection("extras", "Extras",
                    ClickButton(LayerSort_Click, "Reihenfolge: hell → dunkel"), Caption("Voreinstellungen"),
                    UserPresetBox, PresetSaveBtn, PresetLoadBtn, PresetDeleteBtn),
                NewSection("werkstatt", "Werkstatt & Auswertung",
                    WorkshopPanel, Caption("Mindest-Stegbreite (mm)"), MinWebBox, WeakShowCheck,
                    ClickButton(WorkshopAccept, "Verschmelzen"), ClickButton(WorkshopAccept, "Verbreitern", "widen"),
                    WeakNote, Caption("Folie (€ je m²)"), FoilPriceBox, Caption("Stundensatz Schneiden (€ je Stunde)"),
                    HourlyBox, Caption("Farbe (€ je ml)"), PaintPriceBox, CostInfo, Caption("Plotterbett Breite (mm)"),
                    TileBedW, Caption("Plotterbett Höhe (mm)"), TileBedH, Caption("Überlappung der Kacheln (mm)"),
                    TileOvBox, TileShowCheck, TileInfo, ClickButton(TilesExport_Click, "Kacheln exportieren …"),
                    ClickButton(Report_Click, "Projekt-Bericht (PDF) …"), ClickButton(PngSeries_Click, "PNG-Serie …"),
                    ClickButton(Batch_Click, "Stapel-Export …")),
                SprayExpander, EditExpander);
            SettingsPanel.Children.Add(new ScrollViewer { Content = settings });

            // header
            LangBox = NewCombo(0, "de|Deutsch", "en|English");
            LangBox.SelectionChanged += Lang_Changed;
            HelpButton = ClickButton(Help_Click, "Hilfe ▾");
            HelpButton.ContextMenu = new ContextMenu();
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpManual_Click, "Bedienungsanleitung (PDF) …"));
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpInfoOn_Click, "Alle Beschreibungen einblenden"));
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpInfoOff_Click, "Alle Beschreibungen ausblenden"));
            CardExport = new TextBlock { Text = "Übergabe & Export" };
            ComputeButton = ClickButton(Compute_Click, "Berechnen");
            DemoBanner = Hidden(new Border { Child = new TextBlock { Text = "Demo-Version – Export nur in der Vollversion" } });
            ExportButton = ClickButton(Export_Click, "Exportieren (SVG + DXF + Job-Sheet) …");
            var header = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                Caption("Sprache / Language"), LangBox, HelpButton, CardExport, ComputeButton, DemoBanner, ExportButton);

            // view bar
            ZoomLabel = new TextBlock { Text = "100 %" };
            PartBCheck = NewToggleCheck(Part_Changed, "Teil B anzeigen");
            PartPick = Hidden(new ComboBox { ToolTip = "Zeigt nur eine Teilfolie der aktiven Ebene (Folien je Teil)." });
            PartPick.SelectionChanged += PartPick_Changed;
            LayerHeaderText = new TextBlock();
            UndoButton = ClickButton(Undo_Click, "Rückgängig");
            RedoButton = ClickButton(Redo_Click, "Wiederholen");
            FormatToggle = new ToggleButton { Content = "Format" };
            FormatToggle.Click += FormatToggle_Click;
            CompareToggle = new ToggleButton { Content = "Vorher/Nachher" };
            CompareToggle.Click += Opt_Changed;
            CompareSlider = Hidden(NewSlider(Opt_SliderChanged, 0, 100, 50));
            RulerToggle = new ToggleButton { Content = "Lineale" };
            RulerToggle.Click += Opt_Changed;
            RulerFrame = Hidden(new CheckBox { Content = "inkl. Rahmen" });
            RulerFrame.Click += Opt_Changed;
            ThinToggle = new ToggleButton { Content = "Dünne Stege" };
            ThinToggle.Click += Opt_Changed;
            ThinSlider = Hidden(NewSlider(Opt_SliderChanged, 0.5, 2.5, 1.5, 0.1));
            ThinLabel = Hidden(new TextBlock());
            CumToggle = new ToggleButton { Content = "Aufbau (1..N)" };
            CumToggle.Click += Opt_Changed;
            OpacitySlider = NewSlider(Opt_SliderChanged, 0, 100, 50);
            OpacityLabel = new TextBlock { Text = "50 %" };
            ScrollZoomCheck = new CheckBox { Content = "Scrollen = Zoom", IsChecked = true };
            PipetteBtn = new ToggleButton { Content = "Pipette" };
            PipetteBtn.Click += PipetteBtn_Click;
            MaskAddBtn = new ToggleButton { Content = "+ Motiv" };
            MaskAddBtn.Click += MaskBtn_Click;
            MaskSubBtn = new ToggleButton { Content = "− Hintergrund" };
            MaskSubBtn.Click += MaskBtn_Click;
            MaskSizeSlider = NewSlider(MaskSize_Changed, 5, 55, 30);
            MaskSizeLabel = new TextBlock { Text = "30" };
            MaskSizeBox = Hidden(Fill(new StackPanel { Orientation = Orientation.Horizontal },
                Caption("Größe:"), MaskSizeSlider, MaskSizeLabel));
            MaskResetBtn = Hidden(ClickButton(MaskReset_Click, "Zurücksetzen"));
            MaskPanel = Hidden(Fill(new StackPanel { Orientation = Orientation.Horizontal },
                Caption("Maske:"), MaskAddBtn, MaskSubBtn, MaskSizeBox, MaskResetBtn));
            CutSimBtn = new ToggleButton { Content = "▶ Schnittsimulation" };
            CutSimBtn.Click += CutSim_Click;
            var viewBar = Fill(new WrapPanel(),
                ClickButton(ZoomIn_Click, "+"), ClickButton(ZoomOut_Click, "−"), ZoomLabel,
                ClickButton(Zoom100_Click, "100 %"), PartBCheck, PartPick, LayerHeaderText, UndoButton, RedoButton,
                FormatToggle, CompareToggle, CompareSlider, RulerToggle, RulerFrame, ThinToggle, ThinSlider, ThinLabel,
                CumToggle, Caption("Deckung:"), OpacitySlider, OpacityLabel, ScrollZoomCheck,
                ClickButton(ShowOriginal_Click, "Originalbild zeigen"), PipetteBtn,
                ClickButton(EditImageBtn_Click, "Bild bearbeiten"), MaskPanel, CutSimBtn,
                ClickButton(SprayBtn_Click, "▶ Sprüh-Simulation"));

            // preview with overlays
            Preview = new Image();
            FormatOv = new FormatOverlay();
            MaskOv = new MaskOverlay();
            WorkOv = new WorkOverlay();
            CutOv = new CutSimOverlay();
            FamilyOv = new Image();
            RulerOv = new RulerOverlay();
            ViewHost = new Border
            {
                ClipToBounds = true,
                Child = Fill(new Grid(), Preview, FormatOv, MaskOv, WorkOv, CutOv, FamilyOv, RulerOv)
            };
            ViewHost.MouseWheel += View_Wheel;
            ViewHost.MouseLeftButtonDown += View_Down;
            ViewHost.MouseLeftButtonUp += View_Up;
            ViewHost.MouseMove += View_Move;
            ViewHost.MouseRightButtonDown += View_RightDown;
            ViewHost.MouseRightButtonUp += View_RightUp;
            FormatWarn = Hidden(new TextBlock());

            // info cards and layers
            CardLayers = new TextBlock { Text = "Schichten-Reihenfolge" };
            CardInfo = new TextBlock { Text = "Projekt- & Zuschnitt-Daten" };
            InfoFoils = new TextBlock();
            InfoMotif = new TextBlock();
            InfoTotal = new TextBlock();
            InfoCutPath = new TextBlock();
            InfoCutTime = new TextBlock();
            InfoMaterial = new TextBlock();
            LayerNameBox = new TextBox();
            LayerNameBox.KeyDown += LayerBox_KeyDown;
            LayerNameBox.LostFocus += LayerName_Commit;
            LayerColorSwatch = new Border { Height = 16 };
            LayerColorBox = new TextBox();
            LayerColorBox.KeyDown += LayerBox_KeyDown;
            LayerColorBox.LostFocus += LayerColor_Commit;
            RecipeBox = new TextBox();
            RecipeBox.LostFocus += Recipe_Commit;
            MasterUseCheck = Hidden(NewToggleCheck(MasterUse_Changed, "In Master-Folie verwenden"));
            // Name and colour of a layer are edited with the layer list ("ebene" says so); the
            // section holds the rest.
            LayerEditPanel = Fill(new StackPanel(),
                Caption("Rezept (Jobsheet)"), RecipeBox, MasterUseCheck,
                ClickButton(LayerUp_Click, "▲ Nach oben"), ClickButton(LayerDown_Click, "▼ Nach unten"));
            LayerList = new ListBox { ItemTemplate = LayerRowTemplate() };
            LayerList.SelectionChanged += LayerList_SelectionChanged;
            var side = Fill(new StackPanel(),
                FormatWarn, CardLayers, CardInfo, Caption("Anzahl Folien:"), InfoFoils, Caption("Motivgröße:"), InfoMotif,
                Caption("Gesamtgröße (inkl. Rahmen):"), InfoTotal, Caption("Schnittweg gesamt:"), InfoCutPath,
                Caption("Geschätzte Schneidezeit:"), InfoCutTime, Caption("Material-Profil:"), InfoMaterial,
                NewSection("ebene", "Ebene bearbeiten", LayerEditPanel), Caption("Name der Ebene"), LayerNameBox,
                LayerColorSwatch, Caption("Farbe (Hex)"), LayerColorBox, LayerList);

            var work = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(viewBar, Dock.Top);
            DockPanel.SetDock(side, Dock.Right);
            Fill(work, header, viewBar, side, ViewHost);

            var statusBar = Fill(new StackPanel { Orientation = Orientation.Horizontal }, Status, Busy);
            var root = new DockPanel();
            DockPanel.SetDock(statusBar, Dock.Bottom);
            DockPanel.SetDock(SettingsPanel, Dock.Left);
            Fill(root, statusBar, SettingsPanel, work);
            Content = root;
        }

        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            // Children are added in argument order, which is their on-screen order in a StackPanel
            // and their stacking order in a Grid; in a DockPanel earlier docked children claim
            // their edge first and the last child fills what is left, which is why ViewHost and
            // work are passed last.
            foreach (var child in children) panel.Children.Add(child);
            // Returning the same panel lets calls nest, so a whole subtree is built in one
            // expression.
            return panel;
        }

        private static Button ClickButton(RoutedEventHandler handler, string text = null, object tag = null)
        {
            // A null text gives an empty button that code must label later, as with the three
            // suggestion buttons.
            var button = new Button { Content = text, Tag = tag };
            // One handler can serve several buttons and tell them apart by Tag: both workshop
            // buttons use WorkshopAccept, the merge button with a null Tag and the widen button
            // with "widen".
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// ValueChanged also fires when code sets Value, not only when the user drags. Range and
        /// start value are set before the handler is attached, so it does not run for them.
        /// Dragging snaps to multiples of step.
        /// </summary>
        private static Slider NewSlider(RoutedPropertyChangedEventHandler<double> handler,
            double min, double max, double value, double step = 1)
        {
            // With the default step of 1, snapping limits dragging to whole numbers, so KSlider
            // gives only 1 to 16; fractional sliders pass a step such as 0.05 or 0.1.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value,
                                      TickFrequency = step, IsSnapToTickEnabled = true };
            slider.ValueChanged += handler;
            return slider;
        }

        private static CheckBox NewToggleCheck(RoutedEventHandler handler, string text, bool on = false)
        {
            var check = new CheckBox { Content = text, IsChecked = on };
            // Checked and Unchecked go to the same handler, so it must read IsChecked for the new
            // state; IsChecked was set in the initializer before either was attached.
            check.Checked += handler;
            check.Unchecked += handler;
            return check;
        }

        private static MenuItem NewMenuItem(RoutedEventHandler handler, string header)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Items are "tag|text", or one word that serves as both. Selecting happens before the
        /// caller attaches SelectionChanged.
        /// </summary>
        private static ComboBox NewCombo(int selected, params string[] items)
        {
            var box = new ComboBox();
            foreach (var item in items)
            {
                // "white|Weiß" gives Tag "white" and Content "Weiß"; "2" has no bar, so parts[0]
                // and parts[^1] are the same and both become "2"; with two bars the middle part is
                // dropped.
                var parts = item.Split('|');
                box.Items.Add(new ComboBoxItem { Tag = parts[0], Content = parts[^1] });
            }
            // The index counts items in the order given: SubFoilBox with 0 starts on "Aus", whose
            // Tag is "1", and PassTypeBox with 1 starts on "hole".
            box.SelectedIndex = selected;
            return box;
        }

        /// <summary>
        /// One settings section, open at start: the Expander style in App.xaml gives it its "i"
        /// button and the descriptions stored under key in SectionTexts.
        /// </summary>
        private static Expander NewSection(string key, string header, params UIElement[] children)
        {
            // IsExpanded true opens the section; SprayExpander and EditExpander are built without
            // this helper, so they start closed and get their keys through Section.SetKey
            // directly.
            var section = new Expander { Header = header, IsExpanded = true, Content = Fill(new StackPanel(), children) };
            Section.SetKey(section, key);
            return section;
        }

        private static TextBlock Caption(string text) => new TextBlock { Text = text };

        /// <summary>For elements that an Update… method shows only when they apply.</summary>
        private static T Hidden<T>(T element) where T : UIElement
        {
            // Collapsed takes no layout space, unlike Hidden, so neighbouring controls close up
            // until an Update… method makes the element Visible.
            element.Visibility = Visibility.Collapsed;
            return element;
        }

        /// <summary>
        /// Not static, because it attaches the instance handler Tool_Changed.
        /// </summary>
        private RadioButton NewTool(string text, bool on = false)
        {
            var tool = new RadioButton { Content = text, IsChecked = on };
            // Only Checked is wired: the six tools share one parent panel and so one radio group,
            // where checking a tool unchecks the others, so each switch raises Checked on the
            // newly chosen tool. ToolOff is checked in the initializer, before this line, so no
            // handler runs for it at start.
            tool.Checked += Tool_Changed;
            return tool;
        }
    }
}
