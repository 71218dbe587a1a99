using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition
{
    /// <summary>
    /// Adapter over ModelManager. Status events go out only when an event bus was supplied; with a
    /// null bus these calls are skipped.
    /// </summary>
    public sealed class VoiceModelInstaller : global::c.IModelInstaller
    {
        private readonly global::f.ModelManager _manager;
        private readonly global::C.EventBus _eventBus;

        public VoiceModelInstaller(string installDirectory, Func<string?>? findLegacyFallbackSeaG2pPath = null, global::C.EventBus? eventBus = null)
        {
            _manager = new global::f.ModelManager(installDirectory, findLegacyFallbackSeaG2pPath, null);
            _eventBus = eventBus;
        }

        public string TurboDirectory => _manager.TurboDirectory;

        public string TurboGgufPath => _manager.TurboGgufPath;

        public string TurboVoicesDirectory => _manager.TurboVoicesDirectory;

        public string SharedSeaG2pPath => _manager.SharedSeaG2pPath;

        public bool IsTurboInstalled => _manager.IsTurboInstalled;

        public void DeleteInstallation()
        {
            _manager.A();
        }

        public string GetDefaultDirectory()
        {
            return _manager.a();
        }

        public global::c.ModelInfo GetModelInfo(string modelName)
        {
            return _manager.A(modelName);
        }

        public async Task<string> DownloadModelAsync(HttpClient client, IProgress<string>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The first argument of the manager's progress callback is dropped, so only the
            // message text reaches the caller. With a null progress, reports are discarded.
            var path = await _manager.A(client, (_, message) => progress?.Report(message), cancellationToken).ConfigureAwait(false);
            // Published only after the download returns. A throw or cancellation skips the event,
            // so listeners never see a true status for a failed download.
            _eventBus?.A(new global::B.PipelineStatusEvent(true, EmbeddedResourceStore.Lookup(1542, 42439, 9, -1504253017)));
            return path;
        }

        public void ApplyEnabledState(bool enabled)
        {
            _manager.A(enabled);
            // Publishes false whichever value `enabled` has, and only after the manager has
            // applied it.
            _eventBus?.A(new global::B.PipelineStatusEvent(false, EmbeddedResourceStore.Lookup(1581, 44063, 11, -115250685)));
        }
    }
}
