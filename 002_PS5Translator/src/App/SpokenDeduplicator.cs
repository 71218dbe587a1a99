/*
 * Remembers recently voiced lines and decides whether new text repeats one of them. RegisterSpeech
 * derives normalized, compact and word forms of the text. Under a lock, it prunes entries past the
 * age limit and compares the text against each remaining entry with IsMatch. It stores the text
 * only when nothing matches. IsSameUtterance runs the same IsMatch test on two standalone strings
 * without touching the history. Every read and write of the shared list happens inside the _gate
 * lock.
 */
using PronounGuides;

namespace App;

/// <summary>
/// Guards the ASR path against TTS echo loops.
///
/// This guard keeps a short memory of everything this process has voiced
/// and matches incoming ASR against it by text, so a phrase that comes back
/// through the microphone shortly after it was spoken is recognized as an echo.
/// </summary>
public sealed partial class SpokenDeduplicator
{
    /// <summary>
    /// Cap on stored entries; the constructor floors it at 2, so passing 0 or a negative number
    /// still keeps two lines.
    /// </summary>
    private readonly int _maxEntries;
    /// <summary>
    /// Entries older than this are pruned at the next registration; the default is 8.5 seconds.
    /// </summary>
    private readonly TimeSpan _maxAge;
    private readonly object _gate = new();
    /// <summary>
    /// Kept in insertion order, so index 0 is always the oldest inserted entry, which the trimming
    /// loop relies on.
    /// </summary>
    private readonly List<SpokenEntry> _spoken = new(8);

    public SpokenDeduplicator(int maxEntries = 6, TimeSpan? maxAge = null)
    {
        _maxEntries = Math.Max(2, maxEntries);
        _maxAge = maxAge ?? TimeSpan.FromSeconds(8.5);
    }

    public void ClearHistory()
    {
        lock (_gate)
        {
            _spoken.Clear();
        }
    }

    /// <summary>
    /// Returns false without storing when the body normalizes to empty or matches a live entry;
    /// otherwise it records the line and returns true.
    /// </summary>
    public bool RegisterSpeech(string speaker, string body, DateTimeOffset nowUtc)
    {
        var normalized = Normalize(body);
        if (normalized.Length == 0)
        {
            return false;
        }

        var trimmedBody = SpeakerParser.NormalizeSpeaker(speaker).Trim();
        var compactBody = Compact(normalized);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        lock (_gate)
        {
            // Pruning before the loop keeps expired lines from matching; the test is strict, so an
            // entry exactly _maxAge old survives.
            _spoken.RemoveAll(entry => nowUtc - entry.TimestampUtc > _maxAge);
            foreach (var entry in _spoken)
            {
                // Clamped at zero so a nowUtc earlier than a stored timestamp gives age 0 rather
                // than a negative value.
                var age = Math.Max(
                    0,
                    (nowUtc - entry.TimestampUtc).TotalSeconds);
                if (IsMatch(
                    entry.Speaker,
                    entry.NormalizedBody,
                    entry.CompactBody,
                    entry.Words,
                    trimmedBody,
                    normalized,
                    compactBody,
                    words,
                    age))
                {
                    return false;
                }
            }

            _spoken.Add(new SpokenEntry(
                trimmedBody,
                normalized,
                compactBody,
                words,
                nowUtc));

            // Drops the oldest entries first; with the default cap of 6, a seventh registration
            // removes the first one.
            while (_spoken.Count > _maxEntries)
            {
                _spoken.RemoveAt(0);
            }

            return true;
        }
    }

    /// <summary>
    /// Passes an age of 1 second, so the 6.5-second limit in IsMatch never rejects these pairs.
    /// </summary>
    public static bool IsSameUtterance(string speaker, string text, string otherSpeaker, string other)
    {
        var normalized = Normalize(text);
        var otherNormalized = Normalize(other);
        if (normalized.Length == 0 || otherNormalized.Length == 0)
        {
            return false;
        }

        var spoken = SpeakerParser.NormalizeSpeaker(speaker).Trim();
        var otherSpoken = SpeakerParser.NormalizeSpeaker(otherSpeaker).Trim();
        var compact = Compact(normalized);
        var otherCompact = Compact(otherNormalized);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var otherWords = otherNormalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return IsMatch(
            spoken,
            normalized,
            compact,
            words,
            otherSpoken,
            otherNormalized,
            otherCompact,
            otherWords,
            1);
    }

