/*
 * Keeps a per-game translation memory in SQLite, with a bounded most-recently-used cache in front
 * of it and a lazily built per-game list of fuzzy-match candidates. Source lines are reduced by
 * ComposeKey to a normalized key, and every read or write uses the pair of normalized game id and
 * that key. StoreRecord writes to the cache, the fuzzy list and the database. TryGetRecord serves
 * exact hits from the cache or the database, and TryResolveTranslation scores near matches with
 * glyph folding and a bounded edit distance. A second set of methods manages a queue of correction
 * rows that can be saved, listed, imported, migrated between game ids and dequeued. All shared
 * state and the connection are used only while holding _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DictionaryCatalog;
using Microsoft.Data.Sqlite;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Translation;
using Support;

namespace App;

/// <summary>
/// Persistent, game-isolated translation memory. Translations are stored locally
/// and reused on the next scan of the same game. Entries are keyed per game, so
/// translations are not shared between different games.
/// 
/// The store also keeps a bounded in-memory LRU hot cache so look-ups can be served
/// without hitting disk on every frame.
/// </summary>
public sealed class TranslationMemoryStore : IDisposable
{
    /// <summary>
    /// Opened in the constructor and used only while _gate is held, so commands on this connection
    /// run one at a time.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Guards the connection, the cache list and index, the fuzzy lists and _correctionSequence.
    /// </summary>
    private readonly object _gate = new();

    // Hot LRU cache: <gameId:key → record>.
    private readonly LinkedList<(string Key, TranslationMemoryRecord Rec)> _lru = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, TranslationMemoryRecord Rec)>> _lruIndex;
    // Per-game fuzzy index, loaded lazily from SQLite the first time a game is searched.
    private readonly Dictionary<string, List<FuzzyCandidate>> _fuzzyByGame = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache capacity, clamped to at least 64 in the constructor, for example 10 becomes 64.
    /// </summary>
    private readonly int _maxLru;
    /// <summary>
    /// Loaded by EnsureSchema from a scalar query and pre-incremented by SaveCorrection under the
    /// lock, so each saved row within one process gets a larger number than the one before.
    /// </summary>
    private long _correctionSequence;
    private bool _disposed;

    /// <summary>
    /// One stored source line prepared for scoring: the normalized key, its glyph-folded form, its
    /// digit signature, its word count and the trimmed translation.
    /// </summary>
    private sealed class FuzzyCandidate
    {
        public FuzzyCandidate(string sourceNorm, string foldedNorm, string digitsSig, int wordCount, string targetText)
        {
            SourceNorm = sourceNorm;
            FoldedNorm = foldedNorm;
            DigitsSig = digitsSig;
            WordCount = wordCount;
            TargetText = targetText;
        }

        public string SourceNorm { get; }
        public string FoldedNorm { get; }
        public string DigitsSig { get; }
        public int    WordCount { get; }
        public string TargetText { get; }
    }

    /// <summary>
    /// The default ":memory:" path gives a database that lives only as long as this connection. Any
    /// other path is opened read-write and created if it is missing.
    /// </summary>
    public TranslationMemoryStore(string databasePath = ":memory:", int lruCapacity = 2048)
    {
        // The index is pre-sized to the clamped capacity, because AddToLru keeps its entry count
        // at or below _maxLru.
        _maxLru = Math.Max(64, lruCapacity);
        _lruIndex = new Dictionary<string, LinkedListNode<(string, TranslationMemoryRecord)>>(_maxLru, StringComparer.Ordinal);

        // Only the exact string ":memory:" selects the in-memory form. DefaultTimeout is in
        // seconds for Microsoft.Data.Sqlite commands.
        var cs = databasePath == ":memory:"
            ? "Data Source=:memory:"
            : new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 2 }.ToString();

        _connection = new SqliteConnection(cs);
        _connection.Open();
        // The schema must exist before any other member runs a command, and it also loads the
        // starting correction sequence.
        EnsureSchema();
    }

    /// <summary>
    /// Runs the schema command, adds a column only when a table listing lacks it, runs an
    /// initialization command, and finally reads the current correction sequence.
    /// </summary>
    private void EnsureSchema()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = HashHelper.LookupString(1514, 42315, 427, -1282889355);
        cmd.ExecuteNonQuery();

        // Migration for older databases that lack the newer column.
        bool hasMigratedColumn = false;
        // Scans the returned rows and compares the second column, case-insensitively, against a
        // looked-up name to decide whether the alter step is needed.
        using (var pragma = _connection.CreateCommand())
        {
            pragma.CommandText = HashHelper.LookupString(1515, 42742, 38, -1051865);
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), HashHelper.LookupString(1516, 42780, 13, -1450338661), StringComparison.OrdinalIgnoreCase))
                { hasMigratedColumn = true; break; }
            }
        }
        // The alter command runs only when no row matched, so opening a database that already has
        // the column does not repeat it.
        if (!hasMigratedColumn)
        {
            using var alter = _connection.CreateCommand();
            alter.CommandText = HashHelper.LookupString(1517, 42793, 81, -1599522543);
            alter.ExecuteNonQuery();
        }

        using var init = _connection.CreateCommand();
        init.CommandText = HashHelper.LookupString(1518, 42874, 725, -507484677);
        init.ExecuteNonQuery();

        // The scalar result is converted to a long and becomes the base for the next ++ in
        // SaveCorrection.
        using var sequence = _connection.CreateCommand();
        sequence.CommandText = HashHelper.LookupString(1519, 43599, 55, -614478657);
        _correctionSequence = Convert.ToInt64(sequence.ExecuteScalar());
    }

    /// <summary>
    /// Builds the lookup key for a source line. Speaker/dialogue lines are keyed by the
    /// normalized speaker plus the normalized dialogue body. Returns (key, body, word count).
    /// </summary>
    public static (string, string, int) ComposeKey(string text)
    {
        // Blank input yields an empty key, and callers treat a zero-length key as "nothing to look
        // up or store".
        if (string.IsNullOrWhiteSpace(text))
            return (string.Empty, string.Empty, 0);

        // The speaker form is used only when both the speaker and the dialogue are non-blank.
        // Otherwise the whole text falls through to the plain key below.
        if (SpeakerParser.TryParseSpeakerDialogue(text, out _, out var speaker, out var dialogue) &&
            !string.IsNullOrWhiteSpace(speaker) &&
            !string.IsNullOrWhiteSpace(dialogue))
        {
            var speakerKey = FuzzyLookupIndex.NormalizeKey(speaker);
            var body = SpeakerParser.ExpandSpokenContractions(FuzzyLookupIndex.NormalizeKey(dialogue));
            if (body.Length > 0)
            {
                // The key joins speaker and body with a looked-up separator. When the speaker
                // normalizes to nothing, the body alone is the key. The word count is taken from
                // the body only, so the speaker adds no words.
                var key = speakerKey.Length > 0
                    ? speakerKey + HashHelper.LookupString(495, 10991, 1, -706265577) + body
                    : body;
                return (key, body, CountWords(body));
            }
        }

        // Plain lines use the same normalize-then-expand steps, so key and body are identical
        // here.
        var plain = SpeakerParser.ExpandSpokenContractions(FuzzyLookupIndex.NormalizeKey(text));
        return (plain, plain, CountWords(plain));
    }

    /// <summary>
    /// True when the text is a short line (at most three words) that is not speaker dialogue.
    /// Empty text counts as short.
    /// </summary>
    public static bool IsShortTitle(string gameId, string text)
    {
        // A blank game id is replaced by the same looked-up default that NormalizeGame uses.
        var title = string.IsNullOrWhiteSpace(gameId)
            ? HashHelper.LookupString(1265, 38624, 7, -430157085)
            : gameId.Trim();
        // Blank text is reported as short before any catalog or parser checks run.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // An ignored catalog title makes the answer false, unless the title contains a looked-up
        // substring.
        if (KnownGameCatalog.IsIgnoredTitle(title) &&
            !title.Contains(HashHelper.LookupString(1422, 40739, 3, -125626371), StringComparison.OrdinalIgnoreCase))
            return false;

        // Parsed speaker dialogue is never treated as a title, whatever its length.
        if (SpeakerParser.TryParseSpeakerDialogue(text, out _, out var speaker, out var dialogue) &&
            !string.IsNullOrWhiteSpace(speaker) &&
            !string.IsNullOrWhiteSpace(dialogue))
            return false;

        // For example, "main menu options" gives a count of 3 and is short, while a four-word line
        // is not.
        return ComposeKey(text).Item3 <= 3;
    }

    /// <summary>
    /// Counts single spaces plus one, so "a b c" gives 3. The count relies on the normalized input
    /// using single spaces between words.
    /// </summary>
    private static int CountWords(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        int count = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ')
                count++;
        }
        return count;
    }

    /// <summary>Looks up a stored translation for this (game, source) pair. Returns false when the
    /// pair has not been seen before. Longer lines also fall back to a body-only lookup.</summary>
    public bool TryGetRecord(string gameId, string sourceText, out TranslationMemoryRecord? record)
    {
        // The game and the key are normalized outside the lock. Only cache and database work
        // happen under it.
        var normalized = NormalizeGame(gameId);
        var (key, body, wordCount) = ComposeKey(sourceText);
        // Blank or fully stripped source text never reaches the cache or the database.
        if (key.Length == 0)
        {
            record = null;
            return false;
        }
        // For example, game "mygame" and key "hello there" give the cache key "mygame:hello
        // there". MigrateGameId relies on this "game:" prefix when it purges entries.
        var cacheKey = normalized + ":" + key;

        lock (_gate)
        {
            if (_disposed)
            {
                record = null;
                return false;
            }

            // On a cache hit the node moves to the front, so it is the last to be evicted.
            if (_lruIndex.TryGetValue(cacheKey, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                record = node.Value.Rec;
                return true;
            }

            // Slow path: SQLite.
            try
            {
                // The third parameter is the normalized raw text without contraction expansion,
                // which lets the query match rows stored under that unexpanded form as well as the
                // composed key.
                var lookupKey = FuzzyLookupIndex.NormalizeKey(sourceText);
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = HashHelper.LookupString(1520, 43654, 243, -1884358355);
                    cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), normalized);
                    cmd.Parameters.AddWithValue(HashHelper.LookupString(1522, 43905, 12, -1443668759), key);
                    cmd.Parameters.AddWithValue(HashHelper.LookupString(1523, 43917, 12, -1711773071), lookupKey);
                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // Columns 0 to 3 become the record fields, and column 3 is parsed back
                        // from the round-trip "O" text that StoreRecord writes.
                        var rec = new TranslationMemoryRecord(
                            normalized,
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            DateTimeOffset.Parse(reader.GetString(3)));
                        // A database hit is cached under the full cache key, so the next look-up
                        // of the same line skips SQLite.
                        AddToLru(cacheKey, rec);
                        record = rec;
                        return true;
                    }
                }

                // Longer lines may match on the dialogue body alone (speaker read differently).
                if (wordCount >= 5 && body.Length > 0)
                {
                    using var bodyCmd = _connection.CreateCommand();
                    bodyCmd.CommandText = HashHelper.LookupString(1524, 43929, 177, -1135282461);
                    bodyCmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), normalized);
                    bodyCmd.Parameters.AddWithValue(HashHelper.LookupString(1525, 44106, 14, -1576671759), body);
                    using var bodyReader = bodyCmd.ExecuteReader();
                    if (bodyReader.Read())
                    {
                        var rec2 = new TranslationMemoryRecord(
                            normalized,
                            bodyReader.GetString(0),
                            bodyReader.GetString(1),
                            bodyReader.GetString(2),
                            DateTimeOffset.Parse(bodyReader.GetString(3)));
                        // The body match is cached under the full speaker-plus-body key, so later
                        // look-ups of this exact line return it straight from the cache.
                        AddToLru(cacheKey, rec2);
                        record = rec2;
                        return true;
                    }
                }
            }
            catch (SqliteException) { /* Connection closed during shutdown — ignore */ }
            // Reached when neither query returned a row, or when SQLite threw and the exception
            // was swallowed.
            record = null;
            return false;
        }
    }

    public void StoreRecord(
        string gameId,
        string sourceText,
        string translatedText,
        string providerId,
        DateTimeOffset? timestamp = null)
    {
        // Blank source or blank translation is ignored silently, so nothing partial is ever
        // stored.
        if (string.IsNullOrWhiteSpace(sourceText) || string.IsNullOrWhiteSpace(translatedText)) return;

        var game = NormalizeGame(gameId);
        var (key, body, _) = ComposeKey(sourceText);
        if (key.Length == 0) return;
        // When no timestamp is given, the current UTC time is used.
        var ts = timestamp ?? DateTimeOffset.UtcNow;

        string cacheKey = game + ":" + key;

        lock (_gate)
        {
            if (_disposed) return;

            // The cache and the fuzzy list are updated before the database write. If that write
            // fails, the in-memory copies still serve this session.
            AddToLru(cacheKey, new TranslationMemoryRecord(game, sourceText.Trim(), translatedText.Trim(), providerId, ts));
            // AddFuzzyEntry changes nothing unless this game's fuzzy list has already been loaded
            // by a search.
            AddFuzzyEntry(game, key, translatedText.Trim());

            try
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = HashHelper.LookupString(1527, 44132, 482, -227942729);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), game);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1522, 43905, 12, -1443668759), key);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1525, 44106, 14, -1576671759), body);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1529, 44623, 12, -1791442931), sourceText.Trim());
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1530, 44635, 12, -2094622461), translatedText.Trim());
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1528, 44614, 9, -1952319345), providerId);
                // The "O" round-trip format keeps the offset, and TryGetRecord reads it back with
                // DateTimeOffset.Parse.
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1526, 44120, 12, -167363581), ts.ToString("O"));
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException) { }
        }
    }

    /// <summary>
    /// A blank game id selects the command over all games. Otherwise the count is filtered by the
    /// normalized id.
    /// </summary>
    public int CountEntries(string? gameId = null)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = string.IsNullOrWhiteSpace(gameId)
                ? HashHelper.LookupString(1532, 44712, 40, -1721286643)
                : HashHelper.LookupString(1531, 44647, 65, -1350715397);
            if (!string.IsNullOrWhiteSpace(gameId)) cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), NormalizeGame(gameId));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>
    /// Returns the number of rows the delete command reports. The in-memory caches are emptied for
    /// every game even when only one game is cleared.
    /// </summary>
    public int ClearEntries(string? gameId = null)
    {
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = string.IsNullOrWhiteSpace(gameId)
                ? HashHelper.LookupString(1533, 44752, 31, -1032170281)
                : HashHelper.LookupString(1534, 44783, 56, -1111051403);
            if (!string.IsNullOrWhiteSpace(gameId)) cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), NormalizeGame(gameId));
            var count = cmd.ExecuteNonQuery();
            _lru.Clear();
            _lruIndex.Clear();
            // Dropping all fuzzy lists forces GetFuzzyIndex to reload each game from the database
            // on its next search.
            _fuzzyByGame.Clear();
            return count;
        }
    }

    /// <summary>
    /// Queues a user correction for a source line of a known game. The optional
    /// translation is parsed the same way as the source and capped at 240 characters.
    /// Returns true when a row was written.
    /// </summary>
    public bool SaveCorrection(
        string gameId,
        string sourceText,
        string? gameTitle = null,
        string? providerId = null,
        string? translatedText = null,
        DateTimeOffset? timestamp = null)
    {
        // Unlike the memory methods, the game id here must normalize through the catalog, and
        // ignored titles are refused.
        if (!KnownGameCatalog.TryNormalizeInput(gameId, out var game, out var displayTitle, out _) ||
            KnownGameCatalog.IsIgnoredTitle(game))
            return false;

        // The source must pass the same filters as the translation below: no rejected substrings,
        // a body of 8 to 320 characters, at least four letters, and a key of at least six
        // characters.
        if (!TryPrepareQueueSource(sourceText, out var speaker, out var body, out var key))
            return false;

        var translatedSpeaker = string.Empty;
        var translatedBody = string.Empty;
        // A translation that fails those filters is not an error. The correction is still saved,
        // with an empty translated speaker and body.
        if (!string.IsNullOrWhiteSpace(translatedText) &&
            TryPrepareQueueSource(translatedText, out var parsedSpeaker, out var parsedBody, out _))
        {
            translatedSpeaker = parsedSpeaker;
            // For example, a 300-character body is cut to its first 240 characters and then
            // stripped of trailing whitespace.
            translatedBody = parsedBody.Length > 240 ? parsedBody.Substring(0, 240).TrimEnd() : parsedBody;
        }

        // A non-blank given title wins over the catalog display title, and either one is cut to 96
        // characters.
        var title = !string.IsNullOrWhiteSpace(gameTitle) ? gameTitle.Trim() : displayTitle;
        if (title.Length > 96)
            title = title.Substring(0, 96);

        // Provider ids are trimmed and lowercased, so the three rejected values below are compared
        // in lowercase.
        var provider = string.IsNullOrWhiteSpace(providerId)
            ? HashHelper.LookupString(1424, 40755, 14, -1106901691)
            : providerId.Trim().ToLowerInvariant();
        if (provider == HashHelper.LookupString(1535, 44839, 12, -632514075) ||
            provider == HashHelper.LookupString(1265, 38624, 7, -430157085) ||
            provider == HashHelper.LookupString(1536, 44851, 7, -1612515339))
            return false;

        var ts = timestamp ?? DateTimeOffset.UtcNow;

        lock (_gate)
        {
            if (_disposed) return false;
            try
            {
                // The counter is advanced before the insert runs, so a failed insert still uses up
                // a number and the stored sequence values can have gaps.
                var sequence = ++_correctionSequence;
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = HashHelper.LookupString(1539, 44881, 370, -1264855221);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), game);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1529, 44623, 12, -1791442931), body);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1522, 43905, 12, -1443668759), key);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1541, 45262, 8, -2035608887), speaker);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1540, 45251, 11, -238422413), title);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1537, 44858, 10, -1393647851), provider);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1538, 44868, 13, -1437002585), translatedSpeaker);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1542, 45270, 12, -1259055871), translatedBody);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1543, 45282, 4, -1702661567), sequence);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1544, 45286, 13, -923415519), ts.ToString("O"));
                // True only when the command reports at least one affected row. SQLite errors
                // become false.
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (SqliteException) { return false; }
        }
    }

    /// <summary>
    /// Returns the most recent community queue rows, optionally for a single game.
    /// </summary>
    public IReadOnlyList<CommunitySourceQueueRow> GetQueueRows(string? gameId = null, int limit = 400)
    {
        // For example, 0 becomes 1 and 5000 becomes 2000.
        var lim = Math.Clamp(limit, 1, 2000);
        var rows = new List<CommunitySourceQueueRow>();
        lock (_gate)
        {
            using var cmd = _connection.CreateCommand();
            if (string.IsNullOrWhiteSpace(gameId))
            {
                cmd.CommandText = HashHelper.LookupString(1545, 45299, 227, -1101882861);
            }
            else
            {
                cmd.CommandText = HashHelper.LookupString(1547, 45532, 237, -219813475);
                cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), NormalizeGame(gameId));
            }
            // The limit parameter is bound in both branches, so both command texts share that
            // parameter name.
            cmd.Parameters.AddWithValue(HashHelper.LookupString(1546, 45526, 6, -514713293), lim);
            using var reader = cmd.ExecuteReader();
            // Each row maps eight text columns, an integer sequence in column 8 and a round-trip
            // timestamp in column 9.
            while (reader.Read())
                rows.Add(new CommunitySourceQueueRow(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                    reader.GetInt64(8), DateTimeOffset.Parse(reader.GetString(9))));
        }

        return rows;
    }

    /// <summary>
    /// Applies a batch of (game, key) pairs to the community source queue in one
    /// transaction with a shared timestamp. Returns the number of affected rows.
    /// </summary>
    public int ImportSourceEntries(IEnumerable<(string GameId, string NormalizedKey)> keys, DateTimeOffset? now = null)
    {
        // Every pair in the batch shares one timestamp text.
        var ts = now ?? DateTimeOffset.UtcNow;
        var tsText = ts.ToString("O");
        int totalAffected = 0;
        lock (_gate)
        {
            // One prepared command and its three parameters are reused for every pair. If a
            // command throws, the transaction is disposed without a commit and the batch is rolled
            // back.
            using var tx = _connection.BeginTransaction();
            using var statement = _connection.CreateCommand();
            statement.Transaction = tx;
            statement.CommandText = HashHelper.LookupString(1548, 45769, 119, -139272437);
            var pTime = statement.Parameters.Add(HashHelper.LookupString(1549, 45888, 13, -340203599), SqliteType.Text);
            var pGame = statement.Parameters.Add(HashHelper.LookupString(1521, 43897, 8, -272010397), SqliteType.Text);
            var pKey = statement.Parameters.Add(HashHelper.LookupString(1522, 43905, 12, -1443668759), SqliteType.Text);
            pTime.Value = tsText;
            foreach (var (gameId, key) in keys)
            {
                // Pairs with a blank game or key are skipped. The key is bound exactly as given
                // and is not re-normalized, unlike the game id.
                if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(key)) continue;
                pGame.Value = NormalizeGame(gameId);
                pKey.Value = key;
                totalAffected += statement.ExecuteNonQuery();
            }
            // The commit happens once, after every pair has run. The return value is the sum of
            // the row counts from each execution.
            tx.Commit();
        }
        return totalAffected;
    }

    /// <summary>
    /// Counts community queue rows, optionally for a single game.
    /// </summary>
    public int CountQueued(string? gameId = null)
    {
        // After disposal, and on any SQLite error, the count is reported as zero.
        lock (_gate)
        {
            if (_disposed) return 0;
            try
            {
                using var cmd = _connection.CreateCommand();
                if (string.IsNullOrWhiteSpace(gameId))
                {
                    cmd.CommandText = HashHelper.LookupString(1550, 45901, 69, -235973995);
                }
                else
                {
                    cmd.CommandText = HashHelper.LookupString(1551, 45970, 92, -978482973);
                    cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), NormalizeGame(gameId));
                }
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (SqliteException) { return 0; }
        }
    }

    /// <summary>
    /// Moves the stored translation memory and queue rows of one game id to another,
    /// in a single transaction, and drops the old game's entries from the LRU cache.
    /// Nothing happens when the ids are equal or the target title is ignored.
    /// Returns the number of migrated memory rows and queue rows.
    /// </summary>
    public (int tmUpdated, int queueUpdated) MigrateGameId(
        string? oldGameId,
        string? newGameId,
        string? newGameTitle,
        string? reason,
        DateTimeOffset timestamp)
    {
        // Both ids are normalized first, so the equality test below compares trimmed, lowercased
        // values.
        var fromGame = NormalizeGame(oldGameId);
        var toGame = NormalizeGame(newGameId);
        if (KnownGameCatalog.IsIgnoredTitle(toGame) ||
            string.Equals(fromGame, toGame, StringComparison.OrdinalIgnoreCase))
            return (0, 0);

        // With no title given, the catalog title for the target is used, and the target id itself
        // if the catalog has none.
        var title = string.IsNullOrWhiteSpace(newGameTitle)
            ? KnownGameCatalog.ResolveTitle(toGame) ?? toGame
            : newGameTitle.Trim();
        var migrationReason = string.IsNullOrWhiteSpace(reason)
            ? HashHelper.LookupString(1429, 40821, 17, -1852943515)
            : reason.Trim();
        var tsText = timestamp.ToString("O");

        lock (_gate)
        {
            if (_disposed) return (0, 0);

            int updatedTm    = 0;
            int updatedQueue = 0;
            try
            {
                // The four commands run in this order inside one transaction: move memory rows,
                // delete leftover old memory rows, move queue rows, delete leftover old queue
                // rows. Only the first and third counts are returned.
                using var tx = _connection.BeginTransaction();

                using (var tm = _connection.CreateCommand())
                {
                    tm.Transaction = tx;
                    tm.CommandText = HashHelper.LookupString(1552, 46062, 522, -52110835);
                    tm.Parameters.AddWithValue(HashHelper.LookupString(1553, 46584, 7, -277697535), toGame);
                    tm.Parameters.AddWithValue(HashHelper.LookupString(1554, 46591, 10, -303611695), title);
                    tm.Parameters.AddWithValue(HashHelper.LookupString(1555, 46601, 11, -1118688579), migrationReason);
                    tm.Parameters.AddWithValue(HashHelper.LookupString(1556, 46612, 7, -698406211), fromGame);
                    tm.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    updatedTm = tm.ExecuteNonQuery();
                }

                using (var tmDel = _connection.CreateCommand())
                {
                    tmDel.Transaction = tx;
                    tmDel.CommandText = HashHelper.LookupString(1558, 46629, 114, -1587174895);
                    tmDel.Parameters.AddWithValue(HashHelper.LookupString(1556, 46612, 7, -698406211), fromGame);
                    tmDel.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    tmDel.ExecuteNonQuery();
                }

                using (var q = _connection.CreateCommand())
                {
                    q.Transaction = tx;
                    q.CommandText = HashHelper.LookupString(1559, 46743, 459, -415288757);
                    q.Parameters.AddWithValue(HashHelper.LookupString(1553, 46584, 7, -277697535), toGame);
                    q.Parameters.AddWithValue(HashHelper.LookupString(1556, 46612, 7, -698406211), fromGame);
                    q.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    updatedQueue = q.ExecuteNonQuery();
                }

                using (var qDel = _connection.CreateCommand())
                {
                    qDel.Transaction = tx;
                    qDel.CommandText = HashHelper.LookupString(1560, 47202, 86, -1405241469);
                    qDel.Parameters.AddWithValue(HashHelper.LookupString(1556, 46612, 7, -698406211), fromGame);
                    qDel.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    qDel.ExecuteNonQuery();
                }

                // The cache is purged only after a successful commit, so a rolled-back migration
                // leaves cached entries in place.
                tx.Commit();

                // Purge stale LRU entries for the old game id.
                var prefix = fromGame + ":";
                // The matching keys are copied with ToList first, because removing from the
                // dictionary while enumerating its keys would throw.
                foreach (var k in _lruIndex.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                {
                    if (_lruIndex.TryGetValue(k, out var node))
                    {
                        _lru.Remove(node);
                        _lruIndex.Remove(k);
                    }
                }
            }
            catch (SqliteException)
            {
            }

            // Both counts stay zero when a SQLite error occurs before the matching command runs.
            return (updatedTm, updatedQueue);
        }
    }

    /// <summary>
    /// Reads the queued source rows of a game and, when any were found, dequeues them
    /// in the same transaction.
    /// </summary>
    public IReadOnlyList<CommunitySourceQueueRow> DequeueSourceRows(string gameId, DateTimeOffset now)
    {
        // The timestamp text is bound to both the select and the dequeue command, so both see the
        // same moment.
        var game = NormalizeGame(gameId);
        var tsText = now.ToString("O");
        var rows = new List<CommunitySourceQueueRow>();
        lock (_gate)
        {
            if (_disposed) return rows;
            try
            {
                // Reading and dequeuing share one transaction. The reader is closed at the end of
                // its block, before the dequeue command runs.
                using var tx = _connection.BeginTransaction();
                using (var select = _connection.CreateCommand())
                {
                    select.Transaction = tx;
                    select.CommandText = HashHelper.LookupString(1561, 47288, 250, -113479147);
                    select.Parameters.AddWithValue(HashHelper.LookupString(1562, 47538, 4, -537431983), game);
                    select.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    using var reader = select.ExecuteReader();
                    while (reader.Read())
                        rows.Add(new CommunitySourceQueueRow(
                            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                            reader.GetInt64(8), DateTimeOffset.Parse(reader.GetString(9))));
                }

                // The dequeue command runs only when the select returned rows, so an empty read
                // changes nothing.
                if (rows.Count > 0)
                {
                    using var dequeue = _connection.CreateCommand();
                    dequeue.Transaction = tx;
                    dequeue.CommandText = HashHelper.LookupString(1563, 47542, 111, -1732662075);
                    dequeue.Parameters.AddWithValue(HashHelper.LookupString(1562, 47538, 4, -537431983), game);
                    dequeue.Parameters.AddWithValue(HashHelper.LookupString(1557, 46619, 10, -1836030133), tsText);
                    dequeue.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch (SqliteException) { }
        }
        return rows;
    }

    /// <summary>
    /// Validates raw text for the correction queue and splits it into speaker, body and key. On
    /// every rejection the out values stay empty and the result is false.
    /// </summary>
    private static bool TryPrepareQueueSource(string rawText, out string speaker, out string body, out string key)
    {
        speaker = string.Empty;
        body = string.Empty;
        key = string.Empty;
        if (string.IsNullOrWhiteSpace(rawText))
            return false;

        var text = rawText.Trim();
        // Text containing any of several looked-up substrings, or an '@' character, is rejected
        // before parsing.
        if (text.Contains(HashHelper.LookupString(471, 10091, 7, -1457903311), StringComparison.OrdinalIgnoreCase) ||
            text.Contains(HashHelper.LookupString(470, 10083, 8, -1100761289), StringComparison.OrdinalIgnoreCase) ||
            text.Contains(HashHelper.LookupString(1564, 47653, 4, -1850731315), StringComparison.OrdinalIgnoreCase) ||
            text.Contains('@') ||
            text.Contains(HashHelper.LookupString(190, 4328, 2, -1568252551), StringComparison.Ordinal) ||
            text.Contains(HashHelper.LookupString(193, 4363, 7, -326008261), StringComparison.OrdinalIgnoreCase))
            return false;

        // The speaker form needs only a non-blank dialogue here, so a blank speaker leaves speaker
        // empty and the trimmed dialogue becomes the body.
        if (SpeakerParser.TryParseSpeakerDialogue(text, out _, out var parsedSpeaker, out var parsedDialogue) &&
            !string.IsNullOrWhiteSpace(parsedDialogue))
        {
            speaker = parsedSpeaker.Trim();
            body = parsedDialogue.Trim();
        }
        else
        {
            body = text;
        }

        // For example, a seven-character body such as "Go now!" fails this check, while "Hi there"
        // with eight characters passes it.
        if (body.Length < 8 || body.Length > 320)
            return false;

        // At least four letters are required, so bodies made mostly of digits or symbols are
        // dropped.
        int letters = 0;
        for (int i = 0; i < body.Length; i++)
        {
            if (char.IsLetter(body[i]))
                letters++;
        }
        if (letters < 4)
            return false;

        // The speaker and body are rejoined with a looked-up separator and passed through
        // ComposeKey, so the queue key is built by the same normalization as memory keys.
        var composed = ComposeKey(speaker.Length > 0
            ? speaker + HashHelper.LookupString(553, 13129, 2, -2058544921) + body
            : body).Item1;
        if (composed.Length < 6)
            return false;

        key = composed;
        return true;
    }

    /// <summary>
    /// Keeps _lru and _lruIndex in step. Each list node carries its own key, so evicting the tail
    /// can also remove that key from the index.
    /// </summary>
    private void AddToLru(string cacheKey, TranslationMemoryRecord rec)
    {
        // An existing key gets its node value replaced and moves to the front, and the entry count
        // does not change.
        if (_lruIndex.TryGetValue(cacheKey, out var existing))
        {
            existing.Value = (cacheKey, rec);
            _lru.Remove(existing);
            _lru.AddFirst(existing);
            return;
        }

        // At capacity, only the least recently used tail node is dropped before the insert, so the
        // count never exceeds _maxLru.
        if (_lruIndex.Count >= _maxLru)
        {
            var last = _lru.Last;
            if (last is not null)
            {
                _lru.RemoveLast();
                _lruIndex.Remove(last.Value.Key);
            }
        }

        var node = new LinkedListNode<(string, TranslationMemoryRecord)>((cacheKey, rec));
        _lru.AddFirst(node);
        _lruIndex[cacheKey] = node;
    }

    /// <summary>
    /// Searches the game's fuzzy index for a near-identical stored source line. When
    /// <paramref name="allowPartial"/> is set, a longer stored line whose start or end
    /// matches the source is also accepted and its translation is trimmed accordingly.
    /// </summary>
    public bool TryResolveTranslation(
        string gameId,
        string sourceText,
        bool allowPartial,
        out string translatedText,
        out string matchKind)
    {
        // The out values are set first, so every false return leaves them empty.
        translatedText = string.Empty;
        matchKind = string.Empty;
        if (string.IsNullOrWhiteSpace(sourceText))
            return false;

        var game = NormalizeGame(gameId);
        var (key, _, wordCount) = ComposeKey(sourceText);
        // Fuzzy matching needs a key of at least 14 characters and at least three words. The same
        // limits filter stored candidates in GetFuzzyIndex and AddFuzzyEntry.
        if (key.Length < 14 || wordCount < 3)
            return false;

        // The folded form can be shorter than the key, for example when "rn" becomes "m", so the
        // length limit is checked again after folding.
        var folded = FoldGlyphs(key);
        if (folded.Length < 14)
            return false;

        // The digit signature is taken from the unfolded key, so folding 0 to o and 1 to l does
        // not change the numbers being compared.
        var digits = DigitsSignature(key);
        List<FuzzyCandidate> candidates;
        // Only loading the list and copying it happen under the lock. Scoring works on the copy,
        // so StoreRecord can change the live list meanwhile.
        lock (_gate)
        {
            if (_disposed)
                return false;
            // Only the index lookup or load and a snapshot copy run under the lock. Scoring runs
            // on the copy after the lock is released.
            candidates = new List<FuzzyCandidate>(GetFuzzyIndex(game));
        }

        if (candidates.Count == 0)
            return false;

        // allowPartial also switches FindFuzzyMatch into its lenient mode, with wider length,
        // digit and distance tolerances.
        if (FindFuzzyMatch(candidates, folded, digits, allowPartial, out var match))
        {
            translatedText = match;
            matchKind = HashHelper.LookupString(1565, 47657, 8, -1674171269);
            return true;
        }

        // Head or tail matching against longer stored lines is tried only after no whole-line
        // match was found, and only for folded keys of at least 18 characters with four or more
        // words.
        if (allowPartial && folded.Length >= 18 && wordCount >= 4 &&
            FindPartialMatch(candidates, folded, out var partial))
        {
            translatedText = partial;
            matchKind = HashHelper.LookupString(1566, 47665, 8, -987741243);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Must be called while holding _gate. The first search for a game loads and caches its list,
    /// and later calls return that same list object.
    /// </summary>
    private List<FuzzyCandidate> GetFuzzyIndex(string game)
    {
        if (_fuzzyByGame.TryGetValue(game, out var cached))
            return cached;

        // The list and its cache entry are created even when the query fails or returns nothing.
        // That empty list stays cached until ClearEntries drops it.
        var list = new List<FuzzyCandidate>(128);
        try
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = HashHelper.LookupString(1567, 47673, 154, -1450655659);
            cmd.Parameters.AddWithValue(HashHelper.LookupString(1521, 43897, 8, -272010397), game);
            // The limit parameter is 4096, the same cap AddFuzzyEntry keeps when it inserts.
            cmd.Parameters.AddWithValue(HashHelper.LookupString(1546, 45526, 6, -514713293), 4096);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var source = reader.GetString(0);
                var target = reader.GetString(1);
                // Rows are filtered with the same 14-character, folded-length and three-word
                // limits that TryResolveTranslation applies to the query.
                if (source.Length < 14 || string.IsNullOrWhiteSpace(target))
                    continue;
                var folded = FoldGlyphs(source);
                if (folded.Length < 14)
                    continue;
                var words = CountWords(source);
                if (words < 3)
                    continue;
                list.Add(new FuzzyCandidate(source, folded, DigitsSignature(source), words, target.Trim()));
            }
        }
        catch (SqliteException) { }

        _fuzzyByGame[game] = list;
        return list;
    }

    /// <summary>
    /// Keeps an already loaded fuzzy list in step with StoreRecord. If the game's list was never
    /// loaded, the database load will pick up the row later.
    /// </summary>
    private void AddFuzzyEntry(string game, string key, string translatedText)
    {
        // Only maintained once the game's index has been loaded.
        if (key.Length < 14 || !_fuzzyByGame.TryGetValue(game, out var list))
            return;

        var folded = FoldGlyphs(key);
        if (folded.Length < 14)
            return;

        var words = CountWords(key);
        if (words < 3)
            return;

        // The stored translation is used as passed in, and StoreRecord passes it already trimmed.
        var entry = new FuzzyCandidate(key, folded, DigitsSignature(key), words, translatedText);

        // Replace an existing entry for the same key
        for (int i = 0; i < list.Count; i++)
        {
            // This linear scan by exact key means storing the same line twice replaces its
            // candidate and does not add a duplicate.
            if (string.Equals(list[i].SourceNorm, key, StringComparison.Ordinal))
            {
                list[i] = entry;
                return;
            }
        }

        // When the list is full, the oldest entry at the end is dropped, so the list stays at 4096
        // or fewer entries.
        if (list.Count >= 4096) list.RemoveAt(list.Count - 1);
        // Most recent first for higher hit chance
        list.Insert(0, entry);
    }

    /// <summary>
    /// Scans every candidate and keeps the translation with the highest similarity. On equal
    /// similarity, the earlier candidate in list order wins. The reverseFolded flag selects lenient
    /// scoring.
    /// </summary>
    private static bool FindFuzzyMatch(
        List<FuzzyCandidate> entries,
        string lookupFolded,
        string lookupDigits,
        bool reverseFolded,
        out string bestTranslation)
    {
        bestTranslation = string.Empty;
        double bestSim = 0d;
        // a is the folded length of the query and b is the folded length of the current candidate.
        int a = lookupFolded.Length;

        for (int i = 0; i < entries.Count; i++)
        {
            var c = entries[i];
            int b = c.FoldedNorm.Length;
            int minLen = Math.Min(a, b);
            int maxLen = Math.Max(a, b);

            int tolerancePercent = reverseFolded ? 82 : 94;
            // For example, with a=50 and b=54, strict mode needs 5000 ≥ 5076 and skips the
            // candidate, while lenient mode needs 5000 ≥ 4428 and keeps it.
            if (minLen * 100 < maxLen * tolerancePercent)
                continue;

            // Numbers must agree, except for long rows in the lenient mode.
            if (reverseFolded)
            {
                // In lenient mode, rows of 45 or more folded characters may differ in digits.
                // Shorter rows must still have identical digit signatures.
                if (maxLen < 45 && !string.Equals(lookupDigits, c.DigitsSig, StringComparison.Ordinal))
                    continue;
            }
            else if (!string.Equals(lookupDigits, c.DigitsSig, StringComparison.Ordinal))
                continue;

            int tolerance;
            double threshold;
            if (reverseFolded)
            {
                // Lenient limits: below 30 characters, distance 2 and similarity 0.88. Below 70,
                // distance 4 and 0.86. Otherwise 15 percent capped at 14, with 0.85. For maxLen
                // 100 that gives 14, and 1 - 14/100 = 0.86 passes.
                tolerance = maxLen < 30 ? 2
                    : maxLen < 70 ? 4
                    : Math.Min(14, maxLen * 15 / 100);
                threshold = maxLen < 30 ? 0.88d
                    : maxLen < 70 ? 0.86d
                    : 0.85d;
            }
            else
            {
                // Strict mode allows 1 edit below 44 characters and 2 from 44 up. For example,
                // maxLen 30 with distance 1 gives similarity 0.967, which clears 0.95.
                tolerance = Math.Min(2, Math.Max(1, maxLen / 22));
                threshold = 0.95d;
            }

            // A result above the tolerance means the strings are too far apart, so there is no
            // need for the exact distance.
            int distance = BoundedEditDistance(
                lookupFolded.AsSpan(),
                c.FoldedNorm.AsSpan(),
                tolerance);
            if (distance <= tolerance)
            {
                // Similarity is one minus distance over the longer length. An identical folded
                // string scores 1.0.
                double sim = 1.0 - ((double)distance / maxLen);
                if (sim >= threshold && sim > bestSim)
                {
                    bestSim = sim;
                    bestTranslation = c.TargetText;
                }
                // A candidate that fits within the tolerance skips the prefix test below, even
                // when its similarity was too low to be kept.
                continue;
            }

            // The query may be a shorter read of the stored row (trailing text cut off):
            // compare it against the row's prefix of the same length.
            if (reverseFolded &&
                a >= 22 &&
                b > a &&
                a * 100 >= b * 82)
            {
                // For example, a=30 gives a prefix tolerance of 2. A distance of 2 then scores
                // 0.88 + 0.10 × (1 - 2/30) ≈ 0.973, and a distance of 0 scores 0.98.
                int prefixTol = Math.Clamp(a / 12, 1, 5);
                int prefixDist = BoundedEditDistance(
                    lookupFolded.AsSpan(),
                    c.FoldedNorm.AsSpan(0, a),
                    prefixTol);
                if (prefixDist <= prefixTol)
                {
                    // Prefix scores fall between 0.88 and 0.98 and are not compared with the mode
                    // threshold, so a close prefix can outrank a weaker whole-line match.
                    double prefixSim = 0.88d + (0.10d * (1.0 - (double)prefixDist / a));
                    if (prefixSim > bestSim)
                    {
                        bestSim = prefixSim;
                        bestTranslation = c.TargetText;
                    }
                }
            }
        }
        // Any accepted match has a similarity above zero, so a positive best score means a
        // translation was chosen.
        return bestSim > 0d;
    }

    /// <summary>
    /// Looks for the longest stored line whose start or end is close to the query, then trims that
    /// line's translation to the part the query covers.
    /// </summary>
    private static bool FindPartialMatch(
        List<FuzzyCandidate> entries,
        string lookupFolded,
        out string bestMatch)
    {
        bestMatch = string.Empty;
        int lookupLen = lookupFolded.Length;
        // For example, a 20-character query gets tolerance 2 and an 80-character query gets 8,
        // because 9 is clamped down to 8.
        int tol = Math.Clamp(lookupLen * 12 / 100, 1, 8);
        FuzzyCandidate? best = null;
        bool bestIsPrefix = true;
        int bestLen = 0;

        for (int i = 0; i < entries.Count; i++)
        {
            var cand = entries[i];
            int candLen = cand.FoldedNorm.Length;

            // The candidate must be at least 6 characters longer than the query, and the query
            // must cover at least 28 percent of it. For example, a 20-character query accepts
            // candidates of 26 to 71 characters.
            if (candLen < lookupLen + 6 || lookupLen * 100 < candLen * 28)
                continue;

            // The prefix test runs first. Only a candidate longer than the current best can
            // replace it, so the longest matching line wins.
            if (BoundedEditDistance(lookupFolded.AsSpan(), cand.FoldedNorm.AsSpan(0, lookupLen), tol) <= tol &&
                candLen > bestLen)
            {
                best = cand;
                bestIsPrefix = true;
                bestLen = candLen;
                continue;
            }

            // The suffix test compares the query with the candidate's last characters, of the same
            // length as the query.
            if (BoundedEditDistance(lookupFolded.AsSpan(), cand.FoldedNorm.AsSpan(candLen - lookupLen, lookupLen), tol) <= tol &&
                candLen > bestLen)
            {
                best = cand;
                bestIsPrefix = false;
                bestLen = candLen;
            }
        }

        if (best is null)
            return false;

        // An overlap of at least 0.88 returns the whole translation. Because candidates are at
        // least 6 characters longer, this needs a query of about 44 characters or more.
        double overlap = lookupLen / (double)best.FoldedNorm.Length;
        if (overlap >= 0.88)
        {
            bestMatch = best.TargetText;
            return true;
        }

        // For example, a 30-character query against a 60-character line gives overlap 0.5, so a
        // prefix match keeps the head of the translation and a suffix match keeps its tail.
        bestMatch = bestIsPrefix ? TrimToHead(best.TargetText, overlap) : TrimToTail(best.TargetText, overlap);
        return !string.IsNullOrWhiteSpace(bestMatch);
    }

    /// <summary>
    /// Keeps roughly the leading share of the translation that the overlap covers, cut at a nearby
    /// space where one exists.
    /// </summary>
    private static string TrimToHead(string text, double overlap)
    {
        var trimmed = text.Trim();
        // The target length is the text length times min(0.94, overlap + 0.06), clamped to at
        // least min(12, length). For example, 100 characters with overlap 0.5 gives 56.
        int target = Math.Clamp((int)Math.Round(trimmed.Length * Math.Min(0.94, overlap + 0.06)), Math.Min(12, trimmed.Length), trimmed.Length);
        int cut = FindBreakIndex(trimmed, target, true);
        // A break found before index 8 would leave too short a head, so the raw target is used
        // instead.
        if (cut < 8)
            cut = target;

        // When the target is within four characters of the end, the whole translation is returned
        // untrimmed.
        if (target >= trimmed.Length - 4)
            return trimmed;

        // Trailing separators are removed. A head that does not end in '.', '!' or '?' gets a
        // looked-up suffix added.
        string head = trimmed.Substring(0, cut).TrimEnd(' ', ',', ';', ':');
        if (!head.EndsWith('.') && !head.EndsWith('!') && !head.EndsWith('?'))
            return head + HashHelper.LookupString(1568, 47827, 3, -1282145909);

        return head;
    }

    /// <summary>
    /// Keeps roughly the trailing share of the translation, mirroring TrimToHead with a slightly
    /// larger keep factor of overlap + 0.08.
    /// </summary>
    private static string TrimToTail(string text, double overlap)
    {
        var trimmed = text.Trim();
        int keep = Math.Clamp((int)Math.Round(trimmed.Length * Math.Min(0.94, overlap + 0.08)), Math.Min(12, trimmed.Length), trimmed.Length);
        // target is the start index of the kept tail. For example, 100 characters with overlap 0.5
        // keeps 58 characters and starts at 42.
        int target = trimmed.Length - keep;
        // If four or fewer characters would be dropped, the whole text is returned.
        if (target <= 4)
            return trimmed;

        // A break found within six characters of the end would leave almost nothing, so the raw
        // target is used instead.
        int cut = FindBreakIndex(trimmed, target, true);
        if (cut >= trimmed.Length - 6)
            cut = target;

        // Leading separators and sentence stops are removed, and the tail is prefixed with the
        // same looked-up string TrimToHead appends.
        string tail = trimmed.Substring(cut).TrimStart(' ', ',', ';', ':', '.', '!', '?');
        return HashHelper.LookupString(1568, 47827, 3, -1282145909) + tail;
    }

    /// <summary>
    /// Searches a window of 14 characters on either side of target for the nearest space. On equal
    /// distance the earlier space wins, because the comparison is strict.
    /// </summary>
    private static int FindBreakIndex(string text, int target, bool allowSentenceStop)
    {
        // The window is clamped to indexes 1 through length - 1, so index 0 is never chosen as a
        // break.
        int start = Math.Max(1, target - 14);
        int end = Math.Min(text.Length - 1, target + 14);

        int bestSpace = -1;
        int bestDistance = int.MaxValue;
        for (int i = start; i <= end; i++)
        {
            if (text[i] != ' ')
                continue;
            int distance = Math.Abs(i - target);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestSpace = i;
            }
        }

        // Any space found in the window is returned before sentence stops are considered.
        if (bestSpace > 0)
            return bestSpace;

        if (allowSentenceStop)
        {
            int bestStop = -1;
            int bestStopDistance = int.MaxValue;
            for (int i = start; i < end; i++)
            {
                char c = text[i];
                bool isStop = c == '.' || c == '!' || c == '?';
                if (!isStop || i + 1 >= text.Length || text[i + 1] != ' ')
                    continue;

                int after = i + 1;
                int distance = Math.Abs(after - target);
                if (distance < bestStopDistance)
                {
                    bestStopDistance = distance;
                    bestStop = after;
                }
            }

            if (bestStop > 0)
                return bestStop;
        }

        // With no usable break in the window, the caller gets its own target back unchanged.
        return target;
    }

    /// <summary>
    /// Reduces common OCR confusions so that misread copies of a line compare as near-equal. For
    /// example, "corner 100" folds to "comer loo".
    /// </summary>
    private static string FoldGlyphs(string text)
    {
        var sb = new StringBuilder(text.Length);
        char previous = '\0';
        char beforePrevious = '\0';

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // OCR reads "m" as "rn"
            if (c == 'r' && i + 1 < text.Length && text[i + 1] == 'n')
            {
                // Both characters of the pair are consumed, so "rn" is matched without looking
                // back at earlier output.
                c = 'm';
                i++;
            }
            // o and 0 are visually identical
            else if (c == '0')
                c = 'o';
            // 1, i and l are visually similar
            else if (c == '1' || c == 'i')
                c = 'l';

            // "vv" is read for "w"
            if (c == 'v' && i + 1 < text.Length && text[i + 1] == 'v')
            {
                // The "vv" check runs on the already substituted character, so it applies only
                // when both characters are plain 'v'.
                c = 'w';
                i++;
            }

            // Collapse runs of the same character to at most two
            if (c != ' ' && c == previous && c == beforePrevious)
                continue;

            sb.Append(c);
            beforePrevious = previous;
            previous = c;
        }

        // Only lowercase letters are mapped. The input keys come from NormalizeKey, and the stored
        // sources from the database.
        return sb.ToString();
    }

    /// <summary>
    /// Collects the digits of <paramref name="text"/> so rows with different numbers do not match.
    /// </summary>
    private static string DigitsSignature(string text)
    {
        // For example, "level 12 of 3" gives "123". Digit positions are dropped, so "1 23" and "12
        // 3" share a signature.
        var sb = new StringBuilder(8);
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsDigit(text[i]))
                sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Bounded Levenshtein with early termination. <c>max</c> is the maximum
    /// distance we still care about — anything strictly greater returns
    /// <c>max + 1</c> quickly so we can short-circuit the outer loop.
    /// </summary>
    private static int BoundedEditDistance(ReadOnlySpan<char> source, ReadOnlySpan<char> target, int max)
    {
        // Any returned value above max means "farther than max". Callers only compare the result
        // with their tolerance.
        int sourceLen = source.Length;
        int targetLen = target.Length;
        // A length difference larger than max already needs more than max edits, so no table is
        // built.
        if (Math.Abs(sourceLen - targetLen) > max)
            return max + 1;
        // One side empty means the distance is the other side's length, which the check above has
        // already limited to max.
        if (sourceLen == 0) return targetLen;
        if (targetLen == 0) return sourceLen;

        // Rows of up to 256 ints live on the stack. Longer targets fall back to heap arrays.
        Span<int> previous = targetLen + 1 <= 256 ? stackalloc int[targetLen + 1] : new int[targetLen + 1];
        Span<int> current = targetLen + 1 <= 256 ? stackalloc int[targetLen + 1] : new int[targetLen + 1];

        for (int j = 0; j <= targetLen; j++) previous[j] = j;

        var overflow = max + 1;
        for (int i = 1; i <= sourceLen; i++)
        {
            // Only cells within max of the diagonal are computed. Cells outside that band could
            // never give a result of max or less.
            int lo = Math.Max(1, i - max);
            int hi = Math.Min(targetLen, i + max);
            current[0] = i;
            // The cells just outside the band are set to overflow, so the next row does not read
            // stale values as cheap paths.
            if (lo > 1) current[lo - 1] = overflow;
            var rowMin = overflow;
            char c = source[i - 1];
            for (int j = lo; j <= hi; j++)
            {
                int cost = c == target[j - 1] ? 0 : 1;
                int value = Math.Min(previous[j] + 1, Math.Min(current[j - 1] + 1, previous[j - 1] + cost));
                current[j] = value;
                if (value < rowMin) rowMin = value;
            }
            if (hi < targetLen)
                current[hi + 1] = overflow;
            // If every cell in this row exceeds max, later rows cannot get smaller, so the search
            // stops early.
            if (rowMin > max) return overflow;
            var swap = previous; previous = current; current = swap;
        }

        // After the last swap, previous holds the final row, and its last cell is the distance for
        // the full strings.
        return previous[targetLen];
    }

    /// <summary>
    /// Blank ids map to a looked-up default. Others are trimmed and lowercased, so " MyGame " and
    /// "mygame" name the same game.
    /// </summary>
    private static string NormalizeGame(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId)) return HashHelper.LookupString(1265, 38624, 7, -430157085);
        return gameId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Repeated calls return at once. After the first call, methods that check _disposed under the
    /// lock return their empty or false results.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _connection.Dispose();
    }
}
