/*
 * Serves one accepted TCP connection: it reads a single request and dispatches it by method, path
 * and headers. A request whose method matches the first looked-up name gets only its identifier
 * back, and this happens before any PIN check. When an access token is set, unauthorized requests
 * are rejected. The rest go to the WebSocket handler, the server-sent events handler or
 * RouteRequestAsync. After routing, the socket is drained briefly and then closed, and any error
 * is swallowed.
 */
using System.Net;
using System.Net.Sockets;
using Support;

namespace DictionaryCatalog;

public sealed partial class ClientHub : IAsyncDisposable
{
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            // Disabling Nagle batching sends small response writes at once instead of holding them
            // back.
            client.NoDelay = true;
            var stream = client.GetStream();
            var remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            var clientIpAddress = remoteIp is null
                ? string.Empty
                : remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4().ToString() : remoteIp.ToString();
            var request = await ReadRequestAsync(stream, cancellationToken);

            // A null request means nothing usable was read, so the connection is closed without
            // any reply.
            if (request is null)
            {
                client.Close();
                return;
            }

            var requestId = ReadIdentifierOrFallback(request.Headers);
            if (request.Method.Equals(HashHelper.LookupString(793, 23779, 7, -1912293899), StringComparison.OrdinalIgnoreCase))
            {
                await SendLineAsync(stream, requestId, cancellationToken);
                client.Close();
                return;
            }

            // PIN gate
            if (accessToken is not null && !IsAuthorized(request.Query, request.Headers))
            {
                // This runs only when accessToken is non-null; a null token turns the PIN check
                // off entirely.
                await SendResponseAsync(
                    stream,
                    HashHelper.LookupString(5293, 120599, 13, -1361870701),
                    HashHelper.LookupString(5294, 120612, 25, -1968347861),
                    "Invalid or missing PIN."u8.ToArray(),
                    requestId,
                    cancellationToken,
                    HashHelper.LookupString(5262, 120254, 8, -1809170349));
                client.Close();
                return;
            }

            // All four conditions must hold, and the key header's value is passed on to the
            // handler. Both streaming branches return without closing, so the handler they call
            // owns the connection from here.
            if (request.Path.Equals(HashHelper.LookupString(5295, 120637, 13, -891971151), StringComparison.OrdinalIgnoreCase) &&
                request.Headers.TryGetValue(HashHelper.LookupString(5296, 120650, 7, -756133833), out var matchHeader) &&
                matchHeader.Equals(HashHelper.LookupString(5297, 120657, 9, -515139625), StringComparison.OrdinalIgnoreCase) &&
                request.Headers.TryGetValue(HashHelper.LookupString(5298, 120666, 17, -1149613725), out var clientKey))
            {
                await ServeWebSocketClientAsync(client, stream, clientKey, request.Query, cancellationToken);
                return;
            }

            if (request.Path.Equals(HashHelper.LookupString(5299, 120683, 7, -1982992653), StringComparison.OrdinalIgnoreCase))
            {
                await ServeSseClientAsync(client, stream, request.Query, clientIpAddress, requestId, cancellationToken);
                return;
            }

            // This rejects requests of the looked-up method under the path prefix when the
            // required header is missing or blank.
            if (request.Method.Equals(HashHelper.LookupString(796, 24194, 4, -541413769), StringComparison.OrdinalIgnoreCase) &&
                request.Path.StartsWith(HashHelper.LookupString(5300, 120690, 5, -429622737), StringComparison.OrdinalIgnoreCase) &&
                !(request.Headers.TryGetValue(HashHelper.LookupString(5301, 120695, 19, -901438157), out var requiredHeader) &&
                  !string.IsNullOrWhiteSpace(requiredHeader)))
            {
                await SendTextResponseAsync(
                    stream,
                    HashHelper.LookupString(5293, 120599, 13, -1361870701),
                    HashHelper.LookupString(5302, 120714, 58, -2127030097),
                    requestId,
                    cancellationToken);
                client.Close();
                return;
            }

            await RouteRequestAsync(stream, request, requestId, cancellationToken);

            try
            {
                // Incoming bytes are read and thrown away until the peer closes, 2500 ms pass or
                // the server cancels. The timeout's cancellation exception is ignored like any
                // other.
                using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                drainCts.CancelAfter(2500);
                var buffer = new byte[64];
                while (await stream.ReadAsync(buffer, drainCts.Token).ConfigureAwait(false) > 0)
                {
                }
            }
            catch
            {
            }

            client.Close();
        }
        catch
        {
            // swallow per-connection errors so one bad client does not kill the server
            try
            {
                // Close gets its own try so a failure during cleanup still stays inside this
                // connection.
                client.Close();
            }
            catch
            {
            }
        }
    }
}
