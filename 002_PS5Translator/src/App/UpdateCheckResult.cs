/*
 * Immutable result of an update check: whether it succeeded, the installed and latest versions,
 * the latest tag, whether an update is available, and a release page link. The constructor copies
 * its arguments as given, without checking them against each other.
 */
namespace App
{
    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(bool success, string? installedVersion, string? latestVersion, string? latestTagName, bool updateAvailable, string? releaseHtmlUrl)
        {
            Success = success;
            InstalledVersion = installedVersion;
            LatestVersion = latestVersion;
            LatestTagName = latestTagName;
            UpdateAvailable = updateAvailable;
            ReleaseHtmlUrl = releaseHtmlUrl;
        }

        /// <summary>
        /// Every property is get-only and set only in the constructor, so an instance cannot change
        /// after it is built.
        /// </summary>
        public bool Success { get; }

        public string? InstalledVersion { get; }

        public string? LatestVersion { get; }

        public string? LatestTagName { get; }

        public bool UpdateAvailable { get; }

        public string? ReleaseHtmlUrl { get; }
    }
}
