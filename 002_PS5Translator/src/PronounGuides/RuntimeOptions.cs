/*
 * Immutable set of runtime settings: backend preferences, thread count, voice cache slot count,
 * two feature flags and a diagnostic tag, exposed through read-only properties.
 */
namespace PronounGuides;

public sealed class RuntimeOptions
{
    private readonly string backendPreference;

    private readonly int threads;

    private readonly int voiceCacheSlots;

    private readonly bool passExternalG2pPaths;

    private readonly bool useStreamingSilenceTrimmer;

    private readonly string diagnosticTag;

    private readonly string fallbackBackendPreference;

    public string BackendPreference => backendPreference;

    public int Threads => threads;

    public int VoiceCacheSlots => voiceCacheSlots;

    public bool PassExternalG2pPaths => passExternalG2pPaths;

    public bool UseStreamingSilenceTrimmer => useStreamingSilenceTrimmer;

    public string DiagnosticTag => diagnosticTag;

    public string FallbackBackendPreference => fallbackBackendPreference;

    /// <summary>
    /// Stores every argument unchanged without range or null checks, so zero or negative thread and
    /// slot counts pass through as given.
    /// </summary>
    public RuntimeOptions(string backendPreference, int threads, int voiceCacheSlots, bool passExternalG2pPaths, bool useStreamingSilenceTrimmer, string diagnosticTag, string fallbackBackendPreference = null)
    {
        this.backendPreference = backendPreference;
        this.threads = threads;
        this.voiceCacheSlots = voiceCacheSlots;
        this.passExternalG2pPaths = passExternalG2pPaths;
        this.useStreamingSilenceTrimmer = useStreamingSilenceTrimmer;
        this.diagnosticTag = diagnosticTag;
        // Stays null when the caller omits the optional argument.
        this.fallbackBackendPreference = fallbackBackendPreference;
    }
}
