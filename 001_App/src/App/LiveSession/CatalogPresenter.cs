/*
 * Presents the dictionary catalog, the game-identification panels and the presence connection
 * state on a control panel view, reacting both to user actions and to events raised by a presence
 * service. Catalog work flows from a remote fetch (LoadRemoteCatalogAsync) through a comparison
 * with installed packs (RefreshPackRows) into an observable row list. Downloads and deletes end by
 * rescanning the catalog through the view context and rebuilding those rows. Game changes, whether
 * typed, picked from suggestions or reported by presence, resolve a slug, pick a matching catalog
 * entry or the None option, publish GameSelectedEvent and usually finish with
 * RefreshIdentityPanel. Boolean flags guard against re-entry and against reacting to text and
 * check changes made by the code itself, and presence callbacks are queued onto the context's
 * UiDispatcher before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Composition;
using App.Dictionary;
using App.Media;
using DictionaryCatalog;
using Messaging;
using PronounGuides;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Modules.Catalog;
using PS5Translator.Core.RemotePlay;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Modules.CatalogAndUpdates;

namespace App.LiveSession
{
    /// <summary>
    /// Every control is reached through _view and may be null, so each write is guarded and a
    /// missing control only skips that part of an update.
    /// </summary>
    public sealed class CatalogPresenter
    {
        private readonly EventBus _eventBus;
        private readonly GameSyncCoordinator _dictionaries;
        private readonly PresenceManager _presence;
        private readonly CatalogViewContext _context;
        private readonly ControlPanelView _view;

        /// <summary>
        /// Re-entry guards for the catalog fetch and the delta sync; each is set before the first
        /// await and cleared in a finally block, so a second request while one runs returns at
        /// once.
        /// </summary>
        private bool _isRemoteCatalogLoading;
        private bool _hasLoadedRemoteCatalogOnce;
        private bool _isDeltaSyncRunning;
        /// <summary>
        /// Raised around text and check changes made from code so the matching handlers
        /// (RefreshSearchFocus, RefreshPromptFocus, OnPresenceToggleChanged, OnRemotePlayToggled)
        /// ignore them; each is reset in a finally block.
        /// </summary>
        private bool _suppressSearchTextEvents;
        private bool _suppressRemotePlayToggle;
        private bool _suppressAutoSwitchToggle;
        /// <summary>
        /// _psnPromptDismissedForever stops OnSessionModeChanged from offering the sign-in modal at
        /// all; _psnPromptShown limits that automatic offer to once per presenter, and ShowPsnModal
        /// also sets it.
        /// </summary>
        private bool _psnPromptDismissedForever;
        private bool _psnPromptShown;
        private bool _isPresenceConnecting;
        private volatile bool _isSignedInToPsn;
        /// <summary>
        /// Bound as the ItemsSource of FirstListBox by ApplyCatalogView; RefreshPackRows clears and
        /// refills this same instance rather than replacing it, so one assignment keeps the list in
        /// step.
        /// </summary>
        private readonly ObservableCollection<RemoteDictPackRowVm> _remotePacks = new();
        /// <summary>
        /// Starts as the same looked-up fallback string that RefreshPsnState and
        /// RefreshIdentityPanel store when no game id resolves; the presence service reads it later
        /// through a lambda.
        /// </summary>
        private volatile string _currentGameId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        /// <summary>
        /// Replaced as a whole by RefreshPackRows rather than modified, so IsCoveredGameId always
        /// reads one complete set. The comparer makes lookups ignore case.
        /// </summary>
        private volatile HashSet<string> _catalogCoveredGameIds =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wiring order: the state refresh runs first so _isSignedInToPsn and _currentGameId hold
        /// real values, then the presence service gets lambdas that read those fields on each call,
        /// then presence and bus handlers are attached.
        /// </summary>
        public CatalogPresenter(
            EventBus eventBus,
            GameSyncCoordinator dictionaries,
            PresenceManager presence,
            CatalogViewContext context,
            ControlPanelView view)
        {
            _eventBus = eventBus;
            _dictionaries = dictionaries;
            _presence = presence;
            _context = context;
            _view = view;
            RefreshPsnState();
            _presence.SetOfflineCallbacks(IsCoveredGameId, () => _currentGameId);
            _presence.SetRemotePlayChecks(_context.HasPairedAccount, () => _isSignedInToPsn);
            _presence.SetForeground(_context.IsPs5ModeSelected());
            _presence.SnapshotChanged += OnPresenceSnapshotChanged;
            _presence.GameDetected += OnGameDetected;
            _eventBus.Publish<SessionModeChanged>(OnSessionModeChanged);
            _eventBus.Publish<PresenceRefreshRequested>(OnPresenceRefreshRequested);
        }

        /// <summary>
        /// Reads sign-in state and the current game id from the context. Called off the UI thread
        /// it returns without change, so both fields keep their last values; a null game id is
        /// replaced by the looked-up fallback.
        /// </summary>
        private void RefreshPsnState()
        {
            if (!_context.UiDispatcher.CheckAccess())
            {
                return;
            }

            _isSignedInToPsn = _context.IsRemotePlayActive();
            _currentGameId = _context.ResolveGameId() ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        }

        public bool IsRemoteCatalogLoading => _isRemoteCatalogLoading;

        public bool HasLoadedRemoteCatalogOnce => _hasLoadedRemoteCatalogOnce;

        public bool PsnAutoSwitchEnabled => _presence.AutoSwitchEnabled;

        /// <summary>The PSN presence service, for the window's Remote Play checks.</summary>
        public PresenceManager Presence => _presence;

        public GameSyncCoordinator Dictionaries => _dictionaries;

        public bool PsnPromptDismissedForever => _psnPromptDismissedForever;

        /// <summary>
        /// An entry counts as deletable only with a known kind, a non-blank path and the file on
        /// disk; the unload button is then enabled and the delete button shown, otherwise disabled
        /// and collapsed. A missing combo box or a selection that is not a catalog entry counts as
        /// not deletable.
        /// </summary>
        public void UpdatePlayButtonState()
        {
            var entry = _view.FirstComboBox?.SelectedItem as DictionaryCatalogEntry;
            bool canDelete = entry != null
                && entry.Kind != DictionaryFileKind.Unknown
                && !string.IsNullOrWhiteSpace(entry.FilePath)
                && File.Exists(entry.FilePath);
            if (_view.UnloadActiveDictionaryButton != null)
            {
                _view.UnloadActiveDictionaryButton.IsEnabled = canDelete;
            }
            if (_view.DeleteActiveDictionaryButton != null)
            {
                _view.DeleteActiveDictionaryButton.Visibility = canDelete ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The task is discarded, so a failure in the rescan is not observed here. No path is
        /// passed for selection.
        /// </summary>
        public void ReloadCatalog()
        {
            _ = _context.RefreshDictionaryCatalogAndLoadAsync(null, false);
        }

        public void RemoveGameEntry(string gameId)
        {
            _dictionaries.ResetSyncedSlugs();
        }

        /// <summary>
        /// Synced slugs are reset first, then the None option is selected in the view and applied,
        /// and only after that apply has finished is the info status shown.
        /// </summary>
        public async Task ClearSelectionAsync()
        {
            _dictionaries.ResetSyncedSlugs();
            _context.SelectCatalogEntry(DictionaryCatalogEntry.NoneOption);
            await _context.ApplyCatalogEntryAsync(DictionaryCatalogEntry.NoneOption, true);
            _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2724, 86407, 104, -969337683), ModuleStatusTone.Info);
        }

        /// <summary>
        /// Switches the view to the connection radio and the second tab, shows the first stack
        /// panel, and fetches the remote catalog only when no fetch has succeeded yet and none is
        /// running.
        /// </summary>
        public async Task ResetRemotePlayAsync()
        {
            if (_view.SidebarConnectionRadio != null)
            {
                _view.SidebarConnectionRadio.IsChecked = true;
            }
            if (_view.SecondRadioButton != null)
            {
                _view.SecondRadioButton.IsChecked = true;
            }
            if (_view.FirstStackPanel != null)
            {
                _view.FirstStackPanel.Visibility = Visibility.Visible;
            }
            if (!_hasLoadedRemoteCatalogOnce && !_isRemoteCatalogLoading)
            {
                await LoadRemoteCatalogAsync(false);
            }
        }

        /// <summary>
        /// Unlike ResetRemotePlayAsync it always asks for a fetch; LoadRemoteCatalogAsync itself
        /// returns at once if one is already running.
        /// </summary>
        public async Task ShowPresenceIndicatorAsync()
        {
            if (_view.SecondRadioButton != null)
            {
                _view.SecondRadioButton.IsChecked = true;
            }
            if (_view.FirstStackPanel != null)
            {
                _view.FirstStackPanel.Visibility = Visibility.Visible;
            }
            await LoadRemoteCatalogAsync(false);
        }

        /// <summary>
        /// Creates the storage folder before launching so the shell command has an existing target,
        /// then starts the looked-up program with the folder placed between two copies of the same
        /// looked-up string. Any failure, in creating the folder or starting the process, becomes a
        /// warning status with the exception message.
        /// </summary>
        public void OpenDictionaryFolder()
        {
            try
            {
                string folder = GameSyncCoordinator.GetStorageDirectory();
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(
                    EmbeddedResourceStore.Lookup(2305, 67789, 12, -290705495),
                    EmbeddedResourceStore.Lookup(653, 20536, 1, -236936535) + folder + EmbeddedResourceStore.Lookup(653, 20536, 1, -236936535))
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2647, 83754, 42, -1972451339) + ex.Message, ModuleStatusTone.Warning);
            }
        }

        /// <summary>
        /// Fetches the remote catalog one request at a time. With silent true a failed fetch
        /// updates only the inline text and dot, not the module status. Exceptions from the fetch
        /// are not caught here; the finally block still clears the flag and re-enables the button
        /// before they reach the caller.
        /// </summary>
        public async Task LoadRemoteCatalogAsync(bool silent)
        {
            if (_isRemoteCatalogLoading)
            {
                return;
            }

            _isRemoteCatalogLoading = true;
            SetCatalogLoadingVisual(true);
            try
            {
                // No progress reporter and the default token are passed, so this fetch cannot be
                // cancelled from here.
                var result = await RemoteDictionaryService.FetchCatalogAsync(_context.Http, null, default);
                ApplyCatalogFetchResult(result, silent);
            }
            finally
            {
                _isRemoteCatalogLoading = false;
                SetCatalogLoadingVisual(false);
            }
        }

        /// <summary>
        /// Only the loading state sets the dot and text; with false it just re-enables the check
        /// button and leaves the dot and text to ApplyCatalogFetchResult.
        /// </summary>
        private void SetCatalogLoadingVisual(bool loading)
        {
            if (_view.CheckRemoteDictionariesButton != null)
            {
                _view.CheckRemoteDictionariesButton.IsEnabled = !loading;
            }
            if (loading)
            {
                _view.FirstEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
                if (_view.SecondTextBlock != null)
                {
                    _view.SecondTextBlock.Text = EmbeddedResourceStore.Lookup(2648, 83796, 57, -536195223);
                }
            }
        }

        /// <summary>
        /// The result message is always written inline. On failure the dot takes another looked-up
        /// brush key and the existing rows and _hasLoadedRemoteCatalogOnce stay as they were; on
        /// success the flag is set before the rows are rebuilt.
        /// </summary>
        private void ApplyCatalogFetchResult(RemoteDictionaryCatalogFetchResult result, bool silent)
        {
            if (_view.SecondTextBlock != null)
            {
                _view.SecondTextBlock.Text = result.Message;
            }
            if (!result.Success)
            {
                _view.FirstEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
                if (!silent)
                {
                    _context.ShowModuleStatus(result.Message, ModuleStatusTone.Warning);
                }
                return;
            }

            _hasLoadedRemoteCatalogOnce = true;
            RefreshPackRows(result.Packs);
        }

        /// <summary>
        /// Rebuilds the pack rows by comparing remote packs with the catalog entries and the
        /// installed-pack records in the storage folder. Passing null reuses the Remote pack of
        /// each current row, so installed state is re-checked after a download or delete without a
        /// new network fetch.
        /// </summary>
        public void RefreshPackRows(IReadOnlyList<RemoteDictionaryPack> freshRemotePacks = null)
        {
            // ToList materializes the old rows' packs before _remotePacks.Clear below; a deferred
            // query would read the already emptied list and the rebuilt list would be empty.
            IReadOnlyList<RemoteDictionaryPack> remotePacks = freshRemotePacks ?? _remotePacks.Select(row => row.Remote).ToList();
            var installed = RemoteDictionaryService.LoadInstalledPacks(GameSyncCoordinator.GetStorageDirectory());
            var comparisons = RemoteDictionaryService.ComparePacks(remotePacks, _context.GetCatalogEntries(), installed);
            _remotePacks.Clear();
            for (int i = 0; i < comparisons.Count; i++)
            {
                _remotePacks.Add(new RemoteDictPackRowVm(comparisons[i]));
            }
            // Recomputed after the rows are filled, because BuildInstalledSlugSet reads the GameId
            // of each row in _remotePacks.
            _catalogCoveredGameIds = BuildInstalledSlugSet();
            ApplyCatalogView(_dictionaries.SummarizePacks(comparisons));
        }

        /// <summary>
        /// Pushes the pack summary into the view: the empty-list text shows only when there are no
        /// rows, and the status text, dot brush and tab header all come from the summary.
        /// </summary>
        private void ApplyCatalogView(DictionaryPackSummary state)
        {
            if (_view.FirstListBox != null && _view.FirstListBox.ItemsSource != _remotePacks)
            {
                _view.FirstListBox.ItemsSource = _remotePacks;
            }
            if (_view.FirstTextBlock != null)
            {
                _view.FirstTextBlock.Visibility = _remotePacks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_view.SecondTextBlock != null)
            {
                _view.SecondTextBlock.Text = state.StatusText;
            }
            _view.FirstEllipse?.SetResourceReference(Shape.FillProperty, state.StatusBrushKey);
            if (_view.SecondRadioButton != null)
            {
                _view.SecondRadioButton.Content = state.StoreTabHeader;
            }
            // A pill text shows the second button with that text, but only when both controls
            // exist; if either is missing the button keeps its previous visibility. No pill text
            // collapses the button.
            if (state.HeaderPillText != null)
            {
                if (_view.SecondButton != null && _view.ThirdTextBlock != null)
                {
                    _view.ThirdTextBlock.Text = state.HeaderPillText;
                    _view.SecondButton.Visibility = Visibility.Visible;
                }
            }
            else if (_view.SecondButton != null)
            {
                _view.SecondButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Downloads one remote pack into the storage folder. A row already downloading is ignored,
        /// so repeated clicks start one download. The row's flag and label are reset in the finally
        /// block whether the install succeeds or fails.
        /// </summary>
        public async Task DownloadPackAsync(RemoteDictPackRowVm row)
        {
            if (row.IsDownloading)
            {
                return;
            }

            row.IsDownloading = true;
            row.DownloadProgressLabel = EmbeddedResourceStore.Lookup(2715, 86002, 14, -1311049189);
            string folder = GameSyncCoordinator.GetStorageDirectory();
            string previousPath = _context.GetSelectedDictionaryPath();
            // Worked out before the download starts, because afterwards the current path may no
            // longer name the old file. It is true when the active file has the pack's file name
            // (ignoring case), or when GetLatestVersion equals the row's GameId. hadNoPrevious
            // feeds the same choice in PickSelectedPath.
            bool replacesActive = !string.IsNullOrWhiteSpace(previousPath)
                && (string.Equals(System.IO.Path.GetFileName(previousPath), row.FileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_context.GetLatestVersion(), row.GameId, StringComparison.OrdinalIgnoreCase));
            bool hadNoPrevious = string.IsNullOrWhiteSpace(previousPath);
            try
            {
                try
                {
                    // Progress<T> posts each report to the synchronization context captured here,
                    // so UpdateDownloadProgress writes the row label on that context.
                    var progress = new Progress<FileDownloadProgress>(p => UpdateDownloadProgress(row, p));
                    // When the pack replaces the active file, the loaded entries and pooled
                    // connections are dropped before the download writes into the folder.
                    if (replacesActive)
                    {
                        ReleaseActiveDictionary();
                    }
                    var record = await RemoteDictionaryService.DownloadPackAsync(_context.Http, row.Remote, folder, progress, default);
                    await CompletePackInstallAsync(row, record, replacesActive, hadNoPrevious, previousPath);
                }
                catch (Exception ex)
                {
                    _context.ShowModuleStatus(
                        EmbeddedResourceStore.Lookup(2716, 86016, 21, -1530577203) + row.DisplayName + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + ex.Message,
                        ModuleStatusTone.Error);
                    // After a failure the previous dictionary is loaded again, but only if it was
                    // released above and its file still exists; otherwise the error status is the
                    // only effect.
                    if (replacesActive && !string.IsNullOrWhiteSpace(previousPath) && File.Exists(previousPath))
                    {
                        await _context.RefreshDictionaryCatalogAndLoadAsync(previousPath, false);
                    }
                }
            }
            finally
            {
                row.IsDownloading = false;
                row.DownloadProgressLabel = string.Empty;
            }
        }

        /// <summary>
        /// With no total size, or a total of zero or less, the label shows the bytes received so
        /// far; otherwise it shows Percent formatted with a looked-up format string between two
        /// looked-up texts. Example: TotalBytes null with 1,048,576 bytes received gives the first
        /// looked-up text followed by FormatBytes of that count.
        /// </summary>
        private static void UpdateDownloadProgress(RemoteDictPackRowVm row, FileDownloadProgress progress)
        {
            long? total = progress.TotalBytes;
            string label;
            if (!total.HasValue || total.GetValueOrDefault() <= 0L)
            {
                label = EmbeddedResourceStore.Lookup(2707, 85867, 11, -1283838069) + DictionaryCatalogEntry.FormatBytes(progress.BytesReceived);
            }
            else
            {
                label = EmbeddedResourceStore.Lookup(690, 22766, 12, -1872551749)
                    + progress.Percent.ToString(EmbeddedResourceStore.Lookup(77, 2216, 2, -478692251))
                    + EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763);
            }
            row.DownloadProgressLabel = label;
        }

        /// <summary>
        /// Finishes an install in two catalog passes. The first rescan, with no path, makes the
        /// newly written file appear as a catalog entry; PickSelectedPath then chooses a path from
        /// replacesActive, hadNoPrevious, the previous path and the new file; the second rescan
        /// selects it. Rows are then re-compared, an install event is published and a success
        /// status names the pack and its version.
        /// </summary>
        private async Task CompletePackInstallAsync(RemoteDictPackRowVm row, InstalledDictionaryPackRecord record, bool replacesActive, bool hadNoPrevious, string previousSelectedPath)
        {
            await _context.RefreshDictionaryCatalogAndLoadAsync(null, false);
            string pathToSelect = GameSyncCoordinator.PickSelectedPath(replacesActive, hadNoPrevious, previousSelectedPath, record.FilePath);
            await _context.RefreshDictionaryCatalogAndLoadAsync(pathToSelect, false);
            RefreshPackRows(null);
            _eventBus.Publish(new DictionaryPackInstalledEvent(row.GameId, row.DisplayName, record.FilePath, row.Remote.Version));
            _context.ShowModuleStatus(
                $"{EmbeddedResourceStore.Lookup(2713, 85963, 36, -551238789)}{row.DisplayName}{EmbeddedResourceStore.Lookup(2714, 85999, 3, -1979257569)}{row.Remote.Version}{EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979)}",
                ModuleStatusTone.Success);
        }

        /// <summary>
        /// Uses the same entry checks as UpdatePlayButtonState except the file-exists test, which
        /// ReplaceDictionaryFileAsync makes itself.
        /// </summary>
        public async Task DeleteSelectedDictionaryAsync()
        {
            var entry = _view.FirstComboBox?.SelectedItem as DictionaryCatalogEntry;
            if (entry == null || entry.Kind == DictionaryFileKind.Unknown || string.IsNullOrWhiteSpace(entry.FilePath))
            {
                return;
            }

            await ReplaceDictionaryFileAsync(entry.DisplayName, entry.FilePath);
        }

        /// <summary>
        /// A row with no local file has nothing to delete and is ignored.
        /// </summary>
        public async Task DeletePackFileAsync(RemoteDictPackRowVm row)
        {
            if (string.IsNullOrWhiteSpace(row.LocalFilePath))
            {
                return;
            }

            await ReplaceDictionaryFileAsync(row.DisplayName, row.LocalFilePath);
        }

        /// <summary>
        /// Deletes a dictionary file after confirmation. A file already gone is not an error: the
        /// catalog is rescanned keeping the current selection and the rows are re-compared. A
        /// declined confirmation returns with nothing changed.
        /// </summary>
        public async Task ReplaceDictionaryFileAsync(string displayName, string filePath)
        {
            string currentPath = _context.GetSelectedDictionaryPath();
            if (!File.Exists(filePath))
            {
                await _context.RefreshDictionaryCatalogAndLoadAsync(currentPath, false);
                RefreshPackRows(null);
                return;
            }

            string sizeText = DescribeFileSize(filePath);
            if (!_context.ConfirmDictionaryDelete(displayName, System.IO.Path.GetFileName(filePath), sizeText))
            {
                return;
            }

            // Full paths are compared ignoring case, so a relative and an absolute path to the
            // same file both count as the active dictionary.
            bool wasActive = !string.IsNullOrWhiteSpace(currentPath)
                && string.Equals(System.IO.Path.GetFullPath(currentPath), System.IO.Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase);
            if (wasActive)
            {
                ReleaseActiveDictionary();
            }

            string folder = GameSyncCoordinator.GetStorageDirectory();
            // The delete runs on the thread pool; the await resumes on the captured context before
            // FinishDeleteAsync touches the view.
            var result = await Task.Run(() => RemoteDictionaryService.DeletePack(filePath, folder, null));
            await FinishDeleteAsync(displayName, filePath, currentPath, wasActive, result);
        }

        /// <summary>
        /// Size text for the confirm dialog. A file whose length cannot be read counts as 0 bytes.
        /// Without companion files only the file size is shown; with them the total comes first,
        /// then the file and companion sizes between looked-up texts. Example: a 10,000,000-byte
        /// file with 2,000,000 companion bytes gives FormatBytes of 12,000,000, then of 10,000,000,
        /// then of 2,000,000.
        /// </summary>
        private string DescribeFileSize(string filePath)
        {
            long fileSize = 0L;
            try
            {
                fileSize = new FileInfo(filePath).Length;
            }
            catch
            {
            }

            long companionSize = DictionaryCompanionFiles.GetTotalSize(filePath, null);
            long totalSize = fileSize + companionSize;
            if (companionSize <= 0L)
            {
                return DictionaryCatalogEntry.FormatBytes(fileSize);
            }

            return DictionaryCatalogEntry.FormatBytes(totalSize)
                + EmbeddedResourceStore.Lookup(2651, 83887, 8, -1296829971)
                + DictionaryCatalogEntry.FormatBytes(fileSize)
                + EmbeddedResourceStore.Lookup(2649, 83853, 14, -1526720031)
                + DictionaryCatalogEntry.FormatBytes(companionSize)
                + EmbeddedResourceStore.Lookup(2650, 83867, 20, -1738937227);
        }

        /// <summary>
        /// On failure an error status is shown and, if the file was active and still exists, it is
        /// loaded again, because ReplaceDictionaryFileAsync had released it. On success an event is
        /// published and the catalog rescanned: with the active file gone no path is passed,
        /// otherwise the earlier selection is kept.
        /// </summary>
        private async Task FinishDeleteAsync(string displayName, string filePath, string previousSelectedPath, bool wasActive, DictionaryDeleteResult result)
        {
            if (!result.Success)
            {
                _context.ShowModuleStatus(result.Message, ModuleStatusTone.Error);
                if (wasActive && File.Exists(filePath))
                {
                    await _context.RefreshDictionaryCatalogAndLoadAsync(filePath, false);
                }
                return;
            }

            _context.ShowModuleStatus(
                EmbeddedResourceStore.Lookup(2708, 85878, 19, -538998043) + displayName + EmbeddedResourceStore.Lookup(89, 2437, 2, -69339069) + result.Message,
                ModuleStatusTone.Success);
            _eventBus.Publish(new DictionaryDeletedEvent(displayName, filePath, wasActive));
            string nextPath = wasActive ? null : previousSelectedPath;
            await _context.RefreshDictionaryCatalogAndLoadAsync(nextPath, false);
            // Rows are re-compared only once a remote fetch has succeeded.
            if (_hasLoadedRemoteCatalogOnce)
            {
                RefreshPackRows(null);
            }
        }

        /// <summary>
        /// Drops every entry of the loaded local dictionary and clears the SQLite connection pools;
        /// called before a file that may be the active dictionary is replaced or deleted.
        /// </summary>
        private void ReleaseActiveDictionary()
        {
            _context.LocalDictionary.ClearAll();
            SqliteDictionary.ClearConnectionPools();
        }

        /// <summary>
        /// Collects the GameId of every current pack row, skipping blank ones; the comparer makes
        /// ids that differ only in case count once. Feeds the covered-id set, the suggestion
        /// builder and SelectGame's status choice.
        /// </summary>
        public HashSet<string> BuildInstalledSlugSet()
        {
            var slugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _remotePacks.Count; i++)
            {
                string gameId = _remotePacks[i].GameId;
                if (!string.IsNullOrWhiteSpace(gameId))
                {
                    slugs.Add(gameId);
                }
            }
            return slugs;
        }

        /// <summary>
        /// When TrySetLayoutSlug returns true the overview style is synced to match; otherwise
        /// nothing else happens.
        /// </summary>
        public void NotifyIfInstalled(string slug)
        {
            if (_dictionaries.TrySetLayoutSlug(slug))
            {
                _context.SyncOverviewStyle();
            }
        }

        /// <summary>
        /// Resolves the current game and moves the catalog selection to match. identity holds slug,
        /// title and source in Item1 to Item3. The early returns skip the
        /// SyncHostAfterGameContextChanged and RefreshIdentityPanel calls at the end.
        /// </summary>
        public void ApplyGameIdentification()
        {
            string currentGameId = _context.ResolveGameId();
            var identity = _dictionaries.GameIdentifier.ResolveGameIdentity(currentGameId);
            // Empties the manual search box before identification, unless a manual slug is set or
            // the user is typing in it.
            ClearSearchIfIdle();
            bool busy = false;
            // A resolved slug that KnownGameCatalog ignores skips all selection work: it is
            // removed from the auto-synced record and the method goes on to the host sync and
            // panel refresh with busy false.
            if (!KnownGameCatalog.IsIgnoredTitle(identity.Item1))
            {
                bool registered = _dictionaries.TrySetLayoutSlug(identity.Item1);
                if (registered)
                {
                    _context.SyncOverviewStyle();
                }
                _dictionaries.GameIdentifier.RestoreRecentSlugs(identity.Item1, identity.Item2);
                // Runs when the current id is the overridden dictionary game id but identification
                // now resolves a different slug.
                if (!KnownGameCatalog.IsIgnoredTitle(currentGameId)
                    && string.Equals(currentGameId, _dictionaries.GameIdentifier.OverriddenDictionaryGameId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(currentGameId, identity.Item1, StringComparison.OrdinalIgnoreCase))
                {
                    string title = identity.Item2 ?? identity.Item1;
                    string previousTitle = KnownGameCatalog.ResolveTitle(currentGameId) ?? currentGameId;
                    _dictionaries.TryRecordAutoSync(identity.Item1, identity.Item3, EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039));
                    // Looks for an installed dictionary for the resolved slug; the override is
                    // cleared whether or not one is found.
                    var entry = _dictionaries.ResolveInstalledDictionary(identity.Item1, EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039), _context.GetCatalogEntries(), null);
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.FilePath))
                    {
                        _dictionaries.GameIdentifier.ClearOverriddenDictionaryGameId();
                        string entryGameId = !string.IsNullOrWhiteSpace(entry.GameId) ? entry.GameId : identity.Item1;
                        var preset = ResolvePreset(entryGameId, title);
                        _context.SelectCatalogEntry(entry);
                        // Not awaited, so the method goes on while the entry loads;
                        // ApplyEntryAsync shows its own status when loading finishes.
                        _ = ApplyEntryAsync(entry, title, preset);
                        _eventBus.Publish(new GameSelectedEvent(identity.Item1, title, identity.Item3 ?? string.Empty, registered));
                        return;
                    }

                    // The preset result is discarded here; the None option is applied in the
                    // background and busy is set for the final SyncHostAfterGameContextChanged
                    // call.
                    ResolvePreset(identity.Item1, title);
                    _context.SelectCatalogEntry(DictionaryCatalogEntry.NoneOption);
                    _ = _context.ApplyCatalogEntryAsync(DictionaryCatalogEntry.NoneOption, true);
                    _dictionaries.GameIdentifier.ClearOverriddenDictionaryGameId();
                    busy = true;
                    _eventBus.Publish(new GameSelectedEvent(identity.Item1, title, identity.Item3 ?? string.Empty, registered));
                    _context.ShowModuleStatus(
                        $"{EmbeddedResourceStore.Lookup(2652, 83895, 31, -275082243)}{title}{EmbeddedResourceStore.Lookup(2653, 83926, 30, -1181320971)}{previousTitle}{EmbeddedResourceStore.Lookup(2654, 83956, 15, -1566302079)}",
                        ModuleStatusTone.Success);
                }
                else
                {
                    _eventBus.Publish(new GameSelectedEvent(identity.Item1, identity.Item2 ?? identity.Item1, identity.Item3 ?? string.Empty, registered));
                    // The installed entry is looked for only when TryRecordAutoSync returns true.
                    // Otherwise the event is the only effect.
                    if (_dictionaries.TryRecordAutoSync(identity.Item1, identity.Item3, currentGameId))
                    {
                        if (TrySelectInstalledEntry(identity.Item1, identity.Item2 ?? identity.Item1))
                        {
                            return;
                        }
                        ResolvePreset(identity.Item1, identity.Item2 ?? identity.Item1);
                        busy = true;
                        // Settings are saved only while IsUpdateInstalling returns true.
                        if (_context.IsUpdateInstalling())
                        {
                            _context.SaveUiSettings();
                        }
                    }
                }
            }
            else
            {
                _dictionaries.ClearAutoSyncedSlug(identity.Item1);
            }

            // busy is true only on the two paths that looked for an installed entry and found
            // none.
            _context.SyncHostAfterGameContextChanged(busy);
            RefreshIdentityPanel();
        }

        /// <summary>
        /// The box is emptied only when no manual slug is set and it holds text but lacks keyboard
        /// focus, so text being typed is never cleared. The prompt box is left alone.
        /// </summary>
        private void ClearSearchIfIdle()
        {
            if (!string.IsNullOrWhiteSpace(_dictionaries.GameIdentifier.ManualSlug))
            {
                return;
            }

            var searchBox = _view.ManualGameInputBox;
            if (searchBox != null && !searchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(searchBox.Text))
            {
                SetSearchText(true, string.Empty, false);
            }
        }

        /// <summary>
        /// Looks up an installed dictionary and, when it has a file path, selects it and starts
        /// applying it with the preset for the entry's own GameId, falling back to the slug.
        /// Returns false when no such entry exists, leaving the selection unchanged.
        /// </summary>
        private bool TrySelectInstalledEntry(string slug, string title)
        {
            var entry = _dictionaries.ResolveInstalledDictionary(slug, _context.ResolveGameId(), _context.GetCatalogEntries(), null);
            if (entry == null || string.IsNullOrWhiteSpace(entry.FilePath))
            {
                return false;
            }

            string entryGameId = !string.IsNullOrWhiteSpace(entry.GameId) ? entry.GameId : slug;
            var preset = ResolvePreset(entryGameId, title);
            _context.SelectCatalogEntry(entry);
            _ = ApplyEntryAsync(entry, title, preset);
            return true;
        }

        /// <summary>
        /// Redraws the identity area from the current game id: the manual-game area collapses when
        /// a game is known, the status banner is rebuilt, the manual card is updated only without a
        /// game, then delta indicators and the prompt banner follow. It also stores the id in
        /// _currentGameId for the presence callbacks.
        /// </summary>
        public void RefreshIdentityPanel()
        {
            string gameId = _context.ResolveGameId();
            bool hasGame = !KnownGameCatalog.IsIgnoredTitle(gameId);
            _currentGameId = gameId ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
            var identity = _dictionaries.GameIdentifier.ResolveGameIdentity(gameId);
            if (_view.SecondStackPanel != null)
            {
                _view.SecondStackPanel.Visibility = hasGame ? Visibility.Collapsed : Visibility.Visible;
            }
            UpdateGameStatus(gameId, hasGame);
            if (!hasGame)
            {
                UpdateManualGameCard(identity.Item1, identity.Item2, identity.Item3);
            }
            RefreshDeltaIndicators();
            UpdatePromptBanner(hasGame, identity.Item1, identity.Item2, identity.Item3);
        }

        /// <summary>
        /// The banner is built before the control check, so BuildSyncStatusBanner still runs when
        /// the controls are missing. Dot and text share the banner's brush key; a bold warning
        /// switches the text to SemiBold.
        /// </summary>
        private void UpdateGameStatus(string gameId, bool hasGame)
        {
            var status = _dictionaries.BuildSyncStatusBanner(gameId, hasGame, _context.GetActiveSourceName());
            if (_view.SecondEllipse == null || _view.FifthTextBlock == null)
            {
                return;
            }

            _view.SecondEllipse.SetResourceReference(Shape.FillProperty, status.BrushKey);
            _view.FifthTextBlock.SetResourceReference(TextBlock.ForegroundProperty, status.BrushKey);
            _view.FifthTextBlock.Text = status.Message;
            _view.FifthTextBlock.FontWeight = status.IsBoldWarning ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// The hint text takes the first true case in this order: source unresolved, automatic (a
        /// placeholder source with a game), the single looked-up special source, then the default;
        /// the clear button uses the same order without the special case. Without a game, or with a
        /// null title, both title texts fall back to looked-up strings.
        /// </summary>
        private void UpdateManualGameCard(string slug, string title, string source)
        {
            bool hasGame = !KnownGameCatalog.IsIgnoredTitle(slug) && !string.IsNullOrWhiteSpace(title);
            bool isAutomatic = hasGame && GameSessionTracker.IsPlaceholderSlug(source);
            bool isSpecialSource = string.Equals(source, EmbeddedResourceStore.Lookup(2661, 84176, 15, -1980095363), StringComparison.OrdinalIgnoreCase);
            bool isFromPsn = GameSessionTracker.IsUnresolvedSlug(source);
            _view.FifthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            if (_view.FourthStackPanel != null)
            {
                _view.FourthStackPanel.Visibility = hasGame ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_view.ThirdStackPanel != null)
            {
                _view.ThirdStackPanel.Visibility = isAutomatic ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_view.EleventhTextBlock != null)
            {
                _view.EleventhTextBlock.Visibility = isAutomatic ? Visibility.Collapsed : Visibility.Visible;
            }
            UpdateRemotePlayVisibility();
            if (hasGame && title != null)
            {
                if (_view.FourthTextBlock != null)
                {
                    _view.FourthTextBlock.Text = EmbeddedResourceStore.Lookup(2656, 83987, 71, -244782941) + title;
                }
                if (_view.SixthTextBlock != null)
                {
                    _view.SixthTextBlock.Text = title;
                }
            }
            else
            {
                if (_view.FourthTextBlock != null)
                {
                    _view.FourthTextBlock.Text = EmbeddedResourceStore.Lookup(2657, 84058, 85, -2097404711);
                }
                if (_view.SixthTextBlock != null)
                {
                    _view.SixthTextBlock.Text = EmbeddedResourceStore.Lookup(2655, 83971, 16, -493682573);
                }
            }
            if (_view.TwelfthTextBlock != null)
            {
                _view.TwelfthTextBlock.Text = isFromPsn
                    ? EmbeddedResourceStore.Lookup(2666, 84300, 31, -1791992005) + title + EmbeddedResourceStore.Lookup(2667, 84331, 22, -1802533351)
                    : isAutomatic
                        ? EmbeddedResourceStore.Lookup(2664, 84251, 28, -1302917609) + title + EmbeddedResourceStore.Lookup(2665, 84279, 21, -209388121)
                        : isSpecialSource
                            ? EmbeddedResourceStore.Lookup(2663, 84222, 29, -1422611643) + title
                            : EmbeddedResourceStore.Lookup(2662, 84191, 31, -91223397) + title;
            }
            if (_view.ClearManualGameButton != null)
            {
                _view.ClearManualGameButton.Visibility = Visibility.Visible;
                _view.ClearManualGameButton.Content = isFromPsn
                    ? EmbeddedResourceStore.Lookup(2660, 84165, 11, -267812367)
                    : isAutomatic
                        ? EmbeddedResourceStore.Lookup(2659, 84152, 13, -854008953)
                        : EmbeddedResourceStore.Lookup(2658, 84143, 9, -118873047);
            }
        }

        /// <summary>
        /// Placeholders show only while their input box is empty. The delta dot takes one brush key
        /// when there are delta dictionaries and another otherwise, but the text is written only
        /// when the count is above zero. Example: 2 dictionaries with 1500 entries writes 2, then
        /// 1500 formatted with the looked-up format, between looked-up texts.
        /// </summary>
        private void RefreshDeltaIndicators()
        {
            if (_view.ManualGamePlaceholderText != null && _view.ManualGameInputBox != null)
            {
                _view.ManualGamePlaceholderText.Visibility = string.IsNullOrEmpty(_view.ManualGameInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_view.PromptGamePlaceholderText != null && _view.PromptGameInputBox != null)
            {
                _view.PromptGamePlaceholderText.Visibility = string.IsNullOrEmpty(_view.PromptGameInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
            int deltaDictionaries = _context.LocalDictionary.DeltaDictionaryCount;
            int deltaEntries = _context.LocalDictionary.DeltaEntryCount;
            if (_view.SeventhEllipse != null && _view.SixteenthTextBlock != null)
            {
                _view.SeventhEllipse.SetResourceReference(
                    Shape.FillProperty,
                    deltaDictionaries > 0
                        ? EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291)
                        : EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539));
                if (deltaDictionaries > 0)
                {
                    _view.SixteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2350, 69975, 11, -268525849)
                        + deltaDictionaries
                        + EmbeddedResourceStore.Lookup(2668, 84353, 25, -1642555807)
                        + deltaEntries.ToString(EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301))
                        + EmbeddedResourceStore.Lookup(2669, 84378, 20, -302697667);
                }
            }
        }

        /// <summary>
        /// Shows at most one banner, in priority order: undo when the last auto switch can be
        /// undone; a pending prompt with the looked-up reason, even when a game is known; the auto
        /// banner when no game is known, no prompt is pending, the source is a placeholder with a
        /// title and it was not dismissed; then any pending prompt without a game. Otherwise the
        /// banner collapses.
        /// </summary>
        private void UpdatePromptBanner(bool hasGame, string slug, string title, string source)
        {
            if (_view.FirstBorder == null)
            {
                return;
            }

            var snapshot = _presence.GetSnapshot();
            if (snapshot.CanUndoLastAutoSwitch)
            {
                ShowUndoBanner(snapshot.UndoBannerTitle);
                return;
            }

            var pending = _dictionaries.GameIdentifier.PendingPrompt;
            if (pending != null && pending.Reason == EmbeddedResourceStore.Lookup(2670, 84398, 20, -1723493437))
            {
                ShowPrompt(pending);
                return;
            }

            // With a game known, prompt stays null here, so only the special-reason prompt above
            // can appear.
            var prompt = !hasGame ? pending : null;
            if (!hasGame
                && prompt == null
                && GameSessionTracker.IsPlaceholderSlug(source)
                && !string.IsNullOrWhiteSpace(title)
                && !_dictionaries.GameIdentifier.IsAutoBannerDismissedForCurrentGame)
            {
                ShowAutoBanner(title);
                return;
            }

            if (prompt == null)
            {
                _view.FirstBorder.Visibility = Visibility.Collapsed;
                return;
            }

            ShowPrompt(prompt);
        }

        /// <summary>
        /// Undo variant: reject button visible with looked-up text, dismiss button restyled when
        /// ResolveStyle finds the looked-up style, the second border and both wrap panels hidden,
        /// and the title appended to a looked-up heading.
        /// </summary>
        private void ShowUndoBanner(string title)
        {
            _view.FirstBorder.Visibility = Visibility.Visible;
            _view.SixthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            if (_view.RejectAutoGameButton != null)
            {
                _view.RejectAutoGameButton.Content = EmbeddedResourceStore.Lookup(2671, 84418, 10, -575521711);
                _view.RejectAutoGameButton.Visibility = Visibility.Visible;
            }
            if (_view.DismissGamePromptButton != null)
            {
                _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(2673, 84518, 16, -483070143);
                var style = _context.ResolveStyle(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759));
                if (style != null)
                {
                    _view.DismissGamePromptButton.Style = style;
                }
            }
            if (_view.SecondBorder != null)
            {
                _view.SecondBorder.Visibility = Visibility.Collapsed;
            }
            if (_view.FirstWrapPanel != null)
            {
                _view.FirstWrapPanel.Visibility = Visibility.Collapsed;
            }
            if (_view.SecondWrapPanel != null)
            {
                _view.SecondWrapPanel.Visibility = Visibility.Collapsed;
            }
            if (_view.ThirteenthTextBlock != null)
            {
                _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2674, 84534, 18, -96354247) + title;
            }
            if (_view.FourteenthTextBlock != null)
            {
                _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2672, 84428, 90, -977617505);
            }
        }

        /// <summary>
        /// Same layout as ShowUndoBanner; only the reject button text, the heading prefix and the
        /// body text differ.
        /// </summary>
        private void ShowAutoBanner(string title)
        {
            _view.FirstBorder.Visibility = Visibility.Visible;
            _view.SixthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            if (_view.RejectAutoGameButton != null)
            {
                _view.RejectAutoGameButton.Content = EmbeddedResourceStore.Lookup(2659, 84152, 13, -854008953);
                _view.RejectAutoGameButton.Visibility = Visibility.Visible;
            }
            if (_view.DismissGamePromptButton != null)
            {
                _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(2673, 84518, 16, -483070143);
                var style = _context.ResolveStyle(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759));
                if (style != null)
                {
                    _view.DismissGamePromptButton.Style = style;
                }
            }
            if (_view.SecondBorder != null)
            {
                _view.SecondBorder.Visibility = Visibility.Collapsed;
            }
            if (_view.FirstWrapPanel != null)
            {
                _view.FirstWrapPanel.Visibility = Visibility.Collapsed;
            }
            if (_view.SecondWrapPanel != null)
            {
                _view.SecondWrapPanel.Visibility = Visibility.Collapsed;
            }
            if (_view.ThirteenthTextBlock != null)
            {
                _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2664, 84251, 28, -1302917609) + title;
            }
            if (_view.FourteenthTextBlock != null)
            {
                _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2675, 84552, 144, -976087731);
            }
        }

        /// <summary>
        /// Hides the reject button, gives the dismiss button the default Button style and shows the
        /// second border. The reason string and the candidate count set the flags below, which
        /// choose the texts and whether the first candidate button is highlighted.
        /// </summary>
        private void ShowPrompt(GameIdentificationPromptDto prompt)
        {
            _view.FirstBorder.Visibility = Visibility.Visible;
            _view.SixthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
            if (_view.RejectAutoGameButton != null)
            {
                _view.RejectAutoGameButton.Visibility = Visibility.Collapsed;
            }
            if (_view.DismissGamePromptButton != null)
            {
                _view.DismissGamePromptButton.Style = _context.ResolveStyle(typeof(Button));
            }
            if (_view.SecondBorder != null)
            {
                _view.SecondBorder.Visibility = Visibility.Visible;
            }

            // Example: the first looked-up reason with two candidates makes isSingleMatch and
            // hasCandidates true; the second reason with none makes noCandidates true; the first
            // reason with none leaves all three false, and unless isOtherReason is true the
            // default texts apply.
            bool isSingleMatch = string.Equals(prompt.Reason, EmbeddedResourceStore.Lookup(2670, 84398, 20, -1723493437), StringComparison.OrdinalIgnoreCase)
                && prompt.Candidates.Count > 0;
            if (_view.SecondWrapPanel != null)
            {
                _view.SecondWrapPanel.Visibility = isSingleMatch ? Visibility.Collapsed : Visibility.Visible;
            }
            UpdatePromptVisibility(prompt);
            bool hasCandidates = (isSingleMatch || string.Equals(prompt.Reason, EmbeddedResourceStore.Lookup(2676, 84696, 6, -1169054581), StringComparison.OrdinalIgnoreCase))
                && prompt.Candidates.Count > 0;
            bool noCandidates = string.Equals(prompt.Reason, EmbeddedResourceStore.Lookup(2676, 84696, 6, -1169054581), StringComparison.OrdinalIgnoreCase)
                && prompt.Candidates.Count == 0;
            bool isOtherReason = string.Equals(prompt.Reason, EmbeddedResourceStore.Lookup(2677, 84702, 13, -1650516569), StringComparison.OrdinalIgnoreCase);
            ApplyPromptTexts(prompt, isSingleMatch, hasCandidates, noCandidates, isOtherReason);
            BuildCandidateButtons(prompt.Candidates, hasCandidates);
        }

        /// <summary>
        /// Texts follow the first true flag: single match, candidates, no candidates, other reason,
        /// then default. The first two return early; the rest reach the final style step for the
        /// confirm button. With candidates and a PreviousTitle, the heading is a looked-up prefix,
        /// a looked-up joiner with the previous title, another looked-up piece, the first
        /// candidate's title and a final looked-up piece.
        /// </summary>
        private void ApplyPromptTexts(GameIdentificationPromptDto prompt, bool isSingleMatch, bool hasCandidates, bool noCandidates, bool isOtherReason)
        {
            if (isSingleMatch)
            {
                var candidate = prompt.Candidates[0];
                if (_view.ThirteenthTextBlock != null)
                {
                    _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2678, 84715, 36, -487179041) + candidate.Title;
                }
                if (_view.FourteenthTextBlock != null)
                {
                    _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2679, 84751, 97, -1318475205);
                }
                if (_view.DismissGamePromptButton != null)
                {
                    _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(209, 6570, 8, -748992537);
                }
                return;
            }

            if (hasCandidates)
            {
                var candidate = prompt.Candidates[0];
                string previous = !string.IsNullOrWhiteSpace(prompt.PreviousTitle)
                    ? EmbeddedResourceStore.Lookup(2680, 84848, 6, -376932089) + prompt.PreviousTitle
                    : string.Empty;
                if (_view.ThirteenthTextBlock != null)
                {
                    _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2681, 84854, 29, -1709148763)
                        + previous
                        + EmbeddedResourceStore.Lookup(2682, 84883, 6, -1339528677)
                        + candidate.Title
                        + EmbeddedResourceStore.Lookup(2683, 84889, 1, -1617145845);
                }
                if (_view.FourteenthTextBlock != null)
                {
                    _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2684, 84890, 115, -1350319793);
                }
                if (_view.DismissGamePromptButton != null)
                {
                    _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(209, 6570, 8, -748992537);
                }
                if (_view.ConfirmPromptGameButton != null)
                {
                    // This path returns early, so ConfirmPromptGameButton gets the default button
                    // style here instead of the accent one set at the end.
                    _view.ConfirmPromptGameButton.Style = _context.ResolveStyle(typeof(Button));
                }
                return;
            }

            if (noCandidates)
            {
                string previous = !string.IsNullOrWhiteSpace(prompt.PreviousTitle)
                    ? EmbeddedResourceStore.Lookup(2680, 84848, 6, -376932089) + prompt.PreviousTitle
                    : string.Empty;
                if (_view.ThirteenthTextBlock != null)
                {
                    _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2681, 84854, 29, -1709148763) + previous + EmbeddedResourceStore.Lookup(2685, 85005, 55, -150846867);
                }
                if (_view.FourteenthTextBlock != null)
                {
                    _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2686, 85060, 104, -454727195);
                }
                if (_view.DismissGamePromptButton != null)
                {
                    _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(209, 6570, 8, -748992537);
                }
            }
            else if (isOtherReason)
            {
                if (_view.ThirteenthTextBlock != null)
                {
                    _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2687, 85164, 41, -1216289329);
                }
                if (_view.FourteenthTextBlock != null)
                {
                    _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(2688, 85205, 98, -1293616027);
                }
                if (_view.DismissGamePromptButton != null)
                {
                    _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(22, 747, 6, -1046221447);
                }
            }
            else
            {
                if (_view.ThirteenthTextBlock != null)
                {
                    _view.ThirteenthTextBlock.Text = EmbeddedResourceStore.Lookup(347, 11521, 34, -1417758989);
                }
                if (_view.FourteenthTextBlock != null)
                {
                    _view.FourteenthTextBlock.Text = EmbeddedResourceStore.Lookup(348, 11555, 119, -125234171);
                }
                if (_view.DismissGamePromptButton != null)
                {
                    _view.DismissGamePromptButton.Content = EmbeddedResourceStore.Lookup(2689, 85303, 20, -514264043);
                }
            }

            if (_view.ConfirmPromptGameButton != null)
            {
                var style = _context.ResolveStyle(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759));
                if (style != null)
                {
                    _view.ConfirmPromptGameButton.Style = style;
                }
            }
        }

        /// <summary>
        /// Children are cleared first so buttons from an earlier prompt go away, then at most three
        /// are added. Each button carries its slug in Tag for OnCandidateClick. With highlightFirst
        /// only the first gets the looked-up prefix, padding 13 instead of 12 and the looked-up
        /// style. The panel collapses when no button was added.
        /// </summary>
        private void BuildCandidateButtons(IReadOnlyList<GameCandidateDto> candidates, bool highlightFirst)
        {
            if (_view.FirstWrapPanel == null)
            {
                return;
            }

            _view.FirstWrapPanel.Children.Clear();
            int count = 0;
            foreach (var candidate in candidates.Take(3))
            {
                string onlineSuffix = candidate.HasOnlinePack ? EmbeddedResourceStore.Lookup(2690, 85323, 15, -1679217069) : string.Empty;
                bool isPrimary = highlightFirst && count == 0;
                string label = isPrimary
                    ? EmbeddedResourceStore.Lookup(2691, 85338, 14, -1566792723) + candidate.Title + onlineSuffix
                    : candidate.Title + onlineSuffix;
                var button = new Button
                {
                    Height = 32d,
                    Padding = new Thickness(isPrimary ? 13 : 12, 0d, isPrimary ? 13 : 12, 0d),
                    Margin = new Thickness(0d, 0d, 8d, 6d),
                    Content = label,
                    Tag = candidate.Slug
                };
                if (isPrimary)
                {
                    var style = _context.ResolveStyle(EmbeddedResourceStore.Lookup(96, 2751, 18, -1302302759));
                    if (style != null)
                    {
                        button.Style = style;
                    }
                }
                button.Click += OnCandidateClick;
                _view.FirstWrapPanel.Children.Add(button);
                count++;
            }
            _view.FirstWrapPanel.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Selects the clicked candidate's slug as if it had been typed; any other sender, or a Tag
        /// that is not a string, is ignored.
        /// </summary>
        private void OnCandidateClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string slug)
            {
                SelectGame(slug);
            }
        }

        /// <summary>
        /// The popup opens only when there is at least one match, and the selection is reset to -1
        /// so a later Enter without arrow keys selects the typed text rather than a suggestion.
        /// </summary>
        public void RefreshAutocomplete(TextBox searchBox, Popup popup, ListBox list)
        {
            if (searchBox == null || popup == null || list == null)
            {
                return;
            }

            var matches = _dictionaries.BuildGameSuggestions(searchBox.Text, _context.GetCatalogEntries(), BuildInstalledSlugSet());
            var items = new List<GameSuggestion>(matches.Count);
            for (int i = 0; i < matches.Count; i++)
            {
                items.Add(new GameSuggestion(matches[i].Slug, matches[i].Title, matches[i].MetaBadge));
            }
            list.ItemsSource = items;
            popup.IsOpen = items.Count > 0;
            list.SelectedIndex = -1;
        }

        /// <summary>
        /// Both checkboxes change with the suppress flag raised, so OnPresenceToggleChanged returns
        /// at once while they change.
        /// </summary>
        public void SetRemotePlayToggles(bool enabled)
        {
            _suppressRemotePlayToggle = true;
            try
            {
                if (_view.SecondCheckBox != null)
                {
                    _view.SecondCheckBox.IsChecked = enabled;
                }
                if (_view.ThirdCheckBox != null)
                {
                    _view.ThirdCheckBox.IsChecked = enabled;
                }
            }
            finally
            {
                _suppressRemotePlayToggle = false;
            }
        }

        /// <summary>
        /// Ignored while the toggles are being set from code or while IsLoadingUiSettings returns
        /// true. The change is applied only while IsUpdateInstalling returns true.
        /// </summary>
        public void OnPresenceToggleChanged(object sender)
        {
            if (_suppressRemotePlayToggle || _context.IsLoadingUiSettings())
            {
                return;
            }

            // Only a CheckBox that is unchecked (false) counts as disabled; an indeterminate box
            // or a sender of another type counts as enabled. The value is then mirrored to both
            // checkboxes.
            bool enabled = !(sender is CheckBox checkBox && checkBox.IsChecked == false);
            if (!_context.IsUpdateInstalling())
            {
                return;
            }

            SetRemotePlayToggles(enabled);
            _context.SaveUiSettings();
        }

        /// <summary>
        /// The checked state of SecondCheckBox is passed along; an indeterminate or missing box
        /// counts as false.
        /// </summary>
        private PronounChoice ResolvePreset(string gameId, string title)
        {
            var checkBox = _view.SecondCheckBox;
            bool useRemotePlay = checkBox != null && checkBox.IsChecked.GetValueOrDefault();
            return _dictionaries.ResolvePerGameStyle(useRemotePlay, _context.ConfigPath, gameId, title);
        }

        /// <summary>
        /// Confirms a typed query or slug as the current game. When it cannot be confirmed the
        /// session is reset, both search boxes are cleared and a warning is shown.
        /// </summary>
        public void SelectGame(string query)
        {
            string slug = null;
            string title = null;
            if (!_dictionaries.GameIdentifier.TryConfirmManualGame(query, out slug, out title))
            {
                _dictionaries.GameIdentifier.ResetSession();
                SetSearchText(true, string.Empty, true);
                _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2693, 85370, 73, -941406367), ModuleStatusTone.Warning);
                return;
            }

            _presence.ClearAll();
            CloseGamePopups();
            string currentGameId = _context.ResolveGameId();
            // The override is cleared only when a different, non-ignored game is current, so
            // re-selecting the same game keeps it.
            if (!KnownGameCatalog.IsIgnoredTitle(currentGameId) && !string.Equals(currentGameId, slug, StringComparison.OrdinalIgnoreCase))
            {
                _dictionaries.GameIdentifier.ClearOverriddenDictionaryGameId();
            }
            // Writes the confirmed title into the manual box and clears the prompt box under the
            // suppress flag, so autocomplete does not reopen from these changes.
            SetSearchText(true, title, true);
            _eventBus.Publish(new GameSelectedEvent(slug, title, EmbeddedResourceStore.Lookup(2694, 85443, 14, -1625620165), false));

            var entry = DictionaryCatalogLoader.FindEntry(_context.GetCatalogEntries(), slug);
            // With an installed file on disk the entry is selected and applied in the background
            // with the preset for the entry's own GameId, and the method returns before the
            // status, panel refresh and settings save below.
            if (entry != null && !string.IsNullOrWhiteSpace(entry.FilePath) && File.Exists(entry.FilePath))
            {
                _presence.ClearAll();
                string entryGameId = !string.IsNullOrWhiteSpace(entry.GameId) ? entry.GameId : slug;
                var entryPreset = ResolvePreset(entryGameId, title);
                _context.SelectCatalogEntry(entry);
                _ = ApplyEntryAsync(entry, title, entryPreset);
                return;
            }

            // Without a usable file the None option is applied, and the status ends with one of
            // two looked-up endings chosen by whether the slug appears in BuildInstalledSlugSet.
            var preset = ResolvePreset(slug, title);
            string presetLabel = preset != null ? EmbeddedResourceStore.Lookup(2692, 85352, 18, -221598015) + preset.Label : string.Empty;
            bool wasInstalled = BuildInstalledSlugSet().Contains(slug);
            _context.SelectCatalogEntry(DictionaryCatalogEntry.NoneOption);
            _ = _context.ApplyCatalogEntryAsync(DictionaryCatalogEntry.NoneOption, true);
            _context.SyncHostAfterGameContextChanged(true);
            _context.ShowModuleStatus(
                wasInstalled
                    ? EmbeddedResourceStore.Lookup(2695, 85457, 30, -566912831) + title + presetLabel + EmbeddedResourceStore.Lookup(2696, 85487, 40, -1503131803)
                    : EmbeddedResourceStore.Lookup(2695, 85457, 30, -566912831) + title + presetLabel + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
                ModuleStatusTone.Success);
            RefreshIdentityPanel();
            _context.SaveUiSettings();
        }

        /// <summary>
        /// setFirst writes text into the manual box and clearSecond empties the prompt box; the
        /// flag keeps RefreshSearchFocus and RefreshPromptFocus from opening autocomplete while
        /// these assignments run.
        /// </summary>
        private void SetSearchText(bool setFirst, string text, bool clearSecond)
        {
            _suppressSearchTextEvents = true;
            try
            {
                if (setFirst && _view.ManualGameInputBox != null)
                {
                    _view.ManualGameInputBox.Text = text;
                }
                if (clearSecond && _view.PromptGameInputBox != null)
                {
                    _view.PromptGameInputBox.Text = string.Empty;
                }
            }
            finally
            {
                _suppressSearchTextEvents = false;
            }
        }

        /// <summary>
        /// The entry is fully applied before EntryCount is read, so the count in the status belongs
        /// to the newly loaded dictionary. The preset part is empty when no preset was passed.
        /// </summary>
        private async Task ApplyEntryAsync(DictionaryCatalogEntry entry, string title, PronounChoice appliedPreset = null)
        {
            string presetLabel = appliedPreset != null
                ? EmbeddedResourceStore.Lookup(2692, 85352, 18, -221598015) + appliedPreset.Label
                : string.Empty;
            await _context.ApplyCatalogEntryAsync(entry, true);
            _context.RefreshActiveGameStudioRuntime();
            _context.ShowModuleStatus(
                EmbeddedResourceStore.Lookup(2709, 85897, 19, -1570036977)
                    + title
                    + EmbeddedResourceStore.Lookup(2710, 85916, 23, -1750617193)
                    + _context.LocalDictionary.EntryCount.ToString(EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301))
                    + EmbeddedResourceStore.Lookup(2711, 85939, 6, -1972116585)
                    + presetLabel
                    + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
                ModuleStatusTone.Success);
        }

        /// <summary>
        /// Closes both suggestion popups; missing popups are skipped.
        /// </summary>
        public void CloseGamePopups()
        {
            if (_view.ManualGameAutocompletePopup != null)
            {
                _view.ManualGameAutocompletePopup.IsOpen = false;
            }
            if (_view.PromptGameAutocompletePopup != null)
            {
                _view.PromptGameAutocompletePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Closes each open popup whose text box the mouse is not over; a popup whose box is under
        /// the pointer stays open.
        /// </summary>
        public void CloseSearchPopupsIfUnfocused()
        {
            var popup = _view.ManualGameAutocompletePopup;
            if (popup != null && popup.IsOpen)
            {
                var searchBox = _view.ManualGameInputBox;
                if (searchBox != null && !searchBox.IsMouseOver)
                {
                    _view.ManualGameAutocompletePopup.IsOpen = false;
                }
            }

            popup = _view.PromptGameAutocompletePopup;
            if (popup != null && popup.IsOpen)
            {
                var searchBox = _view.PromptGameInputBox;
                if (searchBox != null && !searchBox.IsMouseOver)
                {
                    _view.PromptGameAutocompletePopup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Same as CloseSearchPopupsIfUnfocused, but tests the pointer against each suggestion list
        /// rather than the text box.
        /// </summary>
        public void CloseSuggestionPopupsIfUnfocused()
        {
            var popup = _view.ManualGameAutocompletePopup;
            if (popup != null && popup.IsOpen)
            {
                var list = _view.ManualGameAutocompleteList;
                if (list != null && !list.IsMouseOver)
                {
                    _view.ManualGameAutocompletePopup.IsOpen = false;
                }
            }

            popup = _view.PromptGameAutocompletePopup;
            if (popup != null && popup.IsOpen)
            {
                var list = _view.PromptGameAutocompleteList;
                if (list != null && !list.IsMouseOver)
                {
                    _view.PromptGameAutocompletePopup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Hides SecondCheckBox when GameSyncCoordinator.AppState returns true. A trimmed query of
        /// two or more characters is tested directly; a shorter one falls back to the identified
        /// slug, which must not be an ignored title. Example: a single typed letter tests the
        /// identified game, not the letter.
        /// </summary>
        public void UpdateRemotePlayVisibility()
        {
            if (_view.SecondCheckBox == null)
            {
                return;
            }

            string query = _view.ManualGameInputBox?.Text?.Trim() ?? string.Empty;
            var identity = _dictionaries.GameIdentifier.ResolveGameIdentity(_context.ResolveGameId());
            bool isKnown = query.Length >= 2
                ? GameSyncCoordinator.AppState(query)
                : !KnownGameCatalog.IsIgnoredTitle(identity.Item1) && GameSyncCoordinator.AppState(identity.Item1);
            _view.SecondCheckBox.Visibility = isKnown ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Same rule for ThirdCheckBox and the prompt box, except that a short query falls back to
        /// the slug of the prompt's first candidate; a null prompt or no candidates counts as not
        /// known, so the box is shown.
        /// </summary>
        public void UpdatePromptVisibility(GameIdentificationPromptDto prompt)
        {
            if (_view.ThirdCheckBox == null)
            {
                return;
            }

            string query = _view.PromptGameInputBox?.Text?.Trim() ?? string.Empty;
            bool isKnown;
            if (query.Length < 2)
            {
                var candidates = prompt?.Candidates;
                isKnown = candidates != null && candidates.Count > 0 && GameSyncCoordinator.AppState(prompt.Candidates[0].Slug);
            }
            else
            {
                isKnown = GameSyncCoordinator.AppState(query);
            }
            _view.ThirdCheckBox.Visibility = isKnown ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Placeholder and checkbox visibility are always updated; autocomplete is refreshed only
        /// for user typing: not while settings load, not during SetSearchText, and only while the
        /// box has keyboard focus.
        /// </summary>
        public void RefreshSearchFocus()
        {
            if (_view.ManualGamePlaceholderText != null && _view.ManualGameInputBox != null)
            {
                _view.ManualGamePlaceholderText.Visibility = string.IsNullOrEmpty(_view.ManualGameInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateRemotePlayVisibility();
            if (_context.IsLoadingUiSettings() || _suppressSearchTextEvents)
            {
                return;
            }

            var searchBox = _view.ManualGameInputBox;
            if (searchBox != null && searchBox.IsKeyboardFocusWithin)
            {
                RefreshAutocomplete(_view.ManualGameInputBox, _view.ManualGameAutocompletePopup, _view.ManualGameAutocompleteList);
            }
        }

        /// <summary>
        /// Prompt-box counterpart of RefreshSearchFocus, using the pending prompt for the checkbox
        /// rule.
        /// </summary>
        public void RefreshPromptFocus()
        {
            if (_view.PromptGamePlaceholderText != null && _view.PromptGameInputBox != null)
            {
                _view.PromptGamePlaceholderText.Visibility = string.IsNullOrEmpty(_view.PromptGameInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdatePromptVisibility(_dictionaries.GameIdentifier.PendingPrompt);
            if (_context.IsLoadingUiSettings() || _suppressSearchTextEvents)
            {
                return;
            }

            var searchBox = _view.PromptGameInputBox;
            if (searchBox != null && searchBox.IsKeyboardFocusWithin)
            {
                RefreshAutocomplete(_view.PromptGameInputBox, _view.PromptGameAutocompletePopup, _view.PromptGameAutocompleteList);
            }
        }

        /// <summary>
        /// Walks up from the clicked element to the enclosing ListBoxItem. Content elements such as
        /// a Run are not visuals, so their logical Parent is followed, because
        /// VisualTreeHelper.GetParent accepts only visuals. Setting Handled makes later handlers of
        /// the same routed event skip it.
        /// </summary>
        public void OnSuggestionMouseDown(MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            while (source != null && source is not ListBoxItem)
            {
                source = source is FrameworkContentElement contentElement
                    ? contentElement.Parent
                    : VisualTreeHelper.GetParent(source);
            }

            if (source is ListBoxItem item && item.DataContext is GameSuggestion suggestion)
            {
                e.Handled = true;
                SelectGame(suggestion.Slug);
            }
        }

        /// <summary>
        /// Up and Down move the highlight; Escape closes an open popup and is consumed only then;
        /// Tab closes the popup but stays unhandled so focus still moves; Enter selects the
        /// highlighted suggestion when the popup is open, or else the raw text. Other keys pass
        /// through.
        /// </summary>
        public void OnSearchKeyDown(KeyEventArgs e, TextBox searchBox, Popup popup, ListBox list)
        {
            if (searchBox == null || popup == null || list == null)
            {
                return;
            }

            var key = e.Key;
            bool isArrow = key == Key.Up || key == Key.Down;
            if (isArrow)
            {
                MoveSuggestionSelection(e.Key == Key.Down, searchBox, popup, list);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (popup.IsOpen)
                {
                    popup.IsOpen = false;
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Tab)
            {
                popup.IsOpen = false;
                return;
            }

            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            if (popup.IsOpen && list.SelectedItem is GameSuggestion suggestion)
            {
                SelectGame(suggestion.Slug);
                return;
            }

            SelectGame(searchBox.Text);
        }

        /// <summary>
        /// Opens the suggestions first when the popup is closed, then moves the highlight with
        /// wrap-around. Example with 5 items: Down from 4 gives (4+1) % 5 = 0, Up from 0 gives 4,
        /// and from -1 Down gives 0 while Up gives 4.
        /// </summary>
        private void MoveSuggestionSelection(bool down, TextBox searchBox, Popup popup, ListBox list)
        {
            if (!popup.IsOpen)
            {
                RefreshAutocomplete(searchBox, popup, list);
            }
            if (list.Items.Count == 0)
            {
                return;
            }

            if (down)
            {
                list.SelectedIndex = list.SelectedIndex < 0 ? 0 : (list.SelectedIndex + 1) % list.Items.Count;
            }
            else
            {
                list.SelectedIndex = list.SelectedIndex <= 0 ? list.Items.Count - 1 : list.SelectedIndex - 1;
            }
            // Keeps the new highlight in view in a long list.
            list.ScrollIntoView(list.SelectedItem);
        }

        /// <summary>
        /// If presence can undo a title match, the earlier dictionary path is restored in the
        /// background and nothing else runs. Otherwise the auto game is rejected; when that fails,
        /// only the panel is refreshed and an info status shown.
        /// </summary>
        public void RunCatalogUpdate(bool focusSecondSearch)
        {
            string previousPath = null;
            if (_presence.TryUndoTitleMatch(out previousPath))
            {
                _ = SelectByPathAsync(previousPath);
                _context.SyncHostAfterGameContextChanged(true);
                return;
            }

            string nextSlug = null;
            IReadOnlyList<BundledGameKnowledgeEntry> alternatives = null;
            if (!_dictionaries.GameIdentifier.TryRejectAutoGame(out nextSlug, out alternatives))
            {
                RefreshIdentityPanel();
                _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2700, 85613, 82, -252274199), ModuleStatusTone.Info);
                return;
            }

            SetSearchText(true, string.Empty, true);
            _context.SyncHostAfterGameContextChanged(false);
            // The title falls back from the catalog title to the slug, then to a looked-up string
            // when both are null.
            string title = KnownGameCatalog.ResolveTitle(nextSlug) ?? nextSlug ?? EmbeddedResourceStore.Lookup(2697, 85527, 4, -1216642235);
            _context.ShowModuleStatus(
                EmbeddedResourceStore.Lookup(2698, 85531, 30, -1732384543) + title + EmbeddedResourceStore.Lookup(2699, 85561, 52, -1262454865),
                ModuleStatusTone.Info);
            RefreshIdentityPanel();
            // Focus is queued on the dispatcher rather than set now, so it runs after the current
            // work, including the RefreshIdentityPanel call, has finished.
            _context.UiDispatcher.BeginInvoke(new Action(() => FocusSearchField(focusSecondSearch)));
        }

        /// <summary>
        /// Prefers the prompt box when asked and visible, otherwise the manual box if visible;
        /// whichever gets focus also has its suggestions refreshed. If neither is visible nothing
        /// happens.
        /// </summary>
        private void FocusSearchField(bool focusSecondSearch)
        {
            if (focusSecondSearch)
            {
                var secondBox = _view.PromptGameInputBox;
                if (secondBox != null && secondBox.IsVisible)
                {
                    _view.PromptGameInputBox.Focus();
                    RefreshAutocomplete(_view.PromptGameInputBox, _view.PromptGameAutocompletePopup, _view.PromptGameAutocompleteList);
                    return;
                }
            }

            var firstBox = _view.ManualGameInputBox;
            if (firstBox != null && firstBox.IsVisible)
            {
                _view.ManualGameInputBox.Focus();
                RefreshAutocomplete(_view.ManualGameInputBox, _view.ManualGameAutocompletePopup, _view.ManualGameAutocompleteList);
            }
        }

        /// <summary>
        /// A game from a placeholder source is undone like a rejected auto game; any other game is
        /// cleared: presence and session state are reset, the manual box is emptied and settings
        /// are saved.
        /// </summary>
        public void ResetGameSelection()
        {
            if (GameSessionTracker.IsPlaceholderSlug(_dictionaries.GameIdentifier.ResolveGameIdentity(_context.ResolveGameId()).Item3))
            {
                RunCatalogUpdate(false);
                return;
            }

            _presence.ClearAll();
            _dictionaries.GameIdentifier.ResetSession();
            SetSearchText(true, string.Empty, false);
            _context.SyncHostAfterGameContextChanged(false);
            _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2701, 85695, 38, -1351950603), ModuleStatusTone.Info);
            RefreshIdentityPanel();
            _context.SaveUiSettings();
        }

        /// <summary>
        /// Dismisses whatever UpdatePromptBanner shows, in the same priority: undo clears presence
        /// pending state; the special-reason prompt clears the active key and the prompt; the auto
        /// banner (no prompt, placeholder source) is dismissed for this game; anything else
        /// dismisses the prompt. Each path ends with a panel refresh.
        /// </summary>
        public void ReevaluatePrompt()
        {
            if (_presence.GetSnapshot().CanUndoLastAutoSwitch)
            {
                _presence.ClearPendingState();
                RefreshIdentityPanel();
                return;
            }

            var pending = _dictionaries.GameIdentifier.PendingPrompt;
            if (pending != null && pending.Reason == EmbeddedResourceStore.Lookup(2670, 84398, 20, -1723493437))
            {
                _presence.ClearActiveKey();
                _dictionaries.GameIdentifier.DismissPrompt();
                RefreshIdentityPanel();
                return;
            }

            if (_dictionaries.GameIdentifier.PendingPrompt == null)
            {
                var identity = _dictionaries.GameIdentifier.ResolveGameIdentity(_context.ResolveGameId());
                if (GameSessionTracker.IsPlaceholderSlug(identity.Item3))
                {
                    _dictionaries.GameIdentifier.DismissAutoBanner();
                    RefreshIdentityPanel();
                    return;
                }
            }

            _dictionaries.GameIdentifier.DismissPrompt();
            RefreshIdentityPanel();
        }

        /// <summary>
        /// Stores the flag and the auto-switch state, then mirrors the state into the checkbox
        /// under the suppress flag so OnRemotePlayToggled does not treat it as a user change.
        /// </summary>
        public void SetPromptDismissed(bool presenceEnabled, bool dismissedForever)
        {
            _psnPromptDismissedForever = dismissedForever;
            _presence.SetAutoSwitchEnabled(presenceEnabled);
            _suppressAutoSwitchToggle = true;
            try
            {
                if (_view.PsnPresenceAutoSwitchCheck != null)
                {
                    _view.PsnPresenceAutoSwitchCheck.IsChecked = presenceEnabled;
                }
            }
            finally
            {
                _suppressAutoSwitchToggle = false;
            }
        }

        /// <summary>
        /// Exceptions from the refresh are swallowed, so a failed refresh leaves the view as it
        /// was; a successful snapshot is applied through the UI dispatcher.
        /// </summary>
        public async Task ReloadSnapshotAsync()
        {
            try
            {
                var snapshot = await _presence.RefreshSnapshotAsync(default);
                _context.UiDispatcher.BeginInvoke(new Action(() => ApplyPresenceSnapshot(snapshot)));
            }
            catch
            {
            }
        }

        public void StopPsnPolling()
        {
            _presence.CancelRefresh();
        }

        /// <summary>
        /// The stored sign-in state and game id are refreshed first so the loop starts from current
        /// values, then the foreground flag is set and the loop started.
        /// </summary>
        public void ReloadAndRefresh()
        {
            RefreshPsnState();
            _presence.SetForeground(_context.IsPs5ModeSelected());
            _presence.StartRefreshLoop();
        }

        public void SetPsnAutoSwitch(bool enabled)
        {
            _presence.SetAutoSwitchEnabled(enabled);
        }

        public void CancelPendingOperations()
        {
            _ = _presence.GetCachedPresenceAsync(default);
        }

        public void CheckRemotePlayToggle()
        {
            if (_view.SidebarConnectionRadio != null)
            {
                _view.SidebarConnectionRadio.IsChecked = true;
            }
        }

        /// <summary>
        /// Opens the modal in mode 0 with SignInAsync as its sign-in step; the view is refreshed
        /// only when the modal confirms.
        /// </summary>
        public void ShowPsnSignInModal()
        {
            if (_context.ShowPsnModal(null, 0, SignInAsync) == PsnModalResult.Confirm)
            {
                ApplyPresenceSnapshot(_presence.GetSnapshot());
                RefreshIdentityPanel();
            }
        }

        /// <summary>
        /// Marks the prompt as shown so OnSessionModeChanged will not offer it again; forReauth
        /// selects mode 2 instead of 0. Returns whether the modal confirmed.
        /// </summary>
        public bool ShowPsnModal(Window owner, bool forReauth)
        {
            _psnPromptShown = true;
            if (_context.ShowPsnModal(owner, forReauth ? 2 : 0, SignInAsync) != PsnModalResult.Confirm)
            {
                return false;
            }

            ApplyPresenceSnapshot(_presence.GetSnapshot());
            RefreshIdentityPanel();
            return true;
        }

        /// <summary>
        /// Does nothing unless the reset is confirmed; afterwards the current snapshot is applied,
        /// the panel refreshed and onboarding awaited before the info status.
        /// </summary>
        public async Task SyncPsnAccountAsync()
        {
            if (!_context.ConfirmPsnReset())
            {
                return;
            }

            var snapshot = await _presence.ResetPresenceAsync(default);
            ApplyPresenceSnapshot(_presence.GetSnapshot());
            RefreshIdentityPanel();
            await _context.RunOnboardingAsync();
            _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2718, 86049, 132, -179847095), ModuleStatusTone.Info);
        }

        /// <summary>
        /// One attempt at a time; the connect button is disabled for its duration and re-enabled in
        /// finally, even if the fetch throws. RefreshPsnState runs first so the fetch receives the
        /// current game id. A resolved title gives a success status; otherwise the snapshot's text
        /// is a warning when re-authentication is needed, else info.
        /// </summary>
        public async Task ConnectPresenceAsync()
        {
            if (_isPresenceConnecting)
            {
                return;
            }

            _isPresenceConnecting = true;
            if (_view.FifteenthButton != null)
            {
                _view.FifteenthButton.IsEnabled = false;
            }
            try
            {
                RefreshPsnState();
                var result = await _presence.FetchPresenceAsync(true, IsCoveredGameId, _currentGameId, default);
                ApplyPresenceSnapshot(result.Snapshot);
                if (!string.IsNullOrWhiteSpace(result.ResolvedTitle))
                {
                    _context.ShowModuleStatus(
                        EmbeddedResourceStore.Lookup(2712, 85945, 18, -170515899) + result.ResolvedTitle + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
                        ModuleStatusTone.Success);
                }
                else if (result.Snapshot.NeedsReauth)
                {
                    _context.ShowModuleStatus(result.Snapshot.StatusText, ModuleStatusTone.Warning);
                }
                else
                {
                    _context.ShowModuleStatus(result.Snapshot.StatusText, ModuleStatusTone.Info);
                }
            }
            finally
            {
                _isPresenceConnecting = false;
                if (_view.FifteenthButton != null)
                {
                    _view.FifteenthButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Applies the snapshot returned by the reset, not a fresh GetSnapshot, then refreshes the
        /// panel and shows an info status.
        /// </summary>
        public async Task ReconnectPresenceAsync()
        {
            var snapshot = await _presence.ResetPresenceAsync(default);
            ApplyPresenceSnapshot(snapshot);
            RefreshIdentityPanel();
            _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2719, 86181, 61, -2059859157), ModuleStatusTone.Info);
        }

        /// <summary>
        /// Ignored during code changes and settings load; a missing or indeterminate box counts as
        /// enabled, and the change is applied only while IsUpdateInstalling returns true.
        /// </summary>
        public void OnRemotePlayToggled()
        {
            if (_suppressAutoSwitchToggle || _context.IsLoadingUiSettings())
            {
                return;
            }

            var checkBox = _view.PsnPresenceAutoSwitchCheck;
            bool enabled = checkBox == null || checkBox.IsChecked != false;
            if (!_context.IsUpdateInstalling())
            {
                return;
            }

            _presence.SetAutoSwitchEnabled(enabled);
            _context.SaveUiSettings();
        }

        /// <summary>
        /// Returns (success, same-account flag, message) to the modal. The same-account exception
        /// is caught before the general one so it alone sets the second flag. A blank OnlineId uses
        /// a looked-up text in the message, and the shared-account note is added only when the
        /// snapshot reports the shared account.
        /// </summary>
        private async Task<(bool, bool, string)> SignInAsync(string credential, bool allowSharedAccount)
        {
            try
            {
                RefreshPsnState();
                var result = await _presence.UpdateFromAccountAsync(credential, IsCoveredGameId, _currentGameId, allowSharedAccount, default);
                string account = !string.IsNullOrWhiteSpace(result.Snapshot.OnlineId)
                    ? EmbeddedResourceStore.Lookup(282, 9152, 1, -658347481) + result.Snapshot.OnlineId
                    : EmbeddedResourceStore.Lookup(1260, 35948, 11, -1990009351);
                string sharedNote = result.Snapshot.IsUsingSharedRemotePlayAccount
                    ? EmbeddedResourceStore.Lookup(2720, 86242, 48, -1927556985)
                    : string.Empty;
                string message = string.IsNullOrWhiteSpace(result.ResolvedTitle)
                    ? EmbeddedResourceStore.Lookup(2721, 86290, 29, -918194619) + account + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297) + sharedNote + EmbeddedResourceStore.Lookup(832, 26264, 14, -1985699253)
                    : EmbeddedResourceStore.Lookup(2721, 86290, 29, -918194619) + account + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297) + sharedNote + EmbeddedResourceStore.Lookup(2722, 86319, 17, -571774489) + result.ResolvedTitle;
                // The success status is queued on the UI dispatcher, while the same message is
                // also returned to the caller.
                _context.UiDispatcher.BeginInvoke(new Action(() => _context.ShowModuleStatus(message, ModuleStatusTone.Success)));
                return (true, false, message);
            }
            catch (PsnSameAsRemotePlayAccountException ex)
            {
                return (false, true, ex.Message);
            }
            catch (Exception ex)
            {
                return (false, false, ex.Message);
            }
        }

        /// <summary>
        /// Updates every presence control from one snapshot. The connect buttons hide only when
        /// active with no remote-play conflict; their text is the conflict text first, then the
        /// re-authentication text, then the default. The logout button shows in any state except
        /// Disconnected. A PsnPresenceChangedEvent is published on every call, even if nothing
        /// changed.
        /// </summary>
        private void ApplyPresenceSnapshot(PresenceSnapshot snapshot)
        {
            // Reconnecting counts as active, the same as a connected (polling) snapshot.
            bool isActive = snapshot.IsConnected
                || snapshot.ConnectionState == PsnPresenceConnectionState.Reconnecting;
            if (_view.FifteenthButton != null)
            {
                _view.FifteenthButton.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_view.FourteenthButton != null)
            {
                _view.FourteenthButton.Visibility = isActive && !snapshot.IsConflictWithSmartTvRemotePlay ? Visibility.Collapsed : Visibility.Visible;
                _view.FourteenthButton.Content = snapshot.IsConflictWithSmartTvRemotePlay
                    ? EmbeddedResourceStore.Lookup(2704, 85776, 22, -356024743)
                    : snapshot.NeedsReauth
                        ? EmbeddedResourceStore.Lookup(2703, 85757, 19, -1440700609)
                        : EmbeddedResourceStore.Lookup(2702, 85733, 24, -20898725);
            }
            if (_view.EighteenthButton != null)
            {
                _view.EighteenthButton.Visibility = isActive && !snapshot.IsConflictWithSmartTvRemotePlay ? Visibility.Collapsed : Visibility.Visible;
                _view.EighteenthButton.Content = snapshot.IsConflictWithSmartTvRemotePlay
                    ? EmbeddedResourceStore.Lookup(2705, 85798, 17, -417978523)
                    : snapshot.NeedsReauth
                        ? EmbeddedResourceStore.Lookup(2703, 85757, 19, -1440700609)
                        : EmbeddedResourceStore.Lookup(2702, 85733, 24, -20898725);
            }
            if (_view.PsnPresenceLogoutButton != null)
            {
                _view.PsnPresenceLogoutButton.Visibility = snapshot.ConnectionState != PsnPresenceConnectionState.Disconnected ? Visibility.Visible : Visibility.Collapsed;
            }
            _view.EighthEllipse?.SetResourceReference(Shape.FillProperty, snapshot.StatusBrushKey);
            _view.NinthEllipse?.SetResourceReference(Shape.FillProperty, snapshot.StatusBrushKey);
            if (_view.SeventeenthTextBlock != null)
            {
                _view.SeventeenthTextBlock.Text = snapshot.StatusText;
            }
            if (_view.EighteenthTextBlock != null)
            {
                _view.EighteenthTextBlock.Text = snapshot.ConnectionState == PsnPresenceConnectionState.Disconnected
                    ? EmbeddedResourceStore.Lookup(2706, 85815, 52, -884862745)
                    : snapshot.StatusText;
            }
            if (_view.JumpToDictionaryPsnButton != null)
            {
                _view.JumpToDictionaryPsnButton.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_view.NineteenthButton != null)
            {
                _view.NineteenthButton.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            }
            _eventBus.Publish(new PsnPresenceChangedEvent(
                snapshot.IsConnected,
                snapshot.NeedsReauth,
                snapshot.OnlineId,
                snapshot.ResolvedTitle,
                snapshot.ResolvedSlug,
                snapshot.StatusText));
        }

        /// <summary>
        /// Update with a blank slug does nothing; Clear only refreshes the panel; any other action
        /// is ignored.
        /// </summary>
        private async Task ApplySignInResultAsync(PendingPresenceChange result)
        {
            if (result.Action == PsnPresenceApplyAction.Update)
            {
                if (string.IsNullOrWhiteSpace(result.ResolvedSlug))
                {
                    return;
                }

                PronounChoice appliedPreset = null;
                string currentGameId = _context.ResolveGameId();
                // Dictionaries are switched only when a non-ignored game is current and differs
                // from the reported slug; otherwise only the status, event, host sync and refresh
                // below run.
                if (!KnownGameCatalog.IsIgnoredTitle(currentGameId) && !string.Equals(currentGameId, result.ResolvedSlug, StringComparison.OrdinalIgnoreCase))
                {
                    _dictionaries.GameIdentifier.ClearOverriddenDictionaryGameId();
                    NotifyIfInstalled(result.ResolvedSlug);
                    appliedPreset = ResolvePreset(result.ResolvedSlug, result.ResolvedTitle);
                    var entry = DictionaryCatalogLoader.FindEntry(_context.GetCatalogEntries(), result.ResolvedSlug);
                    bool hasFile = entry != null && !string.IsNullOrWhiteSpace(entry.FilePath);
                    string currentPath = null;
                    // The current path is recorded with SetUndoDictionaryPath before anything
                    // changes.
                    if (hasFile)
                    {
                        currentPath = _context.GetSelectedDictionaryPath();
                        _presence.SetUndoDictionaryPath(currentPath);
                    }

                    if (hasFile && File.Exists(entry.FilePath))
                    {
                        // An entry that is already active is not reapplied. When the entry's own
                        // GameId differs from the slug its preset wins, keeping the slug's preset
                        // if that lookup returns null.
                        if (!string.Equals(currentPath, entry.FilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            string entryGameId = !string.IsNullOrWhiteSpace(entry.GameId) ? entry.GameId : result.ResolvedSlug;
                            if (!string.Equals(entryGameId, result.ResolvedSlug, StringComparison.OrdinalIgnoreCase))
                            {
                                appliedPreset = ResolvePreset(entryGameId, result.ResolvedTitle) ?? appliedPreset;
                            }
                            _context.SelectCatalogEntry(entry);
                            await _context.ApplyCatalogEntryAsync(entry, false);
                        }
                    }
                    else
                    {
                        // No entry, or an entry whose file is missing on disk, applies the None
                        // option so the previous game's dictionary does not stay active.
                        _context.SelectCatalogEntry(DictionaryCatalogEntry.NoneOption);
                        await _context.ApplyCatalogEntryAsync(DictionaryCatalogEntry.NoneOption, false);
                    }
                }

                string presetLabel = appliedPreset != null
                    ? EmbeddedResourceStore.Lookup(2692, 85352, 18, -221598015) + appliedPreset.Label
                    : string.Empty;
                _context.ShowModuleStatus(
                    EmbeddedResourceStore.Lookup(2674, 84534, 18, -96354247) + result.ResolvedTitle + presetLabel + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
                    ModuleStatusTone.Success);
                _eventBus.Publish(new GameSelectedEvent(result.ResolvedSlug, result.ResolvedTitle, EmbeddedResourceStore.Lookup(2717, 86037, 12, -710710203), true));
                _context.SyncHostAfterGameContextChanged(true);
                RefreshIdentityPanel();
                return;
            }

            if (result.Action == PsnPresenceApplyAction.Clear)
            {
                RefreshIdentityPanel();
            }
        }

        /// <summary>
        /// Selects the entry whose path matches, ignoring case, when the file still exists.
        /// Otherwise the None option is applied, but only while a non-ignored game is current; with
        /// no game the selection stays as it is.
        /// </summary>
        private async Task SelectByPathAsync(string dictionaryPath)
        {
            if (!string.IsNullOrWhiteSpace(dictionaryPath) && File.Exists(dictionaryPath))
            {
                var entry = _context.GetCatalogEntries()
                    .FirstOrDefault(e => string.Equals(e.FilePath, dictionaryPath, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    _context.SelectCatalogEntry(entry);
                    await _context.ApplyCatalogEntryAsync(entry, false);
                    return;
                }
            }

            if (!KnownGameCatalog.IsIgnoredTitle(_context.ResolveGameId()))
            {
                _context.SelectCatalogEntry(DictionaryCatalogEntry.NoneOption);
                await _context.ApplyCatalogEntryAsync(DictionaryCatalogEntry.NoneOption, false);
            }
        }

        /// <summary>
        /// Polling speed follows whether the session runs and foreground follows the mode; in that
        /// mode a presence fetch is started without waiting. The sign-in modal is then offered at
        /// most once, only while running in that mode, not dismissed forever, not connected or
        /// reconnecting, and not needing re-authentication.
        /// </summary>
        private void OnSessionModeChanged(SessionModeChanged e)
        {
            _presence.SetFastPolling(e.IsRunning);
            _presence.SetForeground(e.IsPlayStationMode);
            if (e.IsPlayStationMode)
            {
                RefreshPsnState();
                _ = _presence.FetchPresenceAsync(false, IsCoveredGameId, _currentGameId, default);
            }
            if (!e.IsRunning)
            {
                return;
            }
            if (!e.IsPlayStationMode || _psnPromptDismissedForever)
            {
                return;
            }

            var snapshot = _presence.GetSnapshot();
            if (snapshot.IsConnected || snapshot.ConnectionState == PsnPresenceConnectionState.Reconnecting)
            {
                return;
            }
            if (_psnPromptShown || snapshot.NeedsReauth)
            {
                return;
            }

            // Set before queuing so a second mode event that arrives before the modal opens does
            // not queue another.
            _psnPromptShown = true;
            _context.UiDispatcher.BeginInvoke(new Action(ShowSignInPrompt));
        }

        /// <summary>
        /// A missing or indeterminate checkbox counts as enabled; the value goes to the translation
        /// service and settings are saved, except while settings load.
        /// </summary>
        public void OnCommunitySourcesToggled()
        {
            if (_context.IsLoadingUiSettings())
            {
                return;
            }

            var checkBox = _view.ShareCommunitySourceLinesCheck;
            bool enabled = checkBox == null || checkBox.IsChecked != false;
            _context.GetTranslationService().EnableCommunitySourceHarvesting = enabled;
            _context.SaveUiSettings();
        }

        /// <summary>
        /// Background sync that passes false where RunDeltaSyncAsync passes true; any exception is
        /// swallowed and the result is reported through the UI dispatcher.
        /// </summary>
        public async Task SyncDeltaQuietlyAsync()
        {
            try
            {
                var result = await _dictionaries.DeltaSyncService.SyncAsync(_context.LocalDictionary, null, null, false, default, GameSyncCoordinator.GetStorageDirectory());
                _context.UiDispatcher.BeginInvoke(new Action(() => ReportDeltaSyncResult(result)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The sync message replaces the delta text only when there are no delta dictionaries,
        /// since the following RefreshIdentityPanel writes the counts through
        /// RefreshDeltaIndicators otherwise.
        /// </summary>
        private void ReportDeltaSyncResult(DeltaSyncResult result)
        {
            if (_context.LocalDictionary.DeltaDictionaryCount == 0 && _view.SixteenthTextBlock != null)
            {
                _view.SixteenthTextBlock.Text = result.Message;
            }
            RefreshIdentityPanel();
            _context.NotifyGameIdentifierChanged();
        }

        /// <summary>
        /// One run at a time, with the button disabled for its duration. Queued translation-memory
        /// sources are uploaded first when sharing is enabled, where a missing or indeterminate
        /// checkbox counts as enabled. Exceptions still reset the flag and button in finally before
        /// reaching the caller.
        /// </summary>
        public async Task RunDeltaSyncAsync()
        {
            if (_isDeltaSyncRunning)
            {
                return;
            }

            _isDeltaSyncRunning = true;
            if (_view.SyncDeltaPacksButton != null)
            {
                _view.SyncDeltaPacksButton.IsEnabled = false;
            }
            _context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2723, 86336, 71, -1103924173), ModuleStatusTone.Info);
            try
            {
                var checkBox = _view.ShareCommunitySourceLinesCheck;
                bool harvestSources = checkBox == null || checkBox.IsChecked != false;
                if (harvestSources && _context.TranslationMemory.CountQueued(null) > 0)
                {
                    await _dictionaries.DeltaSyncService.UploadSourcesAsync(_context.TranslationMemory, null, 1, true, default);
                }

                // The result message goes into both the delta text and the module status, with
                // success or warning tone from result.Success.
                var result = await _dictionaries.DeltaSyncService.SyncAsync(_context.LocalDictionary, null, null, true, default, GameSyncCoordinator.GetStorageDirectory());
                if (_view.SixteenthTextBlock != null)
                {
                    _view.SixteenthTextBlock.Text = result.Message;
                }
                _context.ShowModuleStatus(result.Message, result.Success ? ModuleStatusTone.Success : ModuleStatusTone.Warning);
                RefreshIdentityPanel();
                _context.NotifyGameIdentifierChanged();
            }
            finally
            {
                _isDeltaSyncRunning = false;
                if (_view.SyncDeltaPacksButton != null)
                {
                    _view.SyncDeltaPacksButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Handed to the presence service as its coverage test; the set's comparer makes the match
        /// ignore case.
        /// </summary>
        private bool IsCoveredGameId(string gameId)
        {
            return _catalogCoveredGameIds.Contains(gameId);
        }

        /// <summary>
        /// Queues the snapshot onto the UI dispatcher, because ApplyPresenceSnapshot writes
        /// controls directly.
        /// </summary>
        private void OnPresenceSnapshotChanged(PresenceSnapshot snapshot)
        {
            _context.UiDispatcher.BeginInvoke(new Action(() => ApplyPresenceSnapshot(snapshot)));
        }

        /// <summary>
        /// Queues the async apply on the UI dispatcher; the task it produces is not awaited here.
        /// </summary>
        private void OnGameDetected(PendingPresenceChange result)
        {
            _context.UiDispatcher.BeginInvoke(new Func<Task>(() => ApplySignInResultAsync(result)));
        }

        private void OnPresenceRefreshRequested(PresenceRefreshRequested e)
        {
            _presence.StartRefreshLoop();
        }

        /// <summary>
        /// Automatic offer in mode 1, shown only while IsUpdateInstalling returns true. Confirm
        /// refreshes the view; Cancel marks the prompt dismissed forever and saves settings, so
        /// OnSessionModeChanged stops offering it. Other results change nothing.
        /// </summary>
        private void ShowSignInPrompt()
        {
            if (!_context.IsUpdateInstalling())
            {
                return;
            }

            var result = _context.ShowPsnModal(null, 1, SignInAsync);
            if (result == PsnModalResult.Confirm)
            {
                ApplyPresenceSnapshot(_presence.GetSnapshot());
                RefreshIdentityPanel();
            }
            if (result == PsnModalResult.Cancel)
            {
                _psnPromptDismissedForever = true;
                _context.SaveUiSettings();
            }
        }
    }
}
