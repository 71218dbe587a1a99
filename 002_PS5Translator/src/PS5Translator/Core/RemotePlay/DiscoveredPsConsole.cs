/*
 * Holds one discovered console and builds a readable label from it, which ToString returns so the
 * record can be displayed directly.
 */
namespace PS5Translator.Core.RemotePlay;

public sealed record DiscoveredPsConsole(
    string HostAddr,
    string HostName,
    string HostId,
    string SystemVersion,
    string RunningAppTitleId,
    string RunningAppName,
    bool IsPs5,
    int State,
    ushort HostRequestPort)
{
    /// <summary>
    /// State 2 maps to Awake, 1 to In-game, and every other value to Standby.
    /// </summary>
    public string StateLabel =>
        State == 2 ? "Awake" :
        State == 1 ? "In-game" :
        "Standby";

    public string DisplayLabel
    {
        get
        {
            // A blank host name falls back to a generic console name.
            var name = string.IsNullOrWhiteSpace(HostName) ? (IsPs5 ? "PlayStation 5" : "PlayStation") : HostName.Trim();
            var appSuffix = !string.IsNullOrWhiteSpace(RunningAppName)
                ? " — " + RunningAppName.Trim()
                : "";
            return $"{name} — {HostAddr} [{StateLabel}{appSuffix}]";
        }
    }

    public override string ToString() => DisplayLabel;
}
