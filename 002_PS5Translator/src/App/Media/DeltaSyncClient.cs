namespace App.Media;

/// <summary>
/// Client of the delta dictionary service (manifest of downloadable delta packs, see
/// DeltaManifestDto). The service is outside the program: its address is a setting
/// (ManifestUrl) and stays unset until the caller gives one.
/// </summary>
public sealed class DeltaSyncClient
{
    private readonly HttpClient httpClient;
    private readonly Func<DateTimeOffset> clock;

    public DeltaSyncClient(HttpClient httpClient, string? manifestUrl, string? storageDirectory, Func<DateTimeOffset>? clock)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        ManifestUrl = manifestUrl;
        StorageDirectory = storageDirectory;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Address of the delta manifest; null means delta sync is off.</summary>
    public string? ManifestUrl { get; set; }

    /// <summary>Where downloaded delta packs are kept; null means the caller's folder.</summary>
    public string? StorageDirectory { get; set; }
}
