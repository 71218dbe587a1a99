using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PS5Translator.Core.LanServer;
using Support;

namespace DictionaryCatalog;

/// <summary>
/// The accept loop, the fan-out to SSE sessions and WebSocket clients, screen-analysis storage and
/// the LAN address helpers the other ClientHub parts call.
/// </summary>
public sealed partial class ClientHub
{
    /// <summary>The SSE keep-alive: a comment line, which EventSource ignores.</summary>
    private static readonly byte[] SseKeepAliveBytes = ": ping\n\n"u8.ToArray();

    /// <summary>How many screen analyses are kept for /screen/analysis/*.</summary>
    private const int MaxStoredAnalyses = 24;

    /// <summary>One parsed HTTP request: method upper-cased, path without query.</summary>
    private sealed record HttpRequestData(string Method, string Path, string Query, Dictionary<string, string> Headers, string Body);

    /// <summary>
    /// Closure of PickPreferredLanIp: holds the peer's IPv4 bytes and tells whether a local IP shares
    /// its /24 (primary among preferred IPs, secondary among all local IPs) or its /16 (short).
    /// </summary>
    private sealed class HeaderMatcher
    {
        public byte[] signature = Array.Empty<byte>();

        public bool MatchesPrimary(string ip) => IsInSubnet(ip, signature, 3);

        public bool MatchesSecondary(string ip) => IsInSubnet(ip, signature, 3);

        public bool MatchesShort(string ip) => IsInSubnet(ip, signature, 2);
    }

