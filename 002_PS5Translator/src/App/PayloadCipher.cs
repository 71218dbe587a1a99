using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace App;

/// <summary>
/// Key schedule and row codec of dictionary packs. A pack's 32-byte data key (DEK) is never used
/// directly: HKDF-SHA256 derives one sub-key per purpose (SQLCipher page key, keyed lookup hash,
/// row encryption, HPAK stream). Rows are sealed with AES-256-GCM and bound to their row id and
/// normalized key. No key ships with the program: callers obtain DEKs from EntitlementManager.
/// </summary>
public static class PayloadCipher
{
    private const string TokenPrefix = "g1.";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>The SQLCipher page key of a pack.</summary>
    public static byte[] DecryptHeader(ReadOnlySpan<byte> packDek32) => Derive(packDek32, "ps5t.pack.page-key");

    /// <summary>The key of the keyed lookup hash (ReadNumericField).</summary>
    public static byte[] DecryptSignature(ReadOnlySpan<byte> packDek32) => Derive(packDek32, "ps5t.pack.key-hash");

    /// <summary>The row encryption key (ComposeKeyString / TryComposeKeyString).</summary>
    public static byte[] DecryptTrailer(ReadOnlySpan<byte> packDek32) => Derive(packDek32, "ps5t.pack.row-key");

    /// <summary>The key of the HPAK container stream and its header MAC.</summary>
    public static byte[] DecryptBody(ReadOnlySpan<byte> packDek32) => Derive(packDek32, "ps5t.pack.hpak-stream");

    /// <summary>
    /// Keyed lookup hash of a normalized key: the first 8 bytes of HMAC-SHA256, little-endian.
    /// </summary>
    public static long ReadNumericField(ReadOnlySpan<byte> hashKey, string normalizedKey)
    {
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(hashKey, Encoding.UTF8.GetBytes(normalizedKey ?? string.Empty), mac);
        return BinaryPrimitives.ReadInt64LittleEndian(mac);
    }

    /// <summary>
    /// Seals one translation into a text token "g1.&lt;base64(nonce | tag | ciphertext)&gt;". The row id
    /// and normalized key are the associated data, so a token copied to another row fails to open.
    /// </summary>
    public static string ComposeKeyString(ReadOnlySpan<byte> rowKey, long rowId, string normalizedKey, string translation)
    {
        byte[] plain = Encoding.UTF8.GetBytes(translation ?? string.Empty);
        byte[] sealedBytes = new byte[NonceSize + TagSize + plain.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(rowKey, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), BuildAssociatedData(rowId, normalizedKey));
        return TokenPrefix + Convert.ToBase64String(sealedBytes);
    }

    /// <summary>
    /// Opens a token made by ComposeKeyString. False for an empty key, a malformed token, or one
    /// that fails authentication (wrong key, row or normalized key). The watermark seed plays no
    /// part in opening a row.
    /// </summary>
    public static bool TryComposeKeyString(ReadOnlySpan<byte> rowKey, long rowId, ulong watermarkSeed, string normalizedKey, string token, out string translation)
    {
        translation = string.Empty;
        if (rowKey.Length != 32 || !TryDecodeToken(token, out byte[] sealedBytes))
        {
            return false;
        }

        byte[] plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(rowKey, TagSize);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), plain, BuildAssociatedData(rowId, normalizedKey));
        }
        catch (CryptographicException)
        {
            return false;
        }

        translation = Encoding.UTF8.GetString(plain);
        return true;
    }

    /// <summary>True when the text has the shape of a sealed row token.</summary>
    public static bool IsWellFormedToken(string? value) => TryDecodeToken(value, out _);

    private static bool TryDecodeToken(string? token, out byte[] sealedBytes)
    {
        sealedBytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(token) || !token.StartsWith(TokenPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            sealedBytes = Convert.FromBase64String(token[TokenPrefix.Length..]);
        }
        catch (FormatException)
        {
            return false;
        }

        return sealedBytes.Length >= NonceSize + TagSize;
    }

    private static byte[] BuildAssociatedData(long rowId, string normalizedKey)
    {
        byte[] keyBytes = Encoding.UTF8.GetBytes(normalizedKey ?? string.Empty);
        byte[] data = new byte[8 + keyBytes.Length];
        BinaryPrimitives.WriteInt64LittleEndian(data, rowId);
        keyBytes.CopyTo(data, 8);
        return data;
    }

    private static byte[] Derive(ReadOnlySpan<byte> packDek32, string purpose)
    {
        if (packDek32.Length != 32)
        {
            throw new ArgumentException("The pack key must be 32 bytes.", nameof(packDek32));
        }

        byte[] output = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, packDek32, output, ReadOnlySpan<byte>.Empty, Encoding.ASCII.GetBytes(purpose));
        return output;
    }
}
