using System;
using System.IO;
using System.Threading.Tasks;
using PS5Translator.Core.LanServer;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using Messaging;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;
using static App.Composition.EmbeddedResourceStore;

namespace App.LiveSession;

/// <summary>
/// The seven Bind* steps of InitializeWindow. Each builds one module from the window's services,
/// its controls (grouped in the view classes the module takes) and the bridge class whose
/// callbacks read the window at call time, and stores the module in the window field that its
/// handlers call.
/// </summary>
internal static partial class MainWindowBinder
{
    /// <summary>API keys and provider settings: window.ApiKeys (ApiKeysPage).</summary>
    private static void BindApiKeysModule(MainWindow window)
    {
        // The bridge reads the window on each call, so members assigned later are seen when its
        // callbacks run.
        var bridge = new GameIdentifierBridge { Window = window };
        // Runs first: the overlay that holds the saved UI settings does not exist yet, so the page
        // starts from the defaults.
        var context = new ApiKeysViewContext
        {
            UiDispatcher = window.Dispatcher,
            Http = window.ApiClient,
            SettingsStore = window.ImageCache,
            Preferences = new PersistedUiSettings(),
            TranslationMemory = window.TranslationMemory,
            PronounResolver = window.PronounResolver,
            GetGameIdentifier = bridge.GetGameIdentifier,
            GetApiKey = () => window.ApiKeys?.FirstGeminiRawKey,
            IsWindowLoaded = bridge.IsWindowLoaded,
            IsLoadingUiSettings = bridge.IsLoadingSettings,
            SaveUiSettings = () => window.Overlay?.DesktopOverlay.SaveSettings(),
            ShowStatus = bridge.SetApiKeysStatus,
            KeyPool = window.KeyPool,
        };
        // GetApiKey and SaveUiSettings use null-conditional access. Called before window.ApiKeys
        // or window.Overlay is set, they give null or do nothing.
        window.ApiKeys = new ApiKeysPage(window.EventBus, new ApiKeyTools(window.ImageCache, window.ApiClient), context, CreateProviderSettingsControls(window));
    }

    /// <summary>Screen-text overlay and game player: window.ScreenText (App.Composition.ControllerHost).</summary>
    private static void BindGamePlayerModule(MainWindow window)
    {
        var bindings = new GamePlayerBindings { Window = window };
        // The arguments are positional and must match EventHub's parameter order. The lambdas read
        // window.Overlay on each call, so a call made before it exists gives null instead of
        // throwing.
        var hub = new EventHub(
            window.Dispatcher,
            new WindowsOcrService(),
            string.Empty,
            () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            bindings.LoadGameGlossary,
            bindings.GetActiveFrameSource,
            bindings.GetSelectedDictionaryIndex,
            bindings.IsDesktopOverlayActive,
            bindings.GetOverlayPixelRect,
            bindings.GetVideoStageBoundsNullable,
            bindings.GetCaptureHandle,
            bindings.IsMenuTranslateBusy,
            bindings.GetActiveSubtitleBox,
            bindings.SetSubtitlesEnabled,
            bindings.GetActiveLanServer,
            bindings.ApplyScreenArMode,
            bindings.SetMenuTranslateState2,
            bindings.ShowTransientNotice,
            bindings.SetStatusMessage,
            bindings.IsMenuTranslateBusy,
            message => window.Overlay?.PipelineAndLogs.AppendMessage(message),
            bindings.AppendTranslationLog,
            bindings.ShowTvStatus,
            bindings.NotifyFullscreenChanged,
            window.GetTranslationService);
        window.ScreenText = new global::App.Composition.ControllerHost(window.EventBus, hub);
    }

