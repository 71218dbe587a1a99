/*
 * Runs the player side of a live session. It opens, reuses and closes one GamePlayerWindow,
 * attaches remote-play or capture-card sources to it and keeps a matching audio player alive for
 * each. It also runs the one-shot OCR translation, the two ROI selection dialogs and the
 * full-screen menu translation with its close-detection timer. Pipeline and host actions arrive as
 * delegates through BindCallbacks and BindHotkeySpecs; until they are bound, the steps guarded by
 * them are skipped. Connect attempts share one cancellation source, audio restarts are checked
 * against generation counters, and menu sessions are tracked by busy flags plus their own
 * cancellation source. Work that can finish off the UI thread is posted back through the UI
 * dispatcher before it touches WPF objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;
using RemotePlay.Sessions;

namespace App.LiveSession;

public sealed partial class LiveSessionController2
{
    /// <summary>
    /// Shared main-view services used throughout: the UI dispatcher, OCR engine, translation
    /// service, LAN server provider, resources and gamepad info.
    /// </summary>
    private readonly MainViewContext _context;
    private readonly OverlayControls _controls;
    private readonly SubtitleOverlayController _subtitleOverlay;
    /// <summary>
    /// Receives each user-facing status line together with its tone; nearly every path that fails,
    /// finishes or is refused reports through it.
    /// </summary>
    private readonly Action<string, LiveSessionStatusTone> _statusSink;

    /// <summary>
    /// These delegates stay null until BindCallbacks runs. Each use is null-conditional or
    /// null-checked, so an unbound controller skips those steps instead of throwing.
    /// </summary>
    private Func<IFrameSource?>? _getActiveFrameSource;
    private Func<Task<IFrameSource?>>? _pipelineGetRealGameFrameOnlyAsync;
    private Action<bool>? _applyRoiSelectionWindowChromeSuppressed;
    private Action<NormalizedRect>? _onQuickRoiRowSaveAfterDialog;
    private Func<bool>? _isPipelineBusyForQuickTranslate;
    private Func<Task>? _pipelineStartAsync;

    /// <summary>Hands each new player window to the screen-text module (set by the binder).</summary>
    internal Action<GamePlayerWindow>? GamePlayerCreated { get; set; }
    /// <summary>
    /// Starts only the player preview for a source mode; RunPlayerPreviewAsync awaits it without
    /// reading the returned tuple.
    /// </summary>
    private Func<int, CancellationToken, Task<(bool Success, string ErrorMessage)>>?
        _pipelineStartPlayerPreviewOnlyAsync;
    /// <summary>
    /// Hands the running pipeline over to a source mode: ReconnectStreamAsync passes 1 (capture
    /// card) and RestartStreamAsync passes 3 (stream).
    /// </summary>
    private Func<int, CancellationToken, Task>? _pipelineHandoffAsync;
    private Func<Task>? _pipelineStopAsync;
    private Func<string>? _getQuickTranslateTargetLanguage;
    /// <summary>
    /// Called with (true, true) after a gamepad notice has been shown for 2.5 seconds.
    /// </summary>
    private Action<bool, bool>? _applyOverlayAfterPlayerMenuStateChanged;
    private Action<string>? _appendPlayerDiagLog;
    private Action<TranslationLogEntry>? _onTranslationLogEntry;
    /// <summary>
    /// Returns the translate, OCR and ROI hotkey texts shown as badges on the player window.
    /// </summary>
    private Func<(string Translate, string Ocr, string Roi)>? _getPlayerHotkeySpecs;

    /// <summary>
    /// Built lazily by EnsureMenuTranslator for continuous menu runs, then reused; TearDownPlayers
    /// closes it and clears the field.
    /// </summary>
    private MenuOverlayWindow? _menuOverlayWin;
    /// <summary>
    /// Result popup of the OCR translation, created on first use and closed and cleared by
    /// ResetOverlays or TearDownPlayers.
    /// </summary>
    private QuickRoiPopupWindow? _quickRoiPopup;
    /// <summary>
    /// The one player window. It is cleared when the window closes, whether by ClosePlayerWindow,
    /// OnGamePlayerClosed or TearDownPlayers.
    /// </summary>
    private GamePlayerWindow? _gameplayerWindow;
    /// <summary>
    /// Audio player for the remote-play stream. It is replaced only through DisposeStreamSession
    /// and StartStreamAudio, and disposal always happens off the UI thread.
    /// </summary>
    private PcmAudioPlayer? _playerStreamService;
    /// <summary>
    /// Audio capture for the capture card. It is set only when AudioInputCapture.Start succeeds, so
    /// a non-null value was started at some point.
    /// </summary>
    private AudioInputCapture? _playerCaptureCardStream;
    /// <summary>
    /// Set while combos are filled from code, so that the selection events those writes raise do
    /// not make ReadCaptureCardProfileFromUi save a half-applied profile.
    /// </summary>
    private bool _suppressSelectionChanged;
    /// <summary>
    /// Once TearDownPlayers sets this, queued audio restarts return early and closing the player no
    /// longer stops the pipeline.
    /// </summary>
    private bool _tearingDown;
    /// <summary>
    /// True only while ClosePlayerWindow closes the window, so OnGamePlayerClosed does not repeat
    /// the cleanup or stop the pipeline.
    /// </summary>
    private bool _disposingPlayerWindow;
    /// <summary>
    /// True while ReconnectStreamAsync or RestartStreamAsync awaits its handoff. It blocks a second
    /// handoff, and a window close during that time defers the pipeline stop.
    /// </summary>
    private bool _playerPreviewBootstrapActive;
    /// <summary>
    /// Set by OnGamePlayerClosed during a handoff; the handoff then stops the pipeline itself once
    /// it returns.
    /// </summary>
    private bool _stopPlayerPreviewAfterExit;
    /// <summary>
    /// True from BeginPlayerPreview until its preview task ends, unless a newer attempt has
    /// replaced the cancellation source by then.
    /// </summary>
    private volatile bool _playerStreamLoopActive;
    /// <summary>
    /// Cancellation source of the current preview or handoff. CancelConnectAttempt swaps it out
    /// atomically, so each source is cancelled and disposed once.
    /// </summary>
    private CancellationTokenSource? _playerStreamLoopCts;
    /// <summary>
    /// Generation counters for the capture-card and stream audio restarts: every increment makes
    /// any restart that was already scheduled return without starting audio.
    /// </summary>
    private int _captureCardAudioSession;
    private int _streamAudioSession;
    /// <summary>
    /// Mirrors the player's IsVisible through its IsVisibleChanged handler; volatile so it can be
    /// read off the UI thread.
    /// </summary>
    private volatile bool _playerIsVisible;
    /// <summary>
    /// Built lazily by EnsureMenuTranslator; DetachMenuTranslator drops it, and the next run builds
    /// a fresh one.
    /// </summary>
    private MenuOverlayService? _menuTranslator;
    /// <summary>
    /// Close-detection timer for a shown menu overlay, ticking every 400 ms while a continuous
    /// session has found boxes.
    /// </summary>
    private DispatcherTimer? _menuOverlayTimer;
    /// <summary>
    /// True while a RunFullScreenMenuTranslateAsync run awaits its translation; it also stops
    /// HideAllOverlays from resetting the button visuals mid-run.
    /// </summary>
    private bool _menuOverlayBusy;
    /// <summary>
    /// Guards RefreshMenuOverlayAsync against overlapping ticks when a capture takes longer than
    /// the timer interval.
    /// </summary>
    private bool _menuOverlayTranslateBusy;
    /// <summary>
    /// Non-null while a continuous menu session lives; after a successful run it is kept only while
    /// the overlay is shown.
    /// </summary>
    private CancellationTokenSource? _menuOverlayLoopCts;
    private bool _menuOverlayActive;
    /// <summary>
    /// Keeps a second OCR translation from starting while one is in its dialog or awaiting results.
    /// </summary>
    private bool _ocrTranslateBusy;
    /// <summary>
    /// When true, PollInputsAsync and ReconcileAsync return at once.
    /// </summary>
    private bool _sessionRefreshSuspended;

    /// <summary>
    /// Last list given to the audio-input combo, including its two fixed leading entries. It is
    /// empty until the first ApplyAudioInputs, and ShowGamePlayer enumerates when it finds it
    /// empty.
    /// </summary>
    private IReadOnlyList<CaptureAudioInputInfo> _captureInputs = Array.Empty<CaptureAudioInputInfo>();

    /// <summary>
    /// Only stores its collaborators; no window, session or timer exists until a feature method
    /// creates one.
    /// </summary>
    public LiveSessionController2(
        MainViewContext context,
        OverlayControls controls,
        SubtitleOverlayController subtitleOverlay,
        Action<string, LiveSessionStatusTone> statusSink)
    {
        _context = context;
        _controls = controls;
        _subtitleOverlay = subtitleOverlay;
        _statusSink = statusSink;
    }

    /// <summary>
    /// Replaces every pipeline and host delegate on each call, so calling it again rebinds all of
    /// them at once.
    /// </summary>
    internal void BindCallbacks(
        Func<IFrameSource?> getActiveFrameSource,
        Func<Task<IFrameSource?>> pipelineGetRealGameFrameOnlyAsync,
        Action<bool> applyRoiSelectionWindowChromeSuppressed,
        Action<NormalizedRect> onQuickRoiRowSaveAfterDialog,
        Func<bool> isPipelineBusyForQuickTranslate,
        Func<Task> pipelineStartAsync,
        Func<int, CancellationToken, Task<(bool Success, string ErrorMessage)>> pipelineStartPlayerPreviewOnlyAsync,
        Func<int, CancellationToken, Task> pipelineHandoffAsync,
        Func<Task> pipelineStopAsync,
        Func<string> getQuickTranslateTargetLanguage,
        Action<bool, bool> applyOverlayAfterPlayerMenuStateChanged,
        Action<string> appendPlayerDiagLog,
        Action<TranslationLogEntry> onTranslationLogEntry)
    {
        _getActiveFrameSource = getActiveFrameSource;
        _pipelineGetRealGameFrameOnlyAsync = pipelineGetRealGameFrameOnlyAsync;
        _applyRoiSelectionWindowChromeSuppressed = applyRoiSelectionWindowChromeSuppressed;
        _onQuickRoiRowSaveAfterDialog = onQuickRoiRowSaveAfterDialog;

        _isPipelineBusyForQuickTranslate = isPipelineBusyForQuickTranslate;
        _pipelineStartAsync = pipelineStartAsync;
        _pipelineStartPlayerPreviewOnlyAsync = pipelineStartPlayerPreviewOnlyAsync;
        _pipelineHandoffAsync = pipelineHandoffAsync;
        _pipelineStopAsync = pipelineStopAsync;
        _getQuickTranslateTargetLanguage = getQuickTranslateTargetLanguage;
        _applyOverlayAfterPlayerMenuStateChanged = applyOverlayAfterPlayerMenuStateChanged;
        _appendPlayerDiagLog = appendPlayerDiagLog;
        _onTranslationLogEntry = onTranslationLogEntry;
    }

    /// <summary>
    /// Bound separately from BindCallbacks; ShowGamePlayer and RefreshDeviceInfo read it at call
    /// time, so later changes are picked up on the next call.
    /// </summary>
    internal void BindHotkeySpecs(
        Func<(string Translate, string Ocr, string Roi)> getPlayerHotkeySpecs)
    {
        _getPlayerHotkeySpecs = getPlayerHotkeySpecs;
    }

    /// <summary>
    /// With no player window this does nothing; the badges are synced again the next time
    /// ShowGamePlayer runs.
    /// </summary>
    public void ApplyHotkeyBadges(
        string translate,
        string ocr,
        string roi)
    {
        _gameplayerWindow?.SyncHotkeyBadges(translate, ocr, roi);
    }

    public MenuOverlayWindow? ActiveMenuOverlay => _menuOverlayWin;

    public QuickRoiPopupWindow? ActiveQuickPopup => _quickRoiPopup;

    public GamePlayerWindow? ActiveGamePlayerWindow => _gameplayerWindow;
    public bool IsGamePlayerVisible => _playerIsVisible;
    public bool IsPlayerWindowOpen => _gameplayerWindow?.IsLoaded == true;
    /// <summary>
    /// Maps the open player's mode to a source-mode index the same way ShowGamePlayer does:
    /// Fullscreen gives 1, any other mode gives 3. It is null when no loaded window exists.
    /// </summary>
    public int? OpenPlayerSourceMode => _gameplayerWindow is { IsLoaded: true } player
        ? (player.PlayerMode == GamePlayerMode.Fullscreen ? 1 : 3)
        : null;
    /// <summary>
    /// True during a handoff, while a preview attempt is pending, or while the player shows its
    /// live video stage.
    /// </summary>
    public bool IsPlayerStreamActiveOrConnecting => _playerPreviewBootstrapActive
        || _playerStreamLoopActive
        || _gameplayerWindow?.IsLiveVideoStageVisible == true;

    public bool IsMenuAnalyzing => _menuOverlayBusy;

    public void DetachMenuTranslator()
    {
        _menuTranslator = null;
    }

    /// <summary>
    /// Does nothing when no menu translator has been built yet.
    /// </summary>
    public void PushMenuFrame(ClientHub server)
    {
        _menuTranslator?.SetLanServer(server);
    }

    /// <summary>
    /// Drops both audio players, whose disposal runs in the background, then detaches the player's
    /// session with true.
    /// </summary>
    public void ShutdownSession()
    {
        DisposeStreamSession();
        DisposeCaptureAudio();
        _gameplayerWindow?.DetachSession(true);
    }

    /// <summary>
    /// Same cleanup as ShutdownSession, but the player shows the fatal-disconnect state with the
    /// diagnostic text instead of detaching.
    /// </summary>
    public void HandleFatalDisconnect(string diagMessage)
    {
        DisposeStreamSession();
        DisposeCaptureAudio();
        _gameplayerWindow?.NotifyFatalDisconnected(diagMessage);
    }

    /// <summary>
    /// The flag is cleared before the swap. Interlocked.Exchange hands the old source to exactly
    /// one caller, and a repeated call finds null and returns. Cancel and Dispose are wrapped
    /// separately, so a throw from one still lets the other run.
    /// </summary>
    public void CancelConnectAttempt()
    {
        _playerStreamLoopActive = false;
        var oldPlayerStreamCts = Interlocked.Exchange(ref _playerStreamLoopCts, null);
        if (oldPlayerStreamCts == null)
        {
            return;
        }

        try { oldPlayerStreamCts.Cancel(); } catch { }
        try { oldPlayerStreamCts.Dispose(); } catch { }
    }

    public void ResetOverlays()
    {
        // Passing null cancels any menu run or session without posting a status line.
        CancelFullscreenTranslation(null);
        HideAllOverlays(null);
        try { _quickRoiPopup?.Close(); } catch { }
        _quickRoiPopup = null;
        _context.HandleFullscreenTransition();
    }

    /// <summary>
    /// Order matters. The connect attempt is cancelled and both audio generations are bumped first,
    /// so restarts queued on the dispatcher find a stale generation. The audio is disposed, and the
    /// window is closed under _disposingPlayerWindow so its Closed handler returns early. Unlike a
    /// user close, this path does not stop the pipeline.
    /// </summary>
    public void ClosePlayerWindow()
    {
        CancelConnectAttempt();
        Interlocked.Increment(ref _captureCardAudioSession);
        Interlocked.Increment(ref _streamAudioSession);
        DisposeStreamSession();
        DisposeCaptureAudio();

        var w = _gameplayerWindow;
        if (w is null)
        {
            return;
        }

        _disposingPlayerWindow = true;
        try
        {
            w.DetachSession(false);
            w.Close();
        }
        catch
        {
        }
        finally
        {
            _disposingPlayerWindow = false;
            _playerIsVisible = false;
            // The field is cleared only if it still points at the window just closed, so a window
            // created during Close is not lost.
            if (_gameplayerWindow == w)
            {
                _gameplayerWindow = null;
            }
        }
    }

    /// <summary>
    /// Brings PlayModeCombo in line with the open player, using ResolveOverrideValue on the current
    /// index, the open state and the player's source mode. The target must lie inside the combo's
    /// item range, and it is set inside RunSuppressed so the change does not trigger the usual
    /// selection handling.
    /// </summary>
    private void AlignModeSelectionWithPlayer()
    {
        var combo = _controls.PlayModeCombo;
        if (combo == null)
        {
            return;
        }

        var current = combo.SelectedIndex;
        var target = SubtitleHelpers.ResolveOverrideValue(current, IsPlayerWindowOpen, OpenPlayerSourceMode);
        if (target != current && target >= 0 && target < combo.Items.Count)
        {
            _subtitleOverlay.RunSuppressed(() => _controls.PlayModeCombo.SelectedIndex = target);
        }
    }

    public void ShowConnectingState2()
    {
        _gameplayerWindow?.ShowConnectingState();
    }

    /// <summary>
    /// Capture-card audio is dropped first because a stream takes over. Headless companion sessions
    /// never reach the player, and a hidden player gets no session. Stream audio is not started
    /// here, unlike ReattachSession.
    /// </summary>
    public void AttachStreamSession(RemotePlaySession source)
    {
        DisposeCaptureAudio();
        if (source.IsHeadlessTvCompanion)
        {
            return;
        }

        if (_gameplayerWindow is { IsVisible: true })
        {
            _gameplayerWindow.AttachSession(source);
        }
    }

    /// <summary>
    /// With no player window, only the stream audio is dropped.
    /// </summary>
    public void ReattachSession(RemotePlaySession source)
    {
        DisposeStreamSession();
        if (_gameplayerWindow is not { } player)
        {
            return;
        }

        player.DetachSession(true);
        DisposeCaptureAudio();
        if (source.IsHeadlessTvCompanion)
        {
            return;
        }

        // The window is re-read after the detach; the session and its audio attach only to a
        // visible player.
        if (_gameplayerWindow is { IsVisible: true })
        {
            _gameplayerWindow.AttachSession(source);
            EnsureStreamAudio(source);
        }
    }

    /// <summary>
    /// Stream audio is dropped first. Capture-card audio and the reconnect hint are set up only
    /// when the player is visible.
    /// </summary>
    public void AttachCaptureCardSession(CaptureCardSource cardSource)
    {
        DisposeStreamSession();
        if (_gameplayerWindow is { IsVisible: true })
        {
            _gameplayerWindow.AttachCaptureCardSession(cardSource);
            StartCaptureCardAudio(cardSource);
            UpdateCaptureCardReconnectHint(_subtitleOverlay.CaptureCardProfile);
        }
    }

    /// <summary>
    /// _tearingDown is set first so dispatcher-queued audio restarts return early. The window field
    /// is cleared before Close, so when the Closed handler still runs, it sees _tearingDown and
    /// does not stop the pipeline.
    /// </summary>
    public void TearDownPlayers()
    {
        _tearingDown = true;
        CancelFullscreenTranslation(null);
        var player = _gameplayerWindow;
        _gameplayerWindow = null;
        _playerIsVisible = false;
        CancelConnectAttempt();
        _menuOverlayTimer?.Stop();

        // Each step is wrapped on its own so one failure does not keep the later steps from
        // running.
        if (player is not null)
        {
            try { player.DetachSession(false); } catch { }
            try { player.Hide(); } catch { }
            try { player.Close(); } catch { }
        }

        try { _menuOverlayWin?.Hide(); _menuOverlayWin?.Close(); _menuOverlayWin = null; } catch { }

        try { _context.SubtitleSpeaker.RunPlaybackPipeline(); } catch { }

        try { _quickRoiPopup?.Hide(); _quickRoiPopup?.Close(); _quickRoiPopup = null; } catch { }

        // Both audio players are detached from their fields at once and disposed together on the
        // thread pool, so the UI thread does not wait on device shutdown.
        var streamSession = _playerStreamService;
        _playerStreamService = null;
        var captureAudio = _playerCaptureCardStream;
        _playerCaptureCardStream = null;
        if (streamSession is not null || captureAudio is not null)
        {
            Task.Run(() =>
            {
                try { streamSession?.Dispose(); } catch { }
                try { captureAudio?.Dispose(); } catch { }
            });
        }
    }

    public void RefreshDeviceInfo()
    {
        // Returns without changes unless all three main-window controls exist.
        if (_controls.ShortcutHintLabel == null || _controls.ShortcutLabel == null || _controls.ResetStyleIcon == null)
        {
            return;
        }

        // The detail lookup runs only when the gamepad reports a name.
        var primary = _context.Gamepad.GetCurrentName();
        var detail = primary != null ? _context.Gamepad.GetDetail(primary) : null;
        ApplyHotkeyBadges(primary, detail, _getPlayerHotkeySpecs?.Invoke().Roi);
    }

    /// <summary>
    /// A pending gamepad name shows a notice, which includes a 2.5 second wait, instead of the
    /// usual state refresh.
    /// </summary>
    public async Task PollInputsAsync()
    {
        if (_sessionRefreshSuspended)
        {
            return;
        }

        var pending = _context.Gamepad.GetCurrentName();
        if (pending != null)
        {
            await ShowNoticeAsync(pending, false);
        }
        else
        {
            await RefreshSessionStateAsync(false);
        }
    }

    public async Task ReconcileAsync()
    {
        if (!_sessionRefreshSuspended)
        {
            await RefreshSessionStateAsync(true);
        }
    }

    /// <summary>
    /// The repeated flag only picks which of two looked-up status texts is posted. The overlay is
    /// re-applied with (true, true) after the 2500 ms delay, not at once.
    /// </summary>
    private async Task ShowNoticeAsync(string message, bool repeated)
    {
        _appendPlayerDiagLog?.Invoke(message);
        var status = repeated
            ? EmbeddedResourceStore.Lookup(2597, 82175, 119, -2134288001)
            : EmbeddedResourceStore.Lookup(2596, 82072, 103, -1694552773);
        _statusSink(status, LiveSessionStatusTone.Success);
        await Task.Delay(2500);
        _applyOverlayAfterPlayerMenuStateChanged?.Invoke(true, true);
    }

    /// <summary>
    /// UseShellExecute lets the shell open the looked-up target with its default handler instead of
    /// starting it as an executable.
    /// </summary>
    public void OpenExternalLink()
    {
        Process.Start(new ProcessStartInfo(EmbeddedResourceStore.Lookup(2539, 79863, 54, -1406267433))
        {
            UseShellExecute = true
        });
    }

    public void ApplyBitrateInput()
    {
        // Text that is missing, empty, negative, non-numeric or larger than ulong fails TryParse
        // and gets the warning. For example, "12345" succeeds and its encoded form is written into
        // the account-id box.
        if (ulong.TryParse(_controls.PsnNumericIdTextBox?.Text.Trim() ?? string.Empty, out var accountId))
        {
            if (_controls.PsnAccountIdTextBox != null)
            {
                _controls.PsnAccountIdTextBox.Text = PsnOAuthService.EncodeAccountId(accountId);
            }

            _statusSink(EmbeddedResourceStore.Lookup(2540, 79917, 43, -413009765), LiveSessionStatusTone.Success);
            return;
        }

        _statusSink(EmbeddedResourceStore.Lookup(2541, 79960, 57, -1725852895), LiveSessionStatusTone.Warning);
    }

    /// <summary>
    /// Player target modes take the async frozen-frame path and return at once, with the task
    /// discarded. Otherwise a modal selector opens over the current capture region.
    /// </summary>
    public void SelectSubtitleRoi()
    {
        if (SubtitleHelpers.IsTargetMode(_controls.PlayModeCombo?.SelectedIndex ?? 0))
        {
            _ = ApplyRoiSelectionAsync();
            return;
        }

        var subtitleOverlayWin = _subtitleOverlay.ActiveSubtitleOverlay;
        // Records whether the overlay was in sample-preview or drag mode. Only then is the ROI
        // guide hidden here shown again and flashed after a confirmed selection.
        var overlayHidden = subtitleOverlayWin?.IsSamplePreviewActive == true ||
                            (subtitleOverlayWin?.IsDragMode ?? false);
        subtitleOverlayWin?.SetRoiGuideTemporarilyHidden(hidden: true);

        PixelRect captureReference = _subtitleOverlay.GetCaptureRegion();

        var win = new RoiSelectorWindow(
            "Khung ROI — chọn vùng cần dịch (chụp nền lúc này)",
            _subtitleOverlay.SubtitleRoi,
            null,
            false,
            captureReference,
            null,
            false);

        // The window chrome is suppressed only while the dialog is open, and it is restored in
        // finally even if ShowDialog throws.
        bool? dialogResult;
        try
        {
            _applyRoiSelectionWindowChromeSuppressed?.Invoke(true);
            dialogResult = win.ShowDialog();
        }
        finally
        {
            _applyRoiSelectionWindowChromeSuppressed?.Invoke(false);
        }

        CompleteLegacyDedicatedRoiSelectionFromDialog(
            dialogResult,
            win.SelectedNormalizedRect,
            overlayHidden);
    }

    private void CompleteLegacyDedicatedRoiSelectionFromDialog(
        bool? dialogResult,
        NormalizedRect? selected,
        bool restoreSubtitleOverlaySamplePreviewAfterFlow)
    {
        // The dialog has three outcomes: a confirmed rect is saved and flashed, a cancel with
        // changed options refreshes the TV overlay and saves, and a plain cancel only restores the
        // guide.
        if (dialogResult.GetValueOrDefault() && selected.HasValue)
        {
            // The rect is stored on the overlay first, then passed to the row callback. The status
            // line shows it through FormatRectTail.
            var rect = selected.GetValueOrDefault();
            _subtitleOverlay.SetSubtitleRoi(rect);
            _onQuickRoiRowSaveAfterDialog?.Invoke(rect);
            _statusSink(
                EmbeddedResourceStore.Lookup(2543, 80129, 45, -1346263181) +
                FormatRectTail(rect) +
                EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979),
                LiveSessionStatusTone.Success);
            _subtitleOverlay.EnsureOverlayShown();

            // The flash re-reads ActiveSubtitleOverlay and lasts 2.6 seconds. Its text prints each
            // value with three decimals, so X 0.1 prints as "X 0.100".
            if (restoreSubtitleOverlaySamplePreviewAfterFlow &&
                _subtitleOverlay.ActiveSubtitleOverlay is { } restoredOverlay)
            {
                restoredOverlay.SetRoiGuideTemporarilyHidden(hidden: false);

                if (_subtitleOverlay.ActiveSubtitleOverlay is { } flashOverlay)
                {
                    var flashDuration = TimeSpan.FromSeconds(2.6);
                    var flashReason = $"Khung ROI cập nhật: X {rect.X:F3} Y {rect.Y:F3} W {rect.Width:F3} H {rect.Height:F3}";
                    flashOverlay.FlashRoiGuide(flashDuration, flashReason);
                }
            }

            _subtitleOverlay.SaveSettings();
            if (restoreSubtitleOverlaySamplePreviewAfterFlow)
            {
                _subtitleOverlay.ActiveSubtitleOverlay?.SetRoiGuideTemporarilyHidden(hidden: false);
            }

            return;
        }

        // A cancelled dialog still persists overlay options that were changed while it was open,
        // after refreshing the TV overlay.
        if (_subtitleOverlay.HasOverlayOptionsChanged())
        {
            _context.RefreshTvOverlay();
            _subtitleOverlay.SaveSettings();
            if (restoreSubtitleOverlaySamplePreviewAfterFlow)
            {
                _subtitleOverlay.ActiveSubtitleOverlay?.SetRoiGuideTemporarilyHidden(hidden: false);
            }

            return;
        }

        // A plain cancel always shows the guide again, whatever mode the overlay was in.
        _subtitleOverlay.ActiveSubtitleOverlay?.SetRoiGuideTemporarilyHidden(hidden: false);
    }

    /// <summary>
    /// Formats X, Y, Width and Height in that order, each with the same looked-up format string,
    /// joined by looked-up separators.
    /// </summary>
    private static string FormatRectTail(NormalizedRect rect)
    {
        var format = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
        return rect.X.ToString(format) +
               EmbeddedResourceStore.Lookup(567, 17812, 4, -892401717) +
               rect.Y.ToString(format) +
               EmbeddedResourceStore.Lookup(1680, 46810, 9, -1290256287) +
               rect.Width.ToString(format) +
               EmbeddedResourceStore.Lookup(1681, 46819, 6, -1720835253) +
               rect.Height.ToString(format);
    }

    /// <summary>
    /// Only source modes 1 and 3 have a player stage. Both values are null unless the player is
    /// loaded, visible, not minimized, reports physical stage bounds, and those bounds mostly
    /// overlap the virtual screen. With nulls, the selector opens without a target area.
    /// </summary>
    private (PixelRect? Physical, Rect? Dips) GetPlayerStageBounds(int sourceMode)
    {
        var usesPlayer = sourceMode == 1 || sourceMode == 3;
        if (!usesPlayer)
        {
            return (null, null);
        }

        var player = _gameplayerWindow;
        if (player is null || !player.IsLoaded || !player.IsVisible || player.WindowState == WindowState.Minimized)
        {
            return (null, null);
        }

        var physical = player.GetVideoStageBoundsPhysical();
        if (!physical.HasValue)
        {
            return (null, null);
        }

        var bounds = physical.GetValueOrDefault();
        if (!SubtitleHelpers.IsMostlyOverlapping(bounds, WindowCaptureSource.GetVirtualScreenBounds()))
        {
            return (null, null);
        }

        return (bounds, player.GetVideoStageBoundsInDips());
    }

    private async Task<FrameSnapshot?> CaptureCurrentFrameAsync(bool captureCard)
    {
        // captureCard forces mode 1; otherwise the combo's index is used, or 4 when the combo is
        // missing.
        var mode = captureCard ? 1 : (_controls.PlayModeCombo?.SelectedIndex ?? 4);
        var activeSource = _getActiveFrameSource?.Invoke();
        // When ShouldSkipLine reports, from the mode, player visibility and whether a source runs,
        // that no frame can be taken, a warning goes to both the status sink and the player, and
        // null is returned.
        if (SubtitleHelpers.ShouldSkipLine(mode, _playerIsVisible, activeSource != null && activeSource.IsRunning))
        {
            var notice = SubtitleHelpers.WrapWithQuotes(mode, EmbeddedResourceStore.Lookup(2592, 81834, 24, -1177364309));
            _statusSink(notice, LiveSessionStatusTone.Warning);
            _gameplayerWindow?.ShowTransientStatusNotice(notice, noticeIsError: true);
            return null;
        }

        if (captureCard)
        {
            FrameSnapshot? cardFrame = null;
            // A running capture card gives its latest frame at once; if it has none yet, up to 2
            // seconds are waited for one.
            if (activeSource is CaptureCardSource runningCard && runningCard.IsRunning)
            {
                var latest = await runningCard.CaptureFrameAsync(0, default);
                if (latest is null)
                {
                    latest = await runningCard.WaitForFrameAsync(TimeSpan.FromSeconds(2), default);
                }

                cardFrame = latest;
            }
            else
            {
                // Otherwise the pipeline supplies a card that is started only for this frame and
                // waits up to 3 seconds. Anything the delegate returns that is not a
                // CaptureCardSource is treated as no card.
                CaptureCardSource? temporaryCard = null;
                if (_pipelineGetRealGameFrameOnlyAsync != null)
                {
                    temporaryCard = await _pipelineGetRealGameFrameOnlyAsync() as CaptureCardSource;
                }

                if (temporaryCard != null)
                {
                    // await using disposes the temporary card when the block exits, even when
                    // start or wait throws.
                    await using (temporaryCard)
                    {
                        await temporaryCard.StartAsync(default);
                        cardFrame = await temporaryCard.WaitForFrameAsync(TimeSpan.FromSeconds(3), default);
                    }
                }
            }

            // Every capture-card path without a frame, whether the wait timed out or no card was
            // available, ends in the same warning and returns null.
            if (cardFrame is null)
            {
                var missing = EmbeddedResourceStore.Lookup(2593, 81858, 118, -1886242123);
                _statusSink(missing, LiveSessionStatusTone.Warning);
                _gameplayerWindow?.ShowTransientStatusNotice(missing, noticeIsError: true);
            }

            return cardFrame;
        }

        // A running stream gets the same treatment with a 4 second wait, and the session's own
        // last status message is preferred in the warning when it is not blank.
        if (activeSource is RemotePlaySession runningStream && runningStream.IsRunning)
        {
            var latest = await runningStream.CaptureFrameAsync(0, default);
            if (latest is null)
            {
                latest = await runningStream.WaitForFrameAsync(TimeSpan.FromSeconds(4), default);
            }

            if (latest is null)
            {
                var reason = string.IsNullOrWhiteSpace(runningStream.LastStatusMessage)
                    ? EmbeddedResourceStore.Lookup(2594, 81976, 43, -256408881)
                    : runningStream.LastStatusMessage;
                var message = EmbeddedResourceStore.Lookup(2595, 82019, 53, -612202491) + reason;
                _statusSink(message, LiveSessionStatusTone.Warning);
                _gameplayerWindow?.ShowTransientStatusNotice(message, noticeIsError: true);
            }

            return latest;
        }

        // During the discovery startup grace a temporary stream waits up to 14 seconds for a
        // frame, otherwise 6.
        var extendedWait = RemotePlayDiscovery.IsWithinStartupGrace(DateTimeOffset.UtcNow);
        var temporaryStream = await _context.CreateRemotePlayFrameSourceAsync(true, extendedWait, CancellationToken.None);
        await using (temporaryStream)
        {
            await temporaryStream.StartAsync(default);
            var frame = await temporaryStream.WaitForFrameAsync(TimeSpan.FromSeconds(extendedWait ? 14 : 6), default);
            if (frame is null)
            {
                var reason = string.IsNullOrWhiteSpace(temporaryStream.LastStatusMessage)
                    ? EmbeddedResourceStore.Lookup(2571, 81086, 63, -438891675)
                    : temporaryStream.LastStatusMessage;
                // This path posts its warning only to the status sink, not to the player window.
                _statusSink(EmbeddedResourceStore.Lookup(2595, 82019, 53, -612202491) + reason, LiveSessionStatusTone.Warning);
            }

            return frame;
        }
    }

    /// <summary>
    /// A reset request wins over the dialog result, so it resets even when the dialog was
    /// cancelled. A non-OK result then posts an info line, and OK without a rect returns silently.
    /// Otherwise the custom ROI is stored. In both changing cases the effective ROI is read back
    /// from the profile, so the status line and row callback show what the profile holds.
    /// </summary>
    private void ApplyPlayerRoiDialogResult(
        bool? dialogResult,
        RoiSelectorWindow selector,
        PerGameTvLayoutProfile profile,
        string sourceLabel)
    {
        // Only player target modes send the new ROI to the quick-ROI row callback.
        var usesPlayerRoi = SubtitleHelpers.IsTargetMode(_controls.PlayModeCombo?.SelectedIndex ?? 0);

        if (selector.ResetToDefaultRequested)
        {
            profile.ResetRoiToDefault();
            var defaultRoi = profile.GetEffectiveRoi();
            if (usesPlayerRoi)
            {
                _onQuickRoiRowSaveAfterDialog?.Invoke(defaultRoi);
            }

            RefreshOverlayAfterRoiChange();
            _statusSink(
                EmbeddedResourceStore.Lookup(2545, 80201, 34, -1654542775) + sourceLabel +
                EmbeddedResourceStore.Lookup(2546, 80235, 12, -32961269) + profile.DisplayName +
                EmbeddedResourceStore.Lookup(1684, 46903, 4, -296189341) + FormatRectTail(defaultRoi) +
                EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979),
                LiveSessionStatusTone.Success);
            return;
        }

        if (!dialogResult.GetValueOrDefault())
        {
            _statusSink(
                EmbeddedResourceStore.Lookup(2547, 80247, 36, -1938421523) + sourceLabel +
                EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
                LiveSessionStatusTone.Info);
            return;
        }

        if (selector.SelectedNormalizedRect is not NormalizedRect selected)
        {
            return;
        }

        profile.SetCustomRoi(selected);
        var customRoi = profile.GetEffectiveRoi();
        if (usesPlayerRoi)
        {
            _onQuickRoiRowSaveAfterDialog?.Invoke(customRoi);
        }

        RefreshOverlayAfterRoiChange();
        _statusSink(
            EmbeddedResourceStore.Lookup(2548, 80283, 30, -1223720305) + sourceLabel +
            EmbeddedResourceStore.Lookup(2549, 80313, 5, -1351605699) + profile.DisplayName +
            EmbeddedResourceStore.Lookup(1689, 47040, 28, -340950023) + FormatRectTail(customRoi) +
            EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979),
            LiveSessionStatusTone.Success);
    }

    /// <summary>
    /// TTS options are saved before the labels and overlay refresh, and the overlay settings are
    /// saved last.
    /// </summary>
    private void RefreshOverlayAfterRoiChange()
    {
        _context.SaveTtsOptions();
        _subtitleOverlay.UpdateTextLabels();
        _subtitleOverlay.ShowOverlay();
        _subtitleOverlay.SaveSettings();
    }

    /// <summary>
    /// Wraps the BGRA buffer at 96 DPI. Freeze makes the bitmap immutable, and the selector uses it
    /// as its background.
    /// </summary>
    private static BitmapSource CreateFrozenBitmapFromPlayerFrame(FrameSnapshot frame)
    {
        var bitmap = BitmapSource.Create(
            frame.Width, frame.Height,
            96, 96,
            PixelFormats.Bgra32,
            null,
            frame.BgraPixels,
            frame.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// async void, so every exception is caught inside and reported as an error status instead of
    /// reaching the dispatcher. A busy run, an unavailable update check or mode 4 returns before
    /// any dialog; only mode 4 posts a notice.
    /// </summary>
    public async void RunOcrTranslationAsync()
    {
        if (_ocrTranslateBusy)
        {
            return;
        }

        if (!_context.IsUpdateAvailable())
        {
            return;
        }

        if (_controls.PlayModeCombo?.SelectedIndex == 4)
        {
            _statusSink(EmbeddedResourceStore.Lookup(2599, 82362, 147, -1847144283), LiveSessionStatusTone.Info);
            return;
        }

        // Set before the dialog opens, so a press while the selector is shown is ignored; finally
        // clears it on every exit.
        _ocrTranslateBusy = true;
        try
        {
            var title = EmbeddedResourceStore.Lookup(2600, 82509, 95, -1272959035);
            // The selector spans the whole virtual screen, so the region it returns is in physical
            // desktop pixels and goes straight to CaptureScreenRegionAsync.
            PixelRect? screenReference = WindowCaptureSource.GetVirtualScreenBounds();
            var selector = new RoiSelectorWindow(title, null, null, false, screenReference, null, false);

            bool? dialogResult;
            try
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(true);
                dialogResult = selector.ShowDialog();
            }
            finally
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(false);
            }

            if (!dialogResult.GetValueOrDefault() || selector.SelectedPixelRect is not PixelRect region)
            {
                return;
            }

            var frame = await CaptureScreenRegionAsync(region);
            if (frame is null)
            {
                _statusSink(EmbeddedResourceStore.Lookup(2601, 82604, 53, -1873845627), LiveSessionStatusTone.Warning);
                return;
            }

            // The stopwatch times only the OCR call; its elapsed milliseconds go into the log
            // entry.
            var ocrWatch = Stopwatch.StartNew();
            var ocr = await _context.OcrEngine.RecognizeText(
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                EmbeddedResourceStore.Lookup(2602, 82657, 12, -1201803589),
                default);
            ocrWatch.Stop();

            // Lines and full text are joined by JoinOcrLines; a blank result ends with a warning
            // and no translation.
            var sourceText = SubtitleHelpers.JoinOcrLines(ocr.Lines, ocr.FullText);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                _statusSink(EmbeddedResourceStore.Lookup(2603, 82669, 61, -1041497043), LiveSessionStatusTone.Warning);
                return;
            }

            // A looked-up language is used when no target-language delegate is bound or it returns
            // null.
            var targetLanguage = _getQuickTranslateTargetLanguage?.Invoke() ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
            var translation = await _context.GetTranslationService().TranslateAsync(
                new TranslationRequest(
                    sourceText,
                    targetLanguage,
                    EmbeddedResourceStore.Lookup(2604, 82730, 7, -1236991749),
                    EmbeddedResourceStore.Lookup(2605, 82737, 10, -282805449),
                    null,
                    null,
                    null,
                    null,
                    null),
                default,
                null);

            // Each translation is logged, and a blank provider name is replaced by a looked-up
            // label.
            _onTranslationLogEntry?.Invoke(new TranslationLogEntry(
                DateTimeOffset.Now,
                sourceText,
                translation.TranslatedText,
                EmbeddedResourceStore.Lookup(1113, 33523, 5, -954393303),
                string.IsNullOrWhiteSpace(translation.ProviderName)
                    ? EmbeddedResourceStore.Lookup(2606, 82747, 12, -1151477301)
                    : translation.ProviderName,
                translation.ModelName,
                translation.LatencyMs,
                false,
                translation.KeySlotLabel,
                null,
                ocrWatch.Elapsed.TotalMilliseconds,
                0d,
                0));

            // The popup is created once and reused. It opens below the region at x = region.X and
            // y = region.Y + region.Height + 10, so a 400×50 region at (200, 300) puts it at (200,
            // 360).
            EnsureQuickRoiPopup();
            _quickRoiPopup!.ShowResult(
                sourceText,
                translation.TranslatedText,
                translation.SourceTier,
                region.X,
                region.Y + region.Height + 10);
            _context.RefreshContextualVisibility();
            // Only a non-blank translation is spoken.
            if (!string.IsNullOrWhiteSpace(translation.TranslatedText))
            {
                _context.SubtitleSpeaker.Speak(translation.TranslatedText, false, null, false, true);
            }
        }
        catch (Exception ex)
        {
            _statusSink(EmbeddedResourceStore.Lookup(2607, 82759, 20, -1130328943) + ex.Message, LiveSessionStatusTone.Error);
        }
        finally
        {
            _ocrTranslateBusy = false;
        }
    }

    /// <summary>
    /// The dismissal handler is added only when the popup is created, so reuse never subscribes it
    /// twice.
    /// </summary>
    private void EnsureQuickRoiPopup()
    {
        if (_quickRoiPopup is not null)
        {
            return;
        }

        _quickRoiPopup = new QuickRoiPopupWindow();
        _quickRoiPopup.OnDismissed += OnQuickRoiPopupDismissed;
    }

    private void OnQuickRoiPopupDismissed()
    {
        try { _context.SubtitleSpeaker.RunPlaybackPipeline(); } catch { }
    }

    /// <summary>
    /// The player window is updated even when the main-window controls are missing. There are three
    /// looks: translating wins over overlay-visible, which wins over idle. The button is re-enabled
    /// in every case.
    /// </summary>
    public void ApplyTranslateStateVisuals(bool translating, bool overlayVisible)
    {
        _gameplayerWindow?.SetMenuTranslateState(translating, overlayVisible);

        var button = _controls.TranslateMenuButton;
        var label = _controls.MenuStatusText;
        var icon = _controls.TranslateMenuIcon;
        if (button == null || label == null || icon == null)
        {
            return;
        }

        button.IsEnabled = true;

        if (translating)
        {
            label.Text = EmbeddedResourceStore.Lookup(166, 5378, 12, -205916515);
            button.SetResourceReference(Control.BackgroundProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            button.SetResourceReference(Control.BorderBrushProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            label.Foreground = Brushes.White;
            button.ToolTip = EmbeddedResourceStore.Lookup(2551, 80327, 109, -926354093);
            // The icon geometry changes only when the resource lookup finds a Geometry; otherwise
            // the previous shape stays.
            if (_context.FindResource(EmbeddedResourceStore.Lookup(2550, 80318, 9, -572334647)) is Geometry translatingIcon)
            {
                icon.Data = translatingIcon;
            }

            icon.Stroke = Brushes.White;
            return;
        }

        if (overlayVisible)
        {
            label.Text = EmbeddedResourceStore.Lookup(167, 5390, 9, -1829322781);
            button.SetResourceReference(Control.BackgroundProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            button.SetResourceReference(Control.BorderBrushProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            label.Foreground = Brushes.White;
            button.ToolTip = EmbeddedResourceStore.Lookup(2552, 80436, 84, -1520376013);
            if (_context.FindResource(EmbeddedResourceStore.Lookup(2550, 80318, 9, -572334647)) is Geometry visibleIcon)
            {
                icon.Data = visibleIcon;
            }

            icon.Stroke = Brushes.White;
            return;
        }

        // Idle clears the local brushes so the button falls back to its style. The tooltip depends
        // on whether capture mode 4 is selected.
        var captureMode = _controls.PlayModeCombo?.SelectedIndex == 4;
        label.Text = EmbeddedResourceStore.Lookup(133, 4068, 22, -1298589321);
        button.ClearValue(Control.BackgroundProperty);
        button.ClearValue(Control.BorderBrushProperty);
        label.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(55, 1912, 14, -638726575));
        button.ToolTip = captureMode
            ? EmbeddedResourceStore.Lookup(2385, 72094, 86, -1602375407)
            : EmbeddedResourceStore.Lookup(2384, 71970, 124, -2031718035);
        if (_context.FindResource(EmbeddedResourceStore.Lookup(2497, 77365, 8, -1355284515)) is Geometry idleIcon)
        {
            icon.Data = idleIcon;
        }

        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199));
    }

    /// <summary>
    /// Returns false when neither a run nor a session exists, which RunFullScreenMenuTranslateAsync
    /// uses to plain-hide a leftover overlay. The fields are cleared before cancelling, so the
    /// run's finally sees a different source and leaves the visuals alone. Because _menuOverlayBusy
    /// is false by then, HideAllOverlays resets them to idle. Pass null for a silent cancel.
    /// </summary>
    public bool CancelFullscreenTranslation(string? message = "Đã hủy dịch toàn màn hình.")
    {
        var loopCts = _menuOverlayLoopCts;
        if (!_menuOverlayBusy && loopCts == null)
        {
            return false;
        }

        _menuOverlayLoopCts = null;
        _menuOverlayBusy = false;
        if (loopCts != null)
        {
            try { loopCts.Cancel(); } catch { }
            try { loopCts.Dispose(); } catch { }
        }

        HideAllOverlays(message);
        _context.PreviewLayout();
        return true;
    }

    /// <summary>
    /// Visuals are reset only when no run is busy, so a run in flight keeps its translating look.
    /// The message is posted as neutral only when it is not blank.
    /// </summary>
    public void HideAllOverlays(string? message = null)
    {
        _menuOverlayTimer?.Stop();
        _menuTranslator?.Reset();
        _menuOverlayWin?.ClearAndHide();
        if (!_menuOverlayBusy)
        {
            ApplyTranslateStateVisuals(false, false);
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            _statusSink(message, LiveSessionStatusTone.Neutral);
        }
    }

    /// <summary>
    /// The timer and its tick handler are created once and reused for later sessions.
    /// </summary>
    private void StartMenuOverlayTimer()
    {
        if (_menuOverlayTimer is null)
        {
            _menuOverlayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400d) };
            _menuOverlayTimer.Tick += OnMenuOverlayTimerTick;
        }

        _menuOverlayTimer.Start();
    }

    /// <summary>
    /// Timer-driven close detection. The timer stops when the translator is gone or inactive, or
    /// when the overlay is hidden. Frames come from a running capture card or stream; otherwise
    /// player modes 1, 3 and 4 skip the tick without stopping the timer, and other modes capture
    /// the subtitle capture region of the screen.
    /// </summary>
    private async Task RefreshMenuOverlayAsync()
    {
        if (_menuOverlayTranslateBusy)
        {
            return;
        }

        var translator = _menuTranslator;
        var overlay = _menuOverlayWin;
        if (translator is null || !translator.IsMenuOverlayActive || overlay is null || !overlay.IsVisible)
        {
            _menuOverlayTimer?.Stop();
            return;
        }

        _menuOverlayTranslateBusy = true;
        try
        {
            try
            {
                FrameSnapshot? frame;
                var source = _getActiveFrameSource?.Invoke();
                var fromSource = (source is CaptureCardSource || source is RemotePlaySession) && source.IsRunning;
                if (fromSource)
                {
                    frame = await source!.CaptureFrameAsync(0, default);
                }
                else
                {
                    var mode = _controls.PlayModeCombo?.SelectedIndex ?? 0;
                    if (mode == 1 || mode == 3 || mode == 4)
                    {
                        return;
                    }

                    frame = WindowCaptureSource.CaptureScreen(_subtitleOverlay.GetCaptureRegion(), 0);
                }

                // A frame that HasFrameChanged reports as changed, with 14 passed to it, is taken
                // as the menu having closed, and the overlays are hidden with a notice.
                if (frame is not null && translator.IsMenuOverlayActive && translator.HasFrameChanged(frame, 14d))
                {
                    HideAllOverlays(EmbeddedResourceStore.Lookup(2598, 82294, 68, -2128710609));
                }
            }
            catch
            {
            }
        }
        finally
        {
            _menuOverlayTranslateBusy = false;
        }
    }

    private void EnsureMenuTranslator(bool showOverlay)
    {
        if (_menuTranslator is null)
        {
            _menuTranslator = new MenuOverlayService(
                _context.OcrEngine,
                _context.GetTranslationService(),
                _context.LocalDictionary,
                _context.LanServerProvider());
        }

        // Removing before adding keeps exactly one subscription per handler, however often this
        // runs.
        _menuTranslator.OnMenuBoxesUpdated -= OnMenuBoxesUpdated;
        _menuTranslator.OnMenuBoxesUpdated += OnMenuBoxesUpdated;
        _menuTranslator.OnMenuDismissed -= OnMenuDismissed;
        _menuTranslator.OnMenuDismissed += OnMenuDismissed;

        // Single runs only publish results, so only continuous runs create the overlay window and
        // place it over the capture region.
        if (showOverlay)
        {
            _menuOverlayWin ??= new MenuOverlayWindow();
            _subtitleOverlay.ApplyOverlayBounds();
        }
    }

    private async Task<(bool Success, int Published, string? Error)> TranslateMenuFrameAsync(
        FrameSnapshot frame,
        bool continuous,
        CancellationToken cancellationToken)
    {
        _statusSink(EmbeddedResourceStore.Lookup(2619, 83154, 94, -1115350443), LiveSessionStatusTone.Info);
        var targetLanguage = _getQuickTranslateTargetLanguage?.Invoke() ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        // Uses the default glossary for the chosen target language.
        var boxes = await _menuTranslator!.TranslateFrameAsync(
            frame,
            targetLanguage,
            _context.LoadDefaultGlossary(targetLanguage),
            EmbeddedResourceStore.Lookup(2618, 83149, 5, -390794601),
            EmbeddedResourceStore.Lookup(2605, 82737, 10, -282805449),
            cancellationToken);
        // Checked right after the await so a cancelled session never publishes or starts the
        // timer.
        cancellationToken.ThrowIfCancellationRequested();

        // Results are published to the LAN server for both continuous and single runs. The timer
        // starts only for continuous runs that found at least one box.
        var published = PublishMenuAnalysis(frame, boxes);
        if (boxes.Count > 0)
        {
            if (continuous)
            {
                StartMenuOverlayTimer();
            }

            _statusSink(
                $"{EmbeddedResourceStore.Lookup(2621, 83311, 17, -381128177)}{boxes.Count}{EmbeddedResourceStore.Lookup(2622, 83328, 66, -1192081885)}",
                LiveSessionStatusTone.Success);
        }
        else
        {
            _statusSink(EmbeddedResourceStore.Lookup(2620, 83248, 63, -1510023561), LiveSessionStatusTone.Warning);
        }

        // Success is reported even when no boxes were found; Published carries the server's return
        // value.
        return (true, published, null);
    }

    /// <summary>
    /// Returns 0 without a LAN server. Otherwise it sends a full JPEG and a thumbnail at most 480
    /// pixels wide; either can be null when encoding fails. The summary joins the translations of
    /// the first six boxes, or a looked-up text when there are none.
    /// </summary>
    private int PublishMenuAnalysis(FrameSnapshot frame, IReadOnlyList<MenuOverlayBox> boxes)
    {
        var server = _context.LanServerProvider();
        if (server is null)
        {
            return 0;
        }

        var fullImage = TryEncodeJpeg(frame, null);
        var thumbnail = TryEncodeJpeg(frame, 480);
        var items = boxes.Select(ToScreenAnalysisItem).ToArray();
        var summary = boxes.Count > 0
            ? string.Join(EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057), boxes.Take(6).Select(box => box.TranslatedVi))
            : EmbeddedResourceStore.Lookup(2553, 80520, 53, -564700895);
        return server.PublishScreenAnalysis(summary, frame.Width, frame.Height, items, fullImage, thumbnail);
    }

    /// <summary>
    /// Colors are written as their R, G and B values between a looked-up prefix and suffix; the
    /// fifth argument is always 1.
    /// </summary>
    private static ScreenAnalysisItemDto ToScreenAnalysisItem(MenuOverlayBox box)
    {
        var bounds = box.NormalizedBounds;
        var separator = EmbeddedResourceStore.Lookup(2561, 80834, 1, -1631105013);
        var background =
            $"{EmbeddedResourceStore.Lookup(2560, 80829, 5, -1463659129)}{box.BackgroundColor.R}{separator}{box.BackgroundColor.G}{separator}{box.BackgroundColor.B}{EmbeddedResourceStore.Lookup(2562, 80835, 6, -99116249)}";
        var foreground =
            $"{EmbeddedResourceStore.Lookup(2563, 80841, 4, -1542889257)}{box.ForegroundColor.R}{separator}{box.ForegroundColor.G}{separator}{box.ForegroundColor.B}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
        return new ScreenAnalysisItemDto(
            bounds.X,
            bounds.Y,
            bounds.Width,
            bounds.Height,
            1,
            box.SourceEn,
            box.TranslatedVi,
            background,
            foreground);
    }

    /// <summary>
    /// Any encoding exception yields null so one failed image does not stop the publish.
    /// </summary>
    private static byte[]? TryEncodeJpeg(FrameSnapshot frame, int? maxWidth)
    {
        try
        {
            return EncodeJpeg(frame, maxWidth);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] EncodeJpeg(FrameSnapshot frame, int? maxWidth)
    {
        BitmapSource bitmap = BitmapSource.Create(
            frame.Width, frame.Height,
            96d, 96d,
            PixelFormats.Bgra32,
            null,
            frame.BgraPixels,
            frame.Stride);
        // Scales only when a maximum is given and the frame is wider, keeping the aspect ratio:
        // 1920×1080 with a maximum of 480 gives a scale of 0.25 and a 480×270 image.
        if (maxWidth.HasValue && frame.Width > maxWidth.Value)
        {
            var scale = (double)maxWidth.Value / frame.Width;
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
        }

        bitmap.Freeze();
        // Quality 82 applies to both the full image and the thumbnail.
        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private void OnMenuBoxesUpdated(IReadOnlyList<MenuOverlayBox> boxes)
    {
        _menuOverlayWin?.RenderBoxes(boxes);
    }

    /// <summary>
    /// Posted to the UI dispatcher, so the translator may raise it from any thread.
    /// </summary>
    private void OnMenuDismissed()
    {
        _context.UiDispatcher.BeginInvoke(new Action(HideOverlaysAfterMenuDismissed));
    }

    /// <summary>
    /// Headless or stopped sessions get no audio, and a hidden player drops the current stream
    /// audio. A running player already bound to this same session object is kept and only gets the
    /// current volume and mute. Anything else is replaced.
    /// </summary>
    private void EnsureStreamAudio(RemotePlaySession source)
    {
        if (source.IsHeadlessTvCompanion || !source.IsRunning)
        {
            return;
        }

        if (_gameplayerWindow is not { IsVisible: true })
        {
            DisposeStreamSession();
            return;
        }

        var session = _playerStreamService;
        if (session is not null && session.IsRunning && ReferenceEquals(session.Source, source))
        {
            session.SetVolume(_subtitleOverlay.Ps5PlayerVolume);
            session.SetMuted(_subtitleOverlay.Ps5PlayerMuted);
            return;
        }

        DisposeStreamSession();
        StartStreamAudio(source);
    }

    /// <summary>
    /// Buffer and latency come from the stream profile. On any exception the error is logged and
    /// whatever was set up is dropped, leaving no stream audio.
    /// </summary>
    private void StartStreamAudio(RemotePlaySession source)
    {
        try
        {
            var profile = _subtitleOverlay.Ps5StreamProfile;
            var audioPlayer = new GameAudioPlayer(
                profile.AudioBufferMs,
                profile.RecommendedAudioLatencyMs,
                EmbeddedResourceStore.Lookup(2554, 80573, 18, -1184530261));
            audioPlayer.OnDiagnostic += OnStreamAudioDiagnostic;
            _playerStreamService = new PcmAudioPlayer(
                source,
                audioPlayer,
                _subtitleOverlay.Ps5PlayerVolume,
                _subtitleOverlay.Ps5PlayerMuted,
                true);
        }
        catch (Exception ex)
        {
            _appendPlayerDiagLog?.Invoke(EmbeddedResourceStore.Lookup(2555, 80591, 56, -1797218873) + ex.Message);
            DisposeStreamSession();
        }
    }

    /// <summary>
    /// The field is cleared synchronously so later calls see no player. Disposal runs on the thread
    /// pool and its errors are swallowed.
    /// </summary>
    private void DisposeStreamSession()
    {
        var session = _playerStreamService;
        _playerStreamService = null;
        if (session is not null)
        {
            Task.Run(() =>
            {
                try { session.Dispose(); } catch { }
            });
        }
    }

    /// <summary>
    /// The setting is stored first, with persist deciding whether it is saved, then applied to both
    /// audio players; the stream and the capture card share one volume and mute.
    /// </summary>
    private void HandlePlayerAudioChanged(double volume, bool muted, bool persist)
    {
        _subtitleOverlay.SetPs5Audio(volume, muted, persist);
        _playerStreamService?.SetVolume(volume);
        _playerStreamService?.SetMuted(muted);
        _playerCaptureCardStream?.SetVolume(volume);
        _playerCaptureCardStream?.SetMuted(muted);
    }

    private void StartCaptureCardAudio(CaptureCardSource cardSource)
    {
        var profile = _subtitleOverlay.CaptureCardProfile;
        // Needs a running card, audio not disabled in the profile, and a visible player; otherwise
        // existing capture audio is dropped.
        if (!cardSource.IsRunning || profile.IsAudioDisabled || _gameplayerWindow is not { IsVisible: true })
        {
            DisposeCaptureAudio();
            return;
        }

        // A running capture is kept and only gets the current volume and mute.
        var existing = _playerCaptureCardStream;
        if (existing is not null && existing.IsRunning)
        {
            _playerCaptureCardStream!.SetVolume(_subtitleOverlay.Ps5PlayerVolume);
            _playerCaptureCardStream.SetMuted(_subtitleOverlay.Ps5PlayerMuted);
            return;
        }

        DisposeCaptureAudio();
        var capture = new AudioInputCapture();
        capture.OnDiagnostic += OnCaptureAudioDiagnostic;
        // When Start fails, the capture is disposed at once and the field stays null.
        if (capture.Start(
                profile.AudioDeviceId,
                cardSource.RawDeviceName,
                profile.AudioBufferMs,
                _subtitleOverlay.Ps5PlayerVolume,
                _subtitleOverlay.Ps5PlayerMuted))
        {
            _playerCaptureCardStream = capture;
            return;
        }

        capture.Dispose();
    }

    private void DisposeCaptureAudio()
    {
        var audio = _playerCaptureCardStream;
        _playerCaptureCardStream = null;
        if (audio is not null)
        {
            Task.Run(() =>
            {
                try { audio.Dispose(); } catch { }
            });
        }
    }

    /// <summary>
    /// Enumerates on the calling thread. The async variant reads the combo before Task.Run and
    /// applies the list after the await.
    /// </summary>
    public void RefreshAudioInputs()
    {
        var inputs = AudioInputCapture.EnumerateCaptureInputs(
            (_controls.EngineCombo?.SelectedItem as CaptureCardDeviceInfo)?.Name);
        ApplyAudioInputs(inputs);
    }

    public async Task RefreshAudioInputsAsync()
    {
        var deviceName = (_controls.EngineCombo?.SelectedItem as CaptureCardDeviceInfo)?.Name;
        var inputs = await Task.Run(() => AudioInputCapture.EnumerateCaptureInputs(deviceName));
        ApplyAudioInputs(inputs);
    }

    private void ApplyAudioInputs(IReadOnlyList<CaptureAudioInputInfo> inputs)
    {
        // Two fixed entries always lead the list: one with an empty device ID, then a second fixed
        // entry; the enumerated inputs follow.
        var items = new List<CaptureAudioInputInfo>(inputs.Count + 2)
        {
            new CaptureAudioInputInfo("", EmbeddedResourceStore.Lookup(2556, 80647, 32, -1458579013), true),
            new CaptureAudioInputInfo(
                EmbeddedResourceStore.Lookup(2557, 80679, 7, -635090687),
                EmbeddedResourceStore.Lookup(2558, 80686, 33, -1261908083),
                false)
        };
        items.AddRange(inputs);
        var unchanged = AreSameInputs(_captureInputs, items);
        _captureInputs = items;
        var selectedDeviceId = _subtitleOverlay.CaptureCardProfile.AudioDeviceId;

        // The combo is repopulated only when names or IDs changed or it is still empty; the player
        // always gets the list.
        if (!unchanged || (_controls.CaptureCardAudioInputCombo != null && _controls.CaptureCardAudioInputCombo.Items.Count == 0))
        {
            PopulateAudioInputCombo(items, selectedDeviceId);
        }

        _gameplayerWindow?.PopulateCaptureAudioDevices(_captureInputs, selectedDeviceId);
    }

    /// <summary>
    /// Compared in order by ordinal Name and DeviceId; the third field of each entry is not
    /// compared.
    /// </summary>
    private static bool AreSameInputs(
        IReadOnlyList<CaptureAudioInputInfo> previous,
        IReadOnlyList<CaptureAudioInputInfo> current)
    {
        if (previous.Count != current.Count)
        {
            return false;
        }

        for (var i = 0; i < previous.Count; i++)
        {
            if (!string.Equals(previous[i].Name, current[i].Name, StringComparison.Ordinal) ||
                !string.Equals(previous[i].DeviceId, current[i].DeviceId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private void PopulateAudioInputCombo(List<CaptureAudioInputInfo> items, string selectedDeviceId)
    {
        _suppressSelectionChanged = true;
        try
        {
            var combo = _controls.CaptureCardAudioInputCombo;
            if (combo != null)
            {
                combo.ItemsSource = items;
                // When the saved device is not in the list, selection falls back to index 0, the
                // entry with the empty device ID.
                combo.SelectedValue = selectedDeviceId;
                if (combo.SelectedIndex < 0 && items.Count > 0)
                {
                    combo.SelectedIndex = 0;
                }
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }
    }

    /// <summary>
    /// Maps the profile to combo indexes, the inverse of ReadCaptureCardProfileFromUi. Height 2160,
    /// 1440, 1080 and 720 give indexes 1 to 4, and any other height gives 0. MaxFps of 30 or less
    /// gives 1. A buffer of 90 or less gives 0, 320 or more gives 2, anything else gives 1, so a
    /// 200 ms buffer reads back as 180.
    /// </summary>
    public void ApplyCaptureCardProfile(QualityProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _suppressSelectionChanged = true;
        try
        {
            if (_controls.CaptureCardResolutionCombo != null)
            {
                _controls.CaptureCardResolutionCombo.SelectedIndex = profile.PreferredHeight switch
                {
                    2160 => 1,
                    1440 => 2,
                    1080 => 3,
                    720 => 4,
                    _ => 0
                };
            }

            if (_controls.CaptureCardFpsCombo != null)
            {
                _controls.CaptureCardFpsCombo.SelectedIndex = profile.MaxFps <= 30 ? 1 : 0;
            }

            if (_controls.CaptureCardPixelFormatCombo != null)
            {
                _controls.CaptureCardPixelFormatCombo.SelectedIndex = Math.Clamp(profile.PixelFormatMode, 0, 2);
            }

            if (_controls.CaptureCardSharpnessCombo != null)
            {
                _controls.CaptureCardSharpnessCombo.SelectedIndex = Math.Clamp(profile.SharpnessLevel, 0, 2);
            }

            if (_controls.CaptureCardAudioBufferCombo != null)
            {
                var bufferMs = profile.AudioBufferMs;
                _controls.CaptureCardAudioBufferCombo.SelectedIndex = bufferMs <= 90 ? 0 : bufferMs >= 320 ? 2 : 1;
            }

            // The audio input is selected only once the combo has items; an unknown ID falls back
            // to the first entry.
            if (_controls.CaptureCardAudioInputCombo != null && _controls.CaptureCardAudioInputCombo.Items.Count > 0)
            {
                _controls.CaptureCardAudioInputCombo.SelectedValue = profile.AudioDeviceId;
                if (_controls.CaptureCardAudioInputCombo.SelectedIndex < 0)
                {
                    _controls.CaptureCardAudioInputCombo.SelectedIndex = 0;
                }
            }

            if (_controls.CaptureCardProfileText != null)
            {
                _controls.CaptureCardProfileText.Text = profile.ToDisplayLabel();
            }

            if (_controls.CaptureCardApplyReconnectButton != null)
            {
                // The button text depends on whether a capture card source is running.
                var cardSource = _getActiveFrameSource?.Invoke() as CaptureCardSource;
                var running = cardSource != null && cardSource.IsRunning;
                _controls.CaptureCardApplyReconnectButton.Content = running
                    ? EmbeddedResourceStore.Lookup(169, 5415, 30, -2012111113)
                    : EmbeddedResourceStore.Lookup(168, 5399, 16, -840515721);
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }
    }

    public void ReadCaptureCardProfileFromUi()
    {
        // Ignored while combos are being filled from code or before the window has loaded.
        if (_suppressSelectionChanged || !_context.IsWindowLoaded())
        {
            return;
        }

        // Missing combos give defaults: height 0, 60 fps, pixel format 0, sharpness 1 and a 180 ms
        // buffer. Buffer index 0 gives 90 and index 2 gives 320.
        var height = (_controls.CaptureCardResolutionCombo?.SelectedIndex ?? 0) switch
        {
            1 => 2160,
            2 => 1440,
            3 => 1080,
            4 => 720,
            _ => 0
        };
        var maxFps = (_controls.CaptureCardFpsCombo?.SelectedIndex ?? 0) == 1 ? 30 : 60;
        var pixelFormat = Math.Clamp(_controls.CaptureCardPixelFormatCombo?.SelectedIndex ?? 0, 0, 2);
        var sharpness = Math.Clamp(_controls.CaptureCardSharpnessCombo?.SelectedIndex ?? 1, 0, 2);
        // With no selected input, the current profile's device is kept.
        var audioDeviceId = (_controls.CaptureCardAudioInputCombo?.SelectedItem as CaptureAudioInputInfo)?.DeviceId
                            ?? _subtitleOverlay.CaptureCardProfile.AudioDeviceId;
        var bufferMs = (_controls.CaptureCardAudioBufferCombo?.SelectedIndex ?? 1) switch
        {
            0 => 90,
            2 => 320,
            _ => 180
        };

        var profile = new QualityProfile(height, maxFps, pixelFormat, sharpness, audioDeviceId, bufferMs);
        ApplyCaptureCardSettings(profile, true);
    }

    public void ResetCaptureCardToDefaults()
    {
        ApplyCaptureCardSettings(QualityProfile.Default, true);
        _statusSink(EmbeddedResourceStore.Lookup(2559, 80719, 110, -612315191), LiveSessionStatusTone.Info);
    }

    /// <summary>
    /// The previous profile is read before it is replaced, so an audio change can be detected. A
    /// running card with a visible player restarts its audio in the background.
    /// </summary>
    public void ApplyCaptureCardSettings(QualityProfile profile, bool persist)
    {
        var previous = _subtitleOverlay.CaptureCardProfile;
        _subtitleOverlay.SetCaptureCardProfile(profile, persist);
        _gameplayerWindow?.SyncCaptureCardSettingsControls(profile);

        if (previous.IsAudioChanged(profile) &&
            _getActiveFrameSource?.Invoke() is CaptureCardSource cardSource &&
            cardSource.IsRunning &&
            _gameplayerWindow is { IsVisible: true })
        {
            _ = RestartCaptureCardAudioAsync(cardSource);
        }

        UpdateCaptureCardReconnectHint(profile);
    }

    /// <summary>
    /// The old capture is disposed on the thread pool, and ConfigureAwait(false) leaves the rest
    /// off the UI thread. Incrementing the generation makes any earlier restart stale. The start is
    /// then posted to the dispatcher and re-checked there, since a close, teardown, later restart
    /// or source change may have happened in between.
    /// </summary>
    private async Task RestartCaptureCardAudioAsync(CaptureCardSource cardSource)
    {
        var audio = _playerCaptureCardStream;
        _playerCaptureCardStream = null;
        if (audio is not null)
        {
            await Task.Run(() =>
            {
                try { audio.Dispose(); } catch { }
            }).ConfigureAwait(false);
        }

        var session = Interlocked.Increment(ref _captureCardAudioSession);
        if (_tearingDown || Volatile.Read(ref _captureCardAudioSession) != session)
        {
            return;
        }

        _context.UiDispatcher.BeginInvoke(new Action(() =>
        {
            if (_tearingDown || Volatile.Read(ref _captureCardAudioSession) != session)
            {
                return;
            }

            // Starts nothing when the active source has changed to another object since the
            // restart was requested.
            if (!ReferenceEquals(_getActiveFrameSource?.Invoke(), cardSource))
            {
                return;
            }

            if (cardSource.IsRunning)
            {
                StartCaptureCardAudio(cardSource);
            }
        }));
    }

    /// <summary>
    /// Same sequence as RestartCaptureCardAudioAsync, for the stream. The final check also refuses
    /// headless companion sessions, and the start goes through EnsureStreamAudio.
    /// </summary>
    private async Task RestartStreamAudioAsync(RemotePlaySession source)
    {
        var session = _playerStreamService;
        _playerStreamService = null;
        if (session is not null)
        {
            await Task.Run(() =>
            {
                try { session.Dispose(); } catch { }
            }).ConfigureAwait(false);
        }

        var generation = Interlocked.Increment(ref _streamAudioSession);
        if (_tearingDown || Volatile.Read(ref _streamAudioSession) != generation)
        {
            return;
        }

        _context.UiDispatcher.BeginInvoke(new Action(() =>
        {
            if (_tearingDown || Volatile.Read(ref _streamAudioSession) != generation)
            {
                return;
            }

            if (!ReferenceEquals(_getActiveFrameSource?.Invoke(), source))
            {
                return;
            }

            if (source.IsRunning && !source.IsHeadlessTvCompanion)
            {
                EnsureStreamAudio(source);
            }
        }));
    }

    /// <summary>
    /// Only a fullscreen player shows this hint. It lights when a running card's configured profile
    /// differs from the given one in its video mode.
    /// </summary>
    private void UpdateCaptureCardReconnectHint(QualityProfile profile)
    {
        if (_gameplayerWindow is null || _gameplayerWindow.PlayerMode != GamePlayerMode.Fullscreen)
        {
            return;
        }

        var cardSource = _getActiveFrameSource?.Invoke() as CaptureCardSource;
        var reconnectHint = cardSource != null && cardSource.IsRunning && profile.IsVideoModeChanged(cardSource.ConfiguredProfile);
        _gameplayerWindow.SetStreamReconnectHint(reconnectHint);
    }

    /// <summary>
    /// True for any active source except a stream that has fatally disconnected.
    /// </summary>
    private bool HasHealthySource()
    {
        var source = _getActiveFrameSource?.Invoke();
        if (source is null)
        {
            return false;
        }

        var stream = source as RemotePlaySession;
        return !(stream is not null && stream.IsFatalDisconnected);
    }

    /// <summary>
    /// Saves the current profile again. With no running card or no handoff delegate, that save is
    /// reported as done and the hint cleared. Otherwise the previous attempt is cancelled, a new
    /// source is stored, and the pipeline is handed to mode 1. An exception from the handoff
    /// propagates out of the task after finally clears both flags.
    /// </summary>
    public async Task ReconnectStreamAsync()
    {
        if (_playerPreviewBootstrapActive)
        {
            return;
        }

        var profile = _subtitleOverlay.CaptureCardProfile;
        _subtitleOverlay.SetCaptureCardProfile(profile, true);
        var cardSource = _getActiveFrameSource?.Invoke() as CaptureCardSource;
        if (!(cardSource != null && cardSource.IsRunning) || _pipelineHandoffAsync == null)
        {
            _statusSink(
                EmbeddedResourceStore.Lookup(2566, 80901, 36, -1933138083) + profile.ToDisplayLabel() +
                EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979),
                LiveSessionStatusTone.Success);
            _gameplayerWindow?.SetStreamReconnectHint(false);
            return;
        }

        CancelConnectAttempt();
        var cts = new CancellationTokenSource();
        _playerStreamLoopCts = cts;
        _statusSink(
            EmbeddedResourceStore.Lookup(2567, 80937, 49, -382479395) + profile.ToDisplayLabel() +
            EmbeddedResourceStore.Lookup(824, 26112, 4, -414513955),
            LiveSessionStatusTone.Info);
        _playerPreviewBootstrapActive = true;
        _stopPlayerPreviewAfterExit = false;

        try
        {
            await _pipelineHandoffAsync(1, cts.Token);
            // The player closed during the handoff, so the stop that OnGamePlayerClosed deferred
            // runs here; teardown skips it.
            if (_stopPlayerPreviewAfterExit && !_tearingDown && _pipelineStopAsync != null)
            {
                await _pipelineStopAsync();
                return;
            }

            _gameplayerWindow?.SetStreamReconnectHint(false);
        }
        finally
        {
            _playerPreviewBootstrapActive = false;
            _stopPlayerPreviewAfterExit = false;
        }
    }

    public void ShowPlayerForCaptureCard()
    {
        ShowGamePlayer(GamePlayerMode.Fullscreen, true);
    }

    public void SetPipelineRunning(bool running)
    {
        _gameplayerWindow?.UpdatePipelineRunningState(running);
    }

    public void SetPipelineBusy(bool busy)
    {
        _gameplayerWindow?.SetPipelineTransitionBusy(busy);
    }

    public void ApplyStreamProfile(BitrateMapper profile, bool persist)
    {
        var previous = _subtitleOverlay.Ps5StreamProfile;
        _subtitleOverlay.SetStreamProfile(profile, persist);
        _gameplayerWindow?.SyncStreamSettingsControls(profile);

        if (previous.AudioBufferMs != profile.AudioBufferMs &&
            _playerStreamService is { IsRunning: true } &&
            _getActiveFrameSource?.Invoke() is RemotePlaySession streamSource &&
            streamSource.IsRunning &&
            !streamSource.IsHeadlessTvCompanion)
        {
            _ = RestartStreamAudioAsync(streamSource);
        }

        UpdateStreamReconnectHint(profile);
    }

    private void UpdateStreamReconnectHint(BitrateMapper profile)
    {
        if (_gameplayerWindow is null)
        {
            return;
        }

        var streamSource = _getActiveFrameSource?.Invoke() as RemotePlaySession;
        var reconnectHint = streamSource is not null &&
                            streamSource.IsRunning &&
                            !streamSource.IsHeadlessTvCompanion &&
                            DiffersFromProfile(streamSource, profile);
        _gameplayerWindow.SetStreamReconnectHint(reconnectHint);
    }

    private static bool DiffersFromProfile(RemotePlaySession source, BitrateMapper profile)
    {
        return source.ConfiguredCodec != profile.ResolveCodec(true) ||
               source.ConfiguredBitrateKbps != profile.EffectiveBitrateKbps ||
               source.ConfiguredMaxFps != profile.MaxFps ||
               source.ConfiguredHeight != profile.Height ||
               source.ConfiguredAutoDowngrade != profile.AutoDowngrade ||
               source.ConfiguredEnableIdrOnFecFailure != profile.EnableIdrOnFecFailure;
    }

    /// <summary>
    /// Same flow as ReconnectStreamAsync for a running, non-headless stream. It hands off to mode 3
    /// and describes the stream profile.
    /// </summary>
    public async Task RestartStreamAsync()
    {
        if (_playerPreviewBootstrapActive)
        {
            return;
        }

        var profile = _subtitleOverlay.Ps5StreamProfile;
        _subtitleOverlay.SetStreamProfile(profile, true);
        var streamSource = _getActiveFrameSource?.Invoke() as RemotePlaySession;
        if (!(streamSource is not null && streamSource.IsRunning && !streamSource.IsHeadlessTvCompanion) ||
            _pipelineHandoffAsync == null)
        {
            _statusSink(
                EmbeddedResourceStore.Lookup(2568, 80986, 34, -1432090695) + profile.Describe(true) +
                EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979),
                LiveSessionStatusTone.Success);
            _gameplayerWindow?.SetStreamReconnectHint(false);
            return;
        }

        CancelConnectAttempt();
        var cts = new CancellationTokenSource();
        _playerStreamLoopCts = cts;
        _statusSink(
            EmbeddedResourceStore.Lookup(2569, 81020, 36, -1915026535) + profile.Describe(true) +
            EmbeddedResourceStore.Lookup(2570, 81056, 30, -1367061775),
            LiveSessionStatusTone.Info);
        _playerPreviewBootstrapActive = true;
        _stopPlayerPreviewAfterExit = false;

        try
        {
            await _pipelineHandoffAsync(3, cts.Token);
            if (_stopPlayerPreviewAfterExit && !_tearingDown && _pipelineStopAsync != null)
            {
                await _pipelineStopAsync();
                return;
            }

            _gameplayerWindow?.SetStreamReconnectHint(false);
        }
        finally
        {
            _playerPreviewBootstrapActive = false;
            _stopPlayerPreviewAfterExit = false;
        }
    }

    /// <summary>
    /// Does nothing without the preview delegate. The combo is synced to the source mode without
    /// selection handling, any prior attempt is cancelled, and the new attempt is started without
    /// being awaited.
    /// </summary>
    private void BeginPlayerPreview(int sourceMode)
    {
        if (_pipelineStartPlayerPreviewOnlyAsync == null)
        {
            return;
        }

        if (_controls.PlayModeCombo != null && _controls.PlayModeCombo.SelectedIndex != sourceMode)
        {
            _subtitleOverlay.RunSuppressed(() => _controls.PlayModeCombo.SelectedIndex = sourceMode);
        }

        CancelConnectAttempt();
        var cts = new CancellationTokenSource();
        _playerStreamLoopCts = cts;
        _playerStreamLoopActive = true;
        _gameplayerWindow?.ShowConnectingState();
        _ = RunPlayerPreviewAsync(sourceMode, cts);
    }

    /// <summary>
    /// The active flag is cleared only if this attempt's source is still current, so a newer
    /// attempt keeps its flag.
    /// </summary>
    private async Task RunPlayerPreviewAsync(int sourceMode, CancellationTokenSource cts)
    {
        try
        {
            if (_pipelineStartPlayerPreviewOnlyAsync != null)
            {
                await _pipelineStartPlayerPreviewOnlyAsync(sourceMode, cts.Token);
            }
        }
        finally
        {
            if (ReferenceEquals(_playerStreamLoopCts, cts))
            {
                _playerStreamLoopActive = false;
            }
        }
    }

    public void ShowGamePlayer(GamePlayerMode mode = GamePlayerMode.Windowed, bool startPreview = true)
    {
        // Fullscreen maps to source mode 1 and windowed to 3, the same mapping as
        // OpenPlayerSourceMode.
        var sourceMode = mode == GamePlayerMode.Fullscreen ? 1 : 3;

        if (_gameplayerWindow is not null && _gameplayerWindow.IsLoaded)
        {
            // Switching the mode of an open window drops its session and both audio players first,
            // since the old source does not fit the new mode.
            if (_gameplayerWindow.PlayerMode != mode)
            {
                CancelConnectAttempt();
                DisposeStreamSession();
                DisposeCaptureAudio();
                _gameplayerWindow.DetachSession(true);
            }

            _gameplayerWindow.SetPlayerMode(mode);
        }
        else
        {
            _gameplayerWindow = new GamePlayerWindow(
                OnPlayerConnectRequested,
                HandlePlayerAudioChanged,
                _subtitleOverlay.Ps5PlayerVolume,
                _subtitleOverlay.Ps5PlayerMuted,
                _subtitleOverlay.Ps5StreamProfile,
                ApplyStreamProfile,
                () => _ = RestartStreamAsync(),
                () =>
                {
                    AlignModeSelectionWithPlayer();
                    _pipelineStartAsync?.Invoke();
                },
                () =>
                {
                    AlignModeSelectionWithPlayer();
                    SelectSubtitleRoi();
                },
                () =>
                {
                    AlignModeSelectionWithPlayer();
                    _ = RunFullScreenMenuTranslateAsync();
                },
                () =>
                {
                    AlignModeSelectionWithPlayer();
                    RunOcrTranslationAsync();
                },
                _isPipelineBusyForQuickTranslate?.Invoke() ?? false,
                mode,
                _subtitleOverlay.CaptureCardProfile,
                ApplyCaptureCardSettings,
                () => _ = ReconnectStreamAsync(),
                message => _appendPlayerDiagLog?.Invoke(EmbeddedResourceStore.Lookup(2565, 80857, 44, -1134707673) + message));

            // Bound changes are posted to the dispatcher, so the subtitle overlay follows the
            // video stage.
            _gameplayerWindow.OnVideoBoundsChanged += _ =>
                _context.UiDispatcher.BeginInvoke(new Action(_subtitleOverlay.ApplyOverlayBounds));
            _gameplayerWindow.IsVisibleChanged += (_, _) => _playerIsVisible = _gameplayerWindow?.IsVisible ?? false;
            _gameplayerWindow.Closed += OnGamePlayerClosed;
            GamePlayerCreated?.Invoke(_gameplayerWindow);
        }

        _gameplayerWindow.SyncAudioControls(_subtitleOverlay.Ps5PlayerVolume, _subtitleOverlay.Ps5PlayerMuted);
        _gameplayerWindow.SyncStreamSettingsControls(_subtitleOverlay.Ps5StreamProfile);
        _gameplayerWindow.SyncCaptureCardSettingsControls(_subtitleOverlay.CaptureCardProfile);
        _gameplayerWindow.UpdatePipelineRunningState(_isPipelineBusyForQuickTranslate?.Invoke() ?? false);
        _gameplayerWindow.SetMenuTranslateState(_menuOverlayBusy, _menuOverlayWin is { IsVisible: true });

        // Enumerates inputs synchronously on the first show, while the list is still empty.
        if (_captureInputs.Count == 0)
        {
            RefreshAudioInputs();
        }

        _gameplayerWindow.PopulateCaptureAudioDevices(_captureInputs, _subtitleOverlay.CaptureCardProfile.AudioDeviceId);

        if (_getPlayerHotkeySpecs is not null)
        {
            var hotkeySpecs = _getPlayerHotkeySpecs();
            _gameplayerWindow.SyncHotkeyBadges(
                hotkeySpecs.Translate,
                hotkeySpecs.Ocr,
                hotkeySpecs.Roi);
        }

        // A minimized window is restored before Show so Activate brings it forward.
        if (_gameplayerWindow.WindowState == WindowState.Minimized)
        {
            _gameplayerWindow.WindowState = WindowState.Normal;
        }

        _gameplayerWindow.Show();
        _playerIsVisible = _gameplayerWindow.IsVisible;
        _gameplayerWindow.Activate();

        var activeSource = _getActiveFrameSource?.Invoke();
        var selectedDeviceId = (_controls.EngineCombo?.SelectedItem as CaptureCardDeviceInfo)?.DeviceId;
        // IsSessionUsable checks whether the active source fits this mode and, for a capture card,
        // the device chosen in EngineCombo.
        var sameSource = SubtitleHelpers.IsSessionUsable(
            sourceMode,
            activeSource,
            activeSource is CaptureCardSource,
            (activeSource as CaptureCardSource)?.DeviceId,
            selectedDeviceId);

        // A usable capture card is attached only in fullscreen and a usable stream only when
        // windowed; any other case starts a preview when startPreview is set.
        if (sameSource && mode == GamePlayerMode.Fullscreen && activeSource is CaptureCardSource cardSource)
        {
            _gameplayerWindow.AttachCaptureCardSession(cardSource);
            StartCaptureCardAudio(cardSource);
            UpdateCaptureCardReconnectHint(_subtitleOverlay.CaptureCardProfile);
        }
        else if (sameSource && mode == GamePlayerMode.Windowed && activeSource is RemotePlaySession streamSource)
        {
            _gameplayerWindow.AttachSession(streamSource);
            EnsureStreamAudio(streamSource);
            UpdateStreamReconnectHint(_subtitleOverlay.Ps5StreamProfile);
        }
        else if (startPreview)
        {
            BeginPlayerPreview(sourceMode);
        }

        if (startPreview && _controls.PlayModeCombo != null && _controls.PlayModeCombo.SelectedIndex != sourceMode)
        {
            _subtitleOverlay.RunSuppressed(() => _controls.PlayModeCombo.SelectedIndex = sourceMode);
        }

        // Posted at Loaded priority so the overlay bounds are applied after the window's layout
        // has run.
        _context.UiDispatcher.BeginInvoke(new Action(_subtitleOverlay.ApplyOverlayBounds), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// With no usable source for the player's mode, a new preview starts; otherwise only the
    /// player's busy state is cleared.
    /// </summary>
    private void OnPlayerConnectRequested()
    {
        var sourceMode = _gameplayerWindow?.PlayerMode == GamePlayerMode.Fullscreen ? 1 : 3;
        var activeSource = _getActiveFrameSource?.Invoke();
        var selectedDeviceId = (_controls.EngineCombo?.SelectedItem as CaptureCardDeviceInfo)?.DeviceId;
        if (!SubtitleHelpers.IsSessionUsable(
                sourceMode,
                activeSource,
                activeSource is CaptureCardSource,
                (activeSource as CaptureCardSource)?.DeviceId,
                selectedDeviceId))
        {
            BeginPlayerPreview(sourceMode);
            return;
        }

        _gameplayerWindow?.SetPipelineTransitionBusy(false);
    }

    /// <summary>
    /// Skipped while ClosePlayerWindow closes the window. Otherwise it runs the same cleanup and
    /// re-applies the overlay bounds without a player. During a handoff the pipeline stop is left
    /// to the handoff; otherwise the pipeline is stopped unless teardown is running.
    /// </summary>
    private void OnGamePlayerClosed(object? sender, EventArgs e)
    {
        if (_disposingPlayerWindow) return;

        CancelConnectAttempt();
        Interlocked.Increment(ref _captureCardAudioSession);
        Interlocked.Increment(ref _streamAudioSession);
        DisposeStreamSession();
        DisposeCaptureAudio();
        _playerIsVisible = false;
        _gameplayerWindow = null;
        _subtitleOverlay.ApplyOverlayBounds();

        if (_playerPreviewBootstrapActive)
        {
            _stopPlayerPreviewAfterExit = true;
            return;
        }

        if (!_tearingDown && _pipelineStopAsync != null)
        {
            _ = _pipelineStopAsync();
        }
    }

    /// <summary>
    /// Shows the message in the hint label, when it exists, and always as an info status.
    /// </summary>
    private void ShowShortcutHint(string message)
    {
        if (_controls.ShortcutHintLabel != null)
        {
            _controls.ShortcutHintLabel.Text = message;
            _controls.ShortcutHintLabel.SetResourceReference(
                TextBlock.ForegroundProperty,
                EmbeddedResourceStore.Lookup(248, 8273, 16, -674415663));
        }

        _statusSink(message, LiveSessionStatusTone.Info);
    }

    /// <summary>
    /// The returned task is discarded; RefreshMenuOverlayAsync swallows its own capture errors.
    /// </summary>
    private void OnMenuOverlayTimerTick(object? sender, EventArgs e)
    {
        _ = RefreshMenuOverlayAsync();
    }

    private void HideOverlaysAfterMenuDismissed()
    {
        HideAllOverlays(null);
    }

    /// <summary>
    /// Audio diagnostics may come from other threads, so they are posted to the dispatcher. Stream
    /// messages get a looked-up prefix; capture-card messages are logged as they are.
    /// </summary>
    private void OnStreamAudioDiagnostic(string message)
    {
        _context.UiDispatcher.BeginInvoke(new Action(() =>
            _appendPlayerDiagLog?.Invoke(EmbeddedResourceStore.Lookup(2564, 80845, 12, -468285765) + message)));
    }

    private void OnCaptureAudioDiagnostic(string message)
    {
        _context.UiDispatcher.BeginInvoke(new Action(() => _appendPlayerDiagLog?.Invoke(message)));
    }

    /// <summary>
    /// The menu-translate button of the main window and of the player, and the menu-translate
    /// hotkey. A press while an analysis runs, or while its overlay is shown, cancels it;
    /// otherwise one continuous menu translation starts (the overlay then follows the menu until
    /// it closes).
    /// </summary>
    public async Task RunFullScreenMenuTranslateAsync()
    {
        if (_menuOverlayBusy || _menuOverlayWin is { IsVisible: true })
        {
            // An overlay left by a single (LAN/TV) run has no session to cancel: it is only hidden.
            if (!CancelFullscreenTranslation())
            {
                HideAllOverlays(null);
            }

            return;
        }

        // A continuous session whose overlay has already gone is dropped quietly before a new one
        // starts.
        var stale = Interlocked.Exchange(ref _menuOverlayLoopCts, null);
        if (stale != null)
        {
            try { stale.Cancel(); } catch { }
            try { stale.Dispose(); } catch { }
        }

        // The translating look is set before the await, so a second press finds _menuOverlayBusy
        // and takes the cancel branch.
        var cts = new CancellationTokenSource();
        _menuOverlayLoopCts = cts;
        _menuOverlayBusy = true;
        ApplyTranslateStateVisuals(true, false);
        var keepSession = false;
        try
        {
            var result = await ExecuteFullScreenMenuTranslateAsync(true, cts.Token);
            // The session is kept only when the run succeeded and its overlay is on screen for the
            // close detection.
            keepSession = result.Success && _menuOverlayWin is { IsVisible: true };
            if (!result.Success && !string.IsNullOrWhiteSpace(result.Error))
            {
                _statusSink(result.Error!, LiveSessionStatusTone.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other exceptions are shown as errors. A cancellation is silent because
            // CancelFullscreenTranslation already posted its message.
            _statusSink(ex.Message, LiveSessionStatusTone.Error);
        }
        finally
        {
            // A cancel has already cleared the fields and restored the visuals. Otherwise the
            // session stays open only while its overlay is shown.
            if (ReferenceEquals(_menuOverlayLoopCts, cts))
            {
                _menuOverlayBusy = false;
                if (!keepSession)
                {
                    _menuOverlayLoopCts = null;
                    cts.Dispose();
                }

                ApplyTranslateStateVisuals(false, keepSession);
            }
        }
    }

    /// <summary>
    /// Captures the current game picture (the player's stream or capture card for source modes 1,
    /// 3 and 4, the capture region of the screen otherwise) and translates its menu through the
    /// core MenuOverlayService. Continuous runs show the overlay and start the close detection;
    /// a single run (a LAN/TV request) only publishes the result.
    /// </summary>
    public async Task<(bool Success, int Published, string? Error)> ExecuteFullScreenMenuTranslateAsync(bool continuous, CancellationToken cancellationToken)
    {
        // Returns failure with no message when the update check reports nothing available.
        if (!_context.IsUpdateAvailable())
        {
            return (false, 0, null);
        }

        EnsureMenuTranslator(continuous);
        var mode = _controls.PlayModeCombo?.SelectedIndex ?? 0;
        // Player modes 1, 3 and 4 take the source frame, forcing the capture card for 1; other
        // modes capture the subtitle capture region of the screen.
        FrameSnapshot? frame = mode == 1 || mode == 3 || mode == 4
            ? await CaptureCurrentFrameAsync(mode == 1)
            : await CaptureScreenRegionAsync(_subtitleOverlay.GetCaptureRegion());
        if (frame is null)
        {
            // Player modes have already posted their own warning, so only the screen path returns
            // error text.
            return (false, 0, mode == 1 || mode == 3 || mode == 4 ? null : EmbeddedResourceStore.Lookup(2601, 82604, 53, -1873845627));
        }

        // Checked before translating, so a press that cancelled during the capture stops here.
        cancellationToken.ThrowIfCancellationRequested();
        return await TranslateMenuFrameAsync(frame, continuous, cancellationToken);
    }

    /// <summary>
    /// The ROI selection of the player modes (1 and 3): the selector shows a frozen frame of the
    /// player's picture over its video stage, and the result is stored in the game's layout
    /// profile.
    /// </summary>
    private async Task ApplyRoiSelectionAsync()
    {
        // Started without being awaited, so every exception becomes an error status here instead
        // of being lost.
        try
        {
            var sourceMode = _controls.PlayModeCombo?.SelectedIndex ?? 0;
            var frame = await CaptureCurrentFrameAsync(sourceMode == 1);
            if (frame is null)
            {
                return;
            }

            // The layout profile is looked up with the value from the target-language delegate, or
            // its fallback. A null profile ends the flow silently.
            var gameId = _getQuickTranslateTargetLanguage?.Invoke() ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
            var profile = _context.GetTvLayoutForGame(gameId);
            if (profile is null)
            {
                return;
            }

            // Both bounds may be null when the player is hidden or off-screen; the selector then
            // opens without a target area.
            var (physical, dips) = GetPlayerStageBounds(sourceMode);
            var selector = new RoiSelectorWindow(
                currentRoi: profile.GetEffectiveRoi(),
                backgroundImage: CreateFrozenBitmapFromPlayerFrame(frame),
                allowResetDefault: true,
                targetPhysicalBounds: physical,
                initialBoundsDips: dips,
                showInlineChrome: true);

            bool? dialogResult;
            try
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(true);
                dialogResult = selector.ShowDialog();
            }
            finally
            {
                _applyRoiSelectionWindowChromeSuppressed?.Invoke(false);
            }

            // The label passed in is the mode's display name, used in the status lines.
            ApplyPlayerRoiDialogResult(dialogResult, selector, profile, SubtitleHelpers.GetModeName(sourceMode));
        }
        catch (Exception ex)
        {
            _statusSink(ex.Message, LiveSessionStatusTone.Error);
        }
    }

    /// <summary>A region of the desktop in physical pixels, captured off the UI thread.</summary>
    private static Task<FrameSnapshot?> CaptureScreenRegionAsync(PixelRect region)
    {
        return Task.Run(() => WindowCaptureSource.CaptureScreen(region, 0));
    }

    /// <summary>With no pending notice, only the device and hotkey labels are refreshed.</summary>
    private Task RefreshSessionStateAsync(bool repeated)
    {
        RefreshDeviceInfo();
        return Task.CompletedTask;
    }
}
