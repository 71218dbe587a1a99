using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Capture;
using App.Composition;
using App.Localization;
using App.Services;
using App.Translation;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// Context for the main, TV and LAN views. Every member is required and init-only, so a missing one
/// is a compile error and nothing can be reassigned after construction.
/// </summary>
public sealed class MainViewContext {
    public required Dispatcher UiDispatcher { get; init; }

    public required HttpClient Http { get; init; }

    public required NameResolver AppState { get; init; }

    public required TranslationHub Services { get; init; }

    public required Localizer Storage { get; init; }

    public required SingleItemList ReadOnlyItems { get; init; }

    public required CatalogService Catalog { get; init; }

    public required DownloadService Downloads { get; init; }

    public required SubtitleSpeaker Paths { get; init; }

    /// <summary>
    /// Endpoint, Locale and BuildChannel are captured once. GetCurrentLanguage runs on each call,
    /// so it can differ from Locale later on.
    /// </summary>
    public required string Endpoint { get; init; }

    public required string Locale { get; init; }

    public required string BuildChannel { get; init; }

    /// <summary>
    /// Each provider runs its delegate per call, so successive calls may hand back different
    /// instances.
    /// </summary>
    public required Func<LanServer2> SessionProvider { get; init; }

    public required Func<ProfileService> ProfileProvider { get; init; }

    public required Func<ConfigService> ConfigProvider { get; init; }

    public required Func<bool> IsSignedIn { get; init; }

    public required Func<bool> IsTvConnected { get; init; }

    /// <summary>
    /// Progress is read as a double but written as an int, so a value that was read must be
    /// converted before it is passed to SetProgress.
    /// </summary>
    public required Func<double> GetProgress { get; init; }

    public required Func<string, object> ResolveValue { get; init; }

    public required Func<bool> IsRunning { get; init; }

    public required Func<string> GetCurrentLanguage { get; init; }

    public required Action RefreshDictionary { get; init; }

    public required Func<string, GameGlossary> LoadGlossary { get; init; }

    public required Func<string, GameGlossary> LoadDefaultGlossary { get; init; }

    public required Action ClearCache { get; init; }

    public required Action<bool> SetBusy { get; init; }

    public required Action ShowSettings { get; init; }

    public required Action<int> SetProgress { get; init; }

    public required Func<int> GetSelectedIndex { get; init; }

    public required Action<string> ShowMessage { get; init; }

    public required Func<string> GetInputText { get; init; }

    public required Action<IReadOnlyList<string>> ShowLines { get; init; }

    public required Func<List<string>> GetSelectedLines { get; init; }

    public required Action OpenFolder { get; init; }

    public required Func<string> GetFolderPath { get; init; }

    public required Func<bool> CanPlay { get; init; }

    public required Action StopPlayback { get; init; }

    public required Action<string> Navigate { get; init; }

    public required Func<string> GetPageName { get; init; }

    /// <summary>
    /// The tuple elements are unnamed, so their order is the only contract. It matches
    /// LoadTvLayouts, which means a loaded value can be deconstructed and passed straight back.
    /// </summary>
    public required Action<bool, string, string, Dictionary<string, PerGameTvLayoutProfile>> SaveTvLayouts { get; init; }

    public required Func<(bool, string, string, Dictionary<string, PerGameTvLayoutProfile>)> LoadTvLayouts { get; init; }

    public required Func<string, PerGameTvLayoutProfile> GetTvLayoutForGame { get; init; }

    public required Action RefreshLayout { get; init; }

    public required Action ResetLayout { get; init; }

    public required Action ApplyLayout { get; init; }

    public required Action ExportLayout { get; init; }

    public required Action ImportLayout { get; init; }

    public required Action PreviewLayout { get; init; }

    public required Action<string, SubtitleNormBoxDto> UpdateSubtitleBox { get; init; }

    public required Action<ConnectedTvDeviceInfo> SelectTvDevice { get; init; }

    public required Action DisconnectTv { get; init; }

    public required Action ConnectTv { get; init; }

    public required Action<string> SendTvCommand { get; init; }

    public required Func<string, IReadOnlyList<DictionaryCatalogEntry>, DictionaryCatalogEntry> FindDictionaryEntry { get; init; }

    public required Func<string> GetDictionaryFilter { get; init; }

    public required Action<string> SetDictionaryFilter { get; init; }

    public required Action<string> SetDictionaryPath { get; init; }

    public required Action ReloadDictionaries { get; init; }

    public required Action SaveDictionaries { get; init; }

    public required Func<HashSet<string>> GetEnabledTags { get; init; }

    public required Action<bool> SetAutoStart { get; init; }

    /// <summary>
    /// The two bools are positional. Nothing in the types ties their order to the names in
    /// GetAudioOptions.
    /// </summary>
    public required Action<bool, bool> SetAudioOptions { get; init; }

    public required Func<(bool DeferDetach, bool ReattachOnNewSession)> GetAudioOptions { get; init; }

    public required Action<string> SetLanguage { get; init; }

    public required Func<string> GetThemeName { get; init; }

    public required Func<bool> IsUpdateAvailable { get; init; }

    public required Func<Task> CheckForUpdatesAsync { get; init; }

    public required Action InstallUpdate { get; init; }

    public required Action RestartApp { get; init; }

    public required Func<bool, Task> SetPlaybackAsync { get; init; }

    /// <summary>
    /// The token lets a caller abandon a running translation. The two leading bools are unnamed and
    /// positional.
    /// </summary>
    public required Func<bool, bool, CancellationToken, Task<FrameSource>> RunTranslationAsync { get; init; }

    public required Func<bool, bool> ToggleOption { get; init; }

    public required Func<bool> IsProcessing { get; init; }

    /// <summary>
    /// Both validators take four strings, so transposed arguments still compile.
    /// </summary>
    public required Func<string, string, string, string, bool> ValidateCredentials { get; init; }

    public required Func<string, string, string, string, bool> ValidateEndpoint { get; init; }

    public required Action OpenLogs { get; init; }

    public required Action<IReadOnlyList<string>> ShowWarnings { get; init; }

    public required Func<List<string>> GetWarnings { get; init; }

    public required Func<Task> ClearHistoryAsync { get; init; }
}
