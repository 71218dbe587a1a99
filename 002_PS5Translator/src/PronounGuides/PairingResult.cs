/*
 * Holds the outcome of one pairing attempt as an immutable value: the constructor stores all eight
 * arguments in readonly fields, and read-only properties return them unchanged.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Net.Sockets;

namespace PronounGuides
{
    public sealed class PairingResult
        {
        private readonly bool succeeded;
        private readonly string channelUsed;
        private readonly string issuedClientKey;
        private readonly string discoveredMac;
        private readonly bool renewedDevMode;
        private readonly bool waitingUserAllow;
        private readonly bool browserFallbackUsed;
        private readonly string message;

        /// <summary>
        /// No argument is checked, so null strings and any mix of flags, such as success alongside
        /// waiting for the user to allow, are kept exactly as passed.
        /// </summary>
        public PairingResult(bool succeeded, string channelUsed, string issuedClientKey, string discoveredMac, bool renewedDevMode, bool waitingUserAllow, bool browserFallbackUsed, string message)
        {
        this.succeeded = succeeded;
        this.channelUsed = channelUsed;
        this.issuedClientKey = issuedClientKey;
        this.discoveredMac = discoveredMac;
        this.renewedDevMode = renewedDevMode;
        this.waitingUserAllow = waitingUserAllow;
        this.browserFallbackUsed = browserFallbackUsed;
        this.message = message;
        }

        /// <summary>
        /// Each property just returns its field; with no setters and a sealed class, a result never
        /// changes after construction.
        /// </summary>
        public bool Succeeded => succeeded;
        public string ChannelUsed => channelUsed;
        public string IssuedClientKey => issuedClientKey;
        public string DiscoveredMac => discoveredMac;
        public bool RenewedDevMode => renewedDevMode;
        public bool WaitingUserAllow => waitingUserAllow;
        public bool BrowserFallbackUsed => browserFallbackUsed;
        public string Message => message;
        }
}
