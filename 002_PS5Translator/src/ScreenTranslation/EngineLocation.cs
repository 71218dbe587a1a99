/*
 * Immutable pairing of an engine id with an install directory, fixed by the constructor and read
 * through getter-only properties.
 */
namespace ScreenTranslation;

public sealed class EngineLocation
{
    private readonly string _engineId;

    private readonly string _installDirectory;

    public string EngineId => _engineId;

    public string InstallDirectory => _installDirectory;

    public EngineLocation(string engineId, string installDirectory)
    {
        _engineId = engineId;
        _installDirectory = installDirectory;
    }
}
