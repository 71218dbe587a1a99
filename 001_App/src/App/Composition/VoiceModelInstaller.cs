/*
 * Adapts a ModelManager to ITurboEngine. Paths and install state are read from the manager on
 * every access, and the interface members map onto the public methods. Two actions also publish an
 * InstallCheck on the optional EventBus: a finished download publishes true, and a GPU setting
 * change publishes false.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition
{
    public sealed class VoiceModelInstaller : global::DictionaryCatalog.ITurboEngine
    {
        private readonly ModelManager _manager;
        private readonly global::Messaging.EventBus _eventBus;

        /// <summary>
        /// eventBus may be null and is stored as is, and both publish sites use ?., so a missing
        /// bus means no InstallCheck is sent. The ModelManager's third argument is always null
        /// here.
        /// </summary>
        public VoiceModelInstaller(string installDirectory, Func<string?>? findLegacyFallbackSeaG2pPath = null, global::Messaging.EventBus? eventBus = null)
        {
            _manager = new ModelManager(installDirectory, findLegacyFallbackSeaG2pPath, null);
            _eventBus = eventBus;
        }

        /// <summary>
        /// Expression-bodied properties, so each read goes to the manager and nothing is cached in
        /// this class.
        /// </summary>
        public string TurboDirectory => _manager.TurboDirectory;

        public string TurboGgufPath => _manager.TurboGgufPath;

        public string TurboVoicesDirectory => _manager.TurboVoicesDirectory;

        public string SharedSeaG2pPath => _manager.SharedSeaG2pPath;

        public bool IsTurboInstalled => _manager.IsTurboInstalled;

        public void DeleteInstallation()
        {
            _manager.DeleteInstallation();
        }

        /// <summary>
        /// Returns the manager's ResolveG2pDataPath result, and ITurboEngine.GetBackendName returns
        /// this same value.
        /// </summary>
        public string GetDefaultDirectory()
        {
            return _manager.ResolveG2pDataPath();
        }

        public global::DictionaryCatalog.VoiceAssetPaths GetModelInfo(string modelName)
        {
            return _manager.LoadVoice(modelName);
        }

        /// <summary>
        /// The manager's callback takes two arguments. The first is dropped and only the message
        /// string reaches progress, and nothing is reported when progress is null.
        /// </summary>
        public async Task<string> DownloadModelAsync(HttpClient client, IProgress<string>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var path = await _manager.DownloadAsync(client, (_, message) => progress?.Report(message), cancellationToken).ConfigureAwait(false);
            // This runs only after DownloadAsync completes without throwing. Because of
            // ConfigureAwait(false), this publish and the return can run on a thread-pool thread
            // instead of the caller's context.
            _eventBus?.Publish(new global::PronounGuides.InstallCheck(true, EmbeddedResourceStore.Lookup(1542, 42439, 9, -1504253017)));
            return path;
        }

        /// <summary>Prepares the install folders; the engine checks IsTurboInstalled first.</summary>
        void global::DictionaryCatalog.ITurboEngine.Initialize() => _manager.EnsureDirectories();

        string global::DictionaryCatalog.ITurboEngine.GetBackendName() => GetDefaultDirectory();

        global::DictionaryCatalog.VoiceAssetPaths global::DictionaryCatalog.ITurboEngine.LoadVoice(string voiceName) => GetModelInfo(voiceName);

        void global::DictionaryCatalog.ITurboEngine.SetUseGpu(bool useGpu) => ApplyEnabledState(useGpu);

        /// <summary>
        /// Sets the manager's GPU flag first and then publishes InstallCheck with false;
        /// ITurboEngine.SetUseGpu also comes here.
        /// </summary>
        public void ApplyEnabledState(bool enabled)
        {
            _manager.SetUseGpu(enabled);
            _eventBus?.Publish(new global::PronounGuides.InstallCheck(false, EmbeddedResourceStore.Lookup(1581, 44063, 11, -115250685)));
        }
    }
}
