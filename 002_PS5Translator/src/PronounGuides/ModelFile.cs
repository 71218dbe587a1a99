namespace PronounGuides;

/// <summary>
/// One downloadable file of a model manifest, with its expected size and lower-case SHA-256 hex.
/// </summary>
public sealed class ModelFile
{
    private readonly string fileName;

    private readonly string downloadUrl;

    private readonly long sizeBytes;

    private readonly string sha256;

    public string FileName => fileName;

    public string DownloadUrl => downloadUrl;

    public long SizeBytes => sizeBytes;

    public string Sha256 => sha256;

    public ModelFile(string fileName, string downloadUrl, long sizeBytes, string sha256)
    {
        this.fileName = fileName;
        this.downloadUrl = downloadUrl;
        this.sizeBytes = sizeBytes;
        this.sha256 = sha256;
    }
}
