/*
 * Checks a releases list for a newer build, picks the package that fits the runtime, and downloads
 * it with SHA-256 verification. CheckForUpdateAsync fetches the release JSON, conditionally
 * through a cached ETag, and passes it to ParseReleaseInfo. ParseReleaseInfo keeps the highest
 * non-draft, non-prerelease version whose asset SelectPreferredAsset accepts and builds its
 * changelog. When the list gives no digest for the chosen asset, TryResolveExpectedSha256Async and
 * FindChecksumInText read one from a checksum asset. The cached ETag, body and per-asset hashes
 * are static state shared by all callers, guarded by one lock and emptied by ClearCache.
 * DownloadFileAsync takes a URL and an optional expected hash, writes to a temporary file, checks
 * the hash and only then moves the file into place.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using PronounGuides;
using PS5Translator.Core.Updates;
using Support;

namespace App;

/// <summary>
/// All state is static, so the caches below are shared by every caller in the process and persist
/// between checks until ClearCache runs.
/// </summary>
public static class GitHubUpdater
{
    /// <summary>
    /// Guards the ETag, the cached JSON and the hash dictionary. It is held only for short reads
    /// and writes, never across an await, so two concurrent checks may both go to the network and
    /// the last writer wins.
    /// </summary>
    private static readonly object UpdateOrderingSync = new();
    /// <summary>
    /// Set together with lastKnownGoodUpdateJson, and only when both are non-blank, so
    /// If-None-Match is sent only when there is a body to reuse on a 304.
    /// </summary>
    private static string? lastKnownGoodUpdateEtag;
    private static string? lastKnownGoodUpdateJson;
    /// <summary>
    /// Hashes found in checksum assets, keyed "version|assetName" and ignoring case, e.g.
    /// "1.4.0|App-win-x64.zip". Only successful lookups are stored, so a release without a checksum
    /// file is searched again on every check.
    /// </summary>
    private static readonly Dictionary<string, string> ExpectedSha256ByAsset = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The strings in these fields come from HashHelper.LookupString when the class initializes.
    /// SelectPreferredAsset compares asset names and the runtime identifier against them, ignoring
    /// case.
    /// </summary>
    private static readonly string GitHubAcceptMediaType = HashHelper.LookupString(334, 7355, 27, -1166421501);
    private static readonly string MacRuntimeIdentifier = HashHelper.LookupString(379, 8016, 9, -306397833);
    private static readonly string AlternateRuntimePrefix = HashHelper.LookupString(380, 8025, 3, -1712316417);
    private static readonly string AlternateRuntimeIdentifier = HashHelper.LookupString(384, 8041, 9, -212543203);
    private static readonly string WindowsZipToken = HashHelper.LookupString(410, 8267, 3, -634559039);
    private static readonly string ExcludedPlatformToken = HashHelper.LookupString(411, 8270, 3, -276147543);
    private static readonly string MacPackageSuffix = HashHelper.LookupString(413, 8277, 4, -1683905497);
    private static readonly string MacFallbackSuffix = HashHelper.LookupString(414, 8281, 4, -797473279);
    private static readonly string AlternatePackageSuffix = HashHelper.LookupString(415, 8285, 4, -1527907041);

    /// <summary>
    /// IsInstallerFileName drops any asset whose name ends with one of these before package
    /// selection, so side files such as "app.zip.sha256" are never chosen as the download.
    /// </summary>
    private static readonly string[] MetadataFileSuffixes =
    {
        HashHelper.LookupString(393, 8117, 4, -2013624989),
        HashHelper.LookupString(394, 8121, 4, -1212881113),
        HashHelper.LookupString(395, 8125, 7, -354229367),
        ".sha256",
        HashHelper.LookupString(397, 8139, 3, -1208335647),
        HashHelper.LookupString(398, 8142, 6, -402455885),
        HashHelper.LookupString(399, 8148, 4, -107210621),
        HashHelper.LookupString(400, 8152, 7, -1291730887),
        HashHelper.LookupString(401, 8159, 10, -1275892333),
        HashHelper.LookupString(402, 8169, 6, -59870867),
        HashHelper.LookupString(403, 8175, 5, -621230443)
    };

    /// <summary>
    /// Exact asset names, matched ignoring case. TryResolveExpectedSha256Async falls back to them
    /// when no "&lt;asset&gt;.sha256" file exists.
    /// </summary>
    private static readonly string[] ChecksumManifestNames =
    {
        HashHelper.LookupString(416, 8289, 14, -2131714997),
        HashHelper.LookupString(417, 8303, 14, -308880921),
        HashHelper.LookupString(418, 8317, 13, -483149677)
    };

    /// <summary>
    /// Address of the releases list that CheckForUpdateAsync reads (GitHub's releases API for the
    /// project). Settable so a run or a test can point it at another server.
    /// </summary>
    public static string ReleasesApiUrl { get; set; } = "https://api.github.com/repos/example-user/example-project/releases";

    /// <summary>
    /// Empties all three caches under the lock. The next check then sends no If-None-Match,
    /// downloads the full list and looks up checksum files again.
    /// </summary>
    public static void ClearCache()
    {
        lock (UpdateOrderingSync)
        {
            lastKnownGoodUpdateEtag = null;
            lastKnownGoodUpdateJson = null;
            ExpectedSha256ByAsset.Clear();
        }
    }

    /// <summary>
    /// Network, HTTP and parse failures, timeouts included, do not throw here; each becomes an
    /// AppUpdateCheckResult with Success false and the error text. A 404 and a list with no usable
    /// release both count as success with no update. The expected hash is resolved before the
    /// version comparison, so it may be fetched even when the result is up to date.
    /// </summary>
    public static async Task<AppUpdateCheckResult> CheckForUpdateAsync(
        HttpClient httpClient,
        string currentVersion,
        string runtimeIdentifier = "win-x64",
        CancellationToken cancellationToken = default)
    {
        // A blank version becomes the product name, which the User-Agent and messages then show.
        // Because that name fails TryParseVersion, IsNewerVersion returns false and no update is
        // reported.
        var normalizedSuffix = NormalizeVersionString(currentVersion);
        if (string.IsNullOrWhiteSpace(normalizedSuffix))
        {
            normalizedSuffix = "PS5Translator";
        }

        try
        {
            using var request = CreateGitHubRequest(
                ReleasesApiUrl,
                normalizedSuffix);
            // Both cached values are copied under the lock, so a concurrent write or ClearCache
            // can't pair an ETag from one response with a body from another.
            string? cachedEtag;
            string? cachedJson;
            lock (UpdateOrderingSync)
            {
                cachedEtag = lastKnownGoodUpdateEtag;
                cachedJson = lastKnownGoodUpdateJson;
            }

            if (!string.IsNullOrWhiteSpace(cachedEtag) && !string.IsNullOrWhiteSpace(cachedJson))
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", cachedEtag);
            }

            // A cancellation from this limit or from the caller during the list request or body
            // read reaches the OperationCanceledException handler below. One during the checksum
            // download is swallowed by TryResolveExpectedSha256Async, and the check continues
            // without a hash.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromSeconds(12));
            using var response = await httpClient.SendAsync(request, linkedCts.Token)
                .ConfigureAwait(false);
            // The result is discarded, and the call runs for every response before the status is
            // looked at.
            _ = DateHeaderSink.TryApplyObservedTime(response.Headers.Date, null);
            // A missing releases list is reported as success with no update, not as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new AppUpdateCheckResult(
                    Success: true,
                    HasUpdate: false,
                    CurrentVersion: normalizedSuffix,
                    LatestVersion: normalizedSuffix,
                    ReleaseUrl: "https://github.com/example-user/example-project/releases",
                    Message: $"Up to date ({normalizedSuffix}).",
                    Release: null);
            }

            string json;
            // A 304 reuses the cached body. A 304 that arrives when no body is cached goes to the
            // else branch, where it is not a success code and is reported as a failed check.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified &&
                !string.IsNullOrWhiteSpace(cachedJson))
            {
                json = cachedJson;
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new AppUpdateCheckResult(
                        Success: false,
                        HasUpdate: false,
                        CurrentVersion: normalizedSuffix,
                        LatestVersion: null,
                        ReleaseUrl: "https://github.com/example-user/example-project/releases",
                        Message: $"GitHub check failed: HTTP {(int)response.StatusCode}",
                        Release: null);
                }

                json = await response.Content.ReadAsStringAsync(linkedCts.Token).ConfigureAwait(false);
                // The ETag is taken from the typed header first and from the raw values when that
                // yields nothing. A response without an ETag leaves the earlier cache in place.
                var newEtag = response.Headers.ETag?.Tag;
                if (string.IsNullOrWhiteSpace(newEtag) &&
                    response.Headers.TryGetValues("ETag", out var etagValues))
                {
                    newEtag = etagValues.FirstOrDefault();
                }

                if (!string.IsNullOrWhiteSpace(newEtag) && !string.IsNullOrWhiteSpace(json))
                {
                    lock (UpdateOrderingSync)
                    {
                        lastKnownGoodUpdateEtag = newEtag;
                        lastKnownGoodUpdateJson = json;
                    }
                }
            }

            // ParseReleaseInfo throws on malformed JSON, and the general handler below turns that
            // into a "GitHub check error" result.
            var releaseInfo = ParseReleaseInfo(json, runtimeIdentifier, normalizedSuffix);
            if (releaseInfo is null)
            {
                return new AppUpdateCheckResult(
                    Success: true,
                    HasUpdate: false,
                    CurrentVersion: normalizedSuffix,
                    LatestVersion: normalizedSuffix,
                    ReleaseUrl: "https://github.com/example-user/example-project/releases",
                    Message: $"Up to date ({normalizedSuffix}).",
                    Release: null);
            }

            // This runs only when a package was chosen but the list gave no usable digest for it.
            if (releaseInfo.PreferredAsset is not null && string.IsNullOrWhiteSpace(releaseInfo.ExpectedSha256))
            {
                var expectedKey = $"{releaseInfo.Version}|{releaseInfo.PreferredAsset.Name}";
                string? cachedHash = null;
                lock (UpdateOrderingSync)
                {
                    ExpectedSha256ByAsset.TryGetValue(expectedKey, out cachedHash);
                }

                // The network lookup happens outside the lock, and only a non-blank result is
                // written back under it.
                if (string.IsNullOrWhiteSpace(cachedHash))
                {
                    cachedHash = await TryResolveExpectedSha256Async(
                            httpClient,
                            releaseInfo.Assets,
                            releaseInfo.PreferredAsset.Name,
                            normalizedSuffix,
                            linkedCts.Token)
                        .ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(cachedHash))
                    {
                        lock (UpdateOrderingSync)
                        {
                            ExpectedSha256ByAsset[expectedKey] = cachedHash;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(cachedHash))
                {
                    // The record is copied with the hash that was found. When none is found,
                    // ExpectedSha256 stays null.
                    releaseInfo = releaseInfo with { ExpectedSha256 = cachedHash };
                }
            }

            // Compares normalized three-part versions. For example, latest "v1.3.0" and current
            // "1.2.9-beta" give 1.3.0 > 1.2.9, so an update is reported.
            if (IsNewerVersion(releaseInfo.Version, normalizedSuffix))
            {
                return new AppUpdateCheckResult(
                    Success: true,
                    HasUpdate: true,
                    CurrentVersion: normalizedSuffix,
                    LatestVersion: releaseInfo.Version,
                    ReleaseUrl: releaseInfo.HtmlUrl,
                    Message: $"Update available: {releaseInfo.Version} (current {normalizedSuffix})",
                    Release: releaseInfo);
            }

            return new AppUpdateCheckResult(
                Success: true,
                HasUpdate: false,
                CurrentVersion: normalizedSuffix,
                LatestVersion: releaseInfo.Version,
                ReleaseUrl: releaseInfo.HtmlUrl,
                Message: $"Up to date ({normalizedSuffix}).",
                Release: releaseInfo);
        }
        catch (OperationCanceledException)
        {
            // Reached when the caller cancels, or the 12-second limit passes, during the list
            // request or body read.
            return new AppUpdateCheckResult(
                Success: false,
                HasUpdate: false,
                CurrentVersion: normalizedSuffix,
                LatestVersion: null,
                ReleaseUrl: "https://github.com/example-user/example-project/releases",
                Message: "GitHub check timed out or was cancelled.",
                Release: null);
        }
        catch (Exception ex)
        {
            return new AppUpdateCheckResult(
                Success: false,
                HasUpdate: false,
                CurrentVersion: normalizedSuffix,
                LatestVersion: null,
                ReleaseUrl: "https://github.com/example-user/example-project/releases",
                Message: $"GitHub check error: {ex.Message}",
                Release: null);
        }
    }

    /// <summary>
    /// Returns null when the root isn't an array or no release passes the filters; malformed JSON
    /// throws from JsonDocument.Parse. The result describes the highest parsable version. Its
    /// ChangelogHistory, and possibly merged ReleaseNotes, are computed against currentVersion.
    /// </summary>
    public static AppReleaseInfo? ParseReleaseInfo(
        string json,
        string runtimeIdentifier = "win-x64",
        string? currentVersion = null)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.ValueKind == JsonValueKind.Array)
        {
            var rawReleasePool = new List<(Version Version, AppReleaseChangelogItem Changelog)>();
            Version? highestReleaseVersion = null;
            AppReleaseInfo? resolvedLatest = null;

            foreach (var item in root.EnumerateArray())
            {
                // Drafts, prereleases, blank tags, the tag "latest" and tags that don't parse
                // after normalization are skipped. None of them appear in the changelog either.
                if (GetBool(item, "draft") || GetBool(item, "prerelease"))
                {
                    continue;
                }

                var tagName = GetString(item, "tag_name");
                if (string.IsNullOrWhiteSpace(tagName) ||
                    string.Equals(tagName, "latest", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var versionToken = NormalizeVersionString(tagName);
                if (!TryParseVersion(versionToken, out var parsedReleaseVersion) || parsedReleaseVersion is null)
                {
                    continue;
                }

                var releaseName = GetString(item, "name");
                if (string.IsNullOrWhiteSpace(releaseName))
                {
                    releaseName = $"Release {versionToken}";
                }

                var releaseNotes = (GetString(item, "body") ?? string.Empty).Trim();
                // A missing or unparsable published_at falls back to the current time, as does
                // updated_at in ParseAssets.
                var publishedAtUtc = TryGetDateTimeOffset(item, "published_at") ?? DateTimeOffset.UtcNow;
                var releaseAssets = ParseAssets(item);
                var selectedPreferredAsset = SelectPreferredAsset(releaseAssets, runtimeIdentifier);

                // Keep highest version only once we find a valid package candidate.
                if (releaseAssets.Count > 0 && selectedPreferredAsset is null)
                {
                    continue;
                }

                // A release with no assets at all passes the check above and is kept with a null
                // PreferredAsset. Every kept release goes into the changelog pool, even one older
                // than the highest seen so far.
                rawReleasePool.Add((parsedReleaseVersion,
                    new AppReleaseChangelogItem(
                        Version: versionToken,
                        ReleaseName: releaseName,
                        Notes: releaseNotes,
                        PublishedAtUtc: publishedAtUtc)));

                // Because of <=, the first release seen at a given version wins, and a later tag
                // with an equal version doesn't replace it. Releases need not arrive sorted, since
                // each one is compared with the highest so far.
                if (highestReleaseVersion is not null && parsedReleaseVersion <= highestReleaseVersion)
                {
                    continue;
                }

                var htmlUrl = GetString(item, "html_url");
                if (string.IsNullOrWhiteSpace(htmlUrl))
                {
                    htmlUrl = "https://github.com/example-user/example-project/releases";
                }

                highestReleaseVersion = parsedReleaseVersion;
                resolvedLatest = new AppReleaseInfo(
                    Version: versionToken,
                    TagName: tagName,
                    ReleaseName: releaseName,
                    ReleaseNotes: releaseNotes,
                    HtmlUrl: htmlUrl,
                    PublishedAtUtc: publishedAtUtc,
                    PreferredAsset: selectedPreferredAsset,
                    ExpectedSha256: selectedPreferredAsset?.Sha256,
                    Assets: releaseAssets,
                    ChangelogHistory: null);
            }

            if (resolvedLatest is null || highestReleaseVersion is null)
            {
                return null;
            }

            var latestVersionText = resolvedLatest.Version;
            // currentParsed ends up null when currentVersion is blank or fails to parse. That
            // selects the shorter changelog branch below.
            var hasCurrentVersion = !string.IsNullOrWhiteSpace(currentVersion) &&
                TryParseVersion(NormalizeVersionString(currentVersion), out var currentVersionParsed) &&
                currentVersionParsed is not null;
            Version? currentParsed = hasCurrentVersion &&
                TryParseVersion(NormalizeVersionString(currentVersion!), out var parsedCurrentVersion)
                ? parsedCurrentVersion
                : null;
            List<AppReleaseChangelogItem> changelogHistory;
            // When behind the latest, the history holds every kept release in (current, highest],
            // deduplicated by version text keeping the first in list order, newest first. Entries
            // without notes are dropped, except the latest. For example, current 1.0.0 with 1.3.0,
            // 1.2.0 (no notes) and 1.1.0 gives 1.3.0 and 1.1.0.
            if (currentParsed is not null && currentParsed < highestReleaseVersion)
            {
                changelogHistory = rawReleasePool
                    .Where(c => c.Version > currentParsed && c.Version <= highestReleaseVersion)
                    .GroupBy(c => c.Changelog.Version, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(c => c.Version)
                    .Select(c => c.Changelog)
                    .Where(c => IsUsefulChangelogEntry(c, latestVersionText))
                    .ToList();
            }
            else
            {
                // When up to date or the current version is unknown, the history holds the three
                // newest useful entries up to the highest version. Deduplication is by text, so
                // "1.2" and "1.2.0" parse as equal but stay separate entries.
                changelogHistory = rawReleasePool
                    .Where(c => c.Version <= highestReleaseVersion)
                    .GroupBy(c => c.Changelog.Version, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(c => c.Version)
                    .Select(c => c.Changelog)
                    .Where(c => IsUsefulChangelogEntry(c, latestVersionText))
                    .Take(3)
                    .ToList();
            }

            var releaseNotesFallback = resolvedLatest.ReleaseNotes;
            // Notes are replaced by the formatted history only when more than one release falls in
            // the range; with a single one, the latest release's own notes are kept. Entries are
            // joined with a blank line between them.
            if (currentParsed is not null && currentParsed < highestReleaseVersion && changelogHistory.Count > 1)
            {
                releaseNotesFallback = string.Join(
                    "\n\n",
                    changelogHistory.Select(FormatChangelogItem));
            }

            return resolvedLatest with
            {
                ReleaseNotes = releaseNotesFallback,
                ChangelogHistory = changelogHistory
            };
        }

        // An object root, or any other non-array kind, gives null rather than being read as one
        // release.
        return null;
    }

    /// <summary>
    /// Returns the first asset, in list order, from the first tier that yields a match for the
    /// runtime family. An unmatched runtime, or no installable asset, gives null.
    /// </summary>
    public static GitHubReleaseAssetInfo? SelectPreferredAsset(
        IReadOnlyList<GitHubReleaseAssetInfo> assets,
        string runtimeIdentifier)
    {
        if (assets.Count == 0)
        {
            return null;
        }

        // Assets without a download URL, or whose name ends with a MetadataFileSuffixes entry, are
        // never candidates.
        var installableAssets = assets
            .Where(a => !string.IsNullOrWhiteSpace(a.DownloadUrl) && !IsInstallerFileName(a.Name))
            .ToList();

        if (installableAssets.Count == 0)
        {
            return null;
        }

        // Prefer a direct win-x64 zip installer for Windows updates.
        if (runtimeIdentifier.Equals("win-x64", StringComparison.OrdinalIgnoreCase))
        {
            // The tiers run in order: a win-x64 zip, a zip containing WindowsZipToken, any zip
            // naming no other platform, a win-x64 exe, then any exe. For example, from
            // "app-osx.zip", "app.zip.sha256" and "app-win-x64.zip", the sha256 file is already
            // filtered out and the first tier picks "app-win-x64.zip".
            var windows = installableAssets.FirstOrDefault(a =>
                a.Name.Contains("win-x64", StringComparison.OrdinalIgnoreCase) &&
                a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            windows ??= installableAssets.FirstOrDefault(a =>
                a.Name.Contains(WindowsZipToken, StringComparison.OrdinalIgnoreCase) &&
                a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            windows ??= installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains("mac", StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains("osx", StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains(AlternateRuntimePrefix, StringComparison.OrdinalIgnoreCase) &&
                !a.Name.Contains(ExcludedPlatformToken, StringComparison.OrdinalIgnoreCase));
            windows ??= installableAssets.FirstOrDefault(a =>
                a.Name.Contains("win-x64", StringComparison.OrdinalIgnoreCase) &&
                a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            windows ??= installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            return windows;
        }

        // The branches are tried in order, so a runtime identifier that matches this one never
        // reaches the mac branch.
        if (runtimeIdentifier.Equals(AlternateRuntimeIdentifier, StringComparison.OrdinalIgnoreCase) ||
            runtimeIdentifier.StartsWith(AlternateRuntimePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(AlternatePackageSuffix, StringComparison.OrdinalIgnoreCase));
        }

        if (runtimeIdentifier.Equals(MacRuntimeIdentifier, StringComparison.OrdinalIgnoreCase) ||
            runtimeIdentifier.StartsWith("osx", StringComparison.OrdinalIgnoreCase) ||
            runtimeIdentifier.StartsWith("mac", StringComparison.OrdinalIgnoreCase))
        {
            // A zip naming osx or mac comes first, then a name ending with MacPackageSuffix, then
            // MacFallbackSuffix.
            var macZip = installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                (a.Name.Contains("osx", StringComparison.OrdinalIgnoreCase) ||
                 a.Name.Contains("mac", StringComparison.OrdinalIgnoreCase)));
            macZip ??= installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(MacPackageSuffix, StringComparison.OrdinalIgnoreCase));
            macZip ??= installableAssets.FirstOrDefault(a =>
                a.Name.EndsWith(MacFallbackSuffix, StringComparison.OrdinalIgnoreCase));

            return macZip;
        }

        return null;
    }

    /// <summary>
    /// Builds a GET with User-Agent "PS5Translator/&lt;version&gt;" and the Accept value; a blank
    /// version uses the product name. A version with characters not allowed in a header token makes
    /// ProductInfoHeaderValue throw FormatException. The caller disposes the request, and the
    /// checksum download uses it as well.
    /// </summary>
    internal static HttpRequestMessage CreateGitHubRequest(string url, string version)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers =
            {
                UserAgent =
                {
                    new ProductInfoHeaderValue(
                        "PS5Translator",
                        string.IsNullOrWhiteSpace(version) ? "PS5Translator" : version)
                }
            }
        };
        // Added without header validation, so a media type of any form is sent as given instead
        // of failing the request.
        request.Headers.TryAddWithoutValidation("Accept", GitHubAcceptMediaType);
        return request;
    }

    /// <summary>
    /// Skips assets that lack a name or download URL. Size falls back to 0 and updated_at to the
    /// current time. The digest is normalized, so "sha256:" plus 64 hex digits becomes lowercase
    /// hex, and an unusable digest is stored as null.
    /// </summary>
    internal static List<GitHubReleaseAssetInfo> ParseAssets(JsonElement root)
    {
        var result = new List<GitHubReleaseAssetInfo>();
        if (!root.TryGetProperty("assets", out var assetsElement) ||
            assetsElement.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var asset in assetsElement.EnumerateArray())
        {
            var name = GetString(asset, "name");
            var url = GetString(asset, "browser_download_url");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            var size = asset.TryGetProperty("size", out var sizeElement) && sizeElement.TryGetInt64(out var sizeValue)
                ? sizeValue
                : 0L;
            var updatedAtUtc = TryGetDateTimeOffset(asset, "updated_at") ?? DateTimeOffset.UtcNow;
            var sha256 = NormalizeSha256(GetString(asset, "digest"));
            result.Add(new GitHubReleaseAssetInfo(
                Name: name,
                DownloadUrl: url,
                SizeBytes: size,
                UpdatedUtc: updatedAtUtc,
                Sha256: string.IsNullOrEmpty(sha256) ? null : sha256));
        }

        return result;
    }

    /// <summary>
    /// Returns 64 lowercase hex digits or an empty string, never null, so callers test with
    /// IsNullOrEmpty. Surrounding spaces and an optional "sha256:" prefix in any case are removed
    /// first. For example, " SHA256: AB…" with 64 hex digits gives "ab…". Any other length, or a
    /// non-hex character, gives empty.
    /// </summary>
    internal static string NormalizeSha256(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var value = raw.Trim();
        if (value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            value = value[7..].Trim();
        }

        if (!IsValidSha256Token(value))
        {
            return string.Empty;
        }

        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Only exactly 64 ASCII hex digits pass, in either letter case.
    /// </summary>
    private static bool IsValidSha256Token(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            if (!((c >= '0' && c <= '9') ||
                  (c >= 'a' && c <= 'f') ||
                  (c >= 'A' && c <= 'F')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the name ends with any MetadataFileSuffixes entry, ignoring case.
    /// SelectPreferredAsset uses it to exclude assets.
    /// </summary>
    internal static bool IsInstallerFileName(string name)
    {
        return MetadataFileSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefers an asset named exactly "&lt;preferred&gt;.sha256", else the first asset in list
    /// order whose name is one of ChecksumManifestNames. Every failure gives null: no candidate, a
    /// non-success status, an exception or cancellation. The update check then carries on without a
    /// hash.
    /// </summary>
    private static async Task<string?> TryResolveExpectedSha256Async(
        HttpClient httpClient,
        IReadOnlyList<GitHubReleaseAssetInfo> assets,
        string preferredAssetName,
        string currentVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            var sameNameCandidate = assets.FirstOrDefault(a =>
                string.Equals(a.Name, $"{preferredAssetName}.sha256", StringComparison.OrdinalIgnoreCase));
            sameNameCandidate ??= assets.FirstOrDefault(a =>
                ChecksumManifestNames.Any(manifest =>
                    string.Equals(a.Name, manifest, StringComparison.OrdinalIgnoreCase)));

            if (sameNameCandidate is null)
            {
                return null;
            }

            // Sends the same User-Agent and Accept header as the list request.
            using var request = CreateGitHubRequest(sameNameCandidate.DownloadUrl, currentVersion);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var shaText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return FindChecksumInText(shaText, preferredAssetName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads sha256sum-style text line by line; Trim also removes the '\r' of CRLF lines. Blank
    /// lines and lines starting with '#' are skipped, and the first matching line wins.
    /// </summary>
    public static string? FindChecksumInText(string? text, string targetAssetFileName)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(targetAssetFileName))
        {
            return null;
        }

        var lines = text.Split('\n');
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
            {
                continue;
            }

            var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // A lone hash is returned without checking any file name. That fits a single-file
            // "<asset>.sha256", and in a manifest it is returned for whatever asset was asked for.
            if (parts.Length == 1)
            {
                // Format: <sha> alone on the line.
                if (IsValidSha256Token(parts[0]))
                {
                    return parts[0].ToLowerInvariant();
                }

                continue;
            }

            // The first token is the hash and the last is the file name, with a leading '*'
            // binary-mode marker and any directory removed. For example, "<64 hex>
            // *dist/App-win-x64.zip" matches "app-win-x64.zip", ignoring case.
            var candidateHash = parts[0];
            var candidateFile = Path.GetFileName(parts[^1].TrimStart('*'));
            if (string.Equals(candidateFile, targetAssetFileName, StringComparison.OrdinalIgnoreCase) &&
                IsValidSha256Token(candidateHash))
            {
                return candidateHash.ToLowerInvariant();
            }
        }

        return null;
    }

    public static bool IsNewerVersion(string latest, string current)
    {
        if (!TryParseVersion(NormalizeVersionString(latest), out var latestVersion) ||
            !TryParseVersion(NormalizeVersionString(current), out var currentVersion))
        {
            return false;
        }

        return latestVersion > currentVersion;
    }

    /// <summary>
    /// Trims spaces, strips every leading 'v' or 'V', and cuts at the first '-' after the first
    /// character. For example, " v1.4.0-rc1 " gives "1.4.0" and "vv2.0" gives "2.0", while "-1.0"
    /// keeps its dash because dashIndex is 0.
    /// </summary>
    public static string NormalizeVersionString(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var value = raw.Trim().TrimStart('v', 'V');
        var dashIndex = value.IndexOf('-');
        if (dashIndex > 0)
        {
            return value.Substring(0, dashIndex);
        }

        return value;
    }

    public static bool TryParseVersion(string value, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!Version.TryParse(NormalizeVersionString(value), out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
        return true;
    }

    /// <summary>
    /// A missing property, JSON null and any non-string value all give an empty string, so callers
    /// only test for blank.
    /// </summary>
    private static string GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Only a real JSON true counts. A missing property, null or the string "true" all give false,
    /// so such a release is treated as neither draft nor prerelease.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out var value))
        {
            if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
            {
                return value.GetBoolean();
            }
        }

        return false;
    }

    /// <summary>
    /// Parses with DateTimeOffset.TryParse under the current culture. A missing property gives an
    /// empty string, which fails to parse and yields null.
    /// </summary>
    private static DateTimeOffset? TryGetDateTimeOffset(JsonElement element, string name)
    {
        if (!DateTimeOffset.TryParse(GetString(element, name), out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Produces "v&lt;version&gt; - &lt;local date as yyyy-MM-dd&gt;" with the notes on the next
    /// line. Blank notes get a fixed sentence instead.
    /// </summary>
    private static string FormatChangelogItem(AppReleaseChangelogItem item)
    {
        var publishedLocal = item.PublishedAtUtc.ToLocalTime();
        var published = publishedLocal.ToString("yyyy-MM-dd");
        var notes = string.IsNullOrWhiteSpace(item.Notes)
            ? "No release notes provided."
            : item.Notes.Trim();

        return $"v{item.Version} - {published}\n{notes}";
    }

    /// <summary>
    /// An entry is kept when it has notes or is the latest version, so the latest always appears
    /// even without notes.
    /// </summary>
    private static bool IsUsefulChangelogEntry(AppReleaseChangelogItem item, string latestVersion)
    {
        return !string.IsNullOrWhiteSpace(item.Notes) ||
               string.Equals(item.Version, latestVersion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns lowercase hex, the same form NormalizeSha256 produces, so the two can be compared as
    /// strings. FileShare.Read makes the open fail while another handle has the file open for
    /// writing.
    /// </summary>
    public static async Task<string> ComputeFileSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 80,
            useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Streams the body into a temporary file beside the destination while hashing it, then
    /// verifies the hash when one is given. The file is moved over the destination only after that.
    /// On any failure, cancellation included, the temporary file is deleted and the exception
    /// rethrown, so the destination is left as it was.
    /// </summary>
    public static async Task DownloadFileAsync(
        HttpClient httpClient,
        string downloadUrl,
        string destinationPath,
        string? expectedSha256 = null,
        IProgress<FileDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A blank URL or path throws before anything touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var finalPath = Path.GetFullPath(destinationPath);
        var parentDir = Path.GetDirectoryName(finalPath);
        if (!string.IsNullOrEmpty(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }

        // A random suffix in the same directory keeps concurrent downloads apart and keeps the
        // final move within one volume. FileMode.CreateNew below throws rather than overwrite an
        // existing file.
        var tempPath = $"{finalPath}.{Guid.NewGuid():N}.download";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("PS5Translator", "AutoUpdater"));
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than held in memory. EnsureSuccessStatusCode then throws HttpRequestException for a
            // non-success status.
            using var response = await httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);

            _ = DateHeaderSink.TryApplyObservedTime(response.Headers.Date, null);
            response.EnsureSuccessStatusCode();
            // ContentLength is null when the server sends no length, and progress then reports
            // TotalBytes as null.
            var contentLength = response.Content.Headers.ContentLength;
            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (var outputStream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 80,
                useAsync: true))
            {
                // The expected value is normalized up front, and whether it is usable is only
                // checked after the copy below.
                var expectedHash = NormalizeSha256(expectedSha256);
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);

                var buffer = new byte[1024 * 80];
                var bytesCopied = 0L;
                var totalRead = 0L;
                progress?.Report(new FileDownloadProgress(
                    BytesReceived: 0L,
                    TotalBytes: contentLength,
                    StageMessage: "Downloading update..."));
                int bytesRead;

                while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                           .ConfigureAwait(false)) > 0)
                {
                    await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, bytesRead);
                    totalRead += bytesRead;
                    // Reports roughly once per 64 KiB, plus once when the count reaches the
                    // declared length. With full 80 KiB reads every read reports; with 16 KiB
                    // reads every fourth read reports (4 × 16,384 = 65,536).
                    if (totalRead - bytesCopied >= 65_536 || (contentLength.HasValue && totalRead >= contentLength.Value))
                    {
                        bytesCopied = totalRead;
                        progress?.Report(new FileDownloadProgress(
                            BytesReceived: totalRead,
                            TotalBytes: contentLength,
                            StageMessage: "Downloading update..."));
                    }
                }

                await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);

                // Verification runs only when a non-blank hash was supplied, and a non-blank but
                // malformed one throws instead of being ignored. Both throws happen inside the
                // using block, so the temp file is closed and then deleted by the catch.
                if (!string.IsNullOrWhiteSpace(expectedSha256))
                {
                    if (string.IsNullOrEmpty(expectedHash))
                    {
                        throw new InvalidDataException(
                            "Expected SHA-256 for downloaded update is not a valid hash.");
                    }

                    var actualHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                    if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        // The message shows at most the first 12 characters of each hash.
                        throw new InvalidDataException(
                            $"Hash mismatch for downloaded update. Expected {expectedHash[..Math.Min(12, expectedHash.Length)]}, got {actualHash[..12]}.");
                    }
                }
            }

            // This runs after the using block has closed the temp file, which the move needs.
            // overwrite replaces an earlier file at the same path.
            File.Move(tempPath, finalPath, overwrite: true);
            // The final report uses the file's length for both counts, so it shows completion even
            // when ContentLength was missing.
            progress?.Report(new FileDownloadProgress(
                BytesReceived: new FileInfo(finalPath).Length,
                TotalBytes: new FileInfo(finalPath).Length,
                StageMessage: "Download and hash verification complete."));
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one rethrown.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }

            throw;
        }
    }
}
