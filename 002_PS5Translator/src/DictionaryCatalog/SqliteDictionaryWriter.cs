using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using Microsoft.Data.Sqlite;

namespace DictionaryCatalog;

/// <summary>Build SQLite dictionaries and <c>.hpak</c> archives from JSONL entries or SQLite translation caches.</summary>
public static class SqliteDictionaryWriter
{
    /// <summary>
    /// Hashes the UTF-8 bytes of a key with SHA-256 and returns the first eight bytes
    /// as a little-endian integer.
    /// </summary>
    public static long ComputeKeyHash(string normalizedKey)
    {
        // UTF-8 needs at most (length + 1) * 3 bytes. Up to 340 characters (1023 bytes) the key is
        // encoded on the stack; longer keys fall back to a heap array. A null key throws on
        // Length.
        int z = Encoding.UTF8.GetMaxByteCount(normalizedKey.Length);
        Span<byte> span = stackalloc byte[32];
        if (z <= 1024)
        {
            Span<byte> by = stackalloc byte[z];
            int ch = Encoding.UTF8.GetBytes(normalizedKey, by);
            SHA256.HashData(by.Slice(0, ch), span);
        }
        else
        {
            SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey), span);
        }
        // Only the first 8 of the 32 hash bytes are used, so the result can be negative, and
        // different keys can share a value.
        return BinaryPrimitives.ReadInt64LittleEndian(span);
    }

    /// <summary>Build an unencrypted SQLite dictionary from a JSON-lines file.</summary>
    public static SqliteDictionaryBuildResult BuildFromPath(
        string sourcePath,
        string outputPath,
        string gameId = "default",
        bool normalize = false)
    {
        using FileStream ch = File.OpenRead(sourcePath);
        // The entry sequence is lazy but is fully consumed inside the call, before the stream is
        // disposed.
        return BuildFromEntries(ReadJsonLines(ch), outputPath, gameId, normalize);
    }

    /// <summary>Build a SQLite dictionary with row-level encryption from a JSON-lines file.</summary>
    public static SqliteDictionaryBuildResult BuildPackFromPath(
        string sourcePath,
        string outputPath,
        ReadOnlySpan<byte> packDek32,
        string gameId = "default",
        string? gameTitle = null,
        int packTier = 0,
        bool normalize = false)
    {
        using FileStream cw = File.OpenRead(sourcePath);
        return BuildPackFromEntries(ReadJsonLines(cw), outputPath, packDek32, gameId, gameTitle, packTier, normalize);
    }

    /// <summary>
    /// Convert a complete SQLite dictionary cache into a SQLite dictionary with
    /// row-level encryption. <paramref name="packDek32"/> must be 32 bytes.
    /// When the output path is <c>.hpak</c> or <c>.hpak.gz</c>, the database is
    /// written to a temporary file and then sealed into an encrypted archive.
    /// </summary>
    public static SqliteDictionaryBuildResult BuildPackFromSqlite(
        string sourcePath,
        string outputPath,
        ReadOnlySpan<byte> packDek32,
        string? gameIdOverride = null,
        string? gameTitleOverride = null,
        int packTier = 0)
    {
        HpakHeaderMetadata hpakHeaderMetadata = default;
        SqliteDictionaryBuildResult result = default;
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (packDek32.Length != 32)
            throw new ArgumentException("packDek32 must be 32 bytes.", nameof(packDek32));
        using SqliteConnection by = SqliteHelper.OpenConnection(
            CacheFiles.ResolveCachedFile(sourcePath, null),
            SqliteOpenMode.ReadOnly,
            default);

        // --- Pre-load metadata dictionary with case-insensitive keys ---
        Dictionary<string, string> ch = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand probe = by.CreateCommand())
        {
            probe.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='translation_metadata'";
            // The metadata table is optional. When it is absent, every value falls back to an
            // override or a derived value.
            if (probe.ExecuteScalar() != null)
            {
                using SqliteCommand cw = by.CreateCommand();
                cw.CommandText = "SELECT key, value FROM translation_metadata";
                using SqliteDataReader sqliteDataReader = cw.ExecuteReader();
                while (sqliteDataReader.Read())
                {
                    if (!sqliteDataReader.IsDBNull(0) && !sqliteDataReader.IsDBNull(1))
                        ch[sqliteDataReader.GetString(0)] = sqliteDataReader.GetString(1);
                }
            }
        }
        // Precedence is the explicit override, then the stored game_id, then a key derived from
        // the source path. The same order applies to the title below.
        string text = (string.IsNullOrWhiteSpace(gameIdOverride) ? (ch.TryGetValue("game_id", out string? do2) && !string.IsNullOrWhiteSpace(do2) ? do2.Trim() : DictionaryCatalogLoader.DeriveGameKey(sourcePath)) : gameIdOverride.Trim());
        string gameTitle = (string.IsNullOrWhiteSpace(gameTitleOverride) ? (ch.TryGetValue("game_title", out string? en) && !string.IsNullOrWhiteSpace(en) ? en.Trim() : DictionaryCatalogLoader.ResolveTitle(text, null, null)) : gameTitleOverride.Trim());
        bool flag = outputPath.EndsWith(".hpak", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".hpak.gz", StringComparison.OrdinalIgnoreCase);
        string path = Path.GetFullPath(outputPath);
        string directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        // Archive output is staged in a uniquely named temporary database and sealed afterwards.
        // Any other output is written in place.
        string text2 = (flag ? Path.Combine(Path.GetTempPath(), $"ps5_hpak_{Guid.NewGuid():N}.sqlite") : path);
        // The first array is the connection's open key and is also handed to the archive writer.
        // The other two are used per row.
        byte[] array = PayloadCipher.DecryptHeader(packDek32);
        byte[] array2 = PayloadCipher.DecryptSignature(packDek32);
        byte[] array3 = PayloadCipher.DecryptTrailer(packDek32);
        int pairCount = 0;
        int num = 0;
        int entryCount = 0;
        try
        {
            // Any existing file at the target is removed so the new database starts empty.
            if (File.Exists(text2))
            {
                File.Delete(text2);
            }
            using (SqliteConnection target = SqliteHelper.OpenConnection(text2, SqliteOpenMode.ReadWriteCreate, array))
            {
                CreateSchema(target);
                using (SqliteTransaction sqliteTransaction = target.BeginTransaction())
                {
                    SqliteCommand command;
                    SqliteParameter sqliteParameter;
                    SqliteParameter sqliteParameter2;
                    SqliteParameter sqliteParameter3;
                    SqliteParameter sqliteParameter4;
                    SqliteParameter sqliteParameter5;
                    SqliteParameter sqliteParameter6;
                    SqliteParameter sqliteParameter7;
                    command = CreateEntryCommand(target, sqliteTransaction, out sqliteParameter, out sqliteParameter2, out sqliteParameter3, out sqliteParameter4, out sqliteParameter5, out sqliteParameter6, out sqliteParameter7, out SqliteParameter sqliteParameter8);
                    try
                    {
                        SqliteCommand command2;
                        SqliteParameter sqliteParameter9;
                        SqliteParameter sqliteParameter10;
                        command2 = CreateFtsCommand(target, sqliteTransaction, out sqliteParameter9, out sqliteParameter10);
                        try
                        {
                            using SqliteCommand sqliteCommand = by.CreateCommand();
                            // The join with entries_fts means only rows present in both the
                            // content table and its full-text index are copied. Source rowids
                            // become the new ids.
                            sqliteCommand.CommandText = "\r\n                            SELECT\r\n                                e.rowid,\r\n                                COALESCE(NULLIF(API_PUNCTIONATION(e.en), ''), e.en),\r\n                                COALESCE(NULLIF(API_PUNCTIONATION(e.vi), ''), e.vi),\r\n                                e.positives,\r\n                                e.negations,\r\n                                e.numbers\r\n                            FROM entries e\r\n                            JOIN entries_fts f ON f.rowid = e.rowid\r\n                            ORDER BY f.rowid\r\n                            ";
                            using SqliteDataReader sqliteDataReader2 = sqliteCommand.ExecuteReader();
                            while (sqliteDataReader2.Read())
                            {
                                long int2 = sqliteDataReader2.GetInt64(0);
                                string arg = sqliteDataReader2.GetString(1);
                                string text3 = sqliteDataReader2.GetString(2);
                                int int3 = sqliteDataReader2.GetInt32(3);
                                string arg2 = sqliteDataReader2.GetString(4);
                                string arg3 = sqliteDataReader2.GetString(5);
                                string text4 = FuzzyLookupIndex.NormalizeKey(arg);
                                // Rows whose normalized key is empty are skipped and counted
                                // nowhere.
                                if (text4.Length == 0)
                                    continue;
                                // This counts keys whose source row records more than one
                                // translation and is reported as duplicate_key_count.
                                if (int3 > 1)
                                {
                                    num++;
                                }
                                sqliteParameter.Value = int2;
                                sqliteParameter2.Value = PayloadCipher.ReadNumericField(array2, text4);
                                sqliteParameter3.Value = text4.Length;
                                sqliteParameter4.Value = arg;
                                sqliteParameter5.Value = PayloadCipher.ComposeKeyString(array3, int2, text4, text3);
                                sqliteParameter6.Value = int3;
                                sqliteParameter7.Value = arg3;
                                sqliteParameter8.Value = arg2;
                                command.ExecuteNonQuery();
                                sqliteParameter9.Value = int2;
                                sqliteParameter10.Value = text4;
                                command2.ExecuteNonQuery();
                                pairCount++;
                            }
                            // A stored entry_count is kept only if it parses and is at least the
                            // number of rows written. For example, if 100 rows are written, a
                            // stored 120 is kept and a stored 80 becomes 100.
                            entryCount = ((ch.TryGetValue("entry_count", out string? gz) && int.TryParse(gz, out int gy) && gy >= pairCount) ? gy : pairCount);
                            SetMetadata(target, sqliteTransaction, "page_size", "4");
                            SetMetadata(target, sqliteTransaction, "row_encryption", "aes-gcm-v1");
                            SetMetadata(target, sqliteTransaction, "row_codec", packTier.ToString());
                            SetMetadata(target, sqliteTransaction, "game_id", text);
                            if (!string.IsNullOrWhiteSpace(gameTitle))
                            {
                                SetMetadata(target, sqliteTransaction, "game_title", gameTitle);
                            }
                            SetMetadata(target, sqliteTransaction, "entry_count", entryCount.ToString());
                            SetMetadata(target, sqliteTransaction, "unique_key_count", pairCount.ToString());
                            SetMetadata(target, sqliteTransaction, "duplicate_key_count", num.ToString());
                            SetMetadata(target, sqliteTransaction, "built_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                            sqliteTransaction.Commit();
                            // VACUUM cannot run inside an open transaction, so it has to come
                            // after the commit above.
                            Execute(target, "VACUUM");
                        }
                        finally
                        {
                            command2?.Dispose();
                        }
                    }
                    finally
                    {
                        command?.Dispose();
                    }
                }
            }
            // Pooled connections keep the database file open, so the pools are released before the
            // file is read into the archive and the temporary copy is deleted.
            SqliteConnection.ClearAllPools();
            if (flag)
            {
                hpakHeaderMetadata = new HpakHeaderMetadata
                {
                    Version = 2,
                    PackTier = packTier,
                    GameId = text,
                    GameTitle = gameTitle,
                    EntryCount = entryCount,
                    UniqueKeyCount = pairCount,
                    PageSize = 16384
                };
            }
            if (flag)
            {
                HpakFile.EncryptToFile(text2, path, array, packDek32, hpakHeaderMetadata, CompressionLevel.Optimal);
            }
            result = new SqliteDictionaryBuildResult(path, entryCount, pairCount, num);
        }
        finally
        {
            // Key material is wiped on every path, including when the build throws partway
            // through.
            CryptographicOperations.ZeroMemory(array);
            CryptographicOperations.ZeroMemory(array2);
            CryptographicOperations.ZeroMemory(array3);
            if (flag && File.Exists(text2))
            {
                // The temporary copy is deleted on a best-effort basis; a failure here is
                // swallowed so it cannot replace an exception that is already propagating.
                try
                {
                    File.Delete(text2);
                }
                catch
                {
                }
            }
        }
        return result;
    }

    public static SqliteDictionaryBuildResult BuildFromEntries(
        IEnumerable<DictionaryEntry> entries,
        string outputPath,
        string gameId = "default",
        bool normalize = false)
    {
        // An empty key selects the unencrypted path: plain hashes and translations, and no
        // row_encryption or row_codec metadata.
        return BuildCore(entries, outputPath, ReadOnlySpan<byte>.Empty, gameId, null, -1, normalize);
    }

    /// <summary>
    /// Like <see cref="BuildFromEntries(IEnumerable{DictionaryEntry}, string, string, bool)"/> but
    /// encrypts rows with <paramref name="packDek32"/>, which must be 32 bytes. When the output path is
    /// <c>.hpak</c> or <c>.hpak.gz</c>, the database is sealed into an encrypted archive.
    /// </summary>
    public static SqliteDictionaryBuildResult BuildPackFromEntries(
        IEnumerable<DictionaryEntry> entries,
        string outputPath,
        ReadOnlySpan<byte> packDek32,
        string gameId = "default",
        string? gameTitle = null,
        int packTier = 0,
        bool normalize = false)
    {
        if (packDek32.Length != 32)
            throw new ArgumentException("packDek32 must be 32 bytes.", nameof(packDek32));
        return BuildCore(entries, outputPath, packDek32, gameId, gameTitle, packTier, normalize);
    }

    private static SqliteDictionaryBuildResult BuildCore(
        IEnumerable<DictionaryEntry> entries,
        string outputPath,
        ReadOnlySpan<byte> optionalPackDek32,
        string gameId,
        string? gameTitle,
        int packTier,
        bool normalize)
    {
        Dictionary<string, GroupAccumulator>.ValueCollection.Enumerator enumerator = default;
        GroupAccumulator current = default;
        int distinctTranslations = default;
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        bool hasPackDek = !optionalPackDek32.IsEmpty;
        // Archive output requires a key. Without one, a ".hpak" path receives a plain SQLite file
        // written directly at that path.
        bool flag = hasPackDek && (outputPath.EndsWith(".hpak", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".hpak.gz", StringComparison.OrdinalIgnoreCase));
        string path = Path.GetFullPath(outputPath);
        string directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        // All entries are grouped before the database is opened, so the whole input is held in
        // memory at once.
        Dictionary<string, GroupAccumulator> dictionary = GroupEntries(entries, normalize, out var y2);
        string text = (flag ? Path.Combine(Path.GetTempPath(), $"ps5_hpak_{Guid.NewGuid():N}.sqlite") : path);
        byte[] array = (hasPackDek ? PayloadCipher.DecryptHeader(optionalPackDek32) : Array.Empty<byte>());
        byte[] array2 = (hasPackDek ? PayloadCipher.DecryptSignature(optionalPackDek32) : Array.Empty<byte>());
        byte[] array3 = (hasPackDek ? PayloadCipher.DecryptTrailer(optionalPackDek32) : Array.Empty<byte>());
        // A blank game id falls back to "default". The value is stored trimmed.
        string text2 = (string.IsNullOrWhiteSpace(gameId) ? "default" : gameId.Trim());
        int num = 0;
        try
        {
            if (File.Exists(text))
            {
                File.Delete(text);
            }
            using (SqliteConnection z2 = SqliteHelper.OpenConnection(text, SqliteOpenMode.ReadWriteCreate, array))
            {
                CreateSchema(z2);
                using (SqliteTransaction sqliteTransaction = z2.BeginTransaction())
                {
                    SqliteCommand command;
                    SqliteParameter sqliteParameter;
                    SqliteParameter sqliteParameter2;
                    SqliteParameter sqliteParameter3;
                    SqliteParameter sqliteParameter4;
                    SqliteParameter sqliteParameter5;
                    SqliteParameter sqliteParameter6;
                    SqliteParameter sqliteParameter7;
                    SqliteParameter sqliteParameter8;
                    command = CreateEntryCommand(z2, sqliteTransaction, out sqliteParameter, out sqliteParameter2, out sqliteParameter3, out sqliteParameter4, out sqliteParameter5, out sqliteParameter6, out sqliteParameter7, out sqliteParameter8);
                    try
                    {
                        SqliteCommand command2;
                        SqliteParameter sqliteParameter9;
                        SqliteParameter sqliteParameter10;
                        command2 = CreateFtsCommand(z2, sqliteTransaction, out sqliteParameter9, out sqliteParameter10);
                        try
                        {
                            // Ids are assigned sequentially from 1 in the dictionary's enumeration
                            // order. The same id is used for the entries row and its full-text
                            // row.
                            long num2 = 1L;
                            enumerator = dictionary.Values.GetEnumerator();
                            try
                            {
                                while (enumerator.MoveNext())
                                {
                                    current = enumerator.Current;
                                    distinctTranslations = current.DistinctTranslations.Count;
                                    sqliteParameter.Value = num2;
                                    sqliteParameter2.Value = (hasPackDek ? PayloadCipher.ReadNumericField(array2, current.EnNorm) : ComputeKeyHash(current.EnNorm));
                                    sqliteParameter3.Value = current.EnNorm.Length;
                                    sqliteParameter4.Value = current.CanonicalEn;
                                    sqliteParameter5.Value = (hasPackDek ? PayloadCipher.ComposeKeyString(array3, num2, current.EnNorm, current.FirstTranslation) : current.FirstTranslation);
                                    sqliteParameter6.Value = distinctTranslations;
                                    sqliteParameter7.Value = current.NumbersCsv;
                                    sqliteParameter8.Value = current.NegationsCsv;
                                    command.ExecuteNonQuery();
                                    sqliteParameter9.Value = num2;
                                    sqliteParameter10.Value = current.EnNorm;
                                    command2.ExecuteNonQuery();
                                    num2++;
                                    if (distinctTranslations > 1)
                                    {
                                        num++;
                                    }
                                }
                            }
                            finally
                            {
                                enumerator.Dispose();
                            }
                            SetMetadata(z2, sqliteTransaction, "page_size", (hasPackDek ? 4 : 2).ToString());
                            if (hasPackDek)
                            {
                                SetMetadata(z2, sqliteTransaction, "row_encryption", "aes-gcm-v1");
                                // Negative codec values are stored as 0. The archive header clamps
                                // its pack tier the same way.
                                SetMetadata(z2, sqliteTransaction, "row_codec", Math.Max(0, packTier).ToString());
                            }
                            SetMetadata(z2, sqliteTransaction, "game_id", text2);
                            if (!string.IsNullOrWhiteSpace(gameTitle))
                            {
                                SetMetadata(z2, sqliteTransaction, "game_title", gameTitle.Trim());
                            }
                            // entry_count includes duplicates, while unique_key_count counts
                            // distinct keys. For example, 5 accepted entries over 3 keys, one of
                            // which has two different translations, give 5, 3 and 1.
                            SetMetadata(z2, sqliteTransaction, "entry_count", y2.ToString());
                            SetMetadata(z2, sqliteTransaction, "unique_key_count", dictionary.Count.ToString());
                            SetMetadata(z2, sqliteTransaction, "duplicate_key_count", num.ToString());
                            SetMetadata(z2, sqliteTransaction, "built_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                            sqliteTransaction.Commit();
                        }
                        finally
                        {
                            command2?.Dispose();
                        }
                    }
                    finally
                    {
                        command?.Dispose();
                    }
                }
                // VACUUM rebuilds the file after all inserts. The unencrypted path first truncates
                // the write-ahead log so the single file holds all the data.
                if (hasPackDek)
                {
                    Execute(z2, "VACUUM");
                }
                else
                {
                    Execute(z2, "PRAGMA wal_checkpoint(TRUNCATE); VACUUM;");
                }
            }
            SqliteConnection.ClearAllPools();
            if (flag)
            {
                HpakHeaderMetadata hpakHeaderMetadata = new HpakHeaderMetadata
                {
                    Version = 2,
                    PackTier = Math.Max(0, packTier),
                    GameId = text2,
                    GameTitle = (string.IsNullOrWhiteSpace(gameTitle) ? DictionaryCatalogLoader.ResolveTitle(text2, null, null) : gameTitle.Trim()),
                    EntryCount = y2,
                    UniqueKeyCount = dictionary.Count,
                    PageSize = 16384
                };
                HpakFile.EncryptToFile(text, path, array, optionalPackDek32, hpakHeaderMetadata, CompressionLevel.Optimal);
            }
            return new SqliteDictionaryBuildResult(path, y2, dictionary.Count, num);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(array);
            CryptographicOperations.ZeroMemory(array2);
            CryptographicOperations.ZeroMemory(array3);
            if (flag && File.Exists(text))
            {
                try
                {
                    File.Delete(text);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns one accumulator per normalized key and, through acceptedCount, the number of entries
    /// accepted; skipped entries are not counted.
    /// </summary>
    private static Dictionary<string, GroupAccumulator> GroupEntries(IEnumerable<DictionaryEntry> entries, bool normalize, out int acceptedCount)
    {
        Dictionary<string, GroupAccumulator> dictionary = new(StringComparer.Ordinal);
        acceptedCount = 0;
        foreach (DictionaryEntry item in entries)
        {
            // When normalize is set, both sides are normalized and the key is always rebuilt from
            // the English text, ignoring any supplied EnNorm.
            string text = (normalize ? FuzzyLookupIndex.NormalizeText(item.En) : item.En);
            string text2 = (normalize ? FuzzyLookupIndex.NormalizeText(item.Vi) : item.Vi);
            // Entries with a blank source or a blank translation are dropped before counting.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(text2))
            {
                continue;
            }
            string text3 = ((normalize || string.IsNullOrWhiteSpace(item.EnNorm)) ? FuzzyLookupIndex.NormalizeKey(text) : FuzzyLookupIndex.NormalizeKey(item.EnNorm));
            if (text3.Length == 0)
            {
                continue;
            }
            // Translations are trimmed before comparison, so ones that differ only in surrounding
            // whitespace count as a single translation.
            string trim = text2.Trim();
            acceptedCount++;
            // The first entry seen for a key fixes the canonical text, numbers, negations and
            // stored translation. Later entries only add to the distinct set.
            if (!dictionary.TryGetValue(text3, out var value))
            {
                string[] arg = FuzzyLookupIndex.ExtractNumbers(text);
                HashSet<string> negations = FuzzyLookupIndex.ExtractNegations(text);
                // Negations are sorted ordinally so the same set always yields the same CSV.
                // Numbers keep their extraction order.
                string negationsCsv = ((negations.Count != 0) ? string.Join(',', negations.OrderBy((string np2) => np2, StringComparer.Ordinal)) : string.Empty);
                value = new GroupAccumulator
                {
                    EnNorm = text3,
                    CanonicalEn = text.Trim(),
                    NumbersCsv = ((arg.Length != 0) ? string.Join(',', arg) : string.Empty),
                    NegationsCsv = negationsCsv,
                    FirstTranslation = trim
                };
                value.DistinctTranslations.Add(trim);
                dictionary[text3] = value;
                continue;
            }
            value.DistinctTranslations.Add(trim);
        }
        return dictionary;
    }

    /// <summary>
    /// Collects every entry that shares one normalized key.
    /// </summary>
    private sealed class GroupAccumulator
    {
        public required string EnNorm { get; init; }

        public required string CanonicalEn { get; init; }

        public required string NumbersCsv { get; init; }

        public required string NegationsCsv { get; init; }

        public required string FirstTranslation { get; init; }

        /// <summary>
        /// Comparison is ordinal, so translations that differ only in letter case count as
        /// distinct.
        /// </summary>
        public HashSet<string> DistinctTranslations { get; } = new HashSet<string>(StringComparer.Ordinal);
    }

    private static void CreateSchema(SqliteConnection connection)
    {
        // Existing tables are dropped first, so a reused file never mixes old and new rows. The
        // full-text table goes before its content table.
        Execute(
            connection,
            """
            DROP TABLE IF EXISTS decrypt_manifest;
            DROP TABLE IF EXISTS translation_metadata;
            DROP TABLE IF EXISTS entries_fts;
            DROP TABLE IF EXISTS entries;

            CREATE TABLE translation_metadata (
                key TEXT PRIMARY KEY,
                value TEXT
            ) WITHOUT ROWID;

            CREATE TABLE entries (
                id INTEGER PRIMARY KEY,
                en_norm BLOB NOT NULL,
                size INTEGER NOT NULL,
                positives BLOB NOT NULL,
                numbers BLOB,
                negations BLOB,
                translations_count INTEGER NOT NULL DEFAULT 1,
                translation BLOB NOT NULL
            ) WITHOUT ROWID;

            CREATE VIRTUAL TABLE entries_fts USING fts5(
                en_norm,
                content='entries',
                content_rowid='id',
                tokenize='unicode61'
            );

            CREATE TABLE decrypt_manifest (
                table_name TEXT NOT NULL,
                primary_key TEXT NOT NULL,
                column_name TEXT NOT NULL,
                algorithm TEXT NOT NULL,
                ciphertext_encoding TEXT NOT NULL
            );

            INSERT INTO decrypt_manifest
                (table_name, primary_key, column_name, algorithm, ciphertext_encoding)
            VALUES
                ('entries', 'id', 'en_norm', 'AES-256-GCM(nonce+tag+ciphertext)', 'raw'),
                ('entries', 'id', 'positives', 'AES-256-GCM+SHA3-256-subkey', 'raw'),
                ('entries', 'id', 'translation', 'AES-256-GCM', 'raw');
            """
        );
    }

    /// <summary>
    /// Builds one prepared insert whose parameters are rebound for every row. The out parameters
    /// follow the column order of the statement.
    /// </summary>
    private static SqliteCommand CreateEntryCommand(SqliteConnection connection, SqliteTransaction transaction, out SqliteParameter idParam, out SqliteParameter enNormParam, out SqliteParameter sizeParam, out SqliteParameter positivesParam, out SqliteParameter numbersParam, out SqliteParameter negationsParam, out SqliteParameter translationsCountParam, out SqliteParameter translationParam)
    {
        SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.Transaction = transaction;
        
        sqliteCommand.CommandText = """
            INSERT INTO entries
                (id, en_norm, size, positives, numbers, negations, translations_count, translation)
            VALUES
                (@id, @en_norm, @size, @positives, @numbers, @negations, @count, @translation);
            """;

        idParam = sqliteCommand.Parameters.Add("@id", SqliteType.Integer);
        enNormParam = sqliteCommand.Parameters.Add("@en_norm", SqliteType.Integer);
        sizeParam = sqliteCommand.Parameters.Add("@size", SqliteType.Integer);
        positivesParam = sqliteCommand.Parameters.Add("@positives", SqliteType.Text);
        numbersParam = sqliteCommand.Parameters.Add("@numbers", SqliteType.Text);
        negationsParam = sqliteCommand.Parameters.Add("@negations", SqliteType.Integer);
        translationsCountParam = sqliteCommand.Parameters.Add("@count", SqliteType.Text);
        translationParam = sqliteCommand.Parameters.Add("@translation", SqliteType.Text);
        
        return sqliteCommand;
    }

    /// <summary>
    /// Prepared insert for the full-text index. The rowid must equal the id of the matching entries
    /// row.
    /// </summary>
    private static SqliteCommand CreateFtsCommand(SqliteConnection connection, SqliteTransaction transaction, out SqliteParameter idParam, out SqliteParameter enNormParam)
    {
        SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.Transaction = transaction;
        sqliteCommand.CommandText = "INSERT INTO entries_fts(rowid, en_norm) VALUES(@id, @en_norm);";
        idParam = sqliteCommand.Parameters.Add("@id", SqliteType.Integer);
        enNormParam = sqliteCommand.Parameters.Add("@en_norm", SqliteType.Text);
        return sqliteCommand;
    }

    /// <summary>
    /// Reads lines lazily. The stream is left open so that the caller who opened it also disposes
    /// it.
    /// </summary>
    private static IEnumerable<DictionaryEntry> ReadJsonLines(Stream stream)
    {
        using StreamReader sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
        string text;
        while ((text = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            DictionaryEntry dictionaryEntry;
            try
            {
                dictionaryEntry = JsonSerializer.Deserialize<DictionaryEntry>(text);
            }
            catch (JsonException)
            {
                continue;
            }
            // A line containing the JSON literal null deserializes to null and is skipped.
            if (dictionaryEntry != null)
            {
                yield return dictionaryEntry;
            }
        }
    }

    /// <summary>
    /// This is an upsert, so a key written twice keeps its last value.
    /// </summary>
    private static void SetMetadata(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.Transaction = transaction;
        sqliteCommand.CommandText = "INSERT INTO translation_metadata(key, value) VALUES(@key, @value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
        sqliteCommand.Parameters.AddWithValue("@key", key);
        sqliteCommand.Parameters.AddWithValue("@value", value);
        sqliteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs outside any transaction. It is used for multi-statement scripts and for VACUUM.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.CommandText = sql;
        sqliteCommand.ExecuteNonQuery();
    }
}
