/*
 * Holds two lists of IP strings and the details reported by a connected TV. The TV's OS name and
 * version are turned into display text each time they are read: the friendly OS label is computed
 * here, while the canonical platform and version tag come from DictionaryCatalog.VersionHelper.
 */
namespace PS5Translator.Core.LanServer;

public sealed record LanIpInventory(
    IReadOnlyList<string> PreferredLanIps,
    IReadOnlyList<string> AllLocalIps);

public sealed record ConnectedTvDeviceInfo(
    string Ip,
    string Os,
    string Version,
    DateTimeOffset LastSeenUtc,
    bool WantsAudio = false,
    bool IsOutdated = false,
    string RequiredMinVersion = "1.0.4",
    int? BuildCode = null,
    string? MacAddress = null,
    int? HdmiPort = null)
{
    /// <summary>
    /// Expression-bodied, so the label is recomputed on every read rather than stored in the
    /// record.
    /// </summary>
    public string FriendlyOsName => FormatFriendlyOsName(Os);
    public string CanonicalTvPlatform => DictionaryCatalog.VersionHelper.NormalizeOsName(Os);
    public string DisplayVersion => DictionaryCatalog.VersionHelper.FormatVersionTag(Version);

    public static string FormatFriendlyOsName(string rawOs)
    {
        // A null OS becomes empty and surrounding whitespace is trimmed, so " webOS " still
        // matches the case-insensitive checks below.
        var value = (rawOs ?? string.Empty).Trim();
        if (value.Length == 0)
            return "Unknown TV";
        if (value.Equals("webos", StringComparison.OrdinalIgnoreCase))
            return "LG webOS";
        if (value.Equals("tizen", StringComparison.OrdinalIgnoreCase))
            return "Samsung Tizen";
        // Several raw spellings share a label, so "tizen" and "samsung-tizen" both display as
        // "Samsung Tizen".
        if (value.Equals("samsung-tizen", StringComparison.OrdinalIgnoreCase))
            return "Samsung Tizen";
        if (value.Equals("roku", StringComparison.OrdinalIgnoreCase))
            return "Roku";
        if (value.Equals("android-tv", StringComparison.OrdinalIgnoreCase))
            return "Android TV";
        if (value.Equals("androidtv", StringComparison.OrdinalIgnoreCase))
            return "Android TV";

        // Unrecognized values are passed through trimmed but with their original casing, so " Fire
        // OS " becomes "Fire OS".
        return value;
    }
}
