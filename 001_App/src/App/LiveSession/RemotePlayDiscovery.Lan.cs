using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core.RemotePlay;

namespace App.LiveSession;

/// <summary>
/// Console discovery and wake-up on the local network, over the consoles' own UDP protocol: a
/// "SRCH" datagram to port 9302 (PS5) or 987 (PS4) is answered with "HTTP/1.1 200 Ok" (ready) or
/// "HTTP/1.1 620 Server Standby" and the console's host-id, host-type, host-name, ... lines. Only
/// the hosts the caller names are asked; a search without hosts goes to <see cref="SearchAddresses"/>.
/// </summary>
public static partial class RemotePlayDiscovery
{
    public const int Ps5DiscoveryPort = 9302;

    public const int Ps4DiscoveryPort = 987;

    private const string Ps5ProtocolVersion = "00030010";

    private const string Ps4ProtocolVersion = "00020020";

    /// <summary>
    /// Where a search without hosts is sent (e.g. the network's broadcast address, from the
    /// settings). Empty by default: such a search then sends nothing and finds nothing.
    /// </summary>
    public static IReadOnlyList<string> SearchAddresses { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Asks each host (or <see cref="SearchAddresses"/> when hosts is null) on both discovery
    /// ports and collects the consoles that answer within timeoutMs, one per address, in reply
    /// order.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredPsConsole>> DiscoverAsync(int timeoutMs, IReadOnlyList<string>? hosts = null, CancellationToken cancellationToken = default)
    {
        List<string> targets = (hosts ?? SearchAddresses)
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (targets.Count == 0)
        {
            return Array.Empty<DiscoveredPsConsole>();
        }

        return await SearchAsync(targets, includePs4: true, includePs5: true, timeoutMs, stopAfterFirst: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks one host on the port of its console family; null when it does not answer in time.
    /// </summary>
    public static async Task<DiscoveredPsConsole?> ProbeAsync(string host, bool isPs5, int timeoutMs, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        IReadOnlyList<DiscoveredPsConsole> found = await SearchAsync(new[] { host.Trim() }, includePs4: !isPs5, includePs5: isPs5, timeoutMs, stopAfterFirst: true, cancellationToken).ConfigureAwait(false);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// Sends the wake-up datagram that brings a paired console out of rest mode. The credential is
    /// the registration key's leading hex text as a number. Returns 0 when sent, 1 for a blank or
    /// unknown host, 2 for a key that holds no credential, 3 when the send fails.
    /// </summary>
    public static int RegisterConsole(string host, byte[] registKey, int isPs5)
    {
        IPAddress? address = ResolveAddressAsync(host, CancellationToken.None).GetAwaiter().GetResult();
        if (address == null)
        {
            return 1;
        }

        if (!TryGetUserCredential(registKey, out ulong credential))
        {
            return 2;
        }

        bool ps5 = isPs5 != 0;
        string message = "WAKEUP * HTTP/1.1\n"
            + "client-type:vr\n"
            + "auth-type:R\n"
            + "model:w\n"
            + "app-type:r\n"
            + "user-credential:" + credential.ToString(CultureInfo.InvariantCulture) + "\n"
            + "device-discovery-protocol-version:" + (ps5 ? Ps5ProtocolVersion : Ps4ProtocolVersion) + "\n";
        try
        {
            using UdpClient udp = new UdpClient(AddressFamily.InterNetwork);
            udp.EnableBroadcast = true;
            byte[] payload = Encoding.ASCII.GetBytes(message);
            udp.Send(payload, payload.Length, new IPEndPoint(address, ps5 ? Ps5DiscoveryPort : Ps4DiscoveryPort));
            return 0;
        }
        catch (SocketException)
        {
            return 3;
        }
    }

    private static bool TryGetUserCredential(byte[] registKey, out ulong credential)
    {
        credential = 0;
        if (registKey == null || registKey.Length == 0)
        {
            return false;
        }

        int length = Array.IndexOf(registKey, (byte)0);
        string text = Encoding.ASCII.GetString(registKey, 0, length < 0 ? registKey.Length : length).Trim();
        return text.Length is > 0 and <= 16 && ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out credential);
    }

    private static async Task<IReadOnlyList<DiscoveredPsConsole>> SearchAsync(IReadOnlyList<string> targets, bool includePs4, bool includePs5, int timeoutMs, bool stopAfterFirst, CancellationToken cancellationToken)
    {
        List<DiscoveredPsConsole> found = new List<DiscoveredPsConsole>();
        using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        udp.EnableBroadcast = true;
        byte[] ps5Search = Encoding.ASCII.GetBytes("SRCH * HTTP/1.1\ndevice-discovery-protocol-version:" + Ps5ProtocolVersion + "\n");
        byte[] ps4Search = Encoding.ASCII.GetBytes("SRCH * HTTP/1.1\ndevice-discovery-protocol-version:" + Ps4ProtocolVersion + "\n");
        int sent = 0;
        foreach (string target in targets)
        {
            IPAddress? address = await ResolveAddressAsync(target, cancellationToken).ConfigureAwait(false);
            if (address == null)
            {
                continue;
            }

            try
            {
                if (includePs5)
                {
                    await udp.SendAsync(ps5Search, new IPEndPoint(address, Ps5DiscoveryPort), cancellationToken).ConfigureAwait(false);
                    sent++;
                }

                if (includePs4)
                {
                    await udp.SendAsync(ps4Search, new IPEndPoint(address, Ps4DiscoveryPort), cancellationToken).ConfigureAwait(false);
                    sent++;
                }
            }
            catch (SocketException)
            {
                // An unreachable network for one target does not stop the others.
            }
        }

        if (sent == 0)
        {
            return found;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(Math.Max(1, timeoutMs));
        while (true)
        {
            UdpReceiveResult reply;
            try
            {
                reply = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                // An ICMP "port unreachable" from one target surfaces here on some systems.
                continue;
            }

            DiscoveredPsConsole? console = ParseReply(Encoding.UTF8.GetString(reply.Buffer), reply.RemoteEndPoint);
            if (console == null || found.Any(c => string.Equals(c.HostAddr, console.HostAddr, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            found.Add(console);
            if (stopAfterFirst)
            {
                break;
            }
        }

        return found;
    }

    /// <summary>
    /// Reads a discovery reply: state 1 for "200" (ready), 2 for "620" (standby), 0 for any other
    /// status. Without a host-type line the family follows the port that answered.
    /// </summary>
    internal static DiscoveredPsConsole? ParseReply(string text, IPEndPoint from)
    {
        string[] lines = text.Replace("\r", string.Empty).Split('\n');
        if (lines.Length == 0 || !lines[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string[] status = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int state = status.Length > 1 && status[1] == "200" ? 1 : status.Length > 1 && status[1] == "620" ? 2 : 0;
        Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0)
            {
                fields[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
        }

        string Field(string name) => fields.TryGetValue(name, out string? value) ? value : string.Empty;
        string hostType = Field("host-type");
        bool isPs5 = hostType.Length > 0 ? hostType.Equals("PS5", StringComparison.OrdinalIgnoreCase) : from.Port == Ps5DiscoveryPort;
        ushort.TryParse(Field("host-request-port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort requestPort);
        string address = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4().ToString() : from.Address.ToString();
        return new DiscoveredPsConsole(address, Field("host-name"), Field("host-id"), Field("system-version"), Field("running-app-titleid"), Field("running-app-name"), isPs5, state, requestPort);
    }

    private static async Task<IPAddress?> ResolveAddressAsync(string host, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        if (IPAddress.TryParse(host.Trim(), out IPAddress? address))
        {
            return address.AddressFamily == AddressFamily.InterNetwork ? address : null;
        }

        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host.Trim(), AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
            return addresses.FirstOrDefault();
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
