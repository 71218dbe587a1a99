namespace App.LiveSession;

// Messages the live-session modules publish on the event bus (Messaging.EventBus).

/// <summary>The licence state after an unlock attempt (published for every outcome).</summary>
public sealed record EntitlementChangedMessage(bool IsUnlocked, bool ForceUpdateRequired, string LatestVersion, string? StoreUrl);

/// <summary>An update installer was downloaded and staged.</summary>
public sealed record UpdateReadyMessage(string Version, string ReleaseUrl, bool IsStaged);
