/*
 * Removes leftover working folders and carries license and update status. StaleFolderCleaner
 * builds a per-app folder path under a root, walks its subdirectories, and deletes each one last
 * written more than five minutes ago. It skips the active folder and any ancestor of it. Every
 * filesystem failure is swallowed and turned into a zero count or a skip, so callers never see an
 * exception. LicenseStatus and UpdateInfo are immutable records that turn null strings into empty
 * ones.
 */
using System;
using System.IO;
using Support;

namespace App.Media;

public static class StaleFolderCleaner
{
    /// <summary>
    /// Folders written within this window are treated as possibly in use and are left alone.
    /// </summary>
    private static readonly TimeSpan StaleAge = TimeSpan.FromMinutes(5d);

    public static int CleanStaleFolders(string root, string activeFolder, string appName = "HermesSub", DateTimeOffset? now = null)
    {
        // CountStaleFolders does the deleting itself. After it, one extra fixed subdirectory
        // directly under the root is removed, and failures there are ignored and not counted.
        int removed = CountStaleFolders(root, activeFolder, appName, now);
        DeleteDirectoryQuietly(Path.Combine(root, HashHelper.LookupString(4991, 113589, 17, -1855737323)));
        return removed;
    }

    public static int CountStaleFolders(string root, string activeFolder, string appName = "HermesSub", DateTimeOffset? now = null)
    {
        // A blank root or app name yields zero. Any error while resolving paths, such as an
        // invalid path, also returns zero rather than throwing.
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(appName)) return 0;
        string folder;
        string active;
        try
        {
            folder = Path.Combine(Path.GetFullPath(root), HashHelper.LookupString(4992, 113606, 4, -108178163), appName);
            // The active folder is made absolute and its trailing separators are trimmed, so its
            // form matches the candidate paths compared in IsCandidateFolder.
            active = string.IsNullOrWhiteSpace(activeFolder) ? string.Empty : TrimSeparators(Path.GetFullPath(activeFolder));
            if (!Directory.Exists(folder)) return 0;
        }
        catch
        {
            return 0;
        }

        // Passing now makes the cutoff deterministic. For example, with now at 12:00, the cutoff
        // is 11:55, so a folder written at 11:54 is deleted and one written at 11:56 is kept.
        long cutoffTicks = (now ?? DateTimeOffset.UtcNow).Subtract(StaleAge).UtcTicks;
        int removed = 0;
        string[] directories;
        try
        {
            directories = Directory.GetDirectories(folder);
        }
        catch
        {
            return 0;
        }

        for (int i = 0; i < directories.Length; i++)
        {
            // Only successful deletions count. A folder that fails to delete is skipped, and the
            // walk continues.
            if (TryDeleteStaleFolder(directories[i], active, cutoffTicks)) removed++;
        }

        return removed;
    }

    public static bool IsCandidateFolder(string path, string activeFolder, long lastWriteTicks, long cutoffTicks)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full = TrimSeparators(path);
        if (full.Length == 0) return false;
        if (lastWriteTicks >= cutoffTicks) return false;
        // activeFolder must be non-null here. The empty string means there is no active folder to
        // protect.
        if (activeFolder.Length > 0)
        {
            if (string.Equals(full, activeFolder, StringComparison.OrdinalIgnoreCase)) return false;
            string prefix = full + Path.DirectorySeparatorChar;
            // Adding the separator protects only true ancestors. For example, /t/a is kept when
            // active is /t/a/b, but /t/ab is not treated as a parent of /t/abc.
            if (activeFolder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        }

        return true;
    }

    private static string TrimSeparators(string path)
    {
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool TryDeleteStaleFolder(string path, string activeFolder, long cutoffTicks)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The age comes from the directory's own last-write time in UTC, which is compared in
            // ticks against the UTC cutoff.
            DateTime lastWrite = Directory.GetLastWriteTimeUtc(full);
            if (!IsCandidateFolder(full, activeFolder, lastWrite.Ticks, cutoffTicks)) return false;
            // The delete is recursive. A locked file makes it throw, and the catch below reports
            // false.
            Directory.Delete(full, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void DeleteDirectoryQuietly(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
        }
    }
}

public sealed class LicenseStatus
{
    public LicenseStatus(bool isUnlocked, bool forceUpdateRequired, string? latestVersion, string? storeUrl) => (IsUnlocked, ForceUpdateRequired, LatestVersion, StoreUrl) = (isUnlocked, forceUpdateRequired, latestVersion ?? string.Empty, storeUrl ?? string.Empty);
    public bool IsUnlocked { get; }
    public bool ForceUpdateRequired { get; }
    public string LatestVersion { get; }
    public string StoreUrl { get; }
}

public sealed class UpdateInfo
{
    public UpdateInfo(string? version, string? releaseUrl, bool readyToRestart) => (Version, ReleaseUrl, ReadyToRestart) = (version ?? string.Empty, releaseUrl ?? string.Empty, readyToRestart);
    public string Version { get; }
    public string ReleaseUrl { get; }
    public bool ReadyToRestart { get; }
}