    /// <summary>Accepts clients until cancelled; each client is served on its own task.</summary>
    private async Task ListenAsync(CancellationToken token)
    {
        var tcp = listener;
        if (tcp is null) return;
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await tcp.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (token.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }

            _ = Task.Run(() => HandleClientAsync(client, token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Formats one SSE frame. Each line of data becomes its own "data:" line, so a multi-line payload
    /// stays one event.
    /// </summary>
    private static string FormatSseEvent(string eventName, string data)
    {
        var sb = new StringBuilder();
        sb.Append("event: ").Append(eventName).Append('\n');
        foreach (var line in (data ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            sb.Append("data: ").Append(line).Append('\n');
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Queues one event on every current SSE session. Outdated sessions get nothing; audio events go
    /// only to sessions that asked for audio.
    /// </summary>
    private void BroadcastSseEvent(string eventName, string data, bool audioOnly)
    {
        if (sessions.IsEmpty) return;
        var frame = FormatSseEvent(eventName, data);
        foreach (var session in sessions.Values)
        {
            if (session.IsOutdated) continue;
            if (audioOnly && !session.WantsAudio) continue;
            session.Outbound.Writer.TryWrite(frame);
        }
        lock (syncLock)
        {
            eventLog.Enqueue(eventName);
            while (eventLog.Count > 50)
                eventLog.Dequeue();
        }
    }

    /// <summary>
    /// Sends one JSON text message to every open WebSocket client. A client whose send fails is
    /// dropped and disposed.
    /// </summary>
    private async Task SendEventAsync(string json, CancellationToken ct)
    {
        if (webSocketClients.IsEmpty) return;
        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var pair in webSocketClients)
        {
            var socket = pair.Value;
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                    continue;
                }
            }
            catch
            {
            }
            if (webSocketClients.TryRemove(pair.Key, out _))
            {
                tvDevices.TryRemove(pair.Key, out _);
                try { socket.Dispose(); } catch { }
                InvokeCloseCallback();
            }
        }
    }

    /// <summary>Raises OnClientCountChanged; a failing subscriber is ignored.</summary>
    private void InvokeCloseCallback()
    {
        try
        {
            clientCountChanged?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>Waits until every SSE session has written out what is queued, or until cancelled.</summary>
    internal async Task FlushAsync(CancellationToken ct)
    {
        while (sessions.Values.Any(static s => s.Outbound.Reader.CanCount && s.Outbound.Reader.Count > 0))
            await Task.Delay(10, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores one screen analysis (record plus JPEGs) for the /screen/analysis routes and tells the
    /// SSE clients. Only the newest ones are kept. Returns the id.
    /// </summary>
    public int PublishScreenAnalysis(string summary, int width, int height, IReadOnlyList<ScreenAnalysisItemDto> items, byte[]? fullJpeg, byte[]? thumbJpeg)
    {
        var id = Interlocked.Increment(ref clientSequence);
        var record = new ScreenAnalysisRecordDto(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), summary ?? string.Empty,
            width, height, fullJpeg is { Length: > 0 }, items ?? Array.Empty<ScreenAnalysisItemDto>());
        lock (syncLock)
        {
            // A missing thumbnail stays null, so the image route falls back to the full JPEG.
            storedAnalyses[id] = new StoredAnalysis(record, fullJpeg, thumbJpeg);
            analysisIdQueue.Enqueue(id);
            while (analysisIdQueue.Count > MaxStoredAnalyses)
                storedAnalyses.Remove(analysisIdQueue.Dequeue());
        }
        NotifyAnalysisStored(id);
        return id;
    }

    /// <summary>
    /// Sends the stored record of one analysis to the SSE clients as "screen.analysis"; an id that is
    /// no longer stored (closed or dropped) goes out as a bare id.
    /// </summary>
    private void NotifyAnalysisStored(int id)
    {
        StoredAnalysis? stored;
        lock (syncLock) storedAnalyses.TryGetValue(id, out stored);
        var json = stored is not null
            ? JsonSerializer.Serialize(stored.Record, jsonOptions)
            : JsonSerializer.Serialize(new { id }, jsonOptions);
        BroadcastSseEvent("screen.analysis", json, false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The PC's IPv4 addresses. Preferred: private-range addresses of interfaces that are up, not
    /// virtual adapters, best ScoreInterface first. All: every non-link-local IPv4 address of an
    /// interface that is up, loopback last.
    /// </summary>
    public static LanIpInventory DiscoverLanAddresses()
    {
        var scored = new List<(string Ip, int Score)>();
        var all = new List<string>();
        var loopback = new List<string>();
        NetworkInterface[] nics;
        try
        {
            nics = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch
        {
            nics = Array.Empty<NetworkInterface>();
        }

        foreach (var nic in nics)
        {
            try
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var props = nic.GetIPProperties();
                var hasGateway = props.GatewayAddresses.Any(static g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                var isVirtual = IsTvHostName(nic.Name) || IsTvHostName(nic.Description);
                foreach (var ua in props.UnicastAddresses)
                {
                    var address = ua.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var bytes = address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254) continue;
                    var text = address.ToString();
                    if (IPAddress.IsLoopback(address) || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        if (!loopback.Contains(text)) loopback.Add(text);
                        continue;
                    }
                    if (!all.Contains(text)) all.Add(text);
                    var isPrivate = bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31);
                    if (isPrivate && !isVirtual)
                        scored.Add((text, ScoreInterface(nic.Name, nic.NetworkInterfaceType, hasGateway, address)));
                }
            }
            catch
            {
            }
        }

        var preferred = scored.OrderByDescending(static s => s.Score).Select(static s => s.Ip).Distinct().ToList();
        all.AddRange(loopback);
        return new LanIpInventory(preferred, all);
    }

    /// <summary>The address shown for opening the settings page, with the PIN when one is set.</summary>
    public static string FormatEndpointLabel(int port, string? pin, string ip)
    {
        var url = $"http://{ip}:{port}/";
        return string.IsNullOrWhiteSpace(pin) ? url : $"{url} (PIN {pin.Trim()})";
    }

    /// <summary>
    /// The URLs a TV or phone on the LAN opens: one per preferred LAN address (else per local
    /// address), with the PIN in the query when asked for and one is set.
    /// </summary>
    public IReadOnlyList<string> GetAccessUrls(bool includePin)
    {
        var inventory = DiscoverLanAddresses();
        var ips = inventory.PreferredLanIps.Count > 0 ? inventory.PreferredLanIps : inventory.AllLocalIps;
        var query = includePin && accessToken is not null
            ? "?" + HashHelper.LookupString(5253, 120170, 3, -1050002533) + "=" + Uri.EscapeDataString(accessToken)
            : string.Empty;
        return ips.Select(ip => $"http://{ip}:{Port}/{query}").ToList();
    }
}

/// <summary>Header names ClientHub reads.</summary>
internal static class TvDeviceConnectionHeaders
{
    public const string ContentLength = "Content-Length";
}

/// <summary>Values of SubtitleBroadcastMessage.Source that ClientHub treats specially.</summary>
public static class SubtitleBroadcastMessages
{
    /// <summary>Lines from the AI (screen analysis) source; not shown as live subtitles.</summary>
    public const string SourceAi = "ai";
}

/// <summary>Os values ClientHub records for WebSocket viewers.</summary>
internal static class DeviceTypeId
{
    public const string DesktopBrowser = "web";
    public const string TvLgWebOs = "webos";
}

/// <summary>RequiredMinVersion recorded for WebSocket viewers, whose version is not known.</summary>
internal static class ActivationClientTypeId
{
    public const string Unknown = "unknown";
}
