/*
 * An immutable record of one TV: its identity, network details, HDMI input, per-platform
 * credentials and timestamps. The constructor stores values almost as given. WithOverrides is the
 * way to change a field: it builds a fresh instance that keeps Id, trims text overrides and
 * canonicalizes the platform through NormalizeKey. ClassifyPlatform maps that canonical key to a
 * label, which ShortLabel falls back on when the display name is blank.
 */
using System;
using Support;

namespace ScreenTranslation
{
    public sealed class TvDevice
    {
        /// <summary>
        /// Everything is stored unchanged except HdmiPort, so a platform passed here is not
        /// canonicalized until the instance goes through WithOverrides.
        /// </summary>
        public TvDevice(
            string id,
            string displayName,
            string platform,
            string lastIp,
            string macAddress,
            string hardwareUid,
            int hdmiPort,
            string samsungToken,
            string lgClientKey,
            string androidCertPem,
            string androidKeyPem,
            bool isAppInstalled,
            long lastSeenUnixMs,
            long lastLgDevModeRenewUnixMs)
        {
            Id = id;
            DisplayName = displayName;
            Platform = platform;
            LastIp = lastIp;
            MacAddress = macAddress;
            HardwareUid = hardwareUid;
            // For example, 0 or 9 become 1, while 3 stays 3.
            HdmiPort = hdmiPort is >= 1 and <= 8 ? hdmiPort : 1;
            SamsungToken = samsungToken;
            LgClientKey = lgClientKey;
            AndroidCertPem = androidCertPem;
            AndroidKeyPem = androidKeyPem;
            IsAppInstalled = isAppInstalled;
            LastSeenUnixMs = lastSeenUnixMs;
            LastLgDevModeRenewUnixMs = lastLgDevModeRenewUnixMs;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string Platform { get; }

        public string LastIp { get; }

        public string MacAddress { get; }

        public string HardwareUid { get; }

        /// <summary>The HDMI input, clamped to 1-8 (1 when out of range).</summary>
        public int HdmiPort { get; }

        public string SamsungToken { get; }

        public string LgClientKey { get; }

        public string AndroidCertPem { get; }

        public string AndroidKeyPem { get; }

        public bool IsAppInstalled { get; }

        public long LastSeenUnixMs { get; }

        public long LastLgDevModeRenewUnixMs { get; }

        /// <summary>
        /// Whether both halves of the Android TV remote client identity are
        /// present: a lone certificate without its key, or vice versa, is not enough.
        /// </summary>
        public bool HasAndroidRemoteCert =>
            !string.IsNullOrWhiteSpace(AndroidCertPem)
            && !string.IsNullOrWhiteSpace(AndroidKeyPem);

        /// <summary>A short label for the TV.</summary>
        public string ShortLabel => ShortLabelFor(DisplayName, Platform, LastIp);

        /// <summary>Returns a copy with any supplied field replaced.</summary>
        public TvDevice WithOverrides(
            string? displayName = null,
            string? platform = null,
            string? lastIp = null,
            string? macAddress = null,
            string? hardwareUid = null,
            int? hdmiPort = null,
            string? samsungToken = null,
            string? lgClientKey = null,
            string? androidCertPem = null,
            string? androidKeyPem = null,
            bool? isAppInstalled = null,
            long? lastSeenUnixMs = null,
            long? lastLgDevModeRenewUnixMs = null) =>
            new(
                Id,
                Value(displayName, DisplayName),
                NormalizeKey(Value(platform, Platform)),
                Value(lastIp, LastIp),
                Value(macAddress, MacAddress),
                Value(hardwareUid, HardwareUid),
                hdmiPort is >= 1 and <= 8 ? hdmiPort.Value : HdmiPort,
                samsungToken ?? SamsungToken,
                lgClientKey ?? LgClientKey,
                androidCertPem ?? AndroidCertPem,
                androidKeyPem ?? AndroidKeyPem,
                isAppInstalled ?? IsAppInstalled,
                lastSeenUnixMs ?? LastSeenUnixMs,
                lastLgDevModeRenewUnixMs ?? LastLgDevModeRenewUnixMs);

        /// <summary>
        /// Folds accepted spellings onto one of three canonical keys, or returns empty when none
        /// matches.
        /// </summary>
        public static string NormalizeKey(string raw)
        {
            // Null is treated as empty, and trimming plus invariant lower-casing make the
            // comparisons below case- and padding-insensitive.
            string normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();

            // Five spellings collapse to the first key, which is also what this branch returns.
            if (normalized == HashHelper.LookupString(3626, 94094, 7, -1443291769)
                || normalized == HashHelper.LookupString(3627, 94101, 15, -335672319)
                || normalized == HashHelper.LookupString(3628, 94116, 3, -1107711681)
                || normalized == HashHelper.LookupString(3632, 94136, 8, -301362181)
                || normalized == HashHelper.LookupString(3633, 94144, 4, -1782751013))
            {
                return HashHelper.LookupString(3626, 94094, 7, -1443291769);
            }

            if (normalized == HashHelper.LookupString(3629, 94119, 5, -2110347799)
                || normalized == HashHelper.LookupString(3630, 94124, 7, -388483329))
            {
                return HashHelper.LookupString(3629, 94119, 5, -2110347799);
            }

            if (normalized == HashHelper.LookupString(3631, 94131, 5, -1152777095)
                || normalized == HashHelper.LookupString(3634, 94148, 2, -1076448335))
            {
                return HashHelper.LookupString(3631, 94131, 5, -1152777095);
            }

            // Empty is also the result for null or blank input.
            return string.Empty;
        }

        /// <summary>
        /// The input is normalized first, so any accepted spelling of a platform yields the same
        /// label.
        /// </summary>
        public static string ClassifyPlatform(string platform)
        {
            string key = NormalizeKey(platform);
            if (key == HashHelper.LookupString(3629, 94119, 5, -2110347799))
            {
                return HashHelper.LookupString(3635, 94150, 10, -2041797235);
            }

            if (key == HashHelper.LookupString(3631, 94131, 5, -1152777095))
            {
                return HashHelper.LookupString(3636, 94160, 11, -961955707);
            }

            if (key == HashHelper.LookupString(3626, 94094, 7, -1443291769))
            {
                return HashHelper.LookupString(3637, 94171, 16, -424701067);
            }

            // Both unknown and empty keys reach this default label.
            return HashHelper.LookupString(3638, 94187, 8, -485568829);
        }

        /// <summary>
        /// The display name wins when it is non-blank, and it is trimmed. Otherwise the platform
        /// label is used. A non-blank lastIp is appended untrimmed in parentheses, as in "Living
        /// Room (…)".
        /// </summary>
        private static string ShortLabelFor(string displayName, string platform, string lastIp)
        {
            string name = string.IsNullOrWhiteSpace(displayName)
                ? ClassifyPlatform(platform)
                : displayName.Trim();

            return string.IsNullOrWhiteSpace(lastIp) ? name : $"{name} ({lastIp})";
        }

        /// <summary>
        /// A whitespace-only candidate keeps the default, which is returned untrimmed. A real
        /// candidate is returned trimmed.
        /// </summary>
        private static string Value(string candidate, string defaultValue) =>
            string.IsNullOrWhiteSpace(candidate) ? defaultValue : candidate.Trim();
    }
}
