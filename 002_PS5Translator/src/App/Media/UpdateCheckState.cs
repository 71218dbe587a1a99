/*
 * Holds update-check state for one session: the release URL, the last notified and prompted
 * versions, and the time of the last check. The due checks measure from the time set by
 * RecordCheck. ResolveHeartbeatFollowUp picks a follow-up from a remote version hint.
 * BuildUnlockPolicy turns entitlement and unlock results into an UnlockPolicy and updates the URL
 * first. ResolveReleaseInfo chooses release notes for a remote version.
 */
namespace App.Media;

public sealed class UpdateCheckState
{
    /// <summary>
    /// Versions are stored trimmed; null means none recorded.
    /// </summary>
    private string? promptedUpdateVersionThisSession;
    private string? lastNotifiedAppVersion;
    private string latestReleaseUrl;

    public UpdateCheckState(string? latestReleaseUrl)
    {
        // A blank argument is replaced by a built-in default URL.
        this.latestReleaseUrl = string.IsNullOrWhiteSpace(latestReleaseUrl)
            ? "https://releases.example/latest"
            : latestReleaseUrl;
    }

    public string LatestReleaseUrl => latestReleaseUrl;

    public string? LastNotifiedAppVersion => lastNotifiedAppVersion;

    public string? PromptedUpdateVersionThisSession => promptedUpdateVersionThisSession;

    /// <summary>
    /// Starts at MinValue, so the first due check passes as soon as its flags allow.
    /// </summary>
    public DateTimeOffset LastAppUpdateCheckUtc { get; private set; } = DateTimeOffset.MinValue;

    public void SetNotifiedVersion(string? appVersion) =>
        lastNotifiedAppVersion = string.IsNullOrWhiteSpace(appVersion) ? null : appVersion.Trim();

    /// <summary>
    /// Records the version both as prompted and as notified; blank input is ignored.
    /// </summary>
    public void MarkPromptedVersion(string? latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            return;
        }

