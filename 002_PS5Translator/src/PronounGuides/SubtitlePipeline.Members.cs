using System.Diagnostics;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;
using PS5Translator.Core.Vision;
using ScreenTranslation;
using Support;

namespace PronounGuides;

/// <summary>
/// Live subtitles: polls an <see cref="IFrameSource"/>, crops the subtitle area, reads it with an
/// <see cref="IOcrEngine"/>, cleans and stabilises the text, translates it through
/// <see cref="TranslationService"/> and publishes it to local listeners and the LAN hub.
/// </summary>
public sealed partial class SubtitlePipeline
{
    private readonly IFrameSource frameSource;
    private readonly IOcrEngine ocrEngine;
    private readonly TranslationService translationService;
    private volatile ClientHub? lanServer;

    private readonly MenuGuard menuDetector = new();
    private readonly SubtitleStabilizer stabilizer = new();
    private readonly SubtitleStabilizer2 typewriterStabilizer;
    private readonly DuplicateTextFilter duplicateFilter = new();
    private readonly SubtitleDeduper shortDeduper = new();
    private readonly SubtitleDeduper longDeduper = new(24);
    private readonly OcrCache ocrCache = new();
    private readonly SemaphoreSlim translationGate = new(1, 1);

    // Caches keyed by image hash or text; only the frame loop touches them.
    private readonly Dictionary<UInt128, SubtitleNormBoxDto> boxesByHash = new();
    private readonly Dictionary<string, IReadOnlyList<string>> glossaryCache = new(StringComparer.Ordinal);
    private readonly List<string> pendingTexts = new();

    private readonly object imageLock = new();
    private readonly List<BgraImage> recentImages = new();
    private long pendingBytes;
    private DateTimeOffset lastSampleTime = DateTimeOffset.MinValue;

    private readonly object sessionLock = new();
    private readonly List<SessionSpeakerCluster> speakerClusters = new();

    private readonly object slotLock = new();
    private readonly List<InFlightTranslationSlot> inFlightSlots = new();
    private InFlightTranslationSlot? lastSlot;

    private Task? runTask;
    private CancellationTokenSource? runCts;
    private FrameSnapshot? lastFrame;
    private ulong lastSequence;
    private ulong nextSequence;

    private bool paused;
    private bool guardActive;
    private int guardReleasedCount;
    private bool pipelineStarted;
    private int boxRevision;
    private DateTimeOffset sessionStartedAt;

    private bool subtitleVisible;
    private bool boxVisible;
    private SubtitleNormBoxDto? activeBox;
    private DateTimeOffset? stableSince;
    private DateTimeOffset lastBoxAt = DateTimeOffset.MinValue;
    private double strokeRatio;
    private double strokeTarget;
    private double holdSeconds;
    private DateTimeOffset? holdStartTime;
    private bool awaitingSnapshot;
    private BgraImage? strokeReference;

    // Layout probing (see ProcessOcrFrame).
    private ResolvedSessionLayout resolvedLayout;
    private int bSignalStreak;
    private int firstLineCount;
    private string firstLineText = string.Empty;
    private int bodyLineCount;
    private string bodyText = string.Empty;
    private int bodyOffset;
    private int footerLineCount;
    private string footerText = string.Empty;
    private int visionCount;
    private string visionText = string.Empty;

    // Pacing (see HandleRecognizedText and ObserveRecognizedText).
    private SubtitlePacingMode? pacingOverride;
    private SubtitlePacingMode lastPacingMode = SubtitlePacingMode.Adaptive;
    private ResolvedSessionPacing resolvedPacing;
    private string? lastCommittedText;
    private DateTimeOffset lastChangeTime;
    private int committedStepCount;
    private bool autoAdvance;
    private int frameCounter;
    private int boxMissCount;
    private int discardedCount;
    private int retryCount;

    private Action<SubtitleBroadcastMessage>? subtitleReadyHandler;
    private Action<string, SubtitleNormBoxDto>? boxDetectedHandler;
    private Action<TranslationLogEntry>? translationLogged;
    private Action<string>? onStatus;
    private Action<SubtitlePacingMode>? pacingModeChanged;
    private Action<string>? diagnosticHandler;
    private Action? goneHandler;

