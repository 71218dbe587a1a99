namespace PronounGuides;

/// <summary>
/// The Turbo voice download set: a version and its three files (model, voices, G2P dictionary).
/// </summary>
public sealed class ModelManifest
{
    private readonly string version;

    private readonly ModelFile model;

    private readonly ModelFile voices;

    private readonly ModelFile g2p;

    public string Version => version;

    public ModelFile Model => model;

    public ModelFile Voices => voices;

    public ModelFile G2p => g2p;

    public ModelManifest(string version, ModelFile model, ModelFile voices, ModelFile g2p)
    {
        this.version = version;
        this.model = model;
        this.voices = voices;
        this.g2p = g2p;
    }
}
