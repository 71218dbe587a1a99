/*
 * Runs a TCP listener on a LAN port for TV and browser viewers, and tracks WebSocket clients, SSE
 * sessions and reported TV devices in concurrent dictionaries so counts and device lists can be
 * read from any thread. Start binds the listener and launches an accept loop and a session loop,
 * both tied to one cancellation source. AbortAsync cancels that source, stops the listener, drops
 * every tracked client and waits for both loops. Static helpers judge host names, score network
 * interfaces and choose the LAN IP to advertise, preferring one that matches a peer's address.
 */
namespace DictionaryCatalog;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using global::Support;
using PS5Translator.Core.LanServer;

/// <summary>
/// Lightweight LAN receiver: HTTP + SSE.
/// </summary>
public sealed partial class ClientHub : IAsyncDisposable
{
    /// <summary>
    /// Set once in the constructor; when no bind address is given it is IPAddress.Any, so the
    /// listener accepts on every interface.
    /// </summary>
    private readonly IPAddress listenAddress;
    /// <summary>
    /// Holds the trimmed PIN, or null when the PIN was blank; ConfiguredPin turns null into an
    /// empty string.
    /// </summary>
    private readonly string? accessToken;
    /// <summary>
    /// Loaded once in the constructor by LoadEmbeddedPageBytes.
    /// </summary>
    private readonly byte[] pageBytes;

    /// <summary>
    /// Together with cancelSource and acceptTask, this decides IsRunning; Start discards all of
    /// them when they are left over from an earlier run.
    /// </summary>
    private TcpListener? listener;
    private CancellationTokenSource? cancelSource;
    private Task? acceptTask;
    private Task? broadcastTask;

    private readonly ConcurrentDictionary<Guid, WebSocket> webSocketClients = new();
    private readonly ConcurrentDictionary<Guid, ConnectedTvDeviceInfo> tvDevices = new();
    private readonly ConcurrentDictionary<Guid, SseClientSession> sessions = new();
    /// <summary>
    /// Guards the plain, non-concurrent collections below; GetRecentMessages takes it before
    /// copying eventLog.
    /// </summary>
    private readonly object syncLock = new();
    private readonly Dictionary<long, StoredAudioClip> audioClips = new();
    private readonly Queue<long> audioClipOrder = new();
    private readonly Queue<SseLogEntryDto> logEntries = new();
    private readonly Dictionary<int, StoredAnalysis> storedAnalyses = new();
    private readonly Queue<int> analysisIdQueue = new();
    private readonly Queue<string> eventLog = new();
    private readonly HashSet<string> seenClientKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// Marked volatile so a write on one thread is seen by readers on other threads without taking
    /// syncLock.
    /// </summary>
    private volatile string? cachedSseKey;
    private volatile string? cachedTvKey;
    private string? activeSubtitleText;
    private string? activeSubtitleSource;
    private SseSubtitleDto? currentSubtitle;
    private long audioIdCounter;
    private long lastRetryTicks;
    private int clientSequence;
    /// <summary>
    /// Read with Volatile.Read; any non-zero value makes SuppressSubtitleBroadcast true.
    /// </summary>
    private int subtitleActiveFlag;
    private int portNumber;
    private ConnectedTvDeviceInfo? lastTvDevice;
    private Action? clientCountChanged;
    private Action<ConnectedTvDeviceInfo>? outdatedTvConnectedHandler;
    private Action<ConnectedTvDeviceInfo>? tvClientConnectedHandler;
    private Func<Task<(bool ok, string msg)>>? remoteToggleHandler;
    private Func<CancellationToken, Task<(bool ok, int clipId, string error)>>? remoteAnalyzeHandler;
    private Action<string, int?, double?, bool?>? remoteTvLayoutHandler;
    private Action<int>? remoteShotClosedHandler;
    private Action<string>? tvDiagnosticHandler;
    /// <summary>
    /// State reported before any update arrives, including default TV display settings.
    /// </summary>
    private SseStateDto currentState = new(false, false, "還沒有開始", "桌面版狀態待命中", true,
        Array.Empty<string>(), string.Empty, false,
        new TvDisplaySettingsDto("top", "auto", 0, false, false, true, "line", 12, 100, 70, 0.74, 2, 0, 0.65, 1, 10, 20, false), false);
    /// <summary>
    /// Both pending lists start with room for three entries; a List grows past that if needed.
    /// </summary>
    private readonly List<SseSubtitleDto> pendingSubtitles = new(3);
    private readonly List<string> pendingLines = new(3);