    /// <summary>
    /// Live session, overlays, hotkeys and the guided tour: window.Overlay (OverlayController),
    /// which builds SubtitleOverlayController, LiveSessionController2, LiveSessionController,
    /// HotkeyPanel and GuidedTourController in that order.
    /// </summary>
    private static void BindPs5Bridge(MainWindow window)
    {
        // The same bridge serves the context below and the audio output mode setter.
        // GetAudioOutputMode and SetAudioOutputMode therefore share one stored value.
        var bridge = new Ps5ModulesBridge { Window = window };
        var context = CreateMainViewContext(window, bridge);
        // The controllers it builds get the context as it is now. Members they read later go
        // through the bridge or lambdas that read the window at that time.
        window.Overlay = new OverlayController(
            window.EventBus,
            context,
            CreateOverlayControls(window),
            CreateOptionsPageView(window),
            CreateChoicePanelView(window),
            CreateScrollPanelView(window),
            window.UpdateTtsContextualVisibility,
            window.UpdateLanPinWatermark);
        // The overlay writes the mode into the bridge, and the context's GetAudioOutputMode reads
        // it back.
        window.Overlay.DesktopOverlay.SetAudioOutputMode = mode => bridge.AudioOutputMode = mode;
        // The route to the TV is kept only in this combo. True selects index 1 and false index 0.
        // GetRouteAudioToTv reads any index above 0 as true.
        window.Overlay.DesktopOverlay.SetRouteAudioToTv = route => CreateVoiceSettingsView(window).TtsRouteCombo.SelectedIndex = route ? 1 : 0;
        // This GamePlayerBindings reads the window at call time, so it need not be the instance
        // given to EventHub.
        window.Overlay.RoiAndMenu.GamePlayerCreated = new GamePlayerBindings { Window = window }.SubscribeGamePlayer;
    }

    /// <summary>Speech and voices: window.Speech (ServiceContainer, which builds TtsAndVoicePanel).</summary>
    private static void BindTtsAndVoice(MainWindow window)
    {
        var bridge = new SpeakerVoiceBridge { Window = window };
        // The arguments are positional and must match TtsModuleHost's parameter order.
        var moduleHost = new TtsModuleHost(
            window.Dispatcher,
            window.ApiClient,
            window.SubtitleSpeaker,
            window.DependencyInstaller,
            window.VoiceRuntimeInstaller,
            () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            bridge.IsWindowLoaded,
            bridge.IsLoadingSettings,
            window.TryFindResource,
            bridge.DesktopOverlayDetach,
            window.SubtitleSpeaker.ResetSynthesis,
            bridge.RefreshSpeakerControls,
            () => window.Overlay?.DesktopOverlay.SaveSettings(),
            window.SubtitleSpeaker.HandleEngineReset,
            bridge.SetStatus);
        window.Speech = new ServiceContainer(window.EventBus, moduleHost, CreateVoiceSettingsView(window));
        // Each run of this step adds one more handler. Messages sent while window.Overlay is null
        // are dropped.
        window.SubtitleSpeaker.OnDiagnostic += message => window.Overlay?.PipelineAndLogs.AppendMessage(message);
    }

    /// <summary>
    /// Dictionary catalog, game identification, PSN presence and self-update: window.CatalogPresenter
    /// (CatalogPresenter) and window.Updates (UpdateManager) over one CatalogViewContext.
    /// </summary>
    private static void BindCatalogAndUpdates(MainWindow window)
    {
        var bridge = new UpdateDialogBridge { Window = window };
        var context = CreateCatalogViewContext(window, bridge);
        var view = CreateControlPanelView(window);
        // One GameSyncCoordinator feeds both the presenter and presence, so both use the same
        // GameIdentifier.
        var dictionaries = new GameSyncCoordinator(window.ApiClient);
        var presence = new PresenceManager(window.ImageCache, dictionaries.GameIdentifier, window.ApiClient, window.ApiClient);
        window.CatalogPresenter = new CatalogPresenter(window.EventBus, dictionaries, presence, context, view);
        // After an update check the presence indicator is redrawn (the argument is unused there).
        window.Updates = new UpdateManager(window.EventBus, new UpdateCheckState(null), context, view, _ => window.CatalogPresenter.ShowPresenceIndicatorAsync());
        // The bridge handles window state and close events for the catalog and update modules.
        window.StateChanged += bridge.OnWindowStateChanged;
        window.Closed += bridge.OnWindowClosed;
    }

