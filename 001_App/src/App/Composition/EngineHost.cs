/*
 * Runs one helper executable as a long-lived child process and makes starting, stopping and
 * disposing it take turns through a shared async mutex. EnsureRunningAsync takes a turn and calls
 * StartProcessAsync, which launches the helper and waits until stdout reports a ready line; only
 * then is the process stored in _proc. KillProcess atomically takes _proc, asks the helper to exit
 * by closing stdin, and force-kills it if needed. Stop and Dispose try for a turn but kill the
 * process even if none is granted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition
{
    /// <summary>
    /// Persistent engine worker. Owns a single helper subprocess and serializes
    /// access to it. Lifetime managed via IDisposable.
    /// </summary>
    public sealed partial class EngineHost : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly VoiceRuntimeInstaller _backend;
        /// <summary>One turn at a time for starting, stopping and talking to the helper.</summary>
        private readonly global::App.AsyncMutex _gate = new global::App.AsyncMutex();
        private Process? _proc;
        private int _nextId;

        private volatile bool _disposed;

        public EngineHost(VoiceRuntimeInstaller backend)
        {
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        }

        public bool IsBusy => _gate.IsBusy;

        public bool IsLoaded
        {
            get
            {
                // Volatile read because another thread may clear or replace _proc at any time.
                // HasExited can throw once the process object is disposed, so any failure counts
                // as not loaded.
                var proc = Volatile.Read(ref _proc);
                if (proc == null)
                    return false;
                try { return !proc.HasExited; }
                catch { return false; }
            }
        }

        public string ActiveLaneKey
        {
            get => System.Threading.Volatile.Read(ref _activeLaneKey);
            // Null is stored as an empty string, so readers never see null.
            set => System.Threading.Volatile.Write(ref _activeLaneKey, value ?? string.Empty);
        }
        private string _activeLaneKey = string.Empty;

        /// <summary>
        /// Starts the helper process if the runtime is installed and it is not
        /// already running. Waits for an exclusive turn first.
        /// </summary>
        public async Task EnsureRunningAsync(CancellationToken ct = default)
        {
            // Returns early without starting anything when the host is disposed or the runtime is
            // not installed.
            if (_disposed || !_backend.IsInstalled)
                return;

            await _gate.AcquireAsync(long.MaxValue, ct).ConfigureAwait(false);
            try
            {
                await StartProcessAsync(ct).ConfigureAwait(false);
                // Dispose may have set the flag while the start was waiting for its turn or
                // running. Its kill may not have had a turn, so a process stored just now is
                // removed here.
                if (_disposed)
                    KillProcess();
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<Process?> StartProcessAsync(CancellationToken ct)
        {
            // A live process is reused, so repeated calls start at most one helper.
            if (_proc != null && !_proc.HasExited)
                return _proc;

            // Clears any exited process before a new one is launched.
            KillProcess();
            var exePath = _backend.GetInstalledExecutablePath();
            if (exePath == null)
                return null;

            var workDir = Path.GetDirectoryName(exePath);
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.Environment[EmbeddedResourceStore.Lookup(1162, 33847, 15, -669253565)] =
                EmbeddedResourceStore.Lookup(1163, 33862, 7, -900896533);

            var process = Process.Start(psi);
            if (process == null)
                return null;

            // Lowering priority may fail, for example if the process has already exited. That is
            // ignored because it is not needed to run.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch { }

            // Keep stderr drained so the helper never blocks on a full pipe.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) != null) { }
                }
                catch { }
            });

            // The caller's token and a 25-second limit both end the wait. A cancelled
            // ReadLineAsync throws, so a timeout reaches the catch below rather than returning
            // null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var line = await process.StandardOutput.ReadLineAsync(cts.Token).ConfigureAwait(false);
                    if (line == null)
                        break;

                    var readyPrefix = EmbeddedResourceStore.Lookup(1164, 33869, 2, -1327380837);
                    // Output lines without the ready prefix are skipped. Lines whose JSON does not
                    // parse are skipped too, and waiting continues.
                    if (!line.StartsWith(readyPrefix, StringComparison.Ordinal))
                        continue;

                    try
                    {
                        using var doc = JsonDocument.Parse(line.Substring(readyPrefix.Length));
                        if (doc.RootElement.TryGetProperty(EmbeddedResourceStore.Lookup(1165, 33871, 3, -370193469), out var flag)
                            && flag.ValueKind == JsonValueKind.True)
                        {
                            // The process is published only after the flag is JSON true. A ready
                            // line with false or a missing flag keeps the loop waiting.
                            _proc = process;
                            return _proc;
                        }
                    }
                    catch (JsonException) { }
                }
            }
            catch
            {
                // On any failure the whole process tree is killed and disposed, and the exception
                // is rethrown.
                try { process.Kill(true); } catch { }
                process.Dispose();
                throw;
            }

            // Reached when stdout ends before any ready line. The helper is discarded and null is
            // returned, so the caller sees no error.
            try { process.Kill(true); } catch { }
            process.Dispose();
            return null;
        }

        private void KillProcess()
        {
            // Exchange hands the process to exactly one caller, so concurrent calls never dispose
            // it twice.
            var proc = Interlocked.Exchange(ref _proc, null);
            if (proc == null)
                return;

            try
            {
                if (!proc.HasExited)
                {
                    try { proc.StandardInput.Close(); } catch { }
                    // Closing stdin gives the helper a chance to exit on its own. Otherwise it and
                    // its children are killed.
                    if (!proc.WaitForExit(350))
                        proc.Kill(true);
                }
            }
            catch { }
            finally
            {
                try { proc.Dispose(); } catch { }
            }
        }

        public void Stop()
        {
            if (_disposed)
                return;

            // KillProcess runs whether or not the turn was granted. Release is called only when it
            // was.
            var entered = _gate.TryAcquire(long.MinValue, 350);
            try
            {
                KillProcess();
            }
            finally
            {
                if (entered)
                    _gate.Release();
            }
        }

        // ------------------------------------------------------------------
        // IDisposable
        // ------------------------------------------------------------------

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before taking a turn, so a start in progress kills its new process
            // afterwards, and later EnsureRunningAsync calls return at once.
            _disposed = true;

            var entered = _gate.TryAcquire(long.MinValue, 500);
            try
            {
                KillProcess();
            }
            finally
            {
                if (entered)
                    _gate.Release();
            }
        }
    }
}
