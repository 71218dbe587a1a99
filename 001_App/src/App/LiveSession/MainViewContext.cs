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

    public IOcrEngine AppState { get; set; }

    public CompositeDictionary Services { get; set; }

    public PronounResolver Storage { get; set; }

    public TranslationMemoryStore ReadOnlyItems { get; set; }

    public ConversionService Catalog { get; set; }

    public GameRegistry Downloads { get; set; }

    public SubtitleSpeaker Paths { get; set; }

    /// <summary>
    /// Endpoint, Locale and BuildChannel are captured once. GetCurrentLanguage runs on each call,
    /// so it can differ from Locale later on.
    /// </summary>
    public string Endpoint { get; set; }

    public string Locale { get; set; }

    public string BuildChannel { get; set; }

    /// <summary>
    /// Each provider runs its delegate per call, so successive calls may hand back different
    /// instances.
    /// </summary>
    public Func<ClientHub> SessionProvider { get; set; }

    public Func<GameSessionTracker> ProfileProvider { get; set; }

    public Func<DeltaSyncClient> ConfigProvider { get; set; }

    public Func<bool> IsSignedIn { get; set; }

    public Func<bool> IsTvConnected { get; set; }

    /// <summary>
    /// Progress is read as a double but written as an int, so a value that was read must be
    /// converted before it is passed to SetProgress.
    /// </summary>
    public Func<double> GetProgress { get; set; }

    public Func<string, object> ResolveValue { get; set; }

    public Func<bool> IsRunning { get; set; }

    public Func<string> GetCurrentLanguage { get; set; }

    public Action RefreshDictionary { get; set; }

    public Func<string, GameGlossary> LoadGlossary { get; set; }

    public Func<string, GameGlossary> LoadDefaultGlossary { get; set; }

    public Action ClearCache { get; set; }

    public Action<bool> SetBusy { get; set; }

    public Action ShowSettings { get; set; }

    public Action<int> SetProgress { get; set; }

    public Func<int> GetSelectedIndex { get; set; }

    public Action<string> ShowMessage { get; set; }

    public Func<string> GetInputText { get; set; }

    public Action<IReadOnlyList<string>> ShowLines { get; set; }

    public Func<List<string>> GetSelectedLines { get; set; }

    public Action OpenFolder { get; set; }

    public Func<string> GetFolderPath { get; set; }

    public Func<bool> CanPlay { get; set; }

    public Action StopPlayback { get; set; }

    public Action<string> Navigate { get; set; }

    public Func<string> GetPageName { get; set; }

    /// <summary>
    /// The tuple elements are unnamed, so their order is the only contract. It matches
    /// LoadTvLayouts, which means a loaded value can be deconstructed and passed straight back.
    /// </summary>
    public Action<bool, string, string, Dictionary<string, PerGameTvLayoutProfile>> SaveTvLayouts { get; set; }

    public Func<(bool, string, string, Dictionary<string, PerGameTvLayoutProfile>)> LoadTvLayouts { get; set; }

    public Func<string, PerGameTvLayoutProfile> GetTvLayoutForGame { get; set; }

    public Action RefreshLayout { get; set; }

    public Action ResetLayout { get; set; }

    public Action ApplyLayout { get; set; }

    public Action ExportLayout { get; set; }

    public Action ImportLayout { get; set; }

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

    public Func<HashSet<string>> GetEnabledTags { get; set; }

    public Action<bool> SetAutoStart { get; set; }

    /// <summary>
    /// The two bools are positional. Nothing in the types ties their order to the names in
    /// GetAudioOptions.
    /// </summary>
    public Action<bool, bool> SetAudioOptions { get; set; }

    public Func<(bool DeferDetach, bool ReattachOnNewSession)> GetAudioOptions { get; set; }

    public Action<string> SetLanguage { get; set; }

    public Func<string> GetThemeName { get; set; }

    public Func<bool> IsUpdateAvailable { get; set; }

    public Func<Task> CheckForUpdatesAsync { get; set; }

    public Action InstallUpdate { get; set; }

    public Action RestartApp { get; set; }

    public Func<bool, Task> SetPlaybackAsync { get; set; }

    /// <summary>
    /// The token lets a caller abandon a running translation. The two leading bools are unnamed and
    /// positional.
    /// </summary>
    public Func<bool, bool, CancellationToken, Task<RemotePlaySession>> RunTranslationAsync { get; set; }

    public Func<bool, bool> ToggleOption { get; set; }

    public Func<bool> IsProcessing { get; set; }

    /// <summary>
    /// Both validators take four strings, so transposed arguments still compile.
    /// </summary>
    public Func<string, string, string, string, bool> ValidateCredentials { get; set; }

    public Func<string, string, string, string, bool> ValidateEndpoint { get; set; }

    public Action OpenLogs { get; set; }

    public Action<IReadOnlyList<string>> ShowWarnings { get; set; }

    public Func<List<string>> GetWarnings { get; set; }

    public Func<Task> ClearHistoryAsync { get; set; }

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

    public Action SaveSelection { get; set; }

    public Action<string> MarkGameActive { get; set; }

    public Action ResetStatistics { get; set; }

    /// <summary>Redraws the window's session-dependent parts after a start or a stop.</summary>
    public Action RefreshUi { get; set; }

    public Action UpdateCaptureButtons { get; set; }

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
