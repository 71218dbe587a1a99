/*
 * Creates one VoiceModelInstaller and one TranslationRuntime built on it, both sharing the same
 * EventBus, and exposes them through their interfaces. Downloads go to the installer, and Dispose
 * disposes the runtime.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition
{
    public sealed class VoiceModelService : IDisposable
    {
        private readonly VoiceModelInstaller _installer;
        private readonly TranslationRuntime _runtime;

        public VoiceModelService(string installDirectory, Func<string> findLegacyFallbackSeaG2pPath, global::Messaging.EventBus eventBus)
        {
            this._installer = new VoiceModelInstaller(installDirectory, findLegacyFallbackSeaG2pPath, eventBus);
            // This must follow the installer's creation, because the runtime takes the installer
            // as its ITurboEngine.
            this._runtime = new TranslationRuntime(this._installer, eventBus);
        }

        public global::DictionaryCatalog.ITurboEngine Installer => this._installer;

        /// <summary>
        /// Returns the same runtime instance every time, typed as ITtsEngine, so callers see only
        /// the interface members.
        /// </summary>
        public global::DictionaryCatalog.ITtsEngine Runtime => this._runtime;

        public Task<string> DownloadModelAsync(HttpClient client, IProgress<string>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this._installer.DownloadModelAsync(client, progress, cancellationToken);
        }

        /// <summary>
        /// Releases the runtime, which in turn disposes its engine.
        /// </summary>
        public void Dispose()
        {
            this._runtime.Dispose();
        }
    }
}
