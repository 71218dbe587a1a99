/*
 * Groups optional minimum version, latest version and store URL hints.
 */
namespace PS5Translator.Core.Security;

public sealed record TelemetryVersionHint(string? MinVersion, string? LatestVersion, string? StoreUrl);