        var normalized = latestVersion.Trim();
        promptedUpdateVersionThisSession = normalized;
        lastNotifiedAppVersion = normalized;
    }

    public bool IsPromptedVersion(string? latestVersion)
    {
        if (string.IsNullOrWhiteSpace(promptedUpdateVersionThisSession) || string.IsNullOrWhiteSpace(latestVersion))
        {
            return false;
        }

        // Compares ignoring case, with the incoming value trimmed, so a stored "1.2.0" matches "
        // 1.2.0 ".
        return string.Equals(promptedUpdateVersionThisSession, latestVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public void RecordCheck(DateTimeOffset utc, string? releaseUrl, string? latestReleaseUrlFallback)
    {
        LastAppUpdateCheckUtc = utc;
        // Unlike SetReleaseUrl, a blank releaseUrl still overwrites the URL, using the fallback as
        // given without trimming.
        latestReleaseUrl = string.IsNullOrWhiteSpace(releaseUrl) ? latestReleaseUrlFallback! : releaseUrl.Trim();
    }

    public void SetReleaseUrl(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            latestReleaseUrl = url.Trim();
        }
    }

    public bool IsTwoHourCheckDue(
        DateTimeOffset utcNow,
        bool reauthSucceededForCatalog,
        bool isUpdateAppCheckInFlight)
    {
        if (!reauthSucceededForCatalog || isUpdateAppCheckInFlight)
        {
            return false;
        }

        // Example: last check at 10:00 and now 11:59 gives false; at 12:00 the two hours are
        // reached.
        return utcNow - LastAppUpdateCheckUtc >= TimeSpan.FromHours(2);
    }

    public bool IsFourHourCheckDue(
        DateTimeOffset utcNow,
        bool uiInitCompleted,
        bool isUpdateAppCheckInFlight)
    {
        if (!uiInitCompleted || isUpdateAppCheckInFlight)
        {
            return false;
        }

        // Same rule as the two-hour check, but gated on UI initialization with a four-hour gap.
        return utcNow - LastAppUpdateCheckUtc >= TimeSpan.FromHours(4);
    }

    public PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind ResolveHeartbeatFollowUp(
        PS5Translator.Core.Security.TelemetryVersionHint? remoteHint,
        string currentVersion,
        string? lastPromptedVersion,
        bool remoteHintsEnabled,
        bool promptAllowed,
        bool isPromptedForVersion,
        bool isDialogShowing)
    {
        if (!remoteHintsEnabled || remoteHint is null || isDialogShowing)
        {
            return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.None;
        }

        // The MinVersion check comes before any LatestVersion check, so a MinVersion above
        // currentVersion always gives Reconnect.
        if (!string.IsNullOrWhiteSpace(remoteHint.MinVersion) &&
            GitHubUpdater.IsNewerVersion(remoteHint.MinVersion, currentVersion))
        {
            return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.Reconnect;
        }

        if (string.IsNullOrWhiteSpace(remoteHint.LatestVersion) ||
            !GitHubUpdater.IsNewerVersion(remoteHint.LatestVersion, currentVersion))
        {
            return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.None;
        }

        // When LatestVersion is not ranked above the last prompted version, that version was
        // already offered.
        if (!string.IsNullOrWhiteSpace(lastPromptedVersion) &&
            !GitHubUpdater.IsNewerVersion(remoteHint.LatestVersion, lastPromptedVersion))
        {
            return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.None;
        }

        if (!promptAllowed || isPromptedForVersion)
        {
            return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.None;
        }

        // Retry needs a newer LatestVersion, permission to prompt, and no prompt yet for that
        // version.
        return PS5Translator.Core.Modules.Catalog.HeartbeatFollowUpKind.Retry;
    }

    public UnlockPolicy BuildUnlockPolicy(
        bool wasUnlocked,
        PS5Translator.Core.Security.RuntimeEntitlementStatus entitlement,
        PS5Translator.Core.Security.LicenseUnlockResult unlockResult,
        string currentVersion,
        bool reloadRequested,
        bool silentUpdatesEnabled,
        bool isUpdateInFlight,
        bool isUpdateStaged)
    {
        // Runs first, so the returned URL reflects a non-blank StoreUrl.
        SetReleaseUrl(unlockResult.StoreUrl);
        // Without an unlock, or with a forced update, the lock stays on and reload and staging are
        // off.
        if (!entitlement.IsUnlocked || unlockResult.ForceUpdateRequired)
        {
            return new UnlockPolicy(true, false, false, latestReleaseUrl);
        }

        // Reload happens only on the change from locked to unlocked, and only when requested.
        var reloadDictionaries = !wasUnlocked && reloadRequested;
        var stageSilentUpdate =
            !string.IsNullOrWhiteSpace(entitlement.LatestVersion) &&
            GitHubUpdater.IsNewerVersion(entitlement.LatestVersion, currentVersion) &&
            silentUpdatesEnabled &&
            !isUpdateInFlight &&
            !isUpdateStaged;
        return new UnlockPolicy(false, reloadDictionaries, stageSilentUpdate, latestReleaseUrl);
    }

    /// <summary>
    /// With no fetched release, builds a placeholder. If the fetched release already is
    /// remoteVersion, or its history lacks that version, it is returned as is. Otherwise it is
    /// rebuilt from the matching changelog entry.
    /// </summary>
    public PS5Translator.Core.Updates.AppReleaseInfo? ResolveReleaseInfo(
        PS5Translator.Core.Updates.AppReleaseInfo? fetchedRelease,
        string remoteVersion,
        string releaseUrl)
    {
        if (fetchedRelease is null)
        {
            return new PS5Translator.Core.Updates.AppReleaseInfo(
                remoteVersion,
                "https://releases.example/tag/" + remoteVersion,
                $"v{remoteVersion}",
                "A newer PS5Translator release is available.",
                releaseUrl,
                DateTimeOffset.UtcNow,
                null,
                null,
                Array.Empty<PS5Translator.Core.Updates.GitHubReleaseAssetInfo>(),
                null);
        }

        var updatedChangelogEntry =
            fetchedRelease.ChangelogHistory?.FirstOrDefault(item =>
                string.Equals(item.Version, remoteVersion, StringComparison.OrdinalIgnoreCase));
        if (updatedChangelogEntry is null ||
            string.Equals(fetchedRelease.Version, remoteVersion, StringComparison.OrdinalIgnoreCase))
        {
            return fetchedRelease;
        }

        // Keeps items for which IsNewerVersion(item.Version, remoteVersion) is false, so the
        // rebuilt history stops at remoteVersion.
        var remainingHistory = fetchedRelease.ChangelogHistory!
            .Where(item => !GitHubUpdater.IsNewerVersion(item.Version, remoteVersion))
            .ToList();

        return new PS5Translator.Core.Updates.AppReleaseInfo(
            remoteVersion,
            "https://releases.example/tag/" + remoteVersion,
            updatedChangelogEntry.ReleaseName,
            updatedChangelogEntry.Notes,
            fetchedRelease.HtmlUrl,
            updatedChangelogEntry.PublishedAtUtc,
            null,
            null,
            Array.Empty<PS5Translator.Core.Updates.GitHubReleaseAssetInfo>(),
            remainingHistory);
    }
}
