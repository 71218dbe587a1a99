/*
 * Keeps dictionary entries grouped by a normalized source key and answers lookups by exact key
 * first, then by trigram-filtered fuzzy matching. Entries arrive through AddEntry, called directly
 * or from a JSON-lines stream. Each accepted entry updates the group list, the key map and the
 * trigram postings together, and Reset clears all three. Lookup splits off a speaker when
 * SpeakerParser recognizes one and tries the dialogue part before the whole query. A fuzzy winner
 * is returned as Found only after checks for conflicting translations, a close competitor, digit
 * agreement and an equal set of negation words.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Dictionary;

namespace PS5Translator.Core.Caching;

public sealed partial class FuzzyLookupIndex : IDictionaryIndex
{
    /// <summary>
    /// Matched case-insensitively against the tokens ExtractNegations produces after it has folded
    /// contractions into single words.
    /// </summary>
    private static readonly HashSet<string> NegationTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "not", "no", "never", "dont", "cant", "wont", "nothing", "neither", "none", "nowhere", "nor",
    };

    /// <summary>
    /// One group per distinct normalized key. A group's position in this list is its id in both
    /// maps below, so groups are never removed or reordered except by Reset.
    /// </summary>
    private readonly List<EntryGroup> _groups = [];
    private readonly Dictionary<string, int> _groupByEnNorm = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each trigram to the ids of groups whose key contains it. QGrams yields a set and each
    /// key is indexed only once, so an id appears at most once per list.
    /// </summary>
    private readonly Dictionary<string, List<int>> _index = new(StringComparer.Ordinal);

    /// <summary>
    /// With the defaults, a fuzzy score must reach 0.86, and a runner-up at or above that threshold
    /// must trail the winner by at least 0.05.
    /// </summary>
    public FuzzyLookupIndex(double minFuzzyScore = 0.86, double minCompetitorMargin = 0.05)
    {
        MinFuzzyScore = minFuzzyScore;
        MinCompetitorMargin = minCompetitorMargin;
    }

    public double MinFuzzyScore { get; }
    public double MinCompetitorMargin { get; }
    /// <summary>
    /// Counts every accepted entry, including repeats of an existing key. UniqueKeyCount counts
    /// only the groups.
    /// </summary>
    public int EntryCount { get; private set; }
    public int UniqueKeyCount => _groups.Count;

    [GeneratedRegex(@"\d+", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    // Contracted and separable negations are equivalent source terms.
    [GeneratedRegex(@"\b(?<stem>do|don|ca|can|wo|won|did|didn|does|doesn|is|isn|are|aren|was|wasn|were|weren|have|haven|has|hasn|had|hadn|would|wouldn|could|couldn|should|shouldn|must|mustn)\s*['’`]\s*t\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SpacedContractedNegation();

    /// <summary>
    /// Catches a stem followed by a spaced "t", such as "don t", which remains after
    /// SpacedContractedNegation when the apostrophe was already gone.
    /// </summary>
    [GeneratedRegex(@"\b(?<stem>don|can|won|didn|doesn|isn|aren|wasn|weren|haven|hasn|hadn|wouldn|couldn|shouldn|mustn)\s+t\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TerminalNegation();

    /// <summary>
    /// Matches a tilde-delimited span: either "sl:" followed by any non-tilde text, or 1 to 32
    /// characters from the listed set. NormalizeText replaces each such span with a space.
    /// </summary>
    [GeneratedRegex(@"~(?:sl:[^~]*|[A-Za-z0-9_:\.\-\s]{1,32})~", RegexOptions.CultureInvariant)]
    private static partial Regex ControlPlaceholder();

    [GeneratedRegex(@"[ \t]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex LiteralSpacingRun();

    public void Reset()
    {
        _groups.Clear();
        _groupByEnNorm.Clear();
        _index.Clear();
        EntryCount = 0;
    }

    /// <summary>
    /// Lowercases the text and keeps letters and digits, turning every run of other characters into
    /// one space. For example, "  Don't  Go!" becomes "don t go". Null or whitespace-only input
    /// gives an empty key.
    /// </summary>
    public static string NormalizeKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.Normalize(NormalizationForm.FormC);
        var result = new StringBuilder(normalized.Length);
        // Starting as true drops leading separators and stops two spaces from ever being appended
        // in a row.
        var previousWasSpace = true;
        for (var index = 0; index < normalized.Length; index++)
        {
            var character = char.ToLowerInvariant(normalized[index]);
            if (char.IsLetterOrDigit(character))
            {
                result.Append(character);
                previousWasSpace = false;
            }
            else if (!previousWasSpace)
            {
                result.Append(' ');
                previousWasSpace = true;
            }
        }

        // The last separator run can still leave one trailing space, so it is removed here.
        if (result.Length > 0 && result[^1] == ' ')
        {
            result.Length--;
        }

        return result.ToString();
    }

    public int LoadFromFile(string path)
    {
        using var stream = File.OpenRead(path);
        return LoadFromStream(stream);
    }

    /// <summary>
    /// Reads JSON Lines, one entry per line. Blank lines, malformed JSON and a literal null are
    /// skipped rather than failing the load. leaveOpen keeps the caller's stream open. The return
    /// value counts only the entries AddEntry accepted.
    /// </summary>
    public int LoadFromStream(Stream stream)
    {
        var inserted = 0;
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            DictionaryEntry? entry;
            try
            {
                entry = JsonSerializer.Deserialize<DictionaryEntry>(line);
            }
            catch (JsonException)
            {
                continue;
            }

            if (entry is not null && AddEntry(entry)) inserted++;
        }

        return inserted;
    }

    public int AddEntries(IEnumerable<DictionaryEntry> entries)
    {
        var inserted = 0;
        foreach (var entry in entries)
        {
            if (AddEntry(entry)) inserted++;
        }

        return inserted;
    }

    /// <summary>
    /// Rejects entries with a blank source or translation. The key comes from EnNorm when it is
    /// supplied and from En otherwise, and the normalized key is written back into the caller's
    /// entry. The first entry for a key fixes the group's canonical text, its numbers and its
    /// negations. Later entries only add a new trimmed translation when it differs ordinally from
    /// the existing ones.
    /// </summary>
    public bool AddEntry(DictionaryEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.En) || string.IsNullOrWhiteSpace(entry.Vi))
        {
            return false;
        }

        var normalized = string.IsNullOrWhiteSpace(entry.EnNorm)
            ? NormalizeKey(entry.En)
            : NormalizeKey(entry.EnNorm);
        if (normalized.Length == 0)
        {
            return false;
        }

        entry.EnNorm = normalized;
        var translation = entry.Vi.Trim();
        if (!_groupByEnNorm.TryGetValue(normalized, out var groupIndex))
        {
            groupIndex = _groups.Count;
            var group = new EntryGroup
            {
                EnNorm = normalized,
                CanonicalEn = entry.En,
                Numbers = ExtractNumbers(entry.En),
                Negations = ExtractNegations(entry.En),
            };
            group.DistinctTranslations.Add(translation);
            group.Entries.Add(entry);
            _groups.Add(group);
            _groupByEnNorm[normalized] = groupIndex;
            IndexGroup(normalized, groupIndex);
        }
        else
        {
            var group = _groups[groupIndex];
            group.Entries.Add(entry);
            if (!group.DistinctTranslations.Contains(translation, StringComparer.Ordinal)) group.DistinctTranslations.Add(translation);
        }

        EntryCount++;
        return true;
    }

    /// <summary>
    /// A result from the speaker path is wrapped with the prefix and speaker only when it is Found.
    /// An Ambiguous result is returned unwrapped. A miss falls through to the whole query, where
    /// exact matching runs before fuzzy matching.
    /// </summary>
    public DictionaryLookupResult Lookup(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return DictionaryLookupResult.MissResult("Empty query.");
        }

        if (SpeakerParser.TryParseSpeakerDialogue(query, out var prefix, out var speaker, out var dialogue))
        {
            var exact = LookupExact(dialogue);
            if (exact.Status == DictionaryLookupStatus.Found && exact.Translation is not null)
            {
                return BuildMatchResult(prefix, speaker, exact);
            }

            if (exact.Status == DictionaryLookupStatus.Ambiguous)
            {
                return exact;
            }

            var fuzzy = LookupFuzzy(dialogue);
            if (fuzzy.Status == DictionaryLookupStatus.Found && fuzzy.Translation is not null)
            {
                return BuildMatchResult(prefix, speaker, fuzzy);
            }

            if (fuzzy.Status == DictionaryLookupStatus.Ambiguous)
            {
                return fuzzy;
            }
        }

        var whole = LookupExact(query);
        // Ambiguous also stops here, so a conflicting exact key never falls through to fuzzy
        // matching.
        if (whole.Status != DictionaryLookupStatus.NotFound)
        {
            return whole;
        }

        return LookupFuzzy(query);
    }

    /// <summary>
    /// For a speaker "Guard" and translation "X", this gives "Guard: X" with an empty prefix and "P
    /// Guard: X" with prefix "P". The score and matched text are copied from the source result.
    /// </summary>
    internal static DictionaryLookupResult BuildMatchResult(string prefix, string speaker, DictionaryLookupResult source)
    {
        var translation = !string.IsNullOrEmpty(prefix)
            ? $"{prefix} {speaker}: {source.Translation}"
            : speaker + ": " + source.Translation;
        return new DictionaryLookupResult(
            DictionaryLookupStatus.Found,
            translation,
            source.MatchedEn,
            source.Score,
            "locked tilde markup " + source.Method);
    }

    private DictionaryLookupResult LookupExact(string query)
    {
        var normalized = NormalizeKey(query);
        if (normalized.Length == 0)
        {
            return DictionaryLookupResult.MissResult("Query is empty.");
        }

        if (!_groupByEnNorm.TryGetValue(normalized, out var groupIndex))
        {
            return DictionaryLookupResult.MissResult("No normalized exact match.");
        }

        var group = _groups[groupIndex];
        // Every group holds at least one translation, so exactly one means Found with score 1.
        // More than one means the key is ambiguous.
        if (group.DistinctTranslations.Count == 1)
        {
            return new DictionaryLookupResult(DictionaryLookupStatus.Found, group.DistinctTranslations[0], group.CanonicalEn, 1d, "normalized exact");
        }

        return DictionaryLookupResult.AmbiguousResult(group.CanonicalEn, 1d, "Exact key has conflicting translations.");
    }

    private DictionaryLookupResult LookupFuzzy(string query)
    {
        var normalized = NormalizeKey(query);
        if (normalized.Length == 0)
        {
            return DictionaryLookupResult.MissResult("Query is empty.");
        }

        // Normalized queries shorter than 4 characters never reach fuzzy matching, and neither
        // does any query while the index is empty.
        if (normalized.Length < 4 || _index.Count == 0)
        {
            return DictionaryLookupResult.MissResult("Query too short for fuzzy lookup.");
        }

        var queryGrams = QGrams(normalized);
        if (queryGrams.Count == 0)
        {
            return DictionaryLookupResult.MissResult("No query q-grams.");
        }

        var postings = new List<List<int>>(queryGrams.Count);
        foreach (var gram in queryGrams)
        {
            if (_index.TryGetValue(gram, out var list) && list.Count > 0) postings.Add(list);
        }

        if (postings.Count == 0)
        {
            return DictionaryLookupResult.MissResult("No dictionary q-gram hits.");
        }

        // Evaluate the few selective posting lists first and stop at a fixed phrase cap.
        // This bounds latency even for very short generic commands that touch hot bigrams.
        postings.Sort(static (left, right) => left.Count.CompareTo(right.Count));
        // Overlap counts come only from the 24 shortest lists. A candidate's count can therefore
        // be lower than the number of trigrams it really shares with the query.
        var sortedPostingLimit = Math.Min(24, postings.Count);
        var overlapCounts = new Dictionary<int, int>(128);
        for (var postingIndex = 0; postingIndex < sortedPostingLimit; postingIndex++)
        {
            var postingList = postings[postingIndex];
            for (var itemIndex = 0; itemIndex < postingList.Count; itemIndex++)
            {
                var id = postingList[itemIndex];
                overlapCounts.TryGetValue(id, out var current);
                overlapCounts[id] = current + 1;
            }
        }

        var candidates = new List<(int Id, int Overlap)>(Math.Min(overlapCounts.Count, 256));
        var queryLength = normalized.Length;
        foreach (var kvp in overlapCounts)
        {
            var candidate = _groups[kvp.Key].EnNorm;
            // This ratio depends only on the two lengths. For a 10-character query and a
            // 14-character key it is 20/24 ≈ 0.83, so with the default 0.86 that key is dropped
            // before any edit-distance work.
            var upperScore = 2d * Math.Min(queryLength, candidate.Length) / (queryLength + candidate.Length);
            if (upperScore >= MinFuzzyScore)
            {
                candidates.Add((kvp.Key, kvp.Value));
            }
        }

        if (candidates.Count == 0)
        {
            return DictionaryLookupResult.MissResult("No candidate passed the exact optimistic bound.");
        }

        // Only the 96 candidates with the highest overlap are scored with Levenshtein similarity.
        candidates.Sort(static (left, right) => right.Overlap.CompareTo(left.Overlap));

        const int rerankCandidateLimit = 96;
        var scoredCandidateCount = Math.Min(rerankCandidateLimit, candidates.Count);
        EntryGroup? best = null;
        var bestScore = 0d;
        var secondScore = 0d;
        for (var scoredCandidate = 0; scoredCandidate < scoredCandidateCount; scoredCandidate++)
        {
            var entryGroup = _groups[candidates[scoredCandidate].Id];
            var score = DuplicateTextFilter.LevenshteinSimilarity(normalized, entryGroup.EnNorm);
            // Because the comparison is strict, a tie keeps the earlier candidate and raises
            // secondScore to the same value. The margin then becomes zero, and the margin rule
            // below reports the result as ambiguous.
            if (score > bestScore)
            {
                secondScore = bestScore;
                best = entryGroup;
                bestScore = score;
            }
            else if (score > secondScore)
            {
                secondScore = score;
            }
        }

        if (best is null || bestScore < MinFuzzyScore)
        {
            return DictionaryLookupResult.MissResult("Best score below threshold.");
        }

        if (best.DistinctTranslations.Count > 1)
        {
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Fuzzy candidates have conflicting translations.");
        }

        // For example, best 0.92 and second 0.90 differ by 0.02, which is under the default 0.05,
        // so the result is ambiguous. A runner-up below MinFuzzyScore never triggers this rule.
        if (secondScore >= MinFuzzyScore && bestScore - secondScore < MinCompetitorMargin)
        {
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Competing candidate margin too small.");
        }

        // The query's digits are checked against those of the group's first entry, not against
        // every entry in the group.
        if (!NumbersCompatible(query, best.Numbers, bestScore))
        {
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Number/version/code mismatch; transliteration fallback/review required.");
        }

        if (!ExtractNegations(query).SetEquals(best.Negations))
        {
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Negation clause mismatch; fuzzy lookup rejected.");
        }

        return new DictionaryLookupResult(DictionaryLookupStatus.Found, best.DistinctTranslations[0], best.CanonicalEn, bestScore, "normalized trigram fuzzy");
    }

    /// <summary>
    /// Keys shorter than 3 characters get no trigrams, so they can only be found by exact lookup.
    /// </summary>
    private void IndexGroup(string normalized, int groupIndex)
    {
        if (normalized.Length < 3)
        {
            return;
        }

        foreach (var gram in QGrams(normalized))
        {
            if (!_index.TryGetValue(gram, out var list))
            {
                list = new List<int>(4);
                _index[gram] = list;
            }
            list.Add(groupIndex);
        }
    }

    /// <summary>
    /// Returns the distinct 3-character substrings, so "abcd" gives "abc" and "bcd". Input shorter
    /// than 3 gives an empty set.
    /// </summary>
    private static HashSet<string> QGrams(string normalized)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index <= normalized.Length - 3; index++)
        {
            result.Add(normalized.Substring(index, 3));
        }

        return result;
    }

    /// <summary>
    /// Multi-line text comes out as trimmed lines joined by single newlines. Runs of spaces and
    /// tabs collapse to one space, and empty lines, including those left by placeholder removal,
    /// are dropped.
    /// </summary>
    public static string NormalizeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Literal backslash sequences are replaced before real carriage returns. The two-character
        // "\r\n" form goes first so that no stray "\r" text is left once "\n" is handled.
        var normalized = text.Replace("\\r\\n", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        normalized = ControlPlaceholder().Replace(normalized, " ");

        var builder = new StringBuilder(normalized.Length);
        var lines = normalized.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var lineText = LiteralSpacingRun().Replace(lines[index].Trim(), " ");
            if (lineText.Length > 0)
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append(lineText);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns the digit runs in order as strings, so leading zeros are kept and "007" does not
    /// equal "7".
    /// </summary>
    internal static string[] ExtractNumbers(string value)
    {
        var matches = NumberRegex().Matches(value);
        if (matches.Count == 0) return [];
        var result = new string[matches.Count];
        for (var i = 0; i < matches.Count; i++) result[i] = matches[i].Value;
        return result;
    }

    /// <summary>
    /// If the query has no digits, the entry must have none and the score must reach 0.88. If every
    /// digit run in the query is a single digit accepted by ConsistencyTokenMatches, the result is
    /// compatible regardless of the entry. Otherwise the digit sequences must match exactly and in
    /// order. "Level 2" against an entry "Level 3" compares ["2"] with ["3"] and fails.
    /// </summary>
    internal static bool NumbersCompatible(string query, string[] entryNumbers, double score)
    {
        var queryNumbers = NumberRegex().Matches(query);
        if (queryNumbers.Count == 0)
        {
            return entryNumbers.Length == 0 && score >= 0.88;
        }

        for (var i = 0; i < queryNumbers.Count; i++)
        {
            if (!ConsistencyTokenMatches(query, queryNumbers[i]))
            {
                return ArraysEqual(ExtractNumbers(query), entryNumbers);
            }
        }

        return true;
    }

    private static bool ConsistencyTokenMatches(string value, Match match)
    {
        // Only a single digit between two letters, or a 0 or 1 with a hyphen and then I, i or l on
        // either side, passes. Any other digit run forces the exact comparison.
        if (match.Length != 1) return false;

        var index = match.Index;
        var digit = match.Value[0];
        var leftLetter = index > 0 && char.IsLetter(value[index - 1]);
        var rightLetter = index + 1 < value.Length && char.IsLetter(value[index + 1]);
        if (leftLetter && rightLetter) return true;

        if (digit is '0' or '1')
        {
            var rightHyphen = index + 2 < value.Length && value[index + 1] == '-';
            if (rightHyphen && value[index + 2] is 'I' or 'i' or 'l') return true;
            var leftHyphen = index >= 2 && value[index - 1] == '-';
            if (leftHyphen && value[index - 2] is 'I' or 'i' or 'l') return true;
        }

        return false;
    }

    /// <summary>
    /// Contractions are folded first: "don't" and "don t" become "dont", and "isn't" becomes
    /// "isnt". The listed -nt forms then map to "not", while "dont", "cant" and "wont" stay as
    /// separate tokens through NegationTokens. As a result, "don't" and "do not" give different
    /// sets.
    /// </summary>
    internal static HashSet<string> ExtractNegations(string value)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var contracted = SpacedContractedNegation().Replace(value, static match =>
        {
            var stem = match.Groups["stem"].Value;
            return stem.EndsWith("n", StringComparison.OrdinalIgnoreCase) ? stem + "t" : stem + "nt";
        });
        contracted = TerminalNegation().Replace(contracted, static match => match.Groups["stem"].Value + "t");
        // Apostrophes are removed before normalizing so that leftover forms are not split into two
        // tokens by NormalizeKey.
        var normalized = NormalizeKey(contracted.Replace("'", string.Empty).Replace("’", string.Empty));
        if (normalized.Length == 0) return result;

        foreach (var token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (NegationTokens.Contains(token))
            {
                result.Add(token);
            }
            else if (token.EndsWith("nt", StringComparison.Ordinal)
                && token is "isnt" or "didnt" or "arent" or "wasnt" or "hasnt" or "hadnt" or "doesnt" or "werent"
                    or "havent" or "mustnt" or "wouldnt" or "couldnt" or "shouldnt")
            {
                result.Add("not");
            }
        }

        return result;
    }

    /// <summary>
    /// Comparison is ordinal and order-sensitive, and arrays of different lengths never match.
    /// </summary>
    internal static bool ArraysEqual(string[] left, string[] right)
    {
        if (left.Length != right.Length) return false;
        for (var i = 0; i < left.Length; i++)
        {
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
        }

        return true;
    }

    /// <summary>
    /// The canonical text, numbers and negations all come from the group's first entry and are
    /// never updated when later entries join.
    /// </summary>
    private sealed class EntryGroup
    {
        public required string EnNorm { get; init; }
        public required string CanonicalEn { get; init; }
        public List<string> DistinctTranslations { get; } = [];
        public List<DictionaryEntry> Entries { get; } = [];
        public required string[] Numbers { get; init; }
        public required HashSet<string> Negations { get; init; }
    }
}
