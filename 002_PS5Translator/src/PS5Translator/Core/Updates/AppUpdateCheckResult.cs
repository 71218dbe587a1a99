/*
 * Immutable result of an app update check; Release defaults to null when omitted.
 */
namespace PS5Translator.Core.Updates;

public sealed record AppUpdateCheckResult(
    bool Success,
    bool HasUpdate,
    string CurrentVersion,
    string LatestVersion,
    string ReleaseUrl,
    string Message,
    AppReleaseInfo? Release = null);
