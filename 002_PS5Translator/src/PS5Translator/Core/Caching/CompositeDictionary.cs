/*
 * Merges several translation dictionaries behind one lookup interface: an ordered list of primary
 * SQLite databases, a list of delta SQLite databases, and an in-memory fuzzy index. Every lookup
 * tries them in that order and stops at the first Found result. Primary entries can be limited to
 * one game id, and deltas are limited to the first primary's game id. The open and clear methods
 * swap databases in and out under the shared lock. Callers open databases first, then look up, and
 * call Dispose once at the end.
 */
using App.Dictionary;
using DictionaryCatalog;
using PS5Translator.Core.Dictionary;

namespace PS5Translator.Core.Caching;

/// <summary>
/// Owns every SqliteDictionary it opens and disposes it when the database is replaced, cleared or
/// the composite is disposed. Callers must not dispose returned dictionaries themselves.
/// </summary>
public sealed class CompositeDictionary : IDictionaryIndex, IDisposable
{
    /// <summary>
    /// Never replaced, and not disposed by Dispose. ClearAll only resets it, so it can still answer
    /// lookups after the SQLite lists are emptied.
    /// </summary>
    private readonly FuzzyLookupIndex _fuzzyIndex;
    /// <summary>
    /// Order matters: index 0 is the primary database whose GameId is reported by
    /// PrimarySqliteGameId and used to filter deltas during lookups.
    /// </summary>
    private readonly List<SqliteDictionary> _sqliteDictionaries = new();
    private readonly List<SqliteDictionary> _deltaDictionaries = new();
    /// <summary>
    /// Guards both lists and _disposed. Lookups hold this lock until they return, so no database
    /// they query is disposed by a reopen, a clear or Dispose while they run.
    /// </summary>
    private readonly Lock _sync = new();

    /// <summary>
    /// Set once by Dispose. After that, both Open methods throw instead of adding databases.
    /// </summary>
    private bool _disposed;

    public FuzzyLookupIndex InMemoryDictionary => _fuzzyIndex;

    public int SqliteDictionaryCount
    {
        get
        {
            lock (_sync)
            {
                return _sqliteDictionaries.Count;
            }
        }
    }

    public int DeltaDictionaryCount
    {
        get
        {
            lock (_sync)
            {
                return _deltaDictionaries.Count;
            }
        }
    }

    /// <summary>
    /// Counts delta entries only; EntryCount below leaves deltas out, so the two figures are
    /// separate.
    /// </summary>
    public int DeltaEntryCount
    {
        get
        {
            lock (_sync)
            {
                var num = 0;
                for (var i = 0; i < _deltaDictionaries.Count; i++)
                {
                    num += _deltaDictionaries[i].EntryCount;
                }

                return num;
            }
        }
    }

    public string PrimarySqliteGameId
    {
        get
        {
            lock (_sync)
            {
                return _sqliteDictionaries.Count > 0 ? _sqliteDictionaries[0].GameId : null;
            }
        }
    }

    /// <summary>
    /// Adds up the fuzzy index and the primary databases without removing duplicates. The same key
    /// held by two databases counts twice, and UniqueKeyCount does the same.
    /// </summary>
    public int EntryCount
    {
        get
        {
            lock (_sync)
            {
                var num = _fuzzyIndex.EntryCount;
                for (var i = 0; i < _sqliteDictionaries.Count; i++)
                {
                    num += _sqliteDictionaries[i].EntryCount;
                }

                return num;
            }
        }
    }

    public int UniqueKeyCount
    {
        get
        {
            lock (_sync)
            {
                var num = _fuzzyIndex.UniqueKeyCount;
                for (var i = 0; i < _sqliteDictionaries.Count; i++)
                {
                    num += _sqliteDictionaries[i].UniqueKeyCount;
                }

                return num;
            }
        }
    }

    /// <summary>
    /// When no index is passed, a new one is built with the same two parameters that OpenSqlite and
    /// OpenDelta pass to each SqliteDictionary.
    /// </summary>
    public CompositeDictionary(FuzzyLookupIndex fuzzyIndex = null)
    {
        _fuzzyIndex = fuzzyIndex ?? new FuzzyLookupIndex(0.86, 0.05);
    }

    /// <summary>
    /// Loads the file into the fuzzy index and returns whatever count FuzzyLookupIndex.LoadFromFile
    /// reports. It does not take _sync, unlike the clear and open methods.
    /// </summary>
    public int MemoryMatchCount(string path)
    {
        return _fuzzyIndex.LoadFromFile(path);
    }

