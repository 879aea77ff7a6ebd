using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AssWin
{
    public partial class MainWindow : System.Windows.Window
    {
        internal TextBlock Status;
        internal ProgressBar Busy;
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
        internal ListBox LayerList;

        /// <summary>
        /// Builds the whole window in code. The order in which children go into each panel sets
        /// their on-screen order. Each element can sit in only one panel, so every control is added
        /// exactly once.
        /// </summary>
        private void InitializeComponent()
        {
            Loaded += Window_Loaded;
            Closed += Window_Closed;
            PreviewKeyDown += Window_PreviewKeyDown;

            Status = new TextBlock();
            Busy = new ProgressBar();
            SettingsPanel = new Grid();

            // project bar
            SaveButton = new Button();
            SaveButton.Click += SaveProject_Click;
            BridgeModeCheck = new ToggleButton();
            BridgeModeCheck.Checked += BridgeMode_Changed;
            BridgeModeCheck.Unchecked += BridgeMode_Changed;
            ContourToggle = new ToggleButton();
            ContourToggle.Click += ViewToggle_Click;
            BridgeBackBtn = new Button();
            BridgeBackBtn.Click += BridgeRemove_Click;
            ColorsToggle = new ToggleButton();
            ColorsToggle.Click += ViewToggle_Click;
            var projectBar = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                ClickButton(OpenImage_Click), SaveButton, ClickButton(OpenProject_Click),
                BridgeModeCheck, ContourToggle, BridgeBackBtn, ClickButton(ResetAll_Click), ColorsToggle);

            // material and format
            SubstrateBox = new ComboBox();
            WeaveBox = new ComboBox();
            WeavePanel = Fill(new StackPanel(), WeaveBox);
            TolLabel = new TextBlock();
            TolSlider = NewSlider(Tol_Changed);
            FormatBox = new ComboBox();
            FormatBox.SelectionChanged += Format_Changed;
            FormatPortrait = new RadioButton();
            FormatPortrait.Checked += Format_Changed;
            FormatLandscape = new RadioButton();
            FormatLandscape.Checked += Format_Changed;
            FormatSizeLabel = new TextBlock();
            FormatDetail = Fill(new StackPanel(), FormatPortrait, FormatLandscape, FormatSizeLabel);
            FormatW = new TextBox();
            FormatW.TextChanged += Format_TextChanged;
            FormatH = new TextBox();
            FormatH.TextChanged += Format_TextChanged;
            FormatCustomPanel = Fill(new StackPanel(), FormatW, FormatH);
            RemoveBgCheck = new CheckBox();
            IllustrationCheck = new CheckBox();
            PresetBox = new ComboBox();
            PresetBox.SelectionChanged += Preset_Changed;
            PaletteBox = new ComboBox();
            TracerBox = new ComboBox();

            // tracing
            KLabel = new TextBlock();
            KSlider = NewSlider(Slider_Changed);
            SuggestButton = new Button();
            SuggestButton.Click += Suggest_Click;
            SugEco = ClickButton(SugPick_Click);
            SugBal = ClickButton(SugPick_Click);
            SugDet = ClickButton(SugPick_Click);
            SuggestGrid = Fill(new UniformGrid(), SugEco, SugBal, SugDet);
            SmoothLabel = new TextBlock();
            SmoothSlider = NewSlider(Slider_Changed);
            BleedLabel = new TextBlock();
            BleedSlider = NewSlider(Slider_Changed);
            CleanLabel = new TextBlock();
            CleanSlider = NewSlider(Slider_Changed);
            MotifWidth = new TextBox();
            FrameMargin = new TextBox();

            // bridges and cutting
            BridgeLabel = new TextBlock();
            BridgeSlider = NewSlider(Slider_Changed);
            StyleBox = new ComboBox();
            StableCheck = new CheckBox();
            SpanLabel = new TextBlock();
            SpanSlider = NewSlider(Slider_Changed);
            MaxBridgeBox = new TextBox();
            PassSize = new TextBox();
            HoleDia = new TextBox();
            Overcut = new TextBox();
            SplitCheck = new CheckBox();
            PassTypeBox = new ComboBox();
            SubFoilBox = new ComboBox();
            PassCheck = new CheckBox();
            AdhesiveCheck = NewToggleCheck(Adhesive_Changed);
            WeedCheck = new CheckBox();
            WeedGrid = new TextBox();
            WeedGap = new TextBox();
            BleachCheck = new CheckBox();
            EngraveCheck = new CheckBox();

            // presets and workshop
            UserPresetBox = new ComboBox();
            PresetSaveBtn = ClickButton(PresetSave_Click);
            PresetLoadBtn = ClickButton(PresetLoad_Click);
            PresetDeleteBtn = ClickButton(PresetDelete_Click);
            WorkshopBtn = ClickButton(Workshop_Click);
            WorkshopInfo = new TextBlock();
            WorkshopPanel = Fill(new StackPanel(), WorkshopBtn, WorkshopInfo);
            MinWebBox = new TextBox();
            WeakShowCheck = NewToggleCheck(WorkOv_Changed);
            WeakNote = new TextBlock();
            FoilPriceBox = new TextBox();
            HourlyBox = new TextBox();
            PaintPriceBox = new TextBox();
            CostInfo = new TextBlock();
            TileBedW = new TextBox();
            TileBedH = new TextBox();
            TileOvBox = new TextBox();
            TileShowCheck = NewToggleCheck(WorkOv_Changed);
            TileInfo = new TextBlock();

            // spray simulation
            SprayGunBox = new ComboBox();
            SprayGunBox.SelectionChanged += SprayGun_Changed;
            SpraySoftLabel = new TextBlock();
            SpraySoftSlider = NewSlider(SpraySlider_Changed);
            SprayGrainLabel = new TextBlock();
            SprayGrainSlider = NewSlider(SpraySlider_Changed);
            SpraySpatterLabel = new TextBlock();
            SpraySpatterSlider = NewSlider(SpraySlider_Changed);
            SprayFlowLabel = new TextBlock();
            SprayFlowSlider = NewSlider(SpraySlider_Changed);
            SprayStageLabel = new TextBlock();
            SprayStageSlider = NewSlider(SprayStage_Changed);
            SprayPlayButton = ClickButton(SprayPlay_Click);
            CalibBtn = ClickButton(SprayCalib_Click);
            CalibPhoto = new Image();
            CalibNote = new TextBlock();
            SprayPanel = Fill(new StackPanel(),
                SprayGunBox, SpraySoftLabel, SpraySoftSlider, SprayGrainLabel, SprayGrainSlider,
                SpraySpatterLabel, SpraySpatterSlider, SprayFlowLabel, SprayFlowSlider,
                ClickButton(SprayRun_Click), SprayStageLabel, SprayStageSlider, SprayPlayButton,
                ClickButton(SprayReroll_Click), CalibBtn, CalibPhoto, CalibNote);
            SprayExpander = new Expander { Content = SprayPanel };
            Section.SetKey(SprayExpander, "spray");

            // image editing
            ToolOff = NewTool();
            ToolFlatten = NewTool();
            ToolBrush = NewTool();
            ToolReplace = NewTool();
            ToolFamily = NewTool();
            ToolPick = NewTool();
            FamHue = new RadioButton();
            FamHue.Checked += Family_Opt;
            FamSim = new RadioButton();
            FamSim.Checked += Family_Opt;
            FamConn = NewToggleCheck(Family_Opt);
            FamTolLabel = new TextBlock();
            FamTolSlider = NewSlider(FamTol_Changed);
            FamColorCheck = new CheckBox();
            FamCount = new TextBlock();
            FamApplyBtn = ClickButton(FamApply_Click);
            FamilyPanel = Fill(new StackPanel(),
                FamHue, FamSim, FamConn, FamTolLabel, FamTolSlider, FamColorCheck, FamCount,
                FamApplyBtn, ClickButton(FamDiscard_Click));
            EditColorBox = new TextBox();
            EditColorBox.TextChanged += EditColor_Changed;
            EditColorSwatch = new Border();
            EditTolLabel = new TextBlock();
            EditTolSlider = NewSlider(Slider_Changed);
            EditDriftLabel = new TextBlock();
            EditDriftSlider = NewSlider(Slider_Changed);
            FlattenColorCheck = new CheckBox();
            BrushSizeLabel = new TextBlock();
            BrushSizeSlider = NewSlider(Slider_Changed);
            BrushSmartCheck = new CheckBox();
            var tools = Fill(new StackPanel(), ToolOff, ToolFlatten, ToolBrush, ToolReplace, ToolFamily, ToolPick);
            EditExpander = new Expander
            {
                Content = Fill(new StackPanel(),
                    tools, FamilyPanel, EditColorBox, EditColorSwatch, EditTolLabel, EditTolSlider,
                    EditDriftLabel, EditDriftSlider, FlattenColorCheck, BrushSizeLabel, BrushSizeSlider,
                    BrushSmartCheck)
            };
            Section.SetKey(EditExpander, "bearbeitung");

            var settings = Fill(new StackPanel(),
                projectBar, SubstrateBox, WeavePanel, TolLabel, TolSlider, FormatBox, FormatDetail,
                FormatCustomPanel, RemoveBgCheck, IllustrationCheck, PresetBox, ClickButton(Materials_Click),
                PaletteBox, ClickButton(Palettes_Click), TracerBox, KLabel, KSlider, SuggestButton,
                SuggestGrid, SmoothLabel, SmoothSlider, BleedLabel, BleedSlider, CleanLabel, CleanSlider,
                MotifWidth, FrameMargin, BridgeLabel, BridgeSlider, StyleBox, StableCheck, SpanLabel,
                SpanSlider, MaxBridgeBox, PassSize, HoleDia, Overcut, SplitCheck, PassTypeBox, SubFoilBox,
                PassCheck, AdhesiveCheck, WeedCheck, WeedGrid, WeedGap, BleachCheck, EngraveCheck,
                ClickButton(LayerSort_Click), UserPresetBox, PresetSaveBtn, PresetLoadBtn, PresetDeleteBtn,
                WorkshopPanel, MinWebBox, WeakShowCheck, ClickButton(FixWeak_Click), ClickButton(FixWeak_Click),
                WeakNote, FoilPriceBox, HourlyBox, PaintPriceBox, CostInfo, TileBedW, TileBedH, TileOvBox,
                TileShowCheck, TileInfo, ClickButton(TilesExport_Click), ClickButton(Report_Click),
                ClickButton(PngSeries_Click), ClickButton(Batch_Click), SprayExpander, EditExpander);
            SettingsPanel.Children.Add(new ScrollViewer { Content = settings });

            // header
            LangBox = new ComboBox();
            LangBox.SelectionChanged += Lang_Changed;
            HelpButton = ClickButton(Help_Click);
            HelpButton.ContextMenu = new ContextMenu();
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpManual_Click));
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpInfoOn_Click));
            HelpButton.ContextMenu.Items.Add(NewMenuItem(HelpInfoOff_Click));
            CardExport = new TextBlock();
            ComputeButton = ClickButton(Compute_Click);
            DemoBanner = new Border();
            ExportButton = ClickButton(Export_Click);
            var header = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                LangBox, HelpButton, CardExport, ComputeButton, DemoBanner, ExportButton);

            // view bar
            ZoomLabel = new TextBlock();
            PartBCheck = NewToggleCheck(Part_Changed);
            PartPick = new ComboBox();
            PartPick.SelectionChanged += PartPick_Changed;
            LayerHeaderText = new TextBlock();
            UndoButton = ClickButton(Undo_Click);
            RedoButton = ClickButton(Redo_Click);
            FormatToggle = new ToggleButton();
            FormatToggle.Click += FormatToggle_Click;
            CompareToggle = new ToggleButton();
            CompareToggle.Click += Opt_Changed;
            CompareSlider = NewSlider(Opt_SliderChanged);
            RulerToggle = new ToggleButton();
            RulerToggle.Click += Opt_Changed;
            RulerFrame = new CheckBox();
            RulerFrame.Click += Opt_Changed;
            ThinToggle = new ToggleButton();
            ThinToggle.Click += Opt_Changed;
            ThinSlider = NewSlider(Opt_SliderChanged);
            ThinLabel = new TextBlock();
            CumToggle = new ToggleButton();
            CumToggle.Click += Opt_Changed;
            OpacitySlider = NewSlider(Opt_SliderChanged);
            OpacityLabel = new TextBlock();
            ScrollZoomCheck = new CheckBox();
            PipetteBtn = new ToggleButton();
            PipetteBtn.Click += PipetteBtn_Click;
            MaskAddBtn = new ToggleButton();
            MaskAddBtn.Click += MaskBtn_Click;
            MaskSubBtn = new ToggleButton();
            MaskSubBtn.Click += MaskBtn_Click;
            MaskSizeSlider = NewSlider(MaskSize_Changed);
            MaskSizeLabel = new TextBlock();
            MaskSizeBox = Fill(new StackPanel { Orientation = Orientation.Horizontal }, MaskSizeSlider, MaskSizeLabel);
            MaskResetBtn = ClickButton(MaskReset_Click);
            MaskPanel = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                MaskAddBtn, MaskSubBtn, MaskSizeBox, MaskResetBtn);
            CutSimBtn = new ToggleButton();
            CutSimBtn.Click += CutSim_Click;
            var viewBar = Fill(new WrapPanel(),
                ClickButton(ZoomIn_Click), ClickButton(ZoomOut_Click), ZoomLabel, ClickButton(Zoom100_Click),
                PartBCheck, PartPick, LayerHeaderText, UndoButton, RedoButton, FormatToggle, CompareToggle,
                CompareSlider, RulerToggle, RulerFrame, ThinToggle, ThinSlider, ThinLabel, CumToggle,
                OpacitySlider, OpacityLabel, ScrollZoomCheck, ClickButton(ShowOriginal_Click), PipetteBtn,
                ClickButton(EditImageBtn_Click), MaskPanel, CutSimBtn, ClickButton(SprayBtn_Click));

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
                Child = Fill(new Grid(), Preview, FormatOv, MaskOv, WorkOv, CutOv, FamilyOv, RulerOv)
            };
            ViewHost.MouseWheel += View_Wheel;
            ViewHost.MouseLeftButtonDown += View_Down;
            ViewHost.MouseLeftButtonUp += View_Up;
            ViewHost.MouseMove += View_Move;
            ViewHost.MouseRightButtonDown += View_RightDown;
            ViewHost.MouseRightButtonUp += View_RightUp;
            FormatWarn = new TextBlock();

            // info cards and layers
            CardLayers = new TextBlock();
            CardInfo = new TextBlock();
            InfoFoils = new TextBlock();
            InfoMotif = new TextBlock();
            InfoTotal = new TextBlock();
            InfoCutPath = new TextBlock();
            InfoCutTime = new TextBlock();
            InfoMaterial = new TextBlock();
            LayerNameBox = new TextBox();
            LayerNameBox.KeyDown += LayerBox_KeyDown;
            LayerNameBox.LostFocus += LayerName_Commit;
            LayerColorSwatch = new Border();
            LayerColorBox = new TextBox();
            LayerColorBox.KeyDown += LayerBox_KeyDown;
            LayerColorBox.LostFocus += LayerColor_Commit;
            RecipeBox = new TextBox();
            RecipeBox.LostFocus += Recipe_Commit;
            MasterUseCheck = NewToggleCheck(MasterUse_Changed);
            LayerEditPanel = Fill(new StackPanel(),
                LayerNameBox, LayerColorSwatch, LayerColorBox, RecipeBox, MasterUseCheck,
                ClickButton(LayerUp_Click), ClickButton(LayerDown_Click));
            LayerList = new ListBox { ItemTemplate = LayerRowTemplate() };
            LayerList.SelectionChanged += LayerList_SelectionChanged;
            var side = Fill(new StackPanel(),
                FormatWarn, CardLayers, CardInfo, InfoFoils, InfoMotif, InfoTotal, InfoCutPath,
                InfoCutTime, InfoMaterial, LayerEditPanel, LayerList);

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

        /// <summary>
        /// Appends the children in the given order and returns the same panel, so calls can be
        /// nested.
        /// </summary>
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        private static Button ClickButton(RoutedEventHandler handler)
        {
            var button = new Button();
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// ValueChanged also fires when code sets Value, not only when the user drags.
        /// </summary>
        private static Slider NewSlider(RoutedPropertyChangedEventHandler<double> handler)
        {
            var slider = new Slider();
            slider.ValueChanged += handler;
            return slider;
        }

        /// <summary>
        /// One handler runs for both Checked and Unchecked, so it has to read IsChecked rather than
        /// assume a direction.
        /// </summary>
        private static CheckBox NewToggleCheck(RoutedEventHandler handler)
        {
            var check = new CheckBox();
            check.Checked += handler;
            check.Unchecked += handler;
            return check;
        }

        private static MenuItem NewMenuItem(RoutedEventHandler handler)
        {
            var item = new MenuItem();
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Tool buttons have no GroupName, so WPF groups them by parent. They are exclusive because
        /// all of them share the tools panel. Only Checked is wired, so Tool_Changed runs for the
        /// newly chosen tool and never for the one being cleared.
        /// </summary>
        private RadioButton NewTool()
        {
            var tool = new RadioButton();
            tool.Checked += Tool_Changed;
            return tool;
        }
    }
}
