/*
 * Normalizes raw source text by turning line breaks into spaces, joining hyphenated word breaks
 * and reading a stray digit 1 as the letter I. It also maps a query onto part of a stored English
 * entry so the matching slice of that entry's translation can be returned. FindSpanMatch tries a
 * series of strategies in order and returns the first hit: whole-entry similarity, then uneven
 * sentence alignment, then sentence, clause and line windows. FindSentenceMatch locates a shorter
 * query inside a longer entry and slices the translation in proportion, and TrySplitSpans divides
 * one translation between two English halves. TryParseQuery and LookupDictionary handle queries
 * that end in a continuation marker, RealignTranslation and ReflowLines rebuild line layout, and
 * every comparison runs against FuzzyLookupIndex.NormalizeKey output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App;
using App.Dictionary;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using Support;

namespace DictionaryCatalog
{
    internal static class SpanMatcher
    {
        /// <summary>
        /// Words that keep a following 1 as a digit. IsAfterKeepWord lowercases the word before the
        /// 1 and looks it up here, so entries must be lowercase, and a word longer than 12 letters
        /// is rejected before this lookup.
        /// </summary>
        private static readonly string[] KeepDigitWords =
        {
            HashHelper.LookupString(3812, 99326, 7, -564199391),
            HashHelper.LookupString(5688, 126334, 7, -352008885),
            HashHelper.LookupString(3410, 86165, 7, -2130319353),
            HashHelper.LookupString(5689, 126341, 7, -1026208685),
            HashHelper.LookupString(5690, 126348, 7, -590604193),
            HashHelper.LookupString(5691, 126355, 4, -1902926319),
            HashHelper.LookupString(5692, 126359, 4, -1121982961),
            HashHelper.LookupString(5693, 126363, 4, -1958871665),
            HashHelper.LookupString(5694, 126367, 4, -1295494155),
            HashHelper.LookupString(2219, 56673, 4, -1655028499),
            HashHelper.LookupString(3119, 79858, 4, -1608209957),
            HashHelper.LookupString(5695, 126371, 4, -1167339913),
            HashHelper.LookupString(5696, 126375, 4, -419321997),
            HashHelper.LookupString(5697, 126379, 4, -1198664765),
            HashHelper.LookupString(5698, 126383, 4, -1432660045),
            HashHelper.LookupString(5699, 126387, 4, -258960243),
            HashHelper.LookupString(5700, 126391, 4, -1780943613),
            HashHelper.LookupString(1646, 49155, 4, -465210925),
            HashHelper.LookupString(5701, 126395, 4, -88602107),
            HashHelper.LookupString(5702, 126399, 4, -6275237),
            HashHelper.LookupString(5703, 126403, 3, -1487820513),
            HashHelper.LookupString(5704, 126406, 3, -1088980199),
            HashHelper.LookupString(5705, 126409, 5, -1423264215),
            HashHelper.LookupString(5706, 126414, 5, -612767021),
            HashHelper.LookupString(5707, 126419, 5, -1292827969),
            HashHelper.LookupString(5708, 126424, 5, -2101333983),
            HashHelper.LookupString(5709, 126429, 5, -1947642833),
            HashHelper.LookupString(5710, 126434, 5, -956693523),
            HashHelper.LookupString(5711, 126439, 5, -436266997),
            HashHelper.LookupString(5712, 126444, 5, -1644813433),
            HashHelper.LookupString(1649, 49183, 5, -1104976903),
            HashHelper.LookupString(5238, 120055, 5, -1089306805),
            HashHelper.LookupString(5713, 126449, 5, -427083603),
            HashHelper.LookupString(5714, 126454, 6, -1025915763),
            HashHelper.LookupString(5715, 126460, 6, -560674525),
            HashHelper.LookupString(5716, 126466, 6, -1545702421),
            HashHelper.LookupString(4068, 101237, 6, -756154255),
            HashHelper.LookupString(5717, 126472, 2, -1307556007),
        };

        private static readonly string[] PronounFollowers =
        {
            HashHelper.LookupString(5723, 126495, 6, -814928657),
            HashHelper.LookupString(2012, 54127, 6, -1654401229),
            HashHelper.LookupString(5724, 126501, 6, -1967932885),
            HashHelper.LookupString(2016, 54151, 6, -2071529089),
            HashHelper.LookupString(5725, 126507, 6, -1167796265),
            HashHelper.LookupString(2013, 54133, 6, -1417568131),
            HashHelper.LookupString(5726, 126513, 6, -1919311095),
            HashHelper.LookupString(5727, 126519, 3, -2092030725),
            HashHelper.LookupString(2001, 54074, 3, -361184527),
            HashHelper.LookupString(2031, 54234, 3, -1529185675),
            HashHelper.LookupString(1999, 54068, 3, -1859738389),
            HashHelper.LookupString(34, 1046, 3, -1437313415),
            HashHelper.LookupString(5728, 126522, 3, -1657605203),
            HashHelper.LookupString(5729, 126525, 3, -728750019),
            HashHelper.LookupString(2033, 54240, 4, -679290975),
            HashHelper.LookupString(1998, 54064, 4, -831879729),
            HashHelper.LookupString(5730, 126528, 4, -1559438769),
            HashHelper.LookupString(1947, 53832, 4, -209008683),
            HashHelper.LookupString(5731, 126532, 4, -210924665),
            HashHelper.LookupString(5732, 126536, 4, -1055905619),
            HashHelper.LookupString(1946, 53828, 4, -1480000507),
            HashHelper.LookupString(5733, 126540, 4, -1390347979),
            HashHelper.LookupString(5734, 126544, 4, -1607912787),
            HashHelper.LookupString(5735, 126548, 4, -1476518321),
            HashHelper.LookupString(5736, 126552, 4, -264166435),
            HashHelper.LookupString(5737, 126556, 4, -332863363),
            HashHelper.LookupString(1945, 53824, 4, -354249775),
            HashHelper.LookupString(242, 5164, 2, -1167442763),
            HashHelper.LookupString(1994, 54052, 2, -1258271969),
            HashHelper.LookupString(2004, 54087, 5, -1329946657),
            HashHelper.LookupString(2005, 54092, 5, -1320553541),
            HashHelper.LookupString(1958, 53888, 5, -1458180461),
            HashHelper.LookupString(2002, 54077, 5, -1961983335),
            HashHelper.LookupString(2003, 54082, 5, -1714333863),
            HashHelper.LookupString(2009, 54112, 5, -963186295),
            HashHelper.LookupString(1956, 53878, 5, -2111769455),
            HashHelper.LookupString(1960, 53898, 5, -127038389),
            HashHelper.LookupString(1623, 48809, 7, -107674663),
            HashHelper.LookupString(5738, 126560, 7, -268765985),
            HashHelper.LookupString(5739, 126567, 7, -156773105),
            HashHelper.LookupString(1965, 53925, 7, -1269140851),
            HashHelper.LookupString(1964, 53918, 7, -2054955279),
            HashHelper.LookupString(2021, 54184, 8, -616013609),
            HashHelper.LookupString(2022, 54192, 8, -902151651),
        };

        /// <summary>
        /// Fetched from LexiconCache on every access. ExtractKeywords uses it to drop common words,
        /// and TryLocateQuery uses it to avoid anchoring on them.
        /// </summary>
        private static HashSet<string> CommonShortStopwords
        {
            get { return LexiconCache.GetWordSet(59); }
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input. Otherwise it normalizes escapes,
        /// carriage returns, two looked-up sequences, dashes and the ellipsis character. It then
        /// scans character by character to handle hyphens and to collapse newlines into single
        /// spaces, and finally passes the trimmed result through FixMisreadCapitalI.
        /// </summary>
        internal static string CleanSourceText(string raw, bool mergeHyphens)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }
            // The literal backslash-n escape is converted first so it gets the same newline
            // handling as real breaks. Em and en dashes become '-' before the scan so the hyphen
            // logic below also sees them.
            string text = raw.Replace(@"\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Replace(HashHelper.LookupString(5683, 126323, 3, -1557706667), HashHelper.LookupString(5684, 126326, 2, -1347417087), StringComparison.Ordinal)
                .Replace(HashHelper.LookupString(5685, 126328, 3, -679502571), HashHelper.LookupString(5686, 126331, 2, -1989244085), StringComparison.Ordinal)
                .Replace('—', '-')
                .Replace('–', '-')
                .Replace('…', '.');
            var sb = new StringBuilder(text.Length);
            int length = text.Length;
            int i = 0;
            while (i < length)
            {
                char ch = text[i];
                if (ch == '-')
                {
                    // With mergeHyphens false the hyphen is written at once and is always kept.
                    // With it true, nothing is written yet: the hyphen only reaches the output
                    // through the general append at the bottom, unless a word break is merged
                    // away.
                    if (!mergeHyphens)
                    {
                        sb.Append('-');
                    }
                    // Example with mergeHyphens true: in "trans-\nlation" the hyphen follows 's',
                    // the newline sets broken, and 'l' is lowercase, so i jumps to 'l' and the
                    // result is "translation". With false, the hyphen was already written and only
                    // the break is skipped, giving "trans-lation". A tab alone does not set
                    // broken, and "a-b" with no whitespace is left alone.
                    if (i > 0 && char.IsLetter(text[i - 1]))
                    {
                        // A hyphen at a line or word break followed by a lowercase word continues that word.
                        int next = i + 1;
                        bool broken = false;
                        while (next < length && (text[next] == '\n' || text[next] == ' ' || text[next] == '\t'))
                        {
                            if (text[next] == '\n' || text[next] == ' ')
                            {
                                broken = true;
                            }
                            next++;
                        }
                        if (broken && next < length && char.IsLower(text[next]))
                        {
                            i = next;
                            continue;
                        }
                    }
                    // The hyphen was already appended above, so skipping the general append here
                    // keeps a second '-' from being written.
                    if (!mergeHyphens)
                    {
                        i++;
                        continue;
                    }
                }
                // A newline becomes one space, but only when the output is non-empty and does not
                // already end in a space. Leading breaks and runs of breaks therefore add nothing.
                if (ch == '\n')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                    {
                        sb.Append(' ');
                    }
                    i++;
                    continue;
                }
                sb.Append(ch);
                i++;
            }
            // Trim drops the space that a trailing newline would leave.
            return FixMisreadCapitalI(sb.ToString().Trim());
        }

        /// <summary>
        /// Replaces a '1' with 'I' when it starts a word, has at least two characters after it, and
        /// either an apostrophe plus a contraction suffix follows it, or spaces plus a word from
        /// PronounFollowers of at most 12 letters or apostrophes follow it. In the second case the
        /// word before the 1 must not be in KeepDigitWords. Text with no '1' is returned unchanged
        /// without allocating.
        /// </summary>
        internal static string FixMisreadCapitalI(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('1') < 0)
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            int length = text.Length;
            int i = 0;
            while (i < length)
            {
                char ch = text[i];
                bool asLetter = false;
                if (ch == '1' && HasWordBoundaryBefore(text, i) && i + 2 < length)
                {
                    char next = text[i + 1];
                    if ((next == '\'' || next == '’') && IsContractionSuffixAt(text, i + 2))
                    {
                        asLetter = true;
                    }
                    else if ((next == ' ' || next == '\t') && !IsAfterKeepWord(text, i))
                    {
                        // Skips the spaces and tabs after the 1, then reads the next run of
                        // letters and apostrophes as the candidate follower word.
                        int start = i + 1;
                        while (start < length && (text[start] == ' ' || text[start] == '\t'))
                        {
                            start++;
                        }
                        int end = start;
                        while (end < length && (char.IsLetter(text[end]) || text[end] == '\'' || text[end] == '’'))
                        {
                            end++;
                        }
                        // A word with no letters, or one longer than 12 characters, never triggers
                        // the replacement, so the 1 stays a digit.
                        if (end > start && end - start <= 12)
                        {
                            string word = text.Substring(start, end - start).Replace('’', '\'').ToLowerInvariant();
                            if (CanFollowPronoun(word))
                            {
                                asLetter = word != HashHelper.LookupString(242, 5164, 2, -1167442763) || !IsAfterAmbiguousWord(text, i);
                            }
                        }
                    }
                }
                sb.Append(asLetter ? 'I' : ch);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts the start of the text as a boundary. Returns false after a letter, digit, '$',
        /// '#', '+' or '%', so the 1 in "21", "$1", "#1", "+1" and "%1" is never rewritten. Any
        /// other preceding character, such as a space, quote or bracket, counts as a boundary.
        /// </summary>
        private static bool HasWordBoundaryBefore(string text, int index)
        {
            if (index <= 0)
            {
                return true;
            }
            char previous = text[index - 1];
            if (char.IsLetterOrDigit(previous) || previous == '$')
            {
                return false;
            }
            if (previous == '#' || previous == '+')
            {
                return false;
            }
            return previous != '%';
        }

        /// <summary>
        /// Reads the whole letter run that starts after the apostrophe and accepts it only when it
        /// is 1 or 2 letters long and equals one of four looked-up suffixes after lowercasing. A
        /// run of three or more letters fails even if it begins with a valid suffix.
        /// </summary>
        private static bool IsContractionSuffixAt(string text, int start)
        {
            int length = text.Length;
            int end = start;
            while (end < length && char.IsLetter(text[end]))
            {
                end++;
            }
            int count = end - start;
            if (count < 1 || count > 2)
            {
                return false;
            }
            string suffix = text.Substring(start, count).ToLowerInvariant();
            return suffix == HashHelper.LookupString(25, 917, 2, -847834371)
                || suffix == HashHelper.LookupString(3851, 99458, 2, -1356781991)
                || suffix == HashHelper.LookupString(138, 3496, 1, -1134099225)
                || suffix == HashHelper.LookupString(5687, 126333, 1, -40306459);
        }

        /// <summary>
        /// Walks back over spaces and tabs in front of the 1 and then over the preceding letter
        /// run. It returns false when no letter is found there, for example after punctuation or a
        /// digit.
        /// </summary>
        private static bool IsAfterKeepWord(string text, int index)
        {
            int end = index - 1;
            while (end >= 0 && (text[end] == ' ' || text[end] == '\t'))
            {
                end--;
            }
            if (end < 0 || !char.IsLetter(text[end]))
            {
                return false;
            }
            int start = end;
            while (start > 0 && char.IsLetter(text[start - 1]))
            {
                start--;
            }
            int length = end - start + 1;
            // Very long words are rejected before the substring and lookup are done.
            if (length > 12)
            {
                return false;
            }
            string word = text.Substring(start, length).ToLowerInvariant();
            return Array.IndexOf(KeepDigitWords, word) >= 0;
        }

        /// <summary>
        /// Uses the same backward scan as IsAfterKeepWord, with an 8-letter limit, and compares the
        /// word against six fixed looked-up words instead of a list.
        /// </summary>
        private static bool IsAfterAmbiguousWord(string text, int index)
        {
            int end = index - 1;
            while (end >= 0 && (text[end] == ' ' || text[end] == '\t'))
            {
                end--;
            }
            if (end < 0 || !char.IsLetter(text[end]))
            {
                return false;
            }
            int start = end;
            while (start > 0 && char.IsLetter(text[start - 1]))
            {
                start--;
            }
            int length = end - start + 1;
            if (length > 8)
            {
                return false;
            }
            string word = text.Substring(start, length).ToLowerInvariant();
            return word == HashHelper.LookupString(2038, 54260, 5, -1619420835)
                || word == HashHelper.LookupString(5718, 126474, 4, -1367364421)
                || word == HashHelper.LookupString(5719, 126478, 7, -1451773705)
                || word == HashHelper.LookupString(5720, 126485, 2, -368724997)
                || word == HashHelper.LookupString(5721, 126487, 2, -439712627)
                || word == HashHelper.LookupString(5722, 126489, 6, -1277620763);
        }

        private static bool CanFollowPronoun(string word)
        {
            if (word == null)
            {
                return false;
            }
            return Array.IndexOf(PronounFollowers, word) >= 0;
        }

        /// <summary>
        /// Treats the literal backslash-n escape and carriage returns as line breaks, trims each
        /// line and drops blank ones. It returns an empty array for whitespace input or when no
        /// line survives.
        /// </summary>
        internal static string[] SplitNonEmptyLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Array.Empty<string>();
            string[] parts = text.Replace(@"\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i].Trim();
                if (s.Length > 0)
                    result.Add(s);
            }
            return result.Count == 0 ? Array.Empty<string>() : result.ToArray();
        }

        /// <summary>
        /// The query is compared as given against normalized entry text, so it is expected to be
        /// normalized the same way already. Each stage returns as soon as it finds a match, so an
        /// earlier stage wins even if a later one would score higher. Null is returned for empty
        /// inputs, for an entry that normalizes to nothing, or when no stage reaches its threshold.
        /// </summary>
        internal static MatchSpan? FindSpanMatch(string query, string canonicalEn, string translation, double minScore = 0.86)
        {
            if (string.IsNullOrEmpty(query) || string.IsNullOrWhiteSpace(canonicalEn) || string.IsNullOrWhiteSpace(translation))
                return null;
            string normalizedEn = FuzzyLookupIndex.NormalizeKey(canonicalEn);
            if (normalizedEn.Length == 0)
                return null;

            string[] enSentences = SqliteDictionary.SplitSentences(canonicalEn);
            string[] viSentences = SqliteDictionary.SplitSentences(translation);

            // Uses a cheap length gate before the edit-distance call. With the default 0.86 the
            // ratio must be at least 0.82: a query of 40 against a 60-character entry gives 80/100
            // = 0.8, so the whole-entry comparison is skipped.
            if (LengthRatio(query.Length, normalizedEn.Length) >= minScore - 0.04)
            {
                double score = DuplicateTextFilter.BoundedLevenshteinSimilarity(query, normalizedEn, minScore);
                // A whole-entry hit returns the original entry and translation unchanged as the
                // span.
                if (score >= minScore)
                    return new MatchSpan(canonicalEn, translation, score, HashHelper.LookupString(5741, 126582, 9, -432774673), canonicalEn, translation, enSentences, viSentences);
            }

            // Only when both sides have at least two sentences but different counts. In that case
            // index-for-index alignment is impossible, so sentences are mapped by length
            // proportion instead.
            if (enSentences.Length >= 2 && viSentences.Length >= 2 && enSentences.Length != viSentences.Length)
            {
                MatchSpan? uneven = AlignUnevenSentences(query, canonicalEn, translation, enSentences, viSentences);
                if (uneven.HasValue)
                    return uneven.Value;
            }

            if (enSentences.Length >= 2 && enSentences.Length == viSentences.Length)
            {
                // With equal sentence counts, English sentence i is taken to correspond to
                // translated sentence i. Windows of consecutive sentences are scored, and the
                // matched translated sentences are joined with the same separator string that
                // TrySplitSpans uses.
                MatchSpan? sentence = AlignSegments(query, canonicalEn, translation, enSentences, viSentences, enSentences, viSentences, minScore,
                    HashHelper.LookupString(495, 10991, 1, -706265577), HashHelper.LookupString(5740, 126574, 8, -162148271));
                if (sentence.HasValue)
                    return sentence.Value;

                // As a fallback, clause windows are tried inside each sentence pair whose clause
                // counts match and are at least two. The floor is raised to at least 0.88, windows
                // never cross sentence boundaries, and the highest-scoring clause window across
                // all sentences is kept.
                MatchSpan? best = null;
                for (int i = 0; i < enSentences.Length; i++)
                {
                    string[] enClauses = SqliteDictionary.SplitClauses(enSentences[i]);
                    string[] viClauses = SqliteDictionary.SplitClauses(viSentences[i]);
                    if (enClauses.Length < 2 || enClauses.Length != viClauses.Length)
                        continue;
                    MatchSpan? clause = AlignSegments(query, canonicalEn, translation, enClauses, viClauses, enSentences, viSentences, Math.Max(minScore, 0.88),
                        HashHelper.LookupString(495, 10991, 1, -706265577), HashHelper.LookupString(5743, 126599, 10, -1268283647));
                    if (clause.HasValue && (!best.HasValue || clause.Value.Score > best.Value.Score))
                        best = clause.Value;
                }
                if (best.HasValue)
                    return best.Value;
            }

            // The last stage aligns by non-empty lines, which needs the same line count on both
            // sides. It is reached when the sentence stages found nothing or did not apply.
            string[] enLines = SplitNonEmptyLines(canonicalEn);
            string[] viLines = SplitNonEmptyLines(translation);
            if (enLines.Length >= 2 && enLines.Length == viLines.Length)
            {
                MatchSpan? line = AlignSegments(query, canonicalEn, translation, enLines, viLines, enSentences, viSentences, minScore,
                    "\n", HashHelper.LookupString(5742, 126591, 8, -2061417833));
                if (line.HasValue)
                    return line.Value;
            }
            return null;
        }

        /// <summary>
        /// Handles a query of at least 22 characters that covers only part of an entry whose
        /// normalized length exceeds the query's by more than 6. It locates the query in the
        /// normalized entry and finds which sentences the match overlaps. It then builds the
        /// translated span from those sentences or, when the sentence counts differ, from a
        /// proportional slice of the whole translation.
        /// </summary>
        internal static MatchSpan? FindSentenceMatch(string query, string canonicalEn, string translation, double minScore = 0.89)
        {
            if (string.IsNullOrEmpty(query) || query.Length < 22)
                return null;
            string normalizedEn = FuzzyLookupIndex.NormalizeKey(canonicalEn);
            if (normalizedEn.Length <= query.Length + 6)
                return null;
            if (!TryLocateQuery(query, normalizedEn, minScore, out int matchStart, out int matchEnd, out double matchScore))
                return null;

            string[] enSentences = SqliteDictionary.SplitSentences(canonicalEn);
            string[] viSentences = SqliteDictionary.SplitSentences(translation);
            if (enSentences.Length == 0 || viSentences.Length == 0)
                return null;

            // Records each sentence's [start, end) range within normalizedEn by searching for its
            // normalized key from the end of the previous one. If the key is not found, the
            // sentence is placed at the cursor. An empty key gets zero width at the cursor.
            int[] starts = new int[enSentences.Length];
            int[] ends = new int[enSentences.Length];
            int cursor = 0;
            for (int i = 0; i < enSentences.Length; i++)
            {
                string key = FuzzyLookupIndex.NormalizeKey(enSentences[i]);
                int position = key.Length > 0 ? normalizedEn.IndexOf(key, cursor, StringComparison.Ordinal) : cursor;
                if (position < 0)
                    position = cursor;
                starts[i] = position;
                ends[i] = Math.Min(normalizedEn.Length, position + key.Length);
                cursor = ends[i];
            }

            int first = -1;
            int last = -1;
            for (int i = 0; i < enSentences.Length; i++)
            {
                // A sentence counts when at least 6 normalized characters overlap the match.
                // Example: with a match at [10, 50), a sentence at [0, 12) overlaps by 2 and is
                // excluded, while one at [12, 40) overlaps by 28 and is included.
                if (Math.Min(matchEnd, ends[i]) - Math.Max(matchStart, starts[i]) >= 6)
                {
                    if (first < 0)
                        first = i;
                    last = i;
                }
            }
            if (first < 0 || last < first)
                return null;

            // The English span is cut from normalizedEn, so it carries normalized text rather than
            // the entry's original casing and punctuation.
            string spanEn = normalizedEn.Substring(matchStart, Math.Max(1, matchEnd - matchStart));
            if (enSentences.Length == viSentences.Length)
            {
                var sb = new StringBuilder();
                for (int i = first; i <= last; i++)
                {
                    // Computes the fraction of sentence i that the match covers. Example: a
                    // sentence at [100, 200) with a match at [130, 260) gives span 100, from 30
                    // and to 100, so fromRatio 0.3 and toRatio 1.0. The translated sentence is
                    // then sliced from about 30% to its end.
                    int span = Math.Max(1, ends[i] - starts[i]);
                    int from = Math.Max(0, matchStart - starts[i]);
                    int to = Math.Min(span, matchEnd - starts[i]);
                    double fromRatio = (double)from / span;
                    double toRatio = (double)to / span;
                    // Treats the last sentence as fully reached when the match ends within 16
                    // characters of the entry's end and covers at least 84% of it. The translated
                    // slice then runs to the end instead of stopping short.
                    bool reachesEnd = i == enSentences.Length - 1 && normalizedEn.Length - matchEnd <= 16 && toRatio >= 0.84;
                    string piece;
                    // Near-complete coverage, starting within 8% and ending past 92%, takes the
                    // whole translated sentence rather than a proportional slice.
                    if (fromRatio <= 0.08 && (toRatio >= 0.92 || reachesEnd))
                    {
                        piece = viSentences[i].Trim();
                    }
                    else
                    {
                        piece = SliceByRatio(viSentences[i], fromRatio, reachesEnd ? 1d : toRatio);
                    }
                    if (piece.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append(' ');
                        sb.Append(piece);
                    }
                }
                string spanVi = sb.ToString().Trim();
                // Rejects a result shorter than 8 characters, or one whose length is implausible
                // compared with the English span (translated/English outside 0.55 to 1.95).
                if (spanVi.Length >= 8 && IsLengthPlausible(spanEn.Length, spanVi.Length))
                    return new MatchSpan(spanEn, spanVi, matchScore, HashHelper.LookupString(5744, 126609, 16, -475343719), canonicalEn, translation, enSentences, viSentences);
                return null;
            }

            // Without matching sentence counts the slice is only a guess from character
            // proportions, so a higher match score of 0.91 is required.
            if (matchScore < 0.91)
                return null;
            // Snaps a start within 6 characters of the beginning to 0 and an end within 16
            // characters of the end to 1. Example: a 200-character entry with a match at [50, 150)
            // slices the translation from 0.25 to 0.75.
            double startRatio = matchStart <= 6 ? 0d : (double)matchStart / Math.Max(1, normalizedEn.Length);
            double endRatio = normalizedEn.Length - matchEnd <= 16 ? 1d : (double)matchEnd / Math.Max(1, normalizedEn.Length);
            string sliced = SliceByRatio(translation, startRatio, endRatio);
            if (sliced.Length >= 8 && IsLengthPlausible(spanEn.Length, sliced.Length))
                return new MatchSpan(spanEn, sliced, matchScore, HashHelper.LookupString(5745, 126625, 16, -678942497), canonicalEn, translation, enSentences, viSentences);
            return null;
        }

        /// <summary>
        /// Divides one translation between two English parts. When both normalized parts have at
        /// least 4 characters and the combined key has at least 8, it works sentence by sentence
        /// and fails outright if the sentence counts differ. Otherwise it cuts the whole
        /// translation in proportion to the two key lengths. It returns true only when both sides
        /// come out non-empty.
        /// </summary>
        internal static bool TrySplitSpans(string leftEn, string rightEn, string combinedEn, string translation, out SplitPair split)
        {
            split = default(SplitPair);
            if (string.IsNullOrWhiteSpace(leftEn) || string.IsNullOrWhiteSpace(rightEn) || string.IsNullOrWhiteSpace(translation))
                return false;

            string leftKey = FuzzyLookupIndex.NormalizeKey(leftEn);
            string rightKey = FuzzyLookupIndex.NormalizeKey(rightEn);
            if (leftKey.Length >= 4 && rightKey.Length >= 4)
            {
                // When no combined text is given, the two parts are joined with the looked-up
                // separator.
                string combined = string.IsNullOrWhiteSpace(combinedEn) ? leftEn + HashHelper.LookupString(495, 10991, 1, -706265577) + rightEn : combinedEn;
                string combinedKey = FuzzyLookupIndex.NormalizeKey(combined);
                if (combinedKey.Length >= 8)
                {
                    string[] enSentences = SqliteDictionary.SplitSentences(combined);
                    string[] viSentences = SqliteDictionary.SplitSentences(translation);
                    if (enSentences.Length < 1 || enSentences.Length != viSentences.Length)
                        return false;

                    // splitAt is the length of the left key, clamped into [1, combined length −
                    // 1], and serves as the estimated position of the boundary within the combined
                    // key.
                    int splitAt = Math.Clamp(leftKey.Length, 1, Math.Max(1, combinedKey.Length - 1));
                    int cursor = 0;
                    var left = new List<string>(enSentences.Length);
                    var right = new List<string>(enSentences.Length);
                    // Sentence keys are assumed to lie end to end with one character between them
                    // (cursor = end + 1), so positions are estimates. A sentence ending by splitAt
                    // + 2 goes left, one starting at or after splitAt − 2 goes right, and one
                    // straddling the boundary is cut in proportion.
                    for (int i = 0; i < enSentences.Length; i++)
                    {
                        string key = FuzzyLookupIndex.NormalizeKey(enSentences[i]);
                        int start = cursor;
                        int length = Math.Max(1, key.Length);
                        int end = start + length;
                        cursor = end + 1;
                        if (end <= splitAt + 2)
                        {
                            left.Add(viSentences[i].Trim());
                        }
                        else if (start >= splitAt - 2)
                        {
                            right.Add(viSentences[i].Trim());
                        }
                        else
                        {
                            // Example: with splitAt 30 and a sentence starting at 20 with length
                            // 40, the ratio is 10/40 = 0.25, so the translated sentence is cut
                            // near its first quarter at the nearest space. The clamp keeps each
                            // side at least 12% of the sentence.
                            double ratio = Math.Clamp((double)(splitAt - start) / length, 0.12, 0.88);
                            (string head, string tail) = SplitAtRatio(viSentences[i], ratio);
                            if (head.Length > 0)
                                left.Add(head);
                            if (tail.Length > 0)
                                right.Add(tail);
                        }
                    }

                    string leftVi = string.Join(' ', left).Trim();
                    string rightVi = string.Join(' ', right).Trim();
                    if (leftVi.Length > 0 && rightVi.Length > 0)
                    {
                        split = new SplitPair(leftVi, rightVi);
                        return true;
                    }
                    return false;
                }
            }

            // The proportional fallback. Example: keys of 12 and 36 characters give 12/48 = 0.25,
            // clamped to between 0.12 and 0.88.
            double share = Math.Clamp((double)leftKey.Length / Math.Max(1, leftKey.Length + rightKey.Length), 0.12, 0.88);
            (string leftPart, string rightPart) = SplitAtRatio(translation, share);
            if (leftPart.Length > 0 && rightPart.Length > 0)
            {
                split = new SplitPair(leftPart, rightPart);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only queries that end in one of three looked-up continuation markers, and strips
        /// the stated number of characters for the marker found. The remaining text must normalize
        /// to at least 14 characters and contain at least three complete words. On any failure the
        /// out values stay empty or false.
        /// </summary>
        internal static bool TryParseQuery(string rawQuery, out string normalized, out string[] words, out bool lastWordPartial)
        {
            normalized = string.Empty;
            words = Array.Empty<string>();
            lastWordPartial = false;
            if (string.IsNullOrWhiteSpace(rawQuery))
                return false;

            // Only queries that end in a continuation marker are treated as partial lines.
            string body = rawQuery.Trim();
            int markerLength;
            if (body.EndsWith(HashHelper.LookupString(1568, 47827, 3, -1282145909), StringComparison.Ordinal))
                markerLength = 3;
            else if (body.EndsWith(HashHelper.LookupString(510, 11654, 3, -1875132993), StringComparison.Ordinal))
                markerLength = 1;
            else if (body.EndsWith(HashHelper.LookupString(877, 28537, 2, -1443097131), StringComparison.Ordinal))
                markerLength = 2;
            else
                return false;

            string trimmed = body.Substring(0, body.Length - markerLength);
            if (trimmed.Length == 0)
                return false;

            // The last word counts as cut off when the character right before the marker is a
            // letter or digit, meaning no space separates them.
            lastWordPartial = !char.IsWhiteSpace(trimmed[trimmed.Length - 1]) && char.IsLetterOrDigit(trimmed[trimmed.Length - 1]);
            normalized = FuzzyLookupIndex.NormalizeKey(trimmed);
            if (normalized.Length < 14)
                return false;

            string[] tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A cut-off last token is left out of the words. Example: four tokens with a partial
            // last word give the three complete ones, while three tokens with a partial last word
            // leave two and the query is rejected.
            int count = lastWordPartial ? tokens.Length - 1 : tokens.Length;
            if (count < 3)
                return false;
            words = lastWordPartial ? tokens[..count] : tokens;
            return true;
        }

        /// <summary>
        /// Scans every row for the one whose normalized English best continues the normalized
        /// query. It then rejects the match as ambiguous when a close runner-up has a different
        /// translation, when numbers differ, or when a negation is missing. On success it returns
        /// the row's translation cut to the fraction the query covers.
        /// </summary>
        internal static DictionaryLookupResult LookupDictionary(string rawQuery, string normalized, IReadOnlyList<DictionaryRow> rows, double ambiguityDelta)
        {
            if (rows.Count == 0 || normalized.Length < 14)
                return DictionaryLookupResult.MissResult(HashHelper.LookupString(5746, 126641, 20, -153939885));

            DictionaryRow? best = null;
            double bestScore = 0.0;
            double secondScore = 0.0;

            for (int i = 0; i < rows.Count; i++)
            {
                DictionaryRow t = rows[i];
                // Skips rows with DistinctCount above 1, and rows whose EnNorm is not at least
                // three characters longer than the query, since a row that offers no continuation
                // has nothing to add.
                if (t.DistinctCount > 1 || t.EnNorm.Length <= normalized.Length + 2)
                    continue;
                double score;
                // An exact prefix scores 1.0. Otherwise the query is compared with an equally long
                // prefix of the row.
                if (t.EnNorm.StartsWith(normalized, StringComparison.Ordinal))
                {
                    score = 1.0;
                }
                else
                {
                    int n = Math.Min(t.EnNorm.Length, normalized.Length);
                    string prefix = t.EnNorm.Substring(0, n);
                    score = DuplicateTextFilter.LevenshteinSimilarity(normalized, prefix);
                    // A prefix two characters longer guards against a near prefix scoring below the true match.
                    if (score < 0.92 && normalized.Length + 2 <= t.EnNorm.Length)
                    {
                        string padded = t.EnNorm.Substring(0, Math.Min(t.EnNorm.Length, normalized.Length + 2));
                        double alt = DuplicateTextFilter.LevenshteinSimilarity(normalized, padded);
                        if (alt > score)
                            score = alt;
                    }
                }
                // Only scores of 0.92 or more compete for best or runner-up.
                if (score < 0.92)
                    continue;

                // A strictly higher score replaces the best. When the displaced best had a
                // different translation, its score becomes a runner-up candidate. A row that ties
                // the best does not replace it but counts as a runner-up if its translation
                // differs. Rows with the same translation never count, so duplicates cannot cause
                // ambiguity.
                if (!best.HasValue || score > bestScore)
                {
                    if (best.HasValue && !string.Equals(best.Value.Translation, t.Translation, StringComparison.Ordinal))
                        secondScore = Math.Max(secondScore, bestScore);
                    bestScore = score;
                    best = t;
                }
                else if (!string.Equals(best.Value.Translation, t.Translation, StringComparison.Ordinal))
                {
                    secondScore = Math.Max(secondScore, score);
                }
            }

            if (!best.HasValue)
                return DictionaryLookupResult.MissResult(HashHelper.LookupString(5747, 126661, 22, -1433091775));

            DictionaryRow row = best.Value;

            // Ambiguity only matters when the runner-up would change the rendered translation.
            if (secondScore >= 0.92 && bestScore - secondScore < ambiguityDelta)
                return DictionaryLookupResult.AmbiguousResult(row.CanonicalEn, bestScore, HashHelper.LookupString(5748, 126683, 23, -1418814119));

            // Numbers in the query must appear in the same order in the row.
            string[] queryNumbers = FuzzyLookupIndex.ExtractNumbers(rawQuery);
            // Query numbers are compared by position against the start of the row's
            // comma-separated list. The row may carry extra numbers at the end: query [3, 10]
            // passes against "3,10,25" but fails against "10,3".
            if (queryNumbers.Length != 0)
            {
                string[] rowNumbers = !string.IsNullOrEmpty(row.NumbersCsv)
                    ? row.NumbersCsv.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    : Array.Empty<string>();
                for (int i = 0; i < queryNumbers.Length; i++)
                {
                    if (i >= rowNumbers.Length || !string.Equals(queryNumbers[i], rowNumbers[i], StringComparison.Ordinal))
                        return DictionaryLookupResult.AmbiguousResult(row.CanonicalEn, bestScore, HashHelper.LookupString(5749, 126706, 22, -1173588491));
                }
            }

            // Never trust a row that drops a negation present in the query.
            HashSet<string> queryNeg = FuzzyLookupIndex.ExtractNegations(rawQuery);
            // Every negation in the query must appear in the row's list, compared
            // case-insensitively. Extra negations in the row are allowed.
            if (queryNeg.Count > 0)
            {
                var rowNeg = !string.IsNullOrEmpty(row.NegationsCsv)
                    ? new HashSet<string>(row.NegationsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var neg in queryNeg)
                {
                    if (!rowNeg.Contains(neg))
                        return DictionaryLookupResult.AmbiguousResult(row.CanonicalEn, bestScore, HashHelper.LookupString(5750, 126728, 24, -1289906325));
                }
            }

            // coverage is the query's share of the row's English, clamped to between 0.18 and
            // 0.95. Example: 30 of 100 characters gives 0.3, so about the first 30% of the
            // translation is returned, followed by the ellipsis.
            double coverage = Math.Clamp((double)normalized.Length / Math.Max(1, row.EnNorm.Length), 0.18, 0.95);
            string partial = TruncateAtRatio(row.Translation, coverage);
            return new DictionaryLookupResult(DictionaryLookupStatus.Found, partial, row.CanonicalEn, bestScore,
                HashHelper.LookupString(5751, 126752, 16, -936238835), null, null);
        }

        /// <summary>
        /// Caps each run of the same letter, compared case-insensitively, at maxRepeat characters.
        /// Digits and other non-letters are never capped. Example: "Sooooo" with maxRepeat 2
        /// becomes "Soo". Text shorter than 3 characters, or a maxRepeat below 1, returns the input
        /// unchanged.
        /// </summary>
        internal static string LimitLetterRepeats(string text, int maxRepeat)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 3 || maxRepeat < 1)
                return text;

            var sb = new StringBuilder(text.Length);
            char previous = '\0';
            int run = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetter(c) && char.ToLowerInvariant(c) == char.ToLowerInvariant(previous))
                {
                    run++;
                    if (run <= maxRepeat)
                        sb.Append(c);
                    continue;
                }
                previous = c;
                run = 1;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collects unique space-separated tokens of at least 4 characters that are not stopwords.
        /// If fewer than two are found, it adds the remaining unique tokens of at least 3
        /// characters, stopwords included. The list is ordered longest first, and List.Sort does
        /// not keep the order of tokens with equal length.
        /// </summary>
        internal static List<string> ExtractKeywords(string text)
        {
            string[] tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>(tokens.Length);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in tokens)
            {
                if (t.Length >= 4 && !CommonShortStopwords.Contains(t) && seen.Add(t))
                    result.Add(t);
            }
            if (result.Count < 2)
            {
                foreach (var t in tokens)
                {
                    if (t.Length >= 3 && seen.Add(t))
                        result.Add(t);
                }
            }
            result.Sort((left, right) => right.Length.CompareTo(left.Length));
            return result;
        }

        /// <summary>
        /// Adds counts into 27 buckets starting at offset: one per letter a to z and one shared by
        /// all digits. Uppercase, spaces and any other character are ignored, so this relies on
        /// normalized input.
        /// </summary>
        private static void CountLetters(string value, int[] counts, int offset)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch >= 'a' && ch <= 'z')
                    counts[offset + (ch - 'a')]++;
                else if (ch >= '0' && ch <= '9')
                    counts[offset + 26]++;
            }
        }

        /// <summary>
        /// Gets the bucket totals for segments [startRow, endRow) by subtracting two rows of the
        /// prefix table. One edit can remove at most one missing character and one extra character,
        /// so the larger of the two sums is a lower bound on the edit distance over counted
        /// characters. Example: the query has 3 'e' and the window has 1, so at least 2 edits are
        /// needed.
        /// </summary>
        private static int LetterDistanceLowerBound(int[] queryCounts, int[] letterPrefix, int startRow, int endRow)
        {
            int startOffset = startRow * 27;
            int endOffset = endRow * 27;
            int missing = 0;
            int extra = 0;
            for (int i = 0; i < 27; i++)
            {
                int window = letterPrefix[endOffset + i] - letterPrefix[startOffset + i];
                int wanted = queryCounts[i];
                if (wanted > window)
                    missing += wanted - window;
                else
                    extra += window - wanted;
            }
            return missing >= extra ? missing : extra;
        }

        /// <summary>
        /// Builds prefix tables with a leading zero row. charPrefix[i] is the total normalized
        /// length of segments before i, nonEmptyPrefix[i] counts the non-empty ones, and row i of
        /// letterPrefix (27 ints) holds their letter counts. Each row first copies the previous row
        /// and then adds the current segment, which makes every row cumulative.
        /// </summary>
        private static void BuildSegmentIndex(string[] segments, out string[] normalized, out int[] charPrefix, out int[] nonEmptyPrefix, out int[] letterPrefix)
        {
            int count = segments.Length;
            normalized = new string[count];
            charPrefix = new int[count + 1];
            nonEmptyPrefix = new int[count + 1];
            letterPrefix = new int[(count + 1) * 27];
            for (int i = 0; i < count; i++)
            {
                string key = FuzzyLookupIndex.NormalizeKey(segments[i]);
                normalized[i] = key;
                charPrefix[i + 1] = charPrefix[i] + key.Length;
                nonEmptyPrefix[i + 1] = nonEmptyPrefix[i] + (key.Length > 0 ? 1 : 0);
                int from = i * 27;
                int to = (i + 1) * 27;
                // BlockCopy works in bytes, so the int offsets and the 27-int row length are
                // multiplied by sizeof(int).
                Buffer.BlockCopy(letterPrefix, from * sizeof(int), letterPrefix, to * sizeof(int), 27 * sizeof(int));
                if (key.Length > 0)
                    CountLetters(key, letterPrefix, to);
            }
        }

        /// <summary>
        /// Joins the normalized segments from..to with single spaces and skips empty ones, so the
        /// result length equals the windowLength computed by the callers.
        /// </summary>
        private static string JoinRange(string[] words, int from, int to, int expectedLength)
        {
            if (from == to)
                return words[from];
            var sb = new StringBuilder(expectedLength);
            for (int i = from; i <= to; i++)
            {
                string w = words[i];
                if (w.Length == 0)
                    continue;
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(w);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Searches every run of consecutive segments for the one closest to the query and returns
        /// that run together with the translated segments at the same indices, so callers must pass
        /// segment arrays of equal length. Three cheap checks prune the search before the
        /// edit-distance call: a length break, a length skip and a letter-count lower bound.
        /// </summary>
        private static MatchSpan? AlignSegments(string query, string canonicalEn, string translation, string[] enSegments, string[] viSegments,
            string[] enSentences, string[] viSentences, double minScore, string separator, string method)
        {
            int segmentCount = enSegments.Length;
            int queryLength = query.Length;
            double lengthFloor = Math.Max(0.78, minScore - 0.05);
            BuildSegmentIndex(enSegments, out string[] normalized, out int[] charPrefix, out int[] nonEmptyPrefix, out int[] letterPrefix);
            int[] queryCounts = new int[27];
            CountLetters(query, queryCounts, 0);

            int bestStart = -1;
            int bestEnd = -1;
            double bestScore = 0d;
            for (int start = 0; start < segmentCount; start++)
            {
                if (normalized[start].Length != 0)
                {
                    int startChars = charPrefix[start];
                    int startWords = nonEmptyPrefix[start];
                    for (int end = start; end < segmentCount; end++)
                    {
                        int pieces = nonEmptyPrefix[end + 1] - startWords;
                        if (pieces <= 0)
                            continue;
                        // The window length is the sum of the segment lengths plus one space
                        // between each pair of non-empty pieces, which matches the length of the
                        // JoinRange result.
                        int windowLength = charPrefix[end + 1] - startChars + (pieces - 1);
                        // This is the length ratio for a window longer than the query. Adding more
                        // segments only makes the window longer, so once it drops below the floor
                        // the inner loop can stop.
                        if (windowLength > queryLength && 2d * queryLength / (queryLength + windowLength) < lengthFloor)
                            break;
                        if (LengthRatio(queryLength, windowLength) < lengthFloor)
                            continue;
                        // The threshold rises with the best score found so far, which tightens
                        // both the letter bound and the bounded edit distance, so later windows
                        // are rejected sooner.
                        double threshold = bestScore > minScore ? bestScore : minScore;
                        int longer = queryLength >= windowLength ? queryLength : windowLength;
                        // The small epsilon guards against floating-point error: (1 − 0.9) × 100
                        // evaluates just under 10 and would otherwise floor to 9. Example: a query
                        // of 100 against a window of 95 at threshold 0.9 allows 10 edits, so a
                        // letter bound of 12 skips the window.
                        int allowed = (int)Math.Floor((1d - threshold) * longer + 1e-09);
                        if (LetterDistanceLowerBound(queryCounts, letterPrefix, start, end + 1) > allowed)
                            continue;
                        string candidate = JoinRange(normalized, start, end, windowLength);
                        double score = string.Equals(query, candidate, StringComparison.Ordinal) ? 1d : DuplicateTextFilter.BoundedLevenshteinSimilarity(query, candidate, threshold);
                        // The strict greater-than keeps the earliest window on a tie. A score of
                        // 0.995 or more ends both loops at once.
                        if (score >= minScore && score > bestScore)
                        {
                            bestScore = score;
                            bestStart = start;
                            bestEnd = end;
                            if (bestScore >= 0.995)
                                break;
                        }
                    }
                    if (bestScore >= 0.995)
                        break;
                }
            }

            if (bestStart < 0)
                return null;
            // The span is rebuilt from the original segments with the caller's separator, not from
            // the normalized text.
            string spanEn = string.Join(separator, enSegments, bestStart, bestEnd - bestStart + 1).Trim();
            string spanVi = string.Join(separator, viSegments, bestStart, bestEnd - bestStart + 1).Trim();
            return new MatchSpan(spanEn, spanVi, bestScore, method, canonicalEn, translation, enSentences, viSentences);
        }

        /// <summary>
        /// Aligns the English sentences against a translation whose sentence count differs by at
        /// most max(2, ⌈25% of the English count⌉). Example: 10 English and 12 translated sentences
        /// give a tolerance of 3 and a difference of 2, so the alignment proceeds. English windows
        /// are scored as in AlignSegments with fixed floors of 0.86 for length and 0.9 for score,
        /// and the chosen window is then mapped onto translated sentence boundaries by cumulative
        /// character share.
        /// </summary>
        private static MatchSpan? AlignUnevenSentences(string query, string canonicalEn, string translation, string[] enSentences, string[] viSentences)
        {
            int tolerance = Math.Max(2, (int)Math.Ceiling(enSentences.Length * 0.25));
            if (Math.Abs(enSentences.Length - viSentences.Length) > tolerance)
                return null;

            int sentenceCount = enSentences.Length;
            int queryLength = query.Length;
            double lengthFloor = 0.86;
            BuildSegmentIndex(enSentences, out string[] normalized, out int[] charPrefix, out int[] nonEmptyPrefix, out int[] letterPrefix);
            int[] queryCounts = new int[27];
            CountLetters(query, queryCounts, 0);

            int bestStart = -1;
            int bestEnd = -1;
            double bestScore = 0d;
            for (int start = 0; start < sentenceCount; start++)
            {
                if (normalized[start].Length != 0)
                {
                    int startChars = charPrefix[start];
                    int startWords = nonEmptyPrefix[start];
                    for (int end = start; end < sentenceCount; end++)
                    {
                        int pieces = nonEmptyPrefix[end + 1] - startWords;
                        if (pieces <= 0)
                            continue;
                        int windowLength = charPrefix[end + 1] - startChars + (pieces - 1);
                        if (windowLength > queryLength && 2d * queryLength / (queryLength + windowLength) < lengthFloor)
                            break;
                        if (LengthRatio(queryLength, windowLength) < lengthFloor)
                            continue;
                        double threshold = bestScore > 0.9 ? bestScore : 0.9;
                        int longer = queryLength >= windowLength ? queryLength : windowLength;
                        int allowed = (int)Math.Floor((1d - threshold) * longer + 1e-09);
                        if (LetterDistanceLowerBound(queryCounts, letterPrefix, start, end + 1) > allowed)
                            continue;
                        string candidate = JoinRange(normalized, start, end, windowLength);
                        double score = string.Equals(query, candidate, StringComparison.Ordinal) ? 1d : DuplicateTextFilter.BoundedLevenshteinSimilarity(query, candidate, threshold);
                        if (score >= 0.9 && score > bestScore)
                        {
                            bestScore = score;
                            bestStart = start;
                            bestEnd = end;
                            if (bestScore >= 0.995)
                                break;
                        }
                    }
                    if (bestScore >= 0.995)
                        break;
                }
            }

            if (bestStart < 0)
                return null;

            // Shares are computed from the original sentence lengths, each counted as at least 1.
            int[] enCumulative = CumulativeLengths(enSentences);
            int[] viCumulative = CumulativeLengths(viSentences);
            int enTotal = Math.Max(1, enCumulative[enCumulative.Length - 1]);
            int viTotal = Math.Max(1, viCumulative[viCumulative.Length - 1]);
            // Example: English cumulative lengths [50, 120, 200] with sentence 1 chosen give
            // shares 0.25 to 0.6. With translated cumulative lengths [40, 90, 150, 210], the
            // nearest start boundary is 40/210 ≈ 0.19 (index 1) and the nearest end is 150/210 ≈
            // 0.71 (index 2), so translated sentences 1 to 2 are returned.
            double startRatio = bestStart == 0 ? 0d : (double)enCumulative[bestStart - 1] / enTotal;
            double endRatio = (double)enCumulative[bestEnd] / enTotal;
            int viStart = NearestBoundary(viCumulative, viTotal, startRatio, false);
            int viEnd = NearestBoundary(viCumulative, viTotal, endRatio, true);
            // Keeps the range non-empty when the two boundary searches cross.
            if (viEnd < viStart)
                viEnd = viStart;

            string spanEn = string.Join(' ', enSentences, bestStart, bestEnd - bestStart + 1).Trim();
            string spanVi = string.Join(' ', viSentences, viStart, viEnd - viStart + 1).Trim();
            if (spanVi.Length != 0 && IsLengthPlausible(spanEn.Length, spanVi.Length))
                return new MatchSpan(spanEn, spanVi, bestScore, HashHelper.LookupString(5752, 126768, 15, -1896356789), canonicalEn, translation, enSentences, viSentences);
            return null;
        }

        /// <summary>
        /// Tries an exact ordinal substring first. Otherwise a query of at least four words is
        /// located by anchor words: the first word of 5+ characters that is not a stopword; a
        /// different qualifying word at or after the halfway word as the middle; and, as the last,
        /// the final qualifying word not equal to those two. Each anchor keeps its character offset
        /// within the query.
        /// </summary>
        private static bool TryLocateQuery(string query, string haystack, double minScore, out int start, out int end, out double score)
        {
            start = 0;
            end = 0;
            score = 0d;
            int exact = haystack.IndexOf(query, StringComparison.Ordinal);
            if (exact >= 0)
            {
                start = exact;
                end = exact + query.Length;
                score = 1d;
                return true;
            }

            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 4)
                return false;

            // Anchor on distinctive words from the start, the second half and the end of the query.
            string firstAnchor = null;
            string middleAnchor = null;
            string lastAnchor = null;
            int firstOffset = 0;
            int middleOffset = 0;
            int lastOffset = 0;
            int offset = 0;
            int half = words.Length / 2;
            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Length >= 5 && !CommonShortStopwords.Contains(word))
                {
                    if (firstAnchor == null)
                    {
                        firstAnchor = word;
                        firstOffset = offset;
                    }
                    else if (!string.Equals(word, firstAnchor, StringComparison.Ordinal) && i >= half && middleAnchor == null)
                    {
                        middleAnchor = word;
                        middleOffset = offset;
                    }
                    else if (!string.Equals(word, middleAnchor, StringComparison.Ordinal) && !string.Equals(word, firstAnchor, StringComparison.Ordinal))
                    {
                        lastAnchor = word;
                        lastOffset = offset;
                    }
                }
                // The offset assumes the query's words are separated by single spaces, which
                // matches how it was split.
                offset += word.Length + 1;
            }

            if (firstAnchor == null)
                return false;

            double bestScore = 0d;
            int bestStart = -1;
            int bestEnd = -1;
            // Later anchors are probed only when the earlier ones did not reach minScore.
            // bestScore is carried by reference, so a later probe must beat the earlier result.
            ProbeAnchor(query, haystack, minScore, firstAnchor, firstOffset, ref bestScore, ref bestStart, ref bestEnd);
            if (bestScore < minScore && middleAnchor != null)
                ProbeAnchor(query, haystack, minScore, middleAnchor, middleOffset, ref bestScore, ref bestStart, ref bestEnd);
            if (bestScore < minScore && lastAnchor != null)
                ProbeAnchor(query, haystack, minScore, lastAnchor, lastOffset, ref bestScore, ref bestStart, ref bestEnd);

            if (bestStart >= 0 && bestScore >= minScore)
            {
                start = bestStart;
                end = bestEnd;
                score = bestScore;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For every occurrence of the anchor, which may sit inside a longer word, it predicts
        /// where the query would start and cuts a window of the query's length there. The window is
        /// widened to word edges by at most about six characters on each side and then scored.
        /// Example: anchor offset 12 with a hit at 40 predicts start 28, and a 50-character query
        /// gives end 78 before widening.
        /// </summary>
        private static void ProbeAnchor(string query, string haystack, double minScore, string anchor, int anchorOffset, ref double bestScore, ref int bestStart, ref int bestEnd)
        {
            int from = 0;
            while (from < haystack.Length)
            {
                int hit = haystack.IndexOf(anchor, from, StringComparison.Ordinal);
                if (hit < 0)
                    return;

                int start = Math.Clamp(hit - anchorOffset, 0, Math.Max(0, haystack.Length - 1));
                int end = Math.Clamp(start + query.Length, start + 1, haystack.Length);
                while (start > 0 && haystack[start - 1] != ' ' && hit - start <= anchorOffset + 6)
                    start--;
                while (end < haystack.Length && haystack[end] != ' ' && end - start <= query.Length + 6)
                    end++;

                string window = haystack.Substring(start, end - start).Trim();
                // The length gate is minScore − 0.05, and the edit distance is bounded by the
                // larger of minScore and the current best, so weaker windows exit early.
                if (LengthRatio(query.Length, window.Length) >= minScore - 0.05)
                {
                    double score = DuplicateTextFilter.BoundedLevenshteinSimilarity(query, window, Math.Max(minScore, bestScore));
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestStart = start;
                        bestEnd = end;
                    }
                }
                // The search resumes after the whole anchor, so overlapping occurrences are not
                // probed.
                from = hit + anchor.Length;
            }
        }

        /// <summary>
        /// Maps the two ratios to character positions in the trimmed text, snaps positions within 2
        /// characters of either end to that end, and moves the others to the nearest space so words
        /// are not split. Example: for 100 characters, 0.3 to 0.7 gives positions 30 and 70, each
        /// moved to its nearest space. An empty or inverted range returns an empty string.
        /// </summary>
        private static string SliceByRatio(string text, double startRatio, double endRatio)
        {
            string trimmed = text.Trim();
            if (trimmed.Length == 0)
                return string.Empty;
            int start = Math.Clamp((int)Math.Round(trimmed.Length * startRatio), 0, trimmed.Length);
            int end = Math.Clamp((int)Math.Round(trimmed.Length * endRatio), start, trimmed.Length);
            int from = start <= 2 ? 0 : NearestSpace(trimmed, start);
            int to = end >= trimmed.Length - 2 ? trimmed.Length : NearestSpace(trimmed, end);
            if (to <= from)
                return string.Empty;
            return trimmed.Substring(from, to - from).Trim();
        }

        /// <summary>
        /// Text shorter than 4 characters, or with no usable space, is returned whole as the head
        /// with an empty tail. Example: "ab cd ef" at 0.5 targets index 4; the nearest spaces are
        /// at 2 and 5, the one at 5 is closer, giving ("ab cd", "ef").
        /// </summary>
        private static (string Head, string Tail) SplitAtRatio(string text, double ratio)
        {
            string trimmed = text.Trim();
            if (trimmed.Length < 4)
                return (trimmed, string.Empty);
            int target = Math.Clamp((int)Math.Round(trimmed.Length * ratio), 1, trimmed.Length - 1);
            int cut = NearestSpace(trimmed, target);
            if (cut <= 0 || cut >= trimmed.Length)
                return (trimmed, string.Empty);
            return (trimmed.Substring(0, cut).Trim(), trimmed.Substring(cut).Trim());
        }

        /// <summary>
        /// Text of 8 characters or fewer is returned as it is, without the ellipsis string.
        /// Otherwise the cut lands at least 6 characters in and at the nearest space, or at the
        /// target itself when that space is before index 4. Trailing separators are trimmed and the
        /// ellipsis string is added once. A target within 2 characters of the end keeps the whole
        /// text.
        /// </summary>
        private static string TruncateAtRatio(string text, double ratio)
        {
            string ellipsis = HashHelper.LookupString(510, 11654, 3, -1875132993);
            string trimmed = text.Trim();
            if (trimmed.Length <= 8)
                return trimmed;
            int target = Math.Clamp((int)Math.Round(trimmed.Length * ratio), 6, trimmed.Length);
            if (target >= trimmed.Length - 2)
            {
                if (trimmed.EndsWith(ellipsis, StringComparison.Ordinal))
                    return trimmed;
                return trimmed + ellipsis;
            }
            int cut = NearestSpace(trimmed, target);
            if (cut < 4)
                cut = target;
            string head = trimmed.Substring(0, cut).TrimEnd(' ', ',', ';', ':', '-', '—');
            if (head.EndsWith(ellipsis, StringComparison.Ordinal))
                return head;
            return head + ellipsis;
        }

        /// <summary>
        /// Returns the index itself when it is at 0, at the end, or on a space. Otherwise it
        /// returns the closer of the spaces before and after it, preferring the earlier one on a
        /// tie. A space at index 0 does not count as a space before. With no space at all, the
        /// index is returned unchanged.
        /// </summary>
        private static int NearestSpace(string text, int index)
        {
            int position = Math.Clamp(index, 0, text.Length);
            if (position == 0 || position == text.Length || text[position] == ' ')
                return position;
            int before = text.LastIndexOf(' ', position);
            int after = text.IndexOf(' ', position);
            if (before <= 0 && after < 0)
                return position;
            if (before <= 0)
                return after;
            if (after < 0)
                return before;
            return position - before > after - position ? after : before;
        }

        /// <summary>
        /// Running totals in which each part counts as at least 1, so empty parts still take up a
        /// slot and the totals strictly increase. Example: ["ab", "", "cde"] gives [2, 3, 6].
        /// </summary>
        private static int[] CumulativeLengths(string[] parts)
        {
            int[] result = new int[parts.Length];
            int total = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                total += Math.Max(1, parts[i].Length);
                result[i] = total;
            }
            return result;
        }

        /// <summary>
        /// In start mode, the boundary before part i is the share of length ending at part i − 1 (0
        /// for part 0). In end mode, the boundary after part i is the share ending at part i. It
        /// returns the index whose boundary is closest to the ratio, keeping the lower index on a
        /// tie. Ratios within 0.02 of either end snap to the first or last part, and a single part
        /// always gives 0.
        /// </summary>
        private static int NearestBoundary(int[] cumulative, int total, double ratio, bool isEnd)
        {
            int count = cumulative.Length;
            if (count <= 1)
                return 0;

            if (!isEnd)
            {
                if (ratio <= 0.02)
                    return 0;
                int bestStart = 0;
                double bestStartDiff = double.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    double diff = Math.Abs((i == 0 ? 0d : (double)cumulative[i - 1] / total) - ratio);
                    if (diff < bestStartDiff)
                    {
                        bestStartDiff = diff;
                        bestStart = i;
                    }
                }
                return bestStart;
            }

            if (ratio >= 0.98)
                return count - 1;
            int bestEnd = count - 1;
            double bestEndDiff = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                double diff = Math.Abs((double)cumulative[i] / total - ratio);
                if (diff < bestEndDiff)
                {
                    bestEndDiff = diff;
                    bestEnd = i;
                }
            }
            return bestEnd;
        }

        /// <summary>
        /// A symmetric length similarity: 1 for equal lengths, 0 when either is zero or negative.
        /// Example: 40 and 60 give 80/100 = 0.8.
        /// </summary>
        private static double LengthRatio(int left, int right)
        {
            if (left <= 0 || right <= 0)
                return 0d;
            return 2d * Math.Min(left, right) / (left + right);
        }

        /// <summary>
        /// Accepts a translated length between 0.55 and 1.95 times the English length. Example:
        /// English 100 with translated 50 gives 0.5 and is rejected.
        /// </summary>
        private static bool IsLengthPlausible(int enLength, int viLength)
        {
            if (enLength <= 0 || viLength <= 0)
                return false;
            double ratio = (double)viLength / enLength;
            if (ratio >= 0.55)
                return ratio <= 1.95;
            return false;
        }

        /// <summary>
        /// Gives a translation the same line layout as its English match. If the English has fewer
        /// than two lines, the translation is returned after escape conversion. If the translation
        /// already contains newlines, its non-empty lines are rejoined with the looked-up line
        /// break. Otherwise its sentences are shared out across the English lines, left unchanged
        /// when there are fewer sentences than lines.
        /// </summary>
        internal static string RealignTranslation(string matchedEn, string translation)
        {
            if (string.IsNullOrWhiteSpace(translation))
                return string.Empty;
            string text = translation.Replace(@"\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
            if (string.IsNullOrWhiteSpace(matchedEn))
                return text;

            string[] enLines = SplitNonEmptyLines(matchedEn);
            if (enLines.Length < 2)
                return text;

            string lineBreak = HashHelper.LookupString(378, 8014, 2, -690316163);
            if (text.IndexOf('\n') >= 0)
            {
                string[] viLines = SplitNonEmptyLines(text);
                if (viLines.Length == 0)
                    return text;
                return string.Join(lineBreak, viLines);
            }

            string[] viSentences = SqliteDictionary.SplitSentences(text);
            if (viSentences.Length < enLines.Length)
                return text;

            int[] enCumulative = CumulativeLengths(enLines);
            int[] viCumulative = CumulativeLengths(viSentences);
            int enTotal = Math.Max(1, enCumulative[enCumulative.Length - 1]);
            int viTotal = Math.Max(1, viCumulative[viCumulative.Length - 1]);

            int[] sentenceCounts = new int[enLines.Length];
            int sentenceTotal = 0;
            for (int i = 0; i < enLines.Length; i++)
            {
                int count = Math.Max(1, SqliteDictionary.SplitSentences(enLines[i]).Length);
                sentenceCounts[i] = count;
                sentenceTotal += count;
            }

            var sb = new StringBuilder(text.Length + enLines.Length * 4);
            // When the sentence counts of the English lines add up to exactly the number of
            // translated sentences, each line takes that many sentences in order. Example: counts
            // [2, 1] with three translated sentences put 0 and 1 on the first line and 2 on the
            // second.
            if (sentenceTotal == viSentences.Length)
            {
                int index = 0;
                for (int line = 0; line < enLines.Length; line++)
                {
                    int count = sentenceCounts[line];
                    if (sb.Length > 0)
                        sb.Append(lineBreak);
                    for (int n = 0; n < count && index < viSentences.Length; n++, index++)
                    {
                        if (n > 0)
                            sb.Append(' ');
                        sb.Append(viSentences[index].Trim());
                    }
                }
                return sb.ToString().Trim();
            }

            // Otherwise each line ends at the translated sentence boundary nearest to its share of
            // the English length, and the last line takes all sentences that remain.
            int previousEnd = -1;
            for (int line = 0; line < enLines.Length; line++)
            {
                int start = previousEnd + 1;
                if (start >= viSentences.Length)
                    break;
                double ratio = (double)enCumulative[line] / enTotal;
                int end;
                if (line == enLines.Length - 1)
                {
                    end = viSentences.Length - 1;
                }
                else
                {
                    int boundary = NearestBoundary(viCumulative, viTotal, ratio, true);
                    int latest = viSentences.Length - (enLines.Length - line);
                    end = Math.Clamp(boundary, start, Math.Max(start, latest));
                }
                if (sb.Length > 0)
                    sb.Append(lineBreak);
                for (int k = start; k <= end && k < viSentences.Length; k++)
                {
                    if (k > start)
                        sb.Append(' ');
                    sb.Append(viSentences[k].Trim());
                }
                previousEnd = end;
            }
            if (sb.Length <= 0)
                return text;
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Splits on the looked-up line-break string, not on single newlines, then trims each line
        /// and drops blank ones. With indent true, each kept line gets the looked-up prefix unless
        /// it already starts with an em space (U+2003). The lowercase exemption applies only to the
        /// first split element, so a first line starting in lowercase is treated as a continuation
        /// and is not indented.
        /// </summary>
        internal static string ReflowLines(string text, bool indent)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            string lineBreak = HashHelper.LookupString(378, 8014, 2, -690316163);
            string[] lines = text.Replace(@"\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
                .Split(new string[] { lineBreak }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder(text.Length + lines.Length * 4);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                if (sb.Length > 0)
                    sb.Append(lineBreak);
                if (indent && !(i == 0 && char.IsLower(line[0])) && !line.StartsWith('\u2003'))
                    sb.Append(HashHelper.LookupString(5753, 126783, 6, -2139349501));
                sb.Append(line);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The result of a span match: the matched English and translated text, the similarity
        /// score, a looked-up label naming the strategy that produced it, and the parent entry with
        /// its sentence splits. The sentence arrays are stored as references to the caller's
        /// arrays.
        /// </summary>
        internal readonly struct MatchSpan
        {
            public MatchSpan(string spanEn, string spanVi, double score, string method, string parentCanonicalEn, string parentTranslation, string[] enSentences, string[] viSentences)
            {
                SpanEn = spanEn;
                SpanVi = spanVi;
                Score = score;
                Method = method;
                ParentCanonicalEn = parentCanonicalEn;
                ParentTranslation = parentTranslation;
                EnSentences = enSentences;
                ViSentences = viSentences;
            }

            public string SpanEn { get; }
            public string SpanVi { get; }
            public double Score { get; }
            public string Method { get; }
            public string ParentCanonicalEn { get; }
            public string ParentTranslation { get; }
            public string[] EnSentences { get; }
            public string[] ViSentences { get; }
        }

        /// <summary>
        /// One candidate entry for LookupDictionary. EnNorm is the normalized English that queries
        /// are compared against as a prefix. Rows with DistinctCount above 1 are skipped.
        /// NumbersCsv and NegationsCsv are comma-separated lists that are checked against the
        /// query.
        /// </summary>
        internal readonly struct DictionaryRow
        {
            public DictionaryRow(long rowId, string enNorm, string canonicalEn, string translation, int distinctCount, string numbersCsv, string negationsCsv)
            {
                RowId = rowId;
                EnNorm = enNorm;
                CanonicalEn = canonicalEn;
                Translation = translation;
                DistinctCount = distinctCount;
                NumbersCsv = numbersCsv;
                NegationsCsv = negationsCsv;
            }

            public long RowId { get; }
            public string EnNorm { get; }
            public string CanonicalEn { get; }
            public string Translation { get; }
            public int DistinctCount { get; }
            public string NumbersCsv { get; }
            public string NegationsCsv { get; }
        }

        /// <summary>
        /// The two translated parts produced by TrySplitSpans, each non-empty when TrySplitSpans
        /// returns true.
        /// </summary>
        internal readonly struct SplitPair
        {
            public SplitPair(string leftVi, string rightVi)
            {
                LeftVi = leftVi;
                RightVi = rightVi;
            }

            public string LeftVi { get; }
            public string RightVi { get; }
        }
    }
}
