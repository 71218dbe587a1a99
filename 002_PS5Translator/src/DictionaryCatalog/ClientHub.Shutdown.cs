/*
 * Handles the hub's shutdown and its raw replies: a heartbeat loop that pushes an event to SSE
 * sessions every 20 seconds while any exist, StopAsync that tears everything down, and two helpers
 * that write ASCII text to a NetworkStream. StopAsync treats a non-null cancelSource as the sign
 * the hub is running and sets it back to null at the end, so a second call returns at once.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Support;

namespace DictionaryCatalog;

public sealed partial class ClientHub
{
    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        // The timer is disposed in finally, and the caught cancellation lets the loop end quietly
        // when the token fires.
        PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        try
        {
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    // Skips the broadcast when no sessions exist, so idle ticks send nothing.
                    if (!sessions.IsEmpty)
                        BroadcastSseEvent(HashHelper.LookupString(5250, 120152, 4, -1115224319), HashHelper.LookupString(1738, 51366, 2, -1820373257), false);
                }
            }
            catch (OperationCanceledException) { }
        }
        finally { timer.Dispose(); }
    }

    public async Task StopAsync()
    {
        if (cancelSource == null) return;
        if (!sessions.IsEmpty || !webSocketClients.IsEmpty)
        {
            try
            {
                // The flush gets 250 ms; a timeout or any other error is swallowed so shutdown
                // goes on.
                using (CancellationTokenSource timeoutSource = new CancellationTokenSource(250))
                {
                    await FlushAsync(timeoutSource.Token).ConfigureAwait(false);
                }
            }
            catch { }
        }
        // Cancelling comes after the flush, so pending output gets a chance to leave first.
        cancelSource.Cancel();
        try { listener?.Stop(); } catch { }
        foreach (var pair in webSocketClients)
        {
            // TryRemove means only the caller that removes a socket closes and disposes it.
            if (!webSocketClients.TryRemove(pair.Key, out WebSocket socket)) continue;
            try
            {
                // Only open sockets get a close handshake; a failed close is ignored and the
                // socket is still disposed.
                if (socket.State == WebSocketState.Open)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, HashHelper.LookupString(5351, 121772, 15, -613957531), CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            socket.Dispose();
        }
        foreach (var pair in sessions)
        {
            // Completing each outbound writer ends the session's channel rather than leaving
            // readers waiting.
            if (sessions.TryRemove(pair.Key, out SseClientSession session))
                session.Outbound.Writer.TryComplete(null);
        }
        // Waits for the background tasks to finish after cancellation, ignoring their exceptions.
        if (acceptTask != null)
        {
            try { await acceptTask.ConfigureAwait(false); } catch { }
        }
        if (broadcastTask != null)
        {
            try { await broadcastTask.ConfigureAwait(false); } catch { }
        }
        cancelSource.Dispose();
        cancelSource = null;
        listener = null;
        // Clears the subtitle source and seen client keys under syncLock, so a later start begins
        // empty.
        lock (syncLock)
        {
            activeSubtitleSource = null;
            seenClientKeys.Clear();
        }
        InvokeCloseCallback();
    }

    private static async Task SendLineAsync(NetworkStream stream, string requestId, CancellationToken token)
    {
        // Places requestId between two looked-up pieces, sends it as ASCII and flushes so it goes
        // out at once.
        string text = HashHelper.LookupString(5352, 121787, 54, -764756021) + requestId + HashHelper.LookupString(5353, 121841, 187, -1490930519);
        await stream.WriteAsync((ReadOnlyMemory<byte>)Encoding.ASCII.GetBytes(text), token);
        await stream.FlushAsync(token);
    }

    private static async Task SendResponseAsync(NetworkStream stream, string statusText, string contentType, byte[] body, string requestId, CancellationToken token, string cacheControl)
    {
        string lineEnd = HashHelper.LookupString(778, 23316, 2, -1256814443);
        // Joins looked-up field text with the status, content type, body length, request id and
        // cache-control values, each followed by lineEnd.
        string header = HashHelper.LookupString(5354, 122028, 9, -945721095) + statusText + lineEnd
            + HashHelper.LookupString(5355, 122037, 14, -1792604779) + contentType + lineEnd
            + HashHelper.LookupString(804, 25337, 16, -1913262921) + body.Length + lineEnd
            + HashHelper.LookupString(5356, 122051, 15, -1561181059) + requestId + lineEnd
            + HashHelper.LookupString(5357, 122066, 29, -1399963489) + cacheControl + lineEnd
            + HashHelper.LookupString(805, 25353, 21, -301405375);
        await stream.WriteAsync((ReadOnlyMemory<byte>)Encoding.ASCII.GetBytes(header), token);
        // The body follows the header unchanged; its declared length is body.Length, so the two
        // always match.
        await stream.WriteAsync((ReadOnlyMemory<byte>)body, token);
        await stream.FlushAsync(token);
    }
}
