using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;
using Support;

namespace App;

/// <summary>
/// Single-pending-event state machine for subtitle display. Buffers normalized OCR text
/// until it stops changing, strips the part of a line that was already shown, and emits
/// versioned <see cref="StableSubtitleEvent"/> records.
/// </summary>
public sealed class SubtitleStabilizer2
{
    /// <summary>
    /// A frame time is never taken as more than 160 ms before now, so a slow OCR pass can shorten
    /// the dwell by at most 160 ms.
    /// </summary>
    private static readonly TimeSpan MaxObservationLag = TimeSpan.FromMilliseconds(160);
    /// <summary>
    /// A near-duplicate of the last accepted text passes the gate again only once the repeat filter
    /// is open and this much time has passed since that text.
    /// </summary>
    private static readonly TimeSpan RepeatAcceptGap = TimeSpan.FromMilliseconds(450);

    private readonly Func<ulong> _getSequence;
    private string? _candidate;
    private string? _candidateDisplay;
    private SubtitleNormBoxDto? _candidateBox;
    private DateTimeOffset _candidateObservedAt;
    private DateTimeOffset _growthStartedAt;
    private bool _pendingHasGrowth;
    private bool _candidateEmitted;
    private string? _lastPublishedCore;
    private string? _lastStablePublished;
    private DateTimeOffset _lastStablePublishTime;
    private bool _allowRepeatAfterGap = true;

    /// <summary>Short dwell delay when text ends with terminal punctuation (finished sentence).</summary>
    public TimeSpan TerminalDwellDelay { get; }

    /// <summary>Longer dwell used when the text does not end a sentence.</summary>
    public TimeSpan MidSentenceDwellDelay { get; }

    /// <summary>Maximum wait for another longer PS5 candidate while text keeps growing.</summary>
    public TimeSpan MaxContinuousGrowthHold { get; }

    public SubtitleStabilizer2(
        Func<ulong> getSequence,
        TimeSpan? terminalDwellDelay = null,
        TimeSpan? midSentenceDwellDelay = null,
        TimeSpan? maxContinuousGrowthHold = null)
    {
        _getSequence = getSequence ?? throw new ArgumentNullException(nameof(getSequence));
        TerminalDwellDelay = terminalDwellDelay ?? TimeSpan.FromMilliseconds(550);
        MidSentenceDwellDelay = midSentenceDwellDelay ?? TimeSpan.FromMilliseconds(680);
        MaxContinuousGrowthHold = maxContinuousGrowthHold ?? TimeSpan.FromMilliseconds(4500);
    }

    /// <summary>Whether the pending candidate has grown since it was started.</summary>
    public bool LastPendingHadGrowth => _pendingHasGrowth;

    /// <summary>Clears buffered state, publish history and the repeat filter.</summary>
    public void Reset()
    {
        ClearCandidate();
        _lastPublishedCore = null;
        _lastStablePublished = null;
        _lastStablePublishTime = DateTimeOffset.MinValue;
        _allowRepeatAfterGap = true;
    }

    /// <summary>Clears the candidate and forgets the last emitted text.</summary>
    public void ClearEmitted()
    {
        // The last accepted text and its time are kept, so the repeat gate still compares against
        // them.
        ClearCandidate();
        _lastPublishedCore = null;
        _allowRepeatAfterGap = true;
    }

    /// <summary>Replaces the pending candidate with <paramref name="text"/> and starts a growth hold.</summary>
    public void TrackPending(string text, SubtitleNormBoxDto? normBox, DateTimeOffset nowUtc)
    {
        var normalizedText = NormalizeText(text);
        // Unlike in Process, empty text here is ignored and existing state is left alone.
        if (normalizedText.Length == 0)
        {
            return;
        }

        _candidate = normalizedText;
        _candidateDisplay = normalizedText;
        _candidateBox = normBox;
        _candidateObservedAt = nowUtc;
        _growthStartedAt = nowUtc;
        _pendingHasGrowth = true;
        _candidateEmitted = false;
    }

