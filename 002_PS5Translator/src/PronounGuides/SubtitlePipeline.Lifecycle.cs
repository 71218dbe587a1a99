/*
 * Stops, resets and translates for the subtitle pipeline. StopAsync cancels the run, waits for it
 * to end, clears every stabilizer, deduper and cache, then flushes the LAN server. ResetAsync
 * clears only frame-level state and keeps the run going. TranslateSubtitleAsync translates one
 * stable event in its own slot. It waits a bounded time for the previous translation, then uses
 * translationGate so only one result at a time updates nextSequence and the output.
 */
using System.Diagnostics;
using App;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;
using Support;

namespace PronounGuides;

public sealed partial class SubtitlePipeline : IAsyncDisposable
{
    public async Task StopAsync()
    {
        LicenseUnlockClient.SetTranslationActive(this, false);
        // Swapping the token source out makes stopping idempotent: only the first caller gets it,
        // and later or concurrent calls return here.
        var cancelSource = Interlocked.Exchange(ref runCts, null);
        if (cancelSource is null)
        {
            return;
        }

        // Cancelling the run and the in-flight slots first lets the awaited run task end instead
        // of blocking the stop.
        cancelSource.Cancel();
        CancelInFlightSlots();
        var currentTask = Interlocked.Exchange(ref runTask, null);
        if (currentTask is not null)
        {
            try
            {
                // Any fault or cancellation from the run task is swallowed so the reset below
                // always happens.
                await currentTask;
            }
            catch
            {
            }
        }

        // The source is disposed only after the run task has finished with its token.
        cancelSource.Dispose();
        paused = false;
        // Sequence numbering starts again at zero for the next session.
        nextSequence = 0ul;
        subtitleVisible = false;
        boxVisible = false;
        boxRevision = 0;
        pipelineStarted = false;
        Interlocked.Exchange(ref lastFrame, null);
        ClearStrokeSamples();
        holdSeconds = 0d;
        stableSince = null;
        lastBoxAt = DateTimeOffset.MinValue;
        strokeRatio = 0d;
        strokeTarget = 0d;
        pacingOverride = null;
        stabilizer.Reset();
        typewriterStabilizer.Reset();
        duplicateFilter.Reset();
        shortDeduper.Reset();
        longDeduper.Reset();
        glossaryCache.Clear();
        pendingTexts.Clear();
        menuDetector.ResetState();
        RestartSession();

        var server = lanServer;
        if (server is not null)
        {
            try
            {
                // The 200 ms timeout caps how long stopping can wait on the LAN flush, and any
                // failure there is ignored.
                using var shutdownSource = new CancellationTokenSource(200);
                await server.FlushAsync(shutdownSource.Token).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Unlike StopAsync, this leaves the run, the dedupers and the glossary cache intact, but it
    /// also empties the OCR cache.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        Interlocked.Exchange(ref lastFrame, null);
        ClearStrokeSamples();
        ResetFrameState();
        stabilizer.Reset();
        typewriterStabilizer.Reset();
        ocrCache.Clear();
        holdSeconds = 0d;
        // The output is flushed only when a subtitle is currently shown.
        if (subtitleVisible)
        {
            await FlushAsync(cancellationToken);
        }
    }

    private async Task TranslateSubtitleAsync(
        StableSubtitleEvent sourceEvent,
        InFlightTranslationSlot slot,
        Task? previousTask,
        PacingMeasurement progress)
    {
        var context = new BroadcastClosure();
        context.owner = this;
        context.stableEvent = sourceEvent;
        // Cancellation is tied to this slot, so cancelling the slot stops only this translation.
        context.cancellationToken = slot.Cts.Token;
        try
        {
            try
            {
                context.stopwatch = Stopwatch.StartNew();
                context.lastSentText = null;
                var result = await translationService.TranslateAsync(
                    new TranslationRequest(
                        context.stableEvent.Text,
                        Options.GameId,
                        Options.SourceLanguage,
                        Options.TargetLanguage,
                        Options.Glossary,
                        null,
                        null,
                        null,
                        null),
                    context.cancellationToken,
                    context.Broadcast);
                if (context.cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The wait lasts until the previous translation ends or StableTextWindow passes,
                // whichever comes first, so ordering is kept without stalling on a slow
                // predecessor.
                if (previousTask is not null && !previousTask.IsCompleted)
                {
                    try
                    {
                        await Task.WhenAny(previousTask, Task.Delay(StableTextWindow, context.cancellationToken));
                    }
                    catch (OperationCanceledException) when (context.cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                await translationGate.WaitAsync(context.cancellationToken);
                try
                {
                    // A lower id means a newer event was already handled. For example, event 5
                    // arriving when nextSequence is 7 is only published and never reprocessed.
                    if (context.stableEvent.SequenceId < nextSequence)
                    {
                        PublishTranslation(context.stableEvent, result, progress);
                    }
                    else
                    {
                        nextSequence = context.stableEvent.SequenceId;
                        await ProcessSubtitleAsync(context.stableEvent, result, false, progress, context.cancellationToken);
                    }
                }
                finally
                {
                    translationGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Both messages redact secrets from the exception text before showing it.
                diagnosticHandler?.Invoke(FormatErrorMessage(HashHelper.LookupString(3341, 83997, 17, -343790329), ex));
                onStatus?.Invoke(string.Concat(HashHelper.LookupString(3342, 84014, 19, -1463902565), SecretRedactor.RedactSecrets(ex.Message)));
            }
        }
        finally
        {
            // The slot is released on every path, including the early returns.
            ReleaseSlot(slot);
        }
    }

    private enum ResolvedSessionLayout
    {
        Standard = 0,
        Alternate = 1,
        Wide = 2,
        WideAlternate = 3,
    }

    private enum ResolvedSessionPacing
    {
        Immediate = 0,
        Deferred = 1,
        Adaptive = 2,
    }
}
