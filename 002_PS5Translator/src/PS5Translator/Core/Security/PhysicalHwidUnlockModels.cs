/*
 * Defines the JSON shapes for signed licensing data: an unlock lease tied to a hardware hash, an
 * upgrade or service notice, and a summary record of the current entitlement. Each signed class
 * holds its signature as Base64 in sig_b64 and builds canonical text from its other fields,
 * leaving the signature itself out of that text. The JsonPropertyName keys fix the wire format, so
 * renaming a property is harmless but changing a key stops existing payloads from binding.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Security;

/// <summary>
/// Canonical HWID-bound Ed25519 unlock lease payload. Version 1 leases use a shorter canonical form; version 2+ covers every field.
/// </summary>
public sealed class SignedUnlockLease
{
    /// <summary>
    /// Version picks the canonical layout in BuildCanonicalSigningPayload: 1 or lower gives the
    /// short form, and anything higher gives the full form.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 2;

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = "standard";

    [JsonPropertyName("pack_tier")]
    public int PackTier { get; set; }

    [JsonPropertyName("features")]
    public ulong FeaturesMask { get; set; } = 4503599627370495ul;

    [JsonPropertyName("min_ver")]
    public string MinVersion { get; set; } = "1.0.0";

    [JsonPropertyName("latest_ver")]
    public string LatestVersion { get; set; } = "1.0.0";

    [JsonPropertyName("store_url")]
    public string StoreUrl { get; set; } = string.Empty;

    [JsonPropertyName("hwid")]
    public string HwidHash { get; set; } = string.Empty;

    [JsonPropertyName("iat")]
    public long IssuedAtUnix { get; set; }

    /// <summary>
    /// Unix seconds; 0 or a negative value means the lease never expires, because both expiry
    /// checks first require ExpiresAtUnix &gt; 0.
    /// </summary>
    [JsonPropertyName("exp")]
    public long ExpiresAtUnix { get; set; }

    [JsonPropertyName("wm_seed")]
    public ulong WatermarkSeed { get; set; }

    [JsonPropertyName("dek_b64")]
    public string DekBase64 { get; set; } = string.Empty;

    [JsonPropertyName("sig_b64")]
    public string SignatureBase64 { get; set; } = string.Empty;

    /// <summary>
    /// The bound is inclusive: with ExpiresAtUnix = 1000, a time of 999 is still valid and 1000 is
    /// expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset nowUtc) =>
        ExpiresAtUnix > 0 && nowUtc.ToUnixTimeSeconds() >= ExpiresAtUnix;

    /// <summary>
    /// Expiry check against a caller-supplied Unix time.
    /// </summary>
    public bool IsExpiredUnix(long effectiveNowUnix) =>
        ExpiresAtUnix > 0 && effectiveNowUnix >= ExpiresAtUnix;

    /// <summary>
    /// Canonical lease text covered by the signature.
    /// </summary>
    public string BuildCanonicalSigningPayload()
    {
        // Versions 0 and below also take this branch and write SVER:1 whatever Version holds;
        // features mask, version strings and store URL are not in this text, so the signature does
        // not cover them.
        if (Version <= 1)
        {
            return $"""
                SVER:1
                PTIER:{PackTier}
                TIER:{Tier}
                HWID:{HwidHash}
                IAT:{IssuedAtUnix}
                EXP:{ExpiresAtUnix}
                WM:{WatermarkSeed}
                DEK:{DekBase64}
                """;
        }

        // SVER carries the real Version, and any change to labels, order or layout changes the
        // signed bytes and breaks verification of leases signed earlier.
        return $"""
            SVER:{Version}
            PTIER:{PackTier}
            TIER:{Tier}
            FMASK:{FeaturesMask}
            MINV:{MinVersion}
            LATEST:{LatestVersion}
            STORE:{StoreUrl}
            HWID:{HwidHash}
            IAT:{IssuedAtUnix}
            EXP:{ExpiresAtUnix}
            WM:{WatermarkSeed}
            DEK:{DekBase64}
            """;
    }
}

/// <summary>
/// Signed upgrade / service status envelope (detached Ed25519 over canonical text).
/// </summary>
public sealed class SignedUpgradeNotice
{
    /// <summary>
    /// Unlike the lease, this has no version-dependent layout; every Version value uses the single
    /// canonical form below.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 2;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("min_ver")]
    public string MinVersion { get; set; } = string.Empty;

    [JsonPropertyName("latest_ver")]
    public string LatestVersion { get; set; } = string.Empty;

    [JsonPropertyName("store_url")]
    public string StoreUrl { get; set; } = string.Empty;

    [JsonPropertyName("hwid")]
    public string HwidHash { get; set; } = string.Empty;

    [JsonPropertyName("iat")]
    public long IssuedAtUnix { get; set; }

    /// <summary>
    /// Error is not part of the canonical text, so the signature does not cover it.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    [JsonPropertyName("sig_b64")]
    public string SignatureBase64 { get; set; } = string.Empty;

    /// <summary>
    /// Canonical notice text covered by the signature.
    /// </summary>
    public string BuildCanonicalSigningPayload() =>
        $"""
        SVER:{Version}
        STATUS:{Status}
        MINV:{MinVersion}
        LATEST:{LatestVersion}
        STORE:{StoreUrl}
        HWID:{HwidHash}
        IAT:{IssuedAtUnix}
        """;
}

/// <summary>
/// Entitlement status summary for the running application.
/// </summary>
public sealed record RuntimeEntitlementStatus(
    bool IsUnlocked,
    bool IsForceUpdateRequired,
    bool IsLeaseExpiredOrTampered,
    string Tier,
    string RequiredMinVersion,
    string LatestVersion,
    string StoreUrl,
    long? ExpiresAtUnix,
    ulong ActiveFeatures,
    string Message);
