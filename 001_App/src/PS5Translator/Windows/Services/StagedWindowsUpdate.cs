using PS5Translator.Core.Updates;

namespace PS5Translator.Windows.Services;

/// <summary>
/// An update package downloaded and checked by AppUpdater, waiting to be copied over the install
/// folder: PayloadRootDir holds the new files (TargetExeName among them), CleanupWorkDir is the
/// work folder removed after applying, Release what the package was downloaded for.
/// </summary>
public sealed record StagedWindowsUpdate(
    string Version,
    string PayloadRootDir,
    string InstallDir,
    string TargetExeName,
    string CleanupWorkDir,
    AppReleaseInfo Release);
