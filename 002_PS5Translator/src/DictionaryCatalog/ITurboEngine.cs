/*
 * Declares Turbo engine setup: install paths and an installed check, initialization, a backend
 * name, voice asset loading, and a GPU switch.
 */
namespace DictionaryCatalog;

public interface ITurboEngine
{
    string TurboDirectory { get; }

    string TurboGgufPath { get; }

    string TurboVoicesDirectory { get; }

    string SharedSeaG2pPath { get; }

    bool IsTurboInstalled { get; }

    void Initialize();

    string GetBackendName();

    VoiceAssetPaths LoadVoice(string voiceName);

    void SetUseGpu(bool useGpu);
}