    /// <summary>
    /// Observes one OCR candidate at <paramref name="nowUtc"/> and returns a
    /// <see cref="StableSubtitleEvent"/> when a new display candidate is ready, or
    /// <c>null</c> while still debouncing.
    /// </summary>
    public StableSubtitleEvent? Process(
        string text,
        DateTimeOffset nowUtc,
        SubtitleNormBoxDto? normBox = null,
        DateTimeOffset? observedAtUtc = null)
    {
        var normalizedText = NormalizeText(text);
        if (normalizedText.Length == 0)
        {
            // An empty frame means the subtitle left the screen. Dropping the publish history lets
            // the same line reappear later as new instead of being stripped against the old one.
            ClearAfterEmptyFrame();
            return null;
        }

        var effectiveObservedAt = GetEffectiveObservedAt(nowUtc, observedAtUtc);
        // After a publish, each frame is checked against the published text first, so a growing
        // line is released only as its new tail.
        if (_lastPublishedCore is not null)
        {
            return ProcessAfterPublish(normalizedText, nowUtc, effectiveObservedAt, normBox);
        }

        if (_candidate is null)
        {
            // A first sighting has no growth flag, so only the dwell can release it.
            StartCandidate(normalizedText, effectiveObservedAt, nowUtc, normBox, false);
            return null;
        }

        return UpdateCandidate(normalizedText, nowUtc, effectiveObservedAt, normBox);
    }

    /// <summary>
    /// Emits the pending candidate once it has stayed unchanged for its dwell delay, or once
    /// a growing candidate has been held for <see cref="MaxContinuousGrowthHold"/>.
    /// </summary>
    public StableSubtitleEvent? TryFlush(DateTimeOffset nowUtc)
    {
        if (_candidate is null || _candidateDisplay is null)
        {
            return null;
        }

        if (_candidateEmitted)
        {
            return null;
        }

        var dwell = DwellDelayFor(_candidateDisplay);
        // For example, "Hello there." seen at t=0 is stable from 550 ms, while "Hello there" is
        // stable only from 680 ms.
        var isStable = nowUtc - _candidateObservedAt >= dwell;
        // The growth clock is not moved by further growth, so it caps the total hold rather than
        // the gap between changes.
        var heldTooLong = _pendingHasGrowth && nowUtc - _growthStartedAt >= MaxContinuousGrowthHold;
        if (!isStable && !heldTooLong)
        {
            return null;
        }

        return Emit(nowUtc);
    }

    /// <summary>
    /// Deduplication gate: rejects text that is largely identical to the last accepted text,
    /// unless the filter was reset and enough time has passed since that text.
    /// </summary>
    public bool IsStableCandidate(string text, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (_lastStablePublished is not null)
        {
            var gap = nowUtc - _lastStablePublishTime;
            // The repeat filter is open after construction, Reset, ClearEmitted, an empty frame or
            // unrelated text. It closes on the next acceptance.
            if (!(_allowRepeatAfterGap && gap >= RepeatAcceptGap)
                && DuplicateTextFilter.AreSimilar(_lastStablePublished, text, 0.86, 0.85, 0.72))
            {
                return false;
            }
        }

        _lastStablePublished = text;
        _lastStablePublishTime = nowUtc;
        _allowRepeatAfterGap = false;
        return true;
    }

    /// <summary>
    /// Trims the text, removes trailing PlayStation UI glyphs and a lone trailing "v" that
    /// follows a finished sentence.
    /// </summary>
    public static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var span = text.AsSpan().Trim();
        // Glyphs and the spaces between them are stripped repeatedly. For example, "Go! ▸ ▼"
        // becomes "Go!".
        while (span.Length > 0 && IsSubtitleBlockingGlyphChar(span[^1]))
        {
            span = span[..^1].TrimEnd();
        }

        // For example, "Run! v" becomes "Run!", while "Go v" stays as it is because "Go" does not
        // end with sentence punctuation.
        if (span.Length >= 4
            && (span[^1] == 'v' || span[^1] == 'V')
            && char.IsWhiteSpace(span[^2]))
        {
            var withoutMarker = span[..^2].TrimEnd();
            if (withoutMarker.Length >= 2 && IsSentenceEndChar(withoutMarker[^1]))
            {
                span = withoutMarker;
            }
        }

