/*
 * Catalog enums for heartbeat follow-ups and for PSN presence actions and connection states; zero
 * means None or Disconnected.
 */
namespace PS5Translator.Core.Modules.Catalog;

public enum HeartbeatFollowUpKind
{
    None = 0,
    Retry = 1,
    Reconnect = 2,
}

public enum PsnPresenceApplyAction
{
    None = 0,
    Update = 1,
    Clear = 2,
    Refresh = 3,
    Defer = 4,
}

public enum PsnPresenceConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
}
