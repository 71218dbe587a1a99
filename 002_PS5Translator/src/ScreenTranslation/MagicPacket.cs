using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DictionaryCatalog;

namespace ScreenTranslation
{
    public static class MagicPacket
    {
        // Where the burst goes when set (a run or test can point it at 127.0.0.1); null, the
        // default, sends to the broadcast addresses below.
        public static IReadOnlyList<IPEndPoint> WakeTargets { get; set; }

        // Normalises a MAC string to uppercase hex pairs joined by separators.
        // Returns null if the input is null/empty or the MAC looks invalid
        // (all zeros or all FF, which Windows uses as placeholders).
        public static string NormalizeMac(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            Span<char> hex = stackalloc char[12];
            int idx = 0;
            foreach (char c in raw)
            {
                if (c == '-' || c == ':' || c == '.' || c == ' ') continue;
                // Check before writing: more than 12 hex digits would overrun the 12-char span, so
                // such input is rejected here rather than later.
                if (!Uri.IsHexDigit(c) || idx >= 12) return null;
                hex[idx++] = char.ToUpperInvariant(c);
            }
            if (idx != 12) return null;

            // Reject all-zero and all-FF — these are Windows placeholders
            bool allZero = true, allFF = true;
            for (int i = 0; i < 12; i++)
            {
                if (hex[i] != '0') allZero = false;
                if (hex[i] != 'F') allFF = false;
            }
            if (allZero || allFF) return null;

            // The output is always two digits plus ':' per byte, for example "aa-bb-cc-dd-ee-ff"
            // gives "AA:BB:CC:DD:EE:FF". BuildPacket relies on this fixed layout.
            return $"{hex[0..2]}:{hex[2..4]}:{hex[4..6]}:{hex[6..8]}:{hex[8..10]}:{hex[10..12]}";
        }

        // Builds the 102-byte magic packet: six bytes of 0xFF followed by the
        // 6-byte MAC repeated 16 times.
        // Throws ArgumentException if the MAC format is wrong.
        public static byte[] BuildPacket(string mac)
        {
            string normalized = NormalizeMac(mac);
            if (normalized == null)
                throw new ArgumentException("Invalid MAC format", nameof(mac));
            byte[] macBytes = new byte[6];
            for (int i = 0; i < 6; i++)
                macBytes[i] = byte.Parse(normalized.AsSpan(i * 3, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);

            byte[] packet = new byte[102];
            for (int i = 0; i < 6; i++)
                packet[i] = 0xFF;
            for (int rep = 0; rep < 16; rep++)
                Buffer.BlockCopy(macBytes, 0, packet, 6 + rep * 6, 6);
            return packet;
        }

        // Calculates the subnet-directed broadcast address for the given
        // local IP + subnet mask. e.g. 192.168.4.5 + 255.255.255.0 -> 192.168.4.255
        public static IPAddress GetBroadcast(IPAddress local, IPAddress mask)
        {
            byte[] l = local.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            // Only handle IPv4
            if (l.Length != 4 || m.Length != 4) return IPAddress.Broadcast;
            byte[] broadcast = new byte[4];
            for (int i = 0; i < 4; i++)
                broadcast[i] = (byte)(l[i] | ~m[i]);
            return new IPAddress(broadcast);
        }

        // Wakes the device from rest mode by sending a magic packet.
        //
        // The packet goes to the subnet-directed broadcast of the adapter that
        // routes to the target TV (when known and different from the global
        // broadcast) and to the global broadcast, each on ports 9 and 7.
        // The whole burst is sent three times, 80ms apart.
        public static async Task<bool> SendAsync(string mac, string targetTvIp = null, CancellationToken ct = default)
        {
            string normalized = NormalizeMac(mac);
            if (normalized == null) return false;

            // This cannot throw, because the MAC was validated above and normalising it again
            // gives the same string.
            byte[] magic = BuildPacket(normalized);

            // Resolve which local adapter we should originate from.
            (IPAddress localIp, IPAddress bcast) = WakeTargets == null ? ResolveLocalRoute(targetTvIp) : (null, null);

            var targets = new List<IPEndPoint>(4);
            if (WakeTargets != null)
                targets.AddRange(WakeTargets);
            else
            {
            // Subnet-directed
            if (bcast != null && !bcast.Equals(IPAddress.Broadcast))
            {
                targets.Add(new IPEndPoint(bcast, 9));
                targets.Add(new IPEndPoint(bcast, 7));
            }
            // Global broadcast
            targets.Add(new IPEndPoint(IPAddress.Broadcast, 9));
            targets.Add(new IPEndPoint(IPAddress.Broadcast, 7));
            }

            try
            {
                // Bind the socket to the right local IP so Windows originates
                // the packet on our correct adapter instead of guessing.
                using var udp = localIp != null
                    ? new UdpClient(new IPEndPoint(localIp, 0))
                    : new UdpClient(AddressFamily.InterNetwork);

                udp.EnableBroadcast = true;

                for (int attempt = 0; attempt < 3; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    for (int i = 0; i < targets.Count; i++)
                    {
                        // A failed target does not stop the burst, and true is returned whether or
                        // not any send succeeded.
                        try { await udp.SendAsync(magic, targets[i], ct).ConfigureAwait(false); }
                        catch { /* keep going - other targets may still land */ }
                    }
                    // There is no delay after the last burst.
                    if (attempt < 2)
                        await Task.Delay(80, ct).ConfigureAwait(false);
                }
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        // Picks the preferred local IPv4 address for reaching the given target
        // IP and returns (that local IP, its subnet broadcast address).
        // The broadcast is null when no active adapter owns that local IP;
        // returns (null, null) when no usable local IPv4 address is found.
        private static (IPAddress LocalIp, IPAddress Broadcast) ResolveLocalRoute(string targetTvIp)
        {
            try
            {
                // An unparsable, non-IPv4 or loopback choice leaves the socket unbound.
                if (!IPAddress.TryParse(ClientHub.PickPreferredLanIp(ClientHub.DiscoverLanAddresses(), targetTvIp), out IPAddress target) ||
                    target.AddressFamily != AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(target))
                    return (null, null);

                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (!ua.Address.Equals(target)) continue;
                        if (ua.IPv4Mask == null) continue;
                        return (target, GetBroadcast(target, ua.IPv4Mask));
                    }
                }
                // No active adapter owns the selected IP: keep it for binding,
                // but without a known subnet broadcast.
                return (target, null);
            }
            catch { return (null, null); }
        }

    }
}
