/*
 * Parses a raw HTTP/1.1 request from a network stream and serves connections that have been
 * upgraded to WebSocket. ReadRequestAsync buffers up to 16 KiB of headers, splits out the request
 * line, query and headers, and reads a body of at most 64 KiB. ServeWebSocketClientAsync completes
 * the handshake and registers the socket and a device record in shared dictionaries under a fresh
 * id. It then replays cached state to the new client and drains incoming frames until close.
 * InvokeCloseCallback is called after the client is registered and again after it is removed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core;
using LanServer = PS5Translator.Core.LanServer;

#pragma warning disable CS1998
#pragma warning disable CS0108

namespace DictionaryCatalog;

/// <summary>HTTP/1.1 server with WebSocket push for JSON messages.</summary>
public sealed partial class ClientHub : IAsyncDisposable
{
    /// <summary>
    /// Returns null in three cases: the stream ends before the blank line, the buffer fills without
    /// one, or the request line has fewer than two space-separated parts.
    /// </summary>
    private async Task<HttpRequestData?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var headerBuf = new byte[16384];
        var totalHeaderBytes = 0;
        var headerEndIndex = -1;

        while (totalHeaderBytes < headerBuf.Length)
        {
            var read = await stream.ReadAsync(headerBuf.AsMemory(totalHeaderBytes, headerBuf.Length - totalHeaderBytes), cancellationToken);
            if (read <= 0)
                return null;

            totalHeaderBytes += read;
            // The whole filled span is searched after each read, so a CRLFCRLF split across two
            // reads is still found.
            headerEndIndex = headerBuf.AsSpan(0, totalHeaderBytes).IndexOf("\r\n\r\n"u8);
            if (headerEndIndex >= 0)
                break;
        }

        if (headerEndIndex < 0)
            return null;

        // headerEndIndex points at the terminator, so only the request line and header lines are
        // decoded.
        var lines = Encoding.ASCII.GetString(headerBuf, 0, headerEndIndex).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;

        var requestLine = lines[0].Split(' ', StringSplitOptions.None);
        if (requestLine.Length < 2)
            return null;

        // The method is upper-cased so "get" matches "GET". The target is split at the first '?',
        // so "/ws?a=1" gives path "/ws" and query "a=1".
        var method = requestLine[0].Trim().ToUpperInvariant();
        var fullPath = requestLine[1].Trim();
        var queryStart = fullPath.IndexOf('?');
        string path;
        string queryFromUrl;
        if (queryStart >= 0)
        {
            path = fullPath[..queryStart];
            queryFromUrl = fullPath[(queryStart + 1)..];
        }
        else
        {
            path = fullPath;
            queryFromUrl = string.Empty;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            // Lines with no colon or a leading colon are skipped, and a repeated header name keeps
            // its last value.
            if (colon <= 0)
                continue;

            headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
        }

        string body = string.Empty;
        if (headers.TryGetValue(TvDeviceConnectionHeaders.ContentLength, out var contentLengthText)
            && int.TryParse(contentLengthText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var contentLength)
            && contentLength > 0)
        {
            const int maxBodyBytes = 64 * 1024;
            // If the length is non-numeric, zero, negative or over 64 KiB, the body stays empty
            // and nothing more is read.
            if (contentLength <= maxBodyBytes)
            {
                // Skips the four terminator bytes. For example, with the terminator at 100 and 130
                // bytes read, the body starts at 104 and 26 bytes are already buffered.
                var bodyStart = headerEndIndex + 4;
                var buffered = totalHeaderBytes - bodyStart;
                var bodyBytes = new byte[contentLength];

                if (buffered > 0)
                {
                    var toCopy = Math.Min(buffered, contentLength);
                    Buffer.BlockCopy(headerBuf, bodyStart, bodyBytes, 0, toCopy);
                }

                // If the stream ends early, only the bytes received are decoded, so the body can
                // be shorter than Content-Length.
                var bodyRead = Math.Min(buffered, contentLength);
                while (bodyRead < contentLength)
                {
                    var bodyChunkRead = await stream.ReadAsync(bodyBytes.AsMemory(bodyRead, contentLength - bodyRead), cancellationToken);
                    if (bodyChunkRead <= 0)
                        break;

                    bodyRead += bodyChunkRead;
                }

                body = Encoding.UTF8.GetString(bodyBytes, 0, bodyRead);
            }
        }

        return new HttpRequestData(method, path, queryFromUrl, headers, body);
    }

    private async Task ServeWebSocketClientAsync(TcpClient client, NetworkStream stream, string webSocketKey, string query, CancellationToken cancellationToken)
    {
        // The accept value is the base64 SHA-1 of the client key joined with the fixed WebSocket
        // GUID.
        var hashBytes = SHA1.HashData(Encoding.ASCII.GetBytes(webSocketKey + "258EAFA5-E914-47DA-95CA-5BD0D92E6445"));
        var base64Hash = Convert.ToBase64String(hashBytes);
        var responseHeaders =
            $"HTTP/1.1 101 Switching Protocols\r\n" +
            $"Connection: Upgrade\r\n" +
            $"Upgrade: websocket\r\n" +
            $"Sec-WebSocket-Accept: {base64Hash}\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(responseHeaders), cancellationToken);
        await stream.FlushAsync(cancellationToken);

        // The stream already carries the 101 response, so framing starts right after it in the
        // server role, with keep-alive pings every 20 seconds.
        using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
        {
            IsServer = true,
            KeepAliveInterval = TimeSpan.FromSeconds(20),
        });

        var clientId = Guid.NewGuid();
        var clientIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
        var clientIpString = clientIp is null ? string.Empty : (clientIp.IsIPv4MappedToIPv6 ? clientIp.MapToIPv4().ToString() : clientIp.ToString());
        // Only X-Wide-Browser-Session=true (value compared case-insensitively) marks a desktop
        // browser; a missing or different value infers TvLgWebOs.
        var isWideBrowser = ParseQueryString(query).TryGetValue("X-Wide-Browser-Session", out var wbVal) && wbVal.Equals("true", StringComparison.OrdinalIgnoreCase);
        var inferredDeviceType = isWideBrowser ? DeviceTypeId.DesktopBrowser : DeviceTypeId.TvLgWebOs;

        webSocketClients[clientId] = socket;
        tvDevices[clientId] = new LanServer.ConnectedTvDeviceInfo(clientIpString, inferredDeviceType, string.Empty, DateTimeOffset.UtcNow, false, false, ActivationClientTypeId.Unknown);
        InvokeCloseCallback();

        try
        {
            // The field is read once into a local so the null check and the send see the same
            // value.
            var tvSnapshot = cachedTvKey;
            if (tvSnapshot != null)
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(tvSnapshot)), WebSocketMessageType.Text, true, cancellationToken);

            string? activeSubtitle;
            lock (syncLock)
                activeSubtitle = activeSubtitleSource;

            if (activeSubtitle != null)
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(activeSubtitle)), WebSocketMessageType.Text, true, cancellationToken);

            // Replay order is the TV key, then the active subtitle, then the pending lines, with
            // cachedSseKey sent only when there are no pending lines.
            if (!SuppressSubtitleBroadcast)
            {
                string[] recentLines;
                // The lines are copied under the lock so that no lock is held across the awaited
                // sends.
                lock (syncLock)
                    recentLines = pendingLines.ToArray();

                if (recentLines.Length > 0)
                {
                    foreach (var eventLine in recentLines)
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(eventLine)), WebSocketMessageType.Text, true, cancellationToken);
                }
                else
                {
                    var sseSnapshot = cachedSseKey;
                    if (sseSnapshot != null)
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sseSnapshot)), WebSocketMessageType.Text, true, cancellationToken);
                }
            }

            // Received data serves only to detect a close frame and is discarded; longer messages
            // simply arrive over several 1024-byte receives.
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var receiveResult = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (receiveResult.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", cancellationToken);
                    break;
                }
            }
        }
        finally
        {
            // Runs on close, cancellation or exception, so neither dictionary keeps an entry for a
            // finished connection.
            webSocketClients.TryRemove(clientId, out _);
            tvDevices.TryRemove(clientId, out _);
            InvokeCloseCallback();
        }

        // Reached only when no exception escapes the try block.
        client.Close();
    }
}
