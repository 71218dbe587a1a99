namespace PS5Translator.Core.Updates;

/// <summary>
/// Progress of one download. TotalBytes is null when the server sent no length; Percent is then 0.
/// </summary>
public sealed record FileDownloadProgress(
    long BytesReceived,
    long? TotalBytes,
    string StageMessage)
{
    /// <summary>0–100, clamped.</summary>
    public double Percent => TotalBytes is > 0
        ? Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0.0, 100.0)
        : 0.0;
}