    private static bool IsMatch(
        string spokenSpeaker,
        string spokenNormalizedBody,
        string spokenCompactBody,
        string[] spokenWords,
        string candidateSpeaker,
        string candidateNormalizedBody,
        string candidateCompactBody,
        string[] candidateWords,
        double spokenAgeSeconds)
    {
        // Only two non-empty speakers that differ both by case-insensitive comparison and by
        // PronounResolver.NamesMatch take this strict branch; an empty speaker on either side
        // falls through to the looser checks below.
        if (spokenSpeaker.Length > 0
            && candidateSpeaker.Length > 0
            && !string.Equals(spokenSpeaker, candidateSpeaker, StringComparison.OrdinalIgnoreCase)
            && !PronounResolver.NamesMatch(spokenSpeaker, candidateSpeaker))
        {
            // Short or stale pairs from different speakers never match: a 3-word line, or one
            // voiced 7 seconds ago, returns false even when the texts are identical. With the
            // default 8.5-second history, entries between 6.5 and 8.5 seconds old can only match a
            // same or unnamed speaker.
            if (Math.Min(spokenWords.Length, candidateWords.Length) < 4
                || Math.Min(spokenCompactBody.Length, candidateCompactBody.Length) < 12
                || spokenAgeSeconds > 6.5)
            {
                return false;
            }

            return TokenJaccard(spokenWords, candidateWords) >= 0.80
                || DuplicateTextFilter.LevenshteinSimilarity(spokenNormalizedBody, candidateNormalizedBody) >= 0.80;
        }
        if (string.Equals(
            spokenNormalizedBody,
            candidateNormalizedBody,
            StringComparison.Ordinal))
        {
            return true;
        }

        // Both thresholds use the shorter side, so when a long line meets a short one, the short
        // one's length decides which checks apply.
        var compactLength = Math.Min(spokenCompactBody.Length, candidateCompactBody.Length);
        var wordCount = Math.Min(spokenWords.Length, candidateWords.Length);
        if (compactLength >= 10)
        {
            if (spokenCompactBody.Contains(candidateCompactBody, StringComparison.Ordinal)
                || candidateCompactBody.Contains(spokenCompactBody, StringComparison.Ordinal))
            {
                // One is a prefix/substring of the other after fix differences
                // are stripped. Covers the common stitched ASR case, where an
                // utterance partially overlaps an earlier TTS line.
                return true;
            }
        }

        if (compactLength >= 10
            && DuplicateTextFilter.LevenshteinSimilarity(spokenNormalizedBody, candidateNormalizedBody) >= 0.72)
        {
            return true;
        }

        if (wordCount >= 4
            && TokenJaccard(spokenWords, candidateWords) >= 0.75)
        {
            return true;
        }

        // Last check, on the compact forms: it uses the bounded variant with a limit of 4 and a
        // lower 0.68 threshold, but needs at least 14 compact characters.
        if (compactLength >= 14
            && DuplicateTextFilter.BoundedLevenshteinSimilarity(spokenCompactBody, candidateCompactBody, 4) >= 0.68)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts distinct words shared by both arrays and divides by the smaller distinct-set size
    /// rather than the union. For example, {a,b,c,d} against {a,b,c,e,f} shares 3 words out of a
    /// minimum of 4, giving 0.75. A short line wholly contained in a longer one scores 1.
    /// </summary>
    private static double TokenJaccard(string[] a, string[] b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        var left = new HashSet<string>(a, StringComparer.Ordinal);
        var right = new HashSet<string>(b, StringComparer.Ordinal);
        var denom = Math.Min(left.Count, right.Count);
        if (denom == 0)
        {
            return 0;
        }

        var matches = 0;
        foreach (var item in left)
        {
            if (right.Contains(item))
            {
                matches++;
            }
        }

        return (double)matches / denom;
    }

    /// <summary>
    /// Stores the derived forms at registration so later comparisons reuse them instead of
    /// recomputing them.
    /// </summary>
    private sealed record SpokenEntry(
        string Speaker,
        string NormalizedBody,
        string CompactBody,
        string[] Words,
        DateTimeOffset TimestampUtc);
}
