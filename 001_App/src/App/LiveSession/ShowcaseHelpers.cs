using System;
using System.Collections.Generic;
using System.Linq;
using App.Media;

namespace App.LiveSession;

/// <summary>
/// Campaign choice and the "don't show again" list of the campaign overlay.
/// </summary>
public static class ShowcaseHelpers
{
    /// <summary>
    /// The newest enabled campaign that has a video and is not in the dismissed list; null when
    /// none is left. The feed holds the campaigns of one surface and placement, so those two only
    /// need to be given.
    /// </summary>
    public static ShowcaseCampaign? SelectCampaign(IReadOnlyList<ShowcaseCampaign>? campaigns, string surface, string placementId, IReadOnlyList<string>? dismissedIds = null)
    {
        if (campaigns == null || string.IsNullOrWhiteSpace(surface) || placementId == null)
        {
            return null;
        }
        return campaigns
            .Where(c => c != null && c.Enabled && c.Videos != null && c.Videos.Count > 0)
            .Where(c => !IsDismissed(c.Id, dismissedIds))
            .OrderByDescending(c => c.UpdatedAtUnix)
            .FirstOrDefault();
    }

    public static bool IsDismissed(string campaignId, IReadOnlyList<string>? dismissedIds)
    {
        return !string.IsNullOrWhiteSpace(campaignId)
            && dismissedIds != null
            && dismissedIds.Any(id => string.Equals(id?.Trim(), campaignId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Adds or removes the campaign id; the result keeps no case-insensitive duplicates.</summary>
    public static List<string> UpdateDismissedIds(IReadOnlyList<string>? dismissedIds, string campaignId, bool dontShowAgain)
    {
        var result = (dismissedIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Where(id => !string.Equals(id, campaignId?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (dontShowAgain && !string.IsNullOrWhiteSpace(campaignId))
        {
            result.Add(campaignId.Trim());
        }
        return result;
    }
}