    public SubtitlePipeline(
        IFrameSource frameSource,
        IOcrEngine ocrEngine,
        ClientHub? lanServer,
        LivePipelineOptions? options,
        TranslationService translationService)
    {
        this.frameSource = frameSource ?? throw new ArgumentNullException(nameof(frameSource));
        this.ocrEngine = ocrEngine ?? throw new ArgumentNullException(nameof(ocrEngine));
        this.translationService = translationService ?? throw new ArgumentNullException(nameof(translationService));
        this.lanServer = lanServer;
        Options = options ?? new LivePipelineOptions();
        // Both stabilisers draw from one sequence, so events from either path stay ordered.
        typewriterStabilizer = new SubtitleStabilizer2(stabilizer.NextSequenceId);
    }

    public LivePipelineOptions Options { get; }

    public bool IsRunning => Volatile.Read(ref runCts) is { IsCancellationRequested: false } && runTask is { IsCompleted: false };

    /// <summary>The normalised box of the subtitle shown last, or null once cleared.</summary>
    public SubtitleNormBoxDto? CurrentActiveSubtitleBox => activeBox;

    public event Action<SubtitleBroadcastMessage>? OnSubtitleReady { add => subtitleReadyHandler += value; remove => subtitleReadyHandler -= value; }

    /// <summary>Raised with the game id and the box of each published subtitle.</summary>
    public event Action<string, SubtitleNormBoxDto>? OnSubtitleBoxDetected { add => boxDetectedHandler += value; remove => boxDetectedHandler -= value; }

    public event Action<TranslationLogEntry>? OnTranslationLogged { add => translationLogged += value; remove => translationLogged -= value; }

    public event Action<string>? OnStatusMessage { add => onStatus += value; remove => onStatus -= value; }

    public event Action<SubtitlePacingMode>? OnEffectivePacingModeChanged { add => pacingModeChanged += value; remove => pacingModeChanged -= value; }

    public event Action<string>? OnDiagnosticLogged { add => diagnosticHandler += value; remove => diagnosticHandler -= value; }

    /// <summary>Raised once when the subtitle area has stayed empty past the reset delay.</summary>
    public event Action? OnSubtitleGone { add => goneHandler += value; remove => goneHandler -= value; }

    /// <summary>The pacing mode in force: Adaptive turns into Manual (typewriter pacing) once typewriter text was detected.</summary>
    public SubtitlePacingMode EffectivePacingMode
    {
        get
        {
            var configured = pacingOverride ?? Options.Filters?.PacingMode ?? SubtitlePacingMode.Adaptive;
            return configured == SubtitlePacingMode.Adaptive && resolvedPacing == ResolvedSessionPacing.Adaptive
                ? SubtitlePacingMode.Manual
                : configured;
        }
    }

    private bool IsTypewriterRpgActive => EffectivePacingMode == SubtitlePacingMode.Manual;

    /// <summary>Speaker names come with the text: forced by Split layout, or a resolved speaker layout.</summary>
    private bool IsSplitHeaderTextActive =>
        Options.Filters?.LayoutMode == SubtitleLayoutMode.Split
        || resolvedLayout is ResolvedSessionLayout.Alternate or ResolvedSessionLayout.WideAlternate;

    /// <summary>The speaker sits in a header row above the dialogue.</summary>
    private bool IsSplitHeaderVisionActive => resolvedLayout == ResolvedSessionLayout.WideAlternate;

    /// <summary>Sets the LAN hub that receives subtitles; null stops network publishing.</summary>
    public void SetSubtitleBroadcaster(ClientHub? hub)
    {
        lanServer = hub;
    }

    /// <summary>Overrides the configured pacing mode and starts pacing detection over.</summary>
    public void SetPacingOverride(SubtitlePacingMode mode)
    {
        ResetPacingState();
        pacingOverride = mode;
        TryUpdatePacingMode(out _);
    }

    /// <summary>
    /// Pauses (true) or resumes (false) frame processing, as the App calls it around its ROI and
    /// quick-translate dialogs; a paused pipeline does not count as active translation.
    /// </summary>
    public void SetEnabled(bool pause)
    {
        paused = pause;
        if (paused)
        {
            Interlocked.Exchange(ref lastFrame, null);
        }

        LicenseUnlockClient.SetTranslationActive(this, !paused && IsRunning);
    }

    /// <summary>
    /// Holds subtitles off (for example while a menu is translated) and lets them back on; letting
    /// them back on resets the menu detector once on the frame loop.
    /// </summary>
    public void SetSubtitlesEnabled(bool enabled)
    {
        guardActive = !enabled;
        if (enabled)
        {
            Interlocked.Increment(ref guardReleasedCount);
        }
    }

