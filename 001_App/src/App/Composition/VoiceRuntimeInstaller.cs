using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;
using Messaging;

namespace App.Composition
{
    /// <summary>
    /// The offline voice runtime on disk: the Normal tier's helper program (run by EngineHost) in
    /// its install folder, and the Turbo tier's model: its own ModelManager in the "turbo" subfolder
    /// until the binder registers an ITurboEngine installer (VoiceModelService's) with its download.
    /// </summary>
    public sealed class VoiceRuntimeInstaller
    {
        private readonly string _installDirectory;
        private readonly Func<string?>? _findLegacyFallbackSeaG2pPath;
        private readonly ModelManager _defaultTurbo;
        private ITurboEngine? _turbo;
        private Func<HttpClient, IProgress<string>?, CancellationToken, Task<string>>? _downloadTurbo;

        public VoiceRuntimeInstaller(string installDirectory, Func<string?>? findLegacyFallbackSeaG2pPath = null, EventBus? eventBus = null)
        {
            _installDirectory = installDirectory;
            _findLegacyFallbackSeaG2pPath = findLegacyFallbackSeaG2pPath;
            _defaultTurbo = new ModelManager(Path.Combine(installDirectory, "turbo"), GetModelPath, null);
        }

        /// <summary>Where the Normal tier's package is fetched from (a zip); set from the settings.</summary>
        public string? PackageUrl { get; set; }

        /// <summary>
        /// The Turbo model's folder (under the runtime's folder): the binder builds the Turbo installer
        /// (VoiceModelService) on it, so the registered installer and the default one share it.
        /// </summary>
        public string InstallDirectory => _defaultTurbo.TurboDirectory;

        /// <summary>The install folder while the helper program is there, else null.</summary>
        public string? ActiveInstallDirectory => IsInstalled ? _installDirectory : null;

        public bool IsInstalled => GetInstalledExecutablePath() != null;

        public bool IsTurboInstalled => _turbo?.IsTurboInstalled ?? _defaultTurbo.IsTurboInstalled;

        public string TurboDirectory => _turbo?.TurboDirectory ?? _defaultTurbo.TurboDirectory;

        /// <summary>The registered Turbo installer, or null before the binder registers one.</summary>
        public ITurboEngine? TurboInstaller => _turbo;

        /// <summary>Hands the Turbo model to another installer and its download.</summary>
        public void RegisterInstaller(ITurboEngine installer, Func<HttpClient, IProgress<string>?, CancellationToken, Task<string>> download)
        {
            _turbo = installer ?? throw new ArgumentNullException(nameof(installer));
            _downloadTurbo = download ?? throw new ArgumentNullException(nameof(download));
        }

        /// <summary>The helper program of the Normal tier, or null when it is not installed.</summary>
        public string? GetInstalledExecutablePath()
        {
            if (!Directory.Exists(_installDirectory))
            {
                return null;
            }
            return Directory.EnumerateFiles(_installDirectory, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault(path => !path.StartsWith(TurboDirectory, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The G2P data that the Normal tier's package ships (the Turbo model falls back on it), or
        /// the one the caller's lookup finds, or null.
        /// </summary>
        public string? GetModelPath()
        {
            if (Directory.Exists(_installDirectory))
            {
                string? shipped = Directory.EnumerateFiles(_installDirectory, "*g2p*", SearchOption.AllDirectories)
                    .FirstOrDefault(path => !path.StartsWith(TurboDirectory, StringComparison.OrdinalIgnoreCase));
                if (shipped != null)
                {
                    return shipped;
                }
            }
            return _findLegacyFallbackSeaG2pPath?.Invoke();
        }

        public Task<string> DownloadTurboAsync(HttpClient client, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            if (_downloadTurbo != null)
            {
                return _downloadTurbo(client, progress, cancellationToken);
            }
            return _defaultTurbo.DownloadAsync(client, (_, message) => progress?.Report(message), cancellationToken);
        }

        public Task InstallAsync(HttpClient client, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            return PackageDownload.DownloadAndExtractAsync(client, PackageUrl, _installDirectory, progress, cancellationToken);
        }

        /// <summary>Removes the Normal tier's files and keeps the Turbo folder.</summary>
        public void DeleteVoiceData()
        {
            if (!Directory.Exists(_installDirectory))
            {
                return;
            }
            string turbo = Path.GetFullPath(TurboDirectory).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string entry in Directory.EnumerateFileSystemEntries(_installDirectory))
            {
                if (string.Equals(Path.GetFullPath(entry).TrimEnd(Path.DirectorySeparatorChar), turbo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        public void DeleteTurboData()
        {
            if (Directory.Exists(TurboDirectory))
            {
                Directory.Delete(TurboDirectory, true);
            }
        }
    }

    /// <summary>
    /// The Neural engine on disk: a speech program and its voice config (JSON, which holds the
    /// sample rate), installed from a zip package.
    /// </summary>
    public sealed class DependencyInstaller
    {
        private readonly string _installDirectory;

        public DependencyInstaller(string? installDirectory = null)
        {
            _installDirectory = string.IsNullOrWhiteSpace(installDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743), "neural")
                : installDirectory;
        }

        /// <summary>Where the package is fetched from (a zip); set from the settings.</summary>
        public string? PackageUrl { get; set; }

        public string InstallDirectory => _installDirectory;

        public bool IsInstalled => FindExecutablePath() != null && FindConfigFile() != null;

        public string? FindExecutablePath()
        {
            return Directory.Exists(_installDirectory) ? Directory.EnumerateFiles(_installDirectory, "*.exe", SearchOption.AllDirectories).FirstOrDefault() : null;
        }

        public string? FindConfigFile()
        {
            return Directory.Exists(_installDirectory) ? Directory.EnumerateFiles(_installDirectory, "*.json", SearchOption.AllDirectories).FirstOrDefault() : null;
        }

        public Task InstallAsync(HttpClient client, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            return PackageDownload.DownloadAndExtractAsync(client, PackageUrl, _installDirectory, progress, cancellationToken);
        }

        public void Uninstall()
        {
            if (Directory.Exists(_installDirectory))
            {
                Directory.Delete(_installDirectory, true);
            }
        }
    }

    internal static class PackageDownload
    {
        /// <summary>Fetches a zip and unpacks it into the folder, reporting percent lines.</summary>
        public static async Task DownloadAndExtractAsync(HttpClient client, string? url, string directory, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(client);
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("No package address is set.");
            }
            Directory.CreateDirectory(directory);
            string archive = Path.Combine(directory, "package.zip.part");
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using FileStream output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                int lastPercent = -1;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    if (total is > 0)
                    {
                        int percent = (int)(received * 100 / total.Value);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Report(percent + "%");
                        }
                    }
                }
            }
            ZipFile.ExtractToDirectory(archive, directory, true);
            File.Delete(archive);
            progress?.Report("100%");
        }
    }
}
