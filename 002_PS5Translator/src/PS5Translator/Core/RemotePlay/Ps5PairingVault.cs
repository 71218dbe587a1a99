/*
 * Holds the saved Remote Play pairing record for a console and decides whether two records, or a
 * record and a connection target, refer to the same console. Keys are stored as Base64 text and
 * decoded only when asked for. Bad Base64 yields an empty array rather than an exception. The
 * vault record groups consoles under a schema version and an active identity key string. The
 * snapshot pairs one active entry with a read-only list.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace PS5Translator.Core.RemotePlay
{
    public sealed partial record Ps5PairingCredentials(
        string HostIp,
        string HostName,
        string PsnAccountIdBase64,
        string RegistKeyBase64,
        string MorningKeyBase64,
        bool IsPs5 = true,
        string? ConsolePin = null,
        string? ServerMacHex = null,
        string Source = "paired")
    {
        /// <summary>
        /// Any decoding failure, including a null string, is caught and returns an empty array.
        /// HasValidKeys depends on this, because a length of 0 simply fails its check.
        /// </summary>
        public byte[] GetRegistKeyBytes()
        {
            try
            {
                return Convert.FromBase64String(RegistKeyBase64);
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        public byte[] GetMorningKeyBytes()
        {
            try
            {
                return Convert.FromBase64String(MorningKeyBase64);
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasValidKeys
        {
            get
            {
                var rk = GetRegistKeyBytes();
                var mk = GetMorningKeyBytes();
                // Both keys must be present and decode to exactly 16 bytes. A morning key whose
                // every byte is zero is also rejected.
                return (!string.IsNullOrWhiteSpace(RegistKeyBase64) && !string.IsNullOrWhiteSpace(MorningKeyBase64))
                    && rk.Length == 16 && mk.Length == 16
                    && mk.Any(static b => b != 0);
            }
        }

        
        [System.Text.Json.Serialization.JsonIgnore]
        public string NormalizedMacHex => NormalizeMacHex(ServerMacHex);

        
        [System.Text.Json.Serialization.JsonIgnore]
        public string IdentityKey
        {
            get
            {
                var mac = NormalizedMacHex;
                // The order of precedence is MAC, then IP, then registration key. While a MAC is
                // known, the key stays the same when the console's IP changes. The IP is
                // lowercased so the key is stable.
                if (!string.IsNullOrEmpty(mac)) return "mac:" + mac;
                var ip = (HostIp ?? string.Empty).Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(ip)) return "ip:" + ip;
                return "key:" + (RegistKeyBase64 ?? string.Empty).Trim();
            }
        }

        public bool MatchesIdentity(Ps5PairingCredentials? other)
        {
            if (other is null) return false;

            // Matching registration keys decide first, regardless of MAC or IP, but the morning
            // keys must match too. Both sides are trimmed and compared ordinally, and two null
            // morning keys count as equal.
            if (!string.IsNullOrWhiteSpace(RegistKeyBase64) && !string.IsNullOrWhiteSpace(other.RegistKeyBase64)
                && string.Equals(RegistKeyBase64.Trim(), other.RegistKeyBase64.Trim(), StringComparison.Ordinal)
                && string.Equals(MorningKeyBase64?.Trim(), other.MorningKeyBase64?.Trim(), StringComparison.Ordinal))
                return true;

            var mac = NormalizedMacHex;
            var otherMac = other.NormalizedMacHex;
            // When both sides have a MAC, that comparison is final. Different MACs return false
            // even if the IPs are identical.
            if (!string.IsNullOrEmpty(mac) && !string.IsNullOrEmpty(otherMac))
                return string.Equals(mac, otherMac, StringComparison.OrdinalIgnoreCase);

            var ip = (HostIp ?? string.Empty).Trim();
            var otherIp = (other.HostIp ?? string.Empty).Trim();
            // This step is only reached when at least one side lacks a MAC.
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(otherIp)
                && string.Equals(ip, otherIp, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        
        public bool MatchesTarget(string targetIp, string? targetHostIdOrMac = null)
        {
            var mac = NormalizedMacHex;
            // This follows the MatchesIdentity rules without the key step. A MAC on both sides
            // settles the result. Otherwise the trimmed IPs are compared ignoring case, and an
            // empty IP on either side gives false.
            var otherMac = NormalizeMacHex(targetHostIdOrMac);
            if (!string.IsNullOrEmpty(mac) && !string.IsNullOrEmpty(otherMac))
                return string.Equals(mac, otherMac, StringComparison.OrdinalIgnoreCase);

            var ip = (targetIp ?? string.Empty).Trim();
            var saved = (HostIp ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(saved))
                return string.Equals(ip, saved, StringComparison.OrdinalIgnoreCase);

            return false;
        }
    }

    
    /// <summary>
    /// Consoles may be null, so code reading a vault must allow for a missing list.
    /// </summary>
    public sealed record Ps5PairingVault(
        int SchemaVersion,
        string? ActiveIdentityKey,
        System.Collections.Generic.List<Ps5PairingCredentials>? Consoles);

    
    public sealed record Ps5PairingVaultSnapshot(
        Ps5PairingCredentials? Active,
        System.Collections.Generic.IReadOnlyList<Ps5PairingCredentials>? Consoles);
}