    /// <summary>
    /// Disposes and drops only the primary databases and resets the fuzzy index; delta databases
    /// stay open and stay in use.
    /// </summary>
    public void ClearAll()
    {
        lock (_sync)
        {
            foreach (var item in _sqliteDictionaries)
            {
                item.Dispose();
            }

            _sqliteDictionaries.Clear();
            _fuzzyIndex.Reset();
        }
    }

    public SqliteDictionary OpenSqlite(string databasePath, string archiveCacheDirectory = null)
    {
        var fullPath = Path.GetFullPath(databasePath);
        // The database is built before the lock is taken, so opening the file does not block
        // lookups. If the composite turns out to be disposed, the new instance is disposed right
        // away.
        var dictionary = new SqliteDictionary(fullPath, 0.86, 0.05, 4096, archiveCacheDirectory);
        lock (_sync)
        {
            if (_disposed)
            {
                dictionary.Dispose();
                throw new ObjectDisposedException("SqliteDictionaryManager");
            }

            // Paths are compared after GetFullPath and ignoring case, so "a\\..\\b.db" and "B.DB"
            // resolve to the same slot. The old instance is disposed and the new one takes its
            // index, keeping the primary order.
            for (var i = 0; i < _sqliteDictionaries.Count; i++)
            {
                if (string.Equals(_sqliteDictionaries[i].DatabasePath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    _sqliteDictionaries[i].Dispose();
                    _sqliteDictionaries[i] = dictionary;
                    return dictionary;
                }
            }

            _sqliteDictionaries.Add(dictionary);
            return dictionary;
        }
    }

    public SqliteDictionary OpenDelta(string databasePath, string archiveCacheDirectory = null)
    {
        var fullPath = Path.GetFullPath(databasePath);
        var dictionary = new SqliteDictionary(fullPath, 0.86, 0.05, 4096, archiveCacheDirectory);
        lock (_sync)
        {
            if (_disposed)
            {
                dictionary.Dispose();
                throw new ObjectDisposedException("SqliteDictionaryManager");
            }

            // Each delta is first matched on game id, when the new database has a non-blank one,
            // then on full path. The first entry that matches either rule is disposed and replaced
            // in place, so at most one existing delta is swapped out per call.
            for (var i = 0; i < _deltaDictionaries.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(dictionary.GameId) && string.Equals(_deltaDictionaries[i].GameId, dictionary.GameId, StringComparison.OrdinalIgnoreCase))
                {
                    _deltaDictionaries[i].Dispose();
                    _deltaDictionaries[i] = dictionary;
                    return dictionary;
                }

                if (string.Equals(_deltaDictionaries[i].DatabasePath, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    _deltaDictionaries[i].Dispose();
                    _deltaDictionaries[i] = dictionary;
                    return dictionary;
                }
            }

            _deltaDictionaries.Add(dictionary);
            return dictionary;
        }
    }

    public void ClearDelta()
    {
        lock (_sync)
        {
            foreach (var item in _deltaDictionaries)
            {
                item.Dispose();
            }

            _deltaDictionaries.Clear();
        }
    }

    /// <summary>
    /// Same as LookupAll with no game id.
    /// </summary>
    public DictionaryLookupResult Lookup(string query)
    {
        return LookupAll(query, null);
    }

    /// <summary>
    /// Reports true when any non-empty primary database fits the requested game. A database fits
    /// when no usable id was given, when its own id counts as ignored, or when the ids match
    /// ignoring case after trimming. Otherwise it falls back to the fuzzy index, which must hold at
    /// least 500 entries.
    /// </summary>
    public bool Contains(string gameId)
    {
        // A null text means no game filter for the loop below.
        var text = KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim();
        lock (_sync)
        {
            for (var i = 0; i < _sqliteDictionaries.Count; i++)
            {
                var dictionary = _sqliteDictionaries[i];
                if (dictionary.EntryCount > 0 && (text == null || KnownGameCatalog.IsIgnoredTitle(dictionary.GameId) || string.Equals(dictionary.GameId, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return _fuzzyIndex.EntryCount >= 500;
        }
    }

    /// <summary>
    /// Tries the primaries with LookupNormalized, then the deltas, then the fuzzy index, returning
    /// the first Found result. Ambiguous results are not kept, so any miss returns a plain
    /// MissResult.
    /// </summary>
    public DictionaryLookupResult LookupFirstMatch(string query, string gameId = null)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return DictionaryLookupResult.MissResult("Empty query");
        }

        SqliteDictionary[] array;
        SqliteDictionary[] array2;
        using var held = _sync.EnterScope();
        // Snapshots of the lists are iterated while the lock is still held by the scope above.
        array = ((_sqliteDictionaries.Count != 0) ? _sqliteDictionaries.ToArray() : Array.Empty<SqliteDictionary>());
        array2 = ((_deltaDictionaries.Count != 0) ? _deltaDictionaries.ToArray() : Array.Empty<SqliteDictionary>());

        var text = KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim();
        for (var j = 0; j < array.Length; j++)
        {
            var dictionary = array[j];
            if (text != null && !KnownGameCatalog.IsIgnoredTitle(dictionary.GameId) && !string.Equals(dictionary.GameId, text, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var result = dictionary.LookupNormalized(query);
            if (result.Status == DictionaryLookupStatus.Found)
            {
                if (!string.IsNullOrWhiteSpace(result.SourceGameId))
                {
                    return result;
                }

                // Results that carry no source game id are stamped with the id of the database
                // that answered.
                return result with { SourceGameId = dictionary.GameId };
            }
        }

        if (array2.Length > 0)
        {
            // Deltas follow the first primary's game id when any primary is open, otherwise the
            // requested id. When that id is blank, every delta is tried.
            var text2 = ((array.Length != 0) ? array[0].GameId : text);
            for (var k = 0; k < array2.Length; k++)
            {
                var delta = array2[k];
                if (!string.IsNullOrWhiteSpace(text2) && !string.Equals(delta.GameId, text2, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var result2 = delta.LookupNormalized(query);
                if (result2.Status == DictionaryLookupStatus.Found)
                {
                    // Found delta results get a "delta." prefix on Method unless it is already
                    // there, so "exact" becomes "delta.exact". The source game id falls back to
                    // the delta's own id.
                    var text3 = (result2.Method.StartsWith("delta.", StringComparison.OrdinalIgnoreCase) ? result2.Method : ("delta." + result2.Method));
                    var text4 = (string.IsNullOrWhiteSpace(result2.SourceGameId) ? delta.GameId : result2.SourceGameId);
                    return result2 with { Method = text3, SourceGameId = text4 };
                }
            }
        }

        // The fuzzy index is consulted only once it holds 500 or more entries; LookupAll uses it
        // as soon as it has any.
        if (_fuzzyIndex.EntryCount >= 500)
        {
            var result3 = _fuzzyIndex.Lookup(query);
            if (result3.Status == DictionaryLookupStatus.Found)
            {
                return result3;
            }
        }

        return DictionaryLookupResult.MissResult("No dictionary database contains the query");
    }

    /// <summary>
    /// Searches primary databases only, with LookupSegmented, using the same game filter as the
    /// other lookups; deltas and the fuzzy index are skipped.
    /// </summary>
    public DictionaryLookupResult LookupSqliteOnly(string query, string gameId = null)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return DictionaryLookupResult.MissResult("Empty query");
        }

        SqliteDictionary[] array;
        using var held = _sync.EnterScope();
        array = ((_sqliteDictionaries.Count != 0) ? _sqliteDictionaries.ToArray() : Array.Empty<SqliteDictionary>());

        var text = KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim();
        for (var j = 0; j < array.Length; j++)
        {
            var dictionary = array[j];
            if (text != null && !KnownGameCatalog.IsIgnoredTitle(dictionary.GameId) && !string.Equals(dictionary.GameId, text, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var result = dictionary.LookupSegmented(query);
            if (result.Status == DictionaryLookupStatus.Found)
            {
                if (!string.IsNullOrWhiteSpace(result.SourceGameId))
                {
                    return result;
                }

                return result with { SourceGameId = dictionary.GameId };
            }
        }

        return DictionaryLookupResult.MissResult("No primary dictionary database contains the query");
    }

    /// <summary>
    /// Runs the full LookupAll pass first. Only when that misses does it query the matching
    /// primaries again with LookupWithVariants. If the retry also misses, the first pass's result
    /// is returned, so an Ambiguous result from LookupAll survives.
    /// </summary>
    public DictionaryLookupResult LookupWithSqliteRetry(string query, string gameId = null)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return DictionaryLookupResult.MissResult("Empty query");
        }

        var dictionaryLookupResult = LookupAll(query, gameId);
        if (dictionaryLookupResult.Status == DictionaryLookupStatus.Found)
        {
            return dictionaryLookupResult;
        }

        SqliteDictionary[] array;
        // LookupAll has already released the lock, so it is taken again here and the lists are
        // snapshotted afresh.
        using var held = _sync.EnterScope();
        array = ((_sqliteDictionaries.Count != 0) ? _sqliteDictionaries.ToArray() : Array.Empty<SqliteDictionary>());

        var text = KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim();
        for (var j = 0; j < array.Length; j++)
        {
            var dictionary = array[j];
            if (text != null && !KnownGameCatalog.IsIgnoredTitle(dictionary.GameId) && !string.Equals(dictionary.GameId, text, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var result = dictionary.LookupWithVariants(query);
            if (result.Status == DictionaryLookupStatus.Found)
            {
                if (!string.IsNullOrWhiteSpace(result.SourceGameId))
                {
                    return result;
                }

                return result with { SourceGameId = dictionary.GameId };
            }
        }

        return dictionaryLookupResult;
    }

    /// <summary>
    /// Found wins immediately. Otherwise the first Ambiguous result seen across primaries, deltas
    /// and the fuzzy index, in that order, is returned in place of a miss.
    /// </summary>
    public DictionaryLookupResult LookupAll(string query, string gameId)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return DictionaryLookupResult.MissResult("Empty query");
        }

        DictionaryLookupResult dictionaryLookupResult = null;
        SqliteDictionary[] array;
        SqliteDictionary[] array2;
        using var held = _sync.EnterScope();
        array = ((_sqliteDictionaries.Count != 0) ? _sqliteDictionaries.ToArray() : Array.Empty<SqliteDictionary>());
        array2 = ((_deltaDictionaries.Count != 0) ? _deltaDictionaries.ToArray() : Array.Empty<SqliteDictionary>());

        var text = (KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim());
        for (var j = 0; j < array.Length; j++)
        {
            var dictionary = array[j];
            // Primaries for a different game are not skipped here. They are queried through
            // LookupLenient, while matching or unfiltered ones use Lookup.
            var result = ((text != null && !KnownGameCatalog.IsIgnoredTitle(dictionary.GameId) && !string.Equals(dictionary.GameId, text, StringComparison.OrdinalIgnoreCase)) ? dictionary.LookupLenient(query) : dictionary.Lookup(query));
            if (result.Status == DictionaryLookupStatus.Found)
            {
                if (!string.IsNullOrWhiteSpace(result.SourceGameId))
                {
                    return result;
                }

                return result with { SourceGameId = dictionary.GameId };
            }

            if (result.Status == DictionaryLookupStatus.Ambiguous && dictionaryLookupResult == null)
            {
                dictionaryLookupResult = result;
            }
        }

        if (array2.Length > 0)
        {
            var text2 = ((array.Length != 0) ? array[0].GameId : (KnownGameCatalog.IsIgnoredTitle(gameId) ? null : gameId.Trim()));
            for (var k = 0; k < array2.Length; k++)
            {
                var delta = array2[k];
                if (!string.IsNullOrWhiteSpace(text2) && !string.Equals(delta.GameId, text2, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var result2 = delta.Lookup(query);
                if (result2.Status == DictionaryLookupStatus.Found)
                {
                    var text3 = (result2.Method.StartsWith("delta.", StringComparison.OrdinalIgnoreCase) ? result2.Method : ("delta." + result2.Method));
                    var text4 = (string.IsNullOrWhiteSpace(result2.SourceGameId) ? delta.GameId : result2.SourceGameId);
                    return result2 with { Method = text3, SourceGameId = text4 };
                }

                if (result2.Status == DictionaryLookupStatus.Ambiguous && dictionaryLookupResult == null)
                {
                    dictionaryLookupResult = result2;
                }
            }
        }

        // Any non-empty fuzzy index is queried here, with no 500-entry minimum.
        if (_fuzzyIndex.EntryCount > 0)
        {
            var result3 = _fuzzyIndex.Lookup(query);
            if (result3.Status == DictionaryLookupStatus.Found)
            {
                return result3;
            }

            if (result3.Status == DictionaryLookupStatus.Ambiguous && dictionaryLookupResult == null)
            {
                dictionaryLookupResult = result3;
            }
        }

        return dictionaryLookupResult ?? DictionaryLookupResult.MissResult("No dictionary database contains the query");
    }

    /// <summary>
    /// Safe to call more than once: later calls return at the _disposed check. Lookups made
    /// afterwards see empty SQLite lists and reach only the fuzzy index.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var item in _sqliteDictionaries)
            {
                item.Dispose();
            }

            _sqliteDictionaries.Clear();
            foreach (var item2 in _deltaDictionaries)
            {
                item2.Dispose();
            }

            _deltaDictionaries.Clear();
        }
    }
}
