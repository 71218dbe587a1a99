/*
 * Converts a SQLCipher-style encrypted SQLite database into an HPAK container and back again.
 * EncryptToFile checks and decrypts each source page, gzip-compresses the plaintext pages and
 * writes them through ChunkEncryptStream as AES-GCM chunks, after a header protected by an HMAC.
 * DecryptToFile checks that header MAC, streams the chunks back through ChunkDecryptStream and
 * gzip, and re-encrypts every page under a device key with a fresh salt. Both paths write to a
 * temporary file that replaces the target only on success, and they zero the pack key at the end.
 * The header MAC is the associated data for every chunk, which binds the chunks to their header.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using App;
using PS5Translator.Core.Dictionary;

namespace PS5Translator.Core.Dictionary
{
    /// <summary>
    /// Serialized as UTF-8 JSON into the HPAK header, where the header MAC covers it.
    /// </summary>
    public sealed class HpakHeaderMetadata
    {
        /// <summary>
        /// DecryptToFile rejects any value below 2.
        /// </summary>
        [JsonPropertyName("v")] public int Version { get; set; } = 2;
        [JsonPropertyName("pack_tier")] public int PackTier { get; set; }
        [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
        [JsonPropertyName("game_title")] public string GameTitle { get; set; }
        [JsonPropertyName("entry_count")] public int EntryCount { get; set; }
        [JsonPropertyName("unique_key_count")] public int UniqueKeyCount { get; set; }
        /// <summary>
        /// A value of zero or less falls back to 16384 on both paths.
        /// </summary>
        [JsonPropertyName("page_size")] public int PageSize { get; set; } = 16384;
        /// <summary>
        /// EncryptToFile overwrites this with the counted pages. When it is 0, DecryptToFile skips
        /// its page-count check.
        /// </summary>
        [JsonPropertyName("total_pages")] public int TotalPages { get; set; }
    }
}

namespace DictionaryCatalog
{
    public static partial class HpakFile
    {
        /// <summary>
        /// The first 8 bytes of every container; the header MAC also covers them.
        /// </summary>
        private static ReadOnlySpan<byte> MagicBytes => "HPAK1\0\0\0"u8;

        /// <summary>
        /// Returns false instead of throwing on a missing file, an IO error or a file shorter than
        /// 8 bytes. FileShare.ReadWrite lets it probe files that other handles hold open for
        /// writing.
        /// </summary>
        public static bool IsHpakFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                Span<byte> magic = stackalloc byte[8];
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return fs.Read(magic) == 8 && magic.SequenceEqual(MagicBytes);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes magic, 4-byte little-endian JSON length, JSON, 8-byte base IV and a 32-byte
        /// header MAC, followed by the chunked, compressed pages. It mutates meta's PageSize and
        /// TotalPages.
        /// </summary>
        public static void EncryptToFile(
            string sourcePlainSqlitePath,
            string outputPath,
            ReadOnlySpan<byte> sourceSqlCipherPageKey32,
            ReadOnlySpan<byte> packDek32,
            HpakHeaderMetadata meta,
            CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            int pageSize = meta.PageSize > 0 ? meta.PageSize : 16384;
            long fileLen = new FileInfo(sourcePlainSqlitePath).Length;
            // For example, with 16384-byte pages a 1,000,000-byte file leaves 576 bytes over and
            // is rejected, while 1,638,400 bytes gives 100 pages.
            if (fileLen <= 0 || fileLen % pageSize != 0)
                throw new InvalidDataException($"SQLite file length {fileLen} is not a multiple of the page size.");

            int totalPages = (int)(fileLen / pageSize);
            meta.PageSize = pageSize;
            meta.TotalPages = totalPages;

            // The result of PayloadCipher.DecryptBody keys both the header HMAC and the AES-GCM
            // chunks, and the finally block zeroes it.
            byte[] dek = PayloadCipher.DecryptBody(packDek32);
            byte[] metaJson = JsonSerializer.SerializeToUtf8Bytes(meta);
            // Becomes the first 8 bytes of every chunk nonce.
            byte[] baseIv = RandomNumberGenerator.GetBytes(8);

            string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // A random suffix keeps parallel writers apart. FileMode.CreateNew below fails rather
            // than reuse an existing file.
            string tempPath = $"{outputPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024))
                {
                    Span<byte> len = stackalloc byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(len, metaJson.Length);
                    output.Write(MagicBytes);
                    output.Write(len);
                    output.Write(metaJson);
                    output.Write(baseIv);
                    byte[] headerMac = ComputeHeaderMac(dek, len, metaJson, baseIv);
                    output.Write(headerMac);

                    // The using declarations dispose in reverse order: input, then gzip, then
                    // blockWriter. This makes gzip emit its trailer into blockWriter before
                    // blockWriter writes its final chunk. leaveOpen keeps gzip from disposing
                    // blockWriter a second time.
                    using var blockWriter = new ChunkEncryptStream(output, dek, baseIv, headerMac);
                    using var gzip = new GZipStream(blockWriter, compressionLevel, leaveOpen: true);
                    using var input = new FileStream(sourcePlainSqlitePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
                    byte[] page = new byte[pageSize];
                    byte[] plain = new byte[pageSize];
                    ReadExactly(input, page.AsSpan());
                    // Page 1 starts with the 16-byte salt, which yields the HMAC key used to check
                    // every source page.
                    byte[] salt = page.AsSpan(0, 16).ToArray();
                    byte[] perPackSqlCipherKey = DerivePerPackSqlCipherKey(sourceSqlCipherPageKey32, salt);

                    using var source = Aes.Create();
                    // The raw source key is used for AES-CBC, and the derived key only for page
                    // MACs.
                    source.Key = sourceSqlCipherPageKey32.ToArray();
                    DecryptSqlCipherPage(source, perPackSqlCipherKey, page, plain, 1, pageSize);
                    gzip.Write(plain);
                    // Pages are numbered from 1 because the page number is part of each page MAC.
                    // Page 1 is handled before the loop because the salt comes from it.
                    for (int pageNo = 2; pageNo <= totalPages; pageNo++)
                    {
                        ReadExactly(input, page.AsSpan());
                        DecryptSqlCipherPage(source, perPackSqlCipherKey, page, plain, pageNo, pageSize);
                        gzip.Write(plain);
                    }
                    // ChunkEncryptStream.Flush does nothing, so this cannot cut a partial chunk.
                    // Chunks end only when the buffer fills or on dispose.
                    gzip.Flush();
                }

                // Runs after the using block has closed the file, so the rename sees complete
                // data.
                File.Move(tempPath, outputPath, overwrite: true);
            }
            catch
            {
                // Cleanup failures are swallowed so that the original exception is rethrown.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
            }
        }

        /// <summary>
        /// Returns the header metadata only after the page count has been checked and the output
        /// has been moved into place.
        /// </summary>
        public static HpakHeaderMetadata DecryptToFile(
            string hpakPath,
            string outputPlainSqlitePath,
            ReadOnlySpan<byte> packDek32,
            ReadOnlySpan<byte> deviceSqlCipherKey32)
        {
            byte[] dek = PayloadCipher.DecryptBody(packDek32);
            string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPlainSqlitePath));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string tempPath = $"{outputPlainSqlitePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                HpakHeaderMetadata meta;
                using (var input = new FileStream(hpakPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
                {
                    Span<byte> prefix = stackalloc byte[12];
                    ReadExactly(input, prefix);
                    if (!prefix[..8].SequenceEqual(MagicBytes))
                        throw new InvalidDataException("Unsupported HPAK container.");
                    int jsonLen = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(8, 4));
                    // Only lengths from 3 to 65536 bytes are accepted, which bounds the allocation
                    // before the MAC is checked.
                    if (jsonLen <= 2 || jsonLen > 64 * 1024)
                        throw new InvalidDataException("Invalid HPAK metadata length.");

                    byte[] metaJson = new byte[jsonLen];
                    ReadExactly(input, metaJson.AsSpan());
                    byte[] baseIv = new byte[8];
                    ReadExactly(input, baseIv.AsSpan());
                    byte[] storedHeaderMac = new byte[32];
                    ReadExactly(input, storedHeaderMac.AsSpan());
                    // The length bytes are taken from the file exactly as stored, the same bytes
                    // the writer fed into the MAC.
                    byte[] expectedHeaderMac = ComputeHeaderMac(dek, prefix.Slice(8, 4), metaJson, baseIv);
                    if (!CryptographicOperations.FixedTimeEquals(storedHeaderMac, expectedHeaderMac))
                        throw new CryptographicException("HPAK header authentication failed.");

                    // JSON is parsed only after authentication, so a tampered header fails on the
                    // MAC and not in the parser.
                    meta = JsonSerializer.Deserialize<HpakHeaderMetadata>(metaJson)
                        ?? throw new InvalidDataException("Missing HPAK metadata.");
                    if (meta.Version < 2)
                        throw new InvalidDataException("Unsupported HPAK payload version; legacy SHA256-CTR packs are disabled.");
                    int pageSize = meta.PageSize > 0 ? meta.PageSize : 16384;
                    // Each output file gets a new salt. That gives it its own page-MAC key, and
                    // EncryptSqlCipherPage stores the salt at the start of page 1.
                    byte[] salt = RandomNumberGenerator.GetBytes(16);
                    byte[] perPackSqlCipherKey = DerivePerPackSqlCipherKey(deviceSqlCipherKey32, salt);
                    using var outputAes = Aes.Create();
                    outputAes.Key = deviceSqlCipherKey32.ToArray();

                    using var blockReader = new ChunkDecryptStream(input, dek, baseIv, storedHeaderMac);
                    // leaveOpen is false here, so disposing gzip also disposes blockReader.
                    using var gzip = new GZipStream(blockReader, CompressionMode.Decompress, leaveOpen: false);
                    using var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024);
                    byte[] plain = new byte[pageSize];
                    byte[] sqlCiphered = new byte[pageSize];
                    int pageNo = 0;
                    // Returns false only when the stream ends exactly on a page boundary. A
                    // partial final page throws.
                    while (ReadExactly(gzip, plain))
                    {
                        pageNo++;
                        EncryptSqlCipherPage(outputAes, perPackSqlCipherKey, salt, plain, sqlCiphered, pageNo, pageSize);
                        output.Write(sqlCiphered);
                        // Clears the plaintext page before the buffer is reused or abandoned.
                        CryptographicOperations.ZeroMemory(plain);
                    }
                    // When the header states a count, truncation or extra pages are rejected here,
                    // before the file is moved into place.
                    if (meta.TotalPages > 0 && pageNo != meta.TotalPages)
                        throw new InvalidDataException($"HPAK page count mismatch: expected {meta.TotalPages}, got {pageNo}.");

                    output.Flush();
                }

                File.Move(tempPath, outputPlainSqlitePath, overwrite: true);
                return meta;
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dek);
            }
        }

        /// <summary>
        /// HMAC-SHA256 over magic, length bytes, JSON and base IV, in that order. The writer and
        /// the reader must feed identical bytes.
        /// </summary>
        private static byte[] ComputeHeaderMac(byte[] packDek, ReadOnlySpan<byte> metaLength, byte[] metaJson, byte[] baseIv)
        {
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, packDek);
            hmac.AppendData(MagicBytes);
            hmac.AppendData(metaLength);
            hmac.AppendData(metaJson);
            hmac.AppendData(baseIv);
            return hmac.GetHashAndReset();
        }

        /// <summary>
        /// Each salt byte is XORed with 0x3A to form the PBKDF2 salt. Two SHA-256 iterations then
        /// give a 32-byte key, so the same key and salt always derive the same result.
        /// </summary>
        private static byte[] DerivePerPackSqlCipherKey(ReadOnlySpan<byte> sqlCipherKey, ReadOnlySpan<byte> salt)
        {
            Span<byte> info = stackalloc byte[16];
            for (int i = 0; i < info.Length; i++)
                info[i] = (byte)(salt[i] ^ 0x3A);
            return Rfc2898DeriveBytes.Pbkdf2(sqlCipherKey, info, 2, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// Layout: [16-byte salt, page 1 only][AES-CBC ciphertext][16-byte IV][32-byte HMAC]. The
        /// MAC is checked before any decryption.
        /// </summary>
        private static void DecryptSqlCipherPage(Aes aes, byte[] perPackSqlCipherKey, byte[] ciphered, byte[] plain, int pageNo, int pageSize)
        {
            // With 16384-byte pages, reserved is 16336. Page 1 then encrypts bytes 16..16335
            // (16320 bytes) and other pages 0..16335. Both lengths are multiples of 16, as CBC
            // without padding requires.
            int reserved = pageSize - 48;
            int offset = pageNo == 1 ? 16 : 0;
            int length = reserved - offset;
            Span<byte> pageIndex = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(pageIndex, pageNo);
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, perPackSqlCipherKey);
            // length + 16 takes in the IV that follows the ciphertext, so the MAC covers both. The
            // page number is appended to stop pages being swapped.
            hmac.AppendData(ciphered.AsSpan(offset, length + 16));
            hmac.AppendData(pageIndex);
            Span<byte> mac = stackalloc byte[32];
            hmac.GetHashAndReset(mac);
            if (!CryptographicOperations.FixedTimeEquals(mac, ciphered.AsSpan(pageSize - 32, 32)))
                throw new CryptographicException("SQLCipher page authentication failed.");

            // The 48 tail bytes of the plain page stay zero.
            Array.Clear(plain, 0, pageSize);
            // The salt's slot on page 1 is replaced by the standard SQLite header string.
            if (pageNo == 1)
                "SQLite format 3\0"u8.CopyTo(plain.AsSpan(0, 16));
            ReadOnlySpan<byte> iv = ciphered.AsSpan(reserved, 16);
            Buffer.BlockCopy(aes.DecryptCbc(ciphered.AsSpan(offset, length), iv, PaddingMode.None), 0, plain, offset, length);
        }

        /// <summary>
        /// The mirror of DecryptSqlCipherPage: salt on page 1, a random IV per page, and the MAC
        /// over ciphertext, IV and page number. The MAC is written straight into the last 32 bytes.
        /// </summary>
        private static void EncryptSqlCipherPage(Aes aes, byte[] perPackSqlCipherKey, byte[] salt, byte[] plain, byte[] ciphered, int pageNo, int pageSize)
        {
            int reserved = pageSize - 48;
            int offset = pageNo == 1 ? 16 : 0;
            int length = reserved - offset;
            if (pageNo == 1)
                Buffer.BlockCopy(salt, 0, ciphered, 0, 16);

            Span<byte> iv = ciphered.AsSpan(reserved, 16);
            RandomNumberGenerator.Fill(iv);
            Buffer.BlockCopy(aes.EncryptCbc(plain.AsSpan(offset, length), iv, PaddingMode.None), 0, ciphered, offset, length);

            Span<byte> pageIndex = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(pageIndex, pageNo);
            using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, perPackSqlCipherKey);
            hmac.AppendData(ciphered.AsSpan(offset, length + 16));
            hmac.AppendData(pageIndex);
            hmac.GetHashAndReset(ciphered.AsSpan(pageSize - 32, 32));
        }

        /// <summary>
        /// Throws on any short read, even one at the start. Used for the fixed-size header fields
        /// and source pages.
        /// </summary>
        private static void ReadExactly(Stream stream, Span<byte> destination)
        {
            int offset = 0;
            while (offset < destination.Length)
            {
                int read = stream.Read(destination[offset..]);
                if (read <= 0) throw new EndOfStreamException("Unexpected end of HPAK stream.");
                offset += read;
            }
        }

        /// <summary>
        /// Page reader that tells a clean end of stream (false) apart from a truncated page
        /// (exception).
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] destination)
        {
            int offset = 0;
            while (offset < destination.Length)
            {
                int read = stream.Read(destination, offset, destination.Length - offset);
                if (read <= 0)
                {
                    if (offset == 0) return false;
                    throw new EndOfStreamException("Unexpected end of partial HPAK page.");
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Write-only stream that buffers plaintext into 256 KiB chunks. Each chunk is written as
        /// [4-byte little-endian plaintext length][ciphertext][16-byte GCM tag].
        /// </summary>
        private sealed class ChunkEncryptStream : Stream
        {
            private readonly Stream _output;
            private readonly byte[] _packDek;
            private readonly byte[] _baseIv;
            private readonly byte[] _headerMac;
            private readonly byte[] _buffer = new byte[256 * 1024];
            private int _bufferOffset;
            /// <summary>
            /// Last 4 bytes of the GCM nonce. It is incremented once per chunk, the final empty
            /// chunk included.
            /// </summary>
            private uint _counter;
            private bool _disposed;

            public ChunkEncryptStream(Stream output, byte[] packDek, byte[] baseIv, byte[] headerMac)
            {
                _output = output;
                _packDek = packDek;
                _baseIv = baseIv;
                _headerMac = headerMac;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

            /// <summary>
            /// For example, a 300,000-byte write into an empty buffer fills 262,144 bytes, emits
            /// chunk 0, and leaves 37,856 bytes buffered.
            /// </summary>
            public override void Write(ReadOnlySpan<byte> buffer)
            {
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int copy = Math.Min(buffer.Length - offset, _buffer.Length - _bufferOffset);
                    buffer.Slice(offset, copy).CopyTo(_buffer.AsSpan(_bufferOffset));
                    _bufferOffset += copy;
                    offset += copy;
                    if (_bufferOffset == _buffer.Length) FlushBlock();
                }
            }

            public override void Flush() { }

            /// <summary>
            /// Emits any partial chunk, then a zero-length chunk that carries only a tag. The
            /// _disposed guard keeps these from being written twice.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && !_disposed)
                {
                    _disposed = true;
                    if (_bufferOffset > 0) FlushBlock();
                    WriteBlock(ReadOnlySpan<byte>.Empty);
                    _output.Flush();
                }
                base.Dispose(disposing);
            }

            private void FlushBlock()
            {
                WriteBlock(_buffer.AsSpan(0, _bufferOffset));
                _bufferOffset = 0;
            }

            private void WriteBlock(ReadOnlySpan<byte> plaintext)
            {
                Span<byte> iv = stackalloc byte[12];
                _baseIv.AsSpan(0, 8).CopyTo(iv[..8]);
                // Big-endian counter after the 8-byte base IV, so each chunk of one pack gets a
                // distinct 12-byte nonce.
                BinaryPrimitives.WriteUInt32BigEndian(iv.Slice(8, 4), _counter++);
                Span<byte> lenBytes = stackalloc byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(lenBytes, plaintext.Length);
                _output.Write(lenBytes);

                int totalLength = plaintext.Length + 16;
                // The rented array may be larger than requested, so only totalLength bytes are
                // written.
                byte[] encryptedWithTag = System.Buffers.ArrayPool<byte>.Shared.Rent(totalLength);
                try
                {
                    Span<byte> ciphertext = encryptedWithTag.AsSpan(0, plaintext.Length);
                    Span<byte> tag = encryptedWithTag.AsSpan(plaintext.Length, 16);
                    // The header MAC is the associated data, so a chunk will not verify under any
                    // other header.
                    using var aesGcm = new AesGcm(_packDek, 16);
                    aesGcm.Encrypt(iv, plaintext, ciphertext, tag, _headerMac);
                    _output.Write(encryptedWithTag, 0, totalLength);
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(encryptedWithTag);
                }
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        private sealed partial class ChunkDecryptStream : Stream
        {
            /// <summary>
            /// Reads chunks in the writer's format and serves their plaintext from _buffer.
            /// _bufferOffset and _bufferLength mark the unread part.
            /// </summary>
            private readonly Stream _input;
            private readonly byte[] _packDek;
            private readonly byte[] _baseIv;
            private readonly byte[] _headerMac;
            private readonly byte[] _buffer = new byte[256 * 1024];
            private int _bufferOffset;
            private int _bufferLength;
            private uint _counter;
            private bool _ended;

            public ChunkDecryptStream(Stream input, byte[] packDek, byte[] baseIv, byte[] headerMac)
            {
                _input = input;
                _packDek = packDek;
                _baseIv = baseIv;
                _headerMac = headerMac;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            /// <summary>
            /// Loops until count bytes are copied or no more data arrives. It returns fewer bytes
            /// only at the end, and 0 means the stream is exhausted.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int total = 0;
                while (total < count)
                {
                    // ReadBlock is called only once the buffer is drained and _ended is still
                    // false. When it returns false, reading stops.
                    if (_bufferOffset >= _bufferLength && (_ended || !ReadBlock())) break;
                    int copy = Math.Min(count - total, _bufferLength - _bufferOffset);
                    Buffer.BlockCopy(_buffer, _bufferOffset, buffer, offset + total, copy);
                    _bufferOffset += copy;
                    total += copy;
                }
                return total;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
