/*
 * Runs the live-session side of the main view: it keeps the subtitle pipeline, the live audio
 * client and the capture sources, and drives the status line, the rotating sidebar hint and the
 * capture-window picker. A 3-second poll timer and a 30-second rotation timer feed back into these
 * controls on the UI dispatcher. The window picker goes through RefreshWindowList, which builds
 * choices, may move the selection to a game window, and then applies the capture target. The
 * isRefreshingWindows flag stops OnWindowSelectionChanged from acting on selections made in code.
 * The isRestarting flag blocks automatic moves to a game window after the user picks a zero-handle
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using Messaging;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Modules.LiveSession;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
    private readonly EventBus bus;
    private readonly MainViewContext services;
    private readonly OverlayControls controls;
    private readonly SubtitleOverlayController desktopOverlay;
    /// <summary>
    /// Receives the menu frame each time frame settings are applied.
    /// </summary>
    private readonly LiveSessionController2 roiAndMenu;
    private readonly RollingFileLogger sessionLog;
    private readonly DisplayAwakeKeeper awakeKeeper;
    private readonly DisplayAwakeController awakeLevelSink;

    /// <summary>
    /// The pipeline and liveAudio are both nullable; IsAnyLiveStreamRunning reports true if either
    /// one is running.
    /// </summary>
    private SubtitlePipeline? pipeline;
    private GeminiLiveClient? liveAudio;
    private IAudioSource? activeCapture;
    private GameAudioPlayer? audioPlayer;
    private IFrameSource? activeFrameSource;

    private DispatcherTimer? windowPollTimer;
    private DispatcherTimer? rotationTimer;
    private int rotationIndex;
    private bool autoSwitchEnabled;
    private string? dictionaryPath;
    private bool isStarting;
    private bool isRefreshingWindows;
    private bool isRestarting;
    private bool isStopping;
    private bool isApplyingFilters;
    private int pendingCount;
    private int logCount;

    private readonly ObservableCollection<LiveLogItemVm> liveLogItems = new();
    private readonly List<DictionaryCatalogEntry> catalogEntries = new();
    /// <summary>
    /// Starts with one free slot, so only one caller can hold it at a time.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    private int keepAwakeSetting = -1;
    private string captureProcessName = string.Empty;
    private string defaultStatus = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);

    public LiveSessionController(
        EventBus bus,
        MainViewContext services,
        OverlayControls controls,
        SubtitleOverlayController desktopOverlay,
        LiveSessionController2 roiAndMenu)
    {
        this.bus = bus;
        this.services = services;
        this.controls = controls;
        this.desktopOverlay = desktopOverlay;
        this.roiAndMenu = roiAndMenu;

        // Writes the session log to the path supplied by the view context.
        sessionLog = new RollingFileLogger(services.SessionLogPath, 2097152L, 20000, 16384);
        awakeKeeper = new DisplayAwakeKeeper(services.UiDispatcher);
        // Level changes go through awakeKeeper.Apply, and StopAll resets the level when the timers
        // stop.
        awakeLevelSink = new DisplayAwakeController(awakeKeeper.Apply);
        if (controls.HistoryList is not null)
        {
            // The history list binds to the live collection itself, so items added to liveLogItems
            // later show up without the ItemsSource being set again.
            controls.HistoryList.ItemsSource = liveLogItems;
        }

        // Passes OnSessionEnded to the bus together with the FatalDisconnectMessage type.
        bus.Publish<FatalDisconnectMessage>(OnSessionEnded);
        StartBackgroundTask();
    }

    private static void StartBackgroundTask()
    {
        // The task is not awaited, so the constructor returns while temp files are still being
        // cleared.
        Task.Run(PredicateCache.Instance.ClearTempFilesAsync);
    }

    public SubtitlePipeline? ActivePipeline => pipeline;
    public GeminiLiveClient? ActiveLiveAudio => liveAudio;
    public IFrameSource? ActiveFrameSource => activeFrameSource;
    public List<DictionaryCatalogEntry> DictionaryCatalog => catalogEntries;
    public string? SelectedDictionaryPath => dictionaryPath;
    public void SetDictionaryPath(string path) => dictionaryPath = path;

    public bool IsAnyLiveStreamRunning
    {
        get
        {
            var genericActive = pipeline?.IsRunning == true;
            var liveActive = liveAudio?.IsRunning == true;
            return genericActive || liveActive;
        }
    }

    /// <summary>
    /// Stops only the current session. The pipeline object is kept, so later settings still reach
    /// it.
    /// </summary>
    public void RefreshPipeline() => pipeline?.StopSession();
    public void SetPipelineEnabled(bool enabled) => pipeline?.SetEnabled(enabled);

    /// <summary>
    /// Stopping the session after the ROI changes makes the new region take effect. A null pipeline
    /// ignores the call.
    /// </summary>
    public void SetSubtitleRoi(NormalizedRect rect)
    {
        if (pipeline is null)
        {
            return;
        }

        pipeline.Options.SubtitleRoi = rect;
        pipeline.StopSession();
    }

    /// <summary>
    /// Unlike SetSubtitleRoi, this sets the ROI only in the wide target mode and does not stop the
    /// session. With no play-mode combo, index 0 is tested.
    /// </summary>
    public void SetSubtitleRoiIfSelected(NormalizedRect rect)
    {
        if (pipeline is not null)
        {
            if (SubtitleHelpers.IsTargetModeWide(controls.PlayModeCombo?.SelectedIndex ?? 0))
            {
                pipeline.Options.SubtitleRoi = rect;
            }
        }
    }

    public void ApplyFrameSettings(ClientHub settings)
    {
        pipeline?.SetSubtitleBroadcaster(settings);
        liveAudio?.SetSubtitleBroadcaster(settings);
        roiAndMenu.PushMenuFrame(settings);
    }

    /// <summary>
    /// Only the timers and the awake level are reset here; the pipeline and the audio client keep
    /// running.
    /// </summary>
    public void StopAll()
    {
        rotationTimer?.Stop();
        windowPollTimer?.Stop();
        awakeLevelSink.ResetLevel();
    }

    public void StartWindowPollTimer()
    {
        // The old timer is stopped before it is replaced, so only the new one keeps ticking.
        windowPollTimer?.Stop();
        windowPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        windowPollTimer.Tick += OnWindowPollTick;
        windowPollTimer.Start();
    }

    public void SetStatus(string text, LiveSessionStatusTone tone = LiveSessionStatusTone.Neutral)
    {
        // Both the hint label and the dot must exist, or the status is dropped.
        if (controls.ModeHintLabel is null || controls.ModeDot is null)
        {
            return;
        }

        var msg = SubtitleHelpers.NormalizeSubtitleText(text);
        // A neutral tone is refined by the prefix of the normalized text, compared without case.
        // Two prefixes give Error and one gives Success; an explicit tone is never overridden.
        if (tone == LiveSessionStatusTone.Neutral)
        {
            if (msg.StartsWith(EmbeddedResourceStore.Lookup(2242, 66327, 12, -414614655), StringComparison.OrdinalIgnoreCase)
                || msg.StartsWith(EmbeddedResourceStore.Lookup(2244, 66344, 5, -1289277335), StringComparison.OrdinalIgnoreCase))
            {
                tone = LiveSessionStatusTone.Error;
            }
            else if (msg.StartsWith(EmbeddedResourceStore.Lookup(2173, 62898, 5, -1796634595), StringComparison.OrdinalIgnoreCase))
            {
                tone = LiveSessionStatusTone.Success;
            }
        }

        controls.ModeHintLabel.Text = msg;
        if (controls.ModeLabel is not null)
        {
            // The mode label shows the time the status was set.
            controls.ModeLabel.Text = DateTime.Now.ToString(EmbeddedResourceStore.Lookup(2243, 66339, 5, -1685325605));
        }

        var brushKey = tone switch
        {
            LiveSessionStatusTone.Success => EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291),
            LiveSessionStatusTone.Warning => EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057),
            LiveSessionStatusTone.Error => EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303),
            LiveSessionStatusTone.Info => EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729),
            _ => EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539)
        };
        // SetResourceReference looks the brush up dynamically, so the dot follows later changes to
        // that resource.
        controls.ModeDot.SetResourceReference(Shape.FillProperty, brushKey);
    }

    public void StartRotationTimer()
    {
        // The rotation index restarts at 0 and the first hint shows at once instead of after the
        // first 30-second tick.
        UpdateOverlayVisibility();
        rotationTimer?.Stop();
        rotationIndex = 0;
        UpdateRotationHint();
        rotationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        rotationTimer.Tick += CheckOverlayVisibility;
        rotationTimer.Start();
    }

    public void UpdateOverlayVisibility()
    {
        if (controls.ModeBorder is null)
        {
            return;
        }

        // The border shows only once the window is at least 780 high.
        controls.ModeBorder.Visibility = services.GetWindowHeight() >= 780d ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateRotationHint()
    {
        // Returns when the list is empty, so the modulo below never divides by zero.
        if (controls.SourceHintLabel is null || actionItems.Length == 0)
        {
            return;
        }

        // Folds any index, negative ones too, into range. For example, -1 with 5 items gives (-1 %
        // 5 + 5) % 5 = 4.
        var index = (rotationIndex % actionItems.Length + actionItems.Length) % actionItems.Length;
        rotationIndex = index;
        var item = actionItems[index];
        WriteStatusLine(controls.SourceHintLabel, item.Text, item.Tooltip);
        if (controls.SourceLabel is not null)
        {
            // Shows a one-based position and the count joined by a looked-up string, so index 2 of
            // 5 items shows 3 and 5.
            controls.SourceLabel.Text = $"{index + 1}{EmbeddedResourceStore.Lookup(899, 28189, 1, -1678402203)}{actionItems.Length}";
        }

        if (controls.SidebarTipActionButton is null || controls.SidebarTipActionLabel is null)
        {
            return;
        }

        // The button shows only when both the label and the id are non-blank. Hidden keeps its
        // layout space, so the sidebar does not shift as hints rotate.
        var hasAction = !string.IsNullOrWhiteSpace(item.ActionLabel) && !string.IsNullOrWhiteSpace(item.ActionId);
        controls.SidebarTipActionButton.Visibility = hasAction ? Visibility.Visible : Visibility.Hidden;
        if (hasAction)
        {
            controls.SidebarTipActionLabel.Text = item.ActionLabel;
        }
    }

    private static void WriteStatusLine(TextBlock target, string title, string detail)
    {
        // Clears the old runs and rebuilds two of them: a semibold title and a detail run, each
        // colored from its own resource key.
        target.Inlines.Clear();
        var titleRun = new Run(title) { FontWeight = FontWeights.SemiBold };
        titleRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
        target.Inlines.Add(titleRun);
        var detailRun = new Run(detail);
        detailRun.SetResourceReference(TextElement.ForegroundProperty, EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
        target.Inlines.Add(detailRun);
    }

    public void AdvanceRotation(int step, bool restartTimer)
    {
        // Adding the length lets a step of -1 from index 0 wrap to the last item. Larger negative
        // steps can stay negative here, and UpdateRotationHint then folds them into range.
        rotationIndex = (rotationIndex + step + actionItems.Length) % actionItems.Length;
        UpdateRotationHint();
        // Stopping and starting the timer gives the hint chosen by hand a full 30 seconds before
        // the next automatic step.
        if (restartTimer && rotationTimer is not null)
        {
            rotationTimer.Stop();
            rotationTimer.Start();
        }
    }

    public void SetAutoSwitch(bool enabled)
    {
        autoSwitchEnabled = enabled;
    }

    public void TryRefreshLiveState()
    {
        // Any exception from applying the hint's action is swallowed, so a failing action leaves
        // the controls as they were.
        try
        {
            ApplyRotationState();
        }
        catch
        {
        }
    }

    private void ApplyRotationState()
    {
        // Checks the stored index directly, so an index that has not yet been folded into range
        // does nothing.
        if (rotationIndex < 0 || rotationIndex >= actionItems.Length)
        {
            return;
        }

        var actionId = actionItems[rotationIndex].ActionId;
        // Each branch compares the current hint's ActionId with a looked-up id and checks the
        // matching controls; the last branch starts a session.
        if (actionId == EmbeddedResourceStore.Lookup(2245, 66349, 8, -38013645))
        {
            if (controls.SidebarConnectionRadio is not null)
            {
                controls.SidebarConnectionRadio.IsChecked = true;
            }
        }
        else if (actionId == EmbeddedResourceStore.Lookup(2246, 66357, 10, -1152582755))
        {
            if (controls.ModeRadioTwo is not null)
            {
                controls.ModeRadioTwo.IsChecked = true;
            }

            if (controls.SortAscRadio is not null)
            {
                controls.SortAscRadio.IsChecked = true;
            }
        }
        else if (actionId == EmbeddedResourceStore.Lookup(2247, 66367, 8, -2093721101))
        {
            // Without JumpTtsButton nothing changes, including SidebarConnectionRadio. The same
            // holds for ModeRadioFour below.
            if (controls.JumpTtsButton is null)
            {
                return;
            }

            controls.JumpTtsButton.IsChecked = true;
            if (controls.SidebarConnectionRadio is not null)
            {
                controls.SidebarConnectionRadio.IsChecked = true;
            }
        }
        else if (actionId == EmbeddedResourceStore.Lookup(2248, 66375, 9, -156284921))
        {
            if (controls.ModeRadioFour is null)
            {
                return;
            }

            controls.ModeRadioFour.IsChecked = true;
            if (controls.ModeRadioTwo is not null)
            {
                controls.ModeRadioTwo.IsChecked = true;
            }
        }
        else if (actionId == EmbeddedResourceStore.Lookup(2249, 66384, 10, -304420903))
        {
            // The manual game input box is focused only after SortAscRadio is checked.
            if (controls.SortAscRadio is null)
            {
                return;
            }

            controls.SortAscRadio.IsChecked = true;
            controls.ManualGameInputBox?.Focus();
        }
        else if (actionId == EmbeddedResourceStore.Lookup(2250, 66394, 15, -1827005751))
        {
            StartSession();
        }
    }

    public void UpdatePanelVisibility()
    {
        if (controls.PanelOneBorder is null || controls.PanelTwoBorder is null || controls.PanelThreeBorder is null)
        {
            return;
        }

        var showPanelTwo = controls.ModeRadioFive?.IsChecked == true;
        var showPanelThree = controls.ModeRadioSix?.IsChecked == true;
        // The first panel is the default when neither mode five nor mode six is checked. If both
        // are checked, panels two and three show together.
        var showPanelOne = !showPanelTwo && !showPanelThree;
        controls.PanelOneBorder.Visibility = showPanelOne ? Visibility.Visible : Visibility.Collapsed;
        controls.PanelTwoBorder.Visibility = showPanelTwo ? Visibility.Visible : Visibility.Collapsed;
        controls.PanelThreeBorder.Visibility = showPanelThree ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ResetAndRefreshWindows(bool preferGameWindow, bool announce)
    {
        // Clearing isRestarting lets BuildWindowChoices move to a game window again.
        isRestarting = false;
        RefreshWindowList(preferGameWindow, announce);
    }

    public void RefreshWindowList(bool preferGameWindow = true, bool announce = false)
    {
        if (controls.WindowListCombo is null)
        {
            return;
        }

        var current = controls.WindowListCombo.SelectedItem as CapturableWindowInfo;
        // The previous handle is kept so the capture target is reapplied only when the selection
        // really moves to another window.
        var previousHandle = current is not null ? current.Handle : IntPtr.Zero;
        var (choices, selected, switchedToGame) = BuildWindowChoices(current, preferGameWindow);

        // The flag stays set while ItemsSource and SelectedItem change, so the selection-changed
        // handler ignores these changes; finally clears it even if binding throws.
        isRefreshingWindows = true;
        try
        {
            controls.WindowListCombo.ItemsSource = choices;
            controls.WindowListCombo.SelectedItem = selected;
        }
        finally
        {
            isRefreshingWindows = false;
        }

        RefreshWindowPreview();
        // Only an automatic move to a game window applies the capture here. A kept selection is
        // not reapplied.
        if (switchedToGame && selected.Handle != previousHandle)
        {
            ApplyCaptureTarget(selected, announce);
            // The info status is set only when announcing and the active frame source is not a
            // WindowCaptureSource.
            if (announce && activeFrameSource is not WindowCaptureSource)
            {
                SetStatus(EmbeddedResourceStore.Lookup(2251, 66409, 37, -337409455) + selected.Title, LiveSessionStatusTone.Info);
            }
        }
    }

    private (List<CapturableWindowInfo> Choices, CapturableWindowInfo Selected, bool SwitchedToGame) BuildWindowChoices(CapturableWindowInfo? current, bool preferGameWindow)
    {
        // The matcher carries the current handle and monitor index. With no current item, the
        // handle is zero and the monitor index is 1.
        var matcher = new WindowMatcher
        {
            Handle = current is not null ? current.Handle : IntPtr.Zero,
            MonitorIndex = current?.MonitorIndex ?? 1
        };
        var monitors = WindowCaptureSource.ListMonitors();
        var windows = WindowCaptureSource.ListCapturableWindows();
        // Monitors come first in the list, so choices[0] is the first monitor when any exist.
        var choices = new List<CapturableWindowInfo>(monitors.Count + windows.Count);
        choices.AddRange(monitors);
        choices.AddRange(windows);

        // A nonzero handle is looked up among windows and a zero handle among monitors. With no
        // current item there is no match.
        var match = matcher.Handle != IntPtr.Zero
            ? windows.FirstOrDefault(matcher.MatchesWindowHandle)
            : current is not null ? monitors.FirstOrDefault(matcher.MatchesMonitor) : null;
        // A game window that is not minimized is preferred. The fallback may be minimized, and the
        // checks below then reject it.
        var gameWindow = windows.FirstOrDefault(PredicateCache.Instance.IsGameWindowNotMinimized)
            ?? windows.FirstOrDefault(PredicateCache.Instance.IsGameWindow);

        CapturableWindowInfo selected;
        var switchedToGame = false;
        // A live window match is kept unless a game window is preferred and not minimized, and the
        // match is minimized or has a priority of at most 100 while the game's is higher. For
        // example, a match at 50 against a game at 120 switches, but a match at 150 stays.
        if (match is not null && match.Handle != IntPtr.Zero)
        {
            if (preferGameWindow && gameWindow is not null && !gameWindow.IsMinimized
                && (match.IsMinimized || match.GamePriority <= 100 && gameWindow.GamePriority > match.GamePriority))
            {
                selected = gameWindow;
                switchedToGame = true;
            }
            else
            {
                selected = match;
            }
        }
        else if (preferGameWindow && !isRestarting && gameWindow is not null && !gameWindow.IsMinimized)
        {
            selected = gameWindow;
            switchedToGame = true;
        }
        else if (match is not null)
        {
            selected = match;
        }
        else
        {
            selected = choices[0];
        }

        return (choices, selected, switchedToGame);
    }

    private void OnWindowPollTick(object? sender, EventArgs e)
    {
        // Does nothing until the main window reports that it is loaded.
        if (!services.IsWindowLoaded())
        {
            return;
        }

        // The status probe and the update install run only while neither a pipeline nor a live
        // audio client exists.
        if (pipeline is null && liveAudio is null)
        {
            services.ProbePs5StatusAsync(false);
            services.InstallUpdate();
        }

        // Auto-switching happens only in play mode 0 and never while the drop-down is open, so a
        // list the user is browsing is not replaced.
        if (controls.PlayModeCombo?.SelectedIndex != 0
            || controls.WindowListCombo is null
            || controls.WindowListCombo.IsDropDownOpen)
        {
            return;
        }

        var current = controls.WindowListCombo.SelectedItem as CapturableWindowInfo;
        var noSelection = current is null || current.Handle == IntPtr.Zero;
        // A chosen window counts as lost if it is minimized, its bounds cannot be read, or its
        // priority is not above 100.
        var selectionLost = current is not null
            && current.Handle != IntPtr.Zero
            && (current.IsMinimized || !WindowCaptureSource.TryGetWindowBounds(current.Handle, out _) || !(current.GamePriority > 100));
        if ((noSelection && !isRestarting && pipeline is null) || selectionLost)
        {
            var gameWindow = WindowCaptureSource.ListCapturableWindows().FirstOrDefault(PredicateCache.Instance.IsVisibleGameWindow);
            // Refreshes only for a visible game window with a different handle that either fills
            // an empty selection, replaces a minimized window, or has a higher priority.
            if (gameWindow is not null
                && gameWindow.Handle != (current is not null ? current.Handle : IntPtr.Zero)
                && (noSelection || current!.IsMinimized || gameWindow.GamePriority > current.GamePriority))
            {
                RefreshWindowList(true, true);
            }
        }
    }

    public void RefreshWindowsQuietly()
    {
        RefreshWindowList(false, false);
    }

    public void OnWindowSelectionChanged()
    {
        // Skips selections made while UI settings load and the programmatic selections made in
        // RefreshWindowList.
        if (!services.IsWindowLoaded() || desktopOverlay.IsLoadingUiSettings || isRefreshingWindows)
        {
            return;
        }

        var selected = controls.WindowListCombo?.SelectedItem as CapturableWindowInfo;
        if (selected is not null)
        {
            // Picking a zero-handle entry sets isRestarting, which stops the poll tick and later
            // refreshes from moving the selection to a game window. Picking any other entry clears
            // it.
            isRestarting = selected.Handle == IntPtr.Zero;
            ApplyCaptureTarget(selected, true);
        }

        // The overlay bounds and the preview are refreshed even when no item is selected.
        desktopOverlay.ApplyOverlayBounds();
        RefreshWindowPreview();
    }
}