        // Trimming only removes characters, so an equal length means nothing changed and the same
        // instance is returned.
        return span.Length != text.Length ? span.ToString() : text;
    }

    /// <summary>
    /// True when the text, ignoring closing quotes and brackets, ends with <c>.</c>, <c>!</c>
    /// or <c>?</c> and not with an ellipsis.
    /// </summary>
    public static bool EndsSentence(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var span = text.AsSpan().TrimEnd();
        // Closing quotes and brackets are skipped, so "Stop!") still counts as finished.
        while (span.Length > 0 && span[^1] is '"' or '\'' or ')' or ']' or '’' or '”')
        {
            span = span[..^1].TrimEnd();
        }

        if (span.Length == 0)
        {
            return false;
        }

        var last = span[^1];
        // Trailing-off text gets the longer mid-sentence dwell.
        if (last == '…'
            || span.EndsWith(HashHelper.LookupString(877, 28537, 2, -1443097131).AsSpan(), StringComparison.Ordinal)
            || span.EndsWith(HashHelper.LookupString(510, 11654, 3, -1875132993).AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        return last is '.' or '!' or '?';
    }

    /// <summary>
    /// Returns the part of <paramref name="current"/> that follows the already shown
    /// <paramref name="previous"/>, prefixed with the speaker when one is known, or
    /// <c>null</c> when there is no meaningful new tail.
    /// </summary>
    public static string? StripOverlap(string previous, string current)
    {
        var previousHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(previous, out _, out var previousSpeaker, out var previousDialogue);
        var currentHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(current, out _, out var currentSpeaker, out var currentDialogue);
        var previousText = previousHasSpeaker ? previousDialogue.Trim() : previous.Trim();
        var currentText = currentHasSpeaker ? currentDialogue.Trim() : current.Trim();
        // The speaker comes from the current text, or from the previous one when the current read
        // lost its label.
        var speaker = currentHasSpeaker ? currentSpeaker : previousHasSpeaker ? previousSpeaker : null;
        var previousStem = previousText.TrimEnd('.', '…', ' ');

        int overlap;
        if (currentText.StartsWith(previousText, StringComparison.OrdinalIgnoreCase))
        {
            overlap = previousText.Length;
        }
        else if (previousStem.Length >= 3 && currentText.StartsWith(previousStem, StringComparison.OrdinalIgnoreCase))
        {
            overlap = previousStem.Length;
        }
        else
        {
            overlap = FindFuzzyPrefixEnd(previousText, currentText);
        }

        // Zero or less means no shared head. Reaching the full length means nothing new follows.
        if (overlap <= 0 || overlap >= currentText.Length)
        {
            return null;
        }

        var tail = currentText[overlap..].TrimStart(' ', '.', ',', ';', ':', '-', '—', '…');
        // A tail with fewer than three letters or digits, such as "a.", is taken as noise and
        // dropped.
        if (!HasEnoughWordCharacters(tail))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(speaker))
        {
            return tail;
        }

        return speaker + HashHelper.LookupString(553, 13129, 2, -2058544921) + tail;
    }

    private StableSubtitleEvent? ProcessAfterPublish(
        string current,
        DateTimeOffset nowUtc,
        DateTimeOffset observedAt,
        SubtitleNormBoxDto? normBox)
    {
        var published = _lastPublishedCore!;
        // Text equal or similar to what was published is only looked at again when it continues
        // it. Anything else is a repeat of the shown line.
        if (string.Equals(published, current, StringComparison.Ordinal)
            || DuplicateTextFilter.AreSimilar(published, current, 0.86, 0.85, 0.72))
        {
            if (!IsContinuation(published, current))
            {
                return null;
            }

            var repeatedTail = StripOverlap(published, current);
            if (repeatedTail is null)
            {
                // Nothing meaningful was added, so the current text becomes the reference for
                // measuring later growth.
                _lastPublishedCore = current;
                return null;
            }

            return UpdateContinuation(current, repeatedTail, nowUtc, observedAt, normBox);
        }

        if (current.Length > published.Length && IsContinuation(published, current))
        {
            var tail = StripOverlap(published, current);
            if (tail is not null)
            {
                return UpdateContinuation(current, tail, nowUtc, observedAt, normBox);
            }
        }

        // Unrelated text ends the published line. Publish history is dropped and the repeat filter
        // reopens before a fresh candidate starts.
        _lastPublishedCore = null;
        _allowRepeatAfterGap = true;
        StartCandidate(current, observedAt, nowUtc, normBox, false);
        return null;
    }

    private StableSubtitleEvent? UpdateContinuation(
        string text,
        string display,
        DateTimeOffset nowUtc,
        DateTimeOffset observedAt,
        SubtitleNormBoxDto? normBox)
    {
        // The first continuation frame starts a growth hold, so a line that keeps growing is
        // released after at most MaxContinuousGrowthHold.
        if (_candidate is null)
        {
            _candidate = text;
            _candidateDisplay = display;
            _candidateBox = normBox;
            _candidateObservedAt = observedAt;
            _growthStartedAt = nowUtc;
            _pendingHasGrowth = true;
            _candidateEmitted = false;
            return null;
        }

        // A near-identical reread keeps the stored text and its dwell clock, so jitter does not
        // postpone release. Only the box is refreshed.
        if (!string.Equals(_candidate, text, StringComparison.Ordinal)
            && DuplicateTextFilter.AreSimilar(_candidate, text, 0.86, 0.85, 0.72))
        {
            if (normBox is not null)
            {
                _candidateBox = normBox;
            }

            return TryFlush(nowUtc);
        }

        if (IsContinuation(_candidate, text))
        {
            if (text.Length > _candidate.Length)
            {
                _candidateObservedAt = nowUtc;
                _pendingHasGrowth = true;
                _candidate = text;
                _candidateDisplay = display;
            }

            if (normBox is not null)
            {
                _candidateBox = normBox;
            }

            return TryFlush(nowUtc);
        }

        _candidate = text;
        _candidateDisplay = display;
        if (normBox is not null)
        {
            _candidateBox = normBox;
        }

        return null;
    }

    private StableSubtitleEvent? UpdateCandidate(
        string current,
        DateTimeOffset nowUtc,
        DateTimeOffset observedAt,
        SubtitleNormBoxDto? normBox)
    {
        var previous = _candidate!;
        if (string.Equals(previous, current, StringComparison.Ordinal))
        {
            if (normBox is not null)
            {
                _candidateBox = normBox;
            }

            return TryFlush(nowUtc);
        }

        // An OCR variant replaces the text but keeps the dwell clock, so jitter alone never delays
        // release.
        if (DuplicateTextFilter.AreSimilar(previous, current, 0.86, 0.85, 0.72))
        {
            _candidate = current;
            _candidateDisplay = current;
            if (normBox is not null)
            {
                _candidateBox = normBox;
            }

            return TryFlush(nowUtc);
        }

        if (IsContinuation(previous, current))
        {
            // A jump of 16 or more characters keeps the clamped frame time as the dwell clock, so
            // it can be released up to 160 ms sooner. A smaller growth restarts the dwell from
            // now.
            var largeGrowth = current.Length - previous.Length >= 16;
            _candidateObservedAt = largeGrowth ? observedAt : nowUtc;
            // A near-prefix that is not longer keeps the longer text, while the dwell still
            // restarts.
            if (current.Length > previous.Length)
            {
                _candidate = current;
                _candidateDisplay = current;
            }

            _pendingHasGrowth = true;
            _candidateEmitted = false;
            if (normBox is not null)
            {
                _candidateBox = normBox;
            }

            return TryFlush(nowUtc);
        }

        // Unrelated text reopens the repeat filter and starts a candidate without a growth hold.
        _allowRepeatAfterGap = true;
        StartCandidate(current, observedAt, nowUtc, normBox, false);
        return null;
    }

    private StableSubtitleEvent? Emit(DateTimeOffset nowUtc)
    {
        var core = _candidate;
        var display = _candidateDisplay!;
        var box = _candidateBox;
        // A line with no letters or digits in its dialogue is recorded as published so it does not
        // restart as a candidate, but it yields no event.
        if (IsJunk(display))
        {
            _lastPublishedCore = core;
            ClearCandidate();
            return null;
        }

        _candidateEmitted = true;
        _lastPublishedCore = core;
        ClearCandidate();
        // A sequence number is drawn only for events actually returned.
        return new StableSubtitleEvent(_getSequence(), display, false, box);
    }

    private void ClearAfterEmptyFrame()
    {
        ClearCandidate();
        _lastPublishedCore = null;
        _allowRepeatAfterGap = true;
    }

    private void StartCandidate(
        string text,
        DateTimeOffset observedAt,
        DateTimeOffset growthStartedAt,
        SubtitleNormBoxDto? normBox,
        bool hasGrowth)
    {
        _candidate = text;
        _candidateDisplay = text;
        _candidateBox = normBox;
        _candidateObservedAt = observedAt;
        _growthStartedAt = growthStartedAt;
        _pendingHasGrowth = hasGrowth;
        _candidateEmitted = false;
    }

    private void ClearCandidate()
    {
        _candidate = null;
        _candidateDisplay = null;
        _candidateBox = null;
        _candidateObservedAt = DateTimeOffset.MinValue;
        _growthStartedAt = DateTimeOffset.MinValue;
        _candidateEmitted = false;
    }

    private TimeSpan DwellDelayFor(string? candidateText)
        => EndsSentence(candidateText)
            ? TerminalDwellDelay
            : MidSentenceDwellDelay;

    private static DateTimeOffset GetEffectiveObservedAt(DateTimeOffset nowUtc, DateTimeOffset? observedAtUtc)
    {
        // OCR work can finish noticeably after the frame was observed. Use the frame time
        // as the stability clock, but ignore future values and clamp old ones to a lag budget.
        if (!observedAtUtc.HasValue)
        {
            return nowUtc;
        }

        var observed = observedAtUtc.GetValueOrDefault();
        if (observed > nowUtc)
        {
            return nowUtc;
        }

        var minimum = nowUtc - MaxObservationLag;
        return observed < minimum ? minimum : observed;
    }

    /// <summary>True when <paramref name="current"/> continues <paramref name="previous"/>, also per speaker.</summary>
    private static bool IsContinuation(string previous, string current)
    {
        if (SubtitleStabilizer.IsNearPrefix(previous, current))
        {
            return true;
        }

        if (!SpeakerParser.TryParseSpeakerDialogue(previous, out _, out var previousSpeaker, out var previousDialogue)
            || !SpeakerParser.TryParseSpeakerDialogue(current, out _, out var currentSpeaker, out var currentDialogue))
        {
            return false;
        }

        // Speaker names that differ by OCR noise still match when their similarity is at least
        // 0.65.
        if (!string.Equals(previousSpeaker, currentSpeaker, StringComparison.OrdinalIgnoreCase)
            && DuplicateTextFilter.LevenshteinSimilarity(previousSpeaker.ToLowerInvariant(), currentSpeaker.ToLowerInvariant()) < 0.65)
        {
            return false;
        }

        return SubtitleStabilizer.IsNearPrefix(previousDialogue, currentDialogue);
    }

    /// <summary>
    /// Length of the head of <paramref name="current"/> that fuzzily matches
    /// <paramref name="previous"/>, extended by up to three characters to finish a cut word,
    /// or -1 when the heads differ.
    /// </summary>
    private static int FindFuzzyPrefixEnd(string previous, string current)
    {
        var length = Math.Min(previous.Length, current.Length);
        if (length < 4)
        {
            return -1;
        }

        var head = current.Substring(0, length);
        if (DuplicateTextFilter.LevenshteinSimilarity(previous.ToLowerInvariant(), head.ToLowerInvariant()) < 0.85)
        {
            return -1;
        }

        // Extends past a word cut at the boundary by at most three characters. For example,
        // previous "Hello wor" and current "Hello world is big" give 11, so the tail is "is big".
        var end = length;
        while (end < current.Length && char.IsLetterOrDigit(current[end]))
        {
            if (end - length > 2)
            {
                return end;
            }

            end++;
        }

        return end;
    }

    private static bool HasEnoughWordCharacters(string text)
    {
        var count = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsLetterOrDigit(text[i]))
            {
                count++;
            }
        }

        return count >= 3;
    }

    /// <summary>True when the dialogue part of the text has no letters or digits.</summary>
    private static bool IsJunk(string text)
    {
        var body = SpeakerParser.TryParseSpeakerDialogue(text, out _, out _, out var dialogue) ? dialogue : text;
        for (var i = 0; i < body.Length; i++)
        {
            if (char.IsLetterOrDigit(body[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>PlayStation-style UI glyphs that OCR often places after the real subtitle.</summary>
    private static bool IsSubtitleBlockingGlyphChar(char ch)
        => ch is '▸' or '►' or '▼' or '▽' or '▾' or '◀' or '◁' or '◆' or '◇';

    private static bool IsSentenceEndChar(char ch)
        => ch is '.' or '!' or '?' or '"' or '\'' or '’' or '”' or '…';
}