    private bool TryUpdatePacingMode(out SubtitlePacingMode mode)
    {
        mode = EffectivePacingMode;
        if (mode == lastPacingMode)
        {
            return false;
        }

        lastPacingMode = mode;
        pacingModeChanged?.Invoke(mode);
        return true;
    }

    private void ResetPacingState()
    {
        resolvedPacing = ResolvedSessionPacing.Immediate;
        lastCommittedText = null;
        lastChangeTime = default;
        committedStepCount = 0;
        autoAdvance = false;
        boxMissCount = 0;
        discardedCount = 0;
        retryCount = 0;
        typewriterStabilizer.Reset();
    }

    private void ResetLayoutFields()
    {
        bSignalStreak = 0;
        firstLineCount = 0;
        firstLineText = string.Empty;
        bodyLineCount = 0;
        bodyText = string.Empty;
        bodyOffset = 0;
        footerLineCount = 0;
        footerText = string.Empty;
        visionCount = 0;
        visionText = string.Empty;
    }

    private void ResetSessionState()
    {
        resolvedLayout = ResolvedSessionLayout.Standard;
        ResetLayoutFields();
        lock (sessionLock)
        {
            speakerClusters.Clear();
        }

        glossaryCache.Clear();
        boxesByHash.Clear();
        activeBox = null;
        UpdateGlitchHold();
    }

    private void RestartSession()
    {
        ResetSessionState();
        ResetPacingState();
        ResetFrameState();
    }

    private void ResetFrameState()
    {
        holdStartTime = null;
        awaitingSnapshot = false;
        strokeReference = null;
    }

    private void ClearStrokeSamples()
    {
        lock (imageLock)
        {
            recentImages.Clear();
            pendingBytes = 0L;
            lastSampleTime = DateTimeOffset.MinValue;
        }
    }

    /// <summary>Drops what was cached from frames seen before a menu closed or the guard was released.</summary>
    private void ReleaseResources()
    {
        ocrCache.Clear();
        boxesByHash.Clear();
        Interlocked.Exchange(ref lastFrame, null);
        ClearStrokeSamples();
        ResetFrameState();
        stableSince = null;
        holdSeconds = 0d;
    }

    private Task ShutdownAsync() => StopAsync();

    /// <summary>
    /// While typewriter pacing is on, compares the subtitle strokes with the previous frame: text
    /// that advanced or wrapped is still being revealed, so the frame is not read yet.
    /// </summary>
    private bool DetectTypewriterStep(BgraImage frame, DateTimeOffset now)
    {
        if (!IsTypewriterRpgActive)
        {
            strokeReference = null;
            return false;
        }

        var previous = strokeReference;
        strokeReference = frame;
        if (previous is null)
        {
            return false;
        }

        var step = TextImageProcessor.ClassifyStrokeStep(previous, frame, out _, out _);
        if (step is TextImageProcessor.TypewriterStrokeStepKind.Advance or TextImageProcessor.TypewriterStrokeStepKind.Wrap)
        {
            awaitingSnapshot = true;
            holdStartTime = null;
            return true;
        }

        awaitingSnapshot = false;
        if (step == TextImageProcessor.TypewriterStrokeStepKind.NewLine)
        {
            holdStartTime = now;
        }

        return false;
    }

    private void CacheNormBox(UInt128 hash, SubtitleNormBoxDto? box)
    {
        if (box is null)
        {
            boxesByHash.Remove(hash);
            return;
        }

        // Bounded like the OCR cache; an overflow just starts over.
        if (boxesByHash.Count >= 256)
        {
            boxesByHash.Clear();
        }

        boxesByHash[hash] = box;
    }

    /// <summary>Remembers the OCR lines a subtitle came from, so rolling mode skips them once it was shown.</summary>
    private void CacheVariantNames(string text, string[] lines)
    {
        if (glossaryCache.Count >= 128)
        {
            glossaryCache.Clear();
        }

        glossaryCache[text] = lines.Select(static line => line.Trim()).Where(static line => line.Length > 0).ToArray();
    }

    /// <summary>Leading lines that are a whole bracketed tag ("[Radio]", "(whispers)") or a music mark.</summary>
    private static int CountLeadingSpeakerTags(string[] lines)
    {
        var count = 0;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            var bracketed = line.Length >= 3
                && ((line[0] == '[' && line[^1] == ']') || (line[0] == '(' && line[^1] == ')') || (line[0] == '<' && line[^1] == '>'));
            var music = line.Length > 0 && line.All(static c => c is '♪' or '♫' or '#' || char.IsWhiteSpace(c));
            if (!bracketed && !music)
            {
                break;
            }

            count++;
        }

