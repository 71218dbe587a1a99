namespace DictionaryCatalog;

/// <summary>One health decision of the speech runtime: whether to alert the user, and why.</summary>
public sealed record RuntimeHealth(bool ShouldAlertUser, bool ShouldReleaseNativeMemory, string ReasonCode, string AlertMessage, double AverageRtf)
{
    public static RuntimeHealth CreateEmpty(double averageRtf) => new(false, false, string.Empty, string.Empty, averageRtf);

    public static string DefaultMessage(bool releaseNativeMemory) => releaseNativeMemory
        ? "The voice engine failed and released its native memory; switch to another voice tier."
        : "The voice engine is running slower than real time on this machine.";
}
