/*
 * Builds translation dictionaries as SQLite databases, either plain or with per-row encryption,
 * from JSON-lines entries or from an existing SQLite cache. Entry sources are first grouped by
 * normalized English key in GroupEntries, then BuildCore writes one row per group into a freshly
 * created schema inside a single transaction, adds an FTS5 row with the same id, records summary
 * metadata, commits and vacuums. When a 32-byte pack key is given, three keys are derived from it
 * for the connection, the key hash and the row payload, and are zeroed in a finally block. A
 * `.hpak` or `.hpak.gz` output is first built as a temporary SQLite file, then sealed by HpakFile
 * and the temporary file deleted.
 */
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
        // UTF-8 worst case is (length + 1) * 3 bytes, so keys of up to 340 characters (1023 bytes)
        // fit the 1024-byte stack buffer; 341 characters need 1026 and take the heap path.
        int maxByteCount = Encoding.UTF8.GetMaxByteCount(normalizedKey.Length);
        Span<byte> span = stackalloc byte[32];
        // Only the first byteCount bytes written by GetBytes are hashed, because the stack buffer
        // is sized for the worst case and its tail is unused.
        if (maxByteCount <= 1024)
        {
            Span<byte> keyBytes = stackalloc byte[maxByteCount];
            int byteCount = Encoding.UTF8.GetBytes(normalizedKey, keyBytes);
            SHA256.HashData(keyBytes.Slice(0, byteCount), span);
        }
        else
        {
            // Long keys allocate a byte array instead, so a huge key cannot overflow the stack;
            // both branches hash the same UTF-8 bytes and give the same result.
            SHA256.HashData(Encoding.UTF8.GetBytes(normalizedKey), span);
        }
        // Only the first 8 of the 32 digest bytes are used, read little-endian, so the result can
        // be negative and two keys can collide on the same value.
        return BinaryPrimitives.ReadInt64LittleEndian(span);
    }

    /// <summary>Build an unencrypted SQLite dictionary from a JSON-lines file.</summary>
    public static SqliteDictionaryBuildResult BuildFromPath(
        string sourcePath,
        string outputPath,
        string gameId = "default",
        bool normalize = false)
    {
        using FileStream input = File.OpenRead(sourcePath);
        // ReadJsonLines is lazy, but BuildCore materializes every entry in GroupEntries before
        // returning, so the stream stays open for the whole read and is disposed by the using only
        // afterwards.
        return BuildFromEntries(ReadJsonLines(input), outputPath, gameId, normalize);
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
        using FileStream input = File.OpenRead(sourcePath);
        // The key length is checked in BuildPackFromEntries, not here, so a wrong-sized key fails
        // only after the source file has been opened.
        return BuildPackFromEntries(ReadJsonLines(input), outputPath, packDek32, gameId, gameTitle, packTier, normalize);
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
        // Declared up front so the archive header and the result survive past the try block that
        // fills them.
        HpakHeaderMetadata hpakHeaderMetadata = default;
        SqliteDictionaryBuildResult result = default;
        // Arguments are validated before the source database is opened, so a bad path or key fails
        // without touching any file.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (packDek32.Length != 32)
            throw new ArgumentException("packDek32 must be 32 bytes.", nameof(packDek32));
        using SqliteConnection source = SqliteHelper.OpenConnection(
            CacheFiles.ResolveCachedFile(sourcePath, null),
            SqliteOpenMode.ReadOnly,
            default);

        // --- Pre-load metadata dictionary with case-insensitive keys ---
        Dictionary<string, string> metadata = new(StringComparer.OrdinalIgnoreCase);
        // The metadata table is optional in the source, so sqlite_master is probed first; a cache
        // without it simply leaves the dictionary empty and every lookup falls back below.
        using (SqliteCommand probe = source.CreateCommand())
        {
            probe.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='translation_metadata'";
            // ExecuteScalar returns null when no row matches, which means the table does not
            // exist.
            if (probe.ExecuteScalar() != null)
            {
                using SqliteCommand query = source.CreateCommand();
                query.CommandText = "SELECT key, value FROM translation_metadata";
                using SqliteDataReader sqliteDataReader = query.ExecuteReader();
                while (sqliteDataReader.Read())
                {
                    // Rows with a null key or value are skipped; a repeated key keeps the last
                    // value read, and keys differing only in case overwrite each other because of
                    // the case-insensitive comparer.
                    if (!sqliteDataReader.IsDBNull(0) && !sqliteDataReader.IsDBNull(1))
                        metadata[sqliteDataReader.GetString(0)] = sqliteDataReader.GetString(1);
                }
            }
        }
        // Precedence is explicit override, then the stored game_id, then a key derived from the
        // source path; whitespace-only values at any level fall through to the next, and kept
        // values are trimmed.
        string gameId = (string.IsNullOrWhiteSpace(gameIdOverride) ? (metadata.TryGetValue("game_id", out string? storedGameId) && !string.IsNullOrWhiteSpace(storedGameId) ? storedGameId.Trim() : DictionaryCatalogLoader.DeriveGameKey(sourcePath)) : gameIdOverride.Trim());
        // The title follows the same precedence, ending with ResolveTitle on the chosen game id,
        // so it is usually non-empty by the time it reaches the metadata step.
        string gameTitle = (string.IsNullOrWhiteSpace(gameTitleOverride) ? (metadata.TryGetValue("game_title", out string? storedTitle) && !string.IsNullOrWhiteSpace(storedTitle) ? storedTitle.Trim() : DictionaryCatalogLoader.ResolveTitle(gameId, null, null)) : gameTitleOverride.Trim());
        // Archive sealing is chosen purely by the output extension, case-insensitively; any other
        // extension writes the encrypted SQLite file directly at the output path.
        bool sealAsArchive = outputPath.EndsWith(".hpak", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".hpak.gz", StringComparison.OrdinalIgnoreCase);
        string path = Path.GetFullPath(outputPath);
        string directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        // A GUID-named file in the temp directory keeps concurrent builds from sharing an
        // intermediate database.
        string databasePath = (sealAsArchive ? Path.Combine(Path.GetTempPath(), $"ps5_hpak_{Guid.NewGuid():N}.sqlite") : path);
        // The page key is the connection's open key and is also handed to the archive writer.
        // The other two are used per row.
        byte[] pageKey = PayloadCipher.DecryptHeader(packDek32);
        byte[] hashKey = PayloadCipher.DecryptSignature(packDek32);
        byte[] rowKey = PayloadCipher.DecryptTrailer(packDek32);
        // pairCount counts rows actually written, so it excludes source rows skipped for an empty
        // normalized key.
        int pairCount = 0;
        int duplicateKeyCount = 0;
        int entryCount = 0;
        try
        {
            // An existing file at the target is deleted so the build never appends to an old
            // database.
            if (File.Exists(databasePath))
            {
                File.Delete(databasePath);
            }
            // The connection is opened with the page key, so the database file itself is written
            // through that key, not just the row payloads.
            using (SqliteConnection target = SqliteHelper.OpenConnection(databasePath, SqliteOpenMode.ReadWriteCreate, pageKey))
            {
                // CreateSchema runs outside the transaction below and drops any old tables before
                // recreating them.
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
                    // The out parameters are bound positionally in the order CreateEntryCommand
                    // declares them, and each loop pass overwrites their values before
                    // re-executing the same prepared insert.
                    command = CreateEntryCommand(target, sqliteTransaction, out sqliteParameter, out sqliteParameter2, out sqliteParameter3, out sqliteParameter4, out sqliteParameter5, out sqliteParameter6, out sqliteParameter7, out SqliteParameter sqliteParameter8);
                    try
                    {
                        SqliteCommand command2;
                        SqliteParameter sqliteParameter9;
                        SqliteParameter sqliteParameter10;
                        command2 = CreateFtsCommand(target, sqliteTransaction, out sqliteParameter9, out sqliteParameter10);
                        try
                        {
                            using SqliteCommand sqliteCommand = source.CreateCommand();
                            // Joining on entries_fts keeps only rows present in both tables, and
                            // ordering by the FTS rowid fixes the order in which ids are reused in
                            // the target.
                            sqliteCommand.CommandText = "\r\n                            SELECT\r\n                                e.rowid,\r\n                                COALESCE(NULLIF(API_PUNCTIONATION(e.en), ''), e.en),\r\n                                COALESCE(NULLIF(API_PUNCTIONATION(e.vi), ''), e.vi),\r\n                                e.positives,\r\n                                e.negations,\r\n                                e.numbers\r\n                            FROM entries e\r\n                            JOIN entries_fts f ON f.rowid = e.rowid\r\n                            ORDER BY f.rowid\r\n                            ";
                            using SqliteDataReader sqliteDataReader2 = sqliteCommand.ExecuteReader();
                            while (sqliteDataReader2.Read())
                            {
                                long rowId = sqliteDataReader2.GetInt64(0);
                                string en = sqliteDataReader2.GetString(1);
                                string vi = sqliteDataReader2.GetString(2);
                                int translationsCount = sqliteDataReader2.GetInt32(3);
                                string negations = sqliteDataReader2.GetString(4);
                                string numbers = sqliteDataReader2.GetString(5);
                                // The English text read from the source is renormalized here, so
                                // the stored key and hash follow the current NormalizeKey rules
                                // rather than whatever the cache held.
                                string normalizedKey = FuzzyLookupIndex.NormalizeKey(en);
                                if (normalizedKey.Length == 0)
                                    continue;
                                // Column 3 is treated as a per-row count; any row whose count
                                // exceeds 1 adds one to duplicateKeyCount, regardless of how large
                                // the count is.
                                if (translationsCount > 1)
                                {
                                    duplicateKeyCount++;
                                }
                                sqliteParameter.Value = rowId;
                                // The key hash is computed with the derived hash key rather than
                                // ComputeKeyHash, so lookups in this pack need the same key to
                                // match.
                                sqliteParameter2.Value = PayloadCipher.ReadNumericField(hashKey, normalizedKey);
                                sqliteParameter3.Value = normalizedKey.Length;
                                sqliteParameter4.Value = en;
                                // The row id and normalized key are passed along with the
                                // Vietnamese text and row key, tying the payload to its row.
                                sqliteParameter5.Value = PayloadCipher.ComposeKeyString(rowKey, rowId, normalizedKey, vi);
                                sqliteParameter6.Value = translationsCount;
                                sqliteParameter7.Value = numbers;
                                sqliteParameter8.Value = negations;
                                command.ExecuteNonQuery();
                                sqliteParameter9.Value = rowId;
                                sqliteParameter10.Value = normalizedKey;
                                command2.ExecuteNonQuery();
                                pairCount++;
                            }
                            // The stored entry_count is kept only when it parses and is at least
                            // pairCount; for example a stored 1200 with 1000 rows written yields
                            // 1200, while a stored 900 yields 1000.
                            entryCount = ((metadata.TryGetValue("entry_count", out string? storedEntryCountText) && int.TryParse(storedEntryCountText, out int storedEntryCount) && storedEntryCount >= pairCount) ? storedEntryCount : pairCount);
                            SetMetadata(target, sqliteTransaction, "page_size", "4");
                            SetMetadata(target, sqliteTransaction, "row_encryption", "aes-gcm-v1");
                            SetMetadata(target, sqliteTransaction, "row_codec", packTier.ToString());
                            SetMetadata(target, sqliteTransaction, "game_id", gameId);
                            if (!string.IsNullOrWhiteSpace(gameTitle))
                            {
                                SetMetadata(target, sqliteTransaction, "game_title", gameTitle);
                            }
                            SetMetadata(target, sqliteTransaction, "entry_count", entryCount.ToString());
                            SetMetadata(target, sqliteTransaction, "unique_key_count", pairCount.ToString());
                            SetMetadata(target, sqliteTransaction, "duplicate_key_count", duplicateKeyCount.ToString());
                            SetMetadata(target, sqliteTransaction, "built_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                            // Every row and metadata value commits together, so a failure anywhere
                            // in the loop leaves no partial data committed.
                            sqliteTransaction.Commit();
                            // VACUUM cannot run inside a transaction, so it follows the commit; it
                            // rewrites the file compactly after the bulk insert.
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
            // Clearing pools closes pooled handles to the new database so it can be read for
            // sealing and deleted as a temp file.
            SqliteConnection.ClearAllPools();
            if (sealAsArchive)
            {
                // Header values mirror the metadata just written, except that the title is the
                // resolved one and PageSize is a fixed 16384.
                hpakHeaderMetadata = new HpakHeaderMetadata
                {
                    Version = 2,
                    PackTier = packTier,
                    GameId = gameId,
                    GameTitle = gameTitle,
                    EntryCount = entryCount,
                    UniqueKeyCount = pairCount,
                    PageSize = 16384
                };
            }
            if (sealAsArchive)
            {
                // The archive is encrypted with the same page key used to open the database, plus
                // the original 32-byte pack key.
                HpakFile.EncryptToFile(databasePath, path, pageKey, packDek32, hpakHeaderMetadata, CompressionLevel.Optimal);
            }
            result = new SqliteDictionaryBuildResult(path, entryCount, pairCount, duplicateKeyCount);
        }
        finally
        {
            // The derived keys are wiped whether the build succeeds or throws.
            CryptographicOperations.ZeroMemory(pageKey);
            CryptographicOperations.ZeroMemory(hashKey);
            CryptographicOperations.ZeroMemory(rowKey);
            // Temp cleanup errors are swallowed so they cannot hide an exception from the build or
            // turn a successful build into a failure.
            if (sealAsArchive && File.Exists(databasePath))
            {
                try
                {
                    File.Delete(databasePath);
                }
                catch
                {
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a plain database: an empty key span disables row encryption, page-key opening and
    /// archive sealing, and the -1 tier is never written because row_codec is only set for packs.
    /// </summary>
    public static SqliteDictionaryBuildResult BuildFromEntries(
        IEnumerable<DictionaryEntry> entries,
        string outputPath,
        string gameId = "default",
        bool normalize = false)
    {
        // Passing ReadOnlySpan<byte>.Empty is what BuildCore tests to select the unencrypted path.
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
        // Checking here keeps BuildCore's only length rule as empty or not, so a non-empty
        // wrong-sized key never reaches the key derivation.
        if (packDek32.Length != 32)
            throw new ArgumentException("packDek32 must be 32 bytes.", nameof(packDek32));
        return BuildCore(entries, outputPath, packDek32, gameId, gameTitle, packTier, normalize);
    }

    /// <summary>
    /// Shared by the plain and pack builds; hasPackDek switches hashing, payload, metadata, vacuum
    /// and sealing between the two modes.
    /// </summary>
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
        // Any non-empty span counts as a pack key here; the 32-byte rule is enforced by the public
        // callers.
        bool hasPackDek = !optionalPackDek32.IsEmpty;
        // Unlike BuildPackFromSqlite, an `.hpak` path without a key writes a plain SQLite file at
        // that path instead of sealing.
        bool sealAsArchive = hasPackDek && (outputPath.EndsWith(".hpak", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".hpak.gz", StringComparison.OrdinalIgnoreCase));
        string path = Path.GetFullPath(outputPath);
        string directoryName = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        // Grouping happens before any file work, so the whole input is read into memory and
        // entryCount is known before writing.
        Dictionary<string, GroupAccumulator> dictionary = GroupEntries(entries, normalize, out var entryCount);
        // The temp path is used only when sealing; otherwise the database is written straight to
        // the final path.
        string databasePath = (sealAsArchive ? Path.Combine(Path.GetTempPath(), $"ps5_hpak_{Guid.NewGuid():N}.sqlite") : path);
        // Plain builds use empty key arrays, so the connection opens without a key and the later
        // zeroing is a no-op.
        byte[] pageKey = (hasPackDek ? PayloadCipher.DecryptHeader(optionalPackDek32) : Array.Empty<byte>());
        byte[] hashKey = (hasPackDek ? PayloadCipher.DecryptSignature(optionalPackDek32) : Array.Empty<byte>());
        byte[] rowKey = (hasPackDek ? PayloadCipher.DecryptTrailer(optionalPackDek32) : Array.Empty<byte>());
        // A missing or blank game id becomes "default"; otherwise it is trimmed.
        string gameIdOrDefault = (string.IsNullOrWhiteSpace(gameId) ? "default" : gameId.Trim());
        int duplicateKeyCount = 0;
        try
        {
            if (File.Exists(databasePath))
            {
                File.Delete(databasePath);
            }
            // The database is opened with pageKey, which is the empty array in plain builds.
            using (SqliteConnection connection = SqliteHelper.OpenConnection(databasePath, SqliteOpenMode.ReadWriteCreate, pageKey))
            {
                CreateSchema(connection);
                using (SqliteTransaction sqliteTransaction = connection.BeginTransaction())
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
                    command = CreateEntryCommand(connection, sqliteTransaction, out sqliteParameter, out sqliteParameter2, out sqliteParameter3, out sqliteParameter4, out sqliteParameter5, out sqliteParameter6, out sqliteParameter7, out sqliteParameter8);
                    try
                    {
                        SqliteCommand command2;
                        SqliteParameter sqliteParameter9;
                        SqliteParameter sqliteParameter10;
                        command2 = CreateFtsCommand(connection, sqliteTransaction, out sqliteParameter9, out sqliteParameter10);
                        try
                        {
                            // Row ids start at 1 and follow the dictionary's enumeration order,
                            // which is not guaranteed to match input order.
                            long rowId = 1L;
                            enumerator = dictionary.Values.GetEnumerator();
                            try
                            {
                                while (enumerator.MoveNext())
                                {
                                    current = enumerator.Current;
                                    // The number of distinct trimmed translations in the group,
                                    // compared ordinally, so "A" and "a" count as two.
                                    distinctTranslations = current.DistinctTranslations.Count;
                                    sqliteParameter.Value = rowId;
                                    // Plain builds use the SHA-256 prefix from ComputeKeyHash,
                                    // while packs use the keyed hash, so the two formats store
                                    // different values for the same key.
                                    sqliteParameter2.Value = (hasPackDek ? PayloadCipher.ReadNumericField(hashKey, current.EnNorm) : ComputeKeyHash(current.EnNorm));
                                    sqliteParameter3.Value = current.EnNorm.Length;
                                    sqliteParameter4.Value = current.CanonicalEn;
                                    // Only the first translation seen for a key is stored; later
                                    // distinct translations only raise the count.
                                    sqliteParameter5.Value = (hasPackDek ? PayloadCipher.ComposeKeyString(rowKey, rowId, current.EnNorm, current.FirstTranslation) : current.FirstTranslation);
                                    sqliteParameter6.Value = distinctTranslations;
                                    sqliteParameter7.Value = current.NumbersCsv;
                                    sqliteParameter8.Value = current.NegationsCsv;
                                    command.ExecuteNonQuery();
                                    sqliteParameter9.Value = rowId;
                                    sqliteParameter10.Value = current.EnNorm;
                                    command2.ExecuteNonQuery();
                                    rowId++;
                                    // A group counts once as duplicated however many extra
                                    // translations it has, e.g. three distinct translations still
                                    // add 1.
                                    if (distinctTranslations > 1)
                                    {
                                        duplicateKeyCount++;
                                    }
                                }
                            }
                            finally
                            {
                                enumerator.Dispose();
                            }
                            // The page_size metadata value is "4" for packs and "2" for plain
                            // builds; the archive header separately records 16384.
                            SetMetadata(connection, sqliteTransaction, "page_size", (hasPackDek ? 4 : 2).ToString());
                            if (hasPackDek)
                            {
                                SetMetadata(connection, sqliteTransaction, "row_encryption", "aes-gcm-v1");
                                // A negative tier is written as 0.
                                SetMetadata(connection, sqliteTransaction, "row_codec", Math.Max(0, packTier).ToString());
                            }
                            SetMetadata(connection, sqliteTransaction, "game_id", gameIdOrDefault);
                            if (!string.IsNullOrWhiteSpace(gameTitle))
                            {
                                SetMetadata(connection, sqliteTransaction, "game_title", gameTitle.Trim());
                            }
                            SetMetadata(connection, sqliteTransaction, "entry_count", entryCount.ToString());
                            SetMetadata(connection, sqliteTransaction, "unique_key_count", dictionary.Count.ToString());
                            SetMetadata(connection, sqliteTransaction, "duplicate_key_count", duplicateKeyCount.ToString());
                            SetMetadata(connection, sqliteTransaction, "built_at_utc", DateTimeOffset.UtcNow.ToString("O"));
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
                // Both branches vacuum after the transaction has committed, since VACUUM cannot
                // run inside one.
                if (hasPackDek)
                {
                    Execute(connection, "VACUUM");
                }
                else
                {
                    // The plain build first truncates the write-ahead log so all pages land in the
                    // main file before it is compacted.
                    Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE); VACUUM;");
                }
            }
            // Closes pooled handles so the temp file can be sealed and deleted and the output file
            // is not left held open.
            SqliteConnection.ClearAllPools();
            if (sealAsArchive)
            {
                // Header values match the metadata rows, except that a missing title is filled in
                // with ResolveTitle here although no game_title row was written.
                HpakHeaderMetadata hpakHeaderMetadata = new HpakHeaderMetadata
                {
                    Version = 2,
                    PackTier = Math.Max(0, packTier),
                    GameId = gameIdOrDefault,
                    GameTitle = (string.IsNullOrWhiteSpace(gameTitle) ? DictionaryCatalogLoader.ResolveTitle(gameIdOrDefault, null, null) : gameTitle.Trim()),
                    EntryCount = entryCount,
                    UniqueKeyCount = dictionary.Count,
                    PageSize = 16384
                };
                // The original span, not a copy, is handed to the archive writer along with the
                // page key that opened the database.
                HpakFile.EncryptToFile(databasePath, path, pageKey, optionalPackDek32, hpakHeaderMetadata, CompressionLevel.Optimal);
            }
            // The unique count is the number of groups, while entryCount counts every accepted
            // input entry, duplicates included.
            return new SqliteDictionaryBuildResult(path, entryCount, dictionary.Count, duplicateKeyCount);
        }
        finally
        {
            // Zeroing runs on success and failure alike; for plain builds the arrays are empty and
            // nothing changes.
            CryptographicOperations.ZeroMemory(pageKey);
            CryptographicOperations.ZeroMemory(hashKey);
            CryptographicOperations.ZeroMemory(rowKey);
            if (sealAsArchive && File.Exists(databasePath))
            {
                try
                {
                    File.Delete(databasePath);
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
        // Keys are grouped by exact ordinal match after normalization; for example two accepted
        // entries whose keys normalize alike, translated "A" and "B", give one group with two
        // distinct translations and acceptedCount 2.
        Dictionary<string, GroupAccumulator> dictionary = new(StringComparer.Ordinal);
        acceptedCount = 0;
        foreach (DictionaryEntry item in entries)
        {
            // When normalize is set, both sides are normalized and the key is always rebuilt from
            // the English text, ignoring any supplied EnNorm.
            string en = (normalize ? FuzzyLookupIndex.NormalizeText(item.En) : item.En);
            string vi = (normalize ? FuzzyLookupIndex.NormalizeText(item.Vi) : item.Vi);
            // Entries with a blank English or Vietnamese side, after optional normalization, are
            // dropped and not counted.
            if (string.IsNullOrWhiteSpace(en) || string.IsNullOrWhiteSpace(vi))
            {
                continue;
            }
            // Without normalize, a supplied EnNorm is still passed through NormalizeKey, so the
            // key is canonical either way.
            string enNorm = ((normalize || string.IsNullOrWhiteSpace(item.EnNorm)) ? FuzzyLookupIndex.NormalizeKey(en) : FuzzyLookupIndex.NormalizeKey(item.EnNorm));
            if (enNorm.Length == 0)
            {
                continue;
            }
            // Translations are compared and stored trimmed, so values differing only in
            // surrounding whitespace are treated as one.
            string trim = vi.Trim();
            // Counted only after both blank checks pass, so skipped entries never inflate
            // entry_count.
            acceptedCount++;
            // The first entry for a key fixes its canonical English, numbers, negations and stored
            // translation; later entries only add to DistinctTranslations.
            if (!dictionary.TryGetValue(enNorm, out var value))
            {
                string[] numbers = FuzzyLookupIndex.ExtractNumbers(en);
                HashSet<string> negations = FuzzyLookupIndex.ExtractNegations(en);
                // Negations come from a set, so they are sorted ordinally to make the comma-joined
                // text stable across runs; numbers keep extraction order.
                string negationsCsv = ((negations.Count != 0) ? string.Join(',', negations.OrderBy((string negation) => negation, StringComparer.Ordinal)) : string.Empty);
                value = new GroupAccumulator
                {
                    EnNorm = enNorm,
                    CanonicalEn = en.Trim(),
                    NumbersCsv = ((numbers.Length != 0) ? string.Join(',', numbers) : string.Empty),
                    NegationsCsv = negationsCsv,
                    FirstTranslation = trim
                };
                // The first translation is added to the set too, so a key seen once has a count of
                // 1.
                value.DistinctTranslations.Add(trim);
                dictionary[enNorm] = value;
                continue;
            }
            // Adding an existing translation to the set is a no-op, so repeating the same pair
            // never raises the count.
            value.DistinctTranslations.Add(trim);
        }
        return dictionary;
    }

    /// <summary>
    /// Holds the state for one normalized key while grouping; all fields except
    /// DistinctTranslations are fixed from the first entry seen.
    /// </summary>
    private sealed class GroupAccumulator
    {
        public required string EnNorm { get; init; }

        public required string CanonicalEn { get; init; }

        public required string NumbersCsv { get; init; }

        public required string NegationsCsv { get; init; }

        public required string FirstTranslation { get; init; }

        /// <summary>
        /// Ordinal comparison means translations differing only in case are counted separately.
        /// </summary>
        public HashSet<string> DistinctTranslations { get; } = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Recreates the full schema on the given connection; the drops make it safe to run against a
    /// file that already has these tables.
    /// </summary>
    private static void CreateSchema(SqliteConnection connection)
    {
        // entries_fts is an external-content FTS5 table over entries keyed by id, so it is not
        // filled automatically; the builders insert each FTS row themselves with the same id as
        // its entry row.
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
    /// Returns a prepared insert plus its eight parameters, in the same order as the out arguments,
    /// so callers can reuse one command for every row.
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

        // Each parameter's declared SqliteType only affects how the assigned value is bound; the
        // builders assign values in this declaration order.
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
    /// Prepares the FTS insert whose rowid must equal the entries id so the external-content link
    /// resolves.
    /// </summary>
    private static SqliteCommand CreateFtsCommand(SqliteConnection connection, SqliteTransaction transaction, out SqliteParameter idParam, out SqliteParameter enNormParam)
    {
        SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.Transaction = transaction;
        // Only the normalized key is indexed, so full-text matches work on keys, not on the
        // original English text.
        sqliteCommand.CommandText = "INSERT INTO entries_fts(rowid, en_norm) VALUES(@id, @en_norm);";
        idParam = sqliteCommand.Parameters.Add("@id", SqliteType.Integer);
        enNormParam = sqliteCommand.Parameters.Add("@en_norm", SqliteType.Text);
        return sqliteCommand;
    }

    /// <summary>
    /// Yields entries lazily, one per line; the reader leaves the stream open, so the caller stays
    /// responsible for disposing it.
    /// </summary>
    private static IEnumerable<DictionaryEntry> ReadJsonLines(Stream stream)
    {
        using StreamReader sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
        string line;
        while ((line = sr.ReadLine()) != null)
        {
            // Blank lines are skipped rather than treated as malformed JSON.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            DictionaryEntry dictionaryEntry;
            // A line that fails to parse is silently skipped, so a bad line loses only that entry
            // and does not stop the build.
            try
            {
                dictionaryEntry = JsonSerializer.Deserialize<DictionaryEntry>(line);
            }
            catch (JsonException)
            {
                continue;
            }
            // A line holding the JSON literal null deserializes to null and is skipped.
            if (dictionaryEntry != null)
            {
                yield return dictionaryEntry;
            }
        }
    }

    /// <summary>
    /// Upserts one metadata pair inside the caller's transaction, so writing the same key twice
    /// keeps the last value.
    /// </summary>
    private static void SetMetadata(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        using SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.Transaction = transaction;
        // ON CONFLICT on the primary key turns a repeated key into an update instead of a
        // constraint error.
        sqliteCommand.CommandText = "INSERT INTO translation_metadata(key, value) VALUES(@key, @value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
        sqliteCommand.Parameters.AddWithValue("@key", key);
        sqliteCommand.Parameters.AddWithValue("@value", value);
        sqliteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs SQL without a transaction, which is what lets VACUUM and the schema script execute
    /// outside the build transaction.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand sqliteCommand = connection.CreateCommand();
        sqliteCommand.CommandText = sql;
        sqliteCommand.ExecuteNonQuery();
    }
}