        return count;
    }

    private static bool MatchesMenuText(OcrLine line) => MenuGuard.IsMenuText(line.Text);

    /// <summary>The menu check with leading prompt glyphs and brackets stripped first.</summary>
    private static bool MatchesMenuTextAlt(OcrLine line)
    {
        var text = (line.Text ?? string.Empty).TrimStart('[', '(', '•', '·', '>', '-', ' ').Trim();
        return MenuGuard.IsMenuText(text);
    }

    /// <summary>Known speakers from the options plus speakers seen at least twice this session.</summary>
    private IReadOnlyCollection<string> GetKnownSpeakers()
    {
        var known = Options.KnownSpeakers;
        List<string>? session = null;
        lock (sessionLock)
        {
            foreach (var cluster in speakerClusters)
            {
                if (cluster.HitCount >= 2 && (known == null || !known.Contains(cluster.CanonicalName, StringComparer.OrdinalIgnoreCase)))
                {
                    (session ??= new List<string>()).Add(cluster.CanonicalName);
                }
            }
        }

        if (session == null)
        {
            return known ?? Array.Empty<string>();
        }

        if (known != null)
        {
            session.InsertRange(0, known);
        }

        return session;
    }

    /// <summary>
    /// Groups OCR spellings of one speaker; the most seen spelling (on a tie the more name-like
    /// one) becomes the canonical name.
    /// </summary>
    private void RegisterSpeaker(string speaker)
    {
        var name = SpeakerParser.NormalizeSpeaker(speaker);
        if (name.Length < 2)
        {
            return;
        }

        var score = SpeakerParser.ScoreSpeakerName(name);
        lock (sessionLock)
        {
            foreach (var cluster in speakerClusters)
            {
                if (!cluster.VariantCounts.ContainsKey(name) && !IsSpeakerVariant(cluster.CanonicalName, name))
                {
                    continue;
                }

                cluster.HitCount++;
                var hits = cluster.VariantCounts.GetValueOrDefault(name) + 1;
                cluster.VariantCounts[name] = hits;
                var canonicalHits = cluster.VariantCounts.GetValueOrDefault(cluster.CanonicalName);
                if (hits > canonicalHits || (hits == canonicalHits && score > cluster.PlausibilityScore))
                {
                    cluster.CanonicalName = name;
                    cluster.PlausibilityScore = score;
                }

                return;
            }

            if (speakerClusters.Count >= 64)
            {
                speakerClusters.RemoveAt(0);
            }

            speakerClusters.Add(new SessionSpeakerCluster(name, score));
        }
    }

    private static bool IsSpeakerVariant(string canonical, string candidate)
    {
        if (string.Equals(canonical, candidate, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return char.ToUpperInvariant(canonical[0]) == char.ToUpperInvariant(candidate[0])
            && DuplicateTextFilter.LevenshteinSimilarity(canonical.ToUpperInvariant(), candidate.ToUpperInvariant()) >= 0.75;
    }

    /// <summary>Replaces the speaker of a "Speaker: dialogue" line with its session spelling.</summary>
    private string? ResolveSpeakerName(string? text, IReadOnlyCollection<string>? speakers)
    {
        if (string.IsNullOrWhiteSpace(text) || !SpeakerParser.TryParseColonLine(text, out var speaker, out var dialogue))
        {
            return text;
        }

        if (speakers != null && speakers.Contains(speaker, StringComparer.Ordinal))
        {
            return text;
        }

        var name = SpeakerParser.NormalizeSpeaker(speaker);
        lock (sessionLock)
        {
            foreach (var cluster in speakerClusters)
            {
                if (cluster.VariantCounts.ContainsKey(name) && !string.Equals(cluster.CanonicalName, name, StringComparison.Ordinal))
                {
                    return cluster.CanonicalName + ": " + dialogue;
                }
            }
        }

        return text;
    }

    /// <summary>Takes the speaker from the translation, or else from the source line.</summary>
    private static (string Speaker, string Line) SplitSpeakerLine(string translatedText, string sourceText)
    {
        var translated = translatedText?.Trim() ?? string.Empty;
        if (SpeakerParser.TryParseSpeakerDialogue(translated, out _, out var speaker, out var dialogue) && dialogue.Length > 0)
        {
            return (speaker, dialogue);
        }

        if (SpeakerParser.TryParseSpeakerDialogue(sourceText, out _, out var sourceSpeaker, out _))
        {
            return (sourceSpeaker, translated);
        }

        return (string.Empty, translated);
    }

    private bool HasInFlightSlots()
    {
        lock (slotLock)
        {
            return inFlightSlots.Count > 0;
        }
    }

    /// <summary>Adds a slot for one translation; the task returned completes when the previous slot is released.</summary>
    private (InFlightTranslationSlot Slot, Task? Previous) RegisterInFlightSlot(StableSubtitleEvent stableEvent, CancellationToken cancellationToken)
    {
        var slot = new InFlightTranslationSlot
        {
            SequenceId = stableEvent.SequenceId,
            Text = stableEvent.Text,
            Cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken),
        };
        lock (slotLock)
        {
            var previous = lastSlot?.Done.Task;
            inFlightSlots.Add(slot);
            lastSlot = slot;
            return (slot, previous);
        }
    }

    private void ReleaseSlot(InFlightTranslationSlot slot)
    {
        lock (slotLock)
        {
            inFlightSlots.Remove(slot);
            if (ReferenceEquals(lastSlot, slot))
            {
                lastSlot = null;
            }

            slot.Cts.Dispose();
        }

        slot.Done.TrySetResult();
    }

    private void CancelInFlightSlots()
    {
        lock (slotLock)
        {
            foreach (var slot in inFlightSlots)
            {
                slot.Cts.Cancel();
            }
        }
    }

    /// <summary>Clears the shown subtitle for local listeners and the LAN hub.</summary>
    private async Task FlushAsync(CancellationToken cancellationToken)
    {
        subtitleVisible = false;
        boxVisible = true;
        activeBox = null;
        var clearMessage = SubtitleBroadcastMessage.Clear(stabilizer.CurrentSequenceId);
        subtitleReadyHandler?.Invoke(clearMessage);
        var hub = lanServer;
        if (hub is not null && hub.IsRunning)
        {
            await hub.BroadcastSubtitle(clearMessage, cancellationToken);
        }
    }

    /// <summary>
    /// A translation that finished after a newer one was shown: it goes to the log only, so the
    /// newer subtitle stays on screen.
    /// </summary>
    private void PublishTranslation(StableSubtitleEvent sourceEvent, TranslationResult translation, PacingMeasurement timing)
    {
        var (speaker, line) = SplitSpeakerLine(translation.TranslatedText, sourceEvent.Text);
        var displayText = !string.IsNullOrWhiteSpace(speaker)
            ? string.Concat(speaker, HashHelper.LookupString(553, 13129, 2, -2058544921), line)
            : line;
        translationLogged?.Invoke(new TranslationLogEntry(DateTimeOffset.Now, sourceEvent.Text, displayText, translation.SourceTier, translation.ProviderName, translation.ModelName, translation.LatencyMs, false, translation.KeySlotLabel, speaker, timing.OcrLatencyMs, timing.BruteForceLatencyMs, timing.BruteForceStep));
        lanServer?.AppendLogEntry(sourceEvent.Text, displayText, false, null);
    }

    /// <summary>Runs the poll loop on the linked token that StartAsync created.</summary>
    private sealed class ProcessClosure
    {
        public SubtitlePipeline owner = null!;
        public CancellationTokenSource cancellation = null!;

        public Task StartProcessing() => owner.PollLoopAsync(cancellation.Token);
    }

    /// <summary>Shows streamed partial translations of one event while it is still the newest.</summary>
    private sealed class BroadcastClosure
    {
        public SubtitlePipeline owner = null!;
        public StableSubtitleEvent stableEvent = null!;
        public CancellationToken cancellationToken;
        public Stopwatch stopwatch = null!;
        public string? lastSentText;

        public void Broadcast(string partialText)
        {
            if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(partialText)
                || string.Equals(partialText, lastSentText, StringComparison.Ordinal))
            {
                return;
            }

            lastSentText = partialText;
            var interim = new TranslationResult(partialText, "ai", string.Empty, string.Empty, stopwatch.Elapsed.TotalMilliseconds, false);
            _ = PublishInterimAsync(interim);
        }

        private async Task PublishInterimAsync(TranslationResult interim)
        {
            try
            {
                await owner.translationGate.WaitAsync(cancellationToken);
                try
                {
                    if (stableEvent.SequenceId >= owner.nextSequence)
                    {
                        owner.nextSequence = stableEvent.SequenceId;
                        await owner.ProcessSubtitleAsync(stableEvent, interim, true, default, cancellationToken);
                    }
                }
                finally
                {
                    owner.translationGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                owner.diagnosticHandler?.Invoke(FormatErrorMessage(nameof(Broadcast), ex));
            }
        }
    }
}
