/*
 * Decides whether a newly captured line of text repeats one already accepted, so that only new
 * lines are passed on. TryAccept checks the text against the last three accepted lines using
 * AreSimilar. TryAcceptWithTimestamp checks it against up to five lines from a ten-second window
 * using the looser IsNearDuplicate. Both comparers strip bracketed cues, treat a speaker prefix
 * separately from the spoken body, and then try exact, edit-distance and word-overlap tests in
 * turn. All mutable state sits behind one lock, and the two accept paths share only LastAccepted
 * and Reset.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PronounGuides;
using Support;

namespace App {
    public sealed partial class DuplicateTextFilter {
        /// <summary>
        /// Guards _recentTexts, _timedHistory and _lastAccepted, so concurrent callers of the
        /// accept methods, Reset and LastAccepted see a consistent history.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Untimed history for TryAccept, trimmed to the three most recent accepted texts after
        /// each enqueue.
        /// </summary>
        private readonly Queue<string> _recentTexts = new(4);
        /// <summary>
        /// Timed history for TryAcceptWithTimestamp, capped at five entries and pruned by
        /// HistoryWindow relative to each incoming timestamp.
        /// </summary>
        private readonly List<SplitHeaderAcceptedEntry> _timedHistory = new(6);
        /// <summary>
        /// Set by whichever accept path succeeded last; rejected texts never overwrite it.
        /// </summary>
        private string _lastAccepted;

        private sealed record SplitHeaderAcceptedEntry(string Text, DateTimeOffset TimestampUtc);

        /// <summary>
        /// Age limit for timed entries, measured against the caller-supplied timestamp rather than
        /// the clock.
        /// </summary>
        private static readonly TimeSpan HistoryWindow = TimeSpan.FromSeconds(10d);

        /// <summary>
        /// Settable at any time; each accept call reads it once under the lock, so a change affects
        /// only calls that start afterwards.
        /// </summary>
        public double SimilarityThreshold { get; set; }
        public double LongSentenceWordOverlapThreshold { get; } = 0.85;
        public double WordContainmentThreshold { get; } = 0.72;

        public DuplicateTextFilter(double similarityThreshold = 0.86,
            double longSentenceWordOverlapThreshold = 0.85,
            double wordContainmentThreshold = 0.72) {
            SimilarityThreshold = similarityThreshold;
            LongSentenceWordOverlapThreshold = longSentenceWordOverlapThreshold;
            WordContainmentThreshold = wordContainmentThreshold;
        }

        public string LastAccepted { get { lock (_sync) return _lastAccepted; } }

        /// <summary>
        /// Clears both histories together, so the next text given to either accept path is accepted
        /// unless it is null or whitespace.
        /// </summary>
        public void Reset() {
            lock (_sync) {
                _lastAccepted = null;
                _recentTexts.Clear();
                _timedHistory.Clear();
            }
        }

        public bool TryAccept(string text) {
            // Null or whitespace text is rejected and leaves the history untouched.
            if (string.IsNullOrWhiteSpace(text)) return false;
            double threshold;
            lock (_sync) {
                threshold = SimilarityThreshold;
                // A match against any of the up to three remembered texts rejects the input
                // without recording it, so a repeated duplicate does not push older texts out.
                foreach (string recent in _recentTexts) {
                    if (AreSimilar(recent, text, threshold, LongSentenceWordOverlapThreshold,
                        WordContainmentThreshold))
                        return false;
                }
                _lastAccepted = text;
                _recentTexts.Enqueue(text);
                while (_recentTexts.Count > 3) _recentTexts.Dequeue();
            }
            return true;
        }

        /// <summary>
        /// Returns true when two lines look like the same utterance; empty or whitespace input is
        /// never similar. The tests run from cheapest to costliest: exact match after
        /// normalisation, then character similarity, then word-set overlap.
        /// </summary>
        public static bool AreSimilar(string first, string second, double threshold = 0.86,
            double wordOverlapThreshold = 0.85, double wordContainmentThreshold = 0.72) {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            string firstNorm = StripBracketCues(first);
            string secondNorm = StripBracketCues(second);
            // If stripping cues empties either side, both sides fall back to their raw text, so
            // the two are always compared in the same form.
            if (firstNorm.Length == 0 || secondNorm.Length == 0) {
                firstNorm = first;
                secondNorm = second;
            }

            bool firstHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(firstNorm, out _, out string firstSpeaker, out string firstBody);
            bool secondHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(secondNorm, out _, out string secondSpeaker, out string secondBody);
            string firstForm;
            string secondForm;
            // When both lines carry a speaker, differing speakers end the comparison unless they
            // are compatible. The names are compatible if one ends with the other after a space,
            // so "old guard" (guard index 9-5-1=3 is a space) matches "guard". They are also
            // compatible if both bodies are at least 16 characters and the lowercased names score
            // 0.65 or more in LevenshteinSimilarity. Only the bodies are compared afterwards.
            if (firstHasSpeaker && secondHasSpeaker) {
                if (!firstSpeaker.Equals(secondSpeaker, StringComparison.OrdinalIgnoreCase)) {
                    string shorterSpeaker = firstSpeaker.Trim().ToLowerInvariant();
                    string longerSpeaker = secondSpeaker.Trim().ToLowerInvariant();
                    if (!(longerSpeaker.Length > shorterSpeaker.Length && longerSpeaker.EndsWith(shorterSpeaker, StringComparison.Ordinal) && char.IsWhiteSpace(longerSpeaker[longerSpeaker.Length - shorterSpeaker.Length - 1]) ||
                          shorterSpeaker.Length > longerSpeaker.Length && shorterSpeaker.EndsWith(longerSpeaker, StringComparison.Ordinal) &&
                          char.IsWhiteSpace(shorterSpeaker[shorterSpeaker.Length - longerSpeaker.Length - 1]) ? true :
                              firstBody.Length >= 16 && secondBody.Length >= 16 && LevenshteinSimilarity(shorterSpeaker, longerSpeaker) >= 0.65)) return false;
                }
                firstForm = firstBody;
                secondForm = secondBody;
            } else if (firstHasSpeaker != secondHasSpeaker) {
                firstForm = firstHasSpeaker ? firstBody : firstNorm;
                secondForm = secondHasSpeaker ? secondBody : secondNorm;
            } else {
                firstForm = firstNorm;
                secondForm = secondNorm;
            }
            string firstCompared = NormalizeForComparison(firstForm);
            string secondCompared = NormalizeForComparison(secondForm);
            // An empty normalised form on either side counts as not similar, even if the other
            // side is also empty.
            if (firstCompared.Length == 0 || secondCompared.Length == 0) return false;
            if (firstCompared.Equals(secondCompared, StringComparison.Ordinal)) return true;
            // LevenshteinSimilarity is 1 minus the edit distance divided by the longer length, so
            // "kitten" and "sitting" (distance 3, longer 7) score about 0.571 and fall below the
            // default 0.86.
            if (LevenshteinSimilarity(firstCompared, secondCompared) >= threshold) return true;
            string[] firstWords = firstCompared.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] secondWords = secondCompared.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int shortWordCount = Math.Min(firstWords.Length, secondWords.Length);
            int longWordCount = Math.Max(firstWords.Length, secondWords.Length);
            // With four or more words on each side, either Dice over the distinct words or the
            // overlap coefficient can decide. Example: distinct sets {a,b,c,d} and {a,b,c,e} give
            // Dice 6/8 = 0.75 and overlap 3/4 = 0.75, which passes neither default.
            if (shortWordCount >= 4) {
                if (DiceCoefficient(firstWords, secondWords) >= wordOverlapThreshold) return true;
                if (OverlapCoefficient(firstWords, secondWords) >= wordContainmentThreshold) return true;
            } else if (shortWordCount == 3 && longWordCount >= 4 && longWordCount <= 6 && OverlapCoefficient(firstWords, secondWords) >= 0.9) return true;
            return false;
        }

        /// <summary>
        /// Rejects null or whitespace text. Otherwise it prunes stale timed entries, rejects the
        /// text if any remaining entry is a near duplicate, and else records it with its timestamp.
        /// </summary>
        public bool TryAcceptWithTimestamp(string text, DateTimeOffset timestampUtc) {
            if (string.IsNullOrWhiteSpace(text)) return false;
            double threshold;
            lock (_sync) {
                // Walking backwards keeps RemoveAt from shifting entries the loop has not yet
                // visited. The loop starts one before the end, so the newest stored entry is never
                // pruned here, whatever its age.
                for (int i = _timedHistory.Count - 2; i >= 0; i--) {
                    if (timestampUtc - _timedHistory[i].TimestampUtc > HistoryWindow) _timedHistory.RemoveAt(i);
                }
                threshold = SimilarityThreshold;
                foreach (var entry in _timedHistory) {
                    if (IsNearDuplicate(entry.Text, text, threshold, LongSentenceWordOverlapThreshold,
                        WordContainmentThreshold))
                        return false;
                }

                _lastAccepted = text;
                _timedHistory.Add(new SplitHeaderAcceptedEntry(text, timestampUtc));
                while (_timedHistory.Count > 5) _timedHistory.RemoveAt(0);
            }
            return true;
        }

        /// <summary>
        /// Widens AreSimilar. Whatever it accepts is accepted here first. The text is then
        /// re-checked with looser speaker matching, word containment that tolerates inflected
        /// words, and tests on compacted text for partial or truncated lines.
        /// </summary>
        public static bool IsNearDuplicate(string first, string second, double threshold = 0.86,
            double wordOverlapThreshold = 0.85, double textWordCoverageThreshold = 0.72) {
            if (AreSimilar(first, second, threshold, wordOverlapThreshold, textWordCoverageThreshold)) return true;
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;

            string firstNorm = StripBracketCues(first);
            string secondNorm = StripBracketCues(second);
            if (firstNorm.Length == 0 || secondNorm.Length == 0) {
                firstNorm = first;
                secondNorm = second;
            }

            bool firstHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(firstNorm, out _,
                out string firstSpeaker, out string firstBody);
            bool secondHasSpeaker = SpeakerParser.TryParseSpeakerDialogue(secondNorm, out _,
                out string secondSpeaker, out string secondBody);
            string firstComparisonForm, secondComparisonForm;
            if (firstHasSpeaker && secondHasSpeaker) {
                bool sameSpeaker = firstSpeaker.Equals(secondSpeaker, StringComparison.OrdinalIgnoreCase);
                if (!sameSpeaker) {
                    string firstSpeakerLower = firstSpeaker.Trim().ToLowerInvariant();
                    string secondSpeakerLower = secondSpeaker.Trim().ToLowerInvariant();
                    // Differing speakers still count as the same only if both bodies are at least
                    // 12 characters and one rule holds: name similarity of 0.6 or more,
                    // PronounResolver.NamesMatch agreeing, or bodies of 20 or more characters with
                    // names of three or more characters that share a first letter.
                    bool bodyAwareSameSpeaker = firstBody.Length >= 12 && secondBody.Length >= 12 &&
                                                (LevenshteinSimilarity(firstSpeakerLower, secondSpeakerLower) >= 0.6 ||
                                                 PronounResolver.NamesMatch(firstSpeaker, secondSpeaker) ||
                                                 firstBody.Length >= 20 && secondBody.Length >= 20 &&
                                                 firstSpeakerLower.Length >= 3 && secondSpeakerLower.Length >= 3 &&
                                                 firstSpeakerLower[0] == secondSpeakerLower[0]);
                    if (!bodyAwareSameSpeaker)
                        return false;
                }
                firstComparisonForm = firstBody;
                secondComparisonForm = secondBody;
            } else if (firstHasSpeaker != secondHasSpeaker) {
                firstComparisonForm = firstHasSpeaker ? firstBody : firstNorm;
                secondComparisonForm = secondHasSpeaker ? secondBody : secondNorm;
            } else {
                firstComparisonForm = firstNorm;
                secondComparisonForm = secondNorm;
            }

            string normalizedFirst = NormalizeForComparison(firstComparisonForm);
            string normalizedSecond = NormalizeForComparison(secondComparisonForm);
            if (normalizedFirst.Length == 0 || normalizedSecond.Length == 0) return false;
            if (normalizedFirst.Equals(normalizedSecond, StringComparison.Ordinal) ||
                LevenshteinSimilarity(normalizedFirst, normalizedSecond) >= threshold) return true;

            var firstWords = normalizedFirst.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var secondWords = normalizedSecond.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Containment needs at least four words on each side and measures what fraction of the
            // shorter line's words find a fuzzy match in the longer one.
            if (Math.Min(firstWords.Length, secondWords.Length) >= 4 &&
                WordContainment(firstWords, secondWords) >= textWordCoverageThreshold) return true;

            string firstCompact = CompactForComparison(normalizedFirst);
            string secondCompact = CompactForComparison(normalizedSecond);
            int shortLength = Math.Min(firstCompact.Length, secondCompact.Length);
            int longLength = Math.Max(firstCompact.Length, secondCompact.Length);
            // The compact tests apply only when the shorter compacted text has at least 15
            // characters and the longer at least 18. Shorter texts have too few characters for
            // these loose thresholds.
            if (shortLength >= 15 && longLength >= 18) {
                // The required similarity drops from 0.75 to 0.72 once the shorter text reaches 20
                // characters.
                double compactThreshold = shortLength >= 20 ? 0.72 : 0.75;
                if (longLength - shortLength <= 9 && LevenshteinSimilarity(firstCompact, secondCompact) >= compactThreshold) return true;
                if (longLength > shortLength) {
                    // The shorter side is judged on its pre-normalisation form. If it ends with
                    // closing punctuation it is taken as a finished sentence and skips the prefix
                    // and suffix test.
                    string shorterSource = (firstCompact.Length <= secondCompact.Length ? firstComparisonForm : secondComparisonForm).Trim();
                    bool endsSentence = shorterSource.Length > 0 &&
                                        (shorterSource[shorterSource.Length - 1] is '!' or '"' or '.' or '?' or '”');
                    if (!endsSentence) {
                        string shorter = firstCompact.Length <= secondCompact.Length ? firstCompact : secondCompact;
                        string longer = firstCompact.Length <= secondCompact.Length ? secondCompact : firstCompact;
                        // A shorter text without closing punctuation is compared with the start
                        // and with the end of the longer one, each cut to the same length, so a
                        // fragment of a longer line matches it.
                        if (LevenshteinSimilarity(shorter, longer.Substring(0, shorter.Length)) >= 0.76 ||
                            LevenshteinSimilarity(shorter, longer.Substring(longer.Length - shorter.Length)) >= 0.76)
                            return true;
                    }
                }
                // Last resort: the two compacted texts match if their character 4-gram similarity
                // is at least 0.68.
                if (CharacterNGramSimilarity(firstCompact, secondCompact, 4) >= 0.68) return true;
            }
            return false;
        }

        /// <summary>
        /// Shifts each character into the low 16 bits of the result in turn, so only the last four
        /// characters survive in a 64-bit value.
        /// </summary>
        private static ulong PackChars(ReadOnlySpan<char> text) {
            ulong result = 0;
            for (int i = 0; i < text.Length; i++)
                result = (result << 16) | text[i];
            return result;
        }

        /// <summary>
        /// Returns the fraction of the shorter word list matched by some word in the longer list,
        /// or 0 when either side has fewer than three words. Each occurrence counts separately, so
        /// repeated words in the shorter list each need a match.
        /// </summary>
        private static double WordContainment(IReadOnlyList<string> first, IReadOnlyList<string> second) {
            List<string> firstFiltered = FilterWords(first);
            List<string> secondFiltered = FilterWords(second);
            // The filtered lists are used only if both keep at least three words; otherwise both
            // sides fall back to their unfiltered words, so the two sides are always compared in
            // the same form.
            bool useFiltered = firstFiltered.Count >= 3 && secondFiltered.Count >= 3;
            IReadOnlyList<string> firstWords = useFiltered ? firstFiltered : first;
            IReadOnlyList<string> secondWords = useFiltered ? secondFiltered : second;
            if (firstWords.Count < 3 || secondWords.Count < 3) return 0d;
            IReadOnlyList<string> shorter = firstWords.Count <= secondWords.Count ? firstWords : secondWords;
            IReadOnlyList<string> longer = firstWords.Count <= secondWords.Count ? secondWords : firstWords;
            // With five or more words in the shorter list, WordsMatch also accepts near-identical
            // words of four characters, not only five.
            bool longSentence = shorter.Count >= 5;
            int matched = 0;
            foreach (string word in shorter) {
                for (int i = 0; i < longer.Count; i++) {
                    if (WordsMatch(word, longer[i], longSentence)) {
                        matched++;
                        break;
                    }
                }
            }
            return (double)matched / shorter.Count;
        }

        /// <summary>
        /// Keeps only words of two or more characters that contain at least one letter and no
        /// digit, dropping single letters, numbers and mixed tokens like counters.
        /// </summary>
        private static List<string> FilterWords(IReadOnlyList<string> words) {
            var kept = new List<string>(words.Count);
            foreach (string w in words) {
                if (w.Length < 2) continue;
                bool hasLetter = false, hasDigit = false;
                foreach (char c in w) {
                    if (char.IsLetter(c)) hasLetter = true;
                    else if (char.IsDigit(c)) hasDigit = true;
                }
                if (hasLetter && !hasDigit)
                    kept.Add(w);
            }
            return kept;
        }

        /// <summary>
        /// Two words match if they are equal, or if they differ by at most one edit and one length
        /// step once both reach the minimum length, or, from five characters up, if the longer
        /// contains the shorter or any five-character run of it. Example: in "translated" and
        /// "translation" the run "trans" is found, so they match.
        /// </summary>
        private static bool WordsMatch(string first, string second, bool longSentence) {
            if (string.Equals(first, second, StringComparison.Ordinal)) return true;
            int shortLen = Math.Min(first.Length, second.Length);
            int longLen = Math.Max(first.Length, second.Length);
            int minLength = longSentence ? 4 : 5;
            if (shortLen >= minLength && longLen - shortLen <= 1 && LevenshteinDistance(first, second) <= 1) return true;
            if (shortLen >= 5) {
                string shorter = first.Length <= second.Length ? first : second;
                string longer = first.Length <= second.Length ? second : first;
                if (longer.Contains(shorter, StringComparison.Ordinal)) return true;
                ReadOnlySpan<char> longerSpan = longer.AsSpan();
                for (int i = 0; i <= shorter.Length - 5; i++) {
                    if (longerSpan.IndexOf(shorter.AsSpan(i, 5), StringComparison.Ordinal) >= 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared distinct words divided by the smaller distinct-word count. A short line wholly
        /// contained in a longer one therefore scores 1.0, and either side being empty scores 0.
        /// </summary>
        public static double OverlapCoefficient(IReadOnlyList<string> f, IReadOnlyList<string> s) {
            var fs = new HashSet<string>(f, StringComparer.Ordinal);
            var ss = new HashSet<string>(s, StringComparer.Ordinal);
            if (fs.Count == 0 || ss.Count == 0) return 0d;
            int shared = 0;
            foreach (string str in fs) {
                if (ss.Contains(str)) shared++;
            }
            int sharedCeiling = Math.Min(fs.Count, ss.Count);
            if (sharedCeiling == 0) return 0d;
            return (double)shared / sharedCeiling;
        }

        /// <summary>
        /// Twice the shared distinct words over the sum of both distinct counts. This penalises a
        /// length difference, unlike OverlapCoefficient.
        /// </summary>
        public static double DiceCoefficient(IReadOnlyList<string> first, IReadOnlyList<string> second) {
            if (first.Count == 0 || second.Count == 0) return 0d;
            var firstSet = new HashSet<string>(first, StringComparer.Ordinal);
            var secondSet = new HashSet<string>(second, StringComparer.Ordinal);
            int hits = 0;
            foreach (string probe in firstSet) if (secondSet.Contains(probe)) hits++;
            return 2d * hits / (firstSet.Count + secondSet.Count);
        }

        public static double LevenshteinSimilarity(string first, string second) {
            int longer = Math.Max(first.Length, second.Length);
            // Two empty strings count as identical, scoring 1.
            if (longer == 0) return 1d;
            return 1d - (double)LevenshteinDistance(first, second) / longer;
        }

        /// <summary>
        /// Returns the same score as LevenshteinSimilarity when it reaches the threshold, and 0
        /// otherwise, stopping early once too many edits are needed. A threshold of zero or below
        /// falls back to the full computation.
        /// </summary>
        public static double BoundedLevenshteinSimilarity(string first, string second, double threshold) {
            int longer = Math.Max(first.Length, second.Length);
            if (longer == 0) return 1d;
            if (threshold <= 0d) return LevenshteinSimilarity(first, second);
            // The epsilon protects against floating-point error. With threshold 0.8 and longer
            // length 10, (1-0.8)*10 is 1.9999999999999996, which would floor to 1 but is meant to
            // allow 2 edits.
            int maximumChangedCharacters = (int)Math.Floor((1d - threshold) * longer + 1e-9);
            if (Math.Abs(first.Length - second.Length) > maximumChangedCharacters) return 0d;
            int distance = BoundedLevenshteinDistance(first, second, maximumChangedCharacters);
            return distance > maximumChangedCharacters ? 0d : 1d - (double)distance / longer;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        public static int BoundedLevenshteinDistance(ReadOnlySpan<char> first, ReadOnlySpan<char> second,
            int maxChangedCharacters) {
            if (maxChangedCharacters < 0) return 1;

            if (first.Length == 0) {
                if (second.Length > maxChangedCharacters) return maxChangedCharacters + 1;
                return second.Length;
            }
            if (second.Length == 0) {
                if (first.Length > maxChangedCharacters) return maxChangedCharacters + 1;
                return first.Length;
            }
            // Swapping keeps the row on the shorter string, so the rented buffer holds n+1 cells.
            if (first.Length > second.Length) {
                var swap = first;
                first = second;
                second = swap;
            }

            int n = first.Length, m = second.Length;
            if (m - n > maxChangedCharacters) return maxChangedCharacters + 1;

            int far = maxChangedCharacters + 1;
            // The pooled array may be longer than requested, so only its first n+1 cells are
            // sliced and used. The finally block hands it back on every exit path.
            int[] row = System.Buffers.ArrayPool<int>.Shared.Rent(n + 1);
            try {
                var cells = System.MemoryExtensions.AsSpan(row, 0, n + 1);
                int limit = Math.Min(n, maxChangedCharacters);
                for (int i = 0; i <= limit; i++) cells[i] = i;
                // Cells outside the starting band hold the over-limit value, so paths through them
                // can never produce an in-limit result.
                for (int i = limit + 1; i <= n; i++) cells[i] = far;

                for (int j = 1; j <= m; j++) {
                    // Only columns within maxChangedCharacters of the diagonal are computed for
                    // row j. Cells outside that band would need more edits than allowed.
                    int lo = Math.Max(1, j - maxChangedCharacters);
                    int hi = Math.Min(n, j + maxChangedCharacters);
                    int prevRowFirstCell = lo == 1 ? cells[0] : cells[lo - 1];
                    // The cell just left of the band is set to the over-limit value, or to j at
                    // column 0, before it is read as the left neighbour.
                    if (lo == 1) cells[0] = j; else cells[lo - 1] = far;
                    char bj = second[j - 1];
                    int rowMin = cells[lo - 1];
                    for (int i = lo; i <= hi; i++) {
                        int up = cells[i], cost = first[i - 1] == bj ? 0 : 1;
                        int alt1 = up + 1, left = cells[i - 1] + 1, diagonal = prevRowFirstCell + cost;
                        int min = alt1 < left ? alt1 : left;
                        if (diagonal < min) min = diagonal;
                        cells[i] = min;
                        if (min < rowMin) rowMin = min;
                        prevRowFirstCell = up;
                    }
                    // The cell just right of the band is marked over-limit, so the next row reads
                    // a blocked value instead of stale data.
                    if (hi < n) cells[hi + 1] = far;
                    // If every cell in this row already exceeds the limit, later rows cannot fall
                    // back under it, so the method stops early.
                    if (rowMin > maxChangedCharacters) return far;
                }
                int result = cells[n];
                return result <= maxChangedCharacters ? result : far;
            } finally {
                System.Buffers.ArrayPool<int>.Shared.Return(row);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        public static int LevenshteinDistance(ReadOnlySpan<char> first, ReadOnlySpan<char> second) {
            if (first.Length == 0) return second.Length;
            if (second.Length == 0) return first.Length;
            if (first.Length > second.Length) {
                var swap = first;
                first = second;
                second = swap;
            }
            int n = first.Length;
            int m = second.Length;
            int[] row = System.Buffers.ArrayPool<int>.Shared.Rent(n + 1);
            try {
                var cells = System.MemoryExtensions.AsSpan(row, 0, n + 1);
                for (int i = 0; i <= n; i++) cells[i] = i;

                for (int j = 1; j <= m; j++) {
                    // Holds the previous row's value at the diagonal position, which the
                    // substitution step reads before the cell is overwritten.
                    int prevRowFirstCell = cells[0];
                    cells[0] = j;
                    char bj = second[j - 1];
                    for (int i = 1; i <= n; i++) {
                        int cost = first[i - 1] == bj ? 0 : 1;
                        int column = cells[i], alt1 = column + 1;
                        int left = cells[i - 1] + 1, cur = prevRowFirstCell + cost;
                        int m1 = alt1 < left ? alt1 : left;
                        cells[i] = cur < m1 ? cur : m1;
                        prevRowFirstCell = column;
                    }
                }
                return cells[n];
            } finally {
                System.Buffers.ArrayPool<int>.Shared.Return(row);
            }
        }

        /// <summary>
        /// Removes bracketed cues of 1 to 48 non-bracket characters, such as "[laughs]", replaces
        /// each with the string from HashHelper.LookupString, and trims the result.
        /// </summary>
        private static string StripBracketCues(string text)
            => BracketCueRegex().Replace(text, HashHelper.LookupString(495, 10991, 1, -706265577)).Trim();

        [GeneratedRegex("\\[[^\\]]{1,48}\\]", RegexOptions.Compiled)]
        private static partial Regex BracketCueRegex();
    }
}
