using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;
using PronounGuides;

namespace App.Composition
{
    /// <summary>
    /// The Turbo voice model on disk: where its files live (model, voice codes, G2P data), whether
    /// they are there, and their download from the model manifest (ManifestParser). VoiceModelInstaller
    /// is the adapter over it that the speech engine sees as its ITurboEngine.
    /// </summary>
    public sealed class ModelManager
    {
        private readonly string _installDirectory;
        private readonly Func<string?>? _findLegacyFallbackSeaG2pPath;
        private readonly ModelManifest _manifest;
        private volatile bool _useGpu;

        public ModelManager(string installDirectory, Func<string?>? findLegacyFallbackSeaG2pPath, ModelManifest? manifest)
        {
            _installDirectory = string.IsNullOrWhiteSpace(installDirectory) ? GetDefaultInstallDirectory() : installDirectory;
            _findLegacyFallbackSeaG2pPath = findLegacyFallbackSeaG2pPath;
            _manifest = manifest ?? ManifestParser.DefaultManifest();
        }

        /// <summary>
        /// When set, each manifest file is fetched from this base address plus its file name instead
        /// of the manifest's own link (so a run can point the download at a local server).
        /// </summary>
        public string? DownloadBaseUrl { get; set; }

        public bool UseGpu => _useGpu;

        public string TurboDirectory => _installDirectory;

        public string TurboGgufPath => Path.Combine(_installDirectory, SafeFileName(_manifest.Model.FileName));

        public string TurboVoicesDirectory => Path.Combine(_installDirectory, "voices");

        public string SharedSeaG2pPath => Path.Combine(_installDirectory, SafeFileName(_manifest.G2p.FileName));

        public bool IsTurboInstalled => File.Exists(TurboGgufPath) && Directory.Exists(TurboVoicesDirectory) && Directory.EnumerateFileSystemEntries(TurboVoicesDirectory).Any();

        public static string GetDefaultInstallDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743), "turbo");
        }

        /// <summary>Creates the install folders, so a later download or voice load finds them.</summary>
        public void EnsureDirectories()
        {
            Directory.CreateDirectory(_installDirectory);
            Directory.CreateDirectory(TurboVoicesDirectory);
        }

        /// <summary>Removes every installed Turbo file; the folder is created again on the next download.</summary>
        public void DeleteInstallation()
        {
            if (Directory.Exists(_installDirectory))
            {
                Directory.Delete(_installDirectory, true);
            }
        }

        /// <summary>
        /// The G2P data file the engine opens: the installed one, else the one an older install left
        /// (the fallback lookup), else null.
        /// </summary>
        public string? ResolveG2pDataPath()
        {
            if (File.Exists(SharedSeaG2pPath))
            {
                return SharedSeaG2pPath;
            }
            string? legacy = _findLegacyFallbackSeaG2pPath?.Invoke();
            return !string.IsNullOrWhiteSpace(legacy) && File.Exists(legacy) ? legacy : null;
        }

        /// <summary>The two files of one voice (reference codes and speaker embedding), or null when either is missing.</summary>
        public VoiceAssetPaths? LoadVoice(string voiceName)
        {
            if (string.IsNullOrWhiteSpace(voiceName))
            {
                return null;
            }
            string name = SafeFileName(voiceName);
            string codes = Path.Combine(TurboVoicesDirectory, name + ".codes");
            string embedding = Path.Combine(TurboVoicesDirectory, name + ".emb");
            return File.Exists(codes) && File.Exists(embedding) ? new VoiceAssetPaths(codes, embedding) : null;
        }

        public void SetUseGpu(bool useGpu)
        {
            _useGpu = useGpu;
        }

        /// <summary>
        /// Downloads the model, the voices and the G2P data, checks each against the manifest's
        /// SHA-256, unpacks the voices and returns the install folder. progress gets (fraction, message).
        /// </summary>
        public async Task<string> DownloadAsync(HttpClient client, Action<double, string>? progress, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(client);
            EnsureDirectories();
            ModelFile[] files = { _manifest.Model, _manifest.Voices, _manifest.G2p };
            for (int i = 0; i < files.Length; i++)
            {
                ModelFile file = files[i];
                string target = Path.Combine(_installDirectory, SafeFileName(file.FileName));
                progress?.Invoke((double)i / files.Length, file.FileName);
                await DownloadFileAsync(client, file, target, fraction => progress?.Invoke((i + fraction) / files.Length, file.FileName), cancellationToken).ConfigureAwait(false);
                if (ReferenceEquals(file, _manifest.Voices) && target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    ZipFile.ExtractToDirectory(target, TurboVoicesDirectory, true);
                    File.Delete(target);
                }
            }
            progress?.Invoke(1d, _manifest.Version);
            return _installDirectory;
        }

        private async Task DownloadFileAsync(HttpClient client, ModelFile file, string target, Action<double> onFraction, CancellationToken cancellationToken)
        {
            string url = string.IsNullOrWhiteSpace(DownloadBaseUrl) ? file.DownloadUrl : new Uri(new Uri(DownloadBaseUrl.TrimEnd('/') + "/"), Uri.EscapeDataString(file.FileName)).ToString();
            string partial = target + ".part";
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? file.SizeBytes;
                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    if (total > 0)
                    {
                        onFraction(Math.Min(1d, (double)received / total));
                    }
                }
                string actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                // A manifest hash that is not a SHA-256 hex string cannot be checked.
                if (ManifestParser.IsSha256Hex(file.Sha256) && !string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    output.Close();
                    File.Delete(partial);
                    throw new InvalidDataException(file.FileName);
                }
            }
            File.Move(partial, target, true);
        }

        private static string SafeFileName(string name)
        {
            return Path.GetFileName(name ?? string.Empty);
        }
    }
}
