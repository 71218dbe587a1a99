using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using PS5Translator.Core.Dictionary;

namespace DictionaryCatalog
{
    public static partial class HpakFile
    {
        /// <summary>
        /// Reads the header metadata of an HPAK archive for listing it in the catalog. The header
        /// MAC needs the pack key, so this metadata is unauthenticated and is used for display
        /// only; DecryptToFile checks it before trusting it. Null for a file that is not an
        /// archive or whose header is damaged.
        /// </summary>
        public static HpakHeaderMetadata? ReadMetadata(string path)
        {
            try
            {
                if (!IsHpakFile(path)) return null;
                using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Span<byte> prefix = stackalloc byte[12];
                ReadExactly(input, prefix);
                int jsonLen = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(8, 4));
                if (jsonLen <= 2 || jsonLen > 64 * 1024) return null;
                byte[] metaJson = new byte[jsonLen];
                ReadExactly(input, metaJson.AsSpan());
                return JsonSerializer.Deserialize<HpakHeaderMetadata>(metaJson);
            }
            catch
            {
                return null;
            }
        }

        private sealed partial class ChunkDecryptStream
        {
            /// <summary>
            /// Reads and opens the next block written by ChunkEncryptStream.WriteBlock: a 4-byte
            /// little-endian length, the ciphertext and a 16-byte GCM tag, with the same nonce
            /// sequence and the header MAC as associated data. The zero-length terminator ends the
            /// stream (false). A stream cut off before its terminator, or a block that fails
            /// authentication, throws.
            /// </summary>
            private bool ReadBlock()
            {
                Span<byte> lenBytes = stackalloc byte[4];
                HpakFile.ReadExactly(_input, lenBytes);
                int length = BinaryPrimitives.ReadInt32LittleEndian(lenBytes);
                if (length < 0 || length > _buffer.Length)
                    throw new InvalidDataException("Invalid HPAK block length.");

                byte[] encryptedWithTag = new byte[length + 16];
                HpakFile.ReadExactly(_input, encryptedWithTag.AsSpan());
                Span<byte> iv = stackalloc byte[12];
                _baseIv.AsSpan(0, 8).CopyTo(iv[..8]);
                BinaryPrimitives.WriteUInt32BigEndian(iv.Slice(8, 4), _counter++);
                using (var aesGcm = new AesGcm(_packDek, 16))
                {
                    aesGcm.Decrypt(iv, encryptedWithTag.AsSpan(0, length), encryptedWithTag.AsSpan(length, 16), _buffer.AsSpan(0, length), _headerMac);
                }

                _bufferOffset = 0;
                _bufferLength = length;
                if (length == 0)
                {
                    _ended = true;
                    return false;
                }

                return true;
            }
        }
    }
}
