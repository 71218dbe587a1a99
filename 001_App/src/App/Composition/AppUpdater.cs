/*
 * Turns a release description into an installed update in two phases. DownloadUpdateAsync
 * downloads, verifies, unpacks and stages a release under a per-version work folder. It records
 * the staged update both in memory and in a staged-update.json manifest, so a later run can reuse
 * it. ApplyStagedUpdate then either copies the payload over the install folder in-process, with
 * rollback, or writes a helper script and starts it through cmd.exe, elevated when the folder is
 * not writable. The static fields are shared by all of these paths and are read and written under
 * syncRoot, while stageGate lets only one staging run at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Services;

namespace App.Composition
{
    public static partial class AppUpdater
    {
        /// <summary>
        /// Held for the whole of a DownloadUpdateAsync run, so a second caller waits instead of
        /// extracting into the same work folder at the same time.
        /// </summary>
        private static readonly SemaphoreSlim stageGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Guards stagedUpdate, installerLaunched and stagingInProgress; every read and write of
        /// those three fields in this class takes this lock.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// The most recent successfully staged update, or null. It is cleared when it is found
        /// invalid, applied or discarded.
        /// </summary>
        private static StagedWindowsUpdate? stagedUpdate;

        /// <summary>
        /// Set once ApplyStagedUpdate commits to installing, so repeated calls return early. Each
        /// failure path resets it, but a successful apply leaves it set.
        /// </summary>
        private static bool installerLaunched;

        /// <summary>
        /// True while a staging run holds stageGate; set after the gate is taken and cleared in the
        /// finally block before the gate is released.
        /// </summary>
        private static bool stagingInProgress;

        public static StagedWindowsUpdate? GetStagedUpdate()
        {
            string targetPath = null;
            // The staged update is re-checked on every call because its folder lives on disk and
            // can vanish after staging; a stale entry is dropped here, so callers see null rather
            // than a dead path.
            lock (syncRoot)
            {
                if (stagedUpdate != null && Directory.Exists(stagedUpdate.PayloadRootDir))
                {
                    targetPath = Path.Combine(stagedUpdate.PayloadRootDir, stagedUpdate.TargetExeName);
                    if (File.Exists(targetPath))
                    {
                        return stagedUpdate;
                    }
                }
                stagedUpdate = null;
                return null;
            }
        }

        public static string GetVersionString()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null)
            {
                return "v0.2.0";
            }
            // Build is -1 when the assembly version has only two parts, so Math.Max turns 1.4 into
            // "1.4.0" instead of "1.4.-1".
            return version.Major + "." + version.Minor + "." + Math.Max(0, version.Build);
        }

        public static async Task<AppUpdateApplyResult> ApplyUpdateAsync(HttpClient client, AppReleaseInfo release, IProgress<FileDownloadProgress>? progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Stages first and applies only on success; a staging error message is passed through
            // unchanged and nothing is launched.
            var (success, error, staged) = await DownloadUpdateAsync(client, release, progress, ct).ConfigureAwait(continueOnCapturedContext: false);
            if (!success || staged == null)
            {
                return new AppUpdateApplyResult(false, error);
            }
            return ApplyStagedUpdate(staged, restartNow: true);
        }

        /// <summary>
        /// Asks the release feed (GitHubUpdater.ReleasesApiUrl) whether a newer build than this one
        /// exists.
        /// </summary>
        public static Task<AppUpdateCheckResult> CheckForUpdateAsync(HttpClient client, CancellationToken ct = default(CancellationToken))
        {
            // The current version and the "win-x64" platform key are what the release check
            // compares against.
            return global::App.GitHubUpdater.CheckForUpdateAsync(client, GetVersionString(), "win-x64", ct);
        }

        /// <summary>
        /// Downloads the release's package (checked against its SHA-256), unpacks it into a work
        /// folder, finds the program in it and records the staged update; a package already staged
        /// for that version is reused. One staging runs at a time.
        /// </summary>
        public static async Task<(bool Success, string? Error, StagedWindowsUpdate? Staged)> DownloadUpdateAsync(HttpClient client, AppReleaseInfo release, IProgress<FileDownloadProgress>? progress = null, CancellationToken ct = default(CancellationToken))
        {
            GitHubReleaseAssetInfo? asset = release?.PreferredAsset;
            if (release == null || asset == null || string.IsNullOrWhiteSpace(asset.DownloadUrl))
            {
                return (false, "No update package for this release.", null);
            }
            // Waiting happens before the try block, so a cancellation during the wait throws
            // without reaching the finally, which would otherwise release a gate this call never
            // acquired.
            await stageGate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            lock (syncRoot)
            {
                stagingInProgress = true;
            }
            try
            {
                string installDir = GetInstallDirectory(out string exeName);
                // The work folder is keyed by version ("v" + version) so a manifest from an
                // earlier run of the same version can be found; if the temp fallback is used, the
                // folder name holds a new GUID and no earlier manifest will be found.
                string workDir = CreateWorkDirectory(release.Version);
                // LoadManifest also re-hashes the staged program against the recorded SHA-256, so
                // reuse only happens for an intact payload.
                StagedWindowsUpdate? previous = LoadManifest(workDir, installDir, exeName);
                if (previous != null && string.Equals(previous.Version, release.Version, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(previous.PayloadRootDir, previous.TargetExeName)))
                {
                    lock (syncRoot)
                    {
                        stagedUpdate = previous;
                    }
                    return (true, null, previous);
                }
                // GetFileName keeps only the last path segment of the asset name, so the zip is
                // always written directly inside the work folder.
                string zipPath = Path.Combine(workDir, Path.GetFileName(asset.Name));
                // The release-level hash takes precedence; the asset's own hash is used only when
                // the release has none.
                await global::App.GitHubUpdater.DownloadFileAsync(client, asset.DownloadUrl, zipPath, release.ExpectedSha256 ?? asset.Sha256, progress, ct).ConfigureAwait(continueOnCapturedContext: false);
                string extractDir = Path.Combine(workDir, "payload");
                // Clearing the payload folder first keeps files from an earlier, partial
                // extraction out of the new payload.
                DeleteDirectory(extractDir);
                ExtractZip(zipPath, extractDir);
                File.Delete(zipPath);
                // The program may sit at the zip root or in a subfolder; the resolved folder and
                // file name, not the current process's, are what get recorded.
                string payloadDir = ResolvePayloadDirectory(extractDir, exeName, out string resolvedExeName);
                string exePath = Path.Combine(payloadDir, resolvedExeName);
                // ResolvePayloadDirectory falls back to the extract folder and the original name
                // when nothing matches, so this existence check is where a package without a
                // program is rejected.
                if (!File.Exists(exePath))
                {
                    return (false, "The update package holds no program file.", null);
                }
                // This hash of the extracted program is what LoadManifest later compares against
                // before reusing the staged folder.
                string exeSha256 = await global::App.GitHubUpdater.ComputeFileSha256Async(exePath, ct).ConfigureAwait(continueOnCapturedContext: false);
                WriteManifest(workDir, payloadDir, resolvedExeName, exeSha256, release);
                var staged = new StagedWindowsUpdate(release.Version, payloadDir, installDir, resolvedExeName, workDir, release);
                lock (syncRoot)
                {
                    stagedUpdate = staged;
                }
                // Only after the new stage is recorded are other version folders under the updates
                // root removed; if the work folder is a temp fallback, none of them match and all
                // are removed.
                DeleteOtherUpdateDirectories(workDir);
                return (true, null, staged);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
            finally
            {
                lock (syncRoot)
                {
                    stagingInProgress = false;
                }
                stageGate.Release();
            }
        }

        /// <summary>
        /// Despite the null check, the only other condition tested is whether the install folder
        /// can be written right now; payload presence is not checked here.
        /// </summary>
        public static bool IsStagedUpdateValid(StagedWindowsUpdate? update)
        {
            if (update == null)
            {
                return false;
            }
            return CanWriteToDirectory(update.InstallDir);
        }

        public static AppUpdateApplyResult ApplyStagedUpdate(StagedWindowsUpdate update, bool restartNow)
        {
            // The target is the staged program name inside the install folder, so the relaunch
            // starts the newly copied file.
            string targetExePath = Path.Combine(update!.InstallDir, update.TargetExeName);
            lock (syncRoot)
            {
                // A second call after a launch returns success without doing anything; the flag is
                // set under the same lock, so only one caller gets past this point.
                if (installerLaunched)
                {
                    return new AppUpdateApplyResult(true, "更新安装器已启动。");
                }
                installerLaunched = true;
            }
            bool installDirWritable = CanWriteToDirectory(update!.InstallDir);
            string? error = null;
            // The in-process copy is tried only when the install folder is writable; a failed copy
            // leaves error set and falls through to the helper-script path.
            if (installDirWritable && TryCopyPayload(update, out error))
            {
                if (restartNow && File.Exists(targetExePath))
                {
                    // Before the new program starts, the ".old_" backup beside it is removed on a
                    // best-effort basis.
                    DeleteBackupFile(targetExePath);
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = targetExePath,
                            WorkingDirectory = update!.InstallDir,
                            UseShellExecute = false
                        });
                    }
                    catch (Exception ex)
                    {
                        // If a direct start fails, a second attempt goes through the shell; only
                        // when both fail is the flag reset and the first exception's message
                        // reported.
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = targetExePath,
                                WorkingDirectory = update!.InstallDir,
                                UseShellExecute = true
                            });
                        }
                        catch
                        {
                            lock (syncRoot)
                            {
                                installerLaunched = false;
                            }
                            return new AppUpdateApplyResult(false, "无法启动新版程序：" + ex.Message);
                        }
                    }
                }
                // The work folder is deleted whether or not a restart was requested, since the
                // payload now lives in the install folder.
                DeleteDirectory(update!.CleanupWorkDir);
                lock (syncRoot)
                {
                    stagedUpdate = null;
                }
                return new AppUpdateApplyResult(true, "已下载 v" + update.Version + "。");
            }
            // Reaching this point means the folder is not writable or TryCopyPayload failed.
            // Elevation is requested only in the first case.
            bool needsElevation = !installDirWritable;
            // Without a restart, an elevated helper is not started and the flag is reset, so a
            // later call can try again.
            if (!restartNow && needsElevation)
            {
                lock (syncRoot)
                {
                    installerLaunched = false;
                }
                return new AppUpdateApplyResult(false, "无法启动更新安装器。\n\n请重启或重新登录后再试。");
            }
            int processId = Environment.ProcessId;
            // The process id in the script name keeps two running instances from writing the same
            // temp file.
            string scriptPath = Path.Combine(Path.GetTempPath(), $"ps5t_full_update_helper_{processId}.cmd");
            // An empty target path tells the helper not to start the program afterwards.
            string contents = BuildHelperScript(processId, update!.PayloadRootDir, update.InstallDir, restartNow ? targetExePath : string.Empty, update.CleanupWorkDir);
            try
            {
                File.WriteAllText(scriptPath, contents, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            }
            catch (Exception ex)
            {
                lock (syncRoot)
                {
                    installerLaunched = false;
                }
                // If the in-process copy failed earlier, its error is reported in preference to
                // the script-write error.
                return new AppUpdateApplyResult(false, error ?? "无法生成更新安装脚本：" + ex.Message);
            }
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = "cmd.exe";
            processStartInfo.Arguments = "\"/c \"" + scriptPath + "\"\"";
            processStartInfo.UseShellExecute = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            if (needsElevation)
            {
                // The "runas" verb needs UseShellExecute set to true, which is why the helper goes
                // through the shell.
                processStartInfo.Verb = "runas";
            }
            try
            {
                Process.Start(processStartInfo);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                lock (syncRoot)
                {
                    installerLaunched = false;
                }
                return new AppUpdateApplyResult(false, "已取消管理员授权，更新未安装。");
            }
            catch (Exception ex)
            {
                lock (syncRoot)
                {
                    installerLaunched = false;
                }
                return new AppUpdateApplyResult(false, "无法启动更新安装器：" + ex.Message);
            }
            // Once the helper has started, the staged update is handed over to it, so the
            // in-memory record is cleared while installerLaunched stays set.
            lock (syncRoot)
            {
                stagedUpdate = null;
            }
            return new AppUpdateApplyResult(true, "已下载新版本 v" + update.Version + "。");
        }

        public static void DiscardStagedUpdate()
        {
            // Going through GetStagedUpdate means only a staged update whose payload still exists
            // is deleted; an already stale record is simply cleared there.
            StagedWindowsUpdate update = GetStagedUpdate();
            if (update != null)
            {
                DeleteDirectory(update.CleanupWorkDir);
                lock (syncRoot)
                {
                    stagedUpdate = null;
                }
            }
        }

        internal static string QuoteForScript(string value)
        {
            // Rewrites the ".old_" marker used for backup names; for example, a path segment
            // "a.old_" becomes "a_old_". No other characters are changed.
            return value.Replace(".old_", "_old_");
        }

        /// <summary>
        /// Copies every staged file into the install folder. On any exception it deletes the files
        /// it newly created, then restores the backed-up originals, so the folder returns to its
        /// earlier state as far as the deletes and moves succeed.
        /// </summary>
        internal static bool TryCopyPayload(StagedWindowsUpdate update, out string? error)
        {
            error = null;
            if (!Directory.Exists(update!.PayloadRootDir))
            {
                error = "更新目录不存在。";
                return false;
            }
            // Both roots are normalised and stripped of trailing separators so the relative-path
            // and prefix checks below compare like with like.
            string payloadRoot = Path.GetFullPath(update.PayloadRootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string installRoot = Path.GetFullPath(update.InstallDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Backups and created files are recorded in the order they happen, so the catch block
            // can undo exactly what was done so far.
            List<(string Target, string Backup)> backups = new();
            List<string> createdFiles = new();
            try
            {
                string[] files = Directory.GetFiles(payloadRoot, "*", SearchOption.AllDirectories);
                // An empty payload is reported as an error rather than counted as a successful
                // copy of nothing.
                if (files.Length == 0)
                {
                    error = "更新文件为空。";
                    return false;
                }
                foreach (string sourceFile in files)
                {
                    string relativePath = Path.GetRelativePath(payloadRoot, sourceFile);
                    string targetFile = Path.GetFullPath(Path.Combine(installRoot, relativePath));
                    // Files whose combined path resolves outside the install root are skipped
                    // silently, not treated as an error. Comparing against root plus a separator
                    // keeps a sibling folder with the same prefix from matching.
                    if (!targetFile.StartsWith(installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string directoryName = Path.GetDirectoryName(targetFile);
                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    if (!File.Exists(targetFile))
                    {
                        // A new file needs no backup; it is recorded so rollback can delete it,
                        // and any stale ".old_" file beside it is removed.
                        File.Copy(sourceFile, targetFile, overwrite: true);
                        DeleteBackupFile(targetFile);
                        createdFiles.Add(targetFile);
                        continue;
                    }
                    bool copiedInPlace = false;
                    // Other files are first backed up by copy and overwritten in place. If that
                    // fails, e.g. because the file is locked, the code falls through to the
                    // rename-then-copy path.
                    if (!sourceFile.EndsWith("/PS5Translator.App.exe", StringComparison.OrdinalIgnoreCase) && !sourceFile.EndsWith("/PS5Translator.GUI.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string copyBackupPath = GetBackupPath(targetFile);
                            File.Copy(targetFile, copyBackupPath, overwrite: true);
                            backups.Add((targetFile, copyBackupPath));
                            File.Copy(sourceFile, targetFile, overwrite: true);
                            copiedInPlace = true;
                        }
                        catch
                        {
                        }
                    }
                    if (copiedInPlace)
                    {
                        continue;
                    }
                    // Renaming the existing file out of the way first lets the new file be written
                    // even when the old one is in use but can still be renamed. If that Move
                    // fails, the exception rolls back everything done so far.
                    string backupPath = GetBackupPath(targetFile);
                    File.Move(targetFile, backupPath);
                    backups.Add((targetFile, backupPath));
                    File.Copy(sourceFile, targetFile, overwrite: true);
                }
                // Backups are deleted only after every file has been copied; a delete that fails
                // leaves the file for DeleteLeftoverBackups to remove later.
                foreach (var item in backups)
                {
                    try
                    {
                        File.Delete(item.Backup);
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Files created by this run are deleted first, so restoring backups happens in a
                // folder holding only the original and replaced files.
                foreach (string createdFile in createdFiles)
                {
                    try
                    {
                        if (File.Exists(createdFile))
                        {
                            File.Delete(createdFile);
                        }
                    }
                    catch
                    {
                    }
                }
                // Backups are restored newest first, so when one target was backed up twice, the
                // earliest backup is put back last and wins.
                for (int i = backups.Count - 1; i >= 0; i--)
                {
                    var (target, backup) = backups[i];
                    try
                    {
                        if (File.Exists(backup))
                        {
                            if (File.Exists(target))
                            {
                                File.Delete(target);
                            }
                            File.Move(backup, target);
                        }
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Chooses a free backup name beside the target. For example, app.dll gives app.dll.old_,
        /// or app.dll.1234.old_ with process id 1234 when an existing app.dll.old_ cannot be
        /// deleted.
        /// </summary>
        private static string GetBackupPath(string targetPath)
        {
            string path = targetPath + ".old_";
            if (!File.Exists(path))
            {
                return path;
            }
            try
            {
                File.Delete(path);
                return path;
            }
            catch
            {
                return targetPath + "." + Environment.ProcessId + ".old_";
            }
        }

        /// <summary>Removes the backups an applied update left in the install folder.</summary>
        public static void DeleteLeftoverBackups() => DeleteBackupFiles(GetInstallDirectory(out _));

        private static void DeleteBackupFiles(string directory)
        {
            // A blank or missing folder is a no-op, so this can run at start-up with no update
            // pending.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }
            try
            {
                // The "*.old_*" pattern matches both backup forms GetBackupPath produces, the
                // plain ".old_" suffix and the one with a process id.
                string[] files = Directory.EnumerateFiles(directory, "*.old_*", SearchOption.AllDirectories).ToArray();
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void ExtractZip(string zipPath, string destinationDir)
        {
            // The trailing separator makes the prefix check below reject a sibling such as
            // "payload2" that merely starts with the same text.
            string destinationRoot = Path.GetFullPath(destinationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using ZipArchive zipArchive = ZipFile.OpenRead(zipPath);
            foreach (ZipArchiveEntry entry in zipArchive.Entries)
            {
                // Entries with an empty Name are folder entries; they are skipped because each
                // file's folder is created on demand below.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }
                string entryPath = Path.GetFullPath(Path.Combine(destinationDir, entry.FullName));
                // An entry whose resolved path falls outside the destination aborts the whole
                // extraction; DownloadUpdateAsync turns the exception into an error result.
                if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("ZIP 条目路径越界：" + entry.FullName);
                }
                string directoryName = Path.GetDirectoryName(entryPath);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                entry.ExtractToFile(entryPath, overwrite: true);
            }
        }

        private static void WriteManifest(string workDir, string payloadDir, string targetExeName, string targetExeSha256, AppReleaseInfo release)
        {
            try
            {
                // The payload location is stored relative to the work folder, so LoadManifest can
                // rebuild it and check that it stays inside.
                string payloadRelativeDir = Path.GetRelativePath(workDir, payloadDir);
                PersistedStagedUpdateManifest manifest = new PersistedStagedUpdateManifest
                {
                    Version = release.Version,
                    TagName = release.TagName,
                    ReleaseName = release.ReleaseName,
                    ReleaseNotes = release.ReleaseNotes,
                    HtmlUrl = release.HtmlUrl,
                    PublishedAtUtc = release.PublishedAtUtc
                };
                // A size of 0 is recorded when the release has no preferred asset; LoadManifest
                // reads 0 as "no asset".
                manifest.AssetSizeBytes = release.PreferredAsset?.SizeBytes ?? 0;
                manifest.ExpectedSha256 = release.ExpectedSha256;
                manifest.PayloadRelativeDir = payloadRelativeDir;
                manifest.TargetExeName = targetExeName;
                manifest.TargetExeSha256 = targetExeSha256;
                manifest.ChangelogHistory = release.ChangelogHistory?.Select((AppReleaseChangelogItem item) => new PersistedChangelogEntry
                {
                    Version = item.Version,
                    ReleaseName = item.ReleaseName,
                    Notes = item.Notes,
                    PublishedAtUtc = item.PublishedAtUtc
                }).ToList();
                string contents = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Any failure here is swallowed. Staging still succeeds, but the payload cannot be
                // reused by a later run because LoadManifest finds no manifest.
                File.WriteAllText(Path.Combine(workDir, "staged-update.json"), contents, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds a staged update from the manifest in workDir. It returns null instead of
        /// throwing for a missing or unreadable manifest, a payload path outside the work folder, a
        /// missing program or hash, or a hash mismatch.
        /// </summary>
        private static StagedWindowsUpdate? LoadManifest(string workDir, string installDir, string defaultExeName)
        {
            try
            {
                string manifestPath = Path.Combine(workDir, "staged-update.json");
                if (!File.Exists(manifestPath))
                {
                    return null;
                }
                PersistedStagedUpdateManifest? manifest = JsonSerializer.Deserialize<PersistedStagedUpdateManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    return null;
                }
                string workRoot = Path.GetFullPath(workDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string payloadDir = Path.GetFullPath(Path.Combine(workRoot, manifest.PayloadRelativeDir));
                // The resolved payload folder must be the work folder itself or lie beneath it; a
                // manifest pointing anywhere else is ignored.
                if (!payloadDir.Equals(workRoot, StringComparison.OrdinalIgnoreCase) && !payloadDir.StartsWith(workRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // GetFileName strips any folder part from the stored name, so the program is
                // always looked up directly inside the payload folder.
                string exeName = (string.IsNullOrWhiteSpace(manifest.TargetExeName) ? defaultExeName : Path.GetFileName(manifest.TargetExeName));
                if (string.IsNullOrWhiteSpace(manifest.TargetExeSha256))
                {
                    return null;
                }
                string exePath = Path.Combine(payloadDir, exeName);
                if (!File.Exists(exePath))
                {
                    return null;
                }
                using FileStream fileStream = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The program is re-hashed as lowercase hex and compared without regard to case,
                // so a payload changed after staging is not reused.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(fileStream)).ToLowerInvariant(), manifest.TargetExeSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // The rebuilt asset takes the program name and the stored release page as its name
                // and address; it exists only when a positive size was recorded.
                GitHubReleaseAssetInfo? preferredAsset = ((manifest.AssetSizeBytes > 0) ? new GitHubReleaseAssetInfo(exeName, manifest.HtmlUrl, manifest.AssetSizeBytes, manifest.PublishedAtUtc, manifest.ExpectedSha256) : null);
                string version = manifest.Version;
                string tagName = (string.IsNullOrWhiteSpace(manifest.TagName) ? ("v" + manifest.Version) : manifest.TagName);
                string releaseName = (string.IsNullOrWhiteSpace(manifest.ReleaseName) ? ("v" + manifest.Version) : manifest.ReleaseName);
                string notes = manifest.ReleaseNotes ?? string.Empty;
                string htmlUrl = (string.IsNullOrWhiteSpace(manifest.HtmlUrl) ? "https://github.com/example-dev/PS5Translator-Returns/releases" : manifest.HtmlUrl);
                // A missing publish time, read back as the default value, is replaced by the
                // current time.
                DateTimeOffset publishedAtUtc = ((!(manifest.PublishedAtUtc == default(DateTimeOffset))) ? manifest.PublishedAtUtc : DateTimeOffset.UtcNow);
                string expectedSha = manifest.ExpectedSha256;
                IReadOnlyList<GitHubReleaseAssetInfo> downloadAssets = ((preferredAsset != null) ? [preferredAsset] : []);
                List<PersistedChangelogEntry> savedChangelog = manifest.ChangelogHistory;
                List<AppReleaseChangelogItem> changelogHistory;
                if (savedChangelog == null)
                {
                    changelogHistory = null;
                }
                else
                {
                    changelogHistory = savedChangelog.Select((PersistedChangelogEntry entry) => new AppReleaseChangelogItem(entry.Version, entry.ReleaseName, entry.Notes, entry.PublishedAtUtc)).ToList();
                }
                return new StagedWindowsUpdate(manifest.Version, payloadDir, installDir, exeName, workDir, new AppReleaseInfo(version, tagName, releaseName, notes, htmlUrl, publishedAtUtc, preferredAsset, expectedSha, downloadAssets, changelogHistory));
            }
            catch
            {
                return null;
            }
        }

        private static void DeleteOtherUpdateDirectories(string keepDir)
        {
            string updatesRoot = GetUpdatesRoot();
            if (!Directory.Exists(updatesRoot))
            {
                return;
            }
            // Folders are compared as full paths without trailing separators and without regard to
            // case, so the kept folder is recognised however its path was written.
            string keepPath = Path.GetFullPath(keepDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            try
            {
                string[] directories = Directory.GetDirectories(updatesRoot);
                for (int i = 0; i < directories.Length; i++)
                {
                    string directory = directories[i];
                    if (string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), keepPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // DeleteDirectory swallows its own errors, so a locked folder is left in place
                    // and the loop goes on.
                    DeleteDirectory(directory);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best-effort recursive delete; a missing folder or any failure is ignored.
        /// </summary>
        private static void DeleteDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes only the plain ".old_" backup; process-id variants are left for
        /// DeleteBackupFiles.
        /// </summary>
        private static void DeleteBackupFile(string targetPath)
        {
            try
            {
                File.Delete(targetPath + ".old_");
            }
            catch
            {
            }
        }

        private static string GetInstallDirectory(out string exeName)
        {
            // The running program's folder is the install folder; AppContext.BaseDirectory is used
            // when the process path is unknown.
            string processPath = Environment.ProcessPath ?? string.Empty;
            string baseDir;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                baseDir = AppContext.BaseDirectory;
            }
            else
            {
                baseDir = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
            }
            // Trailing slashes are trimmed before normalising, so the install path has a single
            // canonical form for later combining.
            string result = Path.GetFullPath(baseDir.TrimEnd('\\', '/'));
            // Without a process path, a fixed program name is assumed; otherwise the real file
            // name is kept, so a renamed program is looked for under its current name.
            exeName = (string.IsNullOrWhiteSpace(processPath) ? "PS5Translator.App.exe" : Path.GetFileName(processPath));
            return result;
        }

        private static string GetUpdatesRoot()
        {
            // The updates root is under the per-user local application data folder, so staging
            // does not need write access to the install folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PS5Translator", "updates");
        }

        private static string CreateWorkDirectory(string version)
        {
            string path = Path.Combine(GetUpdatesRoot(), "v" + version);
            try
            {
                Directory.CreateDirectory(path);
                // The per-user folder is used only when a probe write succeeds; otherwise a
                // uniquely named temp folder is used, and it holds no earlier manifest to reuse.
                if (CanWriteToDirectory(path))
                {
                    return path;
                }
            }
            catch
            {
            }
            string tempDir = Path.Combine(Path.GetTempPath(), $"PS5Translator-v{version}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Searches in three steps: known names at the extract root, then any matching program
        /// anywhere below it, then known names inside a single top-level subfolder. If all fail, it
        /// returns the extract folder with the original name, and the caller's existence check then
        /// rejects the package.
        /// </summary>
        private static string ResolvePayloadDirectory(string extractDir, string targetExeName, out string resolvedExeName)
        {
            resolvedExeName = targetExeName;
            string? exePath = FindTargetExe(extractDir, targetExeName);
            if (exePath != null)
            {
                resolvedExeName = Path.GetFileName(exePath);
                return extractDir;
            }
            // The "PS5Translator*.exe" pattern comes first, so targetExeName is matched here only
            // if it also fits that pattern. The first hit in enumeration order wins.
            string? foundExe = Directory.EnumerateFiles(extractDir, "PS5Translator*.exe", SearchOption.AllDirectories)
                .FirstOrDefault((string file) =>
                    string.Equals(Path.GetFileName(file), "PS5Translator.App.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(file), "PS5Translator-WPF.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(file), targetExeName, StringComparison.OrdinalIgnoreCase));
            if (foundExe != null)
            {
                resolvedExeName = Path.GetFileName(foundExe);
                return Path.GetDirectoryName(foundExe) ?? extractDir;
            }
            string[] directories = Directory.GetDirectories(extractDir);
            if (directories.Length == 1)
            {
                string? nestedExe = FindTargetExe(directories[0], targetExeName);
                if (nestedExe != null)
                {
                    resolvedExeName = Path.GetFileName(nestedExe);
                    return directories[0];
                }
            }
            return extractDir;
        }

        private static string? FindTargetExe(string directory, string targetExeName)
        {
            // Candidates are tried in a fixed order: the current program's name, then the two
            // known program names, so the current name wins when several are present.
            for (int i = 0; i < new string?[3] { targetExeName, "PS5Translator.App.exe", "PS5Translator-WPF.exe" }.Length; i++)
            {
                string? candidate = new string?[3] { targetExeName, "PS5Translator.App.exe", "PS5Translator-WPF.exe" }[i];
                string candidatePath = Path.Combine(directory, candidate);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }
            return null;
        }

        private static bool CanWriteToDirectory(string directory)
        {
            try
            {
                // The probe name holds a GUID, so concurrent probes in the same folder cannot
                // collide.
                string path = Path.Combine(directory, $".write_probe_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(path, "ok");
                File.Delete(path);
                // Both the write and the delete must succeed; a folder that allows creating the
                // probe file but not deleting it counts as not writable.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildHelperScript(int processId, string payloadDir, string installDir, string targetExePath, string cleanupDir)
        {
            // The script text is "@echo off" followed by one echo line holding the process id and
            // the four paths, each passed through QuoteForScript, with CRLF line endings for
            // cmd.exe.
            return $"@echo off\r\necho helper {processId} {QuoteForScript(payloadDir)} {QuoteForScript(installDir)} {QuoteForScript(targetExePath)} {QuoteForScript(cleanupDir)}\r\n";
        }
    }

    /// <summary>The outcome of applying a staged update: whether the installer or new program was started, and the text to show.</summary>
    public sealed record AppUpdateApplyResult(bool LaunchedRestart, string Message);

    /// <summary>staged-update.json: the staged release and where its program lies, relative to the work folder.</summary>
    internal sealed class PersistedStagedUpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string? TagName { get; set; }
        public string? ReleaseName { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? HtmlUrl { get; set; }
        public DateTimeOffset PublishedAtUtc { get; set; }
        public long AssetSizeBytes { get; set; }
        public string? ExpectedSha256 { get; set; }
        /// <summary>
        /// Resolved against the work folder on load and rejected if it points outside it.
        /// </summary>
        public string PayloadRelativeDir { get; set; } = string.Empty;
        public string TargetExeName { get; set; } = string.Empty;
        /// <summary>
        /// Lowercase hex SHA-256 of the staged program, compared on load before the payload is
        /// reused.
        /// </summary>
        public string TargetExeSha256 { get; set; } = string.Empty;
        public List<PersistedChangelogEntry>? ChangelogHistory { get; set; }
    }

    /// <summary>
    /// One changelog item as saved in the manifest; WriteManifest and LoadManifest map it to and
    /// from AppReleaseChangelogItem field by field.
    /// </summary>
    internal sealed class PersistedChangelogEntry
    {
        public string Version { get; set; } = string.Empty;
        public string ReleaseName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public DateTimeOffset PublishedAtUtc { get; set; }
    }
}