    /// <summary>Per-game studio, presets, themes and help links: window.Studio (ModuleComposer).</summary>
    private static void BindStudioAndPresets(MainWindow window, string startupArgument)
    {
        var bridge = new PipelineBridge { Window = window };
        // The arguments are positional and must match MainViewCallbacks' parameter order.
        var callbacks = new MainViewCallbacks(
            Path.Combine(window.ConfigPath, Lookup(2742, 87151, 23, -1166313635)),
            Path.Combine(window.ConfigPath, "settings_presets.json"),
            window.PronounResolver,
            window.SubtitleSpeaker,
            window.DependencyInstaller,
            window.VoiceRuntimeInstaller,
            bridge.GetActivePipeline,
            bridge.GetDictionaryCatalog,
            () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            bridge.GetSelectedDictionaryPath,
            bridge.IsWindowLoaded,
            () => window.ApiKeys?.IsAiSettingsDirty ?? false,
            bridge.IsWindowLoaded,
            voiceId => window.Speech?.Panel.IsDisabledVoice(voiceId) ?? false,
            window.TryFindResource,
            () => window.Overlay?.DesktopOverlay.BuildPersistedSettings() ?? new PersistedUiSettings(),
            settings => SaveUiSettings(window, settings),
            () => window.Overlay?.DesktopOverlay.SaveSettings(),
            window.ApplyFullPresetRuntimeRefreshFromHost,
            window.RefreshDictionaryCatalogAndLoadAsync,
            () => window.Overlay?.PipelineAndLogs.RefreshPipeline(),
            window.TriggerRemoteCatalogLazyLoadFromStudio,
            window.TriggerBackgroundAutoUpdateFromStudio,
            bridge.GetLatestReleaseUrl,
            window.RefreshLiveLogsThemeFromHost,
            bridge.SyncSelection,
            bridge.SetStatus,
            bridge.Confirm);
        window.Studio = new ModuleComposer(window.EventBus, callbacks, CreateMainView(window));
    }

    /// <summary>TV companion and LAN server: window.TvCompanion (CompositionRoot).</summary>
    private static void BindTvCompanion(MainWindow window)
    {
        var bridge = new TvDialogBridge { Window = window };
        window.TvCompanion = new CompositionRoot(
            window.EventBus,
            window.ImageCache,
            window.ApiClient,
            CreateMainWindowCallbacks(window, bridge),
            CreateMainWindowControls(window));
    }

