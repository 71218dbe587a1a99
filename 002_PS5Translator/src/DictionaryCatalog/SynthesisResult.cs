namespace DictionaryCatalog;

/// <summary>
/// Outcome of one streaming synthesis: whether audio was produced, and how many seconds of audio
/// the engine generated (counted before trimming and resampling).
/// </summary>
public sealed class SynthesisResult
{
    private readonly bool ok;

    private readonly double durationSeconds;

    public bool Ok => ok;

    public double DurationSeconds => durationSeconds;

    public SynthesisResult(bool ok, double durationSeconds)
    {
        this.ok = ok;
        this.durationSeconds = durationSeconds;
    }
}
