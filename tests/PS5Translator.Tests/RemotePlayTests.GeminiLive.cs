using System.Net;
using System.Net.WebSockets;
using System.Text;
using DictionaryCatalog;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.LiveAudio;
using PS5Translator.Core.Pipeline;
using Xunit;

namespace PS5Translator.Tests;

/// <summary>Live speech translation (GeminiLiveClient) against a WebSocket listener on 127.0.0.1.</summary>
public partial class RemotePlayTests
{
    /// <summary>A capture source whose audio the test pushes: 48 kHz stereo float, resampled to 16 kHz mono PCM16.</summary>
    private sealed class PushedAudioSource : IAudioSource
    {
        private readonly PcmResampler resampler = new(48000, 2, isFloat: true, bitsPerSample: 32, chunkBytes: 6400);
        public bool ExcludesSelfAudio => true;
        /// <summary>
        /// Raised once per resampled chunk, synchronously inside PushTone.
        /// </summary>
        public event Action<byte[]> OnPcm16Mono16kChunk;
        /// <summary>
        /// Subscriptions are dropped, so this source never reports diagnostics.
        /// </summary>
        public event Action<string> OnDiagnostic { add { } remove { } }
        public Task StartAsync(CancellationToken token = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken token = default) => Task.CompletedTask;

        public void PushTone(float level)
        {
            // 9600 frames × 2 channels × 4 bytes is 200 ms at 48 kHz. At 16 kHz mono PCM16 that is
            // 3200 samples, or 6400 bytes, the chunk size above.
            var input = new byte[9600 * 2 * 4];
            for (var i = 0; i < 9600 * 2; i++) BitConverter.TryWriteBytes(input.AsSpan(i * 4, 4), i % 2 == 0 ? level : -level);
            foreach (var chunk in resampler.Resample(input)) OnPcm16Mono16kChunk?.Invoke(chunk);
        }
    }

    /// <summary>Starts an HttpListener on 127.0.0.1 (free port) that accepts one WebSocket and runs the given script on it.</summary>
    private static (string Endpoint, Task Server, HttpListener Listener) StartLiveServer(Func<WebSocket, Task> script)
    {
        var listener = Loopback.StartHttpListener(out var port);
        // Only the first request is accepted; the script then owns that one socket until it
        // returns.
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await script(socket);
        });
        return ($"ws://127.0.0.1:{port}/live", server, listener);
    }

    private static async Task<string> ReceiveTextAsync(WebSocket socket)
    {
        var buffer = new byte[1 << 20];
        var count = 0;
        WebSocketReceiveResult result;
        do
        {
            // Frames are appended into one buffer until EndOfMessage, so a message split over
            // several frames is read whole.
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
            count += result.Count;
        } while (!result.EndOfMessage);
        // A close frame yields null, which ends the drain loop in the tests.
        return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, count);
    }

    private static Task SendTextAsync(WebSocket socket, string json) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    [Fact]
    public async Task GeminiLiveClientStreamsSpeechAndPublishesTranslatedTurn()
    {
        string setup = null, audio = null;
        var (endpoint, server, listener) = StartLiveServer(async socket =>
        {
            // The script keeps the protocol order: setup is received and acknowledged before any
            // audio is expected.
            setup = await ReceiveTextAsync(socket);
            await SendTextAsync(socket, "{\"setupComplete\":{}}");
            audio = await ReceiveTextAsync(socket);
            // One server message carries both transcriptions and turnComplete, and it must yield a
            // single logged turn.
            await SendTextAsync(socket, "{\"serverContent\":{\"inputTranscription\":{\"text\":\"Hello\"},\"outputTranscription\":{\"text\":\"Xin chào\"},\"turnComplete\":true}}");
            // StopAsync cancels the pending receive, which aborts the socket instead of a close handshake.
            try { while (await ReceiveTextAsync(socket) != null) { } } catch (WebSocketException) { }
        });
        using var _ = listener;
        var source = new PushedAudioSource();
        var client = new GeminiLiveClient(source, "test-key", new GeminiLiveAudioOptions { Endpoint = endpoint });
        var subtitles = new List<SubtitleBroadcastMessage>();
        // Continuations run asynchronously so the test does not resume on the client's receive
        // loop.
        var logged = new TaskCompletionSource<TranslationLogEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnSubtitleReady += subtitles.Add;
        client.OnTranslationLogged += entry => logged.TrySetResult(entry);

        await client.StartAsync();
        Assert.True(client.IsRunning);
        source.PushTone(0.5f);
        var entry = await logged.Task.WaitAsync(TimeSpan.FromSeconds(3));
        await client.StopAsync();
        await server.WaitAsync(TimeSpan.FromSeconds(3));

        Assert.Contains("\"setup\"", setup);
        Assert.Contains("audio/pcm;rate=16000", audio);
        Assert.Equal(("Hello", "Xin chào"), (entry.SourceEn, entry.TranslatedVi));
        Assert.Equal(("Hello", "Xin chào"), (subtitles[0].En, subtitles[0].Vi));
        Assert.False(client.IsRunning);
    }

    [Fact]
    public async Task GeminiLiveClientFailsFastWithoutKeyOrWhenSetupIsRefused()
    {
        // A whitespace-only key counts as missing, so StartAsync throws before connecting.
        var noKey = new GeminiLiveClient(new PushedAudioSource(), " ");
        await Assert.ThrowsAsync<InvalidOperationException>(() => noKey.StartAsync());

        var (endpoint, server, listener) = StartLiveServer(async socket =>
        {
            await ReceiveTextAsync(socket);
            // The close reason sent here is expected to surface in the exception message.
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "API key not valid", CancellationToken.None);
        });
        using var _ = listener;
        var client = new GeminiLiveClient(new PushedAudioSource(), "bad-key", new GeminiLiveAudioOptions { Endpoint = endpoint });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartAsync());
        Assert.Contains("API key not valid", error.Message);
        Assert.False(client.IsRunning);

        // A connect that fails leaves no live session behind, so a retry connects again.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var unreachable = new GeminiLiveClient(new PushedAudioSource(), "test-key", new GeminiLiveAudioOptions { Endpoint = $"ws://127.0.0.1:{port}/live" });
        await Assert.ThrowsAnyAsync<Exception>(() => unreachable.StartAsync());
        Assert.False(unreachable.IsRunning);
        // A second StartAsync throws again rather than reporting a session that is already
        // running.
        await Assert.ThrowsAnyAsync<Exception>(() => unreachable.StartAsync());
    }
}
