/*
 * Maps free-form mode strings to one of three canonical names: "model", "load_full" and
 * "load_full_parallel". It converts those names to and from the codes 0, 1 and 2, and turns a mode
 * into a boolean flag. Every entry point goes through NormalizeMode, so casing, surrounding spaces
 * and unknown values never reach the switch statements.
 */
namespace App;

public static class ModeParser
{
    /// <summary>
    /// Null, blank or unrecognised input maps to "model". Matching is case-insensitive after
    /// trimming, so " LOAD_FULL " becomes "load_full".
    /// </summary>
    public static string NormalizeMode(string? rawMode)
    {
        if (string.IsNullOrWhiteSpace(rawMode))
            return "model";

        string mode = rawMode.Trim().ToLowerInvariant();
        if (mode == "load_full")
            return "load_full";
        if (mode == "load_full_parallel")
            return "load_full_parallel";
        return "model";
    }

    public static int ParseModeCode(string? rawMode)
    {
        switch (NormalizeMode(rawMode))
        {
            case "load_full_parallel":
                return 2;
            case "load_full":
                return 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// This is the inverse of ParseModeCode for codes 1 and 2. Any other integer, including
    /// negative ones, maps to "model".
    /// </summary>
    public static string ModeNameFromCode(int modeCode)
    {
        string result;
        switch (modeCode)
        {
            case 1:
                result = "load_full";
                break;
            case 2:
                result = "load_full_parallel";
                break;
            default:
                result = "model";
                break;
        }

        return result;
    }

    /// <summary>
    /// The flag is true for "load_full", false for "model" or any unknown value, and left to the
    /// caller's fallback for "load_full_parallel".
    /// </summary>
    public static bool ResolveFlag(string? rawMode, bool fallback)
    {
        bool result;
        switch (NormalizeMode(rawMode))
        {
            case "load_full":
                result = true;
                break;
            case "load_full_parallel":
                result = fallback;
                break;
            default:
                result = false;
                break;
        }

        return result;
    }

    public static bool ResolveFlagOrDefault(string? rawMode, bool fallback)
        => ResolveFlag(rawMode, fallback);

    /// <summary>
    /// A server that is not ready always disables the feature. Otherwise it is enabled by the lock
    /// alone, or by preferring full models while they are ready.
    /// </summary>
    public static bool IsEnabled(bool serverReady, bool lockEnabled, bool preferFullModels = false, bool fullModelsReady = false)
    {
        if (!serverReady)
            return false;
        return lockEnabled || (preferFullModels && fullModelsReady);
    }
}