    /// <summary>
    /// The studio's save of the UI settings: the overlay, which holds them, takes the given values
    /// and writes them to disk.
    /// </summary>
    private static void SaveUiSettings(MainWindow window, PersistedUiSettings settings)
    {
        // Without an overlay the given settings are dropped and nothing is written.
        var overlay = window.Overlay?.DesktopOverlay;
        if (overlay == null)
        {
            return;
        }

        // Both callbacks passed here do nothing.
        overlay.ApplySettings(settings, () => { }, () => { });
        // Runs after ApplySettings, so the file holds the values just applied.
        overlay.SaveSettings();
    }
    /// <summary>
    /// The live-session context (OverlayController and the controllers it builds): the window's
    /// services, and callbacks that read the window at call time through the bridge. Members no
    /// controller reads stay unset.
    /// </summary>
    private static MainViewContext CreateMainViewContext(MainWindow window, Ps5ModulesBridge bridge)
    {
        return new MainViewContext
        {
            UiDispatcher = window.Dispatcher,
            Http = window.ApiClient,
            OcrEngine = window.OcrEngine,
            LocalDictionary = window.LocalDictionary,
            PronounResolver = window.PronounResolver,
            TranslationMemory = window.TranslationMemory,
            HotkeyService = window.HotkeyService,
            Gamepad = window.GetGamepad(),
            SubtitleSpeaker = window.SubtitleSpeaker,
            SessionLogPath = Path.Combine(window.ConfigPath, "logs", "session.log"),
            UiSettingsPath = Path.Combine(window.ConfigPath, "ui_settings.json"),
            LanServerProvider = bridge.GetActiveLanServer,
            GameIdentifierProvider = bridge.GetGameIdentifier,
            DeltaSyncProvider = bridge.GetDeltaSyncService,
            IsWindowLoaded = bridge.IsWindowLoaded,
            IsWindowVisible = bridge.IsWindowVisible,
            GetWindowHeight = bridge.GetWindowHeight,
            FindResource = window.TryFindResource,
            HasAnyCloudApiKey = bridge.HasAnyCloudApiKey,
            GetFirstGeminiKey = bridge.GetFirstGeminiKey,
            LoadGlossary = window.LoadGameGlossarySafe,
            LoadDefaultGlossary = bridge.LoadGameGlossaryForTv,
            SetDisabledVoiceIds = bridge.SetDisabledVoiceIds,
            GetDisabledVoiceIds = bridge.GetDisabledVoiceIds,
            GetSelectedEngineIndex = () => window.Speech?.Panel.GetSelectedEngineIndex() ?? 0,
            SelectEngineIndex = index => window.Speech?.Panel.SelectEngineIndex(index),
            GetVieNeuQualityTier = () => window.Speech?.Panel.GetQualityTierName(),
            SelectVieNeuQualityTier = window.SelectVieNeuQualityTier,
            GetAudioOutputMode = () => bridge.AudioOutputMode,
            GetRouteAudioToTv = () => CreateVoiceSettingsView(window).TtsRouteCombo?.SelectedIndex > 0,
            SelectSidecarProvider = providerId => window.ApiKeys?.SelectProviderItem(providerId),
            GetSidecarProvider = () => window.ApiKeys?.GetSidecarProviderPreference(),
            SaveLanSettings = bridge.SaveLanSettings,
            LoadLanSettings = bridge.LoadLanSettings,
            GetTvLayoutForGame = gameId => window.TvCompanion?.DeviceController.LoadProfile(gameId) ?? new PerGameTvLayoutProfile(),
            RefreshTvOverlay = () => window.TvCompanion?.DeviceController.RefreshOverlay(),
            PreviewLayout = () => window.Overlay?.DesktopOverlay.ApplyPreviewLayout(),
            SaveTtsOptions = () => window.Speech?.Panel.SaveOptions(),
            ApplyApiKeyToggleSettings = () => window.ApiKeys?.ApplyToggleSettings(),
            UpdateContextualVisibility = window.UpdateContextualVisibility,
            RefreshContextualVisibility = window.UpdateContextualVisibility,
            UpdateTvLabels = () => window.TvCompanion?.DeviceController.UpdateLabels(),
            UpdatePageVisibility = window.UpdateContextualVisibility,
            RefreshTvLabels = () => window.TvCompanion?.DeviceController.UpdateLabels(),
            UpdateSubtitleBox = (gameId, box) => window.TvCompanion?.DeviceController.ApplyNormBox(gameId, box),
            ConnectTv = () => window.TvCompanion?.TvSession.ReconnectLastAsync(),
            FindDictionaryEntry = bridge.FindDictionaryEntry,
            SetDictionaryPath = bridge.SelectDictionary,
            ReloadDictionaries = bridge.ReloadDictionaries,
            SetPsnPreferences = bridge.SetPsnPreferences,
            GetPsnPreferences = bridge.GetPsnPreferences,
            MarkVersionNotified = bridge.MarkVersionNotified,
            GetLastNotifiedVersion = bridge.GetLastNotifiedVersion,
            CheckForUpdatesAsync = bridge.SendUsageHeartbeat,
            ProbePs5StatusAsync = bridge.ProbePs5StatusAsync,
            CreateRemotePlayFrameSourceAsync = bridge.CreateRemotePlayFrameSourceAsync,
            ShowStartupFaq = bridge.ShowStartupFaq,
            ShowQuickSetup = bridge.ShowQuickSetup,
            ConfirmDangerous = bridge.ConfirmDangerous,
            Confirm = bridge.Confirm,
            HandleFullscreenTransition = bridge.HandleFullscreenTransition,
            SetDismissedShowcaseIds = bridge.SetDismissedShowcaseIds,
            GetDismissedShowcaseIds = bridge.GetDismissedShowcaseIds,
            RunShowcaseLoopAsync = bridge.RunShowcaseLoopAsync,
            KeyPool = window.KeyPool,
            GetDefaultApiKey = bridge.GetFirstGeminiKey,
            GetTranslationService = window.GetTranslationService,
            DictionaryFolders = new DictionaryFolderSet(),
            SettingsProvider = () => window.DictionarySettings,
            GetInstalledSlugs = () => window.CatalogPresenter?.BuildInstalledSlugSet(),
            IsUpdateAvailable = SharedCallbacks.IsUnlockedAlt,
            InstallUpdate = () => window.Updates?.ApplyDeferredRelease(),
            GetSourceLabel = () => window.Overlay?.PipelineAndLogs.ActiveFrameSource?.SourceName ?? string.Empty,
            PrepareSession = () => window.ApiKeys?.ApplyToggleSettings(),
            SaveUiSettings = () => window.Overlay?.DesktopOverlay.SaveSettings(),
            MarkGameActive = _ => window.RefreshActiveGameStudioRuntime(),
            ClearLog = () => window.Overlay?.PipelineAndLogs.ClearLog(),
            RefreshUi = window.UpdateContextualVisibility,
            RefreshDeviceInfo = () => window.Overlay?.RoiAndMenu.RefreshDeviceInfo(),
            OnSessionStopping = () => window.Overlay?.RoiAndMenu.CancelFullscreenTranslation(null),
            RefreshEntitlements = () => _ = window.SendUsageHeartbeatSafeAsync(),
            CanStartSession = () => window.Updates?.CheckEntitlementOrPrompt() ?? false,
            IsOverlaySuppressed = () => window.Overlay?.DesktopOverlay.IsDesktopOverlayHidden() ?? false,
            ShowDesktopOverlay = () => window.Overlay?.DesktopOverlay.EnsureOverlayShown(),
            ShowOutdatedTv = device => window.TvCompanion?.ServerManager.TryConnectTv(device),
            OnDictionarySelecting = window.SyncOverviewStyleEditorToGame,
            CanApplyDictionary = bridge.IsWindowLoaded,
            OnDictionaryApplied = () => window.SyncHostAfterGameContextChanged(false),
            ImportOtherFile = file => window.Overlay?.PipelineAndLogs.AppendStatusMessage(file),
        };
    }

