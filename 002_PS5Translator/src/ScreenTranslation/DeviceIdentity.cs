/*
 * Holds five strings that describe one networked device; they are fixed at construction because
 * every property is get-only.
 */
namespace ScreenTranslation;

public sealed class DeviceIdentity
{
    public string Ip { get; }
    public string Platform { get; }
    public string FriendlyName { get; }
    public string MacAddress { get; }
    public string HardwareUid { get; }

    /// <summary>
    /// Stores each argument unchanged, with no null or format checks.
    /// </summary>
    public DeviceIdentity(string ip, string platform, string friendlyName, string macAddress, string hardwareUid)
    {
        Ip = ip;
        Platform = platform;
        FriendlyName = friendlyName;
        MacAddress = macAddress;
        HardwareUid = hardwareUid;
    }
}
