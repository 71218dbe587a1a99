using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Composition;
using App;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Translation;
using RemotePlay.Sessions;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// Context for the main, TV and LAN views. Every member is settable; the binder fills
/// them, and one it leaves unset is null at its first use.
/// </summary>
public sealed class MainViewContext {
    public Dispatcher UiDispatcher { get; set; }

    public HttpClient Http { get; set; }

    public IOcrEngine OcrEngine { get; set; }

    public CompositeDictionary LocalDictionary { get; set; }

    public PronounResolver PronounResolver { get; set; }

    public TranslationMemoryStore TranslationMemory { get; set; }

    public ConversionService HotkeyService { get; set; }

    public GameRegistry Gamepad { get; set; }

    public SubtitleSpeaker SubtitleSpeaker { get; set; }

    /// <summary>
    /// SessionLogPath, UiSettingsPath and BuildChannel are captured once.
    /// </summary>
    public string SessionLogPath { get; set; }

    public string UiSettingsPath { get; set; }

    public string BuildChannel { get; set; }

    /// <summary>
    /// Each provider runs its delegate per call, so successive calls may hand back different
    /// instances.
    /// </summary>
    public Func<ClientHub> LanServerProvider { get; set; }

    public Func<GameSessionTracker> GameIdentifierProvider { get; set; }

    public Func<DeltaSyncClient> DeltaSyncProvider { get; set; }

    public Func<bool> IsWindowLoaded { get; set; }

    public Func<bool> IsWindowVisible { get; set; }

    public Func<double> GetWindowHeight { get; set; }

    public Func<string, object> FindResource { get; set; }

    public Func<bool> HasAnyCloudApiKey { get; set; }

    public Func<string> GetFirstGeminiKey { get; set; }

    public Action RefreshDictionary { get; set; }

    public Func<string, GameGlossary> LoadGlossary { get; set; }

    public Func<string, GameGlossary> LoadDefaultGlossary { get; set; }

    public Action ClearCache { get; set; }

    public Action<bool> SetBusy { get; set; }

    /// <summary>
    /// UpdateContextualVisibility, RefreshContextualVisibility, UpdatePageVisibility and RefreshUi
    /// are all bound to the window's UpdateContextualVisibility.
    /// </summary>
    public Action UpdateContextualVisibility { get; set; }

    public Action<int> SelectEngineIndex { get; set; }

    public Func<int> GetSelectedEngineIndex { get; set; }

    public Action<string> SelectVieNeuQualityTier { get; set; }

    public Func<string> GetVieNeuQualityTier { get; set; }

    public Action<IReadOnlyList<string>> SetDisabledVoiceIds { get; set; }

    public Func<List<string>> GetDisabledVoiceIds { get; set; }

    /// <summary>Bound to the window's UpdateContextualVisibility, like UpdateContextualVisibility.</summary>
    public Action RefreshContextualVisibility { get; set; }

    public Func<string> GetAudioOutputMode { get; set; }

    public Func<bool> GetRouteAudioToTv { get; set; }

    public Action StopPlayback { get; set; }

    public Action<string> SelectSidecarProvider { get; set; }

    public Func<string> GetSidecarProvider { get; set; }

    /// <summary>
    /// The tuple elements are unnamed, so their order is the only contract. It matches
    /// LoadLanSettings, which means a loaded value can be deconstructed and passed straight back.
    /// </summary>
    public Action<bool, string, string, Dictionary<string, PerGameTvLayoutProfile>> SaveLanSettings { get; set; }

    public Func<(bool, string, string, Dictionary<string, PerGameTvLayoutProfile>)> LoadLanSettings { get; set; }

    public Func<string, PerGameTvLayoutProfile> GetTvLayoutForGame { get; set; }

    /// <summary>UpdateTvLabels and RefreshTvLabels are both bound to the TV overlay's UpdateLabels.</summary>
    public Action UpdateTvLabels { get; set; }

    /// <summary>Bound to the TV overlay's UpdateLabels, like UpdateTvLabels.</summary>
    public Action RefreshTvLabels { get; set; }

    public Action SaveTtsOptions { get; set; }

    public Action ApplyApiKeyToggleSettings { get; set; }

    public Action RefreshTvOverlay { get; set; }

    public Action PreviewLayout { get; set; }

    public Action<string, SubtitleNormBoxDto> UpdateSubtitleBox { get; set; }

    public Action<ConnectedTvDeviceInfo> SelectTvDevice { get; set; }

    public Action DisconnectTv { get; set; }

    public Action ConnectTv { get; set; }

    public Action<string> SendTvCommand { get; set; }

    public Func<string, IReadOnlyList<DictionaryCatalogEntry>, DictionaryCatalogEntry> FindDictionaryEntry { get; set; }