    /// <summary>The catalogue and update context (CatalogPresenter and UpdateManager share it).</summary>
    private static CatalogViewContext CreateCatalogViewContext(MainWindow window, UpdateDialogBridge bridge)
    {
        // CatalogPresenter and UpdateManager share one CatalogViewContext, so a change to a member
        // affects both modules.
        return new CatalogViewContext
        {
            UiDispatcher = window.Dispatcher,
            Http = window.ApiClient,
            Updater = window.ImageCache,
            GetTranslationService = window.GetTranslationService,
            LocalDictionary = window.LocalDictionary,
            TranslationMemory = window.TranslationMemory,
            GetCatalogEntries = bridge.GetDictionaryCatalog,
            ConfigPath = window.ConfigPath,
            GetSelectedDictionaryPath = bridge.GetSelectedDictionaryPath,
            GetLatestVersion = () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            IsUpdateInstalling = bridge.IsWindowLoaded,
            IsLoadingUiSettings = bridge.IsLoadingSettings,
            ResolveStyle = bridge.FindStyle,
            ShowModuleStatus = bridge.SetStatus,
            SaveUiSettings = () => window.Overlay?.DesktopOverlay.SaveSettings(),
            RefreshDictionaryCatalogAndLoadAsync = window.RefreshDictionaryCatalogAndLoadAsync,
            ShowReleaseInfo = bridge.ShowChangelogDialog,
            StageWindowsUpdate = bridge.ShowUpdateDialog,
            VerifyRelease = bridge.ShowMandatoryLockDialog,
            ShowPsnModal = bridge.ShowPsnLogin,
            HasPairedAccount = bridge.OpenFrame,
            IsRemotePlayActive = () => window.Overlay?.PipelineAndLogs.ActiveFrameSource is global::RemotePlay.Sessions.RemotePlaySession,
            IsPs5ModeSelected = window.IsPs5ModeSelected,
            RunOnboardingAsync = bridge.RunOnboardingAsync,
            ResolveGameId = () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            GetActiveSourceName = () => window.Overlay?.PipelineAndLogs.ActiveFrameSource?.SourceName,
            CanPresentAutoUpdateModal = window.CanShellPresentAutoUpdateModal,
            RefreshCatalogAsync = window.StopAllPipelinesAndClearOverlaysForLockAsync,
            UpdateContextualVisibility = window.UpdateContextualVisibility,
            OpenExternalUrl = window.OpenExternalUrl,
            SelectCatalogEntry = entry => window.Overlay?.PipelineAndLogs.BindCatalogSelection(entry),
            ApplyCatalogEntryAsync = (entry, force) => window.Overlay?.PipelineAndLogs.ApplyCatalogEntryAsync(entry, force) ?? Task.CompletedTask,
            ConfirmDictionaryDelete = bridge.ConfirmVersionChange,
            ConfirmPsnReset = bridge.ConfirmReset,
            SyncOverviewStyle = bridge.SyncOverviewStyle,
            SyncHostAfterGameContextChanged = window.SyncHostAfterGameContextChanged,
            RefreshActiveGameStudioRuntime = window.RefreshActiveGameStudioRuntime,
            NotifyGameIdentifierChanged = bridge.NotifyGameIdentifierChanged,
        };
    }

