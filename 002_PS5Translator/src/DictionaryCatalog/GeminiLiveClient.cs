/*
 * Streams 16 kHz mono PCM16 microphone chunks to a Gemini Live WebSocket session and turns the
 * server's replies into subtitle messages, translation log entries, optional audio playback and
 * translation-memory records. StartAsync connects, sends the setup message from BuildSetupMessage,
 * starts a background receive loop, and polls until HandleServerMessage sees setupComplete; only
 * then does it subscribe OnAudioChunkReady to the audio source. Outgoing audio goes through
 * SendLockedAsync under a one-slot semaphore. HandleServerMessage accumulates input and output
 * transcription fragments per turn, sends a growing partial subtitle, and finalizes on turn
 * completion. Model audio that is played back opens an echo-suppression window that drops
 * microphone chunks, and a generation counter stops a delayed clear from wiping a newer subtitle.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using App;
using PronounGuides;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.LiveAudio;
using PS5Translator.Core.Pipeline;

namespace DictionaryCatalog;

/// <summary>
/// Streams PCM16 audio (16kHz mono) to a Gemini Live WebSocket session and publishes the
/// returned transcription as subtitles.
/// </summary>
public sealed class GeminiLiveClient : IAsyncDisposable
{
    /// <summary>
    /// Used when the options give no endpoint; StartAsync appends the escaped API key as the key
    /// query parameter.
    /// </summary>
    private const string GeminiLiveEndpoint = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";

    private readonly IAudioSource _audioSource;
    private readonly IAudioSink? _playbackService;
    private readonly string _apiKey;
    private readonly GeminiLiveAudioOptions _options;
    /// <summary>
    /// Volatile because SetSubtitleBroadcaster can replace it while the receive loop and the clear
    /// timer read it; each reader copies it to a local before its null check.
    /// </summary>
    private volatile ClientHub? _subtitleBroadcaster;
    private readonly TranslationMemoryStore? _memoryStore;
    private readonly string _gameId;
    private ClientWebSocket? _webSocket;
    /// <summary>
    /// Lifetime of one session: IsRunning treats non-null and uncancelled as running, and StopAsync
    /// swaps it to null so only one caller cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// At most one pending subtitle-clear timer; replacing or cancelling it always goes through
    /// Interlocked.Exchange.
    /// </summary>
    private CancellationTokenSource? _clearSubtitleCts;
    private Task? _receiveTask;
    /// <summary>
    /// ClientWebSocket allows only one send in flight at a time, so audio and activity-end
    /// messages, which are fired without awaiting, are serialized here.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Per-turn accumulators of transcription fragments; both are cleared only when a turn
    /// completes, so each partial subtitle carries the whole turn so far.
    /// </summary>
    private readonly StringBuilder _inputTranscript = new();
    private readonly StringBuilder _outputTranscript = new();
    /// <summary>
    /// Raised once per partial subtitle; a scheduled clear carries the value current at turn end
    /// and does nothing if a newer subtitle has raised it since.
    /// </summary>
    private ulong _subtitleGeneration;
    private volatile bool _setupComplete;
    private bool _assistantTextSinceTurnStart;
    private DateTimeOffset _currentTurnStartedAt = DateTimeOffset.UtcNow;
    private string? _lastStatusMessage;
    private int _activeOutputSampleRateHz;
    /// <summary>
    /// UTC tick deadlines read and written with Interlocked: the estimated end of queued model
    /// playback, and that end plus the echo tail. Zero means no window.
    /// </summary>
    private long _outputPlaybackSuppressUntilTicks;
    private long _echoSuppressUntilTicks;
    /// <summary>
    /// Silence-gate state for OnAudioChunkReady: whether speech was heard, and how many quiet
    /// chunks have followed it.
    /// </summary>
    private bool _speechActive;
    private int _silentChunkCount;
    /// <summary>
    /// One-shot flags: Interlocked.Exchange to 1 returns 0 only on the first event of a session, so
    /// each log message is sent once. StartAsync resets them.
    /// </summary>
    private int _firstAudioSendLogged;
    private int _firstOutputAudioLogged;
    private int _firstOutputSpeechLogged;
    private long _audioChunksReceived;
    private long _audioBytesReceived;
    private double _peakOutputAudioRms;

    public GeminiLiveClient(
        IAudioSource audioSource,
        string apiKey,
        GeminiLiveAudioOptions? options = null,
        ClientHub? subtitleBroadcaster = null,
        TranslationMemoryStore? memoryStore = null,
        string gameId = "default",
        IAudioSink? playbackService = null)
    {
        _audioSource = audioSource;
        _playbackService = playbackService;
        // Trimming means a key of only whitespace becomes empty and StartAsync rejects it.
        _apiKey = apiKey.Trim();
        _options = options ?? new GeminiLiveAudioOptions();
        _subtitleBroadcaster = subtitleBroadcaster;
        _memoryStore = memoryStore;
        _gameId = gameId;
    }

    public GeminiLiveAudioOptions Options => _options;

    /// <summary>
    /// Takes effect for the next partial or clear message, because each send re-reads the field.
    /// </summary>
    public void SetSubtitleBroadcaster(ClientHub? subtitleBroadcaster)
    {
        _subtitleBroadcaster = subtitleBroadcaster;
    }

    public event Action<SubtitleBroadcastMessage>? OnSubtitleReady;

    public event Action<TranslationLogEntry>? OnTranslationLogged;

    public event Action<string>? OnStatusMessage;

    public bool IsRunning => _cts is not null && !_cts.IsCancellationRequested;

    /// <summary>
    /// True while the current time is before the echo deadline, that is, while model audio is
    /// estimated to still be playing plus the configured tail.
    /// </summary>
    public bool IsInputSuppressed => DateTime.UtcNow.Ticks < Interlocked.Read(ref _echoSuppressUntilTicks);

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start on a live session does nothing.
        if (IsRunning) return;
        if (string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("GEMINI_API_KEY is not configured.");

        // Linked so that cancelling the caller's token also ends this session.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Resets every per-session flag, counter and deadline so values from an earlier session do
        // not carry over into this one.
        _setupComplete = false;
        _lastStatusMessage = null;
        _activeOutputSampleRateHz = 0;
        _speechActive = false;
        _silentChunkCount = 0;
        Interlocked.Exchange(ref _firstAudioSendLogged, 0);
        Interlocked.Exchange(ref _firstOutputAudioLogged, 0);
        Interlocked.Exchange(ref _firstOutputSpeechLogged, 0);
        Interlocked.Exchange(ref _audioChunksReceived, 0);
        Interlocked.Exchange(ref _audioBytesReceived, 0);
        _peakOutputAudioRms = 0;
        Interlocked.Exchange(ref _outputPlaybackSuppressUntilTicks, 0);
        Interlocked.Exchange(ref _echoSuppressUntilTicks, 0);
        // A new socket per start, because a ClientWebSocket instance can connect only once.
        _webSocket = new ClientWebSocket();

        var endpoint = string.IsNullOrWhiteSpace(_options.Endpoint) ? GeminiLiveEndpoint : _options.Endpoint.Trim();
        var uri = new Uri($"{endpoint}?key={Uri.EscapeDataString(_apiKey)}");
        OnStatusMessage?.Invoke($"Connecting to {_options.Model}...");
        try
        {
            await _webSocket.ConnectAsync(uri, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // StopAsync releases the half-built session before the connect error is rethrown.
            await StopAsync().ConfigureAwait(false);
            throw;
        }

        var setupPayload = BuildSetupMessage(_options);
        // The setup message must come first. It is sent before the receive loop and the audio
        // subscription exist, so it does not need the send lock.
        await SendTextAsync(setupPayload, _cts.Token).ConfigureAwait(false);

        // The receive loop runs on the thread pool and is what sets _setupComplete when the server
        // acknowledges.
        _receiveTask = Task.Run(RunReceiveLoop, _cts.Token);

        // Wait up to 8s for the setup handshake to complete; fail fast if Gemini doesn't respond.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        // Polls every 30 ms until setup completes, the 8 s deadline passes, or the session is
        // cancelled; both failure paths call StopAsync before throwing.
        while (!_setupComplete && DateTime.UtcNow < deadline && !_cts.IsCancellationRequested)
        {
            if (_webSocket.State != WebSocketState.Open)
            {
                // Prefers the close detail that the receive loop stored, which explains why the
                // server closed the socket.
                var statusDetail = !string.IsNullOrWhiteSpace(_lastStatusMessage)
                    ? _lastStatusMessage
                    : $"Gemini WebSocket closed during setup: {_webSocket.CloseStatus} ({_webSocket.CloseStatusDescription})";
                await StopAsync().ConfigureAwait(false);
                throw new InvalidOperationException(statusDetail);
            }

            await Task.Delay(30, _cts.Token).ConfigureAwait(false);
        }
        if (!_setupComplete)
        {
            await StopAsync().ConfigureAwait(false);
            throw new TimeoutException($"Gemini setup handshake timed out after 8s. Check API key and model name ({_options.Model}).");
        }

        // Subscribing only after the handshake keeps audio from reaching the server before setup;
        // OnAudioChunkReady also checks _setupComplete.
        _audioSource.OnPcm16Mono16kChunk += OnAudioChunkReady;
        await _audioSource.StartAsync(_cts.Token).ConfigureAwait(false);

        // Marks this instance active on LicenseUnlockClient; StopAsync clears it first thing.
        LicenseUnlockClient.SetTranslationActive(this, true);
        var outputPath = _options.EnableAudioPlayback && _playbackService is not null
            ? "Windows output"
            : "no output";
        OnStatusMessage?.Invoke($"Streaming to {_options.Model} / {outputPath}");
    }

    /// <summary>
    /// Estimates how long a played chunk will sound and pushes the suppression deadlines out.
    /// Example: 48,000 bytes at 24,000 Hz is 48,000 / 48,000 = 1 s, so the playback end moves 1 s
    /// past the later of now and the previous end.
    /// </summary>
    private void ExtendEchoSuppression(int pcmByteCount, int sampleRate)
    {
        if (sampleRate <= 0 || pcmByteCount <= 0) return;
        var durationTicks = (long)(pcmByteCount / (sampleRate * 2d) * TimeSpan.TicksPerSecond);
        var nowTicks = DateTime.UtcNow.Ticks;
        var prevOutputEnd = Interlocked.Read(ref _outputPlaybackSuppressUntilTicks);
        // Starting from the previous end when it is still ahead chains back-to-back chunks into
        // one continuous window.
        var outputPlaybackEnd = (prevOutputEnd > nowTicks ? prevOutputEnd : nowTicks) + durationTicks;
        // Caps the window at 8 s from now, so a burst of queued audio cannot mute the microphone
        // for longer than that.
        var maxEnd = nowTicks + TimeSpan.FromSeconds(8).Ticks;
        if (outputPlaybackEnd > maxEnd)
            outputPlaybackEnd = maxEnd;
        Interlocked.Exchange(ref _outputPlaybackSuppressUntilTicks, outputPlaybackEnd);
        // A negative tail option is clamped to zero; the echo deadline is the playback end plus
        // the tail.
        var suppressEnd = outputPlaybackEnd + TimeSpan.FromMilliseconds(Math.Max(0, _options.EchoSuppressTailMs)).Ticks;
        Interlocked.Exchange(ref _echoSuppressUntilTicks, suppressEnd);
    }

    /// <summary>
    /// Teardown order matters: it unsubscribes so no new chunks are sent, cancels the clear timer,
    /// flushes playback, cancels the token, then takes the socket and receive task atomically. A
    /// repeated call finds nulls and skips those steps. Every external call is bounded by a timeout
    /// or wrapped so it cannot throw.
    /// </summary>
    public async Task StopAsync()
    {
        LicenseUnlockClient.SetTranslationActive(this, false);
        _audioSource.OnPcm16Mono16kChunk -= OnAudioChunkReady;
        _setupComplete = false;
        _assistantTextSinceTurnStart = false;

        CancelClearSubtitleTimer();

        try
        {
            _playbackService?.Flush();
        }
        catch
        {
        }

        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts is not null)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
            }
        }

        var socket = Interlocked.Exchange(ref _webSocket, null);
        var receiveTask = Interlocked.Exchange(ref _receiveTask, null);

        try
        {
            // The wait for the audio source to stop is bounded at 1.2 s, so a stuck source cannot
            // hang StopAsync.
            await Task.WhenAny(_audioSource.StopAsync(default), Task.Delay(1200)).ConfigureAwait(false);
        }
        catch
        {
        }

        if (socket is not null)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
                    // CloseOutputAsync sends the close frame without waiting for the server's
                    // reply, and it is limited to 800 ms.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Stop", closeCts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                try
                {
                    // If the close fails or times out, the socket is aborted so Dispose does not
                    // wait on it.
                    socket.Abort();
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    socket.Dispose();
                }
                catch
                {
                }
            }
        }

        if (receiveTask is not null)
        {
            try
            {
                // The socket is already cancelled and disposed, so the loop should be exiting; the
                // wait is capped at 1 s.
                await Task.WhenAny(receiveTask, Task.Delay(1000)).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Disposed only after the receive loop has had its chance to finish, since the loop runs
        // on this token.
        cts?.Dispose();
        // Zeroing the deadlines makes IsInputSuppressed false once the session is stopped.
        Interlocked.Exchange(ref _outputPlaybackSuppressUntilTicks, 0);
        Interlocked.Exchange(ref _echoSuppressUntilTicks, 0);
    }

    /// <summary>
    /// Unlocked send, used only for the setup message. It returns quietly if the socket is gone or
    /// not open.
    /// </summary>
    private async Task SendTextAsync(string json, CancellationToken cancellationToken)
    {
        var socket = _webSocket;
        if (socket is null || socket.State != WebSocketState.Open) return;

        var bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits at most 150 ms for the send slot; if the slot stays busy, the message is dropped
    /// rather than queued, so a backlog of audio cannot build up behind a slow send.
    /// </summary>
    private async Task SendLockedAsync(ClientWebSocket socket, string json, CancellationToken cancellationToken)
    {
        var lockTaken = false;
        try
        {
            lockTaken = await _sendLock.WaitAsync(150, cancellationToken).ConfigureAwait(false);
            if (!lockTaken) return;
            if (socket.State != WebSocketState.Open) return;

            var bytes = Encoding.UTF8.GetBytes(json);
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed send must not stop audio streaming.
        }
        finally
        {
            // Releases only after a successful acquire; releasing otherwise would push the count
            // past its maximum of one and throw.
            if (lockTaken)
                _sendLock.Release();
        }
    }

    /// <summary>
    /// StartAsync assigns _cts before Task.Run, so the token is present when the loop starts.
    /// </summary>
    private Task RunReceiveLoop() => ReceiveLoopAsync(_cts!.Token);

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // Frames are appended to the stream until EndOfMessage, so messages larger than the 64 KB
        // buffer are rebuilt whole.
        var buffer = new byte[65536];
        using var ms = new MemoryStream();

        while (!cancellationToken.IsCancellationRequested)
        {
            var socket = _webSocket;
            // Ends when StopAsync has swapped the socket out or the socket is no longer open.
            if (socket is null || socket.State != WebSocketState.Open)
                break;

            try
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The redacted close reason is stored in _lastStatusMessage, so StartAsync can
                    // report it if the close happens during setup.
                    var closeDetail = SecretRedactor.RedactSecrets($"Gemini closed the WebSocket: {result.CloseStatus} ({result.CloseStatusDescription})");
                    _lastStatusMessage = closeDetail;
                    OnStatusMessage?.Invoke(closeDetail);
                    return;
                }

                ms.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                if (result.MessageType is WebSocketMessageType.Text or WebSocketMessageType.Binary)
                {
                    // GetBuffer avoids a copy; the stream length bounds the valid bytes because
                    // the backing array may be larger.
                    var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    // A malformed message makes JsonDocument.Parse throw, which the general catch
                    // below reports before ending the loop.
                    HandleServerMessage(json);
                }

                ms.SetLength(0);
            }
            catch (OperationCanceledException) { break; }
            catch (System.Exception ex)
            {
                var detail = $"WebSocket read failed: {SecretRedactor.RedactSecrets(ex.Message)}";
                _lastStatusMessage = detail;
                OnStatusMessage?.Invoke(detail);
                break;
            }
        }
    }

    /// <summary>
    /// The checks run in a fixed order. setupComplete, goAway and error each end the call early.
    /// Otherwise the serverContent audio parts are played, then the transcripts are added, then a
    /// partial subtitle goes out, and last the turn-completion work runs.
    /// </summary>
    public void HandleServerMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("setupComplete", out _))
        {
            _setupComplete = true;
            return;
        }

        if (root.TryGetProperty("goAway", out var goAway))
        {
            OnStatusMessage?.Invoke("Gemini Live requested reconnect (GoAway): " + SecretRedactor.RedactSecrets(goAway.GetRawText()));
            return;
        }

        if (root.TryGetProperty("error", out var err))
        {
            OnStatusMessage?.Invoke("Gemini: " + SecretRedactor.RedactSecrets(err.GetRawText()));
            return;
        }

        if (!root.TryGetProperty("serverContent", out var sc))
            return;

        // An interruption zeroes both deadlines, so microphone input resumes at once and a clear
        // timer does not wait for audio that was cut off.
        if (sc.TryGetProperty("interrupted", out var sci) && sci.ValueKind == JsonValueKind.True)
        {
            Interlocked.Exchange(ref _outputPlaybackSuppressUntilTicks, 0);
            Interlocked.Exchange(ref _echoSuppressUntilTicks, 0);
        }

        if (sc.TryGetProperty("modelTurn", out var modelTurn)
            && modelTurn.TryGetProperty("parts", out var parts)
            && parts.ValueKind == JsonValueKind.Array)
        {
            foreach (var part in parts.EnumerateArray())
            {
                if (!part.TryGetProperty("inlineData", out var inline))
                    continue;

                // A missing mime type becomes empty, which passes the PCM filter and falls back to
                // 24 kHz below.
                var mimeType = inline.TryGetProperty("mime_type", out var mimeElement)
                    ? mimeElement.GetString() ?? string.Empty
                    : string.Empty;
                if (!string.IsNullOrEmpty(mimeType) && !mimeType.StartsWith("audio/pcm", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!inline.TryGetProperty("data", out var b64))
                    continue;

                var data = b64.GetString();
                if (string.IsNullOrWhiteSpace(data))
                    continue;

                try
                {
                    // Bad base64 throws FormatException. The catch below reports it and the loop
                    // moves on to the next part.
                    var pcm = Convert.FromBase64String(data);
                    if (pcm.Length == 0) continue;

                    var rms = ComputeRms(pcm);
                    var receivedAudioChunks = Interlocked.Increment(ref _audioChunksReceived);
                    var receivedAudioBytes = Interlocked.Add(ref _audioBytesReceived, pcm.Length);
                    if (rms > _peakOutputAudioRms)
                        _peakOutputAudioRms = rms;

                    // Example: "audio/pcm;rate=24000" gives 24000, and a type with no rate also
                    // gives the 24000 fallback.
                    var sampleRate = ParseSampleRate(mimeType, 24000);
                    if (Options.EnableAudioPlayback && _playbackService is not null)
                    {
                        // The sink is reconfigured only when the rate changes, not once per chunk.
                        if (_activeOutputSampleRateHz != sampleRate)
                        {
                            _playbackService.SetFormat(sampleRate, 1);
                            _activeOutputSampleRateHz = sampleRate;
                        }

                        _playbackService.Write(pcm);

                        if (Interlocked.Exchange(ref _firstOutputAudioLogged, 1) == 0)
                            OnStatusMessage?.Invoke($"Gemini live audio playback started ({Options.Model}): {sampleRate} Hz, {pcm.Length} bytes, rms={rms:F3}");

                        // Suppression is needed only when the source can pick up this app's own
                        // playback, and quiet chunks below the speech threshold do not extend the
                        // window.
                        if (!_audioSource.ExcludesSelfAudio && rms >= Options.OutputSpeechRmsThreshold)
                            ExtendEchoSuppression(pcm.Length, sampleRate);
                    }

                    if (rms >= Options.OutputSpeechRmsThreshold && Interlocked.Exchange(ref _firstOutputSpeechLogged, 1) == 0)
                        OnStatusMessage?.Invoke($"Gemini output speech detected: rms={rms:F4}, chunks={receivedAudioChunks}, received={receivedAudioBytes / 1024} KB");
                }
                catch (System.Exception ex)
                {
                    OnStatusMessage?.Invoke($"Audio decode/playback error: {SecretRedactor.RedactSecrets(ex.Message)}");
                }
            }
        }

        // Gates the partial subtitle, so messages carrying only audio or only turnComplete do not
        // re-broadcast the same text.
        var transcriptReceived = false;

        if (sc.TryGetProperty("inputTranscription", out var inT)
            && inT.TryGetProperty("text", out var inTxt))
        {
            var inputPart = inTxt.GetString();
            if (!string.IsNullOrEmpty(inputPart))
            {
                // A turn's start time is set on its first input fragment. If an output fragment
                // arrives while the output transcript is still empty, it resets the start time, so
                // LatencyMs is measured from the first translated text.
                if (_inputTranscript.Length == 0 && _outputTranscript.Length == 0)
                    _currentTurnStartedAt = DateTimeOffset.UtcNow;
                _inputTranscript.Append(inputPart);
                transcriptReceived = true;
            }
        }

        if (sc.TryGetProperty("outputTranscription", out var outT)
            && outT.TryGetProperty("text", out var outTxt))
        {
            var outputPart = outTxt.GetString();
            if (!string.IsNullOrEmpty(outputPart))
            {
                // The first output fragment resets the start time, so LatencyMs measures from the
                // first translated text.
                if (_outputTranscript.Length == 0)
                    _currentTurnStartedAt = DateTimeOffset.UtcNow;
                _outputTranscript.Append(outputPart);
                transcriptReceived = true;
            }
        }

        // Both the camelCase and the snake_case field names are accepted.
        var turnComplete =
            (sc.TryGetProperty("turnComplete", out var tc) && tc.ValueKind == JsonValueKind.True) ||
            (sc.TryGetProperty("turn_complete", out var tc2) && tc2.ValueKind == JsonValueKind.True);

        // The full accumulated text is used, not the latest fragment; en gets the input transcript
        // and vi the output.
        var assistantPart = _outputTranscript.ToString().Trim();
        var englishFinal = _inputTranscript.ToString().Trim();

        if (transcriptReceived && !string.IsNullOrWhiteSpace(assistantPart))
        {
            CancelClearSubtitleTimer();
            _assistantTextSinceTurnStart = true;
            var broadcastPartial = SubtitleBroadcastMessage.Subtitle(
                Interlocked.Increment(ref _subtitleGeneration),
                speaker: null,
                en: englishFinal,
                vi: assistantPart,
                source: "gemini-live-audio");
            OnSubtitleReady?.Invoke(broadcastPartial);
            var subtitleBroadcaster = _subtitleBroadcaster;
            if (subtitleBroadcaster is not null && subtitleBroadcaster.IsRunning)
                _ = subtitleBroadcaster.BroadcastSubtitle(broadcastPartial, default);
        }

        // Until the turn completes, the accumulators keep growing and later messages extend the
        // same subtitle.
        if (!turnComplete)
            return;

        if (!string.IsNullOrWhiteSpace(assistantPart))
        {
            // Floored at 1 ms. Example: if the first output fragment came 1,200 ms before
            // turnComplete, LatencyMs is 1200.
            var totalMs = Math.Max(1d, (DateTimeOffset.UtcNow - _currentTurnStartedAt).TotalMilliseconds);
            var finishedIn = string.IsNullOrWhiteSpace(englishFinal) ? "(no transcript)" : englishFinal;
            // Memory records are skipped when there is no input transcript or when IsShortTitle
            // flags the input.
            if (!string.IsNullOrWhiteSpace(englishFinal) && !TranslationMemoryStore.IsShortTitle(_gameId, englishFinal))
                _memoryStore?.StoreRecord(_gameId, englishFinal, assistantPart, "live:" + Options.Model, null);

            OnTranslationLogged?.Invoke(new TranslationLogEntry(
                DateTimeOffset.Now,
                finishedIn,
                assistantPart,
                "gemini-live-audio",
                "Gemini Live (Native)",
                _options.Model,
                LatencyMs: totalMs));
        }

        // The clear is tied to the current generation, so any later partial subtitle makes it a
        // no-op.
        if (_assistantTextSinceTurnStart || !string.IsNullOrWhiteSpace(assistantPart))
            DeferClearSubtitleAfterSilence(Volatile.Read(ref _subtitleGeneration));

        // Resets the turn even when nothing was emitted, so fragments never leak into the next
        // turn.
        _assistantTextSinceTurnStart = false;
        _inputTranscript.Clear();
        _outputTranscript.Clear();
    }

    private void CancelClearSubtitleTimer()
    {
        // Exchanging to null first means two callers cannot cancel and dispose the same source.
        var old = Interlocked.Exchange(ref _clearSubtitleCts, null);
        if (old is null) return;
        try { old.Cancel(); }
        catch { }
        old.Dispose();
    }

    /// <summary>
    /// The clear waits for the remaining estimated playback, clamped to 0–10 s, plus
    /// SubtitleAutoClearDelay. Example: playback ends 2.5 s after turn end and the delay is 3 s, so
    /// the clear fires 5.5 s later unless a newer subtitle or StopAsync cancels it. A zero or
    /// negative delay disables clearing.
    /// </summary>
    private void DeferClearSubtitleAfterSilence(ulong broadcastGeneration)
    {
        CancelClearSubtitleTimer();
        if (Options.SubtitleAutoClearDelay <= TimeSpan.Zero)
            return;

        var lifetimeCts = _cts;
        // Linked to the session so StopAsync cancels the pending clear; with no live session, a
        // standalone source is used.
        var cts = lifetimeCts is not null && !lifetimeCts.IsCancellationRequested
            ? CancellationTokenSource.CreateLinkedTokenSource(lifetimeCts.Token)
            : new CancellationTokenSource();
        // Catches a timer installed by another caller between the cancel above and this exchange.
        var oldTimer = Interlocked.Exchange(ref _clearSubtitleCts, cts);
        if (oldTimer is not null)
        {
            try { oldTimer.Cancel(); }
            catch { }
            oldTimer.Dispose();
        }

        var turnEndNow = DateTime.UtcNow.Ticks;
        var playbackEnd = Interlocked.Read(ref _outputPlaybackSuppressUntilTicks);
        var playbackWaitMs = playbackEnd > turnEndNow
            ? Math.Clamp((playbackEnd - turnEndNow) / TimeSpan.TicksPerMillisecond, 0L, 10_000L)
            : 0L;
        var delay = TimeSpan.FromMilliseconds(playbackWaitMs) + Options.SubtitleAutoClearDelay;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                if (token.IsCancellationRequested)
                    return;
                // A newer partial subtitle raised the generation, so this clear would wipe text
                // that is still current.
                if (Volatile.Read(ref _subtitleGeneration) != broadcastGeneration)
                    return;

                var clearMsg = SubtitleBroadcastMessage.Clear(broadcastGeneration);
                OnSubtitleReady?.Invoke(clearMsg);
                var subtitleBroadcaster = _subtitleBroadcaster;
                if (subtitleBroadcaster is not null && subtitleBroadcaster.IsRunning)
                    await subtitleBroadcaster.BroadcastSubtitle(clearMsg, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Adds the "models/" prefix when missing. Native-audio models get a translationConfig (target
    /// code defaulting to "en", no echo of the target language); other models get a prebuilt voice
    /// and automatic activity detection with 700 ms of silence and 150 ms of prefix padding. Both
    /// shapes request audio output and turn on the input and output transcription that
    /// HandleServerMessage reads.
    /// </summary>
    public static string BuildSetupMessage(GeminiLiveAudioOptions options)
    {
        var model = options.Model.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
            ? options.Model
            : "models/" + options.Model;

        // Tested on the raw model name; Contains matches whether or not the prefix is present.
        if (IsNativeAudioModel(options.Model))
        {
            var transcriberInstruction = $"You are a live stream subtitle transcriber. The audio contains {options.SourceLanguage} speech. Return ONLY the {options.TargetLanguage} translation as subtitle text. No explanations, no prefixes, no extra commentary.";

            var setup = new
            {
                setup = new
                {
                    model = model,
                    generationConfig = new
                    {
                        responseModalities = new[] { "AUDIO" },
                        translationConfig = new
                        {
                            targetLanguageCode = string.IsNullOrWhiteSpace(options.TargetLanguageCode)
                                ? "en"
                                : options.TargetLanguageCode.Trim(),
                            echoTargetLanguage = false
                        }
                    },
                    realtimeInputConfig = new
                    {
                        activityHandling = "NO_INTERRUPTION"
                    },
                    systemInstruction = new
                    {
                        parts = new[] { new { text = transcriberInstruction } }
                    },
                    inputAudioTranscription = new { },
                    outputAudioTranscription = new { }
                }
            };

            // With default options, System.Text.Json writes the anonymous property names as
            // written, so the camelCase names here are the wire names.
            return JsonSerializer.Serialize(setup);
        }

        var translatorInstruction = "You are a live stream subtitle translator."
            + $" The audio contains {options.SourceLanguage} speech. Translate it to {options.TargetLanguage} only. Output ONLY the translated text, no explanations."
            + $" Use plain, neutral {options.TargetLanguage} practical vocabulary; do not use slang, Southern idioms, or regionally colorful transcreation. Never replace literal words with a different culturally rich phrase. Preserve exact semantic meaning, the speaker's stance, tone, and hesitation.";

        var audioSetup = new
        {
            setup = new
            {
                model = model,
                generationConfig = new
                {
                    responseModalities = new[] { "AUDIO" },
                    speechConfig = new
                    {
                        voiceConfig = new
                        {
                            prebuiltVoiceConfig = new
                            {
                                voiceName = string.IsNullOrWhiteSpace(options.VoiceName) ? "Puck" : options.VoiceName.Trim()
                            }
                        }
                    }
                },
                realtimeInputConfig = new
                {
                    activityHandling = "NO_INTERRUPTION",
                    automaticActivityDetection = new
                    {
                        disabled = false,
                        silenceDurationMs = 700,
                        prefixPaddingMs = 150
                    }
                },
                systemInstruction = new
                {
                    parts = new[] { new { text = translatorInstruction } }
                },
                inputAudioTranscription = new { },
                outputAudioTranscription = new { }
            }
        };

        return JsonSerializer.Serialize(audioSetup);
    }

    /// <summary>
    /// Dictionaries give the snake_case keys. The mime type always declares 16000 Hz, so callers
    /// must pass 16 kHz mono PCM16.
    /// </summary>
    public static string BuildAudioMessage(ReadOnlySpan<byte> pcm16Mono16k)
    {
        var data = Convert.ToBase64String(pcm16Mono16k, Base64FormattingOptions.None);
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["realtime_input"] = new Dictionary<string, object>
            {
                ["audio"] = new Dictionary<string, string>
                {
                    ["mime_type"] = "audio/pcm;rate=16000",
                    ["data"] = data
                }
            }
        });
    }

    public static string BuildActivityEndMessage()
    {
        // Tells the server that the speaker has stopped; OnAudioChunkReady sends it after a run of
        // quiet chunks.
        return "{\"realtime_input\":{\"activity_end\":{}}}";
    }

    /// <summary>
    /// Chunks are dropped while echo suppression is active or before setup. Quiet chunks are still
    /// streamed. After speech, the first five quiet chunks raise the counter from 0 to 5, and the
    /// sixth consecutive quiet chunk sends activity_end and resets the gate. A loud chunk at any
    /// point resets the count.
    /// </summary>
    private void OnAudioChunkReady(byte[] pcm16Mono16k)
    {
        if (IsInputSuppressed)
            return;

        var socket = _webSocket;
        var cts = _cts;
        if (!_setupComplete || socket is null)
            return;
        if (socket.State != WebSocketState.Open || cts is null || cts.IsCancellationRequested)
            return;

        var rms = ComputeRms(pcm16Mono16k);
        if (rms >= Options.SilenceGateRms)
        {
            _speechActive = true;
            _silentChunkCount = 0;
            if (Interlocked.Exchange(ref _firstAudioSendLogged, 1) == 0)
                OnStatusMessage?.Invoke($"Streaming microphone speech to Gemini: rms={rms:F4}, model={Options.Model}...");
            _ = SendLockedAsync(socket, BuildAudioMessage(pcm16Mono16k), cts.Token);
            return;
        }

        _ = SendLockedAsync(socket, BuildAudioMessage(pcm16Mono16k), cts.Token);
        if (!_speechActive)
            return;

        if (_silentChunkCount >= 5)
        {
            _speechActive = false;
            _silentChunkCount = 0;
            _ = SendLockedAsync(socket, BuildActivityEndMessage(), cts.Token);
            return;
        }

        _silentChunkCount++;
    }

    public static bool IsNativeAudioModel(string modelName)
    {
        // Case-insensitive substring test against GeminiLiveModelNames.NativeAudioDefault.
        return modelName.Contains(GeminiLiveModelNames.NativeAudioDefault, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the digit run after "rate=". Example: "audio/pcm;rate=24000" gives 24000. An empty
    /// run, a parse failure, or a value outside 8000–96000 (such as "rate=4000") returns the
    /// fallback.
    /// </summary>
    public static int ParseSampleRate(string mimeType, int fallbackRate = 24000)
    {
        if (string.IsNullOrWhiteSpace(mimeType)) return fallbackRate;
        var idx = mimeType.IndexOf("rate=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return fallbackRate;
        var start = idx + 5;
        var end = start;
        while (end < mimeType.Length && char.IsDigit(mimeType[end])) end++;
        if (end > start && int.TryParse(mimeType.AsSpan(start, end - start), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rate) && rate >= 8000 && rate <= 96000)
            return rate;
        return fallbackRate;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static double ComputeRms(ReadOnlySpan<byte> pcm16)
    {
        // An odd trailing byte is ignored; zero samples give an RMS of 0.
        var sampleCount = pcm16.Length / 2;
        if (sampleCount == 0) return 0;

        double sumSquares = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            // Little-endian signed 16-bit, scaled into [-1, 1). Example: bytes 0x00, 0x40 give
            // 16384, which is 0.5. A full-scale sine wave yields an RMS of about 0.707.
            var sample = (short)(pcm16[i * 2] | pcm16[i * 2 + 1] << 8) / 32768d;
            sumSquares += sample * sample;
        }

        return Math.Sqrt(sumSquares / sampleCount);
    }

    /// <summary>
    /// Stops the session and releases the send lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The session and its token are stopped before the semaphore that the send calls use is
        // disposed.
        await StopAsync().ConfigureAwait(false);
        _sendLock.Dispose();
    }
}
