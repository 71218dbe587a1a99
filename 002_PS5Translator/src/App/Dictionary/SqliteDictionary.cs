/*
 * SqliteDictionary opens an offline SQLite translation package read-only, checks its metadata and
 * header key material through EntitlementManager and PayloadCipher, and then answers
 * English-to-translation lookups. Every lookup runs under one lock against a single connection
 * with two prepared commands: an exact query on a normalized key or its hash, and a full-text
 * candidate query bounded by text length. The public entry points escalate from an exact hit to
 * bounded fuzzy scoring, speaker/dialogue splitting, continuation repair and matching against
 * sentence or clause spans inside longer parent entries. Lookup results go into an LRU cache, and
 * parents that produced a span match are kept so later fragments of the same text are tried
 * against them first. Each stored translation is decoded per row before it is returned.
 */
using System.Text.RegularExpressions;
using DictionaryCatalog;
using Microsoft.Data.Sqlite;
using PronounGuides;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;

namespace App.Dictionary;

/// <summary>
/// Read-only dictionary lookup over an offline SQLite dictionary package.
/// </summary>
public sealed partial class SqliteDictionary : IDictionaryIndex, IDisposable
{
    /// <summary>
    /// Matches the whitespace after '.', '!', '?' or an ellipsis, optionally with one closing
    /// quote, apostrophe, parenthesis or bracket in between. Because the punctuation sits inside
    /// the lookbehind, Split keeps it on the left piece: `Go now." Then run` becomes `Go now."` and
    /// `Then run`.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?…][""'\)\]]?)\s+", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceBoundaryRegex();

    /// <summary>
    /// Matches whitespace that follows a comma or semicolon. As with sentences, the punctuation
    /// stays at the end of the left clause, so clause texts can be rejoined with a single space.
    /// </summary>
    [GeneratedRegex(@"(?<=[,;])\s+", RegexOptions.CultureInvariant)]
    private static partial Regex ClauseBoundaryRegex();

    /// <summary>
    /// These three word sets come from LexiconCache by numeric index and are fetched again on every
    /// property access. CommonAbbreviations stops a sentence split after an abbreviation,
    /// HudObjectiveStarterWords accepts the tail of a continuation line, and CommonShortStopwords
    /// drops filler words when FTS keywords are chosen.
    /// </summary>
    private static HashSet<string> CommonAbbreviations => LexiconCache.GetWordSet(57);
    private static HashSet<string> HudObjectiveStarterWords => LexiconCache.GetWordSet(58);
    private static HashSet<string> CommonShortStopwords => LexiconCache.GetWordSet(59);

    /// <summary>
    /// gate serializes all use of the connection, both prepared commands, their shared parameter
    /// objects, the LRU cache and recentParents. The parameters are overwritten on every search, so
    /// two lookups running at once would corrupt each other's bindings. Public methods take the
    /// lock, and the private search helpers assume it is already held.
    /// </summary>
    private readonly object gate = new();
    private readonly SqliteConnection connection;
    /// <summary>
    /// Prepared once in the constructor. Depending on hasKeyHash, exactParameter is bound either to
    /// an integer key hash or to the normalized key text.
    /// </summary>
    private readonly SqliteCommand exactCommand;
    private readonly SqliteParameter exactParameter;
    /// <summary>
    /// The FTS candidate query is reused for every fuzzy, span and segmented search.
    /// SearchCandidates rebinds its four parameters before each execution.
    /// </summary>
    private readonly SqliteCommand tokenCommand;
    private readonly SqliteParameter tokenParameter;
    private readonly SqliteParameter tokenMinLengthParameter;
    private readonly SqliteParameter tokenMaxLengthParameter;
    private readonly SqliteParameter tokenLimitParameter;
    private readonly int cacheCapacity;
    /// <summary>
    /// cache maps a trimmed query to its node in lruOrder. The front of lruOrder is the most
    /// recently used entry, and eviction removes from the back, so the two collections must always
    /// be updated together.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Normalized, DictionaryLookupResult Result)>> cache;
    private readonly LinkedList<(string Normalized, DictionaryLookupResult Result)> lruOrder = [];
    /// <summary>
    /// Holds at most six parent entries whose sentence or span match was accepted, most recent
    /// first. Span searches try these before querying the database, which lets short follow-up
    /// fragments of the same parent text match.
    /// </summary>
    private readonly LinkedList<RecentParentEntry> recentParents = [];
    /// <summary>
    /// True only when a translations_fts table or view exists. Without it, the fuzzy, paragraph,
    /// span and segmented paths return misses and only exact lookups can succeed.
    /// </summary>
    private readonly bool hasTokenIndex;
    /// <summary>
    /// Chooses the key layout: an en_hash column with no en_norm column means exact lookups bind a
    /// numeric hash, and the FTS query returns the raw en text, which is then normalized in C#.
    /// </summary>
    private readonly bool hasKeyHash;
    /// <summary>
    /// isEncryptedPak and the two runtime byte arrays are set together in the constructor. The
    /// arrays start empty so Dispose can zero them unconditionally, and
    /// TryDecodeCandidateTranslation reads the salt only when isEncryptedPak is true.
    /// </summary>
    private readonly bool isEncryptedPak;
    private readonly byte[] runtimePayloadKey = System.Array.Empty<byte>();
    private readonly byte[] runtimeRowIdSalt = System.Array.Empty<byte>();
    /// <summary>
    /// Read once at construction and passed, together with the row id, into every translation
    /// decode.
    /// </summary>
    private readonly ulong watermarkSeed;
    private bool disposed;
    private readonly string databasePath;
    private readonly string resolvedDatabasePath;
    private readonly bool isCompressedSource;
    private readonly string gameId;
    /// <summary>
    /// minFuzzyScore is the lowest similarity a fuzzy match may have. minCompetitorMargin is how
    /// far the best score must lead a competing score before a match counts as unambiguous.
    /// </summary>
    private readonly double minFuzzyScore;
    private readonly double minCompetitorMargin;
    /// <summary>
    /// Both counts come from package metadata when it is present and parseable; otherwise the
    /// constructor falls back to counting rows.
    /// </summary>
    private readonly int entryCount;
    private readonly int uniqueKeyCount;

    public string DatabasePath => databasePath;
    public string ResolvedDatabasePath => resolvedDatabasePath;
    public bool IsCompressedSource => isCompressedSource;
    public bool IsEncryptedPak => isEncryptedPak;
    public string GameId => gameId;
    public double MinFuzzyScore => minFuzzyScore;
    public double MinCompetitorMargin => minCompetitorMargin;
    public int EntryCount => entryCount;
    public int UniqueKeyCount => uniqueKeyCount;

