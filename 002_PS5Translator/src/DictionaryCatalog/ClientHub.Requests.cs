/*
 * Request-side helpers for the client hub. They restrict callers to IPv4 addresses in a given
 * prefix and check an access token from the query string or a header. They also read request
 * fields from the query string, with a JSON body filling any gaps, and build plain-text responses
 * and the embedded page. The listener and the heartbeat loop run on the same cancellation token,
 * so cancelling it stops both. Nested types hold per-client streaming state and stored audio and
 * analysis data.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PS5Translator.Core.LanServer;
using Support;
using App;
namespace DictionaryCatalog
{
    public sealed partial class ClientHub : IAsyncDisposable
    {
        internal static bool IsInSubnet(string ip, byte[] prefix, int n)
        {
            if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            var b = addr.GetAddressBytes();
            // Loopback and link-local addresses are turned away before the prefix loop, so they
            // stay excluded even when n is 0 and every other IPv4 address would pass.
            if (b[0] == 127) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            for (var i = 0; i < n; i++)
            {
                if (b[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The first query pair whose key matches decides the result, and the header is read only
        /// when no such pair exists. An empty query goes straight to the header check.
        /// Tokens are compared ordinally and are case-sensitive.
        /// </summary>
        private bool IsAuthorized(string query, Dictionary<string, string> headers)
        {
            // A null query becomes empty so Split can run, which leaves no pairs and falls through
            // to the header.
            if (string.IsNullOrEmpty(query)) query = string.Empty;
            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var eq = part.IndexOf('=');
                // Requiring eq > 0 skips parts that start with '=' or have no '='; the key match
                // ignores case even though the token match does not.
                if (eq > 0 && part.Substring(0, eq).Equals(HashHelper.LookupString(5253, 120170, 3, -1050002533), StringComparison.OrdinalIgnoreCase))
                {
                    var pair = part;
                    var start = eq + 1;
                    // The value is percent-decoded before comparing, so an encoded token still
                    // matches its plain form.
                    return string.Equals(Uri.UnescapeDataString(pair.Substring(start, pair.Length - start)), accessToken, StringComparison.Ordinal);
                }
            }

            // Surrounding whitespace is trimmed from the header value, but the query value is not
            // trimmed.
            if (headers.TryGetValue(HashHelper.LookupString(5254, 120173, 16, -601460573), out var headerValue) && string.Equals(headerValue.Trim(), accessToken, StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Query values take precedence, and the JSON body only fills fields that are still null. A
        /// query number that fails invariant-culture parsing stays null, so the body can still
        /// supply it.
        /// </summary>
        private static (string? Text, int? W, double? Conf, bool? Dst) ParseAndLogRequest(string query, string body)
        {
            var parameters = ParseQueryString(query);
            string? text = null;
            if (parameters.TryGetValue(HashHelper.LookupString(713, 21696, 7, -912238447), out var textValue))
            {
                text = textValue;
            }

            int? w = null;
            if (parameters.TryGetValue(HashHelper.LookupString(5255, 120189, 4, -98869811), out var wValue) &&
                int.TryParse(wValue, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedW))
            {
                w = parsedW;
            }

            double? conf = null;
            if (parameters.TryGetValue(HashHelper.LookupString(5256, 120193, 9, -1797334407), out var confValue) &&
                double.TryParse(confValue, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedConf))
            {
                conf = parsedConf;
            }

            bool? flag = null;
            if (parameters.TryGetValue(HashHelper.LookupString(5257, 120202, 10, -34366911), out var flagValue))
            {
                // A present flag always becomes true or false and never stays null. True needs an
                // exact match to one looked-up value or a case-insensitive match to another, and
                // anything else gives false, so the body cannot override it.
                flag = flagValue == HashHelper.LookupString(2772, 72495, 1, -394405651) || flagValue.Equals(HashHelper.LookupString(445, 8920, 4, -127585109), StringComparison.OrdinalIgnoreCase);
            }

            // The body is parsed only when, after leading whitespace, it starts with '{'; other
            // bodies are ignored.
            if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith('{'))
            {
                try
                {
                    // The document is disposed when this block ends, so text is copied out with
                    // GetString while the document is still live.
                    using var document = JsonDocument.Parse(body);
                    var root = document.RootElement;
                    if (text == null && root.TryGetProperty(HashHelper.LookupString(713, 21696, 7, -912238447), out var textElement))
                    {
                        if (textElement.ValueKind == JsonValueKind.String)
                        {
                            text = textElement.GetString();
                        }
                    }

                    if (w == null && root.TryGetProperty(HashHelper.LookupString(5255, 120189, 4, -98869811), out var wElement))
                    {
                        if (wElement.TryGetInt32(out var jsonW))
                        {
                            w = jsonW;
                        }
                    }

                    if (conf == null && root.TryGetProperty(HashHelper.LookupString(5256, 120193, 9, -1797334407), out var confElement))
                    {
                        if (confElement.TryGetDouble(out var jsonConf))
                        {
                            conf = jsonConf;
                        }
                    }

                    if (flag == null && root.TryGetProperty(HashHelper.LookupString(5257, 120202, 10, -34366911), out var flagElement))
                    {
                        // Only JSON true/false literals count here; strings such as "true" leave
                        // the flag null.
                        if (flagElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            flag = flagElement.GetBoolean();
                        }
                    }
                }
                catch
                {
                }
            }

            return (text, w, conf, flag);
        }

        /// <summary>
        /// Keys compare case-insensitively, and a later duplicate overwrites an earlier one:
        /// "a=1&amp;B&amp;A=2" yields a="2" and B="". This last-wins rule differs from
        /// IsAuthorized, which stops at the first matching key. Uri.UnescapeDataString leaves '+'
        /// as a literal plus.
        /// </summary>
        private static Dictionary<string, string> ParseQueryString(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query))
            {
                return result;
            }

            var parts = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var eq = part.IndexOf('=');
                if (eq > 0)
                {
                    var key = Uri.UnescapeDataString(part[..eq]);
                    var value = Uri.UnescapeDataString(part.Substring(eq + 1, part.Length - eq - 1));
                    result[key] = value;
                }
                else
                {
                    // A part without '=' or starting with '=' becomes a whole-string key with an
                    // empty value.
                    result[Uri.UnescapeDataString(part)] = string.Empty;
                }
            }

            return result;
        }

        private static string ReadIdentifierOrFallback(Dictionary<string, string> parameters)
        {
            // The fixed fallback is used when the key is absent, blank, or equals a particular
            // looked-up value, compared case-insensitively.
            if (!parameters.TryGetValue(HashHelper.LookupString(5258, 120212, 6, -1348210101), out var value) || string.IsNullOrWhiteSpace(value) ||
                value.Equals(HashHelper.LookupString(5259, 120218, 4, -1566049769), StringComparison.OrdinalIgnoreCase))
            {
                return HashHelper.LookupString(5260, 120222, 1, -334610239);
            }

            return value;
        }

        private static Task SendTextResponseAsync(NetworkStream stream, string statusText, string text, string requestId, CancellationToken token)
        {
            // The text is encoded as UTF-8, and the status, fixed content type, request id and
            // token are passed through to SendResponseAsync.
            return SendResponseAsync(stream, statusText, HashHelper.LookupString(5261, 120223, 31, -1412290913), System.Text.Encoding.UTF8.GetBytes(text), requestId, token, HashHelper.LookupString(5262, 120254, 8, -1809170349));
        }

        private static byte[] LoadEmbeddedPageBytes()
        {
            try
            {
                return ResourceCrypto.LoadEmbeddedOrThrow(typeof(ClientHub).Assembly, HashHelper.LookupString(5263, 120262, 25, -305162979));
            }
            catch (FileNotFoundException)
            {
                return System.Text.Encoding.UTF8.GetBytes(HashHelper.LookupString(5264, 120287, 56, -1140394681));
            }
        }

        private Task StartServerAsync()
        {
            // Shares cancelSource.Token with the heartbeat loop, so one cancellation ends both.
            return ListenAsync(cancelSource.Token);
        }

        private Task StartSessionLoopAsync()
        {
            return HeartbeatLoopAsync(cancelSource.Token);
        }

        /// <summary>
        /// Holds per-client state for one streaming connection. Id and ConnectedUtc are fixed when
        /// the object is created, and the rest is set only through init accessors.
        /// </summary>
        private sealed class SseClientSession
        {
            private readonly bool wantsAudio;
            private readonly int? buildCode;
            private readonly bool isOutdated;
            private readonly bool requiresTizenLegacySafeClamp;

            public Guid Id { get; } = Guid.NewGuid();

            public bool WantsAudio
            {
                get => wantsAudio;
                init => wantsAudio = value;
            }

            public string RemoteIp
            {
                get => remoteIp;
                init => remoteIp = value;
            }

            private readonly string remoteIp = string.Empty;

            public string Os
            {
                get => os;
                init => os = value;
            }

            /// <summary>
            /// Unless set through Os, sessions report this looked-up default.
            /// </summary>
            private readonly string os = HashHelper.LookupString(3638, 94187, 8, -485568829);

            public string Version
            {
                get => version;
                init => version = value;
            }

            private readonly string version = string.Empty;

            public int? BuildCode
            {
                get => buildCode;
                init => buildCode = value;
            }

            public bool IsOutdated
            {
                get => isOutdated;
                init => isOutdated = value;
            }

            public bool RequiresTizenLegacySafeClamp
            {
                get => requiresTizenLegacySafeClamp;
                init => requiresTizenLegacySafeClamp = value;
            }

            public string MacAddress
            {
                get => macAddress;
                init => macAddress = value;
            }

            private readonly string macAddress;

            public int? HdmiPort
            {
                get => hdmiPort;
                init => hdmiPort = value;
            }

            private readonly int? hdmiPort;
            public DateTimeOffset ConnectedUtc { get; } = DateTimeOffset.UtcNow;

            /// <summary>
            /// Holds at most 128 pending messages. When the buffer is full, a new write evicts the
            /// oldest message instead of waiting, so a slow client loses backlog rather than
            /// stalling writers. There is one reader and many writers.
            /// </summary>
            public Channel<string> Outbound { get; } = Channel.CreateBounded<string>(new BoundedChannelOptions(128)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });
        }

        /// <summary>
        /// Records compare byte arrays by reference, so two clips with equal bytes in different
        /// arrays are not equal.
        /// </summary>
        private sealed record StoredAudioClip(long Id, byte[] Data, string MimeType);

        private sealed partial record StoredAnalysis(ScreenAnalysisRecordDto Record, byte[] FullJpeg, byte[] ThumbJpeg);
        private static readonly string[] endpointNames =
        {
            HashHelper.LookupString(4887, 111072, 7, -757037779), HashHelper.LookupString(5265, 120343, 7, -451940909),
            HashHelper.LookupString(5266, 120350, 3, -984141095), HashHelper.LookupString(5267, 120353, 6, -1709375939),
            HashHelper.LookupString(5268, 120359, 10, -2093984851),
            HashHelper.LookupString(5269, 120369, 9, -674398915), HashHelper.LookupString(5270, 120378, 8, -231550013),
            HashHelper.LookupString(5271, 120386, 8, -2014116741), HashHelper.LookupString(5272, 120394, 6, -120409163),
            HashHelper.LookupString(5273, 120400, 3, -1591559661),
            HashHelper.LookupString(5274, 120403, 7, -1964962437), HashHelper.LookupString(5275, 120410, 6, -282709281),
            HashHelper.LookupString(5276, 120416, 9, -614629757), HashHelper.LookupString(5277, 120425, 9, -1627871235),
            HashHelper.LookupString(5278, 120434, 10, -2047433953),
            HashHelper.LookupString(5279, 120444, 4, -2027512481)
        };

        private static readonly System.Text.Json.JsonSerializerOptions jsonOptions = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }
}
