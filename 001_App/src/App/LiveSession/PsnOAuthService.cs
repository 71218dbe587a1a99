using System;
using System.Buffers.Binary;

namespace App.LiveSession;

/// <summary>
/// PSN account helpers of the PS5 pairing page.
/// </summary>
public static partial class PsnOAuthService
{
    /// <summary>
    /// The Remote Play account id of a numeric PSN account id: its eight bytes, little-endian,
    /// in Base64 (e.g. 1 gives "AQAAAAAAAAA=").
    /// </summary>
    public static string EncodeAccountId(ulong accountId)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, accountId);
        return Convert.ToBase64String(bytes);
    }
}
