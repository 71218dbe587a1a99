using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Composition;
using App.Translation;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Security;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Modules.CatalogAndUpdates;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

/// <summary>
/// Bundle of state and callbacks handed to the catalog and update views. Every member is required
/// and init-only, so an object initializer that leaves one out does not compile, and nothing can be
/// replaced after construction.
/// </summary>
public sealed class CatalogViewContext {
    public required Dispatcher UiDispatcher { get; init; }

    public required HttpClient Http { get; init; }

    public required JsonFileStore Updater { get; init; }

    public required TranslationHub Translator { get; init; }

    public required SingleItemList ReadOnlyItems { get; init; }

    public required Func<IReadOnlyList<DictionaryCatalogEntry>> GetCatalogEntries { get; init; }

    /// <summary>
    /// Fixed when the context is built. Unlike the Func members, it does not re-read anything
    /// afterwards.
    /// </summary>
    public required string CatalogPath { get; init; }

    /// <summary>
    /// This is a delegate, so it runs on every call and gives the value at that moment, not the
    /// value at construction.
    /// </summary>
    public required Func<string> GetCurrentVersion { get; init; }

    public required Func<string> GetLatestVersion { get; init; }

    public required Func<string> GetReleaseNotes { get; init; }

    public required Func<bool> IsUpdateInstalling { get; init; }

    public required Func<bool> CanCheckForUpdates { get; init; }

    public required Func<bool> HasStagedUpdate { get; init; }

    public required Func<string> GetChannel { get; init; }

    public required Func<object, Style> ResolveStyle { get; init; }

    public required Action<string, ModuleStatusTone> ShowModuleStatus { get; init; }

    public required Action ReloadCatalog { get; init; }

    public required Func<string, bool, Task> InstallDictionaryAsync { get; init; }

    public required Func<DictionaryCatalogEntry, bool, Task> ToggleDictionaryAsync { get; init; }

    public required Action<DictionaryCatalogEntry> SelectCatalogEntry { get; init; }

    public required Func<Task> RefreshCatalogAsync { get; init; }

    public required Action OpenCatalogFolder { get; init; }

    public required Action<bool> SetCatalogBusy { get; init; }

    public required Action CancelDownload { get; init; }

    public required Action PauseDownload { get; init; }

    public required Action<string> ShowCatalogMessage { get; init; }

    public required Action ClearCatalogSelection { get; init; }

    public required Func<string, AppReleaseInfo, (bool HasLocalChange, StagedWindowsUpdate? StagedUpdate)> StageWindowsUpdate { get; init; }

    public required Action<string, AppReleaseInfo> ShowReleaseInfo { get; init; }

    /// <summary>
    /// All four flags come back from one call, so a caller gets them as a set instead of querying
    /// each one separately.
    /// </summary>
    public required Func<string, AppReleaseInfo, RuntimeEntitlementStatus, (bool CanInstall, StagedWindowsUpdate? StagedUpdate, bool ShowDownloadAction, bool ShowInstallAction)> VerifyRelease { get; init; }

    public required Func<string, string, string, bool> ValidateDownloadUrl { get; init; }

    public required Func<Window, int, Func<string, bool, Task<(bool, bool, string)>>, PsnModalResult> ShowPsnModal { get; init; }

    public required Func<string, bool> HasEntitlement { get; init; }

    public required Func<bool> IsSignedInToPsn { get; init; }

    public required Func<bool> IsOnline { get; init; }

    public required Func<bool> IsLoading { get; init; }

    public required Func<Task> SyncEntitlementsAsync { get; init; }
}