    /// <summary>
    /// Returns false for null or whitespace; otherwise it compares the trimmed, lower-cased name
    /// against fixed prefixes.
    /// </summary>
    internal static bool IsTvHostName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        var normalized = name.Trim().ToLowerInvariant();
        // Ordinal comparison on the lower-cased text makes these prefix checks case-insensitive,
        // and the first prefix that matches returns true.
        if (normalized.StartsWith(HashHelper.LookupString(5218, 119944, 2, -241625603), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5219, 119946, 4, -477029161), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5220, 119950, 3, -129350879), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5221, 119953, 5, -637822887), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5222, 119958, 4, -1027368825), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5223, 119962, 3, -749101523), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5224, 119965, 4, -382449887), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5225, 119969, 6, -1525784267), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5226, 119975, 6, -1485160149), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5227, 119981, 4, -504291119), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5228, 119985, 3, -980558033), StringComparison.Ordinal) ||
            normalized.StartsWith(HashHelper.LookupString(5230, 119990, 5, -1483905811), StringComparison.Ordinal))
        {
            return true;
        }

        // The length check keeps index 2 in range. Once this prefix matches, the third character
        // alone decides the result, so a non-digit there returns false.
        if (normalized.Length >= 3 &&
            normalized.StartsWith(HashHelper.LookupString(5229, 119988, 2, -1625387355), StringComparison.Ordinal))
        {
            return char.IsDigit(normalized[2]);
        }

        return false;
    }

    internal static int ScoreInterface(string interfaceName, NetworkInterfaceType interfaceType, bool hasGateway, IPAddress address)
    {
        // Only 4-byte (IPv4) addresses can earn a private-range score; IPv6 addresses keep 0.
        var bytes = address.GetAddressBytes();
        var privateRangeScore = 0;
        if (bytes.Length == 4)
        {
            if (bytes[0] == 192 && bytes[1] == 168)
                privateRangeScore = 12;
            else if (bytes[0] == 10)
                privateRangeScore = 8;
            else if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                privateRangeScore = 4;
        }

        var typeScore = interfaceType switch
        {
            NetworkInterfaceType.Ethernet => 20,
            NetworkInterfaceType.GigabitEthernet => 20,
            NetworkInterfaceType.Wireless80211 => 18,
            _ => 5
        };

        // A null name is treated as empty, so it earns no name score.
        var normalizedName = (interfaceName ?? string.Empty).Trim().ToLowerInvariant();
        // An exact match earns 25. A prefix match earns 10, but only if a digit follows at index
        // 2.
        var nameScore = normalizedName == HashHelper.LookupString(5231, 119995, 3, -207485331)
            ? 25
            : normalizedName.StartsWith(HashHelper.LookupString(22, 911, 2, -1260010303), StringComparison.Ordinal) &&
              normalizedName.Length >= 3 &&
              char.IsDigit(normalizedName[2])
                ? 10
                : 0;

        return (hasGateway ? 100 : 0) + typeScore + nameScore + privateRangeScore;
    }

    /// <summary>
    /// With a usable IPv4 hint, it first tries the matcher-based searches; otherwise, or if none of
    /// them hits, it takes the first preferred IP, then the first local IP, then a looked-up
    /// default.
    /// </summary>
    public static string PickPreferredLanIp(LanIpInventory inventory, string? peerHintIp = null)
    {
        var preferredIps = inventory.PreferredLanIps;
        var allLocalIps = inventory.AllLocalIps;

        // A hint that is blank, fails to parse or is not IPv4 skips all matching.
        if (!string.IsNullOrWhiteSpace(peerHintIp) &&
            IPAddress.TryParse(peerHintIp.Trim(), out var peerAddress) &&
            peerAddress.AddressFamily == AddressFamily.InterNetwork)
        {
            // The matcher receives the peer's address bytes as its signature, and its methods are
            // then used as predicates.
            var matcher = new HeaderMatcher();
            matcher.signature = peerAddress.GetAddressBytes();

            // Three passes run in order: preferred IPs with MatchesPrimary, all local IPs with
            // MatchesSecondary, then preferred IPs with MatchesShort. The first non-blank hit
            // returns at once.
            var preferredMatch = preferredIps.FirstOrDefault(matcher.MatchesPrimary);
            if (!string.IsNullOrWhiteSpace(preferredMatch))
                return preferredMatch;

            var localMatch = allLocalIps.FirstOrDefault(matcher.MatchesSecondary);
            if (!string.IsNullOrWhiteSpace(localMatch))
                return localMatch;

            var shortMatch = preferredIps.FirstOrDefault(matcher.MatchesShort);
            if (!string.IsNullOrWhiteSpace(shortMatch))
                return shortMatch;
        }

        // FirstOrDefault yields null on an empty list, which lets the ?? chain fall through to the
        // next source.
        return preferredIps.FirstOrDefault()
            ?? allLocalIps.FirstOrDefault()
            ?? HashHelper.LookupString(3674, 94520, 9, -302590761);
    }

    public int Port
    {
        get => portNumber;
        private set => portNumber = value;
    }

    public string ConfiguredPin => accessToken ?? string.Empty;
    public bool SuppressSubtitleBroadcast => Volatile.Read(ref subtitleActiveFlag) != 0;
    /// <summary>
    /// All three conditions must hold. If the accept task has completed, the hub reports not
    /// running even though listener is still set, so Start rebuilds it.
    /// </summary>
    public bool IsRunning => listener != null && cancelSource?.IsCancellationRequested == false && acceptTask is { IsCompleted: false };
    public int SseClientCount => sessions.Count;
    public int TotalViewerCount => webSocketClients.Count + sessions.Count;
    public int ConnectedClientCount => webSocketClients.Count + sessions.Count;
    /// <summary>
    /// Outdated SSE sessions are left out here, while every WebSocket client is counted.
    /// </summary>
    public int CompatibleClientCount => webSocketClients.Count + sessions.Values.Count(static x => !x.IsOutdated);
    public int AudioClientCount => sessions.Values.Count(static x => x.WantsAudio && !x.IsOutdated);
    public bool HasOutdatedTvConnected => sessions.Values.Any(static x => x.IsOutdated);
    public ConnectedTvDeviceInfo? LastSeenTvDevice
    {
        get => lastTvDevice;
        private set => lastTvDevice = value;
    }

    public IReadOnlyList<ConnectedTvDeviceInfo> GetConnectedTvDevices()
    {
        var infos = new List<ConnectedTvDeviceInfo>(sessions.Count + tvDevices.Count);
        // The IP comparison ignores case and skips blank session IPs.
        var activeRemoteIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var client in sessions.Values)
        {
            if (!string.IsNullOrWhiteSpace(client.RemoteIp))
                activeRemoteIps.Add(client.RemoteIp);

            infos.Add(new ConnectedTvDeviceInfo(
                client.RemoteIp,
                client.Os,
                client.Version,
                client.ConnectedUtc,
                client.WantsAudio,
                client.IsOutdated,
                "sse",
                client.BuildCode,
                client.MacAddress,
                client.HdmiPort));
        }

        foreach (var info in tvDevices.Values)
        {
            if (string.IsNullOrWhiteSpace(info.Ip) ||
                !activeRemoteIps.Contains(info.Ip) ||
                info.Os.Equals("web", StringComparison.OrdinalIgnoreCase))
            {
                infos.Add(info);
            }
        }

        return infos;
    }

    /// <summary>
    /// Returns only outdated sessions, one per remote IP and normalized OS family. The first
    /// session seen for each key wins, and MAC and HDMI port are left null.
    /// </summary>
    public IReadOnlyList<ConnectedTvDeviceInfo> GetDistinctTvClients()
    {
        var logs = new List<ConnectedTvDeviceInfo>();
        var map = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var session in sessions.Values)
        {
            if (!session.IsOutdated)
                continue;

            var family = VersionHelper.NormalizeOsName(session.Os);
            var key = session.RemoteIp + "|" + family;

            if (map.Add(key))
            {
                logs.Add(new ConnectedTvDeviceInfo(
                    session.RemoteIp,
                    session.Os,
                    session.Version,
                    session.ConnectedUtc,
                    session.WantsAudio,
                    true,
                    "sse",
                    session.BuildCode,
                    null,
                    null));
            }
        }

        return logs;
    }

    /// <summary>
    /// Each accessor retries until CompareExchange confirms no other thread replaced the delegate
    /// between the read and the write, so concurrent subscribe and unsubscribe calls are not lost.
    /// </summary>
    public event Action? OnClientCountChanged
    {
        add
        {
            while (true)
            {
                var previous = clientCountChanged;
                var updated = (Action?)Delegate.Combine(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref clientCountChanged, updated, previous), previous))
                {
                    return;
                }
            }
        }
        remove
        {
            while (true)
            {
                var previous = clientCountChanged;
                var updated = (Action?)Delegate.Remove(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref clientCountChanged, updated, previous), previous))
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same compare-exchange retry as OnClientCountChanged.
    /// </summary>
    public event Action<ConnectedTvDeviceInfo>? OnOutdatedTvConnected
    {
        add
        {
            while (true)
            {
                var previous = outdatedTvConnectedHandler;
                var updated = (Action<ConnectedTvDeviceInfo>?)Delegate.Combine(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref outdatedTvConnectedHandler, updated, previous), previous))
                {
                    return;
                }
            }
        }
        remove
        {
            while (true)
            {
                var previous = outdatedTvConnectedHandler;
                var updated = (Action<ConnectedTvDeviceInfo>?)Delegate.Remove(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref outdatedTvConnectedHandler, updated, previous), previous))
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same compare-exchange retry as OnClientCountChanged.
    /// </summary>
    public event Action<ConnectedTvDeviceInfo>? OnTvClientConnected
    {
        add
        {
            while (true)
            {
                var previous = tvClientConnectedHandler;
                var updated = (Action<ConnectedTvDeviceInfo>?)Delegate.Combine(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref tvClientConnectedHandler, updated, previous), previous))
                {
                    return;
                }
            }
        }
        remove
        {
            while (true)
            {
                var previous = tvClientConnectedHandler;
                var updated = (Action<ConnectedTvDeviceInfo>?)Delegate.Remove(previous, value);
                if (ReferenceEquals(Interlocked.CompareExchange(ref tvClientConnectedHandler, updated, previous), previous))
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Unlike the events above, this is a plain field with no synchronization; each assignment
    /// replaces the previous handler.
    /// </summary>
    public Func<Task<(bool ok, string msg)>>? OnRemoteToggleRequested
    {
        get => remoteToggleHandler;
        set => remoteToggleHandler = value;
    }

    public Func<CancellationToken, Task<(bool ok, int clipId, string error)>>? OnRemoteAnalyzeRequested
    {
        get => remoteAnalyzeHandler;
        set => remoteAnalyzeHandler = value;
    }

    public Action<string, int?, double?, bool?>? OnRemoteTvLayoutUpdated
    {
        get => remoteTvLayoutHandler;
        set => remoteTvLayoutHandler = value;
    }

    public Action<int>? OnRemoteShotClosed
    {
        get => remoteShotClosedHandler;
        set => remoteShotClosedHandler = value;
    }

    public Action<string>? OnTvDiagnostic
    {
        get => tvDiagnosticHandler;
        set => tvDiagnosticHandler = value;
    }

    /// <summary>
    /// Returns a copy taken under syncLock, so callers can enumerate it while new messages are
    /// appended.
    /// </summary>
    public IReadOnlyList<string> GetRecentMessages()
    {
        lock (syncLock)
        {
            return eventLog.ToArray();
        }
    }

    /// <summary>
    /// Does not bind or listen; Start must be called. A port of 0 is allowed, and Start then
    /// reports the port the OS assigned.
    /// </summary>
    public ClientHub(int port = 8787, IPAddress? bindAddress = null, string? pin = null)
    {
        Port = port;
        listenAddress = bindAddress ?? IPAddress.Any;
        accessToken = string.IsNullOrWhiteSpace(pin) ? null : pin.Trim();
        pageBytes = LoadEmbeddedPageBytes();
    }

    /// <summary>
    /// Returns at once when already running.
    /// </summary>
    public void Start()
    {
        if (IsRunning)
            return;

        // Tears down state left by a stopped or faulted run. Each step swallows its own exception
        // so a half-disposed source cannot block the restart.
        if (cancelSource != null || listener != null)
        {
            try { cancelSource?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
            try { cancelSource?.Dispose(); } catch { }
            cancelSource = null;
            listener = null;
            acceptTask = null;
            broadcastTask = null;
        }

        cancelSource = new CancellationTokenSource();
        listener = new TcpListener(listenAddress, Port);

        // On Windows this stops another socket from binding the same port while this one holds it.
        if (OperatingSystem.IsWindows())
            listener.Server.ExclusiveAddressUse = true;

        // If binding fails, for example because the port is taken, the listener and token source
        // are cleared before the exception is rethrown. IsRunning stays false and Start can be
        // called again.
        try
        {
            listener.Start();
        }
        catch
        {
            try { listener.Stop(); } catch { }
            listener = null;
            cancelSource.Dispose();
            cancelSource = null;
            throw;
        }

        // Reads back the bound port, which replaces 0 with the port the OS picked.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Both loops start only after binding succeeds, and they share cancelSource.
        acceptTask = Task.Run(StartServerAsync);
        broadcastTask = Task.Run(StartSessionLoopAsync);
    }

    /// <summary>
    /// Cancels the token and stops the listener first, so the loops stop taking new connections
    /// before the client collections are cleared. Each socket is aborted and disposed on its own,
    /// with failures ignored.
    /// </summary>
    public async Task AbortAsync()
    {
        try { cancelSource?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }

        foreach (var ws in webSocketClients.Values)
        {
            try { ws.Abort(); } catch { }
            try { ws.Dispose(); } catch { }
        }
        webSocketClients.Clear();
        tvDevices.Clear();
        sessions.Clear();

        // A task that never started is replaced by a completed one, so WhenAll waits only for
        // loops that exist. A loop that faulted rethrows from this await.
        var stack = new List<Task?>(2) { acceptTask, broadcastTask };
        await Task.WhenAll(stack!.Cast<Task?>().Select(task => task ?? Task.CompletedTask));
    }
}