    /// <summary>
    /// The constructor validates the path, resolves the file to open, fetches header key material
    /// unless the file is already a plain SQLite database, opens the connection, checks metadata,
    /// and only then prepares the two lookup commands. Any key buffer it touches is zeroed in a
    /// finally block.
    /// </summary>
    public SqliteDictionary(
        string databasePath,
        double minFuzzyScore = 0.86,
        double minCompetitorMargin = 0.05,
        int cacheCapacity = 4096,
        string? archiveCacheDirectory = null)
    {
        // A null or whitespace path throws ArgumentException. The existence check runs on the path
        // as given, before it is made absolute.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("The dictionary database was not found.", databasePath);

        this.databasePath = Path.GetFullPath(databasePath);
        // This checks the original path, not the resolved one, so it reports the format of the
        // file that was supplied.
        isCompressedSource = CacheFiles.IsEncodedPack(DatabasePath);

        byte[]? resolvedPayloadKey;
        int resolvedTargetOffset;
        // ResolveCacheEntry returns the file to open, which may be an extracted copy under
        // archiveCacheDirectory, and can also hand back a payload key and a header offset for the
        // later key fetch.
        resolvedDatabasePath = CacheFiles.ResolveCacheEntry(DatabasePath, archiveCacheDirectory, out resolvedPayloadKey, out resolvedTargetOffset);

        this.minFuzzyScore = minFuzzyScore;
        this.minCompetitorMargin = minCompetitorMargin;
        // The cache is never smaller than 64 entries; a requested capacity of 10 gives 64. The
        // dictionary is pre-sized to that capacity with ordinal key comparison.
        this.cacheCapacity = Math.Max(64, cacheCapacity);
        cache = new Dictionary<string, LinkedListNode<(string Normalized, DictionaryLookupResult Result)>>(this.cacheCapacity, StringComparer.Ordinal);
        watermarkSeed = EntitlementManager.GetWatermarkSeed();

        // Validation is skipped only when the resolver supplied no key and the resolved file
        // already reads as plain SQLite. In that case no header key is fetched and the
        // format-rejection checks below do not run.
        bool skipOpenValidation = resolvedPayloadKey == null && SqliteHelper.IsSqliteFile(ResolvedDatabasePath);
        byte[]? expectedHeaderBytes = null;
        try
        {
            if (!skipOpenValidation)
            {
                // A negative offset is clamped to 0. If the header bytes cannot be obtained, the
                // constructor throws before any connection is opened.
                if (!EntitlementManager.TryGetPackKey(Math.Max(0, resolvedTargetOffset), out expectedHeaderBytes, null))
                    throw new UnauthorizedAccessException("The dictionary header could not be read.");
                // When the resolver gave no payload key, the key is derived from the header bytes;
                // the buffer it returns is zeroed in the finally block below.
                if (resolvedPayloadKey == null)
                    resolvedPayloadKey = PayloadCipher.DecryptHeader(expectedHeaderBytes);
            }

            // Opens read-only and passes the payload key, or an empty span when none was resolved.
            connection = SqliteHelper.OpenConnection(
                ResolvedDatabasePath,
                SqliteOpenMode.ReadOnly,
                resolvedPayloadKey is null ? ReadOnlySpan<byte>.Empty : resolvedPayloadKey);
        }
        finally
        {
            // The payload key is no longer needed once the connection is open, so it is wiped
            // whether opening succeeded or threw.
            if (resolvedPayloadKey != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedPayloadKey);
        }
        // A second protected region: expectedHeaderBytes is zeroed on every exit from the metadata
        // checks, including the throws for rejected formats and missing keys.
        try
        {
        // query_only blocks writes through this connection on top of the read-only open mode.
        Execute("PRAGMA query_only = ON;");
        var sqliteCacheKib = ComputeCacheBufferSize(ResolvedDatabasePath);
        // A negative cache_size is read by SQLite as a size in KiB, so the value from
        // ComputeCacheBufferSize is negated here.
        Execute($"PRAGMA cache_size = {-sqliteCacheKib};");
        Execute("PRAGMA temp_store = MEMORY;");
        // Both probes run once. Their results choose the SQL text prepared below and gate which
        // search paths are available.
        hasTokenIndex = HasTable("translations_fts");
        hasKeyHash = HasColumn("translations", "en_hash") && !HasColumn("translations", "en_norm");

        // Metadata keys are compared case-insensitively; an empty dictionary comes back when the
        // metadata table is absent.
        var headerMeta = ReadMetadata();
        // If metadata names a header_version different from the offset that was used, the header
        // bytes are wiped and fetched again for that version. For example, offset 0 with
        // header_version 3 leads to a fetch for 3, and a failure throws.
        if (!skipOpenValidation && headerMeta.TryGetValue("header_version", out var headerVersionStr) && int.TryParse(headerVersionStr, out var headerVersion) && headerVersion != Math.Max(0, resolvedTargetOffset))
        {
            if (expectedHeaderBytes != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(expectedHeaderBytes);
            if (!EntitlementManager.TryGetPackKey(headerVersion, out expectedHeaderBytes, null))
                throw new UnauthorizedAccessException("The updated dictionary header could not be read.");
        }

        if (!skipOpenValidation)
        {
            // A package whose build_id equals this literal, or whose schema_version parses below
            // 4, is rejected. The connection is disposed first because a constructor that throws
            // never returns an object whose Dispose could be called.
            if ((headerMeta.TryGetValue("build_id", out var buildId) && buildId.Equals("ps5trans-public-dictionary-v1", StringComparison.OrdinalIgnoreCase)) ||
                (headerMeta.TryGetValue("schema_version", out var schemaVersion) && int.TryParse(schemaVersion, out var schemaInt) && schemaInt < 4))
            {
                connection.Dispose();
                throw new System.IO.InvalidDataException(
                    "This dictionary file uses the earlier public dictionary format, which is not supported by this build. " +
                    "Place the current public dictionary package (a .db file built by the schema 4+ builder) next to the app and try again.");
            }
        }

        // Because && binds tighter than ||, this runs either when validation is on and build_id
        // contains "db_lite", or whenever schema_version parses to 4 or more, including files that
        // skipped validation. If no header bytes were fetched earlier, those for offset 0 are
        // used.
        if (!skipOpenValidation && headerMeta.TryGetValue("build_id", out var currentBuildId) && currentBuildId.Contains("db_lite", StringComparison.OrdinalIgnoreCase) || (headerMeta.TryGetValue("schema_version", out var currentSchemaVersion) && int.TryParse(currentSchemaVersion, out var currentSchemaInt) && currentSchemaInt >= 4))
        {
            if (expectedHeaderBytes == null)
            {
                if (!EntitlementManager.TryGetPackKey(0, out expectedHeaderBytes, null))
                    throw new UnauthorizedAccessException("The compressed dictionary header could not be read.");
            }
            // From here on, exact lookups bind a keyed numeric field and every translation is
            // decoded with runtimeRowIdSalt.
            isEncryptedPak = true;
            runtimePayloadKey = PayloadCipher.DecryptSignature(expectedHeaderBytes);
            runtimeRowIdSalt = PayloadCipher.DecryptTrailer(expectedHeaderBytes);
        }

        // An empty or whitespace dictionary_game_id falls back to the pack's base file name. The
        // result is stamped onto Found results that do not carry a game id.
        if (headerMeta.TryGetValue("dictionary_game_id", out var metaGame) && !string.IsNullOrWhiteSpace(metaGame))
            gameId = metaGame;
        else
            gameId = CacheFiles.GetPackBaseName(DatabasePath);

        // CountRows runs only when at least one of the two totals is missing from metadata. If
        // both keys are present but dataset_total_keys does not parse, UniqueKeyCount stays 0.
        uniqueKeyCount = headerMeta.ContainsKey("dataset_total_keys") && headerMeta.ContainsKey("dataset_total_translations")
            ? 0
            : CountRows();
        uniqueKeyCount = headerMeta.TryGetValue("dataset_total_keys", out var totalKeys) && int.TryParse(totalKeys, out var totalKeysInt)
            ? totalKeysInt
            : uniqueKeyCount;
        // EntryCount falls back to UniqueKeyCount, not to a second row count, when the
        // translations total is missing or unparseable.
        entryCount = headerMeta.TryGetValue("dataset_total_translations", out var totalTranslations) && int.TryParse(totalTranslations, out var totalTranslationsInt)
            ? totalTranslationsInt
            : UniqueKeyCount;
        }
        finally
        {
            // The header bytes are wiped here whether the metadata checks succeeded or threw.
            if (expectedHeaderBytes != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(expectedHeaderBytes);
        }

        exactCommand = connection.CreateCommand();
        if (hasKeyHash)
        {
            // LIMIT 1 returns only the first row that carries the hash. SearchExact then
            // re-normalizes that row's stored English and rejects it if it does not equal the
            // query key, so a row with a colliding hash is not returned as a match.
            exactCommand.CommandText = """
                SELECT row_id, en, vi, COALESCE(distinct_count, 0)
                FROM translations
                WHERE en_hash = $en_hash
                LIMIT 1;
                """;
            exactParameter = exactCommand.Parameters.Add("$en_hash", SqliteType.Integer);
        }
        else
        {
            // The text-key layout compares en_norm directly, and SearchExact accepts the first row
            // without rechecking it.
            exactCommand.CommandText = """
                SELECT row_id, en, vi, COALESCE(distinct_count, 0)
                FROM translations
                WHERE en_norm = $en_norm
                LIMIT 1;
                """;
            exactParameter = exactCommand.Parameters.Add("$en_norm", SqliteType.Text);
        }
        tokenCommand = connection.CreateCommand();
        // The two layouts differ in column order: the hash layout returns six columns and filters
        // on length(t.en), while the text layout inserts en_norm as column 1 and filters on
        // length(t.en_norm). SearchCandidates reads by position, so both lists must stay aligned
        // with it.
        tokenCommand.CommandText = hasKeyHash
            ? """
              SELECT t.row_id,
                     t.en,
                     t.vi,
                     COALESCE(t.distinct_count, 0),
                     COALESCE(t.numbers_csv, ''),
                     COALESCE(t.negations_csv, '')
              FROM translations AS t
              WHERE t.row_id IN (
                  SELECT f.rowid
                  FROM translations_fts AS f
                  WHERE f.en MATCH $query
              )
                AND length(t.en) BETWEEN $minLength AND $maxLength
              LIMIT $limit;
              """
            : """
              SELECT t.row_id,
                     t.en_norm,
                     t.en,
                     t.vi,
                     COALESCE(t.distinct_count, 0),
                     COALESCE(t.numbers_csv, ''),
                     COALESCE(t.negations_csv, '')
              FROM translations AS t
              WHERE t.row_id IN (
                  SELECT f.rowid
                  FROM translations_fts AS f
                  WHERE f.en_norm MATCH $query
              )
                AND length(t.en_norm) BETWEEN $minLength AND $maxLength
              LIMIT $limit;
              """;

        // The parameter objects are created once. Only their Value properties change per call,
        // inside SearchCandidates.
        tokenParameter = tokenCommand.Parameters.Add("$query", SqliteType.Text);
        tokenMinLengthParameter = tokenCommand.Parameters.Add("$minLength", SqliteType.Integer);
        tokenMaxLengthParameter = tokenCommand.Parameters.Add("$maxLength", SqliteType.Integer);
        tokenLimitParameter = tokenCommand.Parameters.Add("$limit", SqliteType.Integer);
    }

    /// <summary>
    /// Strict lookup: the full exact, speaker, fuzzy and span chain, with results cached.
    /// </summary>
    public DictionaryLookupResult Lookup(string query) => Lookup(query, lenient: false);

    /// <summary>
    /// Lenient lookup tries only exact keys, on the whole line and then on the dialogue part of a
    /// speaker line. It caches only Found results, but it is still answered from cache entries
    /// written by strict lookups.
    /// </summary>
    public DictionaryLookupResult LookupLenient(string query) => Lookup(query, lenient: true);

    /// <summary>
    /// Bypasses the LRU cache and sends SpanMatcher-cleaned text through the paragraph path. The
    /// aggressive cleaning is tried only when the primary pass did not find anything and the
    /// aggressive text actually differs from it.
    /// </summary>
    public DictionaryLookupResult LookupNormalized(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return DictionaryLookupResult.MissResult("Query is empty.");

        string primaryNormalized = SpanMatcher.CleanSourceText(query, false);
        string aggressiveNormalized = SpanMatcher.CleanSourceText(query, true);
        // Only the primary cleaning is checked for emptiness. An empty aggressive form reaches
        // LookupParagraph, and SearchExact returns a miss for it.
        if (primaryNormalized.Length == 0)
            return DictionaryLookupResult.MissResult("Query is empty.");

        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            var primaryResult = LookupParagraph(primaryNormalized);
            if (primaryResult.Status != DictionaryLookupStatus.Found &&
                !string.Equals(aggressiveNormalized, primaryNormalized, StringComparison.Ordinal))
            {
                var aggressiveResult = LookupParagraph(aggressiveNormalized);
                if (aggressiveResult.Status == DictionaryLookupStatus.Found)
                    primaryResult = aggressiveResult;
            }

            // Found results without a SourceGameId get this package's GameId so callers can tell
            // which dictionary answered.
            if (primaryResult.Status == DictionaryLookupStatus.Found && string.IsNullOrWhiteSpace(primaryResult.SourceGameId))
                primaryResult = primaryResult with { SourceGameId = GameId };

            return primaryResult;
        }
    }

    /// <summary>
    /// SpanMatcher.TryParseQuery must accept the line and supply its key and parts. Segmented
    /// matching needs the FTS index, and the lock is taken only after parsing succeeds.
    /// </summary>
    public DictionaryLookupResult LookupSegmented(string query)
    {
        if (!SpanMatcher.TryParseQuery(query, out var key, out var parts, out _))
            return DictionaryLookupResult.MissResult("Not a HUD objective line.");

        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!hasTokenIndex)
                return DictionaryLookupResult.MissResult("Full dictionary does not provide compact prefix input coverage.");

            var result = LookupSegmentedCore(query, key, parts);
            if (result.Status == DictionaryLookupStatus.Found && string.IsNullOrWhiteSpace(result.SourceGameId))
                result = result with { SourceGameId = GameId };
            return result;
        }
    }

    /// <summary>
    /// Escalates through variants and returns the first Found result: the trimmed text; a segmented
    /// lookup when it ends in . ? or !; letter-repeat limits of 2 and then 1; a line-wise repair of
    /// 2 to 4 lines; a sentence-wise repair of 2 to 4 sentences. When all fail, the first lookup's
    /// result, which may be Ambiguous, is returned.
    /// </summary>
    public DictionaryLookupResult LookupWithVariants(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return DictionaryLookupResult.MissResult("Query is empty.");

        var trimmed = query.Trim();
        var primary = Lookup(trimmed);
        if (primary.Status == DictionaryLookupStatus.Found)
            return primary;

        if (trimmed.EndsWith(".", StringComparison.Ordinal) ||
            trimmed.EndsWith("?", StringComparison.Ordinal) ||
            trimmed.EndsWith("!", StringComparison.Ordinal))
        {
            var segmented = LookupSegmented(trimmed);
            if (segmented.Status == DictionaryLookupStatus.Found)
                return segmented;
        }

        // The limit-1 form is tried only when the limit-2 form differed from the input and did not
        // match. Hits from either form are tagged "(aggressive)" in Method.
        var collapsed = SpanMatcher.LimitLetterRepeats(trimmed, 2);
        if (!string.Equals(collapsed, trimmed, StringComparison.Ordinal))
        {
            var aggressive = Lookup(collapsed);
            if (aggressive.Status == DictionaryLookupStatus.Found)
                return aggressive with { Method = aggressive.Method + " (aggressive)" };

            var singleLetters = SpanMatcher.LimitLetterRepeats(trimmed, 1);
            if (!string.Equals(singleLetters, collapsed, StringComparison.Ordinal))
            {
                var singleLetterResult = Lookup(singleLetters);
                if (singleLetterResult.Status == DictionaryLookupStatus.Found)
                    return singleLetterResult with { Method = singleLetterResult.Method + " (aggressive)" };
            }
        }

        // Splits only on '\n'. A trailing '\r' stays on each piece until TryRepairLineWise trims
        // it.
        var lines = trimmed.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length >= 2 && lines.Length <= 4 && TryRepairLineWise(lines, "\n", out var lineWise))
            return lineWise;

        var sentences = SplitSentences(trimmed);
        if (sentences.Length >= 2 && sentences.Length <= 4 && TryRepairLineWise(sentences, " ", out var sentenceWise))
            return sentenceWise;

        return primary;
    }

    /// <summary>
    /// Every non-empty piece must be Found with a non-blank translation, or the whole repair fails.
    /// Translations and matched sources are joined with the original separator, and the score is
    /// the weakest piece's: lines scoring 1.0, 0.92 and 0.95 give 0.92. At least two pieces must
    /// translate.
    /// </summary>
    private bool TryRepairLineWise(string[] pieces, string joinSeparator, out DictionaryLookupResult result)
    {
        result = DictionaryLookupResult.MissResult("No safe line-wise repair.");
        var translations = new List<string>(pieces.Length);
        var matchedSources = new List<string>(pieces.Length);
        double minScore = 1.0d;

        for (int i = 0; i < pieces.Length; i++)
        {
            var piece = pieces[i].Trim();
            if (piece.Length == 0)
                continue;

            var pieceLookup = Lookup(piece);
            if (pieceLookup.Status != DictionaryLookupStatus.Found || string.IsNullOrWhiteSpace(pieceLookup.Translation))
                return false;

            translations.Add(pieceLookup.Translation.Trim());
            matchedSources.Add(pieceLookup.MatchedEn ?? piece);
            if (pieceLookup.Score < minScore)
                minScore = pieceLookup.Score;
        }

        if (translations.Count < 2)
            return false;

        result = new DictionaryLookupResult(
            DictionaryLookupStatus.Found,
            string.Join(joinSeparator, translations),
            string.Join(joinSeparator, matchedSources),
            minScore,
            "Exact source repair",
            null,
            GameId);
        return true;
    }

    /// <summary>
    /// The paragraph path: an exact key first; then, for a normalized key under 10 characters,
    /// fuzzy matching alone. Longer text tries spans in recent parents, then fuzzy matching for
    /// queries under 100 characters, then FTS parent candidates scored by span and sentence
    /// matching.
    /// </summary>
    private DictionaryLookupResult LookupParagraph(string query)
    {
        var exact = SearchExact(query);
        if (exact.Status == DictionaryLookupStatus.Found)
            return exact;

        if (!hasTokenIndex)
            return DictionaryLookupResult.MissResult("The dictionary package has no token index.");

        string normalized = FuzzyLookupIndex.NormalizeKey(query);
        if (normalized.Length < 10)
        {
            var shortFuzzy = SearchFuzzy(query);
            if (shortFuzzy.Status != DictionaryLookupStatus.Found)
                return DictionaryLookupResult.MissResult("No fuzzy match for the short input.");
            return shortFuzzy;
        }

        // Thresholds relax as the raw query gets longer. A 150-character query uses 0.83 for spans
        // and 0.85 for sentences; one under 110 characters uses 0.86 and 0.89.
        double spanThreshold = query.Length >= 180 ? 0.82d : query.Length >= 110 ? 0.83d : 0.86d;
        double sentenceThreshold = query.Length >= 180 ? 0.84d : query.Length >= 110 ? 0.85d : 0.89d;

        // When tracking the best and second-best scores, a competitor counts as second only if its
        // translation differs from the current best's, so the same text found in several parents
        // does not read as a tie.
        if (recentParents.Count > 0)
        {
            SpanMatcher.MatchSpan? recentBest = null;
            double recentSecondScore = 0d;
            foreach (var parent in recentParents)
            {
                // The span match is tried first; the sentence match is used only when the span
                // search returns nothing.
                var match = SpanMatcher.FindSpanMatch(normalized, parent.CanonicalEn, parent.Translation, spanThreshold)
                    ?? SpanMatcher.FindSentenceMatch(normalized, parent.CanonicalEn, parent.Translation, sentenceThreshold);
                if (!match.HasValue)
                    continue;

                var current = match.Value;
                if (!recentBest.HasValue || current.Score > recentBest.Value.Score)
                {
                    if (recentBest.HasValue && !string.Equals(recentBest.Value.SpanVi, current.SpanVi, StringComparison.Ordinal))
                        recentSecondScore = Math.Max(recentSecondScore, recentBest.Value.Score);
                    recentBest = current;
                }
                else if (!string.Equals(recentBest.Value.SpanVi, current.SpanVi, StringComparison.Ordinal))
                {
                    recentSecondScore = Math.Max(recentSecondScore, current.Score);
                }
            }

            if (recentBest.HasValue)
            {
                var recentResult = ApplySpanMatch(query, recentBest.Value, recentSecondScore);
                if (recentResult.Status == DictionaryLookupStatus.Found)
                    return recentResult;
            }
        }

        // Whole-string fuzzy matching is skipped for queries of 100 characters or more, which go
        // straight to parent search.
        if (query.Length < 100)
        {
            var fuzzy = SearchFuzzy(query);
            if (fuzzy.Status == DictionaryLookupStatus.Found)
                return fuzzy;
        }

        var keywords = SpanMatcher.ExtractKeywords(normalized);
        if (keywords.Count < 2)
            return DictionaryLookupResult.MissResult("The paragraph has too few keywords.");

        // Parents must be at least 72% of the query's normalized length. The upper bound is
        // generous: a normalized length of 200 gives a window from 144 to 16000.
        int minSentenceLength = Math.Max(4, (int)Math.Floor(normalized.Length * 0.72));
        int maxSentenceLength = Math.Max(normalized.Length * 18, 16000);
        string[] words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var candidates = SearchParagraphCandidates(keywords, words, minSentenceLength, maxSentenceLength);
        if (candidates.Count == 0)
            return DictionaryLookupResult.MissResult("No safe sentence parent matched.");

        SpanMatcher.MatchSpan? best = null;
        double secondScore = 0d;

        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            // Rows whose key has more than one distinct translation cannot be matched
            // unambiguously and are skipped, as are rows whose translation fails to decode.
            if (candidate.DistinctCount > 1)
                continue;
            if (!TryDecodeCandidateTranslation(candidate.RowId, candidate.EnNorm, candidate.RawTranslation, out var candidateVi))
                continue;

            var match = SpanMatcher.FindSpanMatch(normalized, candidate.CanonicalEn, candidateVi, spanThreshold)
                ?? SpanMatcher.FindSentenceMatch(normalized, candidate.CanonicalEn, candidateVi, sentenceThreshold);
            if (!match.HasValue)
                continue;

            var current = match.Value;
            if (!best.HasValue || current.Score > best.Value.Score)
            {
                if (best.HasValue && !string.Equals(best.Value.SpanVi, current.SpanVi, StringComparison.Ordinal))
                    secondScore = Math.Max(secondScore, best.Value.Score);
                best = current;
            }
            else if (!string.Equals(best.Value.SpanVi, current.SpanVi, StringComparison.Ordinal))
            {
                secondScore = Math.Max(secondScore, current.Score);
            }
        }

        if (!best.HasValue)
            return DictionaryLookupResult.MissResult("No sentence parent had a safe span match.");

        var spanResult = ApplySpanMatch(query, best.Value, secondScore);
        if (spanResult.Status == DictionaryLookupStatus.Found)
        {
            var winner = best.Value;
            // Only an accepted match is remembered, so recentParents never holds a parent whose
            // span was rejected as ambiguous.
            RememberParent(new RecentParentEntry(winner.ParentCanonicalEn, winner.ParentTranslation, winner.EnSentences, winner.ViSentences));
        }

        return spanResult;
    }

    /// <summary>
    /// Three fallbacks, each limited to 24 rows: all of the first four keywords with AND; then any
    /// pair of the first three; then, for six or more words, the first word of five or more letters
    /// in the first half that is not a stopword, ANDed with a distinct one found scanning back from
    /// the end into the second half.
    /// </summary>
    private List<CandidateRow> SearchParagraphCandidates(List<string> keywords, string[] words, int minLength, int maxLength)
    {
        int take = Math.Min(4, keywords.Count);
        var allKeywords = string.Join(" AND ", keywords.Take(take).Select(QuoteFtsToken));
        var rows = SearchCandidates(allKeywords, minLength, maxLength, 24);
        if (rows.Count > 0)
            return rows;

        if (keywords.Count >= 3)
        {
            var pairQuery =
                $"({QuoteFtsToken(keywords[0])} AND {QuoteFtsToken(keywords[1])}) OR " +
                $"({QuoteFtsToken(keywords[0])} AND {QuoteFtsToken(keywords[2])}) OR " +
                $"({QuoteFtsToken(keywords[1])} AND {QuoteFtsToken(keywords[2])})";
            rows = SearchCandidates(pairQuery, minLength, maxLength, 24);
            if (rows.Count > 0)
                return rows;
        }

        if (words.Length >= 6)
        {
            string? firstWord = null;
            string? lastWord = null;
            // With 7 words, the forward scan covers indexes 0 to 2 and the backward scan covers 6
            // down to 3, so the two halves do not overlap when the count is odd.
            for (int i = 0; i < words.Length / 2; i++)
            {
                if (words[i].Length >= 5 && !CommonShortStopwords.Contains(words[i]))
                {
                    firstWord = words[i];
                    break;
                }
            }

            for (int i = words.Length - 1; i >= words.Length / 2; i--)
            {
                if (words[i].Length >= 5 && !CommonShortStopwords.Contains(words[i]) && !string.Equals(words[i], firstWord, StringComparison.Ordinal))
                {
                    lastWord = words[i];
                    break;
                }
            }

            if (firstWord != null && lastWord != null)
                return SearchCandidates(QuoteFtsToken(firstWord) + " AND " + QuoteFtsToken(lastWord), minLength, maxLength, 24);
        }

        return rows;
    }

    /// <summary>
    /// Scores of 0.86 or more need only a margin of MinCompetitorMargin over a second score of at
    /// least 0.82. Lower scores pass only on long text: 110 or more characters with 0.83 and a
    /// margin of 0.08, or 180 or more with 0.82 and a margin of 0.1. For example, 120 characters,
    /// 0.84 and a second of 0.75 give a margin of 0.09, which passes.
    /// </summary>
    private DictionaryLookupResult ApplySpanMatch(string query, SpanMatcher.MatchSpan match, double secondScore)
    {
        double margin = match.Score - secondScore;
        if (match.Score < 0.86d)
        {
            bool longParagraphMatch = query.Length >= 180 && match.Score >= 0.82d && margin >= 0.1d;
            bool mediumParagraphMatch = query.Length >= 110 && match.Score >= 0.83d && margin >= 0.08d;
            if (!longParagraphMatch && !mediumParagraphMatch)
                return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Span match is not clearly ahead.");
        }
        else if (secondScore >= 0.82d && margin < MinCompetitorMargin)
        {
            return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Span match is not clearly ahead.");
        }

        // The same long-text conditions also allow two tolerated differences below: extra 0 or 1
        // numbers, and one extra negation backed by "n't" or "never".
        bool relaxed = (query.Length >= 110 && match.Score >= 0.83d && margin >= 0.08d) ||
                       (query.Length >= 180 && match.Score >= 0.82d && margin >= 0.1d);

        var spanNumbers = FuzzyLookupIndex.ExtractNumbers(match.SpanEn);
        if (!FuzzyLookupIndex.NumbersCompatible(query, spanNumbers, match.Score))
        {
            if (!relaxed || !HasOnlyOptionalNumberDifferences(query, spanNumbers))
                return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Span numbers differ from the input.");
        }

        var queryNegations = FuzzyLookupIndex.ExtractNegations(query);
        var spanNegations = FuzzyLookupIndex.ExtractNegations(match.SpanEn);
        if (!queryNegations.SetEquals(spanNegations))
        {
            if (!relaxed || !IsBenignNegationDifference(queryNegations, spanNegations, match.SpanEn))
                return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Span negations differ from the input.");
        }

        return new DictionaryLookupResult(DictionaryLookupStatus.Found, match.SpanVi, match.SpanEn, match.Score, match.Method, null, null);
    }

    /// <summary>
    /// Equal number counts return false because a difference of only optional numbers must change
    /// the count. Matching tokens advance both lists, and a "0" or "1" may be skipped on the side
    /// with more numbers left, at most twice. Query [1, 5] against candidate [5] skips "1" and
    /// returns true; [2] against [5] returns false.
    /// </summary>
    private static bool HasOnlyOptionalNumberDifferences(string query, string[] candidateNumbers)
    {
        string[] queryNumbers = FuzzyLookupIndex.ExtractNumbers(query);
        if (queryNumbers.Length == candidateNumbers.Length)
            return false;

        int queryIndex = 0;
        int candidateIndex = 0;
        int skipped = 0;
        while (queryIndex < queryNumbers.Length || candidateIndex < candidateNumbers.Length)
        {
            if (queryIndex < queryNumbers.Length && candidateIndex < candidateNumbers.Length &&
                string.Equals(queryNumbers[queryIndex], candidateNumbers[candidateIndex], StringComparison.Ordinal))
            {
                queryIndex++;
                candidateIndex++;
                continue;
            }

            bool bothOptional = queryIndex < queryNumbers.Length && candidateIndex < candidateNumbers.Length &&
                                IsOptionalNumber(queryNumbers[queryIndex]) && IsOptionalNumber(candidateNumbers[candidateIndex]);
            // When both current numbers are optional and equal amounts remain, this is a
            // substitution, such as 0 against 1, not an omission, so it is rejected.
            if (bothOptional && queryNumbers.Length - queryIndex == candidateNumbers.Length - candidateIndex)
                return false;

            if (queryIndex < queryNumbers.Length && IsOptionalNumber(queryNumbers[queryIndex]) &&
                queryNumbers.Length - queryIndex > candidateNumbers.Length - candidateIndex)
            {
                skipped++;
                queryIndex++;
                if (skipped > 2)
                    return false;
            }
            else if (candidateIndex < candidateNumbers.Length && IsOptionalNumber(candidateNumbers[candidateIndex]) &&
                     candidateNumbers.Length - candidateIndex > queryNumbers.Length - queryIndex)
            {
                skipped++;
                candidateIndex++;
                if (skipped > 2)
                    return false;
            }
            else
            {
                return false;
            }
        }

        return skipped >= 1 && skipped <= 2;
    }

    private static bool IsOptionalNumber(string number) => number == "1" || number == "0";

    /// <summary>
    /// Accepts only when the candidate has exactly one more negation than the query, holds every
    /// query negation, the extra one is one of the five listed words, and the candidate text
    /// contains "n't" or "never".
    /// </summary>
    private static bool IsBenignNegationDifference(HashSet<string> queryNegations, HashSet<string> candidateNegations, string candidateText)
    {
        if (candidateNegations.Count - queryNegations.Count != 1 || !queryNegations.IsSubsetOf(candidateNegations))
            return false;

        string? extra = null;
        foreach (var negation in candidateNegations)
        {
            if (!queryNegations.Contains(negation))
            {
                extra = negation;
                break;
            }
        }

        if (extra == null)
            return false;

        if (!(extra.Equals("not", StringComparison.OrdinalIgnoreCase) ||
              extra.Equals("dont", StringComparison.OrdinalIgnoreCase) ||
              extra.Equals("cant", StringComparison.OrdinalIgnoreCase) ||
              extra.Equals("wont", StringComparison.OrdinalIgnoreCase) ||
              extra.Equals("isnt", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return candidateText.Contains("n't", StringComparison.OrdinalIgnoreCase) ||
               candidateText.Contains("never", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The length window runs from the key length plus 2 to the larger of eight times the key and
    /// 600; a 40-character key gives 42 to 600. Up to three of the longest distinct parts of three
    /// or more letters are ANDed, preferring parts that are not stopwords. If nothing matches, the
    /// first two parts are searched as one phrase with a limit of 48.
    /// </summary>
    private DictionaryLookupResult LookupSegmentedCore(string query, string key, string[] parts)
    {
        int minLength = key.Length + 2;
        int maxLength = Math.Max(key.Length * 8, 600);

        var uniqueParts = new List<string>(parts.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length >= 3 && seen.Add(parts[i]))
                uniqueParts.Add(parts[i]);
        }

        var keywords = uniqueParts.Where(part => !CommonShortStopwords.Contains(part)).ToList();
        keywords.Sort((left, right) => right.Length.CompareTo(left.Length));
        // ranked is either the keyword list, which is already sorted, or uniqueParts, which this
        // sort orders longest first.
        var ranked = keywords.Count >= 2 ? keywords : uniqueParts;
        ranked.Sort((left, right) => right.Length.CompareTo(left.Length));

        var candidates = new List<CandidateRow>();
        if (ranked.Count >= 2)
        {
            int take = Math.Min(3, ranked.Count);
            var tokenQuery = string.Join(" AND ", ranked.Take(take).Select(QuoteFtsToken));
            candidates = SearchCandidates(tokenQuery, minLength, maxLength, 32);
        }

        if (candidates.Count == 0 && parts.Length >= 3)
        {
            var leadingPhrase = parts[0] + " " + parts[1];
            if (leadingPhrase.Length >= 5)
                candidates = SearchCandidates(QuoteFtsToken(leadingPhrase), minLength, maxLength, 48);
        }

        if (candidates.Count == 0)
            return DictionaryLookupResult.MissResult("No segmented dictionary candidates matched.");

        var rows = new List<SpanMatcher.DictionaryRow>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (candidate.DistinctCount > 1)
                continue;
            if (!TryDecodeCandidateTranslation(candidate.RowId, candidate.EnNorm, candidate.RawTranslation, out var translation))
                continue;

            // Only rows with a single distinct translation that decodes are passed on.
            // SpanMatcher.LookupDictionary does the actual matching against the original query and
            // key.
            rows.Add(new SpanMatcher.DictionaryRow(
                candidate.RowId,
                candidate.EnNorm,
                candidate.CanonicalEn,
                translation,
                candidate.DistinctCount,
                candidate.NumbersCsv,
                candidate.NegationsCsv));
        }

        return SpanMatcher.LookupDictionary(query, key, rows, MinCompetitorMargin);
    }

    /// <summary>
    /// The cache is keyed on the trimmed text and checked before the strict or lenient mode is
    /// looked at, so an entry written by either mode answers both. A hit moves its node to the
    /// front of lruOrder.
    /// </summary>
    private DictionaryLookupResult Lookup(string query, bool lenient)
    {
        if (string.IsNullOrWhiteSpace(query))
            return DictionaryLookupResult.MissResult("Query is empty.");

        var normalized = query.Trim();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (cache.TryGetValue(normalized, out var node))
            {
                lruOrder.Remove(node);
                lruOrder.AddFirst(node);
                return node.Value.Result;
            }

            // Lenient mode tries the exact key, then, only when that is NotFound and the line
            // parses as speaker dialogue, the exact key of the dialogue. A dialogue hit is rebuilt
            // with the speaker prefix by FuzzyLookupIndex.BuildMatchResult.
            if (lenient)
            {
                var primary = SearchExact(normalized);
                if (primary.Status == DictionaryLookupStatus.NotFound &&
                    SpeakerParser.TryParseSpeakerDialogue(normalized, out var speaker, out var separator, out var dialogue))
                {
                    var dialogueResult = SearchExact(dialogue);
                    if (dialogueResult.Status == DictionaryLookupStatus.Found && dialogueResult.Translation != null)
                        primary = FuzzyLookupIndex.BuildMatchResult(speaker, separator, dialogueResult);
                }

                if (primary.Status == DictionaryLookupStatus.Found)
                {
                    if (string.IsNullOrWhiteSpace(primary.SourceGameId))
                        primary = primary with { SourceGameId = GameId };
                    CacheResult(normalized, primary);
                }
                return primary;
            }

            // In strict mode every result, including misses, is cached unless it is flagged as a
            // continuation. Short recent-span matches depend on recentParents, which changes
            // between calls, so those results are not cached.
            var result = LookupWithContinuation(normalized, out var isContinuation);
            if (result.Status == DictionaryLookupStatus.Found && string.IsNullOrWhiteSpace(result.SourceGameId))
                result = result with { SourceGameId = GameId };
            if (!isContinuation)
                CacheResult(normalized, result);

            return result;
        }
    }

    /// <summary>
    /// An exact result with any status other than NotFound ends the search. For a speaker line, the
    /// dialogue is tried by exact, fuzzy and span search, then by continuation repair, and the
    /// speaker prefix is added back to any hit. The whole line falls through to fuzzy and span
    /// search only if its speaker is empty and IsUnattributedLine accepts it.
    /// </summary>
    private DictionaryLookupResult LookupWithContinuation(string query, out bool isContinuation)
    {
        isContinuation = false;
        var exact = SearchExact(query);
        if (exact.Status != DictionaryLookupStatus.NotFound)
            return exact;

        if (SpeakerParser.TryParseSpeakerDialogue(query, out var speaker, out var separator, out var dialogue))
        {
            var dialogueResult = LookupDialogue(dialogue, out var dialogueContinuation);
            if (dialogueResult.Status == DictionaryLookupStatus.Found && dialogueResult.Translation != null)
            {
                isContinuation = dialogueContinuation;
                return FuzzyLookupIndex.BuildMatchResult(speaker, separator, dialogueResult);
            }

            // An ambiguous dialogue match is returned as it is, so continuation repair is not
            // tried on top of it.
            if (dialogueResult.Status == DictionaryLookupStatus.Ambiguous)
                return dialogueResult;

            var repaired = TryLookupRepairedExactNormalized(dialogue, out var repairedContinuation);
            if (repaired.Status == DictionaryLookupStatus.Found && repaired.Translation != null)
            {
                isContinuation = repairedContinuation;
                return FuzzyLookupIndex.BuildMatchResult(speaker, separator, repaired);
            }

            if (!(string.IsNullOrEmpty(speaker) && IsUnattributedLine(query, separator)))
                return DictionaryLookupResult.MissResult("No dictionary match for the speaker line.");
        }

        var fuzzy = SearchFuzzy(query);
        if (fuzzy.Status != DictionaryLookupStatus.NotFound)
            return fuzzy;

        return SearchSentenceSpans(query, out isContinuation);
    }

    /// <summary>
    /// The same chain as LookupWithContinuation, without speaker parsing, for text already stripped
    /// of its speaker.
    /// </summary>
    private DictionaryLookupResult LookupDialogue(string query, out bool isContinuation)
    {
        isContinuation = false;
        var exact = SearchExact(query);
        if (exact.Status != DictionaryLookupStatus.NotFound)
            return exact;

        var fuzzy = SearchFuzzy(query);
        if (fuzzy.Status != DictionaryLookupStatus.NotFound)
            return fuzzy;

        return SearchSentenceSpans(query, out isContinuation);
    }

    /// <summary>
    /// Splits at the last sentence boundary. The text before it is the child, and the text after
    /// it, with trailing , ; : removed, is the tail. The tail must be 4 to 48 characters, contain a
    /// space and contain no . ! ?. For example, "You made it. Head to the gate," gives child "You
    /// made it." and tail "Head to the gate".
    /// </summary>
    private DictionaryLookupResult TryLookupRepairedExactNormalized(string normalized, out bool isContinuation)
    {
        isContinuation = false;
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < 14)
            return DictionaryLookupResult.MissResult("Input is too short for continuation repair.");

        var matches = SentenceBoundaryRegex().Matches(normalized);
        if (matches.Count == 0)
            return DictionaryLookupResult.MissResult("Input does not contain a sentence-like split candidate.");

        var lastBoundary = matches[^1];
        var child = normalized[..lastBoundary.Index].Trim();
        var thisSentence = normalized[(lastBoundary.Index + lastBoundary.Length)..].Trim().TrimEnd(',', ';', ':').Trim();
        if (child.Length < 8 || thisSentence.Length < 4 || thisSentence.Length > 48 || !thisSentence.Contains(' '))
            return DictionaryLookupResult.MissResult("Input does not look like a continuation line.");
        if (thisSentence.IndexOfAny(new[] { '.', '!', '?' }) >= 0)
            return DictionaryLookupResult.MissResult("Input does not look like a continuation line.");

        // The tail counts as a finished line when its first word is in HudObjectiveStarterWords or
        // when the tail has an exact entry of its own. Only then is the child looked up, and
        // Method is tagged "(continuation)".
        bool thisSentenceTerminated = IsLikelyEnglishSentenceStarter(thisSentence);
        if (!thisSentenceTerminated)
            thisSentenceTerminated = SearchExact(thisSentence).Status != DictionaryLookupStatus.NotFound;
        if (!thisSentenceTerminated)
            return DictionaryLookupResult.MissResult("Input does not look like a terminated continuation line.");

        var childResult = LookupDialogue(child, out isContinuation);
        if (childResult.Status == DictionaryLookupStatus.Found && childResult.Translation != null)
            return childResult with { Method = childResult.Method + " (continuation)" };

        return DictionaryLookupResult.MissResult("No child sentence matched for continuation.");
    }

    /// <summary>
    /// The first word is everything before the first space, looked up without case folding here. A
    /// value that starts with a space or has no space returns false.
    /// </summary>
    private static bool IsLikelyEnglishSentenceStarter(string value)
    {
        var firstSpace = value.IndexOf(' ');
        if (firstSpace <= 0)
            return false;

        var firstWord = value[..firstSpace];
        return HudObjectiveStarterWords.Contains(firstWord);
    }

    /// <summary>
    /// Both layouts reduce the query with FuzzyLookupIndex.NormalizeKey. The hash layout binds a
    /// keyed numeric field for encrypted packages and SqliteDictionaryWriter.ComputeKeyHash
    /// otherwise, then checks that the stored English normalizes to the same key. A row that fails
    /// this check or fails to decode is reported as no match.
    /// </summary>
    private DictionaryLookupResult SearchExact(string query)
    {
        var normalized = FuzzyLookupIndex.NormalizeKey(query);
        if (normalized.Length == 0)
            return DictionaryLookupResult.MissResult("No normalized dictionary key.");

        if (hasKeyHash)
        {
            exactParameter.Value = isEncryptedPak
                ? PayloadCipher.ReadNumericField(runtimePayloadKey, normalized)
                : SqliteDictionaryWriter.ComputeKeyHash(normalized);
            using var reader = exactCommand.ExecuteReader();
            if (!reader.Read())
                return DictionaryLookupResult.MissResult("No exact match.");

            var rowId = reader.GetInt64(0);
            var storedEn = reader.GetString(1);
            if (string.Equals(FuzzyLookupIndex.NormalizeKey(storedEn), normalized, StringComparison.Ordinal) &&
                TryDecodeCandidateTranslation(rowId, normalized, reader.GetString(2), out var exactDecoded))
            {
                return ExactResult(storedEn, exactDecoded, reader.GetInt32(3));
            }

            return DictionaryLookupResult.MissResult("No exact match.");
        }

        exactParameter.Value = normalized;
        using var fullReader = exactCommand.ExecuteReader();
        if (fullReader.Read() &&
            TryDecodeCandidateTranslation(fullReader.GetInt64(0), normalized, fullReader.GetString(2), out var fullDecoded))
        {
            return ExactResult(fullReader.GetString(1), fullDecoded, fullReader.GetInt32(3));
        }

        return DictionaryLookupResult.MissResult("No exact match.");
    }

    /// <summary>
    /// A distinctCount of exactly 1 is Found with score 1.0. Any other count, including 0 from a
    /// NULL column coalesced in SQL, is Ambiguous.
    /// </summary>
    private static DictionaryLookupResult ExactResult(string canonicalEn, string translation, int distinctCount)
    {
        if (distinctCount == 1)
            return new DictionaryLookupResult(DictionaryLookupStatus.Found, translation, canonicalEn, 1.0d, "Dictionary exact", null, null);

        return DictionaryLookupResult.AmbiguousResult(canonicalEn, 1.0d, "Exact key has multiple translations in the indexed package.");
    }

    /// <summary>
    /// Needs a normalized key of at least 4 characters and the FTS index. FTS queries from
    /// BuildFtsQueries are tried in order, and the first scored result that is not NotFound wins.
    /// Short inputs of up to 18 characters with at most two distinct words of three or more letters
    /// then get a character-gram query.
    /// </summary>
    private DictionaryLookupResult SearchFuzzy(string query)
    {
        var normalized = FuzzyLookupIndex.NormalizeKey(query);
        if (normalized.Length == 0)
            return DictionaryLookupResult.MissResult("No normalized dictionary key.");

        if (normalized.Length < 4 || !hasTokenIndex)
            return DictionaryLookupResult.MissResult("The dictionary package is not fuzzy-index capable.");

        int length = normalized.Length;
        // The length bounds solve 2·min/(a+b) ≥ MinFuzzyScore for the candidate length. With a
        // score of 0.86 and a length of 20: floor(20·0.86/1.14) = 15 and ceil(20·1.14/0.86) = 27.
        // ScoreCandidates applies the same ratio again per row.
        int minLength = Math.Max(3, (int)Math.Floor(length * MinFuzzyScore / (2.0d - MinFuzzyScore)));
        int maxLength = (int)Math.Ceiling(length * (2.0d - MinFuzzyScore) / MinFuzzyScore);

        var tokenQueries = BuildFtsQueries(normalized, out int keywordCount);
        var result = DictionaryLookupResult.MissResult("No fuzzy candidates matched the narrow filters.");
        string? lastQuery = null;
        for (int i = 0; i < tokenQueries.Count; i++)
        {
            var tokenQuery = tokenQueries[i];
            lastQuery = tokenQuery;
            var candidates = SearchCandidates(tokenQuery, minLength, maxLength, 96);
            if (candidates.Count == 0)
                continue;

            result = ScoreCandidates(query, normalized, candidates);
            if (result.Status != DictionaryLookupStatus.NotFound)
                return result;
        }

        if (keywordCount <= 2 && normalized.Length <= 18)
        {
            var gramQuery = BuildGramQuery(normalized);
            // The gram query is skipped when it is identical to the last token query, which
            // already came back empty or unresolved.
            if (gramQuery != null && !string.Equals(gramQuery, lastQuery, StringComparison.Ordinal))
            {
                var gramCandidates = SearchCandidates(gramQuery, minLength, maxLength, 96);
                if (gramCandidates.Count > 0)
                    result = ScoreCandidates(query, normalized, gramCandidates);
            }
        }

        return result;
    }

    /// <summary>
    /// Recent parents are tried first, with a 0.9 threshold for normalized text under 16 characters
    /// and 0.88 otherwise. A Found recent match marks the result as a continuation only for text
    /// under 16 characters, and an Ambiguous one is returned as it is. Text under 16 characters
    /// never searches the database for parents.
    /// </summary>
    private DictionaryLookupResult SearchSentenceSpans(string query, out bool isContinuation)
    {
        isContinuation = false;
        if (!hasTokenIndex)
            return DictionaryLookupResult.MissResult("Full dictionary does not provide compact prefix input coverage.");

        string normalized = FuzzyLookupIndex.NormalizeKey(query);
        if (normalized.Length < 6)
            return DictionaryLookupResult.MissResult("Input is too short for a sentence span.");

        if (recentParents.Count > 0)
        {
            double recentThreshold = normalized.Length < 16 ? 0.9d : 0.88d;
            SubSentenceMatch? recentBest = null;
            double recentSecondScore = 0d;
            foreach (var parent in recentParents)
            {
                var match = FindSubSentenceMatch(normalized, parent.CanonicalEn, parent.Translation, parent.EnSentences, parent.ViSentences, recentThreshold);
                if (match is null)
                    continue;

                if (recentBest is null || match.Score > recentBest.Score)
                {
                    if (recentBest is not null && !string.Equals(recentBest.SpanVi, match.SpanVi, StringComparison.Ordinal))
                        recentSecondScore = Math.Max(recentSecondScore, recentBest.Score);
                    recentBest = match;
                }
                else if (!string.Equals(recentBest.SpanVi, match.SpanVi, StringComparison.Ordinal))
                {
                    recentSecondScore = Math.Max(recentSecondScore, match.Score);
                }
            }

            if (recentBest is not null)
            {
                var recentResult = ApplySubSentenceMatch(query, recentBest, recentSecondScore, "Dictionary recent span");
                if (recentResult.Status == DictionaryLookupStatus.Found)
                {
                    isContinuation = normalized.Length < 16;
                    return recentResult;
                }

                if (recentResult.Status == DictionaryLookupStatus.Ambiguous)
                    return recentResult;
            }
        }

        if (normalized.Length < 16)
            return DictionaryLookupResult.MissResult("Input is too short to search for a sentence parent.");

        var keywords = ExtractSentenceKeywords(normalized, out int keywordCount, out string[] words);
        if (keywords.Count < 2)
            return DictionaryLookupResult.MissResult("Input has too few keywords for a sentence parent.");

        // Parents must be longer than the fragment: a normalized length of 40 searches rows from
        // 44 to 320 characters.
        int minLength = normalized.Length + 4;
        int maxLength = Math.Max(normalized.Length * 5, 320);
        var candidates = SearchParentCandidates(keywords, keywordCount, words, minLength, maxLength);
        if (candidates.Count == 0)
            return DictionaryLookupResult.MissResult("No sentence parent candidates matched.");

        SubSentenceMatch? best = null;
        double secondScore = 0d;

        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (candidate.DistinctCount > 1)
                continue;
            if (!TryDecodeCandidateTranslation(candidate.RowId, candidate.EnNorm, candidate.RawTranslation, out var candidateVi))
                continue;

            // A parent is usable only if its English and translation split into the same number of
            // sentences, because spans are mapped across the two by index.
            var enSentences = SplitSentences(candidate.CanonicalEn);
            var viSentences = SplitSentences(candidateVi);
            if (enSentences.Length == 0 || enSentences.Length != viSentences.Length)
                continue;

            var match = FindSubSentenceMatch(normalized, candidate.CanonicalEn, candidateVi, enSentences, viSentences, 0.88d);
            if (match is null)
                continue;

            if (best is null || match.Score > best.Score)
            {
                if (best is not null && !string.Equals(best.SpanVi, match.SpanVi, StringComparison.Ordinal))
                    secondScore = Math.Max(secondScore, best.Score);
                best = match;
            }
            else if (!string.Equals(best.SpanVi, match.SpanVi, StringComparison.Ordinal))
            {
                secondScore = Math.Max(secondScore, match.Score);
            }
        }

        if (best is null)
            return DictionaryLookupResult.MissResult("No sentence parent had a matching sentence span.");

        var spanResult = ApplySubSentenceMatch(query, best, secondScore, "Dictionary span");
        if (spanResult.Status == DictionaryLookupStatus.Found)
        {
            // best is the winning parent, so its full sentence arrays are stored, and the next
            // short fragment can be matched against it without a query.
            RememberParent(new RecentParentEntry(best.ParentCanonicalEn, best.ParentTranslation, best.EnSentences, best.ViSentences));
        }

        return spanResult;
    }

    /// <summary>
    /// Each step is limited to 12 rows: AND of the first four keywords; then, when at least three
    /// non-stopword keywords exist, any pair of the first three, returned even if empty; otherwise,
    /// for four or more words, any two of the first three distinct adjacent word pairs of six or
    /// more characters.
    /// </summary>
    private List<CandidateRow> SearchParentCandidates(List<string> keywords, int keywordCount, string[] words, int minLength, int maxLength)
    {
        int take = Math.Min(4, keywords.Count);
        var allKeywords = string.Join(" AND ", keywords.Take(take).Select(QuoteFtsToken));
        var rows = SearchCandidates(allKeywords, minLength, maxLength, 12);
        if (rows.Count > 0)
            return rows;

        if (keywordCount >= 3 && keywords.Count >= 3)
        {
            var pairQuery =
                $"({QuoteFtsToken(keywords[0])} AND {QuoteFtsToken(keywords[1])}) OR " +
                $"({QuoteFtsToken(keywords[0])} AND {QuoteFtsToken(keywords[2])}) OR " +
                $"({QuoteFtsToken(keywords[1])} AND {QuoteFtsToken(keywords[2])})";
            return SearchCandidates(pairQuery, minLength, maxLength, 12);
        }

        if (words.Length >= 4)
        {
            var bigrams = new List<string>(3);
            var seenBigrams = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < words.Length - 1; i++)
            {
                var bigram = words[i] + " " + words[i + 1];
                if (bigram.Length >= 6 && seenBigrams.Add(bigram))
                    bigrams.Add(QuoteFtsToken(bigram));
                if (bigrams.Count >= 3)
                    break;
            }

            if (bigrams.Count >= 3)
            {
                var bigramQuery =
                    $"({bigrams[0]} AND {bigrams[1]}) OR " +
                    $"({bigrams[0]} AND {bigrams[2]}) OR " +
                    $"({bigrams[1]} AND {bigrams[2]})";
                return SearchCandidates(bigramQuery, minLength, maxLength, 12);
            }
        }

        return rows;
    }

    /// <summary>
    /// Unlike ApplySpanMatch, there is no relaxed path. A second score of 0.88 or more within
    /// MinCompetitorMargin is a tie, and any difference in numbers or negations makes the result
    /// Ambiguous.
    /// </summary>
    private DictionaryLookupResult ApplySubSentenceMatch(string query, SubSentenceMatch match, double secondScore, string method)
    {
        if (secondScore >= 0.88d && match.Score - secondScore < MinCompetitorMargin)
            return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Multiple bounded fuzzy candidates nearly tied at the selected score.");

        var spanNumbers = FuzzyLookupIndex.ExtractNumbers(match.SpanEn);
        if (!FuzzyLookupIndex.NumbersCompatible(query, spanNumbers, match.Score))
            return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Sentence span numbers differ from the input.");

        var queryNegations = FuzzyLookupIndex.ExtractNegations(query);
        var spanNegations = FuzzyLookupIndex.ExtractNegations(match.SpanEn);
        if (!queryNegations.SetEquals(spanNegations))
            return DictionaryLookupResult.AmbiguousResult(match.SpanEn, match.Score, "Candidate negations differ from the input.");

        return new DictionaryLookupResult(DictionaryLookupStatus.Found, match.SpanVi, match.SpanEn, match.Score, method, null, null);
    }

    /// <summary>
    /// With two or more sentences, contiguous runs of sentences are tried first. Otherwise, or if
    /// that fails, each sentence whose English and translation split into the same number of
    /// clauses, at least two, is searched by clause runs. A clause hit keeps the whole-parent
    /// sentence arrays, so RememberParent stores sentences, not clauses.
    /// </summary>
    private static SubSentenceMatch? FindSubSentenceMatch(
        string query,
        string parentCanonicalEn,
        string parentTranslation,
        string[] enSentences,
        string[] viSentences,
        double threshold)
    {
        if (enSentences.Length >= 2)
        {
            var sentenceMatch = FindSentenceSpan(query, parentCanonicalEn, parentTranslation, enSentences, viSentences, threshold);
            if (sentenceMatch is not null)
                return sentenceMatch;
        }

        SubSentenceMatch? best = null;
        for (int i = 0; i < enSentences.Length; i++)
        {
            var enClauses = SplitClauses(enSentences[i]);
            if (enClauses.Length < 2)
                continue;

            var viClauses = SplitClauses(viSentences[i]);
            if (enClauses.Length != viClauses.Length)
                continue;

            var clauseMatch = FindSentenceSpan(query, parentCanonicalEn, parentTranslation, enClauses, viClauses, threshold);
            if (clauseMatch is not null && (best is null || clauseMatch.Score > best.Score))
                best = clauseMatch with { EnSentences = enSentences, ViSentences = viSentences };
        }

        return best;
    }

    /// <summary>
    /// Clauses of fewer than three words are joined to the previous clause, and a short leading
    /// clause is carried forward and prepended to the next. "Yes, sir, we will hold the line, then
    /// retreat." collapses to a single clause: "Yes," and "sir," carry forward, and "then retreat."
    /// joins the end.
    /// </summary>
    internal static string[] SplitClauses(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return System.Array.Empty<string>();

        var trimmed = text.Trim();
        var parts = ClauseBoundaryRegex().Split(trimmed);
        if (parts.Length <= 1)
            return new[] { trimmed };

        var merged = new List<string>(parts.Length);
        var pending = string.Empty;
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i].Trim();
            if (part.Length == 0)
                continue;

            if (pending.Length > 0)
            {
                part = pending + " " + part;
                pending = string.Empty;
            }

            if (CountWords(part) < 3)
            {
                if (merged.Count != 0)
                    merged[^1] = merged[^1] + " " + part;
                else
                    pending = part;
            }
            else
            {
                merged.Add(part);
            }
        }

        if (pending.Length > 0)
        {
            if (merged.Count != 0)
                merged[^1] = merged[^1] + " " + pending;
            else
                merged.Add(pending);
        }

        return merged.Count <= 0 ? new[] { trimmed } : merged.ToArray();
    }

    /// <summary>
    /// Counts runs of letters and digits. An apostrophe, hyphen or right single quote does not end
    /// a word, so "don't" and "well-known" count as one word each, and "A, b" counts as two.
    /// </summary>
    private static int CountWords(string text)
    {
        int count = 0;
        bool inWord = false;
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                if (!inWord)
                {
                    count++;
                    inWord = true;
                }
                continue;
            }

            bool joiner = ch == '\'' || ch == '-' || ch == '\u2019';
            if (!joiner)
                inWord = false;
        }

        return count;
    }

    /// <summary>
    /// Tries every contiguous run of entries except the one covering all of them, since the whole
    /// parent is matched elsewhere. The query arrives already normalized. minOverlap is the larger
    /// of 0.80 and the threshold minus 0.04, so a threshold of 0.88 gives 0.84. An earlier run
    /// keeps the match when scores are equal.
    /// </summary>
    private static SubSentenceMatch? FindSentenceSpan(
        string query,
        string parentCanonicalEn,
        string parentTranslation,
        string[] enSentences,
        string[] viSentences,
        double threshold)
    {
        int count = enSentences.Length;
        int queryLength = query.Length;
        double minOverlap = Math.Max(0.80d, threshold - 0.04d);
        SubSentenceMatch? best = null;

        for (int start = 0; start < count; start++)
        {
            var prefix = string.Empty;
            for (int end = start; end < count; end++)
            {
                if (start == 0 && end == count - 1)
                    continue;

                prefix = end == start ? enSentences[end] : prefix + " " + enSentences[end];
                var normalizedPrefix = FuzzyLookupIndex.NormalizeKey(prefix);
                if (normalizedPrefix.Length == 0)
                    continue;

                // Once the growing run is longer than the query and their length ratio is below
                // minOverlap, adding more entries only lowers the ratio, so this start position is
                // abandoned. A query of 40 against a run of 60 gives 80/100 = 0.8, which is below
                // 0.84, so the loop breaks.
                if (normalizedPrefix.Length > queryLength &&
                    2.0d * queryLength / (queryLength + normalizedPrefix.Length) < minOverlap)
                {
                    break;
                }

                if (2.0d * Math.Min(queryLength, normalizedPrefix.Length) / (queryLength + normalizedPrefix.Length) < minOverlap)
                    continue;

                var score = DuplicateTextFilter.LevenshteinSimilarity(query, normalizedPrefix);
                if (score < threshold)
                    continue;

                if (best is null || score > best.Score)
                {
                    // The translation span uses the same index range joined with single spaces;
                    // this depends on both arrays having the same length.
                    var viSpan = string.Join(' ', viSentences, start, end - start + 1);
                    best = new SubSentenceMatch(
                        prefix,
                        viSpan,
                        score,
                        parentCanonicalEn,
                        parentTranslation,
                        enSentences,
                        viSentences);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Parents are identified by their English text. A parent already in the list moves to the
    /// front and keeps its existing entry. New entries go to the front, and the list is cut back to
    /// six.
    /// </summary>
    private void RememberParent(RecentParentEntry entry)
    {
        var existing = recentParents.First;
        while (existing is not null)
        {
            if (string.Equals(existing.Value.CanonicalEn, entry.CanonicalEn, StringComparison.Ordinal))
            {
                recentParents.Remove(existing);
                recentParents.AddFirst(existing);
                return;
            }

            existing = existing.Next;
        }

        recentParents.AddFirst(entry);
        while (recentParents.Count > 6)
            recentParents.RemoveLast();
    }

    /// <summary>
    /// When the last word of the previous piece, punctuation included, is in CommonAbbreviations,
    /// the next piece is appended to it instead of starting a new sentence. Text with no boundary
    /// comes back as one trimmed element, and blank text gives an empty array.
    /// </summary>
    internal static string[] SplitSentences(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return System.Array.Empty<string>();

        var trimmed = text.Trim();
        var parts = SentenceBoundaryRegex().Split(trimmed);
        if (parts.Length <= 1)
            return new[] { trimmed };

        var sentences = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            var sentence = part.Trim();
            if (sentence.Length == 0)
                continue;

            if (sentences.Count > 0 && ShouldMergeWithFollowingWord(sentences[^1]))
                sentences[^1] = sentences[^1] + " " + sentence;
            else
                sentences.Add(sentence);
        }

        return sentences.ToArray();
    }

    private static bool ShouldMergeWithFollowingWord(string text)
    {
        var spaceIndex = text.LastIndexOf(' ');
        var tail = spaceIndex < 0 ? text : text[(spaceIndex + 1)..];
        return CommonAbbreviations.Contains(tail);
    }

    /// <summary>
    /// Distinct words of three or more letters, with stopwords removed; keywordCount reports how
    /// many non-stopword words remain. If fewer than two remain, all distinct words are returned
    /// instead. Either list is sorted longest first, so the most specific words lead the FTS
    /// queries.
    /// </summary>
    private static List<string> ExtractSentenceKeywords(string normalized, out int keywordCount, out string[] words)
    {
        words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var uniqueWords = new List<string>(words.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var word in words)
        {
            if (word.Length >= 3 && seen.Add(word))
                uniqueWords.Add(word);
        }

        var keywords = uniqueWords.Where(word => !CommonShortStopwords.Contains(word)).ToList();
        keywordCount = keywords.Count;
        if (keywords.Count >= 2)
        {
            keywords.Sort((left, right) => right.Length.CompareTo(left.Length));
            return keywords;
        }

        uniqueWords.Sort((left, right) => right.Length.CompareTo(left.Length));
        return uniqueWords;
    }

    /// <summary>
    /// Binds the query, the length window and the row limit, then reads by the column layout chosen
    /// in the constructor. The hash layout normalizes the English in C#, while the text layout
    /// reads the stored en_norm.
    /// </summary>
    private List<CandidateRow> SearchCandidates(string tokenQuery, int minLength, int maxLength, int limit)
    {
        var capacity = Math.Min(limit, 32);
        var rows = new List<CandidateRow>(capacity);
        tokenParameter.Value = tokenQuery;
        tokenMinLengthParameter.Value = minLength;
        tokenMaxLengthParameter.Value = maxLength;
        tokenLimitParameter.Value = limit;

        using var reader = tokenCommand.ExecuteReader();
        if (hasKeyHash)
        {
            while (reader.Read())
            {
                var rowId = reader.GetInt64(0);
                var canonicalEn = reader.GetString(1);
                rows.Add(new CandidateRow(
                    rowId,
                    FuzzyLookupIndex.NormalizeKey(canonicalEn),
                    canonicalEn,
                    reader.GetString(2),
                    reader.GetInt32(3),
                    reader.GetString(4),
                    reader.GetString(5)));
            }
        }
        else
        {
            while (reader.Read())
            {
                rows.Add(new CandidateRow(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt32(4),
                    reader.GetString(5),
                    reader.GetString(6)));
            }
        }

        return rows;
    }

    /// <summary>
    /// Rows outside the length ratio are skipped before the cost of Levenshtein scoring. A score
    /// equal to the best becomes second, which leaves a margin of 0. The checks then run in order:
    /// threshold, near-tie, multiple translations, numbers and negations from the stored CSV
    /// columns, and finally decoding. A best of 0.93 against a second of 0.90 leaves a margin of
    /// 0.03, which is Ambiguous at the default margin of 0.05.
    /// </summary>
    private DictionaryLookupResult ScoreCandidates(string query, string normalized, List<CandidateRow> candidates)
    {
        CandidateRow? best = null;
        double bestScore = 0.0d;
        double secondScore = 0.0d;
        int queryLength = normalized.Length;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            int candidateLength = candidate.EnNorm.Length;
            if (2.0d * Math.Min(queryLength, candidateLength) / (queryLength + candidateLength) < MinFuzzyScore)
                continue;

            var score = DuplicateTextFilter.LevenshteinSimilarity(normalized, candidate.EnNorm);
            if (score > bestScore)
            {
                secondScore = bestScore;
                bestScore = score;
                best = candidate;
            }
            else if (score > secondScore)
            {
                secondScore = score;
            }
        }

        if (best is null || bestScore < MinFuzzyScore)
            return DictionaryLookupResult.MissResult("No safe fuzzy candidate remained after requiring candidates to differ by only bounded digits or negations.");

        if (secondScore >= MinFuzzyScore && bestScore - secondScore < MinCompetitorMargin)
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Multiple bounded fuzzy candidates nearly tied at the selected score.");

        if (best.DistinctCount > 1)
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Fuzzy candidate has multiple translations.");

        var candidateNumbers = SplitCsv(best.NumbersCsv);
        if (!FuzzyLookupIndex.NumbersCompatible(query, candidateNumbers, bestScore))
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Fuzzy candidate numbers differ.");

        var queryNegations = FuzzyLookupIndex.ExtractNegations(query);
        var candidateNegations = ParseCsvSet(best.NegationsCsv);
        if (!queryNegations.SetEquals(candidateNegations))
            return DictionaryLookupResult.AmbiguousResult(best.CanonicalEn, bestScore, "Candidate negations differ from the input.");

        if (!TryDecodeCandidateTranslation(best.RowId, best.EnNorm, best.RawTranslation, out var translation))
            return DictionaryLookupResult.MissResult("Fuzzy candidate could not be decoded.");

        return new DictionaryLookupResult(
            DictionaryLookupStatus.Found,
            translation,
            best.CanonicalEn,
            bestScore,
            "Dictionary bounded fuzzy (4096-word token index)",
            null,
            null);
    }

    /// <summary>
    /// Encrypted packages decode with the runtime row-id salt. Otherwise, a value that
    /// PayloadCipher treats as a well-formed token decodes with an empty salt, and any other stored
    /// text goes through CanaryScanner.ResolveCanaryLine, a path that always reports success.
    /// </summary>
    private bool TryDecodeCandidateTranslation(long rowId, string enNorm, string encodedVi, out string translation)
    {
        if (isEncryptedPak)
            return PayloadCipher.TryComposeKeyString(runtimeRowIdSalt, rowId, watermarkSeed, enNorm, encodedVi, out translation);

        if (PayloadCipher.IsWellFormedToken(encodedVi))
            return PayloadCipher.TryComposeKeyString(ReadOnlySpan<byte>.Empty, rowId, watermarkSeed, enNorm, encodedVi, out translation);

        translation = CanaryScanner.ResolveCanaryLine(encodedVi, watermarkSeed, rowId);
        return true;
    }

    /// <summary>
    /// Builds up to three queries in order: an OR of the three longest non-stopword words; a
    /// pairwise AND over the top three ranked words, or a single AND when only two exist; and, when
    /// every word is a stopword and there are at least three words, an OR of up to four distinct
    /// adjacent word pairs. keywordCount counts distinct words of three or more letters, stopwords
    /// included.
    /// </summary>
    private static List<string> BuildFtsQueries(string normalized, out int keywordCount)
    {
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var uniqueWords = new List<string>(words.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var word in words)
        {
            if (word.Length >= 3 && seen.Add(word))
                uniqueWords.Add(word);
        }

        keywordCount = uniqueWords.Count;
        var queries = new List<string>(2);
        if (uniqueWords.Count == 0)
            return queries;

        var keywords = uniqueWords.Where(word => !CommonShortStopwords.Contains(word)).ToList();
        keywords.Sort((left, right) => right.Length.CompareTo(left.Length));
        if (keywords.Count > 0)
        {
            int take = Math.Min(3, keywords.Count);
            var anyKeyword = string.Join(" OR ", keywords.Take(take).Select(QuoteFtsToken));
            if (!queries.Contains(anyKeyword, StringComparer.Ordinal))
                queries.Add(anyKeyword);
        }

        // When keywords is non-empty, ranked is the same list object, so the second sort only
        // re-sorts it.
        var ranked = keywords.Count > 0 ? keywords : new List<string>(uniqueWords);
        ranked.Sort((left, right) => right.Length.CompareTo(left.Length));
        if (ranked.Count >= 3)
        {
            var first = QuoteFtsToken(ranked[0]);
            var second = QuoteFtsToken(ranked[1]);
            var third = QuoteFtsToken(ranked[2]);
            queries.Add($"({first} AND {second}) OR ({first} AND {third}) OR ({second} AND {third})");
        }
        else if (ranked.Count == 2)
        {
            queries.Add(QuoteFtsToken(ranked[0]) + " AND " + QuoteFtsToken(ranked[1]));
        }

        if (keywords.Count == 0 && words.Length >= 3)
        {
            var bigrams = new List<string>(Math.Min(4, words.Length - 1));
            var seenBigrams = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < words.Length - 1; i++)
            {
                var bigram = words[i] + " " + words[i + 1];
                if (bigram.Length >= 5 && seenBigrams.Add(bigram))
                    bigrams.Add(QuoteFtsToken(bigram));
                if (bigrams.Count >= 4)
                    break;
            }

            if (bigrams.Count > 0)
            {
                var bigramQuery = string.Join(" OR ", bigrams);
                if (!queries.Contains(bigramQuery, StringComparer.Ordinal))
                    queries.Add(bigramQuery);
            }
        }

        return queries;
    }

    /// <summary>
    /// The return value is in KiB. Mobile platforms get 24576. Elsewhere, the file size in KiB plus
    /// 8192 is clamped to the range 32768 to 196608: a 50 MiB file gives 51200 + 8192 = 59392. Any
    /// failure reading the file size gives 65536.
    /// </summary>
    internal static int ComputeCacheBufferSize(string path)
    {
        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
            return 24576;

        try
        {
            return (int)Math.Clamp(new FileInfo(path).Length / 1024L + 8192L, 32768L, 196608L);
        }
        catch
        {
            return 65536;
        }
    }

    /// <summary>
    /// The gram length is 4 when the normalized text has at least 8 characters and 3 otherwise.
    /// Multi-word input takes up to four evenly spaced grams plus the tail gram from each
    /// non-stopword word, with at most 8 in total. Single words, or text yielding no grams, slide
    /// over the whole string instead: "bridge" gives bri, rid, idg, dge.
    /// </summary>
    private static string? BuildGramQuery(string normalized)
    {
        if (normalized.Length < 3)
            return null;

        int gramLength = normalized.Length >= 8 ? 4 : 3;
        var grams = new List<string>(8);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1)
        {
            foreach (var word in words)
            {
                if (word.Length < gramLength || CommonShortStopwords.Contains(word))
                    continue;

                int lastStart = word.Length - gramLength;
                int step = Math.Max(1, (int)Math.Ceiling((lastStart + 1) / 4d));
                for (int start = 0; start <= lastStart && grams.Count < 8; start += step)
                {
                    var gram = word.Substring(start, gramLength);
                    if (seen.Add(gram))
                        grams.Add(gram);
                }

                var tail = word.Substring(lastStart, gramLength);
                if (seen.Add(tail) && grams.Count < 8)
                    grams.Add(tail);
            }
        }

        if (grams.Count == 0)
        {
            int lastStart = normalized.Length - gramLength;
            int step = Math.Max(1, (int)Math.Ceiling((lastStart + 1) / 8d));
            for (int start = 0; start <= lastStart && grams.Count < 8; start += step)
            {
                // Grams that cross a space are trimmed, and fragments left shorter than three
                // characters are dropped.
                var gram = normalized.Substring(start, gramLength).Trim();
                if (gram.Length >= 3 && seen.Add(gram))
                    grams.Add(gram);
            }
        }

        if (grams.Count != 0)
            return string.Join(" OR ", grams.Select(QuoteFtsToken));

        return null;
    }

    /// <summary>
    /// Wrapping a token in quotes, with inner quotes doubled, makes FTS read it as a literal
    /// phrase, so words that spell query operators are not treated as operators. Two-word tokens
    /// such as bigrams become phrase matches.
    /// </summary>
    private static string QuoteFtsToken(string token)
    {
        return "\"" + token.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static string[] SplitCsv(string csv)
    {
        if (!string.IsNullOrEmpty(csv))
            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries);

        return System.Array.Empty<string>();
    }

    /// <summary>
    /// Stored negations are compared case-insensitively within this set; an empty or null column
    /// gives an empty set.
    /// </summary>
    private static HashSet<string> ParseCsvSet(string csv)
    {
        if (!string.IsNullOrEmpty(csv))
            return new HashSet<string>(csv.Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Callers reach this only after a cache miss on the same key while holding gate, so the key is
    /// new and one eviction is enough to keep the count at cacheCapacity.
    /// </summary>
    private void CacheResult(string normalized, DictionaryLookupResult result)
    {
        if (cache.Count >= cacheCapacity && lruOrder.Last != null)
        {
            cache.Remove(lruOrder.Last.Value.Normalized);
            lruOrder.RemoveLast();
        }

        var node = new LinkedListNode<(string Normalized, DictionaryLookupResult Result)>((normalized, result));
        lruOrder.AddFirst(node);
        cache[normalized] = node;
    }

    private void Execute(string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private bool HasTable(string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        return command.ExecuteScalar() is not null;
    }

    private bool HasColumn(string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + tableName + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A missing dictionary_metadata table yields an empty dictionary. A repeated key keeps its
    /// last value.
    /// </summary>
    private Dictionary<string, string> ReadMetadata()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!HasTable("dictionary_metadata"))
            return result;

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM dictionary_metadata;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result[reader.GetString(0)] = reader.GetString(1);

        return result;
    }

    private int CountRows()
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM translations;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Releases pooled SQLite handles so the dictionary file can be replaced.
    /// </summary>
    public static void ClearConnectionPools()
    {
        try
        {
            SqliteConnection.ClearAllPools();
        }
        catch
        {
            // ClearAllPools is best-effort.
        }
    }

    /// <summary>
    /// Dispose is idempotent under the lock. After it runs, every public lookup throws
    /// ObjectDisposedException from its ThrowIf check. The runtime key and salt are zeroed, and the
    /// cache and recent parents are emptied.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;

            disposed = true;
            exactCommand.Dispose();
            tokenCommand.Dispose();
            connection.Dispose();
            try
            {
                SqliteConnection.ClearPool(connection);
            }
            catch
            {
                // Pool eviction is best-effort after the connection is closed.
            }

            System.Security.Cryptography.CryptographicOperations.ZeroMemory(runtimePayloadKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(runtimeRowIdSalt);
            cache.Clear();
            lruOrder.Clear();
            recentParents.Clear();
        }
    }

    /// <summary>
    /// The field order mirrors the column order that SearchCandidates reads. EnNorm is the
    /// normalized key that scoring and decoding rely on, and RawTranslation is still encoded.
    /// </summary>
    private sealed record CandidateRow(
        long RowId,
        string EnNorm,
        string CanonicalEn,
        string RawTranslation,
        int DistinctCount,
        string NumbersCsv,
        string NegationsCsv);

    /// <summary>
    /// The sentence arrays are stored split in advance so that span searches over recent parents do
    /// not split the parent text again.
    /// </summary>
    private sealed record RecentParentEntry(
        string CanonicalEn,
        string Translation,
        string[] EnSentences,
        string[] ViSentences);

    /// <summary>
    /// The span texts, its score and the parent they came from. EnSentences and ViSentences always
    /// hold whole-parent sentences, even for clause matches, so the winning parent can be
    /// remembered.
    /// </summary>
    private sealed record SubSentenceMatch(
        string SpanEn,
        string SpanVi,
        double Score,
        string ParentCanonicalEn,
        string ParentTranslation,
        string[] EnSentences,
        string[] ViSentences);
}
