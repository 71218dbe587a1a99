namespace DictionaryCatalog;

/// <summary>
/// Files of one installed Turbo voice: its reference codes and its speaker embedding, as returned
/// by ITurboEngine.LoadVoice.
/// </summary>
public sealed class VoiceAssetPaths
{
    private readonly string refCodesPath;

    private readonly string speakerEmbPath;

    public string RefCodesPath => refCodesPath;

    public string SpeakerEmbPath => speakerEmbPath;

    public VoiceAssetPaths(string refCodesPath, string speakerEmbPath)
    {
        this.refCodesPath = refCodesPath;
        this.speakerEmbPath = speakerEmbPath;
    }
}
