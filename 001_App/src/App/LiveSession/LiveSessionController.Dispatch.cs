/*
 * Moves background session events onto the UI: every Dispatch handler, and ShowSubtitleOnUi,
 * queues its work on the UI dispatcher with BeginInvoke, so callers on other threads never touch
 * controls directly. The file also holds a fixed table of action hint items and a best-effort
 * upload of queued translation-memory sources. ApplyCatalogEntryAsync loads a dictionary catalog
 * entry. It runs the file work on the thread pool, then checks the shared pendingCount counter as
 * a request version, so only the newest of overlapping loads updates the game selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using App.Composition;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
    /// <summary>
    /// Immutable row of the hint table: display text, a tooltip, and an optional action label and
    /// action id.
    /// </summary>
    private sealed class ActionItem
    {
        public readonly string Text;
        public readonly string Tooltip;
        /// <summary>
        /// In the table below, the label and id are either both set or both null.
        /// </summary>
        public readonly string? ActionLabel;
        public readonly string? ActionId;

        public ActionItem(string text, string tooltip, string? actionLabel, string? actionId)
        {
            Text = text;
            Tooltip = tooltip;
            ActionLabel = actionLabel;
            ActionId = actionId;
        }
    }

    /// <summary>
    /// Eight entries, built once when the type initializes, from the embedded resource store; the
    /// third and fourth have no action.
    /// </summary>
    private static readonly ActionItem[] actionItems =
    [
        new(EmbeddedResourceStore.Lookup(2316, 68323, 35, -1949229981), EmbeddedResourceStore.Lookup(2317, 68358, 139, -1439549033), EmbeddedResourceStore.Lookup(2318, 68497, 26, -1525292007), EmbeddedResourceStore.Lookup(2245, 66349, 8, -38013645)),
        new(EmbeddedResourceStore.Lookup(2319, 68523, 21, -1872302961), EmbeddedResourceStore.Lookup(2320, 68544, 115, -1672387863), EmbeddedResourceStore.Lookup(2321, 68659, 15, -791726601), EmbeddedResourceStore.Lookup(2246, 66357, 10, -1152582755)),
        new(EmbeddedResourceStore.Lookup(2322, 68674, 30, -1374966271), EmbeddedResourceStore.Lookup(2323, 68704, 125, -2117406357), null, null),
        new(EmbeddedResourceStore.Lookup(2324, 68829, 28, -1028985569), EmbeddedResourceStore.Lookup(2325, 68857, 126, -1372025197), null, null),
        new(EmbeddedResourceStore.Lookup(2326, 68983, 27, -853129921), EmbeddedResourceStore.Lookup(2327, 69010, 113, -788166239), EmbeddedResourceStore.Lookup(2328, 69123, 27, -2020403897), EmbeddedResourceStore.Lookup(2249, 66384, 10, -304420903)),
        new(EmbeddedResourceStore.Lookup(2329, 69150, 37, -1408092555), EmbeddedResourceStore.Lookup(2330, 69187, 118, -181276861), EmbeddedResourceStore.Lookup(2331, 69305, 20, -1488213355), EmbeddedResourceStore.Lookup(2250, 66394, 15, -1827005751)),
        new(EmbeddedResourceStore.Lookup(2332, 69325, 35, -1058306531), EmbeddedResourceStore.Lookup(2333, 69360, 132, -855732969), EmbeddedResourceStore.Lookup(2334, 69492, 23, -1420267965), EmbeddedResourceStore.Lookup(2247, 66367, 8, -2093721101)),
        new(EmbeddedResourceStore.Lookup(2335, 69515, 29, -185040521), EmbeddedResourceStore.Lookup(2336, 69544, 129, -1123323997), EmbeddedResourceStore.Lookup(2337, 69673, 24, -597092811), EmbeddedResourceStore.Lookup(2248, 66375, 9, -156284921))
    ];

    private void OnSessionEnded(FatalDisconnectMessage message)
    {
        // The task from ReportErrorAsync is not awaited, so this handler returns at once.
        ReportErrorAsync(message.Reason);
    }

    private void CheckOverlayVisibility(object? sender, EventArgs e)
    {
        // Rotation advances here only when automatic switching is off; when it is on, this
        // callback does nothing.
        if (autoSwitchEnabled)
        {
            return;
        }

        var border = controls.ModeBorder;
        if (border is null || border.Visibility != System.Windows.Visibility.Visible)
        {
            return;
        }

        AdvanceRotation(1, false);
    }

    private async Task UploadSourceBatchAsync()
    {
        try
        {
            var deltaSync = services.DeltaSyncProvider();
            // Uploads only when something is queued and the delta sync provider factory returned
            // an instance.
            if (services.TranslationMemory.CountQueued(null) > 0 && deltaSync is not null)
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread; nothing after
                // it touches controls.
                await deltaSync.UploadSourcesAsync(services.TranslationMemory, null, 1, false, default).ConfigureAwait(false);
            }
        }
        catch
        {
            // Best effort: a failed upload must not break the session.
        }
    }

    private void DispatchMessage(string text)
    {
        // BeginInvoke queues the append and returns without waiting, so this can be called from
        // any thread.
        services.UiDispatcher.BeginInvoke(() => AppendStatusMessage(text));
    }

    private void DispatchNotice(string text)
    {
        // Takes the same path as DispatchMessage: the text lands in the status message list on the
        // UI thread.
        services.UiDispatcher.BeginInvoke(() => AppendStatusMessage(text));
    }

    private void ShowSubtitleOnUi(SubtitleBroadcastMessage message)
    {
        services.UiDispatcher.BeginInvoke(() =>
        {
            // The hidden check runs when the queued work executes on the UI thread, not when the
            // message arrives; a null active overlay drops the subtitle.
            if (!desktopOverlay.IsDesktopOverlayHidden())
            {
                desktopOverlay.ActiveSubtitleOverlay?.ShowSubtitle(message);
            }
        });
    }

    private void DispatchLogEntry(TranslationLogEntry entry)
    {
        services.UiDispatcher.BeginInvoke(() => AppendLogEntry(entry));
    }

    private void DispatchStatusUpdate(string text)
    {
        services.UiDispatcher.BeginInvoke(() =>
        {
            // Sets the neutral status line and also records the same text in the status message
            // list.
            SetStatus(text, LiveSessionStatusTone.Neutral);
            AppendStatusMessage(text);
        });
    }

    private void DispatchSubtitleOverlay(SubtitleBroadcastMessage message)
    {
        services.UiDispatcher.BeginInvoke(() =>
        {
            if (!desktopOverlay.IsDesktopOverlayHidden())
            {
                desktopOverlay.ActiveSubtitleOverlay?.ShowSubtitle(message);
            }
        });
    }

    private void DispatchNormBox(string text, SubtitleNormBoxDto normBox)
    {
        services.UiDispatcher.BeginInvoke(() => services.UpdateSubtitleBox(text, normBox));
    }

    private void SpeakTranslatedLine(TranslationLogEntry entry)
    {
        // Lines flagged as having skipped AI and TTS are still logged but are not spoken.
        if (!entry.SkippedAiAndTts)
        {
            // Speak runs on the calling thread; only the log append is moved to the UI thread.
            services.SubtitleSpeaker.Speak(entry.TranslatedVi, false, entry.Speaker, false, false);
        }

        services.UiDispatcher.BeginInvoke(() => AppendLogEntry(entry));
    }

    private void DispatchLiveStatus(string text)
    {
        services.UiDispatcher.BeginInvoke(() => SetStatus(text, LiveSessionStatusTone.Neutral));
    }

    private void DispatchPacingMode(SubtitlePacingMode pacingMode)
    {
        services.UiDispatcher.BeginInvoke(() => ApplyPacingMode(pacingMode));
    }

    private void DispatchCaptureWindow(CapturableWindowInfo window)
    {
        services.UiDispatcher.BeginInvoke(() => ReloadWindowsFor(window));
    }

    internal async Task ApplyCatalogEntryAsync(DictionaryCatalogEntry entry, bool force)
    {
        // An unknown kind or a blank path means there is nothing to load, so session state is
        // cleared instead.
        if (entry.Kind == DictionaryFileKind.Unknown || string.IsNullOrWhiteSpace(entry.FilePath))
        {
            ClearSessionState(force);
            return;
        }

        // A missing file only shows a hint. pendingCount is not bumped, so a load already in
        // flight can still finish and apply.
        if (!File.Exists(entry.FilePath))
        {
            if (controls.HistoryHintLabel is not null)
            {
                controls.HistoryHintLabel.Text = EmbeddedResourceStore.Lookup(2340, 69718, 39, -1066563233) + entry.FileName;
            }

            return;
        }

        // Version stamp for this load. For example, load A takes 1 and load B takes 2; when A
        // finishes, pendingCount is 2, so A's result is dropped at the check below.
        var requestVersion = ++pendingCount;
        if (controls.HistoryFilterCombo is not null)
        {
            // Disabled while loading; the finally block re-enables it on every exit, including
            // stale and failed loads.
            controls.HistoryFilterCombo.IsEnabled = false;
        }

        if (controls.HistoryHintLabel is not null)
        {
            controls.HistoryHintLabel.Text = EmbeddedResourceStore.Lookup(2339, 69706, 12, -1106280169) + entry.DisplayName + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851);
        }

        if (controls.SubtitleLabel is not null)
        {
            controls.SubtitleLabel.Text = entry.DisplayName;
        }

        services.GameIdentifierProvider()?.BeginProvisionalWindow();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var filePath = entry.FilePath;
            var gameId = entry.GameId;
            var entryCount = 0;
            // File and database work runs on the thread pool; the lambda writes gameId and
            // entryCount, which are read after the await.
            await Task.Run(() =>
            {
                // Secondary files are not opened as SQLite: the local dictionary is cleared, and
                // the count comes from MemoryMatchCount on the path.
                if (entry.Kind == DictionaryFileKind.Secondary)
                {
                    services.LocalDictionary.ClearAll();
                    entryCount = services.LocalDictionary.MemoryMatchCount(filePath);
                    return;
                }

                var result = services.LocalDictionary.OpenSqlite(filePath, null);
                // A blank game id from the opened file falls back to the catalog entry's id.
                gameId = string.IsNullOrWhiteSpace(result.GameId) ? entry.GameId : result.GameId;
                entryCount = result.EntryCount;
            });

            // A newer call has started since this one, so this result is discarded without
            // touching the selection.
            if (requestVersion != pendingCount)
            {
                return;
            }

            stopwatch.Stop();
            // The load time in milliseconds is passed along with the entry count and the resolved
            // game id.
            ApplyGameSelection(entry, filePath, gameId, entryCount, stopwatch.Elapsed.TotalMilliseconds, force);
        }
        catch (Exception ex)
        {
            // A failure shows the file name and the exception message in the hint label, and also
            // as an error status.
            if (controls.HistoryHintLabel is not null)
            {
                controls.HistoryHintLabel.Text = EmbeddedResourceStore.Lookup(2341, 69757, 12, -503935169) + entry.FileName + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + ex.Message;
            }

            SetStatus(EmbeddedResourceStore.Lookup(2342, 69769, 26, -479426057) + ex.Message, LiveSessionStatusTone.Error);
        }
        finally
        {
            if (controls.HistoryFilterCombo is not null)
            {
                controls.HistoryFilterCombo.IsEnabled = true;
            }
        }
    }
}
