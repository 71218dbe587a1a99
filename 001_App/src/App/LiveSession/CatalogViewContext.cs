/*
 * Holds the services, paths and callbacks that the catalog and update views work through. A view
 * reads state such as the selected dictionary path, latest version or game id, and starts work
 * such as a catalog refresh, applying a catalog entry or staging a Windows update, by invoking the
 * delegate the binder set. The class neither checks nor orders the assignments, so each member a
 * view uses must be set before that view runs, and invoking a delegate left null throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Composition;
using App;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Security;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Modules.CatalogAndUpdates;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

/// <summary>
/// Bundle of state and callbacks handed to the catalog and update views. Every member is settable;
/// the binder fills them, and one it leaves unset is null at its first use.
/// </summary>
public sealed class CatalogViewContext {
    public Dispatcher UiDispatcher { get; set; }

    public HttpClient Http { get; set; }

    public JsonFileStore Updater { get; set; }

    public Func<TranslationService> GetTranslationService { get; set; }

    public CompositeDictionary LocalDictionary { get; set; }

    public TranslationMemoryStore TranslationMemory { get; set; }

    public Func<IReadOnlyList<DictionaryCatalogEntry>> GetCatalogEntries { get; set; }

    public string ConfigPath { get; set; }

    public Func<string> GetSelectedDictionaryPath { get; set; }

    public Func<string> GetLatestVersion { get; set; }

    public Func<string> ResolveGameId { get; set; }

    public Func<bool> IsUpdateInstalling { get; set; }

    public Func<bool> IsLoadingUiSettings { get; set; }

    public Func<bool> CanPresentAutoUpdateModal { get; set; }

    public Func<string> GetActiveSourceName { get; set; }

    public Func<object, Style> ResolveStyle { get; set; }

    public Action<string, ModuleStatusTone> ShowModuleStatus { get; set; }

    public Action SaveUiSettings { get; set; }

    public Func<string, bool, Task> RefreshDictionaryCatalogAndLoadAsync { get; set; }

    public Func<DictionaryCatalogEntry, bool, Task> ApplyCatalogEntryAsync { get; set; }

    public Action<DictionaryCatalogEntry> SelectCatalogEntry { get; set; }

    public Func<Task> RefreshCatalogAsync { get; set; }

    public Action SyncOverviewStyle { get; set; }

    public Action<bool> SyncHostAfterGameContextChanged { get; set; }

    public Action RefreshActiveGameStudioRuntime { get; set; }

    public Action NotifyGameIdentifierChanged { get; set; }

    public Action<string> OpenExternalUrl { get; set; }

    public Action UpdateContextualVisibility { get; set; }

    /// <summary>
    /// The named tuple says whether anything changed locally and gives the staged update;
    /// StagedUpdate is nullable, so callers check it before use.
    /// </summary>
    public Func<string, AppReleaseInfo, (bool HasLocalChange, StagedWindowsUpdate? StagedUpdate)> StageWindowsUpdate { get; set; }

    public Action<string, AppReleaseInfo> ShowReleaseInfo { get; set; }

    /// <summary>
    /// Takes the release with a RuntimeEntitlementStatus and returns whether install is possible
    /// plus which of the download and install actions to show.
    /// </summary>
    public Func<string, AppReleaseInfo, RuntimeEntitlementStatus, (bool CanInstall, StagedWindowsUpdate? StagedUpdate, bool ShowDownloadAction, bool ShowInstallAction)> VerifyRelease { get; set; }

    public Func<string, string, string, bool> ConfirmDictionaryDelete { get; set; }

    /// <summary>
    /// Returns a PsnModalResult, whose default None differs from both Confirm and Cancel; the
    /// callback's three-element tuple is unnamed, so order is its contract.
    /// </summary>
    public Func<Window, int, Func<string, bool, Task<(bool, bool, string)>>, PsnModalResult> ShowPsnModal { get; set; }

    public Func<string, bool> HasPairedAccount { get; set; }

    public Func<bool> IsRemotePlayActive { get; set; }

    public Func<bool> IsPs5ModeSelected { get; set; }

    public Func<bool> ConfirmPsnReset { get; set; }

    public Func<Task> RunOnboardingAsync { get; set; }
}
