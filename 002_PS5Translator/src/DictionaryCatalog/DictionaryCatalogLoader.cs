/*
 * Builds a sorted catalog of dictionary files found in a set of folders and finds entries in it by
 * game id or name. ScanFolders enumerates each folder in four pattern groups, drops later-group
 * files already covered by a primary or secondary file, turns each remaining file into an entry
 * through ReadEntry, and sorts the list with CompareEntries. ReadEntry starts from a key that
 * DeriveGameKey derives from the file name. It then replaces the id, title and count with metadata
 * from SQLite for catalog-extension files, or from HpakFile or JSON lines for other files, and
 * builds the shown title with ResolveTitle. FindEntry matches a query against entry ids at several
 * levels of normalization and prefers a Primary match.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using App;
using Microsoft.Data.Sqlite;
using PronounGuides;
using PS5Translator.Core.Dictionary;
using Support;

namespace DictionaryCatalog;

public static partial class DictionaryCatalogLoader
{
    /// <summary>
    /// DeriveGameKey strips these from the end of a file stem, one per pass. It takes the first
    /// match in array order and then restarts, so when several entries match the same stem, their
    /// order here decides which one is removed first.
    /// </summary>
    private static readonly string[] KnownNameSuffixes =
    [
        HashHelper.LookupString(5622, 125474, 20, -909204651),
        HashHelper.LookupString(5623, 125494, 20, -1758701143),
        HashHelper.LookupString(5624, 125514, 11, -744396019),
        HashHelper.LookupString(5625, 125525, 11, -539850047),
        HashHelper.LookupString(5626, 125536, 9, -453854349),
        HashHelper.LookupString(5627, 125545, 9, -245267959),
        HashHelper.LookupString(5628, 125554, 6, -523367781),
        HashHelper.LookupString(5629, 125560, 6, -196808651),
        HashHelper.LookupString(5630, 125566, 6, -976411667),
        HashHelper.LookupString(5631, 125572, 6, -1736736785),
        HashHelper.LookupString(5632, 125578, 5, -1026807305),
        HashHelper.LookupString(5633, 125583, 5, -770684687),
        HashHelper.LookupString(5634, 125588, 3, -575254409),
        HashHelper.LookupString(5635, 125591, 3, -482667853),
        HashHelper.LookupString(5636, 125594, 3, -1564853821),
        HashHelper.LookupString(5637, 125597, 3, -1918411951),
    ];

    /// <summary>
    /// Case-insensitive map from a trimmed game id to a display title. ResolveTitle consults it
    /// only when no metadata title exists. Several keys map to the same title.
    /// </summary>
    private static readonly Dictionary<string, string> _builtInNames = new(StringComparer.OrdinalIgnoreCase)
    {
        [HashHelper.LookupString(1748, 51453, 4, -470509121)] = HashHelper.LookupString(5638, 125600, 19, -1486476775),
        [HashHelper.LookupString(5639, 125619, 5, -864778145)] = HashHelper.LookupString(5638, 125600, 19, -1486476775),
        [HashHelper.LookupString(5640, 125624, 4, -381263431)] = HashHelper.LookupString(5641, 125628, 18, -1339389917),
        [HashHelper.LookupString(5642, 125646, 4, -165398237)] = HashHelper.LookupString(5641, 125628, 18, -1339389917),
        [HashHelper.LookupString(5643, 125650, 4, -1129323867)] = HashHelper.LookupString(5644, 125654, 21, -1934629567),
        [HashHelper.LookupString(3189, 80816, 10, -789838137)] = HashHelper.LookupString(5645, 125675, 10, -868455545),
        [HashHelper.LookupString(5646, 125685, 9, -930026935)] = HashHelper.LookupString(5647, 125694, 10, -1952271995),
        [HashHelper.LookupString(5648, 125704, 10, -1112810317)] = HashHelper.LookupString(5647, 125694, 10, -1952271995),
        [HashHelper.LookupString(5649, 125714, 8, -706439687)] = HashHelper.LookupString(5650, 125722, 13, -1256673625),
        [HashHelper.LookupString(5651, 125735, 13, -1329109959)] = HashHelper.LookupString(5652, 125748, 14, -1215546917),
        [HashHelper.LookupString(5653, 125762, 3, -291074433)] = HashHelper.LookupString(5654, 125765, 10, -1879806531),
        [HashHelper.LookupString(5655, 125775, 4, -1043868955)] = HashHelper.LookupString(5656, 125779, 20, -1845307147),
        [HashHelper.LookupString(5657, 125799, 4, -1872039647)] = HashHelper.LookupString(5658, 125803, 14, -1652618783),
        [HashHelper.LookupString(5659, 125817, 5, -769623607)] = HashHelper.LookupString(5660, 125822, 22, -429779045),
        [HashHelper.LookupString(5661, 125844, 4, -1665930675)] = HashHelper.LookupString(5662, 125848, 24, -1407348787),
        [HashHelper.LookupString(5663, 125872, 10, -2014854959)] = HashHelper.LookupString(5664, 125882, 25, -462051827),
        [HashHelper.LookupString(3214, 81075, 4, -328799523)] = HashHelper.LookupString(5665, 125907, 17, -528368933),
        [HashHelper.LookupString(5666, 125924, 15, -1392666809)] = HashHelper.LookupString(5667, 125939, 17, -1894000153),
        [HashHelper.LookupString(5668, 125956, 10, -488395451)] = HashHelper.LookupString(5669, 125966, 21, -1835623049),
    };

    /// <summary>
    /// Files are deduplicated across all folders by full path and also by bare file name. The first
    /// folder listing a given file name wins, and later files with that name are ignored even if
    /// they sit in other folders. Files that fail to read are dropped silently.
    /// </summary>
    public static IReadOnlyList<DictionaryCatalogEntry> ScanFolders(
        IEnumerable<string> folders,
        string? archiveCacheDirectory = null)
    {
        var list = new List<DictionaryCatalogEntry>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            // Null, blank or missing folders are skipped rather than raising an error.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                continue;

            var fullFolder = Path.GetFullPath(folder);
            var primaryPaths = Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5607, 125260, 8, -1492215299))
                .Concat(Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5608, 125268, 5, -2050080409)))
                .ToList();
            // Base names come from CacheFiles.GetPackBaseName and are used to suppress the other
            // forms of the same pack in the later groups.
            var primaryBaseNames = new HashSet<string>(
                primaryPaths.Select(CacheFiles.GetPackBaseName),
                StringComparer.OrdinalIgnoreCase);

            // A secondary file is dropped when a primary file in the same folder shares its pack
            // base name.
            var secondaryPaths = Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5609, 125273, 4, -367714121))
                .Concat(Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5610, 125277, 8, -827374415)))
                .Where(p => !primaryBaseNames.Contains(CacheFiles.GetPackBaseName(p)))
                .ToList();
            // This set holds full secondary paths, not base names, which is what the packed-path
            // filter below compares against.
            var secondaryBaseNames = new HashSet<string>(
                secondaryPaths,
                StringComparer.OrdinalIgnoreCase);

            // A packed file is dropped when cutting its last three characters yields an existing
            // secondary path, or when its base name matches a primary file.
            var packedPaths = Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5611, 125285, 7, -798866773))
                .Concat(Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5612, 125292, 11, -817853889)))
                .Where(p => !secondaryBaseNames.Contains(p.Substring(0, p.Length - 3))
                         && !primaryBaseNames.Contains(CacheFiles.GetPackBaseName(p)));

            // Files in this last group get no filtering here and rely only on the path and
            // file-name checks in the loop.
            var otherPaths = Directory.EnumerateFiles(fullFolder, HashHelper.LookupString(5613, 125303, 7, -1224665063));

            // Group order matters: the first file to claim a path or file name is kept, so primary
            // files take precedence over later groups.
            var paths = primaryPaths
                .Concat(secondaryPaths)
                .Concat(packedPaths)
                .Concat(otherPaths);

            foreach (var path in paths)
            {
                string fullPath = Path.GetFullPath(path);
                string fileName = Path.GetFileName(fullPath);

                // If two patterns match the same file, the repeat is caught by the path check. The
                // file-name set is only updated when the path is new.
                if (!seenPaths.Add(fullPath) || !seenFileNames.Add(fileName))
                    continue;

                // The file name is already recorded before ReadEntry runs, so a failed read still
                // blocks a same-named file in a later folder.
                try { list.Add(ReadEntry(fullPath, archiveCacheDirectory)); }
                catch { /* skip unreadable files */ }
            }
        }

        list.Sort(CompareEntries);

        return list;
    }

    /// <summary>
    /// Kind is always Primary or Secondary here, never Unknown. A missing file yields size 0. Each
    /// metadata field starts from a default: the id from the file name, the title as null, the
    /// count as null. A field is replaced only when the metadata source supplies a non-blank value.
    /// </summary>
    public static DictionaryCatalogEntry ReadEntry(
        string path,
        string? archiveCacheDirectory = null)
    {
        string fullPath = Path.GetFullPath(path);
        string fileName = Path.GetFileName(fullPath);
        long size = File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0;

        bool isCatalogFile = HasCatalogExtension(fullPath);
        DictionaryFileKind kind = isCatalogFile ? DictionaryFileKind.Primary : DictionaryFileKind.Secondary;
        string gameId = DeriveGameKey(fullPath);
        string? gameTitle = null;
        int? entryCount = null;

        if (isCatalogFile)
        {
            string? cachedPath = CacheFiles.ResolveCachedPath(fullPath, archiveCacheDirectory);
            if (!string.IsNullOrWhiteSpace(cachedPath))
            {
                // The cached-copy flag tells ReadSqliteMetadata whether the resolved path differs
                // from the original, which changes how it picks the key.
                bool isCachedCopy = !string.Equals(cachedPath, fullPath, StringComparison.OrdinalIgnoreCase);
                ReadSqliteMetadata(cachedPath, isCachedCopy, out string? sqliteGameId, out string? sqliteTitle, out int? sqliteCount);
                if (!string.IsNullOrWhiteSpace(sqliteGameId))
                    gameId = sqliteGameId.Trim();
                if (!string.IsNullOrWhiteSpace(sqliteTitle))
                    gameTitle = sqliteTitle.Trim();
                // The SQLite count is assigned even when it is null, unlike the HpakFile branch,
                // which keeps only positive counts.
                entryCount = sqliteCount;
            }
        }
        else
        {
            var meta = HpakFile.ReadMetadata(fullPath);
            if (meta != null)
            {
                if (!string.IsNullOrWhiteSpace(meta.GameId))
                    gameId = meta.GameId.Trim();
                if (!string.IsNullOrWhiteSpace(meta.GameTitle))
                    gameTitle = meta.GameTitle.Trim();
                if (meta.EntryCount > 0)
                    entryCount = meta.EntryCount;
            }
            else
            {
                // When HpakFile returns no metadata, the id can still come from the first few JSON
                // lines of the file.
                string? aggregateGameId = ReadGameIdFromAggregateMetadata(fullPath);
                if (!string.IsNullOrWhiteSpace(aggregateGameId))
                    gameId = aggregateGameId.Trim();
            }
        }

        string displayTitle = ResolveTitle(gameId, gameTitle, fileName);
        return new DictionaryCatalogEntry(fullPath, fileName, gameId, displayTitle, kind, entryCount, size);
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot and only sees the last extension. A name matching
    /// none of the four looked-up extensions can still qualify when CacheFiles.IsEncodedPack
    /// accepts it.
    /// </summary>
    public static bool HasCatalogExtension(string path)
    {
        string ext = Path.GetExtension(path);
        if (ext.Equals(HashHelper.LookupString(399, 8148, 4, -107210621), StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(HashHelper.LookupString(397, 8139, 3, -1208335647), StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(HashHelper.LookupString(400, 8152, 7, -1291730887), StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(HashHelper.LookupString(5614, 125310, 8, -404710313), StringComparison.OrdinalIgnoreCase))
            return true;
        return CacheFiles.IsEncodedPack(path);
    }

    /// <summary>
    /// Uses EndsWith on the whole path, so suffixes spanning more than one dot-separated part can
    /// match. A null or blank path returns false.
    /// </summary>
    public static bool HasKnownFileSuffix(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        return path.EndsWith(HashHelper.LookupString(395, 8125, 7, -354229367), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(401, 8159, 10, -1275892333), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(5614, 125310, 8, -404710313), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(399, 8148, 4, -107210621), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(397, 8139, 3, -1208335647), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(400, 8152, 7, -1291730887), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(398, 8142, 6, -402455885), StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(HashHelper.LookupString(402, 8169, 6, -59870867), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The stem is the pack base name, trimmed. Each pass removes the first matching suffix plus
    /// any trailing underscores, hyphens or spaces, then restarts; the loop ends after a pass
    /// removes nothing. For example, if "abc" were in the list, "Game_abc" would become "Game" and
    /// then "game". A blank stem gives the looked-up fallback key.
    /// </summary>
    public static string DeriveGameKey(string path)
    {
        string stem = CacheFiles.GetPackBaseName(path).Trim();
        if (string.IsNullOrWhiteSpace(stem))
            return HashHelper.LookupString(1265, 38624, 7, -430157085);

        bool stripped = true;
        while (stripped)
        {
            stripped = false;
            foreach (var suffix in KnownNameSuffixes)
            {
                // The strict length check stops a stem that equals a suffix from being stripped by
                // that suffix.
                if (stem.Length > suffix.Length && stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    stem = stem.Substring(0, stem.Length - suffix.Length).TrimEnd('_', '-', ' ');
                    stripped = true;
                    break;
                }
            }
        }

        // Trimming separators can still empty the stem, so the fallback is checked again.
        if (string.IsNullOrWhiteSpace(stem))
            return HashHelper.LookupString(1265, 38624, 7, -430157085);

        return stem.ToLowerInvariant();
    }

    /// <summary>
    /// Sources are tried in order: a non-blank metadata title, then the built-in name for the
    /// trimmed id. Next comes the id itself, unless it is blank or equals the unknown key;
    /// otherwise it falls back to the file's base name. Underscores and hyphens become spaces and
    /// the result is title-cased, so "my_game-two" becomes "My Game Two". An empty result gives the
    /// looked-up default title.
    /// </summary>
    public static string ResolveTitle(string gameId, string? metaTitle = null, string? fileName = null)
    {
        if (!string.IsNullOrWhiteSpace(metaTitle))
            return metaTitle.Trim();

        if (!string.IsNullOrWhiteSpace(gameId) && _builtInNames.TryGetValue(gameId.Trim(), out string? knownName))
            return knownName;

        string unknownKey = HashHelper.LookupString(1265, 38624, 7, -430157085);
        // If fileName is null, the base name is taken from the unknown key itself.
        string name = (!string.IsNullOrWhiteSpace(gameId) && !gameId.Equals(unknownKey, StringComparison.OrdinalIgnoreCase)
                ? gameId
                : CacheFiles.GetPackBaseName(fileName ?? unknownKey))
            .Replace('_', ' ')
            .Replace('-', ' ')
            .Trim();

        if (string.IsNullOrWhiteSpace(name))
            return HashHelper.LookupString(5615, 125318, 12, -1321417631);

        // Lowercasing first makes ToTitleCase capitalize all-uppercase words as well, because it
        // leaves words that are entirely uppercase unchanged.
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());
    }

    /// <summary>
    /// Entries whose file name contains the looked-up marker sort after all others. Within each
    /// group, Primary comes before other kinds, then entries are ordered by display name, ignoring
    /// case.
    /// </summary>
    private static int CompareEntries(DictionaryCatalogEntry a, DictionaryCatalogEntry b)
    {
        bool aUuid = a.FileName.Contains(HashHelper.LookupString(5616, 125330, 8, -1788212893), StringComparison.OrdinalIgnoreCase);
        bool bUuid = b.FileName.Contains(HashHelper.LookupString(5616, 125330, 8, -1788212893), StringComparison.OrdinalIgnoreCase);
        if (aUuid != bUuid) return aUuid ? 1 : -1;
        if (a.Kind != b.Kind) return a.Kind == DictionaryFileKind.Primary ? -1 : 1;
        return StringComparer.OrdinalIgnoreCase.Compare(a.DisplayName, b.DisplayName);
    }

    /// <summary>
    /// Every out value starts as null and is set only from matching rows. If an exception occurs
    /// partway, values already read are kept and the exception is swallowed.
    /// </summary>
    private static void ReadSqliteMetadata(
        string dbPath,
        bool isCachedCopy,
        out string? gameId,
        out string? title,
        out int? entryCount)
    {
        gameId = null;
        title = null;
        entryCount = null;

        byte[]? key = null;
        try
        {
            // A key is only prepared when the file is not plain SQLite. A cached copy with the
            // first catalog extension uses the derived storage key. Otherwise pack key 0 is passed
            // through PayloadCipher.DecryptHeader, and its raw bytes are zeroed right away.
            if (!SqliteHelper.IsSqliteFile(dbPath))
            {
                if (isCachedCopy && dbPath.EndsWith(HashHelper.LookupString(399, 8148, 4, -107210621), StringComparison.OrdinalIgnoreCase))
                {
                    key = EntitlementManager.DeriveStorageKey();
                }
                else
                {
                    if (EntitlementManager.TryGetPackKey(0, out byte[] keyBytes, null))
                    {
                        key = PayloadCipher.DecryptHeader(keyBytes);
                        CryptographicOperations.ZeroMemory(keyBytes);
                    }
                }
            }

            // With no key, an empty span is passed, so plain databases open without one.
            using var conn = SqliteHelper.OpenConnection(
                dbPath,
                SqliteOpenMode.ReadOnly,
                key == null ? ReadOnlySpan<byte>.Empty : key);

            using (var probe = conn.CreateCommand())
            {
                probe.CommandText = HashHelper.LookupString(5617, 125338, 71, -1805451219);
                // A null scalar from the probe query ends the scrape before any rows are read,
                // leaving all outputs null.
                if (probe.ExecuteScalar() == null)
                    return;
            }

            using var rowCmd = conn.CreateCommand();
            rowCmd.CommandText = HashHelper.LookupString(5618, 125409, 28, -1362514581);

            using var reader = rowCmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows with a null name or value are skipped. For each field, a later row
                // overwrites an earlier one.
                if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;

                string param = reader.GetString(0);
                string value = reader.GetString(1);

                if (param.Equals(HashHelper.LookupString(4807, 110338, 5, -1293651029), StringComparison.OrdinalIgnoreCase)
                    || param.Equals(HashHelper.LookupString(5619, 125437, 10, -983926917), StringComparison.OrdinalIgnoreCase))
                    title = value;
                else if (param.Equals(HashHelper.LookupString(2218, 56666, 7, -1975644567), StringComparison.OrdinalIgnoreCase))
                    gameId = value;
                else if (param.Equals(HashHelper.LookupString(5621, 125463, 11, -785286751), StringComparison.OrdinalIgnoreCase)
                         && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    entryCount = n;
                else if (param.Equals(HashHelper.LookupString(5620, 125447, 16, -1885327571), StringComparison.OrdinalIgnoreCase)
                         && !entryCount.HasValue
                         && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fallbackCount))
                    entryCount = fallbackCount;
            }
        }
        catch
        {
            // best-effort metadata scrape
        }
        finally
        {
            // The key is zeroed in every outcome, including the early return and the swallowed
            // exception.
            if (key != null)
                CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Reads at most five non-blank lines, each parsed as a separate JSON document, and returns the
    /// first non-blank string value of the looked-up property. Blank lines do not count toward the
    /// five. Non-object lines are skipped, but any read or parse error ends the search with null.
    /// </summary>
    private static string? ReadGameIdFromAggregateMetadata(string path)
    {
        try
        {
            using var stream = new StreamReader(path);
            int linesRead = 0;
            while (linesRead < 5)
            {
                string? line = stream.ReadLine();
                if (line == null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                linesRead++;

                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                if (root.TryGetProperty(HashHelper.LookupString(2218, 56666, 7, -1975644567), out var gt)
                    && gt.ValueKind == JsonValueKind.String)
                {
                    string? value = gt.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The query is first normalized by KnownGameCatalog. If that fails, the trimmed input is used
    /// instead. Ignored titles and blank input return null.
    /// </summary>
    public static DictionaryCatalogEntry? FindEntry(
        IEnumerable<DictionaryCatalogEntry> catalog,
        string? gameIdOrName)
    {
        if (string.IsNullOrWhiteSpace(gameIdOrName)) return null;

        string query;
        if (KnownGameCatalog.TryNormalizeInput(gameIdOrName, out var gameKey, out _, out _))
        {
            query = gameKey;
        }
        else
        {
            query = gameIdOrName.Trim();
        }
        if (KnownGameCatalog.IsIgnoredTitle(query)) return null;

        string queryNorm = NormalizeDictId(query);

        DictionaryCatalogEntry? firstMatch = null;

        foreach (var entry in catalog)
        {
            // Unknown-kind entries and entries without a path can never be returned.
            if (entry.Kind == DictionaryFileKind.Unknown) continue;
            if (string.IsNullOrWhiteSpace(entry.FilePath)) continue;

            // Three match levels are tried in turn: the raw id equals the query, the id normalized
            // by KnownGameCatalog equals the query, and NormalizeDictId forms are equal. The last
            // level applies only when the normalized query has at least three characters, which
            // keeps very short queries from matching loosely.
            bool isExactMatch = string.Equals(entry.GameId, query, StringComparison.OrdinalIgnoreCase);
            if (!isExactMatch
                && KnownGameCatalog.TryNormalizeInput(entry.GameId, out var entryNorm, out _, out _))
            {
                isExactMatch = string.Equals(entryNorm, query, StringComparison.OrdinalIgnoreCase);
            }

            if (!isExactMatch && queryNorm.Length >= 3)
            {
                isExactMatch = string.Equals(NormalizeDictId(entry.GameId), queryNorm, StringComparison.OrdinalIgnoreCase);
            }

            if (!isExactMatch)
                continue;

            // A Primary match returns at once. Otherwise the first match in catalog order is kept
            // as the result.
            if (entry.Kind == DictionaryFileKind.Primary)
                return entry;

            firstMatch ??= entry;
        }

        return firstMatch;
    }
}
