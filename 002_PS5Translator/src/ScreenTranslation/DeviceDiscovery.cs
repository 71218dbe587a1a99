using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;
using Support;

namespace ScreenTranslation;

/// <summary>
/// Finds TVs on the LAN: which platform answers on a host (by its well-known ports), the Samsung
/// device description, the MAC from the PC's ARP cache, and the sweep of the local /24 networks.
/// </summary>
public static class DeviceDiscovery
{
    private const int ProbeTimeoutMs = 400;
    private const int MaxParallelHosts = 48;

    /// <summary>
    /// The hosts a scan probes. Null (the default) sweeps the /24 network of each preferred LAN
    /// address; a run or test can set an explicit list (for example 127.0.0.1).
    /// </summary>
    public static IReadOnlyList<string>? ScanHosts { get; set; }

    private static string SamsungKey => HashHelper.LookupString(3629, 94119, 5, -2110347799);
    private static string LgKey => HashHelper.LookupString(3631, 94131, 5, -1152777095);
    private static string AndroidKey => HashHelper.LookupString(3626, 94094, 7, -1443291769);

    /// <summary>True when a TCP connection to host:port opens within the timeout.</summary>
    public static async Task<bool> ProbeTcpPortAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Math.Max(1, timeoutMs));
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host.Trim(), port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a Samsung TV's device description (its REST API on port 8001): name, Wi-Fi MAC and
    /// device id. Null when nothing answers or the reply is not a description.
    /// </summary>
    public static async Task<DeviceIdentity?> FetchDescriptionAsync(HttpClient http, string ip, CancellationToken ct)
    {
        if (http is null || string.IsNullOrWhiteSpace(ip)) return null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(1500);
            var json = await http.GetStringAsync($"http://{ip.Trim()}:8001/api/v2/", cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var device = root.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object ? d : root;
            var name = ReadString(device, "name") ?? ReadString(root, "name") ?? TvDevice.ClassifyPlatform(SamsungKey);
            var mac = MagicPacket.NormalizeMac(ReadString(device, "wifiMac")) ?? string.Empty;
            var uid = ReadString(device, "id") ?? ReadString(root, "id") ?? string.Empty;
            return new DeviceIdentity(ip.Trim(), SamsungKey, WebUtility.HtmlDecode(name), mac, uid);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    /// <summary>
    /// The MAC of an address from the PC's ARP cache (the TV must have been reached recently).
    /// Null when the cache has no entry.
    /// </summary>
    public static async Task<string?> LookupMacAddressAsync(string ip, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address) || IPAddress.IsLoopback(address))
            return null;
        var target = address.ToString();
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/net/arp"))
            {
                // IP address, HW type, Flags, HW address, Mask, Device
                foreach (var line in await File.ReadAllLinesAsync("/proc/net/arp", ct).ConfigureAwait(false))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4 && parts[0] == target)
                        return MagicPacket.NormalizeMac(parts[3]);
                }
                return null;
            }

            using var process = Process.Start(new ProcessStartInfo("arp", "-a " + target)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            var output = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            foreach (var line in output.Split('\n'))
            {
                if (!line.Contains(target, StringComparison.Ordinal)) continue;
                var match = Regex.Match(line, @"([0-9A-Fa-f]{1,2}[:-]){5}[0-9A-Fa-f]{1,2}");
                if (match.Success)
                    return MagicPacket.NormalizeMac(string.Join(":", match.Value.Split(':', '-').Select(p => p.PadLeft(2, '0'))));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        return null;
    }

    /// <summary>
    /// Which TV platform answers at ip, by its well-known ports (Samsung, then LG, then Android TV).
    /// A Samsung TV is described by its REST API; others by platform label and ARP MAC. Null when
    /// none answers.
    /// </summary>
    public static async Task<DeviceIdentity?> ResolveDeviceAsync(HttpClient http, string ip, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ip)) return null;
        var host = ip.Trim();
        var platforms = new (string Key, int[] Ports)[]
        {
            (SamsungKey, new[] { 8001, 8002 }),
            (LgKey, new[] { 3000, 3001 }),
            (AndroidKey, new[] { 6466, 6467, 5555 }),
        };
        var probes = platforms.Select(p => Task.WhenAll(p.Ports.Select(port => ProbeTcpPortAsync(host, port, ProbeTimeoutMs, ct)))).ToArray();
        var results = await Task.WhenAll(probes).ConfigureAwait(false);
        for (var i = 0; i < platforms.Length; i++)
        {
            if (!results[i].Any(static open => open)) continue;
            var platform = platforms[i].Key;
            if (platform == SamsungKey)
            {
                var description = await FetchDescriptionAsync(http, host, ct).ConfigureAwait(false);
                if (description is not null) return description;
            }
            var mac = await LookupMacAddressAsync(host, ct).ConfigureAwait(false) ?? string.Empty;
            return new DeviceIdentity(host, platform, TvDevice.ClassifyPlatform(platform), mac, string.Empty);
        }
        return null;
    }

    /// <summary>
    /// Probes every scan host (see ScanHosts) and lists the TVs found, one per address, in address
    /// order. Stops waiting after the timeout and returns what was found by then.
    /// </summary>
    public static async Task<IReadOnlyList<DeviceIdentity>> ScanNetworkAsync(HttpClient http, TimeSpan timeout, CancellationToken ct)
    {
        var hosts = (ScanHosts ?? BuildSweepHosts()).Where(static h => !string.IsNullOrWhiteSpace(h)).Select(static h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var found = new List<DeviceIdentity>();
        if (hosts.Count == 0) return found;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var gate = new SemaphoreSlim(MaxParallelHosts);
        var tasks = hosts.Select(async host =>
        {
            try
            {
                await gate.WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            try
            {
                return await ResolveDeviceAsync(http, host, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                gate.Release();
            }
        }).ToArray();
        var identities = await Task.WhenAll(tasks).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        foreach (var identity in identities)
        {
            if (identity is null || found.Any(f => string.Equals(f.Ip, identity.Ip, StringComparison.OrdinalIgnoreCase))) continue;
            found.Add(identity);
        }
        found.Sort(static (a, b) => CompareAddresses(a.Ip, b.Ip));
        return found;
    }

    /// <summary>Every other host of the /24 network of each preferred LAN address.</summary>
    private static IEnumerable<string> BuildSweepHosts()
    {
        var own = ClientHub.DiscoverLanAddresses().PreferredLanIps;
        foreach (var ip in own)
        {
            if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork) continue;
            var b = address.GetAddressBytes();
            for (var last = 1; last < 255; last++)
            {
                if (last == b[3]) continue;
                yield return $"{b[0]}.{b[1]}.{b[2]}.{last}";
            }
        }
    }

    private static int CompareAddresses(string a, string b)
    {
        if (IPAddress.TryParse(a, out var x) && IPAddress.TryParse(b, out var y))
        {
            var xb = x.GetAddressBytes();
            var yb = y.GetAddressBytes();
            if (xb.Length == yb.Length)
            {
                for (var i = 0; i < xb.Length; i++)
                    if (xb[i] != yb[i]) return xb[i].CompareTo(yb[i]);
                return 0;
            }
        }
        return string.CompareOrdinal(a, b);
    }
}
