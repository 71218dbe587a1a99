namespace App.LiveSession;

// Messages the live-session modules publish on the event bus (Messaging.EventBus).

/// <summary>The licence state after an unlock attempt (published for every outcome).</summary>
public sealed record EntitlementChangedMessage(bool IsUnlocked, bool ForceUpdateRequired, string LatestVersion, string? StoreUrl);

/// <summary>An update installer was downloaded and staged.</summary>
public sealed record UpdateReadyMessage(string Version, string ReleaseUrl, bool IsStaged);

/// <summary>A campaign overlay was shown (requested by the user or shown automatically).</summary>
public sealed record OverlayShownEvent(string CampaignId, bool Requested);

/// <summary>The user triggered a campaign's call-to-action.</summary>
public sealed record CtaTriggeredEvent(string CampaignId, string VideoId, string CtaAction);

/// <summary>The user changed a campaign's "don't show again" choice.</summary>
public sealed record DontShowAgainChangedEvent(string CampaignId, bool DontShowAgain);
