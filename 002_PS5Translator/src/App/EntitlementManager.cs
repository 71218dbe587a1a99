using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace App;

/// <summary>
/// Holds the program's entitlement state: which dictionary pack keys the signed-in licence
/// unlocks. Pack keys arrive only with a licence lease, and no key ships with the program, so
/// until a lease has been applied every key request is refused and sealed packs stay closed.
/// </summary>
public static partial class EntitlementManager
{
    private static readonly object Gate = new();
    private static readonly Dictionary<int, byte[]> PackKeys = new();

    /// <summary>Raised whenever the set of unlocked pack keys changes.</summary>
    public static event Action? EntitlementStateChanged;

    /// <summary>
    /// Copies the pack key of one key version. False (and an empty array) when the current
    /// entitlement does not unlock that version.
    /// </summary>
    public static bool TryGetPackKey(int version, out byte[] packKey, string? deviceId)
    {
        lock (Gate)
        {
            if (PackKeys.TryGetValue(version, out var key))
            {
                packKey = (byte[])key.Clone();
                return true;
            }
        }

        packKey = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// The device key that unsealed pack copies in the cache are encrypted with. It exists only
    /// while some pack key is unlocked; without an entitlement it throws
    /// UnauthorizedAccessException.
    /// </summary>
    public static byte[] DeriveStorageKey()
    {
        byte[] baseKey;
        lock (Gate)
        {
            if (PackKeys.Count == 0)
            {
                throw new UnauthorizedAccessException("No entitlement is active on this device.");
            }

            baseKey = PackKeys.OrderBy(p => p.Key).First().Value;
            baseKey = (byte[])baseKey.Clone();
        }

        try
        {
            byte[] output = new byte[32];
            HKDF.DeriveKey(HashAlgorithmName.SHA256, baseKey, output, Encoding.UTF8.GetBytes(DeviceIdentity()), "ps5t.cache.storage-key"u8);
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(baseKey);
        }
    }

    /// <summary>
    /// A stable per-device, per-user number (not secret) that keyed packs mix into the rows they
    /// hand out.
    /// </summary>
    public static ulong GetWatermarkSeed()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("ps5t.watermark|" + DeviceIdentity()));
        return BinaryPrimitives.ReadUInt64LittleEndian(hash);
    }

    private static string DeviceIdentity() => $"{Environment.MachineName}|{Environment.UserName}";
}
