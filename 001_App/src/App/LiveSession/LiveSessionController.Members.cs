using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Dictionary;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

/// <summary>
/// The starters of the controller's async methods (each runs its state machine), the capture,
/// game-selection and catalog helpers they share, and the closure classes of their lambdas.
/// </summary>
public sealed partial class LiveSessionController
{
    [StructLayout(LayoutKind.Auto)]
    private partial struct AddEntryStateMachine
    {
        public int State;

        public AsyncTaskMethodBuilder Builder;

        public LiveSessionController Owner;

        public IReadOnlyList<string> EntryKeys;

        private DictionaryCatalogEntry currentEntry;

        private TaskAwaiter awaiter;
    }

    private partial struct SessionAwaitMachine
    {
        /// <summary>
        /// Starts the player preview: a source that matches the selected device is kept; otherwise
        /// what runs is stopped and the source for the mode is loaded and started. The player is
        /// then attached to it. Failures surface as an exception.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            int z = State;
            LiveSessionController e = Owner;
            (bool, string) result;
            try
            {
                TaskAwaiter stepAwaiter;
                if (z == 2)
                {
                    stepAwaiter = awaiter;
                    awaiter = default(TaskAwaiter);
                    State = -1;
                    stepAwaiter.GetResult();
                }
                else if (z >= 0 || !e.MatchesSelectedDevice(Mode))
                {
                    var sourceAwaiter = resultAwaiter;
                    if (z == 1)
                    {
                        resultAwaiter = default;
                        State = -1;
                    }
                    else
                    {
                        if (z == 0)
                        {
                            stepAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            State = -1;
                        }
                        else
                        {
                            // The previous session is stopped before a new source is loaded, so
                            // two sources are never live at once.
                            stepAwaiter = e.StopAsync().GetAwaiter();
                            if (!stepAwaiter.IsCompleted)
                            {
                                State = 0;
                                awaiter = stepAwaiter;
                                Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
                                return;
                            }
                        }
                        stepAwaiter.GetResult();
                        sourceAwaiter = e.LoadSourceAsync(Mode, Token).GetAwaiter();
                        if (!sourceAwaiter.IsCompleted)
                        {
                            State = 1;
                            resultAwaiter = sourceAwaiter;
                            Builder.AwaitUnsafeOnCompleted(ref sourceAwaiter, ref this);
                            return;
                        }
                    }
                    e.activeFrameSource = sourceAwaiter.GetResult();
                    stepAwaiter = e.activeFrameSource.StartAsync(Token).GetAwaiter();
                    if (!stepAwaiter.IsCompleted)
                    {
                        State = 2;
                        awaiter = stepAwaiter;
                        Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
                        return;
                    }
                    stepAwaiter.GetResult();
                }
                e.SyncSourceFromState();
                result = (true, null);
            }
            catch (Exception exception)
            {
                State = -2;
                pendingSetup = null;
                gameId = null;
                Builder.SetException(exception);
                return;
            }
            State = -2;
            pendingSetup = null;
            gameId = null;
            Builder.SetResult(result);
        }
    }

    /// <summary>Selects and applies the first path, then loads the others as dictionary files or folders.</summary>
    internal Task ImportFilesAsync(IReadOnlyList<string> paths)
    {
        var machine = new AddEntryStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, EntryKeys = paths, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Stops what runs, then starts or stops capture for the given source index (see the machine).</summary>
    internal Task SwitchSourceAsync(int selectedIndex, CancellationToken cancellationToken)
    {
        var machine = new PollGameVisibilityStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, SelectedIndex = selectedIndex, CancellationToken = cancellationToken, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Refreshes the capture-card list (started when the capture-card source is chosen).</summary>
    internal Task StartSessionAsync(bool showErrors)
    {
        var machine = new RefreshCaptureCardStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, ShowErrors = showErrors, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    internal Task LoadCatalogAsync(string? directory, bool replaceExisting)
    {
        var machine = new LoadDictionaryFilesStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, Directory = directory, ReplaceExisting = replaceExisting, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Reloads the dictionary catalogue and reports how many entries it holds.</summary>
    internal Task LoadDictionaryAsync()
    {
        var machine = new UpdateEntryCountStateMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Starts live audio translation (Gemini Live) for the given source index.</summary>
    private Task<(bool Success, string Error)> TryRestoreAsync(int index)
    {
        var machine = new AudioSessionStartMachine { Builder = AsyncTaskMethodBuilder<(bool Success, string Error)>.Create(), Owner = this, Index = index, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Starts capture, OCR and translation from the source chosen for the mode.</summary>
    private Task<(bool Started, string Error)> TryCaptureWindowAsync(int mode)
    {
        var machine = new SubtitlePipelineStartMachine { Builder = AsyncTaskMethodBuilder<(bool Started, string Error)>.Create(), Owner = this, Mode = mode, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Starts the player preview of a source (see the machine).</summary>
    internal Task<(bool Started, string Error)> TryStartCaptureAsync(int mode, CancellationToken token)
    {
        var machine = new SessionAwaitMachine { Builder = AsyncTaskMethodBuilder<(bool Started, string Error)>.Create(), Owner = this, Mode = mode, Token = token, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Tears down pipeline, live audio, recorder, player and capture source.</summary>
    public Task StopAsync()
    {
        var machine = new PipelineDisposeMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Stops the session and resets the indicators, then shows the status text.</summary>
    private Task FinishAsync(string? statusText)
    {
        var machine = new SessionStopMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, statusText = statusText, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>Stops a session that feeds the game player (capture card or Remote Play), e.g. when the player closed.</summary>
    internal Task ConnectAsync()
    {
        var machine = new StatusRefreshMachine { Builder = AsyncTaskMethodBuilder.Create(), Owner = this, State = -1 };
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>The start/stop button: starts the chosen source, or stops what runs, and shows an error.</summary>
    public async Task<(bool Success, string Error)> StopAndReportAsync()
    {
        (bool running, string? error) = await ConnectCaptureAsync();
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error!, LiveSessionStatusTone.Error);
        }
        return (running, error);
    }

    /// <summary>Hands the running player source to the OCR pipeline (starts it for the mode).</summary>
    internal async Task StartCaptureAsync(int mode, CancellationToken cancellationToken)
    {
        await operationGate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await TryCaptureWindowAsync(mode);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await HandleFailureAsync(ex);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>A failed start: everything is torn down and the error is shown and returned.</summary>
    private async Task<(bool ShouldStop, string? ErrorMessage)> HandleFailureAsync(Exception ex)
    {
        await StopAsync();
        ResetPlaceholders();
        ClearOverlayHold(true);
        SetStatus(ex.Message, LiveSessionStatusTone.Error);
        return (false, ex.Message);
    }

    /// <summary>The session's game: the detected game, else the selected dictionary's game, else the default id.</summary>
    public string ResolveGameId()
    {
        string dictionaryGameId = GetGameIdOrDefault();
        GameSessionTracker? tracker = services.GameIdentifierProvider?.Invoke();
        string? slug = tracker?.ResolveGameIdentity(PronounLabelResolver.IsUnknown(dictionaryGameId) ? null : dictionaryGameId).Slug;
        return string.IsNullOrWhiteSpace(slug) ? dictionaryGameId : slug!;
    }

    /// <summary>The selected dictionary's game id, or the default id.</summary>
    private string GetGameIdOrDefault()
    {
        string? gameId = (controls.HistoryFilterCombo?.SelectedItem as DictionaryCatalogEntry)?.GameId;
        return string.IsNullOrWhiteSpace(gameId) ? PronounLabelResolver.DefaultGameId : gameId!;
    }

    /// <summary>A picked window or monitor becomes the capture target; a running window capture moves to it.</summary>
    private void ApplyCaptureTarget(CapturableWindowInfo window, bool announce)
    {
        captureProcessName = window.ProcessName;
        if (window.Handle != IntPtr.Zero)
        {
            services.GameIdentifierProvider?.Invoke()?.ApplyKnownGame(window.ProcessName, window.RawTitle.Length > 0 ? window.RawTitle : window.Title);
        }
        ApplyAwakeLevel();
        if (activeFrameSource is WindowCaptureSource && pipeline != null && pipeline.IsRunning)
        {
            _ = RetargetWindowCaptureAsync(window, announce);
        }
    }

    private async Task RetargetWindowCaptureAsync(CapturableWindowInfo window, bool announce)
    {
        await operationGate.WaitAsync();
        try
        {
            (bool started, _) = await TryCaptureWindowAsync(0);
            if (started && announce)
            {
                SetStatus(window.Title, LiveSessionStatusTone.Success);
            }
        }
        catch (Exception ex)
        {
            await HandleFailureAsync(ex);
        }
        finally
        {
            operationGate.Release();
        }
    }

    /// <summary>The show/minimize button of the chosen window is usable while that window exists (or no window is chosen).</summary>
    private void RefreshWindowPreview()
    {
        if (controls.ToggleBorderlessButton == null)
        {
            return;
        }
        var selected = controls.WindowListCombo?.SelectedItem as CapturableWindowInfo;
        controls.ToggleBorderlessButton.IsEnabled = selected == null || selected.Handle == IntPtr.Zero || WindowCaptureSource.TryGetWindowBounds(selected.Handle, out _);
    }

    /// <summary>A loaded dictionary becomes the session's dictionary: path, labels and the running pipeline's game.</summary>
    private void ApplyGameSelection(DictionaryCatalogEntry entry, string filePath, string gameId, int entryCount, double elapsedMs, bool force)
    {
        dictionaryPath = filePath;
        services.SetDictionaryPath?.Invoke(filePath);
        if (controls.HistoryHintLabel != null)
        {
            controls.HistoryHintLabel.Text = $"{entry.DisplayName} ({gameId}): {entryCount:N0} / {elapsedMs:F0} ms";
        }
        if (controls.SubtitleLabel != null)
        {
            controls.SubtitleLabel.Text = entry.DisplayName;
        }
        if (force && pipeline != null)
        {
            pipeline.Options.GameId = gameId;
            pipeline.Options.Glossary = services.LoadGlossary?.Invoke(gameId);
            pipeline.StopSession();
        }
    }

    /// <summary>The "none" entry: dictionaries are unloaded and the selection cleared.</summary>
    private void ClearSessionState(bool force)
    {
        ++pendingCount;
        services.LocalDictionary.ClearAll();
        dictionaryPath = null;
        if (controls.HistoryHintLabel != null)
        {
            controls.HistoryHintLabel.Text = DictionaryCatalogEntry.NoneOption.DisplayName;
        }
        if (controls.SubtitleLabel != null)
        {
            controls.SubtitleLabel.Text = DictionaryCatalogEntry.NoneOption.DisplayName;
        }
        if (force && pipeline != null)
        {
            pipeline.StopSession();
        }
    }

    /// <summary>Shows the catalogue in the dictionary combo with the entry selected (without re-applying it).</summary>
    internal void BindCatalogSelection(DictionaryCatalogEntry entry)
    {
        if (controls.HistoryFilterCombo == null)
        {
            return;
        }
        isStarting = true;
        try
        {
            controls.HistoryFilterCombo.ItemsSource = null;
            controls.HistoryFilterCombo.ItemsSource = catalogEntries;
            controls.HistoryFilterCombo.SelectedItem = entry;
        }
        finally
        {
            isStarting = false;
        }
    }

    /// <summary>Takes the loaded catalogue and picks the entry for the given path, else the session's game, else the first.</summary>
    private DictionaryCatalogEntry SelectCatalogEntry(IReadOnlyList<DictionaryCatalogEntry> entries, string? selectedPath)
    {
        catalogEntries.Clear();
        catalogEntries.Add(DictionaryCatalogEntry.NoneOption);
        catalogEntries.AddRange(entries);
        return entries.FirstOrDefault(e => !string.IsNullOrWhiteSpace(selectedPath) && string.Equals(e.FilePath, selectedPath, StringComparison.OrdinalIgnoreCase))
            ?? DictionaryCatalogLoader.FindEntry(entries, ResolveGameId())
            ?? entries.FirstOrDefault()
            ?? DictionaryCatalogEntry.NoneOption;
    }

    /// <summary>Fills the capture-card combo, keeping the previous device when it is still there.</summary>
    private void PopulateCaptureCards(IReadOnlyList<CaptureCardDeviceInfo> devices, string? deviceId, bool showErrors)
    {
        if (controls.EngineCombo == null)
        {
            return;
        }
        controls.EngineCombo.ItemsSource = devices;
        controls.EngineCombo.SelectedItem = devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) ?? devices.FirstOrDefault();
        if (devices.Count == 0 && showErrors)
        {
            SetStatus(EmbeddedResourceStore.Lookup(2343, 69795, 52, -335411385), LiveSessionStatusTone.Warning);
        }
    }

    /// <summary>Shows or hides the dictionary tools (the lookup test and the validation output).</summary>
    public void ToggleDictTools()
    {
        if (controls.LogPanel == null)
        {
            return;
        }
        controls.LogPanel.Visibility = controls.LogPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The folders searched for dictionaries: the program's folder and the working folder.</summary>
    private static string[] GetCandidateConfigPaths()
    {
        return new[] { AppContext.BaseDirectory, Environment.CurrentDirectory };
    }

    private sealed class WindowMatcher
    {
        public IntPtr Handle;

        public int MonitorIndex;

        public bool MatchesWindowHandle(CapturableWindowInfo window) => window.Handle == Handle;

        public bool MatchesMonitor(CapturableWindowInfo window) => window.MonitorIndex == MonitorIndex;
    }

    private sealed class DictionaryPathFilter
    {
        public string FilePath;

        public bool MatchesFilePath(DictionaryCatalogEntry entry) => string.Equals(entry.FilePath, FilePath, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class DictionaryLoader
    {
        public string[] FilePaths;

        public IReadOnlyList<DictionaryCatalogEntry> LoadCatalog() => DictionaryCatalogLoader.ScanFolders(FilePaths);
    }

    private sealed class ListSelectionContext
    {
        public LiveSessionController Owner;

        public int Index;

        public void ApplySelectedIndex()
        {
            if (Owner.controls.PlayModeCombo != null)
            {
                Owner.controls.PlayModeCombo.SelectedIndex = Index;
            }
        }
    }

    private sealed class ComboSelectionContext
    {
        public LiveSessionController Owner;

        public int Index;
    }

    private sealed class TranslateForwarder
    {
        public App.TranslationService Translator;

        public Task<string> Translate(string instructions, string text, CancellationToken cancellationToken) => Translator.TranslateSingleAsync(instructions, text, cancellationToken);
    }

    private sealed class PredicateCache
    {
        public static readonly PredicateCache Instance = new();

        public static Func<DictionaryCatalogEntry, bool>? KindPredicate;

        public bool IsGameWindow(CapturableWindowInfo window) => window.GamePriority > 100;

        public bool IsGameWindowNotMinimized(CapturableWindowInfo window) => window.GamePriority > 100 && !window.IsMinimized;

        public bool IsVisibleGameWindow(CapturableWindowInfo window) => window.GamePriority > 100 && !window.IsMinimized;

        public bool HasKind(DictionaryCatalogEntry entry) => entry.Kind != DictionaryFileKind.Unknown;

        /// <summary>Removes stale extraction folders of earlier runs from the temp folder.</summary>
        public void ClearTempFilesAsync()
        {
            StaleFolderCleaner.CleanStaleFolders(Path.GetTempPath(), AppContext.BaseDirectory);
        }
    }
}