    /// <summary>The TV companion callbacks, in the order MainWindowCallbacks takes them.</summary>
    private static MainWindowCallbacks CreateMainWindowCallbacks(MainWindow window, TvDialogBridge bridge)
    {
        // The arguments are positional and must match MainWindowCallbacks' parameter order.
        return new MainWindowCallbacks(
            window.Dispatcher,
            () => window.Overlay?.PipelineAndLogs.ResolveGameId(),
            bridge.IsWindowLoaded,
            bridge.IsWindowVisible,
            bridge.IsLoadingSettings,
            loading => window.Overlay?.DesktopOverlay.SetLoadingUiSettings(loading),
            bridge.IsShutdownPending,
            bridge.GetOverlayStyle,
            () => window.Overlay?.DesktopOverlay.SubtitleRoi ?? default,
            bridge.GetOverlayToggles,
            bridge.IsOverlayEnabled,
            bridge.SetSubtitleRoi,
            bridge.SetActiveSource,
            () => ToggleTranslationAsync(window),
            bridge.TranslateMenuAsync,
            bridge.ClearRoiSelection,
            () => window.TvCompanion?.DeviceController.RefreshOverlay(),
            window.TryFindResource,
            SharedCallbacks.ResolveSpeakerBrush,
            bridge.ShowInfo,
            bridge.ShowOutdatedPrompt,
            bridge.ShowInstaller,
            bridge.ShowAndroidPinPairing,
            bridge.ShowLanTvPicker,
            () => window.TvCompanion?.TvSession.Refresh(),
            message => window.Overlay?.PipelineAndLogs.AppendStatusMessage(message),
            bridge.SetStatus);
    }

    /// <summary>A TV remote's start/stop: stops a running session, or starts one.</summary>
    private static async Task<(bool, string)> ToggleTranslationAsync(MainWindow window)
    {
        // Without a live session controller this returns false with an empty message.
        var live = window.Overlay?.PipelineAndLogs;
        if (live == null)
        {
            return (false, string.Empty);
        }
        return await live.StopAndReportAsync();
    }

    /// <summary>One menu translation of the whole screen (the TV remote's analyze request).</summary>
    private static Task<(bool, int, string)> ExecuteMenuTranslateAsync(MainWindow window, System.Threading.CancellationToken token)
    {
        // Without RoiAndMenu this returns a completed result of false, 0 and an empty string,
        // never null.
        var roiAndMenu = window.Overlay?.RoiAndMenu;
        if (roiAndMenu == null)
        {
            return Task.FromResult((false, 0, string.Empty));
        }
        return roiAndMenu.ExecuteFullScreenMenuTranslateAsync(false, token);
    }
}
