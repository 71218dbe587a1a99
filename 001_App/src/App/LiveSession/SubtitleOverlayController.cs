/*
 * Keeps one desktop subtitle overlay window, the options page controls and a persisted JSON
 * settings file in step. The play-mode combo drives most decisions: indexes 0 to 3 are PC sources,
 * remembered in _lastPcSourceMode, and index 4 is TV mode. A source change either goes through a
 * live-session switch plan from the bound callbacks, with optional user confirmation, or through
 * the ordinary hide, reset, preview and save path. Each refresh reads combo, slider and checkbox
 * values into a SubtitleOverlayConfig and places the window over the game player, a captured
 * window, a picked display region or the primary screen. The same values also drive a scaled style
 * preview on the page. While _isLoadingUiSettings is true or the host window is not loaded,
 * handlers skip side effects and saves. Saves happen either at once through SaveSettings or after
 * a 220 ms debounce through StartRefreshTimer.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// 集中管理字幕浮层的创建、配置、ROI 框选、吸附与样式切换。
/// </summary>
public sealed partial class SubtitleOverlayController
{
    /// <summary>
    /// Window-level services used throughout: UI dispatcher, confirm dialogs, the settings file
    /// path, TV overlay refresh, layout preview, resource lookup and the values stored in settings
    /// that this class does not own.
    /// </summary>
    private readonly MainViewContext _host;
    private readonly OptionsPageView _controls;
    private readonly Action<string, LiveSessionStatusTone> _setLiveSessionStatus;
    private readonly Action _onSyncModuleCheckboxStatesToTvServer;
    /// <summary>
    /// The single desktop overlay. EnsureOverlayShown creates a new one whenever this is null or no
    /// longer loaded, and CloseSubtitleOverlay sets it back to null.
    /// </summary>
    private SubtitleOverlayWindow? _activeSubtitleOverlay;
    /// <summary>
    /// Display-mode index last handled by ApplyHistorySettings, or set by ApplySettingsCore after a
    /// load. On a mode change it tells which stored value (background opacity or cover intensity)
    /// the shared slider held until now.
    /// </summary>
    private int _displayModeIndex;
    /// <summary>
    /// Pixel region picked in SelectRoi. Every reader ignores it unless it is at least 200 by 120,
    /// and null means no region has been picked.
    /// </summary>
    private PixelRect? _captureDisplayBounds;
    /// <summary>
    /// Chooses between the two placements shown in PathLabel: bottom alignment with
    /// _overlayBottomMarginPx when true, or the normalized anchor when false. Dragging the overlay
    /// sets it back to false.
    /// </summary>
    private bool _overlayAutoAlignBottomV2;
    /// <summary>
    /// Last bounds read successfully for the selected capture window. GetCaptureRegion reuses them
    /// when a fresh read fails, but only if they are at least 200 by 120.
    /// </summary>
    private PixelRect? _lastWindowBounds;
    /// <summary>
    /// Re-entrancy guard. It is true while this class itself writes the play-mode combo or the
    /// source radios, and the change handlers return early while it is set.
    /// </summary>
    private bool _syncingSourceSelection;
    /// <summary>
    /// Remembered PC source (0 to 3). In TV mode the PC radios still show it, and choosing the PC
    /// radio restores it into the combo.
    /// </summary>
    private int _lastPcSourceMode;
    /// <summary>
    /// Nesting counter raised by RunSuppressed. While it is above zero, HandleSourceChanged skips
    /// the live-session switch plan and its confirmation, and takes the ordinary path instead.
    /// </summary>
    private int _suppressSpeakerColorEvents;
    /// <summary>
    /// Last IsVoiceOnlyActive result, so ResetOverlayState rewrites the source hint only when that
    /// result flips.
    /// </summary>
    private bool _lastVoiceOnlyActive;
    private bool _ps5PlayerMuted;
    /// <summary>
    /// Subscriber told about every new stream profile, whether it comes from a load or from
    /// SetStreamProfile. SetStreamProfileChangedCallback replaces it and invokes it once at once.
    /// </summary>
    private Action<BitrateMapper>? _streamProfileChanged;
    private Action<QualityProfile>? _captureCardProfileChanged;
    /// <summary>
    /// Debounce timer for saves. It is created on first use by StartRefreshTimer and stays null
    /// until then.
    /// </summary>
    private DispatcherTimer? _uiSettingsSaveTimer;
    private Func<string>? _getResolvedDictionaryPath;
    private Func<string?>? _getSelectedDictionaryPath;
    private Action<string?>? _setSelectedDictionaryPath;
    private Func<bool>? _takeDismissMenuOverlayAfterCaptureStop;
    private Action<string?>? _dismissMenuOverlay;
    private Action<bool>? _setRoiDialogBlur;
    private Func<GamePlayerWindow?>? _getGamePlayerWindow;
    private Func<MenuOverlayWindow?>? _getMenuOverlayWindow;
    private Action? _onSettingChangedSyncSource;
    private Func<int>? _getSelectedTvSubModeIndex;
    private Action<int>? _applyTvSubModeSelection;
    private Func<System.Threading.Tasks.Task>? _handleOnboardingFirstStartAsync;
    private Func<(bool completedOnboardingSetup, bool completedAppTour, bool hideStartupFaqPopup)>? _getOnboardingFlags;
    private Action<bool, bool, bool>? _setOnboardingFlags;
    private Func<(string selectRoi, string menu, string quick)>? _getHotkeySpecs;
    private Action<string, string, string>? _loadHotkeySpecs;
    private Func<(bool sessionActive, int? sessionSource, bool streamActive, bool playerOpen, bool captureActive)>? _getLiveSessionSwitchState;
    private Action<SessionResetFlags, int, bool, bool>? _applyLiveSessionSwitch;
    /// <summary>
    /// Default subtitle region in normalized coordinates: x 0.12 plus width 0.76 spans 0.12 to 0.88
    /// of the width, and y 0.76 plus height 0.19 spans 0.76 to 0.95 of the height.
    /// </summary>
    private NormalizedRect _subtitleRoi = new(0.12, 0.76, 0.76, 0.19);
    /// <summary>
    /// The options slider is shared between two values. This one (0 to 100) applies in display
    /// modes other than 1, and _subtitleCoverIntensity (20 to 100) applies in mode 1.
    /// </summary>
    private double _subtitleBgOpacity = 65d;
    private double _subtitleCoverIntensity = 90d;
    /// <summary>
    /// Default anchor; ResetOverlayDefaults restores the same 0.50 and 0.84.
    /// </summary>
    private double _anchorXNorm = 0.50;
    private double _anchorYNorm = 0.84;
    private int _overlayBottomMarginPx = 12;
    /// <summary>
    /// Id given to each sample subtitle. It is post-incremented, so samples get ids 1, 2, 3 and so
    /// on.
    /// </summary>
    private ulong _sampleSubtitleId = 1;
    /// <summary>
    /// Starts true so that control events raised before settings are loaded neither save nor touch
    /// the overlay. TryLoadSettings and ApplySettings clear it.
    /// </summary>
    private bool _isLoadingUiSettings = true;
    /// <summary>
    /// -1 means no source has been recorded yet. HandleSourceChanged then treats the previous mode
    /// as equal to the current one, so no switch plan is built.
    /// </summary>
    private int _lastSourceMode = -1;
    private double _ps5PlayerVolume = 1d;
    private BitrateMapper _streamProfile = BitrateMapper.Default;
    private QualityProfile _captureCardProfile = QualityProfile.Default;

    /// <summary>
    /// Takes only the fixed dependencies. The optional callbacks arrive later through BindHandlers
    /// and BindLiveSessionSwitch, and until then each use of them is skipped.
    /// </summary>
    public SubtitleOverlayController(
        MainViewContext host,
        OptionsPageView controls,
        Action<string, LiveSessionStatusTone> setLiveSessionStatus,
        Action onSyncModuleCheckboxStatesToTvServer)
    {
        _host = host;
        _controls = controls;
        _setLiveSessionStatus = setLiveSessionStatus;
        _onSyncModuleCheckboxStatesToTvServer = onSyncModuleCheckboxStatesToTvServer;
    }

    /// <summary>
    /// Replaces all sixteen optional callbacks at once. Every place that reads one null-checks it
    /// or calls it with ?., so a null argument just disables that use.
    /// </summary>
    internal void BindHandlers(
        Func<string>? getResolvedDictionaryPath,
        Func<string?>? getSelectedDictionaryPath,
        Action<string?>? setSelectedDictionaryPath,
        Func<bool>? takeDismissMenuOverlayAfterCaptureStop,
        Action<string?>? dismissMenuOverlay,
        Action<bool>? setRoiDialogBlur,
        Func<GamePlayerWindow?>? getGamePlayerWindow,
        Func<MenuOverlayWindow?>? getMenuOverlayWindow,
        Action? onSettingChangedSyncSource,
        Func<int>? getSelectedTvSubModeIndex,
        Action<int>? applyTvSubModeSelection,
        Func<System.Threading.Tasks.Task>? handleOnboardingFirstStartAsync,
        Func<(bool completedOnboardingSetup, bool completedAppTour, bool hideStartupFaqPopup)>? getOnboardingFlags,
        Action<bool, bool, bool>? setOnboardingFlags,
        Func<(string selectRoi, string menu, string quick)>? getHotkeySpecs,
        Action<string, string, string>? loadHotkeySpecs)
    {
        _getResolvedDictionaryPath = getResolvedDictionaryPath;
        _getSelectedDictionaryPath = getSelectedDictionaryPath;
        _setSelectedDictionaryPath = setSelectedDictionaryPath;
        _takeDismissMenuOverlayAfterCaptureStop = takeDismissMenuOverlayAfterCaptureStop;
        _dismissMenuOverlay = dismissMenuOverlay;
        _setRoiDialogBlur = setRoiDialogBlur;
        _getGamePlayerWindow = getGamePlayerWindow;
        _getMenuOverlayWindow = getMenuOverlayWindow;
        _onSettingChangedSyncSource = onSettingChangedSyncSource;
        _getSelectedTvSubModeIndex = getSelectedTvSubModeIndex;
        _applyTvSubModeSelection = applyTvSubModeSelection;
        _handleOnboardingFirstStartAsync = handleOnboardingFirstStartAsync;
        _getOnboardingFlags = getOnboardingFlags;
        _setOnboardingFlags = setOnboardingFlags;
        _getHotkeySpecs = getHotkeySpecs;
        _loadHotkeySpecs = loadHotkeySpecs;
    }

    /// <summary>
    /// Until both delegates are bound, HandleSourceChanged and ApplySettings never build a switch
    /// plan and always take their ordinary paths.
    /// </summary>
    internal void BindLiveSessionSwitch(
        Func<(bool sessionActive, int? sessionSource, bool streamActive, bool playerOpen, bool captureActive)>? getLiveSessionSwitchState,
        Action<SessionResetFlags, int, bool, bool>? applyLiveSessionSwitch)
    {
        _getLiveSessionSwitchState = getLiveSessionSwitchState;
        _applyLiveSessionSwitch = applyLiveSessionSwitch;
    }

    /// <summary>
    /// Runs the action with the suppression counter raised. A counter rather than a bool lets
    /// nested calls work, and the finally lowers it even when the action throws.
    /// </summary>
    public void RunSuppressed(Action action)
    {
        _suppressSpeakerColorEvents++;
        try
        {
            action();
        }
        finally
        {
            _suppressSpeakerColorEvents--;
        }
    }

    public SubtitleOverlayWindow? ActiveSubtitleOverlay => _activeSubtitleOverlay;
    public NormalizedRect SubtitleRoi => _subtitleRoi;
    public bool IsLoadingUiSettings => _isLoadingUiSettings;
    public int LastPcSourceMode => _lastPcSourceMode;
    public void SetLoadingUiSettings(bool value) => _isLoadingUiSettings = value;
    public void SetSubtitleRoi(NormalizedRect roi) => _subtitleRoi = roi;
    /// <summary>
    /// Returns a snapshot of the placement fields for callers outside this class. The values are
    /// not live.
    /// </summary>
    public (double anchorX, double anchorY, bool autoAlign, int marginPx) GetOverlayAppearanceSettings() =>
        (_anchorXNorm, _anchorYNorm, _overlayAutoAlignBottomV2, _overlayBottomMarginPx);

    // ────────────────────── 字幕层生命周期 ──────────────────────

    public void CloseSubtitleOverlay()
    {
        // Any exception from ClearSubtitle or Close is swallowed. If one throws, the assignment
        // below is skipped and the field keeps the old window, which EnsureOverlayShown reuses
        // only while it is still loaded.
        try
        {
            _activeSubtitleOverlay?.ClearSubtitle();
            _activeSubtitleOverlay?.Close();
            _activeSubtitleOverlay = null;
        }
        catch
        {
        }
    }

    public bool IsDesktopOverlayHidden()
    {
        // TV mode (index 4) always counts as hidden, whatever the checkbox says.
        if (_controls.PlayModeCombo?.SelectedIndex == 4)
        {
            return true;
        }

        var overlayCheck = _controls.HideDesktopOverlayCheck;
        if (overlayCheck == null)
        {
            return false;
        }

        // Only an explicit false hides the overlay. A null (indeterminate) checkbox, like a
        // missing one, counts as shown.
        return overlayCheck.IsChecked == false;
    }

    public bool ResolveAudioOutputMode()
    {
        // A missing combo counts as index 0, and the hide flag counts only an explicit false. The
        // final answer comes from SubtitleHelpers.IsNamedMatch together with the host's audio
        // output mode.
        var modeIdx = _controls.PlayModeCombo?.SelectedIndex ?? 0;
        var hideOnCapture = _controls.HideDesktopOverlayCheck?.IsChecked == false;
        return SubtitleHelpers.IsNamedMatch(modeIdx, hideOnCapture, _host.GetAudioOutputMode());
    }

    public bool IsVoiceOnlyChecked => _controls.VoiceOnlyHideSubtitlesCheck?.IsChecked == true;

    public bool IsVoiceOnlyActive()
    {
        // Each flag counts only an explicit true. Mode 2 is passed as the PC-branch flag, and
        // SubtitleHelpers.ShouldPromptAction combines the four.
        var voiceOnlyChecked = _controls.VoiceOnlyHideSubtitlesCheck?.IsChecked == true;
        var ttsChecked = _controls.TtsEnabledCheck?.IsChecked == true;
        var isPcBranch = (_controls.PlayModeCombo?.SelectedIndex ?? 0) == 2;
        var showLanHideOption = _controls.LiveAudioSpeakCheck?.IsChecked == true;
        return SubtitleHelpers.ShouldPromptAction(
            voiceOnlyChecked,
            ttsChecked,
            isPcBranch,
            showLanHideOption);
    }

    /// <summary>
    /// Every caller treats true as "keep the desktop overlay hidden": ResetOverlayState,
    /// ApplySourceSelection, HideOverlayWindow, ExitDragMode, SelectRoi and the sample toggles hide
    /// or clear the overlay when it returns true, and show it when it returns false.
    /// </summary>
    public bool HasOverlayOptionsChanged()
    {
        var modeIdx = _controls.PlayModeCombo?.SelectedIndex ?? 0;
        var hideOnCapture = _controls.HideDesktopOverlayCheck?.IsChecked == false;
        var voiceOnlyChecked = _controls.VoiceOnlyHideSubtitlesCheck?.IsChecked == true;
        var ttsChecked = _controls.TtsEnabledCheck?.IsChecked == true;
        var showLanHideOption = _controls.LiveAudioSpeakCheck?.IsChecked == true;

        return SubtitleHelpers.ShouldUseFallback(
            modeIdx,
            hideOnCapture,
            voiceOnlyChecked,
            ttsChecked,
            showLanHideOption);
    }

    private void UpdateSourceHintText()
    {
        // Without the label there is nothing to update. TV mode takes priority over voice-only
        // when choosing between the three looked-up texts.
        if (_controls.QuaternaryLabel == null) return;

        var isTvMode = (_controls.PlayModeCombo?.SelectedIndex ?? 0) == 4;
        _controls.QuaternaryLabel.Text = isTvMode
            ? EmbeddedResourceStore.Lookup(2379, 71583, 77, -633047865)
            : IsVoiceOnlyActive()
                ? EmbeddedResourceStore.Lookup(2378, 71498, 85, -703986045)
                : EmbeddedResourceStore.Lookup(2377, 71416, 82, -2100989479);
    }

    public void ResetOverlayState()
    {
        // The hint is rewritten only when the voice-only result changes, so repeated calls leave
        // the label alone.
        var voiceOnly = IsVoiceOnlyActive();
        if (voiceOnly != _lastVoiceOnlyActive)
        {
            _lastVoiceOnlyActive = voiceOnly;
            UpdateSourceHintText();
        }

        if (HasOverlayOptionsChanged())
        {
            // Hide path: drag mode is turned off first, and the move indicator is reset with it so
            // the button does not stay in its active look. The subtitle is then cleared and the
            // window hidden.
            if (_activeSubtitleOverlay != null)
            {
                if (_activeSubtitleOverlay.IsDragMode)
                {
                    _activeSubtitleOverlay.SetDragMode(false);
                    UpdateIndicators(false);
                }

                _activeSubtitleOverlay.ClearSubtitle();
                if (_activeSubtitleOverlay.IsVisible)
                {
                    _activeSubtitleOverlay.Hide();
                }
            }

            UpdateHelpPanel(false);
        }
        else if (_controls.PlayModeCombo?.SelectedIndex != 4)
        {
            EnsureOverlayShown();
        }

        // The TV overlay and the layout preview are refreshed on every call, whichever branch ran.
        _host.RefreshTvOverlay();
        _host.PreviewLayout();
    }

    public void ApplySourceSelection()
    {
        // Ignored while settings load or before the window has loaded, so restoring values neither
        // shows the overlay nor saves.
        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;

        // Read before the branch so the status message below can tell why the overlay is hidden:
        // the checkbox takes priority over voice-only.
        var overlayUnchecked = _controls.HideDesktopOverlayCheck?.IsChecked == false;
        if (HasOverlayOptionsChanged())
        {
            if (_activeSubtitleOverlay != null)
            {
                if (_activeSubtitleOverlay.IsDragMode)
                {
                    _activeSubtitleOverlay.SetDragMode(false);
                    UpdateIndicators(false);
                }

                _activeSubtitleOverlay.ClearSubtitle();
                if (_activeSubtitleOverlay.IsVisible)
                {
                    _activeSubtitleOverlay.Hide();
                }
            }

            UpdateHelpPanel(false);
            // This branch tells the host to refresh its TV labels in addition to reporting the
            // status.
            if (overlayUnchecked)
            {
                _host.UpdateTvLabels();
                _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2382, 71839, 118, -1573485469), LiveSessionStatusTone.Info);
            }
            else if (IsVoiceOnlyActive())
            {
                _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2380, 71660, 122, -200301305), LiveSessionStatusTone.Info);
            }
        }
        else if (_controls.PlayModeCombo?.SelectedIndex != 4)
        {
            EnsureOverlayShown();
            _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2381, 71782, 57, -1754392955), LiveSessionStatusTone.Info);
        }

        // Saves at once rather than through the debounce timer, because a source choice is a
        // single deliberate action.
        SaveSettings();
    }

    public void HideOverlayWindow()
    {
        // Drag mode and a visible sample are both ended before deciding visibility, so neither
        // survives the call.
        var overlay = _activeSubtitleOverlay;
        if (overlay != null && overlay.IsDragMode)
        {
            _activeSubtitleOverlay!.SetDragMode(false);
            UpdateIndicators(false);
        }

        if (_activeSubtitleOverlay?.IsSamplePreviewActive ?? false)
        {
            _activeSubtitleOverlay.ClearSubtitle();
        }

        // When the overlay should stay, it is re-shown and re-configured. Otherwise it is hidden
        // only if it is visible at the moment.
        if (!HasOverlayOptionsChanged())
        {
            EnsureOverlayShown();
            UpdateHelpPanel(false);
            return;
        }

        overlay = _activeSubtitleOverlay;
        if (overlay != null && overlay.IsVisible)
        {
            _activeSubtitleOverlay!.ClearSubtitle();
            _activeSubtitleOverlay.Hide();
            UpdateHelpPanel(false);
        }
    }

    private void HideOverlayForSourceSwitch()
    {
        // Unlike ResetOverlayState, this does nothing when the overlay should stay visible.
        // Showing it again is left to ResetOverlayState.
        if (!HasOverlayOptionsChanged()) return;

        if (_activeSubtitleOverlay != null)
        {
            if (_activeSubtitleOverlay.IsDragMode)
            {
                _activeSubtitleOverlay.SetDragMode(false);
                UpdateIndicators(false);
            }

            _activeSubtitleOverlay.ClearSubtitle();
            if (_activeSubtitleOverlay.IsVisible)
            {
                _activeSubtitleOverlay.Hide();
            }
        }

        UpdateHelpPanel(false);
    }

    public void HandleSourceChanged()
    {
        // Returns at once while this class is writing the combo itself, for example in
        // RevertSourceSelection or ApplySettings.
        if (_syncingSourceSelection) return;

        // Math.Max maps -1 (no selection) or a missing combo to mode 0.
        var sourceMode = Math.Max(0, _controls.PlayModeCombo?.SelectedIndex ?? 0);
        // During loading or before the window is ready, the mode is only recorded and mirrored to
        // the radios. Nothing is hidden, confirmed or saved.
        if (_isLoadingUiSettings || !_host.IsWindowLoaded())
        {
            _lastSourceMode = sourceMode;
            if (sourceMode >= 0 && sourceMode <= 3) _lastPcSourceMode = sourceMode;
            SyncSourceRadios();
            return;
        }

        // With no recorded mode (-1), previous equals current, so the switch-plan branch below
        // cannot run.
        var previousMode = _lastSourceMode >= 0 ? _lastSourceMode : sourceMode;
        // The switch plan is built only for a real change with the callbacks bound and no
        // RunSuppressed in progress. SubtitleHelpers.BuildFlagSet gets both modes and the
        // live-session state, and its result carries both confirmation and window-closing flags.
        if (_suppressSpeakerColorEvents == 0 && _getLiveSessionSwitchState != null && previousMode != sourceMode)
        {
            var (sessionActive, sessionSource, streamActive, playerOpen, captureActive) = _getLiveSessionSwitchState();
            var plan = SubtitleHelpers.BuildFlagSet(
                previousMode,
                sourceMode,
                sessionActive,
                sessionSource,
                streamActive,
                playerOpen,
                captureActive);
            if (plan.RequiresUserConfirmation)
            {
                // Texts for the dialog come from SubtitleHelpers.BuildLabelTuple, which depends on
                // the target mode and on whether the player window will be closed.
                var (title, message, confirmText) = SubtitleHelpers.BuildLabelTuple(sourceMode, plan.ClosePlayerWindow, playerOpen);
                if (!_host.Confirm(title, message, confirmText, EmbeddedResourceStore.Lookup(2383, 71957, 13, -855070905)))
                {
                    // On cancel the combo goes back to the previous mode under the sync guard, so
                    // this handler does not run the switch a second time.
                    RevertSourceSelection(previousMode);
                    return;
                }
            }

            // The new mode is committed before the plan runs. On this path the ordinary hide,
            // reset, preview and save steps below are skipped, and the switch delegate handles the
            // change.
            _lastSourceMode = sourceMode;
            if (sourceMode >= 0 && sourceMode <= 3) _lastPcSourceMode = sourceMode;
            SyncSourceRadios();
            // The last argument uses a non-short-circuit OR: it is true when either capture or
            // streaming is active.
            _applyLiveSessionSwitch?.Invoke(plan, sourceMode, playerOpen, captureActive | streamActive);
            return;
        }

        // Ordinary path for changes without a plan: record the mode, mirror it to the radios, hide
        // the overlay if it should be hidden, then re-evaluate visibility.
        if (sourceMode >= 0 && sourceMode <= 3) _lastPcSourceMode = sourceMode;
        _lastSourceMode = sourceMode;
        SyncSourceRadios();
        HideOverlayForSourceSwitch();
        ResetOverlayState();
        // Mode 1 starts the onboarding handler. It is queued at Background priority rather than
        // called, so it runs after this handler returns, and the task it returns is not awaited
        // here.
        if (sourceMode == 1 && _handleOnboardingFirstStartAsync != null)
        {
            var onboardingHandler = _handleOnboardingFirstStartAsync;
            _host.UiDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => onboardingHandler()));
        }

        // TV mode refreshes the TV overlay before previewing the layout; the other modes preview
        // first. The two orders are not interchangeable.
        if (sourceMode == 4)
        {
            _host.RefreshTvOverlay();
            _host.PreviewLayout();
        }
        else
        {
            _host.PreviewLayout();
            _host.RefreshTvOverlay();
        }

        // RefreshAndRun repeats the radio sync, bounds, panels and capture controls, then pushes
        // the checkbox states to the TV server callback.
        RefreshAndRun(_onSyncModuleCheckboxStatesToTvServer);
        _host.RefreshContextualVisibility();
        // Saves at once, so the chosen source survives a restart even if no later change schedules
        // a save.
        SaveSettings();
    }

    private void RevertSourceSelection(int sourceMode)
    {
        // Without the combo there is nothing to revert, and the remembered modes are left
        // unchanged too.
        if (_controls.PlayModeCombo == null) return;

        // The flag makes any HandleSourceChanged call raised by the SelectedIndex write return at
        // once.
        _syncingSourceSelection = true;
        try
        {
            // An out-of-range mode leaves the combo selection as it is, but the remembered modes
            // are still set to it.
            if (sourceMode >= 0 && sourceMode < _controls.PlayModeCombo.Items.Count)
            {
                _controls.PlayModeCombo.SelectedIndex = sourceMode;
            }

            if (sourceMode >= 0 && sourceMode <= 3)
            {
                _lastPcSourceMode = sourceMode;
            }

            _lastSourceMode = sourceMode;
        }
        finally
        {
            _syncingSourceSelection = false;
        }

        // Called after the flag is cleared because SyncSourceRadios returns early while the flag
        // is set.
        SyncSourceRadios();
    }

    public void RestoreLastPcSource()
    {
        // PcPlayModeRadio restores the remembered PC source, defaulting to 0 if none is valid, and
        // SmartTvRadio selects the TV mode 4.
        if (_syncingSourceSelection || _isLoadingUiSettings || !_host.IsWindowLoaded() || _controls.PlayModeCombo == null) return;

        // If both radios report checked, the TV radio wins and no PC mode is restored.
        if (_controls.SmartTvRadio?.IsChecked == true)
        {
            _controls.PlayModeCombo.SelectedIndex = 4;
            return;
        }

        if (_controls.PcPlayModeRadio?.IsChecked == true)
        {
            // Example: _lastPcSourceMode 2 puts combo index 2 back. Any value outside 0 to 3 falls
            // back to 0.
            _controls.PlayModeCombo.SelectedIndex = _lastPcSourceMode >= 0 && _lastPcSourceMode <= 3 ? _lastPcSourceMode : 0;
        }
    }

    public void SyncSourceSelectionFromRadios()
    {
        if (_syncingSourceSelection || _isLoadingUiSettings || !_host.IsWindowLoaded() || _controls.PlayModeCombo == null) return;

        // No checked sub-radio (-1) is ignored.
        var pcSource = GetSelectedPcSourceRadio();
        if (pcSource < 0 || pcSource > 3) return;

        // With the PC radio active, the combo follows the chosen sub-radio. In TV mode the choice
        // is only remembered for the next switch back to PC.
        if (_controls.PcPlayModeRadio?.IsChecked == true)
        {
            _controls.PlayModeCombo.SelectedIndex = pcSource;
        }
        else
        {
            _lastPcSourceMode = pcSource;
        }
    }

    /// <summary>
    /// The mapping does not follow the control names: One gives 0, Three gives 1, Four gives 2 and
    /// Two gives 3. UpdatePcSourceRadios uses the same mapping, so both must change together.
    /// </summary>
    private int GetSelectedPcSourceRadio()
    {
        if (_controls.SecondaryRadioOne?.IsChecked == true) return 0;
        if (_controls.SecondaryRadioThree?.IsChecked == true) return 1;
        if (_controls.SecondaryRadioFour?.IsChecked == true) return 2;
        if (_controls.SecondaryRadioTwo?.IsChecked == true) return 3;
        return -1;
    }

    private void UpdatePcSourceRadios(int pcSource)
    {
        SetRadio(_controls.SecondaryRadioOne, pcSource == 0);
        SetRadio(_controls.SecondaryRadioThree, pcSource == 1);
        SetRadio(_controls.SecondaryRadioFour, pcSource == 2);
        SetRadio(_controls.SecondaryRadioTwo, pcSource == 3);
    }

    /// <summary>
    /// Writes IsChecked only when it differs from the wanted value. A missing radio is skipped.
    /// </summary>
    private static void SetRadio(RadioButton? radio, bool isChecked)
    {
        if (radio != null && radio.IsChecked != isChecked)
        {
            radio.IsChecked = isChecked;
        }
    }

    public void SyncSourceRadios()
    {
        // Skipped while already syncing, so radio change handlers that call back here cannot
        // recurse.
        if (_syncingSourceSelection || _controls.PlayModeCombo == null) return;

        // While the flag is set, SyncSourceSelectionFromRadios and RestoreLastPcSource return
        // early, so the radio writes below cannot feed back into the combo.
        _syncingSourceSelection = true;
        try
        {
            var sourceMode = Math.Max(0, _controls.PlayModeCombo.SelectedIndex);
            var isTvMode = sourceMode == 4;
            SetRadio(_controls.SmartTvRadio, isTvMode);
            SetRadio(_controls.PcPlayModeRadio, !isTvMode);
            // In TV mode the PC sub-radios show the remembered PC source rather than 4, which has
            // no sub-radio.
            var pcSource = isTvMode ? _lastPcSourceMode : sourceMode;
            UpdatePcSourceRadios(pcSource);
        }
        finally
        {
            _syncingSourceSelection = false;
        }
    }

    private void ExitDragMode()
    {
        var overlay = _activeSubtitleOverlay;
        // A no-op unless an overlay exists and is in drag mode, so callers can call it freely.
        if (overlay == null || !overlay.IsDragMode) return;

        _activeSubtitleOverlay!.SetDragMode(false);
        // After dragging, the overlay is hidden only when current options want it hidden.
        // Otherwise it stays where the user left it.
        if (HasOverlayOptionsChanged() && _activeSubtitleOverlay.IsVisible)
        {
            _activeSubtitleOverlay.Hide();
        }

        UpdateIndicators(false);
        UpdateHelpPanel(false);
    }

    public void EnsureOverlayShown()
    {
        // A window that has been closed reports IsLoaded false and cannot be shown again, so a new
        // one is created and its anchor and drag-exit events are subscribed.
        if (_activeSubtitleOverlay == null || !_activeSubtitleOverlay.IsLoaded)
        {
            _activeSubtitleOverlay = new SubtitleOverlayWindow();
            _activeSubtitleOverlay.OnAnchorMoved += OnOverlayAnchorMoved;
            _activeSubtitleOverlay.OnDragModeExitRequested += OnDragModeExitRequested;
            _activeSubtitleOverlay.Show();
        }
        else if (!_activeSubtitleOverlay.IsVisible)
        {
            _activeSubtitleOverlay.Show();
        }

        // Every show also re-applies the host bounds and the full configuration from the current
        // controls.
        ShowOverlay();
    }

    public NormalizedRect GetEffectiveRoi2()
    {
        // Modes 1 and 3 use the per-game TV layout found through the resolved dictionary path.
        // Every other mode, or no resolver, uses the stored _subtitleRoi.
        var sourceMode = _controls.PlayModeCombo?.SelectedIndex;
        var usesGameLayout = sourceMode == 1 || sourceMode == 3;
        if (usesGameLayout && _getResolvedDictionaryPath != null)
        {
            return _host.GetTvLayoutForGame(_getResolvedDictionaryPath()).GetEffectiveRoi();
        }

        return _subtitleRoi;
    }

    public PixelRect GetCaptureRegion()
    {
        // Fallback order for mode 0: live bounds of the selected window, then the last cached
        // bounds (at least 200 by 120), then that window's monitor, and finally the primary
        // screen.
        if (_controls.PlayModeCombo?.SelectedIndex == 0)
        {
            var window = _controls.WindowListCombo?.SelectedItem as CapturableWindowInfo;
            if (window != null)
            {
                if (window.Handle != IntPtr.Zero)
                {
                    if (WindowCaptureSource.TryGetWindowBounds(window.Handle, out var windowBounds))
                    {
                        // The cache is refreshed on every successful read, so a later failed read
                        // returns the most recent good bounds.
                        _lastWindowBounds = windowBounds;
                        return windowBounds;
                    }

                    if (_lastWindowBounds is { Width: >= 200, Height: >= 120 } cachedBounds)
                    {
                        return cachedBounds;
                    }
                }

                // A zero-sized monitor rectangle is skipped.
                if (window.MonitorBounds.Width > 0 && window.MonitorBounds.Height > 0)
                {
                    return window.MonitorBounds;
                }
            }
        }

        // In mode 1 a picked display region counts only if it is at least 200 by 120. Otherwise
        // the primary screen is used.
        if (_controls.PlayModeCombo?.SelectedIndex == 1 && _captureDisplayBounds is { Width: >= 200, Height: >= 120 } displayBounds)
        {
            return displayBounds;
        }

        return WindowCaptureSource.GetPrimaryScreenBounds();
    }

    public void ApplyOverlayBounds()
    {
        var gamePlayerWindow = _getGamePlayerWindow?.Invoke();
        var menuOverlayWindow = _getMenuOverlayWindow?.Invoke();
        var sourceMode = _controls.PlayModeCombo?.SelectedIndex;
        // Modes 1 and 3 follow the game player's video stage, but only while that window is
        // loaded, visible and not minimized. Otherwise the checks below apply.
        var followsPlayer = sourceMode == 1 || sourceMode == 3;

        if (followsPlayer
            && gamePlayerWindow != null
            && gamePlayerWindow.IsLoaded
            && gamePlayerWindow.IsVisible
            && gamePlayerWindow.WindowState != WindowState.Minimized)
        {
            // Physical-pixel stage bounds are preferred. Without them the DIP bounds are passed
            // through SetHostBounds instead, and the menu overlay always receives the same
            // rectangle as the subtitle overlay.
            var videoStage = gamePlayerWindow.GetVideoStageBoundsPhysical();
            if (videoStage.HasValue)
            {
                var stage = videoStage.Value;
                _activeSubtitleOverlay?.SetHostPhysicalBounds(stage, IntPtr.Zero);
                menuOverlayWindow?.SetHostPhysicalBounds(stage);
                return;
            }

            var videoStageDips = gamePlayerWindow.GetVideoStageBoundsInDips();
            _activeSubtitleOverlay?.SetHostBounds(videoStageDips);
            menuOverlayWindow?.SetHostBounds(videoStageDips);
            return;
        }

        // Mode 0 with a chosen window passes that window's handle along with its region. Every
        // other physical-bounds call passes IntPtr.Zero.
        if (_controls.PlayModeCombo?.SelectedIndex == 0
            && _controls.WindowListCombo?.SelectedItem is CapturableWindowInfo window)
        {
            var windowBounds = GetCaptureRegion();
            _activeSubtitleOverlay?.SetHostPhysicalBounds(windowBounds, window.Handle);
            menuOverlayWindow?.SetHostPhysicalBounds(windowBounds);
            return;
        }

        // Same 200 by 120 rule as GetCaptureRegion. A smaller or missing picked region falls
        // through to the primary screen.
        if (_controls.PlayModeCombo?.SelectedIndex == 1
            && _captureDisplayBounds is { Width: >= 200, Height: >= 120 } displayBounds)
        {
            _activeSubtitleOverlay?.SetHostPhysicalBounds(displayBounds, IntPtr.Zero);
            menuOverlayWindow?.SetHostPhysicalBounds(displayBounds);
            return;
        }

        var fallbackBounds = WindowCaptureSource.GetPrimaryScreenBounds();
        _activeSubtitleOverlay?.SetHostPhysicalBounds(fallbackBounds, IntPtr.Zero);
        menuOverlayWindow?.SetHostPhysicalBounds(fallbackBounds);
    }

    public void ShowOverlay()
    {
        RefreshOverlay(true);
    }

    public void RefreshOverlay(bool applyBounds)
    {
        // The TV overlay is refreshed even when no desktop overlay exists, and that early return
        // comes only after the bounds step.
        _host.RefreshTvOverlay();
        if (applyBounds)
        {
            ApplyOverlayBounds();
        }

        if (_activeSubtitleOverlay == null) return;

        // Each combo maps one or two special indexes and sends everything else to a default. For
        // example, display mode 1 gives Expanded, and 0, -1 or a missing combo give Compact.
        var displayMode = _controls.OverlayDisplayModeCombo?.SelectedIndex == 1 ? OverlayDisplayMode.Expanded : OverlayDisplayMode.Compact;
        var coverStyle = _controls.SourceCoverStyleCombo?.SelectedIndex == 1 ? SourceCoverStyle.None : SourceCoverStyle.Blur;
        var visualStyleCombo = _controls.OverlayVisualStyleCombo;
        // The combo index is cast straight to the enum, so the combo items must stay in enum
        // order. A missing combo or -1 gives value 0.
        var visualStyle = (OverlayVisualStyle)(visualStyleCombo != null && visualStyleCombo.SelectedIndex >= 0 ? visualStyleCombo.SelectedIndex : 0);
        var speakerLayout = _controls.SpeakerLayoutCombo?.SelectedIndex == 1 ? SpeakerDisplayLayout.Inline : SpeakerDisplayLayout.Stacked;
        // Speaker colour: 0 gives Monochrome and 2 gives ByLanguage. Index 1, -1 or a missing
        // combo give ByRole.
        var speakerColorMode = _controls.SpeakerColorCombo?.SelectedIndex switch
        {
            0 => SpeakerColorMode.Monochrome,
            2 => SpeakerColorMode.ByLanguage,
            _ => SpeakerColorMode.ByRole
        };
        // Scroll mode: 0 gives Static and 2 gives Paged. Anything else gives Smooth.
        var scrollMode = _controls.SubtitleScrollModeCombo?.SelectedIndex switch
        {
            0 => SubtitleScrollMode.Static,
            2 => SubtitleScrollMode.Paged,
            _ => SubtitleScrollMode.Smooth
        };
        var fontSize = _controls.OverlayFontSizeSlider?.Value ?? 26d;
        // The slider holds either background opacity or cover intensity, depending on display mode
        // (see ApplyHistorySettings), and is scaled to 0 to 1. For example, 65 becomes 0.65.
        var opacity = (_controls.OverlaySettingsSlider?.Value ?? 65d) / 100d;
        var showEnglish = _controls.ShowEnglishCheck?.IsChecked == true;
        // Slider values are rounded, then clamped by the shared helpers, so the overlay and the
        // saved settings see the same stepped values.
        var historyScaleStep = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.HistoryScaleStepSlider?.Value ?? 10d));
        var historyFadeStep = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.HistoryFadeStepSlider?.Value ?? 20d));
        var maxWidthPercent = SubtitleLayout.ClampFontSize((int)Math.Round(_controls.OverlayMaxWidthSlider?.Value ?? 60d));
        var roi = GetEffectiveRoi2();

        _activeSubtitleOverlay.Configure(new SubtitleOverlayConfig(
            displayMode,
            visualStyle,
            roi,
            fontSize,
            opacity,
            showEnglish,
            _anchorXNorm,
            _anchorYNorm,
            speakerLayout,
            _overlayAutoAlignBottomV2,
            _overlayBottomMarginPx,
            scrollMode,
            speakerColorMode != SpeakerColorMode.Monochrome,
            historyScaleStep,
            historyFadeStep,
            coverStyle,
            maxWidthPercent,
            speakerColorMode));
    }

    public void RefreshAndRun(Action action)
    {
        // Order: radios, then host bounds, then panel visibility, then capture controls, then the
        // caller's action, which therefore sees the refreshed controls.
        SyncSourceRadios();
        ApplyOverlayBounds();
        UpdateSourcePanels();
        UpdateCaptureControls();
        action();
    }

    private void UpdateSourcePanels()
    {
        // All three required panels must exist. Otherwise nothing is updated, not even the
        // optional parts below.
        if (_controls.PlayModeCombo == null || _controls.PrimaryStack == null || _controls.TertiaryStack == null) return;

        var sourceMode = Math.Max(0, _controls.PlayModeCombo.SelectedIndex);
        // Each source gets its own panel: mode 0 primary, 1 secondary, 2 tertiary, and 3 the
        // open-game-player button. Mode 4 shows none of them and switches the TV-only parts
        // instead.
        _controls.PrimaryStack.Visibility = sourceMode == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_controls.SecondaryStack != null)
        {
            _controls.SecondaryStack.Visibility = sourceMode == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        _controls.TertiaryStack.Visibility = sourceMode == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (_controls.OpenGamePlayerButton != null)
        {
            _controls.OpenGamePlayerButton.Visibility = sourceMode == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        var isTvMode = sourceMode == 4;
        if (_controls.PrimaryBorder != null)
        {
            _controls.PrimaryBorder.Visibility = isTvMode ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_controls.QuaternaryBorder != null)
        {
            _controls.QuaternaryBorder.Visibility = isTvMode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.QuaternaryStack != null)
        {
            _controls.QuaternaryStack.Visibility = isTvMode ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_controls.PrimaryGrid != null)
        {
            _controls.PrimaryGrid.Visibility = isTvMode ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_controls.SecondaryGrid != null)
        {
            _controls.SecondaryGrid.Visibility = isTvMode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.TertiaryCheck != null)
        {
            // The tertiary checkbox is disabled, not hidden, in TV mode.
            _controls.TertiaryCheck.IsEnabled = !isTvMode;
        }

        if (_controls.SecondaryLabel != null)
        {
            _controls.SecondaryLabel.Text = isTvMode
                ? EmbeddedResourceStore.Lookup(2391, 72597, 42, -1426187635)
                : EmbeddedResourceStore.Lookup(2390, 72561, 36, -1362488023);
        }

        if (_controls.TertiaryLabel != null)
        {
            _controls.TertiaryLabel.Text = isTvMode
                ? EmbeddedResourceStore.Lookup(2393, 72674, 48, -1414910939)
                : EmbeddedResourceStore.Lookup(2392, 72639, 35, -1953938085);
        }

        if (_controls.QuickTranslateButton != null)
        {
            _controls.QuickTranslateButton.Visibility = isTvMode ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_controls.ThirdActionButton != null)
        {
            _controls.ThirdActionButton.Visibility = isTvMode ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.TranslateMenuButton != null)
        {
            _controls.TranslateMenuButton.ToolTip = isTvMode
                ? EmbeddedResourceStore.Lookup(2385, 72094, 86, -1602375407)
                : EmbeddedResourceStore.Lookup(2384, 71970, 124, -2031718035);
        }

        // The tertiary border is shown for modes 3 and 4 only.
        var showTertiaryBorder = sourceMode == 3 || sourceMode == 4;
        if (_controls.TertiaryBorder != null)
        {
            _controls.TertiaryBorder.Visibility = showTertiaryBorder ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdateSourceHintText();
        if (_controls.SelectRoiButton != null)
        {
            // The ROI button stays visible in every mode. Only its tooltip differs for modes 3, 4
            // and 1, with one shared text for the rest.
            _controls.SelectRoiButton.Visibility = Visibility.Visible;
            _controls.SelectRoiButton.ToolTip = sourceMode switch
            {
                3 => EmbeddedResourceStore.Lookup(2386, 72180, 67, -1153706575),
                4 => EmbeddedResourceStore.Lookup(2387, 72247, 124, -1491111279),
                1 => EmbeddedResourceStore.Lookup(2388, 72371, 130, -1800382991),
                _ => EmbeddedResourceStore.Lookup(2389, 72501, 60, -1274393949)
            };
        }

        _host.UpdatePageVisibility();
        _host.RefreshTvLabels();
    }

    public void RefreshIfRunning()
    {
        // Only after loading and once the window is ready, so restoring values does not rebuild
        // the preview many times.
        if (!_isLoadingUiSettings && _host.IsWindowLoaded())
        {
            ApplyPreviewLayout();
        }
    }

    private (double width, double height) GetOverlayReferenceScreenSize()
    {
        // Uses the overlay's own size when it is larger than 640 by 360. A NaN width fails the
        // comparison, because any comparison with NaN is false, and falls back to the primary
        // screen.
        var width = _activeSubtitleOverlay is { Width: > 640 }
            ? _activeSubtitleOverlay.Width
            : SystemParameters.PrimaryScreenWidth;
        var height = _activeSubtitleOverlay is { Height: > 360 }
            ? _activeSubtitleOverlay.Height
            : SystemParameters.PrimaryScreenHeight;
        // A final guard: NaN or anything below 640 by 360 becomes 1920 by 1080, so the aspect
        // maths never divides by a tiny size.
        if (double.IsNaN(width) || width < 640) width = 1920;
        if (double.IsNaN(height) || height < 360) height = 1080;
        return (width, height);
    }

    public void ApplyPreviewLayout()
    {
        // The preview needs the panel and three text elements. Without any of them it is not
        // drawn.
        if (_controls.ResetBorder == null || _controls.ThirdOutlinedText == null) return;
        if (_controls.FourthOutlinedText == null || _controls.FifthOutlinedText == null) return;

        var fontSize = _controls.OverlayFontSizeSlider?.Value ?? 26d;
        var maxWidthPercent = SubtitleLayout.ClampFontSize((int)Math.Round(_controls.OverlayMaxWidthSlider?.Value ?? 60d));
        // Before layout the border's ActualWidth can be 0. Anything up to 160 is ignored and 940
        // is assumed.
        var previewWidth = _controls.ActionBorderTwo is { ActualWidth: > 160 } previewBorder
            ? previewBorder.ActualWidth
            : 940d;
        var (screenWidth, screenHeight) = GetOverlayReferenceScreenSize();
        var previewScale = SubtitleLayout.ComputeAspectScale(previewWidth, screenWidth, screenHeight);
        var maxWidthFactor = SubtitleLayout.ComputeTextBoxWidth(screenWidth, screenHeight, maxWidthPercent, 20d);
        // Box width is at least 180 and at most previewWidth - 24. For example, with previewWidth
        // 940 a computed 1200 becomes 916.
        var previewMaxWidth = Math.Max(180d, Math.Min(previewWidth - 24d, maxWidthFactor * previewScale));
        // Preview font size is the real size times the scale, held within 10.5 to 34. For example,
        // 26 times 0.5 gives 13.
        var previewFontSize = Math.Clamp(fontSize * previewScale, 10.5, 34d);

        var visualStyleIndex = _controls.OverlayVisualStyleCombo?.SelectedIndex ?? 0;
        // Defaults to 1 (role colours) and clamped to 0 to 2, the same mapping that
        // ApplyPreviewVisuals expects.
        var speakerColorIndex = Math.Clamp(_controls.SpeakerColorCombo?.SelectedIndex ?? 1, 0, 2);
        var isCoverMode = _controls.OverlayDisplayModeCombo?.SelectedIndex == 1;
        var opacity = (_controls.OverlaySettingsSlider?.Value ?? 65d) / 100d;
        // Stroke widths scale with the preview font relative to 26, clamped to 0.55 to 1.45. For
        // example, 13 / 26 = 0.5 becomes 0.55.
        var strokeScale = Math.Clamp(previewFontSize / 26d, 0.55, 1.45);
        var showEnglish = _controls.ShowEnglishCheck?.IsChecked == true;
        var inlineSpeaker = _controls.SpeakerLayoutCombo?.SelectedIndex == 1;
        // Kept as the raw index here, defaulting to 1. UpdatePreviewText compares it numerically
        // to decide how many history lines to show.
        var scrollMode = _controls.SubtitleScrollModeCombo?.SelectedIndex ?? 1;
        var historyScaleStep = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.HistoryScaleStepSlider?.Value ?? 10d));
        var historyFadeStep = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.HistoryFadeStepSlider?.Value ?? 20d));

        // Text and sizes are set first, because ApplyPreviewVisuals later overrides some stroke
        // thicknesses per style.
        UpdatePreviewText(inlineSpeaker, scrollMode, previewFontSize, previewMaxWidth, strokeScale, showEnglish, historyScaleStep, historyFadeStep);
        ApplyPreviewVisuals(visualStyleIndex, speakerColorIndex, isCoverMode, opacity, strokeScale, previewFontSize, previewScale);
    }

    private void UpdatePreviewText(
        bool inlineSpeaker,
        int scrollMode,
        double fontSize,
        double maxWidth,
        double strokeScale,
        bool showEnglish,
        int historyScaleStep,
        int historyFadeStep)
    {
        // Inline layout hides the separate speaker line and puts the speaker into the main line.
        // The length of another looked-up string marks how many leading characters form the prefix
        // coloured by PrefixFill. Stacked layout uses prefix length 0.
        if (inlineSpeaker)
        {
            _controls.ThirdOutlinedText.Visibility = Visibility.Collapsed;
            _controls.FourthOutlinedText.Text = EmbeddedResourceStore.Lookup(2398, 72981, 109, -1914146169);
            _controls.FourthOutlinedText.PrefixLength = EmbeddedResourceStore.Lookup(1695, 47205, 9, -1785931875).Length;
        }
        else
        {
            _controls.ThirdOutlinedText.Visibility = Visibility.Visible;
            _controls.ThirdOutlinedText.Text = EmbeddedResourceStore.Lookup(1692, 47087, 7, -16084533);
            _controls.FourthOutlinedText.Text = EmbeddedResourceStore.Lookup(2399, 73090, 100, -1728830801);
            _controls.FourthOutlinedText.PrefixLength = 0;
        }

        _controls.FourthOutlinedText.FontSize = fontSize;
        _controls.ThirdOutlinedText.FontSize = Math.Max(9d, fontSize * 0.62);
        _controls.FifthOutlinedText.FontSize = Math.Max(8.5, fontSize * 0.56);
        _controls.FifthOutlinedText.Visibility = showEnglish ? Visibility.Visible : Visibility.Collapsed;
        _controls.ResetBorder.MaxWidth = maxWidth;
        if (_controls.OutlinedBorder != null)
        {
            _controls.OutlinedBorder.MaxWidth = maxWidth;
        }

        if (_controls.SecondOutlinedText != null)
        {
            // Previous line uses history step 1, older line step 2. They appear when the scroll
            // index is at least 1 and at least 2, so Static (0) shows only the current line and
            // Paged (2) shows both.
            _controls.SecondOutlinedText.FontSize = Math.Max(9.5, fontSize * SubtitleScaling.GetFontScaleFactor(historyScaleStep, 1));
            _controls.SecondOutlinedText.Visibility = scrollMode >= 1 ? Visibility.Visible : Visibility.Collapsed;
            _controls.SecondOutlinedText.Opacity = SubtitleScaling.GetLineScaleFactor(historyFadeStep, 1);
            _controls.SecondOutlinedText.StrokeThickness = 2.4 * strokeScale;
        }

        if (_controls.FirstOutlinedText != null)
        {
            _controls.FirstOutlinedText.FontSize = Math.Max(9d, fontSize * SubtitleScaling.GetFontScaleFactor(historyScaleStep, 2));
            _controls.FirstOutlinedText.Visibility = scrollMode >= 2 ? Visibility.Visible : Visibility.Collapsed;
            _controls.FirstOutlinedText.Opacity = SubtitleScaling.GetLineScaleFactor(historyFadeStep, 2);
            _controls.FirstOutlinedText.StrokeThickness = 2.1 * strokeScale;
        }
    }

    private void ApplyPreviewVisuals(
        int visualStyleIndex,
        int speakerColorIndex,
        bool isCoverMode,
        double opacity,
        double strokeScale,
        double fontSize,
        double previewScale)
    {
        var panel = _controls.ResetBorder;
        // Opacity becomes a byte alpha. For example, 0.65 * 255 = 165.75 rounds to 166.
        var alpha = (byte)Math.Clamp(Math.Round(opacity * 255d), 0d, 255d);
        // Out-of-range indexes are clamped to the six styles 0 to 5.
        var visualStyle = (OverlayVisualStyle)Math.Clamp(visualStyleIndex, 0, 5);
        var isNeonStyle = visualStyle == OverlayVisualStyle.Outlined;
        // Speaker colour index 0 uses the main fill everywhere, 1 colours only the speaker prefix
        // and label, and 2 also fills the whole line with the speaker colour.
        var useSpeakerColor = speakerColorIndex != 0;
        var fillWithSpeakerColor = speakerColorIndex == 2;

        // The panel is reset to a neutral look first, because each style below sets only some
        // properties and would otherwise inherit the previous style's values.
        panel.Effect = null;
        panel.BorderThickness = new Thickness(0);
        panel.BorderBrush = Brushes.Transparent;
        panel.CornerRadius = new CornerRadius(Math.Round(10d * previewScale));
        panel.Padding = new Thickness(
            Math.Round(18d * previewScale),
            Math.Round(8d * previewScale),
            Math.Round(18d * previewScale),
            Math.Round(8d * previewScale));

        // The outer border is reset too. Only the cover-mode styling at the end gives it a
        // background again.
        if (_controls.OutlinedBorder != null)
        {
            _controls.OutlinedBorder.Background = Brushes.Transparent;
            _controls.OutlinedBorder.BorderBrush = Brushes.Transparent;
            _controls.OutlinedBorder.BorderThickness = new Thickness(0);
            _controls.OutlinedBorder.CornerRadius = new CornerRadius(8);
            _controls.OutlinedBorder.Padding = new Thickness(0);
            _controls.OutlinedBorder.Effect = null;
        }

        if (_controls.OutlinedCaption != null)
        {
            _controls.OutlinedCaption.Visibility = Visibility.Collapsed;
            _controls.OutlinedCaption.Effect = null;
            _controls.OutlinedCaption.FontSize = Math.Max(12d, fontSize * 0.8);
        }

        Brush mainFill = isNeonStyle
            ? new SolidColorBrush(Color.FromRgb(253, 224, 71))
            : Brushes.White;
        // A speaker brush is resolved from a fixed looked-up speaker name, so the preview shows a
        // stable colour for each line.
        Brush speakerFill = useSpeakerColor
            ? SubtitleOverlayWindow.ResolveSpeakerBrush(EmbeddedResourceStore.Lookup(1692, 47087, 7, -16084533), visualStyle, true)
            : mainFill;
        _controls.FourthOutlinedText.Fill = fillWithSpeakerColor ? speakerFill : mainFill;
        _controls.FourthOutlinedText.PrefixFill = speakerFill;
        _controls.FourthOutlinedText.StrokeThickness = 2.8 * strokeScale;
        _controls.ThirdOutlinedText.Fill = speakerFill;
        _controls.ThirdOutlinedText.StrokeThickness = 2.0 * strokeScale;
        _controls.FifthOutlinedText.StrokeThickness = 1.7 * strokeScale;

        if (_controls.FirstOutlinedText != null)
        {
            Brush olderFill = isNeonStyle
                ? new SolidColorBrush(Color.FromRgb(254, 240, 138))
                : new SolidColorBrush(Color.FromRgb(226, 232, 240));
            Brush olderSpeakerFill = useSpeakerColor
                ? SubtitleOverlayWindow.ResolveSpeakerBrush(EmbeddedResourceStore.Lookup(557, 17632, 5, -1383864775), visualStyle, true)
                : olderFill;
            _controls.FirstOutlinedText.Fill = fillWithSpeakerColor ? olderSpeakerFill : olderFill;
            _controls.FirstOutlinedText.PrefixFill = olderSpeakerFill;
        }

        if (_controls.SecondOutlinedText != null)
        {
            Brush previousFill = isNeonStyle
                ? new SolidColorBrush(Color.FromRgb(253, 224, 71))
                : new SolidColorBrush(Color.FromRgb(241, 245, 249));
            Brush previousSpeakerFill = useSpeakerColor
                ? SubtitleOverlayWindow.ResolveSpeakerBrush(EmbeddedResourceStore.Lookup(560, 17682, 5, -117272651), visualStyle, true)
                : previousFill;
            _controls.SecondOutlinedText.Fill = fillWithSpeakerColor ? previousSpeakerFill : previousFill;
            _controls.SecondOutlinedText.PrefixFill = previousSpeakerFill;
        }

        // Each case sets background, effect, corners and padding for one style. Several cases also
        // override the stroke thicknesses set above.
        switch (visualStyle)
        {
            case OverlayVisualStyle.Plain:
                panel.Background = Brushes.Transparent;
                panel.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 2, Opacity = 0.85 };
                break;
            case OverlayVisualStyle.Outlined:
                panel.Background = Brushes.Transparent;
                panel.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 2, Opacity = 0.85 };
                break;
            case OverlayVisualStyle.Shadowed:
                panel.Background = new SolidColorBrush(Color.FromArgb(alpha, 10, 12, 18));
                // The border alpha is half the fill alpha, capped at 70. For example, 166 / 2 = 83
                // becomes 70.
                panel.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Min(70, alpha / 2), 255, 255, 255));
                panel.BorderThickness = new Thickness(1);
                panel.CornerRadius = new CornerRadius(Math.Round(12d * previewScale));
                panel.Padding = new Thickness(
                    Math.Round(20d * previewScale),
                    Math.Round(10d * previewScale),
                    Math.Round(20d * previewScale),
                    Math.Round(10d * previewScale));
                _controls.FourthOutlinedText.StrokeThickness = 1.6 * strokeScale;
                if (_controls.FirstOutlinedText != null)
                {
                    _controls.FirstOutlinedText.StrokeThickness = 1.2 * strokeScale;
                }

                if (_controls.SecondOutlinedText != null)
                {
                    _controls.SecondOutlinedText.StrokeThickness = 1.4 * strokeScale;
                }

                break;
            case OverlayVisualStyle.Glass:
                panel.Background = new LinearGradientBrush(
                    Color.FromArgb(0, 6, 8, 14),
                    Color.FromArgb(alpha, 6, 8, 14),
                    new Point(0.5, 0),
                    new Point(0.5, 1));
                panel.CornerRadius = new CornerRadius(Math.Max(4d, Math.Round(6d * previewScale)));
                panel.Padding = new Thickness(
                    Math.Round(28d * previewScale),
                    Math.Round(14d * previewScale),
                    Math.Round(28d * previewScale),
                    Math.Round(12d * previewScale));
                _controls.FourthOutlinedText.StrokeThickness = 2.2 * strokeScale;
                break;
            case OverlayVisualStyle.Solid:
                // Solid drops every text outline and relies on a stronger drop shadow instead.
                panel.Background = Brushes.Transparent;
                _controls.FourthOutlinedText.StrokeThickness = 0;
                _controls.ThirdOutlinedText.StrokeThickness = 0;
                _controls.FifthOutlinedText.StrokeThickness = 0;
                if (_controls.FirstOutlinedText != null)
                {
                    _controls.FirstOutlinedText.StrokeThickness = 0;
                }

                if (_controls.SecondOutlinedText != null)
                {
                    _controls.SecondOutlinedText.StrokeThickness = 0;
                }

                panel.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 3, Opacity = 0.95 };
                break;
            case OverlayVisualStyle.Rounded:
                // Rounded keeps a nearly opaque fill: alpha is at least 210 whatever the slider
                // says.
                var borderlessAlpha = (byte)Math.Max((int)alpha, 210);
                panel.Background = new SolidColorBrush(Color.FromArgb(borderlessAlpha, 8, 10, 14));
                panel.BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255));
                panel.BorderThickness = new Thickness(1);
                panel.CornerRadius = new CornerRadius(Math.Round(10d * previewScale));
                panel.Padding = new Thickness(
                    Math.Round(22d * previewScale),
                    Math.Round(11d * previewScale),
                    Math.Round(22d * previewScale),
                    Math.Round(11d * previewScale));
                _controls.FourthOutlinedText.StrokeThickness = 1.2 * strokeScale;
                if (_controls.FirstOutlinedText != null)
                {
                    _controls.FirstOutlinedText.StrokeThickness = 1 * strokeScale;
                }

                if (_controls.SecondOutlinedText != null)
                {
                    _controls.SecondOutlinedText.StrokeThickness = 1.1 * strokeScale;
                }

                break;
        }

        // Cover mode overrides the style just applied, so it must run after the switch.
        if (isCoverMode && _controls.OutlinedBorder != null)
        {
            ApplyTvBorderlessStyle(panel, opacity, strokeScale);
        }

        // The bottom-margin preview scales the real margin and clamps it to 2 to 36. For example,
        // 100 px at scale 0.5 gives 50, shown as 36. Cover mode or anchor placement use a fixed
        // 12.
        double marginBottom = !isCoverMode && _overlayAutoAlignBottomV2
            ? Math.Clamp(Math.Round(_overlayBottomMarginPx * previewScale), 2, 36)
            : 12;

        panel.Margin = new Thickness(16, 8, 16, marginBottom);
    }

    private void ApplyTvBorderlessStyle(Border panel, double opacity, double scale)
    {
        // Colour strength and blur radius come from CoverLayoutCalculator, based on the slider
        // value scaled to 0 to 1.
        var cover = CoverLayoutCalculator.ComputeVisualParams(opacity);
        _controls.OutlinedBorder.Padding = new Thickness(18, 8, 18, 8);
        _controls.OutlinedBorder.CornerRadius = new CornerRadius(8);

        panel.Background = Brushes.Transparent;
        panel.BorderBrush = Brushes.Transparent;
        panel.BorderThickness = new Thickness(0);
        panel.Padding = new Thickness(6, 4, 6, 4);
        panel.Effect = null;

        // Math.Max keeps whichever stroke is thicker, the style's or cover mode's minimum, so
        // cover mode only ever thickens outlines.
        if (_controls.FirstOutlinedText is not null)
        {
            _controls.FirstOutlinedText.StrokeThickness = Math.Max(1.7 * scale, _controls.FirstOutlinedText.StrokeThickness);
        }

        if (_controls.SecondOutlinedText is not null)
        {
            _controls.SecondOutlinedText.StrokeThickness = Math.Max(1.9 * scale, _controls.SecondOutlinedText.StrokeThickness);
        }

        // Cover style 1 uses a solid tinted box. Every other index uses a lighter tint with a
        // blurred caption shown behind the text.
        if (_controls.SourceCoverStyleCombo?.SelectedIndex == 1)
        {
            _controls.OutlinedBorder.Background = new SolidColorBrush(Color.FromArgb(cover.SolidAlpha, 8, 10, 14));
            _controls.OutlinedBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255));
            _controls.OutlinedBorder.BorderThickness = new Thickness(1);
            if (_controls.OutlinedCaption is not null)
            {
                _controls.OutlinedCaption.Effect = null;
                _controls.OutlinedCaption.Opacity = 0.92;
            }

            _controls.FourthOutlinedText.StrokeThickness = Math.Max(1.3 * scale, _controls.FourthOutlinedText.StrokeThickness);
        }
        else
        {
            _controls.OutlinedBorder.Background = new SolidColorBrush(Color.FromArgb(cover.BlurTintAlpha, 8, 10, 14));
            _controls.OutlinedBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
            _controls.OutlinedBorder.BorderThickness = new Thickness(1);
            if (_controls.OutlinedCaption is not null)
            {
                _controls.OutlinedCaption.Visibility = Visibility.Visible;
            }

            if (_controls.OutlinedCaption is not null)
            {
                // The caption blur is 60 percent of the computed radius, but never less than 2.5.
                _controls.OutlinedCaption.Effect = new BlurEffect { Radius = Math.Max(2.5, cover.BlurRadiusPx * 0.6) };
                _controls.OutlinedCaption.Opacity = 0.88;
            }

            _controls.FourthOutlinedText.StrokeThickness = Math.Max(1.9 * scale, _controls.FourthOutlinedText.StrokeThickness);
        }
    }

    public void UpdateTextLabels()
    {
        if (_controls.ExtraLabel != null)
        {
            // All four ROI numbers share one looked-up format string.
            var roi = GetEffectiveRoi2();
            var format = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
            var roiText = EmbeddedResourceStore.Lookup(2402, 73292, 14, -502922733)
                          + roi.X.ToString(format)
                          + EmbeddedResourceStore.Lookup(567, 17812, 4, -892401717)
                          + roi.Y.ToString(format)
                          + EmbeddedResourceStore.Lookup(1680, 46810, 9, -1290256287)
                          + roi.Width.ToString(format)
                          + EmbeddedResourceStore.Lookup(1681, 46819, 6, -1720835253)
                          + roi.Height.ToString(format);
            // Only mode 1 adds the picked display size, or a looked-up text when no region of at
            // least 200 by 120 exists. Other modes append a fixed text.
            if (_controls.PlayModeCombo?.SelectedIndex == 1)
            {
                var displayText = _captureDisplayBounds is { Width: >= 200, Height: >= 120 } displayBounds
                    ? EmbeddedResourceStore.Lookup(2401, 73267, 25, -1725915139)
                      + displayBounds.Width
                      + EmbeddedResourceStore.Lookup(1247, 35807, 2, -2062516033)
                      + displayBounds.Height
                      + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)
                    : EmbeddedResourceStore.Lookup(2400, 73190, 77, -394510711);
                _controls.ExtraLabel.Text = roiText + EmbeddedResourceStore.Lookup(31, 859, 5, -1713792143) + displayText;
            }
            else
            {
                _controls.ExtraLabel.Text = roiText + EmbeddedResourceStore.Lookup(2403, 73306, 53, -1715599169);
            }
        }

        if (_controls.CalibrateCaptureViewportLabel != null)
        {
            _controls.CalibrateCaptureViewportLabel.Text = _captureDisplayBounds is { Width: >= 200, Height: >= 120 }
                ? EmbeddedResourceStore.Lookup(2405, 73382, 24, -1171884207)
                : EmbeddedResourceStore.Lookup(2404, 73359, 23, -878822183);
        }

        // The remaining placement label is optional. Without it the method ends here.
        if (_controls.PathLabel == null) return;

        // The label shows the anchor when auto-align is off and the pixel margin when it is on,
        // matching how the overlay is placed.
        if (!_overlayAutoAlignBottomV2)
        {
            var format = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
            _controls.PathLabel.Text = EmbeddedResourceStore.Lookup(2406, 73406, 7, -1288889971)
                                      + _anchorXNorm.ToString(format)
                                      + EmbeddedResourceStore.Lookup(2407, 73413, 12, -711552181)
                                      + _anchorYNorm.ToString(format)
                                      + EmbeddedResourceStore.Lookup(2408, 73425, 51, -1003338833);
        }
        else
        {
            _controls.PathLabel.Text = EmbeddedResourceStore.Lookup(2409, 73476, 41, -1936818691)
                                      + _overlayBottomMarginPx
                                      + EmbeddedResourceStore.Lookup(2410, 73517, 72, -1884244605);
        }
    }

    public void UpdateIcons()
    {
        if (_controls.ToggleAutoAlignOverlayButton == null || _controls.AutoAlignOverlayLabel == null) return;

        // Active state takes a style found through the host. If the lookup does not return a
        // Style, the previous style stays. The idle state clears the local style back to the
        // default.
        if (_overlayAutoAlignBottomV2)
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759)) is Style activeStyle)
            {
                _controls.ToggleAutoAlignOverlayButton.Style = activeStyle;
            }

            _controls.AutoAlignOverlayLabel.Text = EmbeddedResourceStore.Lookup(2412, 73596, 22, -390178957);
            _controls.AutoAlignOverlayLabel.Foreground = Brushes.White;
        }
        else
        {
            _controls.ToggleAutoAlignOverlayButton.ClearValue(FrameworkElement.StyleProperty);
            _controls.AutoAlignOverlayLabel.Text = EmbeddedResourceStore.Lookup(2413, 73618, 29, -1045727021);
            // SetResourceReference keeps the colour tied to the resource key, so it follows later
            // resource changes such as theme switches. The active state uses a fixed white
            // instead.
            _controls.AutoAlignOverlayLabel.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
        }

        if (_controls.AutoAlignOverlayIcon == null) return;

        if (_overlayAutoAlignBottomV2)
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(2411, 73589, 7, -1614650595)) is Geometry activeIcon)
            {
                _controls.AutoAlignOverlayIcon.Data = activeIcon;
            }

            _controls.AutoAlignOverlayIcon.Stroke = Brushes.White;
        }
        else
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(221, 7407, 9, -757477969)) is Geometry idleIcon)
            {
                _controls.AutoAlignOverlayIcon.Data = idleIcon;
            }

            _controls.AutoAlignOverlayIcon.SetResourceReference(Shape.StrokeProperty, EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199));
        }
    }

    public void UpdateIndicators(bool active)
    {
        // Both the button and its label must exist. The icon is optional and handled after them.
        if (_controls.ToggleMoveOverlayButton == null || _controls.MoveOverlayLabel == null) return;

        if (active)
        {
            _controls.MoveOverlayLabel.Text = EmbeddedResourceStore.Lookup(2414, 73647, 15, -1924304351);
            _controls.MoveOverlayLabel.Foreground = Brushes.White;
            // Background and border use the same resource key. The idle branch clears both, so the
            // button falls back to its style.
            _controls.ToggleMoveOverlayButton.SetResourceReference(Control.BackgroundProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            _controls.ToggleMoveOverlayButton.SetResourceReference(Control.BorderBrushProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
        }
        else
        {
            _controls.MoveOverlayLabel.Text = EmbeddedResourceStore.Lookup(2415, 73662, 21, -61139413);
            _controls.MoveOverlayLabel.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
            _controls.ToggleMoveOverlayButton.ClearValue(Control.BackgroundProperty);
            _controls.ToggleMoveOverlayButton.ClearValue(Control.BorderBrushProperty);
        }

        if (_controls.MoveOverlayIcon == null) return;

        if (active)
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(2416, 73683, 8, -625099879)) is Geometry activeIcon)
            {
                _controls.MoveOverlayIcon.Data = activeIcon;
            }

            _controls.MoveOverlayIcon.Stroke = Brushes.White;
        }
        else
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(221, 7407, 9, -757477969)) is Geometry idleIcon)
            {
                _controls.MoveOverlayIcon.Data = idleIcon;
            }

            _controls.MoveOverlayIcon.SetResourceReference(Shape.StrokeProperty, EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199));
        }
    }

    public void UpdateHelpPanel(bool active)
    {
        // Unlike the other indicators, the active state here clears the style, and the idle state
        // applies the looked-up style.
        if (_controls.TestOverlayButton == null) return;

        if (active)
        {
            _controls.TestOverlayButton.ClearValue(FrameworkElement.StyleProperty);
            _controls.TestOverlayButton.Content = EmbeddedResourceStore.Lookup(2417, 73691, 29, -159802093);
        }
        else
        {
            if (_host.FindResource(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759)) is Style idleStyle)
            {
                _controls.TestOverlayButton.Style = idleStyle;
            }

            _controls.TestOverlayButton.Content = EmbeddedResourceStore.Lookup(2418, 73720, 35, -2144078635);
        }
    }

    public void ApplyHistorySettings(Action onApplied)
    {
        // Not run while loading or before the window is ready, so restoring values cannot swap the
        // stored slider values.
        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;
        if (_controls.OverlayDisplayModeCombo == null || _controls.OverlaySettingsSlider == null) return;

        var displayMode = Math.Max(0, _controls.OverlayDisplayModeCombo.SelectedIndex);
        // On a mode change, the slider value is first stored in the slot of the old mode, then
        // replaced with the new mode's value. For example, in mode 0 with the slider at 40,
        // background opacity becomes 40 and mode 1 then shows the stored cover intensity.
        if (displayMode != _displayModeIndex)
        {
            if (_displayModeIndex == 1)
            {
                _subtitleCoverIntensity = Math.Clamp(_controls.OverlaySettingsSlider.Value, 20d, 100d);
            }
            else
            {
                _subtitleBgOpacity = Math.Clamp(_controls.OverlaySettingsSlider.Value, 0d, 100d);
            }

            _displayModeIndex = displayMode;
            // Drag mode is left when switching to mode 1. ToggleSampleMode likewise forces mode 0
            // before dragging.
            if (displayMode == 1 && _activeSubtitleOverlay is { IsDragMode: true })
            {
                ExitDragMode();
            }

            // The loading flag is raised while the slider is rewritten, so RefreshSliderLabels
            // stops before its side effects. The previous flag value is restored afterwards rather
            // than set to false.
            var wasLoading = _isLoadingUiSettings;
            _isLoadingUiSettings = true;
            try
            {
                _controls.OverlaySettingsSlider.Minimum = displayMode == 1 ? 20 : 0;
                _controls.OverlaySettingsSlider.Value = displayMode == 1 ? _subtitleCoverIntensity : _subtitleBgOpacity;
                if (_controls.OverlaySettingsValueText != null)
                {
                    _controls.OverlaySettingsValueText.Text = $"{(int)_controls.OverlaySettingsSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
                }
            }
            finally
            {
                _isLoadingUiSettings = wasLoading;
            }
        }

        // Runs for every call, mode change or not, followed by the label refresh and its side
        // effects.
        ApplyOverlayBounds();
        RefreshSliderLabels(onApplied);
    }

    public void RefreshSliderLabels(Action onApplied)
    {
        if (_controls.OverlayFontSizeValueText != null && _controls.OverlayFontSizeSlider != null)
        {
            // Labels are refreshed even while loading. Only the side effects at the end wait for
            // loading to finish.
            _controls.OverlayFontSizeValueText.Text = $"{(int)_controls.OverlayFontSizeSlider.Value}{EmbeddedResourceStore.Lookup(1685, 46907, 3, -589180171)}";
        }

        if (_controls.OverlaySettingsValueText != null && _controls.OverlaySettingsSlider != null)
        {
            _controls.OverlaySettingsValueText.Text = $"{(int)_controls.OverlaySettingsSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }

        if (_controls.OverlayMaxWidthValueText != null && _controls.OverlayMaxWidthSlider != null)
        {
            _controls.OverlayMaxWidthValueText.Text = $"{(int)Math.Round(_controls.OverlayMaxWidthSlider.Value)}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }

        if (_controls.HistoryScaleStepValueText != null && _controls.HistoryScaleStepSlider != null)
        {
            _controls.HistoryScaleStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.HistoryScaleStepSlider.Value));
        }

        if (_controls.HistoryFadeStepValueText != null && _controls.HistoryFadeStepSlider != null)
        {
            _controls.HistoryFadeStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.HistoryFadeStepSlider.Value));
        }

        // The slider value is mirrored into the slot of the current display mode, with the same
        // ranges as ApplyHistorySettings: 20 to 100 for cover, 0 to 100 otherwise.
        if (_controls.OverlaySettingsSlider != null && _controls.OverlayDisplayModeCombo != null)
        {
            if (_controls.OverlayDisplayModeCombo.SelectedIndex == 1)
            {
                _subtitleCoverIntensity = Math.Clamp(_controls.OverlaySettingsSlider.Value, 20d, 100d);
            }
            else
            {
                _subtitleBgOpacity = Math.Clamp(_controls.OverlaySettingsSlider.Value, 0d, 100d);
            }
        }

        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;

        UpdateCaptureControls();
        ApplyPreviewLayout();
        // The overlay is refreshed without re-applying bounds, and the save is debounced, because
        // sliders raise many changes in a row.
        RefreshOverlay(false);
        StartRefreshTimer();
    }

    public void SelectRoi()
    {
        // The ROI guide is hidden while the picker is open and shown again on every exit path
        // below.
        _activeSubtitleOverlay?.SetRoiGuideTemporarilyHidden(true);
        var virtualScreen = WindowCaptureSource.GetVirtualScreenBounds();
        NormalizedRect? currentRoi = null;
        // An existing region is converted to virtual-screen fractions for the picker. For example,
        // on a virtual screen (-1920, 0, 3840, 1080) the region (0, 0, 1920, 1080) gives X 0.5, Y
        // 0, W 0.5 and H 1. Width and height are at least 0.05.
        if (_captureDisplayBounds is { Width: >= 200, Height: >= 120 } currentBounds
            && virtualScreen.Width > 0
            && virtualScreen.Height > 0)
        {
            currentRoi = new NormalizedRect(
                Math.Clamp((currentBounds.X - virtualScreen.X) / (double)virtualScreen.Width, 0, 1),
                Math.Clamp((currentBounds.Y - virtualScreen.Y) / (double)virtualScreen.Height, 0, 1),
                Math.Clamp(currentBounds.Width / (double)virtualScreen.Width, 0.05, 1),
                Math.Clamp(currentBounds.Height / (double)virtualScreen.Height, 0.05, 1));
        }

        var selector = new RoiSelectorWindow(
            EmbeddedResourceStore.Lookup(2419, 73755, 128, -1925612879),
            currentRoi,
            null,
            _captureDisplayBounds is { Width: >= 200, Height: >= 120 },
            virtualScreen,
            null,
            false);
        bool? result;
        try
        {
            // Blur is turned on around the modal dialog, and the finally turns it off even if
            // ShowDialog throws.
            _setRoiDialogBlur?.Invoke(true);
            result = selector.ShowDialog();
        }
        finally
        {
            _setRoiDialogBlur?.Invoke(false);
        }

        // Reset clears the picked region, so placement falls back to the primary screen or the
        // other sources in ApplyOverlayBounds, and the change is saved at once.
        if (result == true && selector.ResetToDefaultRequested)
        {
            _captureDisplayBounds = null;
            if (!HasOverlayOptionsChanged())
            {
                EnsureOverlayShown();
            }
            else
            {
                ShowOverlay();
            }

            UpdateTextLabels();
            SaveSettings();
            _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2420, 73883, 79, -300796225), LiveSessionStatusTone.Success);
            _activeSubtitleOverlay?.SetRoiGuideTemporarilyHidden(false);
            return;
        }

        // A cancel, or a pick smaller than 200 by 120, changes nothing.
        if (result != true || selector.SelectedPixelRect is not { Width: >= 200, Height: >= 120 } selected)
        {
            _activeSubtitleOverlay?.SetRoiGuideTemporarilyHidden(false);
            return;
        }

        // Picking updates the capture region only. _subtitleRoi is not changed here.
        _captureDisplayBounds = selected;
        if (!HasOverlayOptionsChanged())
        {
            EnsureOverlayShown();
            _activeSubtitleOverlay?.FlashRoiGuide(
                TimeSpan.FromSeconds(2.6),
                EmbeddedResourceStore.Lookup(2421, 73962, 45, -592680021)
                + selected.Width
                + EmbeddedResourceStore.Lookup(1247, 35807, 2, -2062516033)
                + selected.Height
                + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297));
        }
        else
        {
            ShowOverlay();
        }

        UpdateTextLabels();
        SaveSettings();
        _setLiveSessionStatus(
            EmbeddedResourceStore.Lookup(2421, 73962, 45, -592680021)
            + selected.Width
            + EmbeddedResourceStore.Lookup(1247, 35807, 2, -2062516033)
            + selected.Height
            + EmbeddedResourceStore.Lookup(2422, 74007, 56, -423189547),
            LiveSessionStatusTone.Success);
    }

    public void ToggleSampleSubtitle()
    {
        // Acts as a toggle: if a sample or drag mode is active, both are ended, the menu overlay
        // is dismissed, and the overlay is hidden when current options want it hidden.
        if (_activeSubtitleOverlay != null && (_activeSubtitleOverlay.IsSamplePreviewActive || _activeSubtitleOverlay.IsDragMode))
        {
            if (_activeSubtitleOverlay.IsDragMode)
            {
                _activeSubtitleOverlay.SetDragMode(false);
                UpdateIndicators(false);
            }

            _activeSubtitleOverlay.ClearSubtitle();
            if (HasOverlayOptionsChanged() && _activeSubtitleOverlay.IsVisible)
            {
                _activeSubtitleOverlay.Hide();
            }

            _dismissMenuOverlay?.Invoke(null);
            UpdateHelpPanel(false);
            _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2423, 74063, 46, -1345190789), LiveSessionStatusTone.Info);
            return;
        }

        // Otherwise the overlay is shown, with a new sample and the ROI guide.
        EnsureOverlayShown();
        _activeSubtitleOverlay?.ShowSampleWithRoiGuide(BuildSampleSubtitle());
        UpdateHelpPanel(true);
        _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2425, 74179, 80, -1433924285), LiveSessionStatusTone.Info);
    }

    private SubtitleBroadcastMessage BuildSampleSubtitle()
    {
        // Every sample uses the same looked-up texts. Only the id changes between calls.
        return SubtitleBroadcastMessage.Subtitle(
            _sampleSubtitleId++,
            EmbeddedResourceStore.Lookup(1692, 47087, 7, -16084533),
            EmbeddedResourceStore.Lookup(2424, 74109, 70, -1786808009),
            EmbeddedResourceStore.Lookup(2399, 73090, 100, -1728830801),
            EmbeddedResourceStore.Lookup(1120, 33571, 4, -1568688789),
            null,
            null,
            false);
    }

    public void ToggleSampleMode()
    {
        // The overlay is created or shown before reading its drag state, so the toggle always has
        // a window.
        EnsureOverlayShown();
        if (_activeSubtitleOverlay == null) return;

        var enableDrag = !_activeSubtitleOverlay.IsDragMode;
        if (enableDrag)
        {
            // Entering drag mode forces display mode 0, since ApplyHistorySettings ends drag mode
            // in mode 1, and shows a sample so there is something to drag.
            if (_controls.OverlayDisplayModeCombo != null && _controls.OverlayDisplayModeCombo.SelectedIndex != 0)
            {
                _controls.OverlayDisplayModeCombo.SelectedIndex = 0;
            }

            _activeSubtitleOverlay.ShowSampleWithRoiGuide(BuildSampleSubtitle());
        }

        _activeSubtitleOverlay.SetDragMode(enableDrag);
        // Leaving drag mode hides the overlay only when current options want it hidden, and the
        // status then reports the new anchor.
        if (!enableDrag && HasOverlayOptionsChanged() && _activeSubtitleOverlay.IsVisible)
        {
            _activeSubtitleOverlay.Hide();
        }

        UpdateIndicators(enableDrag);
        UpdateHelpPanel(enableDrag);
        _setLiveSessionStatus(
            enableDrag ? EmbeddedResourceStore.Lookup(2427, 74299, 109, -918527231) : FormatAnchorStatus(),
            LiveSessionStatusTone.Info);
    }

    private string FormatAnchorStatus()
    {
        // Anchor values use the same looked-up format string as the labels.
        var format = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
        return EmbeddedResourceStore.Lookup(2426, 74259, 40, -217974449)
               + _anchorXNorm.ToString(format)
               + EmbeddedResourceStore.Lookup(318, 10632, 2, -1717390859)
               + _anchorYNorm.ToString(format)
               + EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979);
    }

    public void ToggleAutoAlign()
    {
        _overlayAutoAlignBottomV2 = !_overlayAutoAlignBottomV2;
        // Turning auto-align on ends drag mode, because dragging sets the anchor and
        // OnOverlayAnchorMoved would turn auto-align off again.
        if (_overlayAutoAlignBottomV2 && _activeSubtitleOverlay is { IsDragMode: true })
        {
            ExitDragMode();
        }

        UpdateIcons();
        UpdateTextLabels();
        ApplyPreviewLayout();
        ShowOverlay();
        // Saved at once. The status message then reports either the anchor or the margin, matching
        // the new state.
        SaveSettings();

        string message;
        if (!_overlayAutoAlignBottomV2)
        {
            var format = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
            message = EmbeddedResourceStore.Lookup(2428, 74408, 67, -431044333)
                      + _anchorXNorm.ToString(format)
                      + EmbeddedResourceStore.Lookup(318, 10632, 2, -1717390859)
                      + _anchorYNorm.ToString(format)
                      + EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979);
        }
        else
        {
            message = EmbeddedResourceStore.Lookup(2429, 74475, 63, -1209016009)
                      + _overlayBottomMarginPx
                      + EmbeddedResourceStore.Lookup(2430, 74538, 32, -914991813);
        }

        _setLiveSessionStatus(message, LiveSessionStatusTone.Success);
    }

    public void FilterDigitsInput(TextCompositionEventArgs e)
    {
        // Rejects any composition text containing a non-digit. Empty text passes, because All is
        // true for an empty sequence.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    public void CommitBottomMargin()
    {
        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;
        if (_controls.OverlayBottomMarginBox == null) return;
        // Text that does not parse as a whole number leaves the margin unchanged. The box keeps
        // its text until RestoreBottomMarginText rewrites it.
        if (!int.TryParse(_controls.OverlayBottomMarginBox.Text.Trim(), out var margin)) return;

        // Clamped to 0 to 500. For example, 900 becomes 500 and -5 cannot be typed because of the
        // digit filter.
        _overlayBottomMarginPx = Math.Clamp(margin, 0, 500);
        // Entering a margin switches placement to bottom alignment if it was not already.
        if (!_overlayAutoAlignBottomV2)
        {
            _overlayAutoAlignBottomV2 = true;
            UpdateIcons();
        }

        if (_activeSubtitleOverlay is { IsDragMode: true })
        {
            ExitDragMode();
        }

        UpdateTextLabels();
        ApplyPreviewLayout();
        ShowOverlay();
        SaveSettings();
    }

    public void RestoreBottomMarginText()
    {
        // Returns if already loading, so the finally below restores the flag to its earlier false
        // state.
        if (_isLoadingUiSettings || _controls.OverlayBottomMarginBox == null) return;

        // The loading flag makes CommitBottomMargin return early if it runs because of this text
        // change.
        _isLoadingUiSettings = true;
        try
        {
            _controls.OverlayBottomMarginBox.Text = _overlayBottomMarginPx.ToString();
        }
        finally
        {
            _isLoadingUiSettings = false;
        }
    }

    public void HandleBottomMarginKey(KeyEventArgs e)
    {
        if (_controls.OverlayBottomMarginBox == null) return;

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            // Arrow keys step by 2, or by 10 with Shift. For example, 498 + 10 is clamped to 500.
            // Only the box text changes here; the stored margin changes when CommitBottomMargin
            // runs.
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 2;
            var delta = e.Key == Key.Up ? step : -step;
            var next = Math.Clamp(_overlayBottomMarginPx + delta, 0, 500);
            _controls.OverlayBottomMarginBox.Text = next.ToString();
            _controls.OverlayBottomMarginBox.CaretIndex = _controls.OverlayBottomMarginBox.Text.Length;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter rewrites the box with the stored margin and reports it, so text that was never
            // committed is replaced.
            _controls.OverlayBottomMarginBox.Text = _overlayBottomMarginPx.ToString();
            _setLiveSessionStatus(
                EmbeddedResourceStore.Lookup(2431, 74570, 57, -1651649865)
                + _overlayBottomMarginPx
                + EmbeddedResourceStore.Lookup(2432, 74627, 4, -990863473),
                LiveSessionStatusTone.Success);
            e.Handled = true;
        }
    }

    public void ResetOverlayDefaults()
    {
        // Returns to anchor placement with the default anchor. The bottom margin value is kept for
        // the next switch back.
        _overlayAutoAlignBottomV2 = false;
        _anchorXNorm = 0.50;
        _anchorYNorm = 0.84;
        UpdateIcons();
        UpdateTextLabels();
        ApplyPreviewLayout();
        ShowOverlay();
        SaveSettings();
        _setLiveSessionStatus(EmbeddedResourceStore.Lookup(2433, 74631, 87, -1824355047), LiveSessionStatusTone.Success);
    }

    public bool TryLoadSettings(Action onApplied, Action onRestoreExtras)
    {
        var loaded = false;
        try
        {
            // A missing file, unreadable JSON, a null result or an exception from ApplySettings
            // all end in the fallback below with loaded false.
            if (System.IO.File.Exists(_host.UiSettingsPath))
            {
                var settings = JsonSerializer.Deserialize<PersistedUiSettings>(
                    System.IO.File.ReadAllText(_host.UiSettingsPath, Encoding.UTF8),
                    JsonOptions);
                if (settings != null)
                {
                    ApplySettings(settings, onApplied, onRestoreExtras);
                    loaded = true;
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (!loaded)
            {
                // Fallback keeps the current control values. It only records the source mode and
                // refreshes radios and labels under the loading flag, so nothing is saved.
                _isLoadingUiSettings = true;
                try
                {
                    _lastSourceMode = Math.Max(0, _controls.PlayModeCombo?.SelectedIndex ?? 0);
                    SyncSourceRadios();
                    RefreshAllLabels();
                }
                finally
                {
                    _isLoadingUiSettings = false;
                }

                // The caller's completion callback runs on this path too, after the loading flag
                // is cleared.
                onApplied();
            }
        }

        return loaded;
    }

    public void ApplySettings(PersistedUiSettings settings, Action onApplied, Action onRestoreExtras)
    {
        // Both the previous mode and the previous hide state are captured before the controls
        // change, because the steps after loading compare against them.
        var previousSourceMode = _lastSourceMode;
        var wasHidden = HasOverlayOptionsChanged();
        // Control writes in the core raise change handlers. With this flag set they return early
        // or skip saving.
        _isLoadingUiSettings = true;
        try
        {
            ApplySettingsCore(settings, onRestoreExtras);
        }
        finally
        {
            // The source mode is read back from the combo rather than from the settings, since an
            // out-of-range saved index leaves the earlier selection.
            var sourceMode = Math.Max(0, _controls.PlayModeCombo?.SelectedIndex ?? 0);
            _lastSourceMode = sourceMode;
            if (sourceMode >= 0 && sourceMode <= 3)
            {
                _lastPcSourceMode = sourceMode;
            }

            SyncSourceRadios();
            RefreshAllLabels();
            _lastVoiceOnlyActive = IsVoiceOnlyActive();
            // The flag is cleared before onApplied, so the callback and the steps below run as
            // normal user-level changes.
            _isLoadingUiSettings = false;
            onApplied();
            if (_host.IsWindowLoaded())
            {
                // A mode change caused by loading goes straight to the switch delegate without the
                // confirmation dialog that HandleSourceChanged shows.
                if (previousSourceMode >= 0 && previousSourceMode != sourceMode && _getLiveSessionSwitchState != null)
                {
                    var (sessionActive, sessionSource, streamActive, playerOpen, captureActive) = _getLiveSessionSwitchState();
                    var plan = SubtitleHelpers.BuildFlagSet(
                        previousSourceMode,
                        sourceMode,
                        sessionActive,
                        sessionSource,
                        streamActive,
                        playerOpen,
                        captureActive);
                    _applyLiveSessionSwitch?.Invoke(plan, sourceMode, playerOpen, captureActive | streamActive);
                }

                // The overlay is hidden if the loaded options want it hidden. It is shown only if
                // it was hidden before the load, the mode is not TV, and it is not visible now.
                if (HasOverlayOptionsChanged())
                {
                    HideOverlayForSourceSwitch();
                }
                else if (wasHidden && _controls.PlayModeCombo?.SelectedIndex != 4)
                {
                    var overlay = _activeSubtitleOverlay;
                    if (overlay == null || !overlay.IsVisible)
                    {
                        EnsureOverlayShown();
                    }
                }
            }
        }
    }

    private void ApplySettingsCore(PersistedUiSettings settings, Action onRestoreExtras)
    {
        // Every saved combo index is applied only if it lies inside the combo's items. Otherwise
        // the current selection stays.
        if (_controls.PlayModeCombo != null && settings.SourceMode >= 0 && settings.SourceMode < _controls.PlayModeCombo.Items.Count)
        {
            _controls.PlayModeCombo.SelectedIndex = settings.SourceMode;
        }

        if (_controls.AutoBorderlessCheck != null)
        {
            _controls.AutoBorderlessCheck.IsChecked = settings.AutoBorderless;
        }

        if (_controls.OverlayVisualStyleCombo != null && settings.VisualStyle >= 0 && settings.VisualStyle < _controls.OverlayVisualStyleCombo.Items.Count)
        {
            _controls.OverlayVisualStyleCombo.SelectedIndex = settings.VisualStyle;
        }

        if (_controls.OverlayDisplayModeCombo != null && settings.DisplayMode >= 0 && settings.DisplayMode < _controls.OverlayDisplayModeCombo.Items.Count)
        {
            _controls.OverlayDisplayModeCombo.SelectedIndex = settings.DisplayMode;
        }

        if (_controls.SourceCoverStyleCombo != null && settings.CoverStyle >= 0 && settings.CoverStyle < _controls.SourceCoverStyleCombo.Items.Count)
        {
            _controls.SourceCoverStyleCombo.SelectedIndex = settings.CoverStyle;
        }

        _subtitleBgOpacity = Math.Clamp(settings.BgOpacity, 0d, 100d);
        // A missing saved cover intensity counts as 90, and values are clamped to 20 to 100.
        _subtitleCoverIntensity = Math.Clamp(settings.CoverIntensity ?? 90d, 20d, 100d);
        var isCoverMode = _controls.OverlayDisplayModeCombo?.SelectedIndex == 1;
        // Recorded so the next ApplyHistorySettings compares against the loaded mode and does not
        // treat it as a switch.
        _displayModeIndex = Math.Max(0, _controls.OverlayDisplayModeCombo?.SelectedIndex ?? 0);
        if (_controls.OverlaySettingsSlider != null)
        {
            _controls.OverlaySettingsSlider.Minimum = isCoverMode ? 20 : 0;
            // The shared slider gets the value of the loaded display mode, with its minimum raised
            // to 20 in cover mode.
            _controls.OverlaySettingsSlider.Value = isCoverMode ? _subtitleCoverIntensity : _subtitleBgOpacity;
        }

        if (_controls.SpeakerLayoutCombo != null && settings.SpeakerLayout >= 0 && settings.SpeakerLayout < _controls.SpeakerLayoutCombo.Items.Count)
        {
            _controls.SpeakerLayoutCombo.SelectedIndex = settings.SpeakerLayout;
        }

        if (_controls.SpeakerColorCombo != null && settings.SpeakerColorIndex >= 0 && settings.SpeakerColorIndex < _controls.SpeakerColorCombo.Items.Count)
        {
            _controls.SpeakerColorCombo.SelectedIndex = settings.SpeakerColorIndex;
        }

        if (_controls.SubtitleScrollModeCombo != null && settings.SubtitleScrollMode >= 0 && settings.SubtitleScrollMode < _controls.SubtitleScrollModeCombo.Items.Count)
        {
            _controls.SubtitleScrollModeCombo.SelectedIndex = settings.SubtitleScrollMode;
        }

        if (_controls.HistoryScaleStepSlider != null)
        {
            _controls.HistoryScaleStepSlider.Value = SubtitleScaling.ClampFontStepPercent(settings.HistoryScaleStepPercent);
        }

        if (_controls.HistoryFadeStepSlider != null)
        {
            _controls.HistoryFadeStepSlider.Value = SubtitleScaling.ClampLineStepPercent(settings.HistoryFadeStepPercent);
        }

        if (_controls.OverlayFontSizeSlider != null)
        {
            // Font size is clamped to 16 to 48, while the width and history sliders use the shared
            // helpers.
            _controls.OverlayFontSizeSlider.Value = Math.Clamp(settings.FontSize, 16d, 48d);
        }

        if (_controls.OverlayMaxWidthSlider != null)
        {
            _controls.OverlayMaxWidthSlider.Value = SubtitleLayout.ClampFontSize(settings.OverlayMaxWidthPercent);
        }

        if (_controls.ShowEnglishCheck != null)
        {
            _controls.ShowEnglishCheck.IsChecked = settings.ShowEnglish;
        }

        if (_controls.RollingSubCheck != null)
        {
            _controls.RollingSubCheck.IsChecked = settings.RollingSub;
        }

        // Anchors are clamped to 0.05 to 0.95 horizontally and 0.04 to 0.985 vertically.
        _anchorXNorm = Math.Clamp(settings.AnchorX, 0.05, 0.95);
        _anchorYNorm = Math.Clamp(settings.AnchorY, 0.04, 0.985);
        _overlayAutoAlignBottomV2 = settings.OverlayAutoAlignBottomV2;
        _overlayBottomMarginPx = Math.Clamp(settings.OverlayBottomMarginPx, 0, 500);
        // The saved region replaces the current one only if both sides exceed 0.02 of the screen.
        // Smaller or zero sizes keep the previous region.
        if (settings.RoiW > 0.02 && settings.RoiH > 0.02)
        {
            _subtitleRoi = new NormalizedRect(settings.RoiX, settings.RoiY, settings.RoiW, settings.RoiH);
        }

        // Sizes below 200 by 120, including the zeros that BuildPersistedSettings writes when no
        // region exists, load as null.
        _captureDisplayBounds = settings.CaptureDisplayW < 200 || settings.CaptureDisplayH < 120
            ? null
            : new PixelRect(settings.CaptureDisplayX, settings.CaptureDisplayY, settings.CaptureDisplayW, settings.CaptureDisplayH);

        // A NaN volume becomes 1, then the value is clamped to 0 to 1.
        _ps5PlayerVolume = Math.Clamp(double.IsNaN(settings.Ps5PlayerVolume) ? 1d : settings.Ps5PlayerVolume, 0d, 1d);
        _ps5PlayerMuted = settings.Ps5PlayerMuted;
        // The saved IDR flag is honoured only together with the migration marker. Without the
        // marker it is treated as false.
        var enableIdrOnFecFailure = settings.Ps5StreamFecIdrMigratedV2 && settings.Ps5StreamFecIdr;
        _streamProfile = new BitrateMapper(
            settings.Ps5StreamHeight,
            settings.Ps5StreamFps,
            settings.Ps5StreamBitrateKbps,
            settings.Ps5StreamCodec,
            settings.Ps5AudioBufferMs,
            settings.Ps5StreamAutoDowngrade,
            enableIdrOnFecFailure,
            settings.Ps5StreamSharpness);
        // Subscribers and an open player window are updated immediately, so they show the loaded
        // profile.
        _streamProfileChanged?.Invoke(_streamProfile);
        _getGamePlayerWindow?.Invoke()?.SyncStreamSettingsControls(_streamProfile);
        _getGamePlayerWindow?.Invoke()?.SyncAudioControls(_ps5PlayerVolume, _ps5PlayerMuted);

        _captureCardProfile = new QualityProfile(
            settings.CaptureCardHeight,
            settings.CaptureCardFps,
            settings.CaptureCardFormatMode,
            settings.CaptureCardSharpness,
            settings.CaptureCardAudioDeviceId,
            settings.CaptureCardAudioBufferMs);
        _captureCardProfileChanged?.Invoke(_captureCardProfile);
        _getGamePlayerWindow?.Invoke()?.SyncCaptureCardSettingsControls(_captureCardProfile);

        // The rest of the settings are applied by ApplyRemainingSettings, still under the loading
        // flag set by ApplySettings.
        ApplyRemainingSettings(settings, onRestoreExtras);
    }

    private void RefreshAllLabels()
    {
        // One looked-up suffix is shared by all percentage labels in this method.
        var percentSuffix = EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763);
        if (_controls.OverlayFontSizeValueText != null && _controls.OverlayFontSizeSlider != null)
        {
            _controls.OverlayFontSizeValueText.Text = $"{(int)_controls.OverlayFontSizeSlider.Value}{EmbeddedResourceStore.Lookup(1685, 46907, 3, -589180171)}";
        }

        if (_controls.OverlaySettingsValueText != null && _controls.OverlaySettingsSlider != null)
        {
            _controls.OverlaySettingsValueText.Text = $"{(int)_controls.OverlaySettingsSlider.Value}{percentSuffix}";
        }

        if (_controls.OverlayMaxWidthValueText != null && _controls.OverlayMaxWidthSlider != null)
        {
            _controls.OverlayMaxWidthValueText.Text = $"{(int)Math.Round(_controls.OverlayMaxWidthSlider.Value)}{percentSuffix}";
        }

        if (_controls.HistoryScaleStepValueText != null && _controls.HistoryScaleStepSlider != null)
        {
            _controls.HistoryScaleStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.HistoryScaleStepSlider.Value));
        }

        if (_controls.HistoryFadeStepValueText != null && _controls.HistoryFadeStepSlider != null)
        {
            _controls.HistoryFadeStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.HistoryFadeStepSlider.Value));
        }

        if (_controls.TtsSpeechRateValueText != null && _controls.TtsSpeechRateSlider != null)
        {
            // Speech rate uses its own looked-up number format and suffix, not the percent suffix.
            _controls.TtsSpeechRateValueText.Text = _controls.TtsSpeechRateSlider.Value.ToString(EmbeddedResourceStore.Lookup(1677, 46761, 2, -101924071))
                                              + EmbeddedResourceStore.Lookup(789, 25148, 1, -1833897085);
        }

        if (_controls.TtsVolumeValueText != null && _controls.TtsVolumeSlider != null)
        {
            _controls.TtsVolumeValueText.Text = $"{(int)_controls.TtsVolumeSlider.Value}{percentSuffix}";
        }

        if (_controls.TtsQueueCatchUpValueText != null && _controls.TtsQueueCatchUpSlider != null)
        {
            _controls.TtsQueueCatchUpValueText.Text = $"{EmbeddedResourceStore.Lookup(926, 29016, 1, -912324511)}{(int)_controls.TtsQueueCatchUpSlider.Value}{percentSuffix}";
        }

        if (_controls.OcrMinContrastValueText != null && _controls.OcrMinContrastSlider != null)
        {
            _controls.OcrMinContrastValueText.Text = ((int)_controls.OcrMinContrastSlider.Value).ToString();
        }

        if (_controls.OcrDedupValueText != null && _controls.OcrDedupSlider != null)
        {
            _controls.OcrDedupValueText.Text = $"{(int)_controls.OcrDedupSlider.Value}{percentSuffix}";
        }

        if (_controls.TvBgOpacityValueText != null && _controls.TvBgOpacitySlider != null)
        {
            _controls.TvBgOpacityValueText.Text = $"{(int)_controls.TvBgOpacitySlider.Value}{percentSuffix}";
        }

        if (_controls.TvHistoryScaleStepValueText != null && _controls.TvHistoryScaleStepSlider != null)
        {
            _controls.TvHistoryScaleStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.TvHistoryScaleStepSlider.Value));
        }

        if (_controls.TvHistoryFadeStepValueText != null && _controls.TvHistoryFadeStepSlider != null)
        {
            _controls.TvHistoryFadeStepValueText.Text = SubtitleHelpers.FormatCountSuffix((int)Math.Round(_controls.TvHistoryFadeStepSlider.Value));
        }

        if (_controls.TvVoiceVolumeValueText != null && _controls.TvVoiceVolumeSlider != null)
        {
            _controls.TvVoiceVolumeValueText.Text = $"{(int)_controls.TvVoiceVolumeSlider.Value}{percentSuffix}";
        }

        if (_controls.OverlayBottomMarginBox != null)
        {
            _controls.OverlayBottomMarginBox.Text = _overlayBottomMarginPx.ToString();
        }

        // After the labels, the icons and texts are refreshed, and the host is told to store TTS
        // options, apply key toggles, sync the source and update visibility.
        UpdateIcons();
        UpdateTextLabels();
        _host.SaveTtsOptions();
        _host.ApplyApiKeyToggleSettings();
        _onSettingChangedSyncSource?.Invoke();
        _host.UpdateContextualVisibility();
    }

    public PersistedUiSettings BuildPersistedSettings()
    {
        // The port box must hold a number from 1 to 65535. Anything else saves
        // SeedBundleBuilder.DefaultPort.
        var lanPort = int.TryParse(_controls.LanPortBox?.Text, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535
            ? parsedPort
            : SeedBundleBuilder.DefaultPort;
        var (lanServerEnabled, lastTvIp, reinstallNoticeAckVersion, perGameTvLayouts) = _host.LoadLanSettings();
        // Missing callbacks save false flags and empty hotkey strings.
        var (completedOnboardingSetup, completedAppTour, hideStartupFaqPopup) = _getOnboardingFlags?.Invoke() ?? (false, false, false);
        var (hotkeySelectRoi, hotkeyMenuTranslate, hotkeyQuickTranslate) = _getHotkeySpecs?.Invoke() ?? ("", "", "");
        var (psnPresenceAutoSwitch, psnPresencePromptDismissedForever) = _host.GetPsnPreferences();
        var captureTarget = _host.GameIdentifierProvider();

        return new PersistedUiSettings
        {
            SourceMode = Math.Max(0, _controls.PlayModeCombo?.SelectedIndex ?? 0),
            AutoBorderless = _controls.AutoBorderlessCheck?.IsChecked == true,
            VisualStyle = Math.Max(0, _controls.OverlayVisualStyleCombo?.SelectedIndex ?? 0),
            DisplayMode = Math.Max(0, _controls.OverlayDisplayModeCombo?.SelectedIndex ?? 0),
            CoverStyle = Math.Max(0, _controls.SourceCoverStyleCombo?.SelectedIndex ?? 0),
            CoverIntensity = _subtitleCoverIntensity,
            SpeakerLayout = Math.Max(0, _controls.SpeakerLayoutCombo?.SelectedIndex ?? 0),
            SpeakerColorIndex = Math.Clamp(_controls.SpeakerColorCombo?.SelectedIndex ?? 1, 0, 2),
            SubtitleScrollMode = Math.Clamp(_controls.SubtitleScrollModeCombo?.SelectedIndex ?? 1, 0, 2),
            HistoryScaleStepPercent = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.HistoryScaleStepSlider?.Value ?? 10d)),
            HistoryFadeStepPercent = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.HistoryFadeStepSlider?.Value ?? 20d)),
            FontSize = _controls.OverlayFontSizeSlider?.Value ?? 26d,
            OverlayMaxWidthPercent = SubtitleLayout.ClampFontSize((int)Math.Round(_controls.OverlayMaxWidthSlider?.Value ?? 60d)),
            BgOpacity = _subtitleBgOpacity,
            ShowEnglish = _controls.ShowEnglishCheck?.IsChecked == true,
            RollingSub = _controls.RollingSubCheck?.IsChecked == true,
            AnchorX = _anchorXNorm,
            AnchorY = _anchorYNorm,
            OverlayAutoAlignBottomV2 = _overlayAutoAlignBottomV2,
            OverlayBottomMarginPx = _overlayBottomMarginPx,
            RoiX = _subtitleRoi.X,
            RoiY = _subtitleRoi.Y,
            RoiW = _subtitleRoi.Width,
            RoiH = _subtitleRoi.Height,
            CaptureDisplayX = _captureDisplayBounds?.X ?? 0,
            CaptureDisplayY = _captureDisplayBounds?.Y ?? 0,
            CaptureDisplayW = _captureDisplayBounds?.Width ?? 0,
            CaptureDisplayH = _captureDisplayBounds?.Height ?? 0,
            TtsEnabled = _controls.TtsEnabledCheck?.IsChecked == true,
            VoiceOnlyHideSubtitles = _controls.VoiceOnlyHideSubtitlesCheck?.IsChecked == true,
            LiveAudioSpeak = _controls.LiveAudioSpeakCheck?.IsChecked != false,
            TtsEngine = _host.GetSelectedEngineIndex(),
            VieNeuQualityTier = _host.GetVieNeuQualityTier(),
            TtsGeminiVoiceIndex = Math.Max(0, _controls.TtsVoiceCombo?.SelectedIndex ?? 0),
            TtsSpeechRate = _controls.TtsSpeechRateSlider?.Value ?? 1.2,
            TtsVolume = _controls.TtsVolumeSlider?.Value ?? 110d,
            TtsSpeakSpeaker = _controls.TtsSpeakSpeakerCheck?.IsChecked == true,
            TtsInterruptOnNewLine = (_controls.TtsOverlapModeCombo?.SelectedIndex ?? 0) == 2,
            TtsOverlapMode = Math.Clamp(_controls.TtsOverlapModeCombo?.SelectedIndex ?? 0, 0, 2),
            TtsQueueCatchUpPercent = (int)(_controls.TtsQueueCatchUpSlider?.Value ?? 10d),
            TtsAutoSpeedLongLines = _controls.TtsAutoSpeedLongLinesCheck?.IsChecked != false,
            TtsAudioOutputMode = _host.GetAudioOutputMode(),
            TtsRouteAudioToTv = _host.GetRouteAudioToTv(),
            TtsMultiVoice = _controls.TtsMultiVoiceCheck?.IsChecked != false,
            DisabledTtsVoiceIds = _host.GetDisabledVoiceIds(),
            PronounEnabled = _controls.PronounCheck?.IsChecked != false,
            PronounRewriteEnabled = _controls.PronounRewriteCheck?.IsChecked == true,
            ProfanitySoftenEnabled = _controls.ProfanitySoftenCheck?.IsChecked == true,
            PronounAiLearnEnabled = _controls.PronounAiLearnCheck?.IsChecked == true,
            PronounSidecarProvider = _host.GetSidecarProvider(),
            SelectedDictionaryPath = _getSelectedDictionaryPath?.Invoke(),
            ManualGameSlug = captureTarget?.ManualSlug,
            ManualGameTitle = captureTarget?.ManualTitle,
            RecentGameSlugs = captureTarget != null ? captureTarget.RecentConfirmedSlugs.ToList() : new System.Collections.Generic.List<string>(),
            AutoSelectStylePresetByGame = _controls.AutoSelectStylePresetByGameCheck?.IsChecked == true,
            PsnPresenceAutoSwitch = psnPresenceAutoSwitch,
            PsnPresencePromptDismissedForever = psnPresencePromptDismissedForever,
            ShareCommunitySourceLines = _controls.ShareCommunitySourceLinesCheck?.IsChecked != false,
            LanServerEnabled = lanServerEnabled,
            LanPort = lanPort,
            LanPin = _controls.LanPinBox?.Text?.Trim() ?? string.Empty,
            HideDesktopOverlay = _controls.HideDesktopOverlayCheck?.IsChecked == false,
            OcrLayoutMode = Math.Clamp(_controls.OcrLayoutModeCombo?.SelectedIndex ?? 0, 0, 3),
            OcrBruteForce = _controls.OcrBruteForceCheck?.IsChecked == true,
            OcrBruteForceSteps = _getSelectedTvSubModeIndex?.Invoke() ?? 1,
            OcrMinContrast = (int)(_controls.OcrMinContrastSlider?.Value ?? 45d),
            OcrDedupPercent = (int)(_controls.OcrDedupSlider?.Value ?? 80d),
            OcrSmartCooldown = _controls.OcrSmartCooldownCheck?.IsChecked != false,
            OcrIgnoreSfx = _controls.OcrIgnoreSfxCheck?.IsChecked != false,
            OcrSkipTrivial = false,
            OcrIgnoreOutliers = _controls.OcrIgnoreOutliersCheck?.IsChecked != false,
            OcrIgnoreSkew = _controls.OcrIgnoreSkewCheck?.IsChecked != false,
            OcrIgnoreMenu = _controls.OcrIgnoreMenuCheck?.IsChecked != false,
            TvSubModeIndex = Math.Max(0, _controls.TvSubModeCombo?.SelectedIndex ?? 0),
            TvSubBgIndex = (_controls.TvVisualStyleCombo?.SelectedIndex ?? 0) switch
            {
                5 => 1,
                0 or 1 or 4 => 2,
                _ => 0
            },
            TvVisualStyleIndex = Math.Clamp(_controls.TvVisualStyleCombo?.SelectedIndex ?? 0, 0, 5),
            TvBgOpacity = _controls.TvBgOpacitySlider?.Value ?? 65d,
            TvSpeakerLayoutIndex = Math.Clamp(_controls.TvSpeakerLayoutCombo?.SelectedIndex ?? 1, 0, 1),
            TvSubWidthIndex = Math.Max(0, _controls.TvSubWidthCombo?.SelectedIndex ?? 0),
            TvShowPrev = (_controls.TvScrollModeCombo?.SelectedIndex ?? 1) >= 1,
            TvScrollModeIndex = Math.Clamp(_controls.TvScrollModeCombo?.SelectedIndex ?? 1, 0, 2),
            TvHistoryScaleStepPercent = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.TvHistoryScaleStepSlider?.Value ?? 10d)),
            TvHistoryFadeStepPercent = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.TvHistoryFadeStepSlider?.Value ?? 20d)),
            TvHoldPrev = true,
            TvShowSource = _controls.TvShowSourceCheck?.IsChecked == true,
            TvSpeakerColorIndex = Math.Max(0, _controls.TvSpeakerColorCombo?.SelectedIndex ?? 1),
            TvKeepLastIndex = Math.Max(0, _controls.TvKeepLastCombo?.SelectedIndex ?? 1),
            TvVoiceVolume = (int)(_controls.TvVoiceVolumeSlider?.Value ?? 100d),
            LastTvIp = lastTvIp,
            TvReinstallNoticeAckVersion = reinstallNoticeAckVersion,
            PerGameTvLayouts = perGameTvLayouts,
            AutoCheckUpdates = _controls.AutoCheckUpdatesCheck?.IsChecked != false,
            LastNotifiedAppVersion = _host.GetLastNotifiedVersion(),
            IsLightTheme = ThemeManager.CurrentTheme == AppThemeMode.Dark,
            VisualTheme = ThemeManager.CurrentVisualThemeId,
            HasCompletedOnboardingSetup = completedOnboardingSetup,
            HasCompletedAppTour = completedAppTour,
            HideStartupFaqPopup = hideStartupFaqPopup,
            DismissedShowcaseCampaignIds = _host.GetDismissedShowcaseIds(),
            HotkeySelectRoi = hotkeySelectRoi,
            HotkeyMenuTranslate = hotkeyMenuTranslate,
            HotkeyQuickTranslate = hotkeyQuickTranslate,
            Ps5PlayerVolume = _ps5PlayerVolume,
            Ps5PlayerMuted = _ps5PlayerMuted,
            Ps5StreamHeight = _streamProfile.Height,
            Ps5StreamFps = _streamProfile.MaxFps,
            Ps5StreamBitrateKbps = _streamProfile.BitrateKbps,
            Ps5StreamCodec = _streamProfile.CodecCode,
            Ps5AudioBufferMs = _streamProfile.AudioBufferMs,
            Ps5StreamAutoDowngrade = _streamProfile.AutoDowngrade,
            Ps5StreamFecIdr = _streamProfile.EnableIdrOnFecFailure,
            Ps5StreamFecIdrMigratedV2 = true,
            Ps5StreamSharpness = _streamProfile.SharpnessLevel,
            CaptureCardHeight = _captureCardProfile.PreferredHeight,
            CaptureCardFps = _captureCardProfile.MaxFps,
            CaptureCardFormatMode = _captureCardProfile.PixelFormatMode,
            CaptureCardSharpness = _captureCardProfile.SharpnessLevel,
            CaptureCardAudioDeviceId = _captureCardProfile.AudioDeviceId,
            CaptureCardAudioBufferMs = _captureCardProfile.AudioBufferMs
        };
    }

    public double Ps5PlayerVolume => _ps5PlayerVolume;

    public bool Ps5PlayerMuted => _ps5PlayerMuted;

    public BitrateMapper Ps5StreamProfile => _streamProfile;

    public QualityProfile CaptureCardProfile => _captureCardProfile;

    /// <summary>
    /// The new subscriber is invoked at once with the current profile, so it starts in sync without
    /// waiting for the next change.
    /// </summary>
    public void SetStreamProfileChangedCallback(Action<BitrateMapper>? callback)
    {
        _streamProfileChanged = callback;
        callback?.Invoke(_streamProfile);
    }

    public void SetCaptureCardProfileChangedCallback(Action<QualityProfile>? callback)
    {
        _captureCardProfileChanged = callback;
        callback?.Invoke(_captureCardProfile);
    }

    public void SetStreamProfile(BitrateMapper profile, bool save)
    {
        // A null profile throws ArgumentNullException before any state changes. The parameter name
        // comes from a looked-up string.
        ArgumentNullException.ThrowIfNull(profile, EmbeddedResourceStore.Lookup(2120, 60482, 7, -101157153));
        _streamProfile = profile;
        // The subscriber is told before the player window controls are synced.
        // SetCaptureCardProfile does the same two steps in the reverse order.
        _streamProfileChanged?.Invoke(profile);
        _getGamePlayerWindow?.Invoke()?.SyncStreamSettingsControls(profile);
        // A save is only scheduled through the debounce timer, and only when the caller asks for
        // it.
        if (save)
        {
            StartRefreshTimer();
        }
    }

    public void SetCaptureCardProfile(QualityProfile profile, bool save)
    {
        ArgumentNullException.ThrowIfNull(profile, EmbeddedResourceStore.Lookup(2120, 60482, 7, -101157153));
        _captureCardProfile = profile;
        _getGamePlayerWindow?.Invoke()?.SyncCaptureCardSettingsControls(profile);
        _captureCardProfileChanged?.Invoke(profile);
        if (save)
        {
            StartRefreshTimer();
        }
    }

    public void SetPs5Audio(double volume, bool muted, bool save)
    {
        // A NaN volume becomes 1, then it is clamped to 0 to 1, the same rule as
        // ApplySettingsCore.
        _ps5PlayerVolume = Math.Clamp(double.IsNaN(volume) ? 1d : volume, 0d, 1d);
        _ps5PlayerMuted = muted;
        if (save)
        {
            StartRefreshTimer();
        }
    }

    public void StartRefreshTimer()
    {
        // Changes made while loading or before the window has loaded never schedule a save.
        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;

        // Created lazily with a 220 ms interval, and its Tick handler is attached only once.
        if (_uiSettingsSaveTimer == null)
        {
            _uiSettingsSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            _uiSettingsSaveTimer.Tick += OnSaveTimerTick;
        }

        // Stop followed by Start restarts the interval. For example, changes at 0, 100 and 200 ms
        // lead to a single save at 420 ms.
        _uiSettingsSaveTimer.Stop();
        _uiSettingsSaveTimer.Start();
    }

    public void SaveSettings()
    {
        // A pending debounced save is cancelled first, because this save already covers it.
        _uiSettingsSaveTimer?.Stop();
        if (_isLoadingUiSettings || !_host.IsWindowLoaded()) return;

        // Any exception from building or writing the settings is swallowed, so a failed save
        // leaves the UI running and the file unchanged.
        try
        {
            var settings = BuildPersistedSettings();
            StorageHelpers.WriteFileAtomically(_host.UiSettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch
        {
        }
    }

    private void OnOverlayAnchorMoved(double anchorX, double anchorY)
    {
        // The event may arrive off the UI thread, so the update is queued on the UI dispatcher. A
        // drag always switches placement back to anchor mode.
        _host.UiDispatcher.BeginInvoke(new Action(() =>
        {
            _overlayAutoAlignBottomV2 = false;
            _anchorXNorm = anchorX;
            _anchorYNorm = anchorY;
            UpdateIcons();
            UpdateTextLabels();
            _host.RefreshTvOverlay();
            // Saved at once on every anchor move, not debounced.
            SaveSettings();
        }));
    }

    private void OnDragModeExitRequested()
    {
        // Queued onto the UI dispatcher, so the drag exit runs on the UI thread after the event
        // returns.
        _host.UiDispatcher.BeginInvoke(new Action(HandleDragModeExit));
    }

    private void HandleDragModeExit()
    {
        var overlay = _activeSubtitleOverlay;
        // Checked again when the queued call runs, because drag mode may already have ended in
        // between.
        if (overlay == null || !overlay.IsDragMode) return;

        ExitDragMode();
        _setLiveSessionStatus(FormatAnchorStatus(), LiveSessionStatusTone.Success);
    }

    private void OnSaveTimerTick(object? sender, EventArgs e)
    {
        // A DispatcherTimer keeps ticking until stopped, so it is stopped first to save once per
        // burst of changes.
        _uiSettingsSaveTimer?.Stop();
        SaveSettings();
    }
}
