/*
 * Static, stateless helpers that normalize platform names and version strings, pull an
 * 11-character content id out of raw text or links, choose a showcase campaign for a platform and
 * version, and format links and durations. ParseVersion feeds CompareVersions, which drives both
 * the version window in IsCampaignApplicable and the ranking in IsMoreRecent used by the two
 * campaign finders. ExtractContentId feeds both link builders, so any change to what it accepts
 * changes what they emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Support;

namespace App.Media;

public static class RemotePlayUtilities
{
    /// <summary>
    /// Maps aliases to one canonical value per platform after trimming and lower-casing, so "WIN64
    /// " becomes "windows". Blank input gives an empty string, which callers treat as "no
    /// platform". Unrecognised names come back trimmed and lower-cased rather than rejected.
    /// </summary>
    public static string NormalizePlatform(string rawPlatform)
    {
        string normalized;
        bool isPs5;
        bool isOtherPlatform;

        if (string.IsNullOrWhiteSpace(rawPlatform))
        {
            return string.Empty;
        }

        normalized = rawPlatform.Trim().ToLowerInvariant();
        if (normalized == "windows" || normalized == "win" || normalized == "win64")
        {
            return "windows";
        }

        isPs5 = false;

        if (normalized == "ps5" || normalized == "playstation5")
        {
            isPs5 = true;
        }

        if (normalized == HashHelper.LookupString(384, 8041, 9, -212543203))
        {
            isPs5 = true;
        }

        if (isPs5)
        {
            return HashHelper.LookupString(384, 8041, 9, -212543203);
        }

        isOtherPlatform = normalized == HashHelper.LookupString(381, 8028, 3, -375739771)
            || normalized == HashHelper.LookupString(4825, 110534, 5, -505947107)
            || normalized == HashHelper.LookupString(382, 8031, 3, -1820407223)
            || normalized == HashHelper.LookupString(379, 8016, 9, -306397833);

        if (isOtherPlatform)
        {
            return HashHelper.LookupString(379, 8016, 9, -306397833);
        }

        return normalized;
    }

    /// <summary>
    /// Reads up to three dot-separated numbers after dropping a leading v/V and everything from the
    /// first '-', '+' or space. For example "v1.2.3-beta" becomes "1.2.3" and then (1,2,3), and
    /// "2.x" gives (2,0,0). Blank input gives (0,0,0).
    /// </summary>
    public static (int Major, int Minor, int Patch) ParseVersion(string raw)
    {
        string trimmed;
        int separatorIndex;
        string[] segments;
        int major;
        int minor;
        int patch;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return (0, 0, 0);
        }

        trimmed = raw.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        separatorIndex = trimmed.IndexOfAny(new[] { '-', '+', ' ' });
        if (separatorIndex >= 0)
        {
            trimmed = trimmed[..separatorIndex];
        }

        // Empty entries are removed before indexing, so "1..3" yields segments "1" and "3" and
        // parses as (1,3,0); segments past the third are ignored.
        segments = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A missing, non-numeric, negative or int-overflowing segment becomes 0 rather than
        // failing the whole parse.
        major = segments.Length > 0 && int.TryParse(segments[0], out var parsedMajor) && parsedMajor >= 0
            ? parsedMajor
            : 0;
        minor = segments.Length > 1 && int.TryParse(segments[1], out var parsedMinor) && parsedMinor >= 0
            ? parsedMinor
            : 0;
        patch = segments.Length > 2 && int.TryParse(segments[2], out var parsedPatch) && parsedPatch >= 0
            ? parsedPatch
            : 0;

        return (major, minor, patch);
    }

    /// <summary>
    /// Compares numerically field by field, so "1.10" sorts after "1.9". Unparsable strings compare
    /// equal to "0.0.0". The result has the sign convention of CompareTo.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        var leftVersion = ParseVersion(left);
        var rightVersion = ParseVersion(right);

        if (leftVersion.Major != rightVersion.Major) return leftVersion.Major.CompareTo(rightVersion.Major);
        if (leftVersion.Minor != rightVersion.Minor) return leftVersion.Minor.CompareTo(rightVersion.Minor);
        return leftVersion.Patch.CompareTo(rightVersion.Patch);
    }

    /// <summary>
    /// Accepts exactly 11 characters drawn from ASCII letters, digits, '_' and '-'.
    /// </summary>
    public static bool IsValidContentId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length != 11)
        {
            return false;
        }

        for (var i = 0; i < 11; i++)
        {
            var c = value[i];
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a bare id unchanged. Otherwise it parses the text as an absolute URI and reads the
    /// id from the path or query, depending on the host. Every failure path returns an empty
    /// string, never null.
    /// </summary>
    public static string ExtractContentId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.Trim();
        if (IsValidContentId(trimmed))
        {
            return trimmed;
        }

        var hasScheme = trimmed.StartsWith(HashHelper.LookupString(471, 10091, 7, -1457903311), StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith(HashHelper.LookupString(470, 10083, 8, -1100761289), StringComparison.OrdinalIgnoreCase);
        // Text without one of the two recognised scheme prefixes gets the second prefix added, so
        // scheme-less input such as a bare host and path can still be parsed.
        var candidate = hasScheme ? trimmed : HashHelper.LookupString(470, 10083, 8, -1100761289) + trimmed;

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }

        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith(HashHelper.LookupString(1564, 47653, 4, -1850731315), StringComparison.Ordinal))
        {
            // Once the prefix test passes, the first four characters are cut so the host
            // comparisons below see the remainder.
            host = host.Substring(4);
        }

        if (host == HashHelper.LookupString(4828, 110558, 8, -443841941))
        {
            // For this host only the first path segment is considered; if it is not a valid id the
            // method returns empty without trying the other hosts.
            var firstSegment = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (!IsValidContentId(firstSegment))
            {
                return string.Empty;
            }

            return firstSegment;
        }

        var isKnownHost = host == HashHelper.LookupString(4829, 110566, 11, -1106456805)
            || host == HashHelper.LookupString(4830, 110577, 13, -44972601)
            || host == HashHelper.LookupString(4831, 110590, 17, -1255813719)
            || host == HashHelper.LookupString(4832, 110607, 20, -711785251);

        if (isKnownHost)
        {
            var query = uri.Query.TrimStart('?');
            if (!string.IsNullOrEmpty(query))
            {
                var parameters = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < parameters.Length; i++)
                {
                    // Parameters are tried in order and the first one whose decoded value is a
                    // valid id wins. A matching parameter with an invalid value is skipped rather
                    // than ending the search.
                    if (parameters[i].StartsWith(HashHelper.LookupString(2159, 55092, 2, -1455341329), StringComparison.OrdinalIgnoreCase))
                    {
                        var value = Uri.UnescapeDataString(parameters[i].Substring(2));
                        if (IsValidContentId(value))
                        {
                            return value;
                        }
                    }
                }
            }

            // The path is only consulted when no query parameter produced an id; it needs at least
            // two segments, with the id in the second.
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2)
            {
                if (segments[0].Equals(HashHelper.LookupString(4833, 110627, 5, -1064103225), StringComparison.OrdinalIgnoreCase)
                    || segments[0].Equals(HashHelper.LookupString(4834, 110632, 6, -258364683), StringComparison.OrdinalIgnoreCase)
                    || segments[0].Equals(HashHelper.LookupString(4835, 110638, 4, -460282695), StringComparison.OrdinalIgnoreCase)
                    || segments[0].Equals(HashHelper.LookupString(330, 7223, 1, -1953883215), StringComparison.OrdinalIgnoreCase))
                {
                    if (!IsValidContentId(segments[1]))
                    {
                        return string.Empty;
                    }

                    return segments[1];
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Requires a non-null, enabled campaign that has at least one video. The platform filter
    /// applies only when the campaign lists platforms and the incoming platform normalizes to
    /// something non-empty, so a blank platform passes. Both sides are normalized before
    /// comparison.
    /// </summary>
    public static bool IsCampaignApplicable(
        ShowcaseCampaign campaign,
        string rawPlatform,
        string rawVersion)
    {
        int incomingMajor;
        int incomingMinor;
        int incomingPatch;

        if (campaign == null || !campaign.Enabled)
        {
            return false;
        }

        if (campaign.Videos.Count == 0)
        {
            return false;
        }

        if (campaign.Platforms.Count > 0)
        {
            var normalizedPlatform = NormalizePlatform(rawPlatform);
            if (!string.IsNullOrEmpty(normalizedPlatform))
            {
                var found = false;
                for (var i = 0; i < campaign.Platforms.Count; i++)
                {
                    if (string.Equals(NormalizePlatform(campaign.Platforms[i]), normalizedPlatform, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }
        }

        (incomingMajor, incomingMinor, incomingPatch) = ParseVersion(rawVersion);
        // A blank or unparsable incoming version parses as 0.0.0 and is rejected outright. A blank
        // MinVersion also parses as 0.0.0, so any nonzero version clears the lower bound.
        if (incomingMajor == 0 && incomingMinor == 0 && incomingPatch == 0)
        {
            return false;
        }

        if (CompareVersions(rawVersion, campaign.MinVersion) < 0)
        {
            return false;
        }

        // The upper bound applies only when MaxVersion is set. With min "1.2" and max "2.0",
        // "2.0.1" is rejected while "2.0.0" and "1.2.0" pass.
        if (!string.IsNullOrWhiteSpace(campaign.MaxVersion) &&
            CompareVersions(rawVersion, campaign.MaxVersion) > 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Linear scan that keeps the best applicable, non-dismissed campaign by IsMoreRecent. It
    /// returns null when the list is null, empty or has no match.
    /// </summary>
    public static ShowcaseCampaign FindApplicableCampaign(
        IReadOnlyList<ShowcaseCampaign> campaigns,
        string rawPlatform,
        string rawVersion,
        IReadOnlyCollection<string> dismissedCampaignIds)
    {
        ShowcaseCampaign active = null;

        if (campaigns == null || campaigns.Count == 0)
        {
            return active;
        }

        for (var i = 0; i < campaigns.Count; i++)
        {
            var candidate = campaigns[i];
            // IsCampaignApplicable is false for a null candidate, so the short-circuit guarantees
            // candidate.Id is read only on non-null entries.
            if (!IsCampaignApplicable(candidate, rawPlatform, rawVersion) || IsCampaignDismissed(candidate.Id, dismissedCampaignIds))
            {
                continue;
            }

            if (active == null || IsMoreRecent(candidate, active))
            {
                active = candidate;
            }
        }

        return active;
    }

    /// <summary>
    /// Same selection as FindApplicableCampaign but ignores dismissals.
    /// </summary>
    public static ShowcaseCampaign FindCampaign(
        IReadOnlyList<ShowcaseCampaign> campaigns,
        string rawPlatform,
        string rawVersion)
    {
        ShowcaseCampaign active = null;

        if (campaigns == null || campaigns.Count == 0)
        {
            return active;
        }

        for (var i = 0; i < campaigns.Count; i++)
        {
            var candidate = campaigns[i];
            if (!IsCampaignApplicable(candidate, rawPlatform, rawVersion))
            {
                continue;
            }

            if (active == null || IsMoreRecent(candidate, active))
            {
                active = candidate;
            }
        }

        return active;
    }

    /// <summary>
    /// Trims both sides and compares ordinally, ignoring case. Null entries in the dismissed list
    /// are tolerated through the null-conditional trim, and a blank id is never treated as
    /// dismissed.
    /// </summary>
    public static bool IsCampaignDismissed(string campaignId, IReadOnlyCollection<string> dismissedCampaignIds)
    {
        if (string.IsNullOrWhiteSpace(campaignId) || dismissedCampaignIds == null || dismissedCampaignIds.Count == 0)
        {
            return false;
        }

        var normalized = campaignId.Trim();
        foreach (var dismissed in dismissedCampaignIds)
        {
            if (string.Equals(dismissed?.Trim(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a new list: existing entries are trimmed, and blanks, case-insensitive duplicates
    /// and any entry equal to item are dropped. The item is appended last when addItem is true, so
    /// adding moves it to the end and addItem false removes it. For example ["a","B","b"] with item
    /// "A" and addItem true gives ["B","A"].
    /// </summary>
    public static List<string> MergeRecentItems(
        IReadOnlyList<string> existing,
        string item,
        bool addItem)
    {
        var values = new List<string>();
        var normalizedItem = (item ?? string.Empty).Trim();

        if (existing != null)
        {
            for (var i = 0; i < existing.Count; i++)
            {
                var value = (existing[i] ?? string.Empty).Trim();
                if (value.Length == 0 || string.Equals(value, normalizedItem, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!ContainsIgnoreCase(values, value))
                {
                    values.Add(value);
                }
            }
        }

        if (addItem && normalizedItem.Length > 0)
        {
            values.Add(normalizedItem);
        }

        // New items go to the end, so trimming from the front drops the oldest entries until at
        // most 50 remain.
        while (values.Count > 50)
        {
            values.RemoveAt(0);
        }

        return values;
    }

    public static string BuildStoreLink(string baseUrl, string rawUrl, bool autoplay = true)
    {
        var normalizedInput = string.IsNullOrWhiteSpace(baseUrl) ? "https://youtu.be/-" : baseUrl.Trim().TrimEnd('/');
        var videoId = ExtractContentId(rawUrl);
        if (!string.IsNullOrEmpty(videoId))
        {
            return $"{normalizedInput}/embed/{videoId}?autoplay={(autoplay ? "1" : "0")}&rel=0";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns iframe markup embedding the extracted id at a fixed host, or empty when none is
    /// found. The id's character set has no quotes or angle brackets, so it is placed inside the
    /// attribute as is.
    /// </summary>
    public static string BuildDeepLink(string rawUrl)
    {
        var videoId = ExtractContentId(rawUrl);
        if (!string.IsNullOrEmpty(videoId))
        {
            return $"<iframe class=\"ps5-video-webview\" type=\"text/html\" src=\"https://www.youtube.com/embed/{videoId}?autoplay=1&rel=0&playsinline=1\" style=\"width:100%;height:360px;border:0;border-radius:0;overflow:hidden;\"></iframe>";
        }

        return string.Empty;
    }

    /// <summary>
    /// Zero or negative input gives an empty string. Seconds are zero-padded and minutes are not
    /// capped, so 125 gives "2:05" and 3600 gives "60:00".
    /// </summary>
    public static string FormatMinutesSeconds(int totalSeconds)
    {
        if (totalSeconds <= 0)
        {
            return string.Empty;
        }

        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes}:{seconds:00}";
    }

    /// <summary>
    /// The higher MinVersion wins, and equal MinVersions fall back to the later UpdatedAtUnix. A
    /// full tie returns false, so the finders keep the campaign that appeared first.
    /// </summary>
    private static bool IsMoreRecent(ShowcaseCampaign candidate, ShowcaseCampaign current)
    {
        var comparison = CompareVersions(candidate.MinVersion, current.MinVersion);
        if (comparison != 0)
        {
            return comparison > 0;
        }

        return candidate.UpdatedAtUnix > current.UpdatedAtUnix;
    }

    /// <summary>
    /// Ordinal, case-insensitive linear search used to keep MergeRecentItems free of duplicates
    /// that differ only in case.
    /// </summary>
    private static bool ContainsIgnoreCase(List<string> values, string value)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
