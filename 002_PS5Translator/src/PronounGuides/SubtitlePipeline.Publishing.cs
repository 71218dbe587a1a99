/*
 * Decides when recognized subtitle text is stable enough to emit, adapts the session's pacing from
 * how lines arrive, clears state after silence, and hands accepted lines on for translation.
 * PublishEventAsync passes an event through the menu guard and then through the typewriter
 * stabilizer or the duplicate filter. It then either publishes a cached translation under the
 * translation gate or registers an in-flight slot and starts translation on the thread pool.
 * HandleRecognizedText and ObserveRecognizedText share pacing counters with EmitPendingSubtitle,
 * which resets them, while ExpirePacingAsync clears more state the longer the silence lasts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;
using Support;

namespace PronounGuides;

public sealed partial class SubtitlePipeline : IAsyncDisposable
{
    private static readonly TimeSpan StableTextWindow = TimeSpan.FromMilliseconds(380);

    /// <summary>
    /// Follows how one line grows while pacing is Adaptive. The first text sets a baseline,
    /// identical text is ignored, a near-prefix extension counts as a growth step that may emit,
    /// and dissimilar text starts a new baseline.
    /// </summary>
    private void HandleRecognizedText(string text, SubtitleNormBoxDto? box, DateTimeOffset observedAt)
    {
        // The session override wins over the configured filter, and Adaptive is the default when
        // neither is set.
        var mode = pacingOverride ?? Options.Filters?.PacingMode ?? SubtitlePacingMode.Adaptive;
        if (mode != SubtitlePacingMode.Adaptive)
            return;

        var normalized = SubtitleStabilizer2.NormalizeText(text);
        if (normalized.Length == 0)
            return;

        // After ExpirePacingAsync clears the baseline, the next text only seeds it and is never
        // emitted on its own.
        if (lastCommittedText is null)
        {
            lastCommittedText = normalized;
            lastChangeTime = observedAt;
            committedStepCount = 0;
            return;
        }

        if (string.Equals(lastCommittedText, normalized, StringComparison.Ordinal))
            return;

        if (SubtitleStabilizer.IsNearPrefix(lastCommittedText, normalized))
        {
            // Clearing autoAdvance records that growth was seen, which ObserveRecognizedText reads
            // later.
            autoAdvance = false;
            var growth = normalized.Length - lastCommittedText.Length;
            lastCommittedText = normalized;
            committedStepCount++;
            // Emitting needs at least two growth steps outside typewriter RPG mode, plus either
            // 140 ms since lastChangeTime or at least 4 new characters. lastChangeTime is not
            // moved on growth, so the time counts from the line's start. Example: "Hel" to "Hello"
            // to "Hello th" is a second step of 3 characters, so it emits only if 140 ms have
            // passed.
            if (!IsTypewriterRpgActive && committedStepCount >= 2)
            {
                if (observedAt - lastChangeTime >= TimeSpan.FromMilliseconds(140) || growth >= 4)
                    EmitPendingSubtitle(observedAt, box);
            }
            return;
        }

        // Similar text that is not a prefix extension, such as OCR jitter, leaves every field
        // unchanged. autoAdvance becomes true only while frameCounter is zero.
        if (!DuplicateTextFilter.AreSimilar(lastCommittedText, normalized, 0.86, 0.85, 0.72))
        {
            lastCommittedText = normalized;
            lastChangeTime = observedAt;
            committedStepCount = 0;
            autoAdvance = frameCounter == 0;
        }
    }

    /// <summary>
    /// Hands the stabilizer's unemitted text to the typewriter stabilizer, preferring the
    /// stabilizer's own pending box over the caller's box.
    /// </summary>
    private void EmitPendingSubtitle(DateTimeOffset now, SubtitleNormBoxDto? box = null)
    {
        var pendingText = stabilizer.GetUnemittedText();
        var pendingBox = stabilizer.GetPendingBox() ?? box;
        if (!string.IsNullOrWhiteSpace(pendingText))
            typewriterStabilizer.TrackPending(pendingText, pendingBox, now);

        // After an emit, the stabilizer and the fallback counters start over, and pacing returns to
        // Adaptive.
        boxMissCount = 0;
        stabilizer.Reset();
        resolvedPacing = ResolvedSessionPacing.Adaptive;
        discardedCount = 0;
        retryCount = 0;

        // The status message is sent only when TryUpdatePacingMode reports a change.
        if (TryUpdatePacingMode(out _))
            onStatus?.Invoke(HashHelper.LookupString(3331, 83692, 95, -465485009));
    }

    /// <summary>
    /// Runs for each published line and counts long lines that appeared without any observed
    /// growth, which moves pacing away from Adaptive or Immediate.
    /// </summary>
    private void ObserveRecognizedText(string text)
    {
        var mode = pacingOverride ?? Options.Filters?.PacingMode ?? SubtitlePacingMode.Adaptive;
        if (mode != SubtitlePacingMode.Adaptive)
            return;

        // Any growth signal resets both counters. autoAdvance and committedStepCount are reset
        // first so the next line starts fresh.
        var hadGrowth = !autoAdvance || typewriterStabilizer.LastPendingHadGrowth || committedStepCount > 0;
        autoAdvance = true;
        committedStepCount = 0;
        if (hadGrowth)
        {
            discardedCount = 0;
            retryCount = 0;
            return;
        }

        // Only the dialogue after a speaker label is measured.
        var body = SpeakerParser.TryParseSpeakerDialogue(text, out _, out _, out var dialogue)
            ? dialogue.Trim()
            : text.Trim();
        var wordCount = body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // A line must have at least 28 characters and 6 words to count. For example, 30 characters
        // in 5 words returns early.
        if (body.Length < 28 || wordCount < 6)
            return;

        if (resolvedPacing == ResolvedSessionPacing.Immediate)
        {
            // Under Immediate, the third qualifying line switches to Deferred. discardedCount is
            // not cleared here.
            if (++discardedCount >= 3)
                resolvedPacing = ResolvedSessionPacing.Deferred;
            return;
        }

        if (resolvedPacing == ResolvedSessionPacing.Adaptive)
        {
            // Under Adaptive, four such lines switch to Deferred and clear the typewriter
            // stabilizer's pending state.
            if (++retryCount >= 4)
            {
                resolvedPacing = ResolvedSessionPacing.Deferred;
                retryCount = 0;
                typewriterStabilizer.Reset();
                if (TryUpdatePacingMode(out _))
                    onStatus?.Invoke(HashHelper.LookupString(3332, 83787, 80, -1710026769));
            }
        }
    }

    private static string FormatErrorMessage(string prefix, Exception error)
    {
        // The exception text has secrets redacted before it is joined to the prefix.
        var redacted = SecretRedactor.RedactSecrets(error.Message);
        return prefix + HashHelper.LookupString(553, 13129, 2, -2058544921) + redacted;
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync();
    }

    /// <summary>
    /// stableSince is set to now only when unset, so the silence is measured from the first call.
    /// After 75 ms the typing baseline is dropped. After EmptySubtitleResetDelay both stabilizers
    /// see empty input. After EmptySubtitleClearDelay the shown subtitle is flushed.
    /// </summary>
    private async Task ExpirePacingAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var since = stableSince ??= now;
        var silenceDelay = now - since;

        if (silenceDelay >= TimeSpan.FromMilliseconds(75))
        {
            lastBoxAt = DateTimeOffset.MinValue;
            strokeRatio = 0d;
            lastCommittedText = null;
            committedStepCount = 0;
            if (IsTypewriterRpgActive)
                typewriterStabilizer.Process(null, now, null, null);
        }

        if (silenceDelay >= Options.EmptySubtitleResetDelay)
        {
            stabilizer.Observe(null, 0d, now, null, false);
            typewriterStabilizer.Process(null, now, null, null);
            // In split-header mode the duplicate filter forgets its history only after 520 ms of
            // silence.
            if (IsSplitHeaderTextActive && silenceDelay >= TimeSpan.FromMilliseconds(520))
                duplicateFilter.Reset();

            if (subtitleVisible && !boxVisible)
            {
                boxVisible = true;
                goneHandler?.Invoke();
                var server = lanServer;
                if (server is not null && server.IsRunning)
                {
                    // A failure to clear the LAN server's subtitle does not stop the remaining
                    // expiry steps.
                    try
                    {
                        await server.ClearSubtitle(cancellationToken);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // The flush waits until no translation slot is in flight.
        if (subtitleVisible && silenceDelay >= Options.EmptySubtitleClearDelay && !HasInFlightSlots())
            await FlushAsync(cancellationToken);
    }

    private async Task PublishEventAsync(
        StableSubtitleEvent stableEvent,
        DateTimeOffset timestamp,
        PacingMeasurement latency,
        CancellationToken cancellationToken,
        FrameSnapshot? frame = null)
    {
        // Events arriving while paused or guarded are dropped without touching any filter.
        if (paused || guardActive)
            return;

        // A confirmed menu drains pending work, and the event is not published.
        if (Options.EnableRealtimeMenuGuard &&
            await menuDetector.ConfirmMenuAsync(stableEvent.Text, frame, frameSource, ocrEngine, Options.OcrLanguageTag, timestamp, cancellationToken))
        {
            await DrainAsync(cancellationToken);
            return;
        }

        var splitHeader = IsSplitHeaderTextActive;
        var typewriter = IsTypewriterRpgActive;
        // Typewriter mode asks the typewriter stabilizer, split-header mode uses the timestamped
        // duplicate check, and any other mode uses the plain duplicate check.
        var accepted = typewriter
            ? typewriterStabilizer.IsStableCandidate(stableEvent.Text, timestamp)
            : splitHeader
                ? duplicateFilter.TryAcceptWithTimestamp(stableEvent.Text, timestamp)
                : duplicateFilter.TryAccept(stableEvent.Text);
        if (!accepted)
            return;

        // In typewriter mode the typewriter stabilizer decides acceptance, but the duplicate filter
        // is still fed the accepted text.
        if (typewriter)
        {
            if (splitHeader)
                duplicateFilter.TryAcceptWithTimestamp(stableEvent.Text, timestamp);
            else
                duplicateFilter.TryAccept(stableEvent.Text);
        }

        ObserveRecognizedText(stableEvent.Text);

        if (splitHeader &&
            SpeakerParser.TryParseSpeakerDialogue(stableEvent.Text, out _, out var speaker, out _) &&
            !string.IsNullOrWhiteSpace(speaker))
        {
            RegisterSpeaker(speaker);
        }

        // The text and its cached glossary variants are remembered so later repeats can be
        // recognised.
        longDeduper.Remember(new SingleItemList<string>(stableEvent.Text));
        if (glossaryCache.TryGetValue(stableEvent.Text, out var variants))
            longDeduper.Remember(variants);

        if ((Options.Filters?.SmartOcrCooldown ?? true) && Options.EmptySubtitleClearDelay >= TimeSpan.FromMilliseconds(350))
        {
            // The OCR hold grows 5 ms per character within 220 to 520 ms. For example, 10
            // characters give 250 ms, 3 characters give 215 ms raised to 220, and 100 characters
            // give 700 ms capped at 520.
            var holdMs = Math.Clamp(200 + stableEvent.Text.Length * 5, 220, 520);
            lastBoxAt = timestamp + TimeSpan.FromMilliseconds(holdMs);
            strokeRatio = strokeTarget;
        }

        if (stableEvent.Box is not null)
        {
            activeBox = stableEvent.Box;
            boxDetectedHandler?.Invoke(Options.GameId, stableEvent.Box);
        }

        // When the option is on and the line passes IsSpokenDialogue, no in-flight slot is used. A
        // cached translation is published, or the source text is logged as its own translation.
        if ((Options.Filters?.SkipTrivialLinesFromAiAndTts ?? false) &&
            SubtitleFilter.IsSpokenDialogue(stableEvent.Text, Options.KnownSpeakers))
        {
            if (translationService.TryTranslateCached(Options.GameId, stableEvent.Text, out var cached, Options.Glossary) && cached is not null)
            {
                // The gate serializes processing, and nextSequence is advanced to at least this
                // event's id first.
                await translationGate.WaitAsync(cancellationToken);
                try
                {
                    if (stableEvent.SequenceId > nextSequence)
                        nextSequence = stableEvent.SequenceId;
                    await ProcessSubtitleAsync(stableEvent, cached, false, latency, cancellationToken);
                }
                finally
                {
                    translationGate.Release();
                }
            }
            else
            {
                translationService.RecordGameTitle(Options.GameId, stableEvent.Text);
                translationLogged?.Invoke(new TranslationLogEntry(
                    DateTimeOffset.Now,
                    stableEvent.Text,
                    stableEvent.Text,
                    HashHelper.LookupString(3333, 83867, 7, -1308015283),
                    HashHelper.LookupString(3334, 83874, 11, -1795208663),
                    null,
                    0d,
                    true,
                    null,
                    null,
                    latency.OcrLatencyMs,
                    latency.BruteForceLatencyMs,
                    latency.BruteForceStep));
                lanServer?.AppendLogEntry(stableEvent.Text, stableEvent.Text, true, null);
            }
            return;
        }

        // Every other line gets an in-flight slot, and its translation runs on the thread pool
        // without being awaited here.
        var (slot, translationTask) = RegisterInFlightSlot(stableEvent, cancellationToken);
        _ = Task.Run(() => TranslateSubtitleAsync(stableEvent, slot, translationTask, latency), CancellationToken.None);
    }

    /// <summary>
    /// Groups spelling variants of one speaker name. It starts with one hit, and the canonical name
    /// is counted once.
    /// </summary>
    private sealed class SessionSpeakerCluster(string canonicalName, int plausibilityScore)
    {
        public string CanonicalName { get; set; } = canonicalName;

        public int PlausibilityScore { get; set; } = plausibilityScore;

        public int HitCount { get; set; } = 1;

        public Dictionary<string, int> VariantCounts { get; } = new(StringComparer.Ordinal) { [canonicalName] = 1 };
    }

    /// <summary>
    /// Done uses RunContinuationsAsynchronously, so code awaiting a slot does not run inline on the
    /// thread that completes it.
    /// </summary>
    private sealed class InFlightTranslationSlot
    {
        public required ulong SequenceId { get; init; }

        public required string Text { get; init; }

        public required CancellationTokenSource Cts { get; init; }

        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Latency figures are carried through to translation log entries.
    /// </summary>
    private readonly struct PacingMeasurement(double ocrLatencyMs, double bruteForceLatencyMs, int bruteForceStep)
    {
        public double OcrLatencyMs { get; } = ocrLatencyMs;

        public double BruteForceLatencyMs { get; } = bruteForceLatencyMs;

        public int BruteForceStep { get; } = bruteForceStep;
    }
}