    public Func<string> GetDictionaryFilter { get; set; }

    public Action<string> SetDictionaryFilter { get; set; }

    public Action<string> SetDictionaryPath { get; set; }

    public Action ReloadDictionaries { get; set; }

    public Action SaveDictionaries { get; set; }

    public Func<HashSet<string>> GetInstalledSlugs { get; set; }

    public Action<bool> SetAutoStart { get; set; }

    /// <summary>
    /// The two bools are positional. Nothing in the types ties their order to the names in
    /// GetPsnPreferences.
    /// </summary>
    public Action<bool, bool> SetPsnPreferences { get; set; }

    public Func<(bool AutoSwitch, bool PromptDismissedForever)> GetPsnPreferences { get; set; }

    public Action<string> MarkVersionNotified { get; set; }

    public Func<string> GetLastNotifiedVersion { get; set; }

    public Func<bool> IsUpdateAvailable { get; set; }

    public Func<Task> CheckForUpdatesAsync { get; set; }

    public Action InstallUpdate { get; set; }

    /// <summary>Bound to the window's UpdateContextualVisibility, like UpdateContextualVisibility.</summary>
    public Action UpdatePageVisibility { get; set; }

    public Func<bool, Task> ProbePs5StatusAsync { get; set; }

    /// <summary>
    /// The token lets a caller abandon creating the source. The two leading bools are unnamed and
    /// positional.
    /// </summary>
    public Func<bool, bool, CancellationToken, Task<RemotePlaySession>> CreateRemotePlayFrameSourceAsync { get; set; }

    public Func<bool, bool> ShowStartupFaq { get; set; }

    public Func<bool> ShowQuickSetup { get; set; }

    /// <summary>
    /// Both confirmations take four strings, so transposed arguments still compile.
    /// </summary>
    public Func<string, string, string, string, bool> ConfirmDangerous { get; set; }

    public Func<string, string, string, string, bool> Confirm { get; set; }

    public Action HandleFullscreenTransition { get; set; }

    public Action<IReadOnlyList<string>> SetDismissedShowcaseIds { get; set; }

    public Func<List<string>> GetDismissedShowcaseIds { get; set; }

    public Func<Task> RunShowcaseLoopAsync { get; set; }

    // Members the live-session controller uses (filled by the binder like the others).

    /// <summary>The shared API-key pool; live audio leases a Gemini key from it.</summary>
    public RetryAwareKeyRotator KeyPool { get; set; }

    /// <summary>The Gemini key used when the pool has no lease to give.</summary>
    public Func<string> GetDefaultApiKey { get; set; }

    public Func<TranslationService> GetTranslationService { get; set; }

    /// <summary>Label of the chosen source, used as the game-detection target when no window is chosen.</summary>
    public Func<string> GetSourceLabel { get; set; }

    /// <summary>Runs before a capture or live-audio session is built.</summary>
    public Action PrepareSession { get; set; }

    public Action SaveUiSettings { get; set; }

    public Action<string> MarkGameActive { get; set; }

    public Action ClearLog { get; set; }

    /// <summary>Redraws the window's session-dependent parts after a start or a stop.</summary>
    public Action RefreshUi { get; set; }

    public Action RefreshDeviceInfo { get; set; }

    /// <summary>Runs first when a session is torn down.</summary>
    public Action OnSessionStopping { get; set; }

    /// <summary>Sends the licence usage sync once a session ended (when LicenseUnlockClient.CanRefreshLease).</summary>
    public Action RefreshEntitlements { get; set; }

    /// <summary>False refuses a start (the check that the app may translate now).</summary>
    public Func<bool> CanStartSession { get; set; }

    /// <summary>True when the desktop overlay is not to be opened for a player source start.</summary>
    public Func<bool> IsOverlaySuppressed { get; set; }

    public Action ShowDesktopOverlay { get; set; }

    /// <summary>Shows the dialog for a TV whose companion app is too old.</summary>
    public Action<ConnectedTvDeviceInfo> ShowOutdatedTv { get; set; }

    /// <summary>Called with the game id before a dictionary selection is applied.</summary>
    public Action<string> OnDictionarySelecting { get; set; }

    /// <summary>False keeps the current dictionary (the selection is not applied).</summary>
    public Func<bool> CanApplyDictionary { get; set; }

    public Action OnDictionaryApplied { get; set; }

    /// <summary>Receives picked files that are not dictionaries (e.g. a glossary or pronoun guide).</summary>
    public Action<string> ImportOtherFile { get; set; }

    /// <summary>Extra dictionary folders (kept in settings).</summary>
    public DictionaryFolderSet DictionaryFolders { get; set; }

    public Func<SettingsStore> SettingsProvider { get; set; }
}
