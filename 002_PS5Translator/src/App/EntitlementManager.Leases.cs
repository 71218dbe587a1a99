using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Security;

namespace App;

/// <summary>
/// The licence-lease side of the entitlement state, as LicenseUnlockClient uses it. A lease counts
/// only after its Ed25519 signature verifies against the caller's public key and it is bound to
/// this device; nothing here makes or accepts a lease any other way. The verified lease is kept in
/// the secret store the program activates, and its data key becomes the pack key of its tier.
/// </summary>
public static partial class EntitlementManager
{
    /// <summary>Name under which the lease JSON is kept in the activated secret store.</summary>
    private const string LeaseSecretName = "entitlement.lease";

    private static ITranslationClient? secretStore;
    private static SignedUnlockLease? currentLease;
    private static bool leaseRejected;
    private static string? requiredMinVersion;
    private static string? requiredLatestVersion;
    private static string? requiredStoreUrl;
    private static string? requirementMessage;

    /// <summary>
    /// Sets the secret store that leases are read from and saved to. The device id argument is
    /// accepted for callers that pass one; the device hash is always computed here.
    /// </summary>
    public static void Activate(ITranslationClient secretStore, string? deviceId)
    {
        ArgumentNullException.ThrowIfNull(secretStore);
        lock (Gate)
        {
            EntitlementManager.secretStore = secretStore;
        }
    }

