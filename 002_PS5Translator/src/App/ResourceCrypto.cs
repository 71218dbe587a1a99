/*
 * Loads embedded resources by a keyed name tag and seals or unseals them with AES-GCM.
 * TryLoadEmbedded looks the resource up under an HMAC-derived name, then the plain name, then a
 * suffix match, and passes the bytes through UnwrapPayload. Encrypt writes a 32-byte header of
 * 4-byte magic, 12-byte nonce and 16-byte tag before the ciphertext, using a per-file key derived
 * by HKDF from a machine or user root key. The file path is both the HKDF info and the AES-GCM
 * associated data, so a payload only opens under the same path string it was sealed with.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using PronounGuides;
using Support;

namespace App
{
    public static class ResourceCrypto
    {
        private static readonly byte[] HmacMagic = [(byte)'H', (byte)'E', (byte)'N', (byte)'C'];

        private static readonly byte[] HkdfMagic = [(byte)'H', (byte)'B', (byte)'K', (byte)'2'];

        private static readonly byte[] HkdfIkm = new byte[32];

        private static readonly byte[] HmacKey = new byte[32];

        /// <summary>
        /// The result is deterministic: a fixed prefix plus the first 8 bytes of HMAC-SHA256 over
        /// the UTF-8 path, as 16 lowercase hex characters. The stack key is zeroed right after use.
        /// </summary>
        public static string ComputeHmacTag(string filePath)
        {
            Span<byte> key = stackalloc byte[HmacKey.Length];
            FormatApplier(key);
            byte[] pathBytes = Encoding.UTF8.GetBytes(filePath);
            Span<byte> hash = stackalloc byte[32];
            HMACSHA256.HashData(key, pathBytes, hash);
            CryptographicOperations.ZeroMemory(key);
            return HashHelper.LookupString(2145, 54952, 2, -118980367) + Convert.ToHexString(hash[..8]).ToLowerInvariant();
        }

        public static byte[] LoadEmbeddedOrThrow(Assembly assembly, string resourceName)
        {
            var bytes = TryLoadEmbedded(assembly, resourceName);
            return bytes ?? throw new FileNotFoundException(HashHelper.LookupString(2146, 54954, 37, -1504434829) + resourceName + HashHelper.LookupString(561, 13303, 2, -1660311643));
        }

        public static byte[]? TryLoadEmbedded(Assembly assembly, string? resourceName)
        {
            // A null assembly throws, while a null, empty or blank name returns null.
            ArgumentNullException.ThrowIfNull(assembly, HashHelper.LookupString(2147, 54991, 3, -1207633863));
            if (string.IsNullOrWhiteSpace(resourceName)) return null;

            string hashedName = ComputeHmacTag(resourceName);
            using var stream = assembly.GetManifestResourceStream(hashedName)
                ?? assembly.GetManifestResourceStream(resourceName)
                ?? FindResourceBySuffix(assembly, resourceName);
            if (stream is null) return null;

            using MemoryStream target = new();
            stream.CopyTo(target);
            // The original resourceName, not the hashed tag, is the path used for unwrapping, so
            // sealing must have used that exact string. This can return null when root-key
            // derivation fails.
            return UnwrapPayload(target.ToArray(), resourceName);
        }

        public static byte[] Encrypt(ReadOnlySpan<byte> plainBytes, string filePath, bool tier3 = false)
        {
            Span<byte> rootKeyMaterial = stackalloc byte[32];
            Span<byte> fileKey = stackalloc byte[32];
            // tier3 selects the per-user root key, and otherwise the per-machine one is used;
            // failure throws rather than writing an unsealed payload.
            if (!(tier3
                    ? KeyMaterialSource.TryDeriveCurrentUserRootKey(rootKeyMaterial)
                    : KeyMaterialSource.TryDeriveCurrentMachineRootKey(rootKeyMaterial)))
            {
                throw new InvalidOperationException(HashHelper.LookupString(2148, 54994, 46, -686834397));
            }

            // Magic selects the sealing tier so the decrypt path knows which root key to derive.
            ReadOnlySpan<byte> magic = tier3 ? HkdfMagic : HmacMagic;
            byte[] pathBytes = Encoding.UTF8.GetBytes(filePath);
            HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKeyMaterial, fileKey, magic, pathBytes);
            CryptographicOperations.ZeroMemory(rootKeyMaterial);

            // For example, a 100-byte plaintext gives a 132-byte envelope with the ciphertext at
            // bytes 32 to 131.
            byte[] envelope = new byte[32 + plainBytes.Length];
            magic.CopyTo(envelope.AsSpan(0, 4));
            Span<byte> nonce = envelope.AsSpan(4, 12);
            Span<byte> tag = envelope.AsSpan(16, 16);
            Span<byte> ct = envelope.AsSpan(32, plainBytes.Length);
            // A fresh random nonce on each call means sealing the same input twice gives different
            // bytes.
            RandomNumberGenerator.Fill(nonce);
            using AesGcm aes = new(fileKey, 16);
            aes.Encrypt(nonce, plainBytes, ct, tag, pathBytes);
            CryptographicOperations.ZeroMemory(fileKey);
            return envelope;
        }

        internal static byte[] UnwrapPayload(byte[] data, string filePath)
            => UnwrapPayloadCore(data, filePath);

        private static byte[]? UnwrapPayloadCore(byte[] data, string filePath)
        {
            // Data shorter than the 32-byte header, or without either magic, is returned
            // unchanged, so unsealed resources pass through.
            if (data.Length < 32) return data;

            bool tier1 = data[0] == HmacMagic[0] && data[1] == HmacMagic[1] && data[2] == HmacMagic[2] && data[3] == HmacMagic[3];
            // The tier3 check runs only when the tier1 magic did not match.
            bool tier3 = !tier1 && data[0] == HkdfMagic[0] && data[1] == HkdfMagic[1] && data[2] == HkdfMagic[2] && data[3] == HkdfMagic[3];
            if (!tier1 && !tier3) return data;

            Span<byte> rootKey = stackalloc byte[32];
            Span<byte> fileKey = stackalloc byte[32];
            if (!(tier3
                    ? KeyMaterialSource.TryDeriveCurrentUserRootKey(rootKey)
                    : KeyMaterialSource.TryDeriveCurrentMachineRootKey(rootKey)))
            {
                CryptographicOperations.ZeroMemory(rootKey);
                // A missing root key yields null rather than an exception.
                return null;
            }

            ReadOnlySpan<byte> magic = tier3 ? (ReadOnlySpan<byte>)HkdfMagic : HmacMagic;
            byte[] infoBytes = Encoding.UTF8.GetBytes(filePath);
            HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, fileKey, magic, infoBytes);
            CryptographicOperations.ZeroMemory(rootKey);

            int ctLen = data.Length - 32;
            byte[] plain = new byte[ctLen];
            try
            {
                using AesGcm aes = new(fileKey, 16);
                // A wrong key, a wrong path or altered bytes make Decrypt throw; the exception is
                // not caught here and reaches the caller after the finally zeroes the file key.
                aes.Decrypt(data.AsSpan(4, 12), data.AsSpan(32, ctLen), data.AsSpan(16, 16), plain, infoBytes);
                return plain;
            }
            finally { CryptographicOperations.ZeroMemory(fileKey); }
        }

        private static void FormatApplier(Span<byte> key)
        {
            // Each byte mixes HkdfIkm forward, HmacKey reversed and a position constant: i=0 uses
            // HkdfIkm[0], HmacKey[31] and 91, while i=31 uses HkdfIkm[31], HmacKey[0] and 308,
            // which truncates to 52.
            for (int i = 0; i < key.Length; i++)
                key[i] = (byte)(HkdfIkm[i] ^ HmacKey[31 - i] ^ (byte)(91 + i * 7));
        }

        private static Stream? FindResourceBySuffix(Assembly assembly, string fullPath)
        {
            // The match is a case-insensitive suffix check, and the first matching name in
            // manifest order wins if several match.
            var match = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(fullPath, StringComparison.OrdinalIgnoreCase));
            return match is null ? null : assembly.GetManifestResourceStream(match);
        }
    }
}
