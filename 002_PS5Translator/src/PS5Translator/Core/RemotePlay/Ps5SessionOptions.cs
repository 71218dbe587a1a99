namespace PS5Translator.Core.RemotePlay;

/// <summary>
/// Settings for one PS5 Remote Play session, in the order PairingManager.CreateSessionOptions
/// passes them. Both keys must be 16 bytes; RemotePlaySession.StartAsync checks them.
/// </summary>
public sealed record Ps5SessionOptions(
    string HostIp,
    byte[] RegistKey,
    byte[] MorningKey,
    int Width,
    int Height,
    int MaxFps,
    int BitrateKbps,
    Ps5VideoCodec Codec,
    bool AutoReconnect,
    bool HeadlessTvCompanion,
    bool IsPs5,
    string? ConsolePin,
    bool ShowHardwareStats,
    int IdrWatchdogSeconds,
    int ReconnectWatchdogSeconds,
    bool AutoDowngrade,
    bool EnableIdrOnFecFailure);