    /// <summary>SHA-256 (lower-case hex) of this device's identity; leases are bound to it.</summary>
    public static string GetDeviceHash()
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceIdentity()))).ToLowerInvariant();
    }

    /// <summary>True for a well-formed device hash: exactly 64 hex digits.</summary>
    public static bool IsValidHwidHash(string? hwidHash)
    {
        return !string.IsNullOrEmpty(hwidHash) && hwidHash.Length == 64 && hwidHash.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Reads the saved lease from the secret store and applies it when it verifies. A saved lease
    /// that does not verify is dropped and reported as tampered in the status.
    /// </summary>
    public static async Task ApplyLeaseBytesAsync(ReadOnlyMemory<byte> publicKey, CancellationToken cancellationToken)
    {
        ITranslationClient? store;
        lock (Gate)
        {
            store = secretStore;
        }
        if (store == null)
        {
            return;
        }
        string json = await store.Translate(LeaseSecretName, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }
        SignedUnlockLease? lease = null;
        try
        {
            lease = JsonSerializer.Deserialize<SignedUnlockLease>(json);
        }
        catch (JsonException)
        {
        }
        if (lease != null && VerifyLease(lease, publicKey.Span, GetDeviceHash(), null))
        {
            ApplyLease(lease);
            return;
        }
        lock (Gate)
        {
            leaseRejected = true;
        }
        EntitlementStateChanged?.Invoke();
    }

    /// <summary>The applied lease, or null when there is none or it has expired.</summary>
    public static SignedUnlockLease? GetCurrentLease(DateTimeOffset? now)
    {
        lock (Gate)
        {
            if (currentLease == null || currentLease.IsExpiredUnix(DateHeaderSink.A(now ?? DateTimeOffset.UtcNow)))
            {
                return null;
            }
            return currentLease;
        }
    }

    public static RuntimeEntitlementStatus GetEntitlementStatus(DateTimeOffset? now)
    {
        lock (Gate)
        {
            bool forceUpdate = !string.IsNullOrWhiteSpace(requiredMinVersion);
            SignedUnlockLease? lease = currentLease;
            bool expired = lease != null && lease.IsExpiredUnix(DateHeaderSink.A(now ?? DateTimeOffset.UtcNow));
            if (lease == null || expired)
            {
                return new RuntimeEntitlementStatus(
                    false,
                    forceUpdate,
                    expired || leaseRejected,
                    "free",
                    requiredMinVersion ?? string.Empty,
                    requiredLatestVersion ?? string.Empty,
                    requiredStoreUrl ?? string.Empty,
                    lease?.ExpiresAtUnix,
                    0UL,
                    requirementMessage ?? (expired ? "The licence lease has expired." : leaseRejected ? "The saved licence lease is not valid." : "No licence is active."));
            }
            return new RuntimeEntitlementStatus(
                !forceUpdate,
                forceUpdate,
                false,
                lease.Tier,
                requiredMinVersion ?? lease.MinVersion,
                requiredLatestVersion ?? lease.LatestVersion,
                requiredStoreUrl ?? lease.StoreUrl,
                lease.ExpiresAtUnix,
                lease.FeaturesMask,
                requirementMessage ?? "Licence active.");
        }
    }

    /// <summary>Records a verified upgrade requirement; the status then reports a forced update.</summary>
    public static Task ApplyVersionRequirementAsync(string minVersion, string latestVersion, string storeUrl, string error, long issuedAtUnix, CancellationToken cancellationToken)
    {
        lock (Gate)
        {
            requiredMinVersion = string.IsNullOrWhiteSpace(minVersion) ? null : minVersion.Trim();
            requiredLatestVersion = string.IsNullOrWhiteSpace(latestVersion) ? null : latestVersion.Trim();
            requiredStoreUrl = string.IsNullOrWhiteSpace(storeUrl) ? null : storeUrl.Trim();
            requirementMessage = string.IsNullOrWhiteSpace(error) ? null : error;
        }
        EntitlementStateChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves a verified lease to the secret store and applies it. It verifies nothing itself, so it
    /// stays internal to LicenseUnlockClient, which calls it only with a lease VerifyLease accepted.
    /// </summary>
    internal static async Task UploadLeaseAsync(SignedUnlockLease lease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ITranslationClient? store;
        lock (Gate)
        {
            store = secretStore;
        }
        if (store != null)
        {
            await store.Convert(LeaseSecretName, JsonSerializer.Serialize(lease), cancellationToken).ConfigureAwait(false);
        }
        ApplyLease(lease);
    }

    /// <summary>
    /// True when the lease's signature verifies over its canonical text, it is bound to the given
    /// device hash (ignoring case) and it has not expired.
    /// </summary>
    public static bool VerifyLease(SignedUnlockLease lease, ReadOnlySpan<byte> publicKey, string deviceId, DateTimeOffset? now)
    {
        if (lease == null || !string.Equals(lease.HwidHash, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!VerifySignature(publicKey, lease.BuildCanonicalSigningPayload(), lease.SignatureBase64))
        {
            return false;
        }
        return !lease.IsExpiredUnix(DateHeaderSink.A(now ?? DateTimeOffset.UtcNow));
    }

    /// <summary>True when the notice's signature verifies and it is bound to the given device hash.</summary>
    public static bool VerifyUpgradeNotice(SignedUpgradeNotice notice, ReadOnlySpan<byte> publicKey, string deviceId)
    {
        return notice != null
            && string.Equals(notice.HwidHash, deviceId, StringComparison.OrdinalIgnoreCase)
            && VerifySignature(publicKey, notice.BuildCanonicalSigningPayload(), notice.SignatureBase64);
    }

    private static bool VerifySignature(ReadOnlySpan<byte> publicKey, string canonicalText, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        return EdwardsCurve.A(publicKey, Encoding.UTF8.GetBytes(canonicalText), signature);
    }

    private static void ApplyLease(SignedUnlockLease lease)
    {
        byte[]? dataKey = null;
        try
        {
            dataKey = string.IsNullOrWhiteSpace(lease.DekBase64) ? null : Convert.FromBase64String(lease.DekBase64);
        }
        catch (FormatException)
        {
        }
        lock (Gate)
        {
            currentLease = lease;
            leaseRejected = false;
            if (dataKey != null && dataKey.Length > 0)
            {
                PackKeys[lease.PackTier] = dataKey;
            }
        }
        EntitlementStateChanged?.Invoke();
    }
}
