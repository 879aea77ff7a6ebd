/*
 * Keeps the spray-gun sliders, the gun presets and the engine's spray settings in step, and runs
 * the spray simulation on a worker thread so its stages can be stepped through or played back on a
 * timer. Settings edits are saved as before/after snapshots on undo and redo stacks; a commit
 * timer groups rapid edits into one entry, and the _restoring and _applyingGun flags stop
 * programmatic control changes from looping back as user edits. The same view also drives the
 * preview toggles, the ruler overlay and the part picker list.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace AssWin;

public partial class MainWindow : Window
{
    private void UpdateSprayLabels()
    {
        // Slider events can fire before all labels exist, so nothing is written until they do.
        if (SpraySoftLabel is null || SprayFlowLabel is null) return;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Softness is shown as a whole number because every path that sets it rounds it to 1–12.
        SpraySoftLabel.Text = $"Weichheit (Düsenabstand): {(int)SpraySoftSlider.Value}";
        SprayGrainLabel.Text = "Körnung: " + SprayGrainSlider.Value.ToString("0.00", culture);
        SpraySpatterLabel.Text = "Spritzer: " + SpraySpatterSlider.Value.ToString("0.00", culture);
        SprayFlowLabel.Text = "Farbdeckung: " + SprayFlowSlider.Value.ToString("0.00", culture);
    }

    private void SprayGun_Changed(object sender, SelectionChangedEventArgs e)
    {
        // _applyingGun is set while SpraySlider_Changed switches the box back to its first item,
        // so that switch returns here at once.
        if (_applyingGun || SprayGunBox.SelectedItem is not ComboBoxItem item) return;
        var gun = _guns.FirstOrDefault(g => g.Id == item.Tag as string);
        // A null Vals means the entry has no preset values.
        if (gun.Vals is null) return; // "Eigene" selected -> leave sliders as they are
        // Held while the sliders move so SpraySlider_Changed does not treat the preset as a manual
        // edit and reselect item 0.
        _applyingGun = true;
        // Vals holds softness, grain, spatter and flow in that order; the last three snap to steps
        // of 0.05, e.g. grain 0.37 → 7.4 → 7 → 0.35, and flow never goes below 0.3.
        SpraySoftSlider.Value = Math.Clamp(Math.Round(gun.Vals[0]), 1, 12);
        SprayGrainSlider.Value = Math.Clamp(Math.Round(gun.Vals[1] * 20) / 20, 0, 1);
        SpraySpatterSlider.Value = Math.Clamp(Math.Round(gun.Vals[2] * 20) / 20, 0, 1);
        SprayFlowSlider.Value = Math.Clamp(Math.Round(gun.Vals[3] * 20) / 20, 0.3, 1);
        _applyingGun = false;
        UpdateSprayLabels();
    }

    private void SpraySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSprayLabels();
        // Moving a slider means "my own settings now" unless a gun is being applied.
        if (!_applyingGun && _sprayInit && SprayGunBox.Items.Count > 0 && SprayGunBox.SelectedIndex != 0)
        {
            // Setting SelectedIndex raises SprayGun_Changed, which sees the flag and leaves the
            // sliders alone.
            _applyingGun = true;
            SprayGunBox.SelectedIndex = 0;
            _applyingGun = false;
        }
    }

    private void ApplySpraySettings()
    {
        // Pushes the current slider values and seed into the engine under fixed keys; the gun ID
        // falls back to "custom" when no item is selected.
        Ass.ass_set_double(_h, "spraySoftness", SpraySoftSlider.Value);
        Ass.ass_set_double(_h, "sprayGrain", SprayGrainSlider.Value);
        Ass.ass_set_double(_h, "spraySpatter", SpraySpatterSlider.Value);
        Ass.ass_set_double(_h, "sprayFlow", SprayFlowSlider.Value);
        Ass.ass_set_double(_h, "spraySeed", _spraySeed);
        Ass.ass_set_string(_h, "sprayGunID", (SprayGunBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "custom");
    }

    /// <summary>
    /// Each key is optional and type-checked, so a missing or mistyped value leaves that slider
    /// unchanged; values get the same rounding and ranges as the presets.
    /// </summary>
    private void ReadSpraySettings(JsonElement s)
    {
        InitSpray();
        // The gun tag is selected while this flag is set, so its preset values cannot overwrite
        // the sliders just loaded.
        _applyingGun = true;
        if (s.TryGetProperty("spraySoftness", out var sp) && sp.ValueKind == JsonValueKind.Number)
            SpraySoftSlider.Value = Math.Clamp(Math.Round(sp.GetDouble()), 1, 12);
        if (s.TryGetProperty("sprayGrain", out var sg) && sg.ValueKind == JsonValueKind.Number)
            SprayGrainSlider.Value = Math.Clamp(Math.Round(sg.GetDouble() * 20) / 20, 0, 1);
        if (s.TryGetProperty("spraySpatter", out var ss) && ss.ValueKind == JsonValueKind.Number)
            SpraySpatterSlider.Value = Math.Clamp(Math.Round(ss.GetDouble() * 20) / 20, 0, 1);
        if (s.TryGetProperty("sprayFlow", out var sf) && sf.ValueKind == JsonValueKind.Number)
            SprayFlowSlider.Value = Math.Clamp(Math.Round(sf.GetDouble() * 20) / 20, 0.3, 1);
        // Negative or fractional seeds fail TryGetUInt64 and are skipped; others are folded into 1
        // to 999,999,999, e.g. 2,500,000,007 → 500,000,007, while 0 or 1,000,000,000 become 1.
        if (s.TryGetProperty("spraySeed", out var se) && se.ValueKind == JsonValueKind.Number && se.TryGetUInt64(out var seed))
            _spraySeed = Math.Max(1UL, seed % 1_000_000_000UL);
        if (s.TryGetProperty("sprayGunID", out var gp) && gp.ValueKind == JsonValueKind.String)
            SelectTag(SprayGunBox, gp.GetString() ?? "custom");
        _applyingGun = false;
        UpdateSprayLabels();
    }

    // --- spray simulation playback ---

    private async void SprayRun_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second run while one is computing; nothing runs until a result exists.
        if (!_hasResult || _sprayBusy) return;
        _sprayBusy = true;
        // Any playback is stopped first, since the stages are about to be replaced.
        _sprayTimer.Stop();
        SprayPlayButton.Content = "▶ Abspielen";
        ApplySettings();       // spray settings live in the engine's settings object
        ApplySpraySettings();
        Status.Text = "Simulation wird berechnet …";
        // The handle is copied into a local so the worker lambda uses this value.
        long h = _h;
        // The engine returns the number of stages it rendered; zero or less means failure.
        int n = await Task.Run(() => Ass.ass_spray_render(h));
        // Cleared before the result check so a failed run does not block the next one.
        _sprayBusy = false;
        if (n <= 0)
        {
            Status.Text = "Simulation fehlgeschlagen: " + Ass.LastError();
            return;
        }
        _sprayStages = n;
        // Stages are indexed 0 to n−1, so n = 5 gives a slider range of 0–4.
        SprayStageSlider.Maximum = n - 1;
        SprayStageSlider.IsEnabled = true;
        SprayPlayButton.IsEnabled = n > 1;
        LayerList.SelectedIndex = -1; // stages replace the layer view while shown
        // Moving the slider may already show the stage through SprayStage_Changed, but no event
        // fires when it is already at n−1, hence the explicit call.
        SprayStageSlider.Value = n - 1;
        ShowSpray(n - 1);
        Status.Text = "Simulation fertig (Schieber = Zwischenschritte, Abspielen zeigt sie nacheinander)";
    }

    private void ShowSpray(int stage)
    {
        // Nothing is drawn without stages or when the work size cannot be read.
        if (_sprayStages <= 0 ||
            Ass.ass_work_size(_h, out int w, out int h) != 0) return;
        // Four bytes per BGRA pixel, e.g. 800 × 600 needs 1,920,000 bytes.
        var buf = new byte[w * h * 4];
        if (Ass.ass_spray_stage_bgra(_h, stage, buf, buf.Length) != 0) return;
        Preview.Source = MakeBitmap(w, h, buf);
        // With 5 stages, stage 0 is the bare ground, 1–3 read "1 von 4" to "3 von 4" and stage 4
        // reads "4 von 4 (fertig)".
        SprayStageLabel.Text = stage == 0
            ? "Schritt: nackter Malgrund"
            : stage == _sprayStages - 1
                ? $"Schritt: {stage} von {_sprayStages - 1} (fertig)"
                : $"Schritt: {stage} von {_sprayStages - 1}";
    }

    private void SprayStage_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_sprayStages <= 0) return;
        // Only cleared when set, so no selection event fires needlessly.
        if (LayerList.SelectedIndex >= 0) LayerList.SelectedIndex = -1;
        ShowSpray((int)SprayStageSlider.Value);
    }

    private void SprayPlay_Click(object sender, RoutedEventArgs e)
    {
        // Playback needs at least two stages; the button both starts and stops it.
        if (_sprayStages <= 1) return;
        if (_sprayTimer.IsEnabled)
        {
            _sprayTimer.Stop();
            SprayPlayButton.Content = "▶ Abspielen";
            return;
        }
        // Playback always restarts from the bare ground; the slider move shows it.
        SprayStageSlider.Value = 0;
        SprayPlayButton.Content = "■ Stopp";
        _sprayTimer.Start();
    }

    private void SprayStep()
    {
        // Advances one stage per call and stops the timer once the last stage is reached.
        if (SprayStageSlider.Value >= SprayStageSlider.Maximum)
        {
            _sprayTimer.Stop();
            SprayPlayButton.Content = "▶ Abspielen";
            return;
        }
        SprayStageSlider.Value += 1;
    }

    private void SprayReroll_Click(object sender, RoutedEventArgs e)
    {
        // Same range the loaded seeds are folded into.
        _spraySeed = (ulong)Random.Shared.NextInt64(1, 1_000_000_000L);
        // With a result present the new seed is used at once by a fresh run.
        if (_hasResult) SprayRun_Click(sender, e);
        else Status.Text = "Zufall neu gewürfelt – gilt für die nächste Simulation";
    }

    // Drop the spray state.
    private void ResetSpray()
    {
        // Stops playback and disables the stage controls; each control is null-checked so this can
        // run before the window is built.
        _sprayTimer.Stop();
        _sprayStages = 0;
        if (SprayPlayButton != null)
        {
            SprayPlayButton.Content = "▶ Abspielen";
            SprayPlayButton.IsEnabled = false;
        }
        if (SprayStageSlider != null)
        {
            SprayStageSlider.IsEnabled = false;
            SprayStageSlider.Value = 0;
        }
        if (SprayStageLabel != null) SprayStageLabel.Text = "Schritt: –";
        // SprayPanel is null before InitializeComponent()
        if (SprayPanel != null) SprayPanel.IsEnabled = false;
    }

    // Show the chosen substrate behind the preview.
    private void UpdateSubstrateBackdrop()
    {
        if (SubstrateBox == null || ViewHost == null) return;
        // The weave panel appears only for the "canvas" substrate.
        WeavePanel.Visibility = Tag(SubstrateBox) == "canvas" ? Visibility.Visible : Visibility.Collapsed;
        ViewHost.Background = SubstrateTexture.For(Tag(SubstrateBox));
    }

    private void InitUndo()
    {
        // Every edit to these controls goes through UndoableChange; the commit timer below turns a
        // burst of edits into one undo entry.
        foreach (var tb in new[] { MotifWidth, FrameMargin, PassSize, HoleDia, Overcut, WeedGrid, WeedGap, MaxBridgeBox })
            tb.TextChanged += (_, _) => UndoableChange();
        foreach (var combo in new[] { SubstrateBox, StyleBox, PassTypeBox, PresetBox, PaletteBox, TracerBox, SubFoilBox })
            combo.SelectionChanged += (_, _) => UndoableChange();
        foreach (var cb in new[] { BleachCheck, SplitCheck, PassCheck, EngraveCheck, WeedCheck, AdhesiveCheck, StableCheck })
        {
            cb.Checked += (_, _) => UndoableChange();
            cb.Unchecked += (_, _) => UndoableChange();
        }
        foreach (var s in new[] { KSlider, BleedSlider, CleanSlider, SmoothSlider, BridgeSlider, SpanSlider })
            s.ValueChanged += (_, _) => UndoableChange();

        // The timer stops itself on its first tick, so each start produces at most one commit.
        _commitTimer.Tick += (_, _) => { _commitTimer.Stop(); CommitSettings(); };

        // Baseline snapshot that the first commit is compared against.
        _current = CaptureSettings();
        UpdateUndoButtons();
    }

    /// <summary>
    /// A full snapshot of the undoable settings; CommitSettings compares snapshots with == to
    /// decide whether anything changed.
    /// </summary>
    private SettingsState CaptureSettings() => new(
        MotifWidth: MotifWidth.Text, FrameMargin: FrameMargin.Text, Substrate: Tag(SubstrateBox),
        Bleach: BleachCheck.IsChecked == true, K: KSlider.Value, Bleed: BleedSlider.Value,
        Clean: CleanSlider.Value, Smooth: SmoothSlider.Value, BridgeW: BridgeSlider.Value,
        Style: Tag(StyleBox), Split: SplitCheck.IsChecked == true, Pass: PassCheck.IsChecked == true,
        PassType: Tag(PassTypeBox), PassSize: PassSize.Text, HoleDia: HoleDia.Text, Overcut: Overcut.Text,
        Engrave: EngraveCheck.IsChecked == true, Weed: WeedCheck.IsChecked == true,
        Preset: Tag(PresetBox), Palette: Tag(PaletteBox), Adhesive: AdhesiveCheck.IsChecked == true,
        WeedGrid: WeedGrid.Text, WeedGap: WeedGap.Text, Stable: StableCheck.IsChecked == true,
        Span: SpanSlider.Value, MaxBridge: MaxBridgeBox.Text, Tracer: Tag(TracerBox),
        SubFoil: Tag(SubFoilBox));

    private void RestoreSettings(SettingsState s)
    {
        // While set, CommitSettings ignores the change events these assignments raise; finally
        // clears it even if a restore throws.
        _restoring = true;
        try
        {
            MotifWidth.Text = s.MotifWidth; FrameMargin.Text = s.FrameMargin;
            SelectTag(SubstrateBox, s.Substrate); BleachCheck.IsChecked = s.Bleach;
            KSlider.Value = s.K; BleedSlider.Value = s.Bleed; CleanSlider.Value = s.Clean;
            SmoothSlider.Value = s.Smooth; BridgeSlider.Value = s.BridgeW;
            SelectTag(StyleBox, s.Style); SplitCheck.IsChecked = s.Split; PassCheck.IsChecked = s.Pass;
            SelectTag(PassTypeBox, s.PassType); PassSize.Text = s.PassSize; HoleDia.Text = s.HoleDia;
            Overcut.Text = s.Overcut; EngraveCheck.IsChecked = s.Engrave; WeedCheck.IsChecked = s.Weed;
            SelectTag(PresetBox, s.Preset); SelectTag(PaletteBox, s.Palette);
            AdhesiveCheck.IsChecked = s.Adhesive; WeedGrid.Text = s.WeedGrid; WeedGap.Text = s.WeedGap;
            StableCheck.IsChecked = s.Stable; SpanSlider.Value = s.Span; MaxBridgeBox.Text = s.MaxBridge;
            SelectTag(TracerBox, s.Tracer); SelectTag(SubFoilBox, s.SubFoil);
            UpdateAdhesiveState(); UpdateLabels();
        }
        finally { _restoring = false; }
        // The restored state becomes the base for the next comparison, so undoing is not itself
        // recorded as an edit.
        _current = s;
    }

    private void PushUndo(UndoEntry entry, int maxDepth = 50)
    {
        _undo.Push(entry);
        // A new edit makes the redo branch invalid.
        _redo.Clear();
        _dirty = true;
        if (_undo.Count > maxDepth)
        {
            // Keep only the newest entries, pushed back oldest first.
            var keep = _undo.ToArray().Take(maxDepth).Reverse().ToArray();
            _undo.Clear();
            foreach (var item in keep) _undo.Push(item);
        }
        UpdateUndoButtons();
    }

    private void CommitSettings()
    {
        // Nothing is committed during a restore or before InitUndo has taken a baseline.
        if (_restoring || _current is null) return;
        var now = CaptureSettings();
        if (now == _current) return;
        var before = _current;
        // The closures capture both snapshots, so undo and redo each restore a fixed state.
        PushUndo(new UndoEntry(() => RestoreSettings(before), () => RestoreSettings(now)));
        _current = now;
    }

    private void ResetHistory()
    {
        // Drops any pending commit and both stacks, and takes the present controls as the new
        // baseline with nothing unsaved.
        _commitTimer.Stop();
        _undo.Clear();
        _redo.Clear();
        _dirty = false;
        _current = CaptureSettings();
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _undo.Count > 0;
        RedoButton.IsEnabled = _redo.Count > 0;
    }

    private void DoUndo()
    {
        // Undo and redo wait while the core is busy, from the buttons as from the keys.
        if (!SettingsPanel.IsEnabled) return;
        // Edits still waiting on the timer are committed first, so undo reverts them instead of
        // losing them.
        _commitTimer.Stop();
        CommitSettings();
        if (_undo.Count == 0) return;
        var entry = _undo.Pop();
        // Undo restores the earlier snapshot and updates _current through RestoreSettings.
        entry.Undo();
        _dirty = true;
        _redo.Push(entry);
        UpdateUndoButtons();
        Status.Text = "Rückgängig gemacht";
    }

    private void DoRedo()
    {
        if (!SettingsPanel.IsEnabled) return;
        _commitTimer.Stop();
        // Pending edits are committed first; a new commit clears the redo stack, so redo then does
        // nothing.
        CommitSettings();
        if (_redo.Count == 0) return;
        var entry = _redo.Pop();
        entry.Redo();
        _dirty = true;
        _undo.Push(entry);
        UpdateUndoButtons();
        Status.Text = "Wiederholt";
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => DoUndo();

    private void Redo_Click(object sender, RoutedEventArgs e) => DoRedo();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while the settings panel is disabled, matching the buttons.
        if (!SettingsPanel.IsEnabled) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (!ctrl) return;
        // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes, and marking the key handled keeps a
        // focused text box from running its own undo.
        if (e.Key == Key.Z && !shift)
        {
            DoUndo();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Y || (e.Key == Key.Z && shift))
        {
            DoRedo();
            e.Handled = true;
        }
    }

    // --- view options ---

    private void Opt_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored until initialisation is done, since these events fire while controls are still
        // being built.
        if (!IsInitialized) return;
        UpdateViewOptions();
    }

    private void Opt_SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized) return;
        UpdateViewOptions();
    }

    private void ViewToggle_Click(object sender, RoutedEventArgs e)
    {
        UpdateToggleTexts();
        UpdateViewOptions();
    }

    private void UpdateToggleTexts()
    {
        if (ContourToggle is null || ColorsToggle is null || BridgeModeCheck is null) return;
        ContourToggle.Content = Loc.T(ContourToggle.IsChecked == true ? "Vorschau: AN" : "Vorschau: AUS");
        ColorsToggle.Content = Loc.T(ColorsToggle.IsChecked == true ? "Farben: AN" : "Farben: AUS");
        BridgeModeCheck.Content = Loc.T(BridgeModeCheck.IsChecked == true ? "Steg: AKTIV" : "Stege");
    }

    private void UpdateViewOptions()
    {
        CompareSlider.Visibility = CompareToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        bool thin = ThinToggle.IsChecked == true;
        // Slider and label share one visibility, assigned in a chain.
        ThinSlider.Visibility = ThinLabel.Visibility = thin ? Visibility.Visible : Visibility.Collapsed;
        ThinLabel.Text = $"{ThinSlider.Value:0.0} mm";
        OpacityLabel.Text = $"{Math.Round(OpacitySlider.Value)} %";
        UpdateRulers();
        ShowLayer();
    }

    private void UpdateRulers()
    {
        // Returns early until the overlay and its toggle exist.
        if (RulerOv is null || RulerToggle is null) return;
        var bmp = Preview.Source as BitmapSource;
        double motifW = Num(MotifWidth, 200);
        bool on = RulerToggle.IsChecked == true;
        RulerFrame.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The overlay needs an image, a preview bitmap with width and a positive motif width; the
        // frame toggle follows the ruler switch even when the overlay is hidden.
        bool show = on && _hasImage && bmp is not null && bmp.PixelWidth > 0 && motifW > 0;
        RulerOv.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        RulerOv.ImgW = bmp!.PixelWidth;
        RulerOv.ImgH = bmp.PixelHeight;
        RulerOv.MotifW = motifW;
        // Height follows the bitmap's aspect ratio, e.g. a 200 mm wide motif from 1000 × 500
        // pixels is 100 mm high.
        RulerOv.MotifH = motifW * bmp.PixelHeight / bmp.PixelWidth;
        RulerOv.Pad = Preview.Margin.Left;
        RulerOv.WithFrame = RulerFrame.IsChecked == true;
        RulerOv.FrameMM = Num(FrameMargin, 20);
        RulerOv.InvalidateVisual();
    }

    // --- part picker ---

    private void RefreshPartPick(int idx, int part)
    {
        int n = Ass.ass_layer_part_count(_h, idx, part);
        // A single part counts as none, so the picker only appears for two or more.
        int count = n > 1 ? n : 0;
        var key = (idx, part, count);
        // An identical list is not rebuilt, so the selection survives.
        if (key == _partKey) return;
        // The key is stored before rebuilding, so a repeated call with the same layer, part and
        // count returns early.
        _partKey = key;
        // Marks the list as being rebuilt; finally clears it even if rebuilding throws.
        _partBusy = true;
        try
        {
            PartPick.Items.Clear();
            if (count > 1)
            {
                // With split on, part 1 is labelled B and others A, e.g. part 1 with three pieces
                // lists Alle, B1, B2, B3; without split the labels are -1, -2, -3.
                string prefix = SplitCheck.IsChecked == true ? (part == 1 ? "B" : "A") : "";
                PartPick.Items.Add("Alle");
                for (int i = 1; i <= count; i++)
                    PartPick.Items.Add(prefix.Length > 0 ? prefix + i : "-" + i);
                PartPick.SelectedIndex = 0;
            }
            PartPick.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _partBusy = false; }
    }
}
