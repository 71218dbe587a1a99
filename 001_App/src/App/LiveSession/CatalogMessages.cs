namespace App.LiveSession;

// Messages of the dictionary catalog, game identification and PSN presence (CatalogPresenter) on
// the event bus (Messaging.EventBus).

/// <summary>A game was chosen (by the user, by identification or by PSN presence). GameChanged is
/// true when it replaced a different game.</summary>
public sealed record GameSelectedEvent(string Slug, string Title, string Source, bool GameChanged);

/// <summary>A pack from the online store was installed.</summary>
public sealed record DictionaryPackInstalledEvent(string GameId, string DisplayName, string FilePath, string Version);

/// <summary>A dictionary file was deleted; WasActive when it was the loaded one.</summary>
public sealed record DictionaryDeletedEvent(string DisplayName, string FilePath, bool WasActive);

/// <summary>The PSN presence state shown in the catalog panel (published for every snapshot applied).</summary>
public sealed record PsnPresenceChangedEvent(bool IsConnected, bool NeedsReauth, string OnlineId, string ResolvedTitle, string ResolvedSlug, string StatusText);

/// <summary>Asks the presence service to resume polling PSN.</summary>
public sealed record PresenceRefreshRequested;
