/*
 * Carries the outcome of a license unlock attempt, optionally with a signed lease and
 * update-required version details.
 */
namespace PS5Translator.Core.Security;

public sealed record LicenseUnlockResult(
    bool Success,
    string Source,
    string Tier,
    string Message,
    SignedUnlockLease? Lease = null,
    bool ForceUpdateRequired = false,
    bool LeaseExpiredOrTampered = false,
    string? MinRequiredVersion = null,
    string? LatestVersion = null,
    string? StoreUrl = null);
