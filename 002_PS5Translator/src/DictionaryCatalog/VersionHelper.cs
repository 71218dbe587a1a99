/*
 * Parses, compares and labels major.minor.patch version strings for connected devices, and decides
 * whether a device version is outdated or below a minimum. Fixed OS names, version strings and
 * label text all come from HashHelper.LookupString. StripVersionPrefix feeds TryParseVersion,
 * whose numbers go to CompareVersions. ExtractVersion sits between the raw input and both checks,
 * and may replace a reported 1.1.0 with a looked-up version string.
 */
using System;
using System.Globalization;
using PS5Translator.Core.LanServer;
using Support;

namespace DictionaryCatalog;

public static class VersionHelper
{
	/// <summary>
	/// True when the trimmed value matches any of four looked-up strings, ignoring case. These are
	/// the same strings NormalizeOsName accepts, so IsVersionOutdated uses this as a recognised-OS
	/// test.
	/// </summary>
	public static bool ParseBoolFlag(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}
		string text = value.Trim();
		return text.Equals(HashHelper.LookupString(3629, 94119, 5, -2110347799), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(3626, 94094, 7, -1443291769), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(3631, 94131, 5, -1152777095), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(3627, 94101, 15, -335672319), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Maps an OS name onto one of three looked-up spellings, folding two accepted aliases onto the
	/// second. Unknown, null or blank input yields an empty string.
	/// </summary>
	public static string NormalizeOsName(string rawOs)
	{
		if (string.IsNullOrWhiteSpace(rawOs))
		{
			return string.Empty;
		}
		string result = rawOs.Trim();
		if (result.Equals(HashHelper.LookupString(3629, 94119, 5, -2110347799), StringComparison.OrdinalIgnoreCase))
		{
			return HashHelper.LookupString(3629, 94119, 5, -2110347799);
		}
		if (result.Equals(HashHelper.LookupString(3626, 94094, 7, -1443291769), StringComparison.OrdinalIgnoreCase)
			|| result.Equals(HashHelper.LookupString(3627, 94101, 15, -335672319), StringComparison.OrdinalIgnoreCase))
		{
			return HashHelper.LookupString(3626, 94094, 7, -1443291769);
		}
		if (result.Equals(HashHelper.LookupString(3631, 94131, 5, -1152777095), StringComparison.OrdinalIgnoreCase))
		{
			return HashHelper.LookupString(3631, 94131, 5, -1152777095);
		}
		return string.Empty;
	}

	public static string ExtractVersion(string osName, string rawVersion, int? versionOverride = null)
	{
		string text = StripVersionPrefix(rawVersion);
		if (text.Length == 0)
		{
			return string.Empty;
		}
		// The substitution applies only with no override, a parsable version, the second canonical
		// OS and exactly 1.1.0. For example "v1.1.0" becomes the looked-up default version, while
		// other OSes keep "1.1.0".
		if (!versionOverride.HasValue
			&& TryParseVersion(text, out int major, out int minor, out int patch)
			&& NormalizeOsName(osName) == HashHelper.LookupString(3626, 94094, 7, -1443291769)
			&& major == 1
			&& minor == 1
			&& patch == 0)
		{
			return HashHelper.LookupString(5232, 119998, 5, -811922803);
		}
		return text;
	}

	/// <summary>
	/// False when the reference can't be parsed or the OS isn't recognised; true when the device
	/// version can't be parsed; otherwise, whether the device version sorts below the reference.
	/// </summary>
	public static bool IsVersionOutdated(string osName, string rawVersion, int? versionOverride = null, string referenceVersion = null)
	{
		if (!TryParseVersion(StripVersionPrefix(string.IsNullOrWhiteSpace(referenceVersion) ? HashHelper.LookupString(5232, 119998, 5, -811922803) : referenceVersion), out int refMajor, out int refMinor, out int refPatch))
		{
			return false;
		}
		if (!ParseBoolFlag(osName))
		{
			return false;
		}
		string text = ExtractVersion(osName, rawVersion, versionOverride);
		if (!TryParseVersion(text, out int major, out int minor, out int patch))
		{
			return true;
		}
		return CompareVersions(major, minor, patch, refMajor, refMinor, refPatch) < 0;
	}

	/// <summary>
	/// Only the first canonical OS is checked. An unparsable device version counts as below the
	/// minimum, but an unparsable looked-up minimum disables the check.
	/// </summary>
	public static bool IsBelowMinimum(string osName, string rawVersion, int? versionOverride = null)
	{
		if (!string.Equals(NormalizeOsName(osName), HashHelper.LookupString(3629, 94119, 5, -2110347799), StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		if (!TryParseVersion(ExtractVersion(osName, rawVersion, versionOverride), out int major, out int minor, out int patch))
		{
			return true;
		}
		if (!TryParseVersion(HashHelper.LookupString(5308, 121061, 5, -847251999), out int minMajor, out int minMinor, out int minPatch))
		{
			return false;
		}
		return CompareVersions(major, minor, patch, minMajor, minMinor, minPatch) < 0;
	}

	/// <summary>
	/// Trả về <c>true</c> nếu parse được <c>major.minor.patch</c> (bỏ prefix v / nhãn phía sau dash/plus).
	/// </summary>
	public static bool TryParseVersion(string version, out int major, out int minor, out int patch)
	{
		major = 0;
		minor = 0;
		patch = 0;
		string text = StripVersionPrefix(version);
		if (text.Length == 0)
		{
			return false;
		}
		// Labels after '-' or '+' are dropped, so "1.2.3-beta" parses as 1, 2, 3.
		int num = text.IndexOfAny(new char[2] { '-', '+' });
		if (num >= 0)
		{
			text = text.Substring(0, num);
		}
		string[] array = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
		int num2 = array.Length;
		// Two to four parts are accepted. A missing patch stays 0 ("2.5" gives 2.5.0), and a
		// fourth part is never parsed.
		if (num2 < 2 || num2 > 4)
		{
			return false;
		}
		// NumberStyles.None allows digits only, so " 1" or "-1" fails.
		if (!int.TryParse(array[0], NumberStyles.None, CultureInfo.InvariantCulture, out major))
		{
			return false;
		}
		if (!int.TryParse(array[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor))
		{
			return false;
		}
		if (array.Length >= 3 && !int.TryParse(array[2], NumberStyles.None, CultureInfo.InvariantCulture, out patch))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Compares major first, then minor, then patch, and returns negative, zero or positive like
	/// CompareTo.
	/// </summary>
	public static int CompareVersions(int major, int minor, int patch, int otherMajor, int otherMinor, int otherPatch)
	{
		int num = major.CompareTo(otherMajor);
		if (num != 0)
		{
			return num;
		}
		num = minor.CompareTo(otherMinor);
		if (num != 0)
		{
			return num;
		}
		return patch.CompareTo(otherPatch);
	}

	/// <summary>
	/// Prefixes the stripped version with a one-character looked-up string; if nothing remains, it
	/// returns a looked-up fallback instead.
	/// </summary>
	public static string FormatVersionTag(string rawVersion)
	{
		string text = StripVersionPrefix(rawVersion);
		if (text.Length != 0)
		{
			return HashHelper.LookupString(330, 7223, 1, -1953883215) + text;
		}
		return HashHelper.LookupString(5358, 122095, 9, -404319663);
	}

	public static string BuildVersionLabel(string appVersion, string payloadVersion = null)
	{
		string text = FormatVersionTag(appVersion);
		// A blank payload version falls back to the same looked-up default that IsVersionOutdated
		// uses as its reference.
		string text2 = FormatVersionTag(string.IsNullOrWhiteSpace(payloadVersion) ? HashHelper.LookupString(5232, 119998, 5, -811922803) : payloadVersion);
		return HashHelper.LookupString(5359, 122104, 47, -1655062155)
			+ text
			+ HashHelper.LookupString(5360, 122151, 98, -663094805)
			+ text2
			+ HashHelper.LookupString(5361, 122249, 20, -955872465);
	}

	public static string DescribeDevice(ConnectedTvDeviceInfo device)
	{
		// When the IP is blank, the IP segment is left out entirely.
		string value = (string.IsNullOrWhiteSpace(device.Ip) ? string.Empty : (HashHelper.LookupString(407, 8259, 2, -1491579713) + device.Ip + HashHelper.LookupString(700, 21359, 1, -1195987909)));
		string text = FormatVersionTag(device.Version);
		string text2 = FormatVersionTag(device.RequiredMinVersion);
		return HashHelper.LookupString(5365, 122371, 13, -1757770071)
			+ device.FriendlyOsName
			+ value
			+ HashHelper.LookupString(5362, 122269, 25, -1731356079)
			+ text
			+ HashHelper.LookupString(5364, 122321, 50, -708360357)
			+ text2
			+ HashHelper.LookupString(5363, 122294, 27, -2113302211);
	}

	/// <summary>
	/// Trims whitespace, then every leading v or V, so "  vV1.0" becomes "1.0".
	/// </summary>
	private static string StripVersionPrefix(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
		{
			return string.Empty;
		}
		return raw.Trim().TrimStart('v', 'V');
	}
}
