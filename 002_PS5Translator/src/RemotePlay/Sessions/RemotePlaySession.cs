/*
 * Wraps one native Remote Play session handle and exposes it as a frame source with controller
 * input, display control and connection diagnostics. Native calls go to ConsoleDiscovery, or to
 * the injected IWatchdogMonitor for some of them when one is supplied. StartAsync opens the
 * session and starts a background pump. The pump polls connection info, requests keyframes when
 * video stalls, raises PIN and status events, and closes and reopens the session under a retry
 * classification. Every public call reads _session under the read side of _sync, and only
 * CloseSession takes the write side, so no call sees a handle while it is being freed. Raw native
 * timestamps are rebased with _epochOffset so that values handed out keep rising across
 * reconnects.
 */
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.RemotePlay;

namespace RemotePlay.Sessions;

/// <summary>
/// PS5 Remote Play video session backed by the native Remote Play bridge.
/// </summary>
public sealed partial class RemotePlaySession : IFrameSource, IAsyncDisposable
{
    /// <summary>
    /// Room for a 3840x2160 frame at 4 bytes per pixel (33,177,600 bytes); frame buffers are
    /// replaced with this size when a native read reports -2.
    /// </summary>
    private const int MaxFrameBufferBytes = 3840 * 2160 * 4;
    /// <summary>
    /// Appears only as the denominator in the wake-retry status text; whether retrying stops is
    /// decided by ClassifyProbeReply's shouldRetry in the pump.
    /// </summary>
    private const int MaxWakeRetryAttempts = 7;

    /// <summary>
    /// Immutable connection settings; size, codec, watchdog timings and the AutoReconnect policy
    /// are all read from here.
    /// </summary>
    private readonly Ps5SessionOptions _options;
    /// <summary>
    /// When set, lifecycle, keyframe, PIN, connection-info and reconnect-delay calls go through it,
    /// and its clock drives UtcNow; window, input and full-frame reads still call ConsoleDiscovery
    /// directly.
    /// </summary>
    private readonly IWatchdogMonitor? _nativeAdapter;
    /// <summary>
    /// Gates the host-memory calls ForgetHost, IsHostRecentlySeen and MarkHostSeen on
    /// ConsoleDiscovery.
    /// </summary>
    private readonly bool _isManagedNativeBridgeEnabled;
    /// <summary>
    /// Guards _session: readers take the read lock for each native call, and CloseSession takes the
    /// write lock, so a handle is never freed under an in-flight call. NoRecursion means no method
    /// may call another lock-taking method while holding it.
    /// </summary>
    private readonly ReaderWriterLockSlim _sync = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Several readers can hold the read lock at once, so this serializes use of _raw, the two crop
    /// buffers and the last-hash fields.
    /// </summary>
    private readonly object _frameCopyLock = new();
    /// <summary>
    /// Used by PublishState to decide whether a controller state counts as the menu combo.
    /// </summary>
    private readonly RateGate _stateValidationTracker = new RateGate(null, null);
    /// <summary>
    /// Protects _lastSentState and _hasSentState against concurrent PublishState calls.
    /// </summary>
    private readonly object _stateSendLock = new();
    /// <summary>
    /// Two region buffers used alternately. A returned snapshot keeps a reference to one of them,
    /// so the next region capture writes into the other one instead of overwriting it.
    /// </summary>
    private readonly byte[][] _nativeFrameBuffers = [Array.Empty<byte>(), Array.Empty<byte>()];
    /// <summary>
    /// Index (0 or 1) of the buffer the next region capture will fill; flipped with ^= 1 after each
    /// returned region.
    /// </summary>
    private int _nativeFrameBufferIndex;
    /// <summary>
    /// Starts at MinValue so the pump's first stall check is not held back by the 2.5 s keyframe
    /// throttle.
    /// </summary>
    private DateTimeOffset _lastKeyframeRequestUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Native session handle; zero means no session is open, and every public call checks this
    /// before touching native code.
    /// </summary>
    private nint _session;
    /// <summary>
    /// Staging buffer for full-frame reads. It is sized in the constructor and permanently replaced
    /// with MaxFrameBufferBytes the first time a read reports -2.
    /// </summary>
    private byte[] _raw;
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    /// <summary>
    /// Volatile because the pump, StartAsync, StopAsync and ReconnectAsync read and write it from
    /// different threads.
    /// </summary>
    private volatile bool _isPumpRunning;
    private volatile bool _hasReceivedConnection;
    private GamepadState _lastSentState;
    private bool _hasSentState;
    /// <summary>
    /// Added to raw native timestamps and subtracted from caller frame ids. Each CloseSession adds
    /// the last raw timestamp plus 1: last raw 5,000 with offset 0 gives offset 5,001, so a new
    /// session's raw 10 is reported as 5,011.
    /// </summary>
    private ulong _epochOffset;
    /// <summary>
    /// Highest raw timestamp seen in the current session; only ever raised, and reset to 0 when the
    /// session closes.
    /// </summary>
    private ulong _lastValidRawTimestampNs;
    private string _consolePin;
    /// <summary>
    /// Hash and bounds of the last returned region, shared by both region paths; an identical pair
    /// makes the capture return null.
    /// </summary>
    private ulong _lastNativeFrameHash;
    private PixelRect _lastNativeOcrBounds;
    /// <summary>
    /// Last known source frame size, used to predict the pixel crop before the native crop read
    /// reports the real size.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    /// <summary>
    /// Set by AttachWindow and cleared by DetachWindow.
    /// </summary>
    private nint _cachedWindowHandle;
    /// <summary>
    /// Normalized quality level kept so AttachWindow can reapply it after a successful attach.
    /// </summary>
    private int _qualityLevel = 1;

    /// <summary>
    /// All timing in this class follows this clock, which comes from the adapter when one is
    /// present.
    /// </summary>
    private DateTimeOffset UtcNow => _nativeAdapter?.UtcNow ?? DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public string SourceName => _options.HeadlessTvCompanion
        ? "PS5 Remote HTTPS Bridge (" + _options.HostIp + ")"
        : $"PS5 Remote Play {_options.Width}x{_options.Height} ({_options.HostIp})";

    /// <summary>True if the background watchdog loop is active.</summary>
    public bool IsRunning => _isPumpRunning;

    /// <summary>True when the session runs as a headless companion without window drawing.</summary>
    public bool IsHeadlessTvCompanion => _options.HeadlessTvCompanion;

    /// <summary>Configured Remote Play output width.</summary>
    public int ConfiguredWidth => _options.Width;

    /// <summary>Configured Remote Play output height.</summary>
    public int ConfiguredHeight => _options.Height;

    /// <summary>Configured Remote Play maximum FPS.</summary>
    public int ConfiguredMaxFps => _options.MaxFps;

    /// <summary>Configured Remote Play bitrate in kbps.</summary>
    public int ConfiguredBitrateKbps => _options.BitrateKbps;

    /// <summary>Configured PS5 Remote Play video codec profile.</summary>
    public Ps5VideoCodec ConfiguredCodec => _options.IsPs5 ? _options.Codec : Ps5VideoCodec.Unknown;

    /// <summary>True when automatic quality downgrade is enabled.</summary>
    public bool ConfiguredAutoDowngrade => _options.AutoDowngrade;

    /// <summary>True when an FEC recovery failure should request an immediate keyframe.</summary>
    public bool ConfiguredEnableIdrOnFecFailure => _options.EnableIdrOnFecFailure;

    /// <summary>
    /// True while the native session reports an active connection.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>True when the session has exhausted its reconnect policy.</summary>
    public bool IsFatalDisconnected { get; private set; }

    /// <summary>Last fatal disconnect detail.</summary>
    public string? LastFatalDisconnectMessage { get; private set; }

    /// <summary>Latest bridge lifecycle, handshake, or connection failure detail.</summary>
    public string LastStatusMessage { get; private set; } = "PS5 Remote Play bridge is idle.";

    /// <summary>Fires when the controller menu combo is detected.</summary>
    public event Action? OnL3R3MenuComboPressed;

    /// <summary>Fires when bridge status, reconnect, or fatal connection detail changes for diagnostics.</summary>
    public event Action<string, bool>? OnStatusChanged;

    /// <summary>Fires when the console requests PSN registration or console PIN entry.</summary>
    public event Action<bool>? OnPinRequested;

    /// <summary>Fires once when the session exhausts reconnect retries.</summary>
    public event Action<string>? OnFatalDisconnected;

    /// <summary>
    /// Public entry point: no adapter, so native calls go straight to ConsoleDiscovery and the
    /// host-memory calls are enabled.
    /// </summary>
    public RemotePlaySession(Ps5SessionOptions options)
        : this(options, nativeAdapter: null, isManagedNativeBridgeEnabled: true)
    {
    }

    internal RemotePlaySession(
        Ps5SessionOptions options,
        IWatchdogMonitor? nativeAdapter,
        bool? isManagedNativeBridgeEnabled = null)
    {
        _options = options;
        _nativeAdapter = nativeAdapter;
        // Unless stated explicitly, the host-memory calls are enabled only when there is no
        // adapter.
        _isManagedNativeBridgeEnabled = isManagedNativeBridgeEnabled ?? nativeAdapter is null;
        _consolePin = options.ConsolePin;
        // Floors of 320x180 for the size used to predict region crops; they are replaced by the
        // real source size after the first native crop read.
        _lastWidth = Math.Max(320, options.Width);
        _lastHeight = Math.Max(180, options.Height);
        // Staging holds at least 1920x1080x4 = 8,294,400 bytes; with 3840x2160 options it is
        // 33,177,600.
        _raw = new byte[Math.Max(1920, options.Width) * Math.Max(1080, options.Height) * 4];
    }

    /// <summary>
    /// Validates the pairing keys, opens the native session and starts the watchdog loop.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Both pairing keys must be exactly 16 bytes, and a morning key made only of zero bytes is
        // rejected.
        if (_options.RegistKey.Length != 16 || _options.MorningKey.Length != 16 || !_options.MorningKey.Any(b => b != 0))
        {
            throw new InvalidOperationException("PSN Registration Key or Remote Play Morning Key is missing or invalid. Please pair your console first.");
        }
        if (string.IsNullOrWhiteSpace(_options.HostIp))
        {
            throw new InvalidOperationException("PS5 IP Address is empty or invalid. Please enter a valid PS5 IP address.");
        }
        string nativeLibraryPath;
        // Probes for the native library through the adapter or ConsoleDiscovery; the out path
        // fills the exception message when the probe fails.
        if (!(_nativeAdapter is not null
            ? _nativeAdapter.TryReadLabel(out nativeLibraryPath)
            : ConsoleDiscovery.TryGetBridgeStatus(out nativeLibraryPath)))
        {
            throw new DllNotFoundException($"PS5 SolvoVio native session library was not found: {nativeLibraryPath}. Build SolvoVio.Vision/native/remote_play_video_bridge first.");
        }
        // Fatal state is cleared before the running check, so calling StartAsync on a session that
        // is already running still clears an earlier fatal flag.
        IsFatalDisconnected = false;
        LastFatalDisconnectMessage = null;

        // Repeat calls do nothing, so a second pump or a second native session is never created.
        if (_isPumpRunning) return Task.CompletedTask;
        // The session is opened before the running flag is set; if OpenSession throws, no pump is
        // started and the flag stays false.
        OpenSession();
        _isPumpRunning = true;

        _pumpCts = new CancellationTokenSource();
        // The pump runs on the thread pool. StartAsync returns at once, without waiting for the
        // console to connect.
        _pumpTask = Task.Run(() => PumpLoopAsync(_pumpCts.Token));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Lock-free raise to the maximum. With current 100, a raw value of 90 returns at once; 120
    /// attempts the swap; if another thread stored 130 meanwhile, the loop sees 130 and returns,
    /// because 120 &lt;= 130.
    /// </summary>
    private void MonotonicRaiseOverlayTimestamp(ulong raw)
    {
        var current = Volatile.Read(in _lastValidRawTimestampNs);
        while (true)
        {
            if (raw <= current) return;
            var observed = Interlocked.CompareExchange(ref _lastValidRawTimestampNs, raw, current);
            if (observed == current) return;
            current = observed;
        }
    }

    private void CloseSession()
    {
        nint closingSession;
        // The write lock waits until every reader has left, so no native call can run while the
        // handle is detached and freed.
        _sync.EnterWriteLock();
        try
        {
            closingSession = _session;
            // The field is cleared before the native free, so any later reader sees zero rather
            // than a freed handle.
            _session = nint.Zero;
            if (closingSession != nint.Zero && _nativeAdapter is null)
            {
                ConsoleDiscovery.DetachRenderer(closingSession);
                ConsoleDiscovery.FreeSession(closingSession);
            }
            else if (_nativeAdapter is not null && closingSession != nint.Zero)
            {
                _nativeAdapter.CloseHandle(closingSession);
                _nativeAdapter.ResetHandle(closingSession);
            }
            // Rebases the epoch past every timestamp issued so far; see the worked example on
            // _epochOffset.
            _epochOffset += Volatile.Read(in _lastValidRawTimestampNs) + 1;
            _lastValidRawTimestampNs = 0;
            IsConnected = false;
        }
        finally
        {
            _sync.ExitWriteLock();
        }
    }

    /// <summary>
    /// Asks the active session for a fresh keyframe and records the request time.
    /// </summary>
    public void SendKeepAlive()
    {
        // A read lock is enough because only the handle is read. The request time it stores
        // throttles the pump's stall keyframes to one per 2.5 s.
        _sync.EnterReadLock();
        try
        {
            if (_session == nint.Zero) return;
            if (_nativeAdapter is not null)
            {
                _nativeAdapter.ArmWatchdog(_session);
            }
            else
            {
                ConsoleDiscovery.RequestKeyframe(_session);
            }
            _lastKeyframeRequestUtc = UtcNow;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Updates the console PIN and forwards it to the active session.
    /// </summary>
    public void SetConsolePin(string pin)
    {
        // Stored even when there is no session. It is forwarded, trimmed, only when a session
        // exists and the PIN is not blank.
        _consolePin = pin;

        _sync.EnterReadLock();
        try
        {
            if (_session != IntPtr.Zero && !string.IsNullOrWhiteSpace(pin))
            {
                var cleanPin = pin.Trim();
                if (_nativeAdapter is not null)
                {
                    _nativeAdapter.SetLabel(_session, cleanPin);
                }
                else
                {
                    ConsoleDiscovery.SetPin(_session, cleanPin);
                }
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Reads the native connection info and its status detail.
    /// </summary>
    public unsafe bool TryGetConnectionInfo(out TimingSnapshot info, out string detail)
    {
        // Outputs are defaulted first, so a false return leaves info at default and detail empty.
        info = default;
        detail = string.Empty;
        _sync.EnterReadLock();
        try
        {
            if (_session == nint.Zero) return false;

            if (_nativeAdapter is not null)
            {
                return _nativeAdapter.TryQuery(_session, out info, out detail);
            }

            // A nonzero native result means failure; on success the detail text is read as
            // null-terminated UTF-8 from Samples, up to 256 bytes.
            if (ConsoleDiscovery.GetConnectionInfo(_session, out TimingSnapshot snapshot) != 0)
            {
                return false;
            }
            info = snapshot;
            detail = ConsoleDiscovery.ReadNullTerminatedUtf8(snapshot.Samples, 256);
            return true;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Polls for a decoded frame until one arrives, the timeout elapses or the token is cancelled.
    /// </summary>
    public async Task<FrameSnapshot?> WaitForFrameAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var keyframeRequested = false;
        // Polls every 80 ms, or at the adapter's own delay clamped to 5–80 ms.
        var pollDelayMs = _nativeAdapter is not null ? Math.Clamp(_nativeAdapter.WatchdogPollDelayMs, 5, 80) : 80;
        var deadline = UtcNow + timeout;
        while (UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var frame = await CaptureFrameAsync(0, ct);
            if (frame is not null)
            {
                return frame;
            }
            // A sequence value of 4 with auto-reconnect off is treated as terminal, and the mapped
            // error message is thrown instead of waiting for the deadline.
            if (TryGetConnectionInfo(out var info, out var detail) && info.Sequence == 4 && !_options.AutoReconnect)
            {
                throw new InvalidOperationException(ConsoleDiscovery.MapErrorMessage(info.Version, detail));
            }
            // The remaining time drops below timeout minus 1.2 s once more than 1.2 s has passed.
            // With a 5 s timeout and a connected session, a single keep-alive is sent after about
            // 1.2 s of empty polls.
            if (!keyframeRequested && IsConnected && deadline - UtcNow < timeout - TimeSpan.FromMilliseconds(1200))
            {
                SendKeepAlive();
                keyframeRequested = true;
            }
            // A cancellation during this delay throws OperationCanceledException from Task.Delay
            // rather than returning null.
            await Task.Delay(pollDelayMs, ct);
        }
        return null;
    }

    /// <summary>
    /// Background watchdog: one status poll per delay, with a branch per RpSessionState. Only the
    /// fatal branch or cancellation ends it. The attempt counter is reset only when a Connecting
    /// poll reports a positive Duration.
    /// </summary>
    private async Task PumpLoopAsync(CancellationToken ct)
    {
        var reconnectAttempts = 0;
        var hasStreamed = false;
        var hasAnnouncedConnection = false;
        var hasRequestedPin = false;
        var lastProgressUtc = UtcNow;
        // Polls once per second unless the adapter supplies its own delay.
        var pollDelayMs = _nativeAdapter?.WatchdogPollDelayMs ?? 1000;

        while (!ct.IsCancellationRequested && _isPumpRunning)
        {
            try
            {
                await Task.Delay(pollDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Polls with no session or a failed query are skipped silently; these include the
            // window while ReconnectAsync has the session closed.
            if (!TryGetConnectionInfo(out var info, out var detail))
            {
                continue;
            }

            var state = (RpSessionState)info.Sequence;
            if (state == RpSessionState.Connecting)
            {
                // This branch treats the session as connected and clears fatal state and the
                // PIN-request latch, so a later PIN request raises the event again.
                IsConnected = true;
                _hasReceivedConnection = true;
                IsFatalDisconnected = false;
                LastFatalDisconnectMessage = null;
                hasRequestedPin = false;
                if (_isManagedNativeBridgeEnabled)
                {
                    ConsoleDiscovery.ForgetHost(_options.HostIp);
                }
                // A positive Duration marks the session as having streamed and resets the
                // reconnect attempt count. Later Closed states see hasStreamed as true, so they
                // are never wake retries.
                if (info.Duration > 0)
                {
                    hasStreamed = true;
                    reconnectAttempts = 0;
                }
                // The connected message is announced once per connection; the flag is cleared
                // again before each reconnect.
                if (!hasAnnouncedConnection)
                {
                    hasAnnouncedConnection = true;
                    LastStatusMessage = _options.HeadlessTvCompanion
                        ? "PS5 Remote HTTPS Bridge connected to " + _options.HostIp + "; keeping the decoder running."
                        : "PS5 Remote Play connected to " + _options.HostIp + "; waiting for video frames.";
                    OnStatusChanged?.Invoke(LastStatusMessage, false);
                }

                var reportedIdleMs = info.Offset;
                var sinceProgressMs = (long)(UtcNow - lastProgressUtc).TotalMilliseconds;
                // A reported Offset of zero or more is taken as the idle time. A negative Offset
                // falls back to the time since the loop started or since the last reconnect,
                // because lastProgressUtc is updated only at those points.
                var idleMs = reportedIdleMs >= 0 ? reportedIdleMs : sinceProgressMs;
                // With IdrWatchdogSeconds = 3, an idle time of 3,200 ms and a last request 3 s
                // ago, a keyframe is requested; if the last request was 1 s ago, it waits.
                if (idleMs >= _options.IdrWatchdogSeconds * 1000L
                    && (UtcNow - _lastKeyframeRequestUtc).TotalMilliseconds >= 2500)
                {
                    SendKeepAlive();
                    LastStatusMessage = $"No video progress for {idleMs / 1000d:F1}s; requested a fresh keyframe.";
                    OnStatusChanged?.Invoke(LastStatusMessage, false);
                }

                // Reconnects only with AutoReconnect on and an idle time of at least
                // ReconnectWatchdogSeconds; otherwise the loop keeps polling.
                if (!_options.AutoReconnect || idleMs < _options.ReconnectWatchdogSeconds * 1000L)
                {
                    continue;
                }

                hasAnnouncedConnection = false;
                LastStatusMessage = $"No video for {_options.ReconnectWatchdogSeconds}s; reconnecting PS5 Remote Play.";
                OnStatusChanged?.Invoke(LastStatusMessage, true);
                // Passes the incremented attempt as connectionId and 5 as attemptCount, which
                // ComputeParallelism turns into the delay.
                await ReconnectAsync(++reconnectAttempts, 5, ct);
                lastProgressUtc = UtcNow;
                continue;
            }

            // Paused is reported as a registration request and Streaming as a PIN request. Each is
            // raised once until a Connecting poll clears the latch, so repeated polls do not flood
            // OnPinRequested.
            if (state is RpSessionState.Paused or RpSessionState.Streaming)
            {
                if (hasRequestedPin)
                {
                    continue;
                }
                hasRequestedPin = true;
                var isRegistration = state == RpSessionState.Paused;
                LastStatusMessage = isRegistration
                    ? "PS5 requests PSN registration. Please pair your console again."
                    : "PS5 requests the console PIN. Enter the PIN shown on your TV.";
                OnStatusChanged?.Invoke(LastStatusMessage, true);
                OnPinRequested?.Invoke(isRegistration);
                continue;
            }

            // Closed: the outcome comes from ClassifyProbeReply, using the error code, the detail
            // text, the attempt count and whether the host was seen recently.
            if (state == RpSessionState.Closed)
            {
                IsConnected = false;
                hasAnnouncedConnection = false;
                var message = ConsoleDiscovery.MapErrorMessage(info.Version, detail);
                LastStatusMessage = message;
                var wasRecentlySeen = _isManagedNativeBridgeEnabled && ConsoleDiscovery.IsHostRecentlySeen(_options.HostIp, UtcNow);
                var (shouldRetry, retryDelaySeconds) = ConsoleDiscovery.ClassifyProbeReply(
                    _options.AutoReconnect, hasStreamed, info.Version, detail, reconnectAttempts, wasRecentlySeen);
                if (!shouldRetry)
                {
                    // Fatal path: the running flag is cleared and the session closed before the
                    // events fire, so handlers see a stopped session. The return ends the pump
                    // task.
                    IsFatalDisconnected = true;
                    LastFatalDisconnectMessage = message;
                    _isPumpRunning = false;
                    CloseSession();
                    OnStatusChanged?.Invoke(message, true);
                    OnFatalDisconnected?.Invoke(message);
                    return;
                }

                // A wake retry needs no streaming yet in this run, a recently seen host, and
                // either version 4 or 11 or a detail text containing "standby" in any case.
                var isWakeRetry = !hasStreamed && wasRecentlySeen
                    && (info.Version is 4 or 11 || detail.Contains("standby", StringComparison.OrdinalIgnoreCase));
                var attempt = ++reconnectAttempts;
                if (isWakeRetry)
                {
                    var wakeMessage = $"PS5 is waking up; retrying in {retryDelaySeconds}s (attempt {attempt}/{MaxWakeRetryAttempts})...";
                    // Wake retries clamp retryDelaySeconds to 1–10 s and publish the custom wake
                    // message through ReconnectAsync's own status event.
                    await ReconnectAsync(attempt, retryDelaySeconds, ct, true, wakeMessage);
                }
                else
                {
                    OnStatusChanged?.Invoke(message, true);
                    await ReconnectAsync(attempt, retryDelaySeconds, ct);
                }
                lastProgressUtc = UtcNow;
                continue;
            }

            // States other than Connecting, Paused, Streaming, Closed and Idle are ignored.
            if (state != RpSessionState.Idle)
            {
                continue;
            }

            var waitingMs = (long)(UtcNow - lastProgressUtc).TotalMilliseconds;
            // Idle: retries after 15 s without progress, counted from loop start or the last
            // reconnect.
            if (!_options.AutoReconnect || waitingMs < 15000)
            {
                continue;
            }

            LastStatusMessage = "PS5 Remote Play did not connect in time; retrying.";
            OnStatusChanged?.Invoke(LastStatusMessage, true);
            await ReconnectAsync(++reconnectAttempts, 4, ct);
            lastProgressUtc = UtcNow;
        }
    }

    private async Task ReconnectAsync(
        int connectionId,
        int attemptCount,
        CancellationToken cancellation,
        bool useClampedDelay = false,
        string? customStatusMessage = null)
    {
        // The session is closed before the delay, so frame readers get zero-handle results until
        // the new session opens.
        CloseSession();
        // The clamped path turns attemptCount directly into seconds, so 0 becomes 1 and 25 becomes
        // 10; otherwise ComputeParallelism derives the delay.
        var delaySeconds = useClampedDelay
            ? Math.Clamp(attemptCount, 1, 10)
            : ConsoleDiscovery.ComputeParallelism(connectionId, attemptCount);
        LastStatusMessage = !string.IsNullOrWhiteSpace(customStatusMessage)
            ? customStatusMessage
            : $"Reconnecting PS5 Remote Play on {_options.HostIp} in {delaySeconds}s (attempt {connectionId})...";
        OnStatusChanged?.Invoke(LastStatusMessage, false);

        try
        {
            if (_nativeAdapter is not null)
            {
                await _nativeAdapter.WaitForPollAsync(delaySeconds, cancellation);
            }
            else
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellation);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay returns without reopening, leaving the session closed.
            return;
        }
        // StopAsync clears the running flag before it cancels, so a stop during the delay also
        // prevents reopening.
        if (!_isPumpRunning || cancellation.IsCancellationRequested)
        {
            return;
        }
        try
        {
            // Open failures are reported through status instead of being thrown, so the pump loop
            // keeps running.
            OpenSession();
        }
        catch (Exception ex)
        {
            LastStatusMessage = "PS5 Remote Play could not negotiate: " + ex.Message;
            OnStatusChanged?.Invoke(LastStatusMessage, true);
        }
    }

    /// <summary>
    /// Binds the native renderer to the given window and forces a fresh keyframe.
    /// </summary>
    public int AttachWindow(nint targetHwnd)
    {
        // The handle is cached even when no attach happens.
        _cachedWindowHandle = targetHwnd;
        _sync.EnterReadLock();
        try
        {
            // Returns -1 with no session or in headless mode. This call always uses
            // ConsoleDiscovery, even when an adapter is set.
            if (_session != IntPtr.Zero && !_options.HeadlessTvCompanion)
            {
                var result = ConsoleDiscovery.AttachWindow(_session, targetHwnd);
                // Only a zero result counts as attached, and only then is the stored quality level
                // reapplied.
                if (result == 0)
                {
                    ConsoleDiscovery.SetQualityLevel(_session, _qualityLevel);
                }
                return result;
            }
            return -1;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Releases the native renderer's window binding.
    /// </summary>
    public void DetachWindow()
    {
        _cachedWindowHandle = IntPtr.Zero;
        _sync.EnterReadLock();
        try
        {
            // Skipped with no session or in headless mode; the cached handle is cleared either
            // way.
            if (_session != IntPtr.Zero && !_options.HeadlessTvCompanion)
            {
                ConsoleDiscovery.DetachRenderer(_session);
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Updates the native window client width and height.
    /// </summary>
    public void SetDisplaySize(int width, int height)
    {
        _sync.EnterReadLock();
        try
        {
            // Passes the size straight to ConsoleDiscovery, and only with an open, non-headless
            // session.
            if (_session != IntPtr.Zero && !_options.HeadlessTvCompanion)
            {
                ConsoleDiscovery.SetWindowSize(_session, width, height);
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Maps and applies the requested quality level to the active session.
    /// </summary>
    public void SetQualityLevel(int quality)
    {
        // The normalized level is stored first, so a later AttachWindow applies it even if no
        // session exists now.
        var level = BitrateMapper.NormalizeSharpness(quality);
        _qualityLevel = level;
        _sync.EnterReadLock();
        try
        {
            // Not forwarded when an adapter is set or in headless mode.
            if (_session != IntPtr.Zero && !_options.HeadlessTvCompanion && _nativeAdapter is null)
            {
                ConsoleDiscovery.SetQualityLevel(_session, level);
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Reads the latest native frame timestamp and keyframe flag.
    /// </summary>
    public bool TryGetFrameStats(out ulong timestampNs, out bool isKeyframe, out string detail)
    {
        timestampNs = 0;
        isKeyframe = false;
        detail = string.Empty;
        _sync.EnterReadLock();
        try
        {
            // Always false when an adapter is set; stats come only from ConsoleDiscovery.
            if (_session == IntPtr.Zero || _nativeAdapter is not null)
            {
                return false;
            }
            if (!ConsoleDiscovery.TryGetLatestFrameInfo(_session, out ulong rawTimestampNs, out isKeyframe, out detail))
            {
                return false;
            }
            // A zero raw timestamp still returns true but leaves timestampNs at 0 and the
            // high-water mark unchanged.
            if (rawTimestampNs > 0)
            {
                MonotonicRaiseOverlayTimestamp(rawTimestampNs);
                timestampNs = _epochOffset + rawTimestampNs;
            }
            return true;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Checks the menu combo and sends changed controller state to the active session.
    /// </summary>
    public void PublishState(in GamepadState state, bool detectMenuCombo = true)
    {
        // Combo detection runs before the headless check, so the menu event fires in headless mode
        // too, where no input is sent.
        if (detectMenuCombo && _stateValidationTracker.TryAccept(in state))
        {
            OnL3R3MenuComboPressed?.Invoke();
        }
        if (_options.HeadlessTvCompanion)
        {
            return;
        }
        _sync.EnterReadLock();
        try
        {
            if (_session != IntPtr.Zero)
            {
                lock (_stateSendLock)
                {
                    // Identical consecutive states are dropped. The comparison and the update
                    // happen under one lock, so two racing callers cannot both skip or both record
                    // the same state.
                    if (_hasSentState && state.Equals(_lastSentState))
                    {
                        return;
                    }
                    _lastSentState = state;
                    _hasSentState = true;
                }
                // The send happens outside _stateSendLock but still under the read lock, so the
                // handle cannot be freed mid-call.
                ConsoleDiscovery.SendGamepadState(_session, in state);
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Copies the latest decoded frame into caller memory. Returns 1 on success, -2 when the buffer is too small.
    /// </summary>
    public unsafe int ReadFrameNative(ulong frameId, byte* destination, int stride, nuint capacity, out int width, out int height, out ulong timestampNs)
    {
        width = 0;
        height = 0;
        timestampNs = 0;
        _sync.EnterReadLock();
        try
        {
            if (_session == IntPtr.Zero)
            {
                return 0;
            }
            // A caller frame id at or below the current epoch offset maps to raw id 0.
            var rawFrameId = frameId > _epochOffset ? frameId - _epochOffset : 0;
            var rowStride = stride;
            // The caller's stride is copied, so this call never changes it. Caller memory is never
            // grown here.
            var result = ReadFrameBlock(_session, rawFrameId, destination, capacity, out width, out height, ref rowStride, out var rawTimestampNs);
            if (result == 1 && width > 0 && height > 0)
            {
                MonotonicRaiseOverlayTimestamp(rawTimestampNs);
                timestampNs = _epochOffset + rawTimestampNs;
                return 1;
            }
            // -2 is reported only with a known positive size, so the caller can size its buffer;
            // every other failure becomes 0.
            if (result == -2 && width > 0 && height > 0)
            {
                return -2;
            }
            return 0;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Full-frame capture that completes synchronously. It returns a fresh array of stride*height
    /// bytes, so the snapshot stays valid after _raw is reused or replaced.
    /// </summary>
    public unsafe ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, CancellationToken ct = default)
    {
        _sync.EnterReadLock();
        try
        {
            if (_session == IntPtr.Zero)
            {
                return ValueTask.FromResult<FrameSnapshot?>(null);
            }
            lock (_frameCopyLock)
            {
                var rawFrameId = frameId > _epochOffset ? frameId - _epochOffset : 0;
                var stride = 0;
                fixed (byte* ptr = _raw)
                {
                    var result = ReadFrameBlock(_session, rawFrameId, ptr, (nuint)_raw.Length, out var width, out var height, ref stride, out var rawTimestampNs);
                    // On -2 the staging buffer is replaced with the maximum size and the read
                    // retried once. The larger buffer is kept for later calls.
                    if (result == -2)
                    {
                        // stride is reset to 0 before the retry, just as before the first read.
                        _raw = new byte[MaxFrameBufferBytes];
                        stride = 0;
                        fixed (byte* grown = _raw)
                        {
                            result = ReadFrameBlock(_session, rawFrameId, grown, (nuint)_raw.Length, out width, out height, ref stride, out rawTimestampNs);
                        }
                    }
                    if (result != 1 || width <= 0 || height <= 0)
                    {
                        return ValueTask.FromResult<FrameSnapshot?>(null);
                    }
                    MonotonicRaiseOverlayTimestamp(rawTimestampNs);
                    // Only stride*height bytes are copied, not the whole staging buffer.
                    var length = stride * height;
                    var copy = new byte[length];
                    Buffer.BlockCopy(_raw, 0, copy, 0, length);
                    return ValueTask.FromResult<FrameSnapshot?>(new FrameSnapshot(copy, width, height, stride, _epochOffset + rawTimestampNs, UtcNow, null, 0, 0));
                }
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    public bool TryCaptureFrame(ulong frameId, ref byte[] buffer, out int width, out int height, out int stride, out ulong timestampNs, out bool isKeyframe)
    {
        // Every frame read this way is reported as a keyframe.
        isKeyframe = true;
        return TryReadFrameInto(frameId, ref buffer, out width, out height, out stride, out timestampNs);
    }

    public unsafe bool TryReadFrameInto(ulong frameId, ref byte[] buffer, out int width, out int height, out int stride, out ulong timestampNs)
    {
        width = 0;
        height = 0;
        stride = 0;
        timestampNs = 0;
        _sync.EnterReadLock();
        try
        {
            if (_session == IntPtr.Zero)
            {
                return false;
            }
            // Uses the same floor as the constructor. With 1280x720 options, any buffer smaller
            // than 1920*1080*4 = 8,294,400 bytes is replaced before reading.
            var required = Math.Max(1920, _options.Width) * Math.Max(1080, _options.Height) * 4;
            if (buffer == null || buffer.Length < required)
            {
                buffer = new byte[required];
            }
            var rawFrameId = frameId > _epochOffset ? frameId - _epochOffset : 0;
            int result;
            ulong rawTimestampNs;
            fixed (byte* ptr = buffer)
            {
                result = ReadFrameBlock(_session, rawFrameId, ptr, (nuint)buffer.Length, out width, out height, ref stride, out rawTimestampNs);
            }
            if (result == -2)
            {
                // On -2 the caller's reference is replaced by a maximum-size array, which the
                // caller receives through ref.
                buffer = new byte[MaxFrameBufferBytes];
                stride = 0;
                fixed (byte* grown = buffer)
                {
                    result = ReadFrameBlock(_session, rawFrameId, grown, (nuint)buffer.Length, out width, out height, ref stride, out rawTimestampNs);
                }
            }
            if (result != 1 || width <= 0 || height <= 0)
            {
                return false;
            }
            MonotonicRaiseOverlayTimestamp(rawTimestampNs);
            timestampNs = _epochOffset + rawTimestampNs;
            return true;
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    internal static bool IsTransientStatus(int status)
    {
        // -100 and -1 send the region capture from the native crop path to the full-frame path
        // instead of returning null.
        return status == -100 || status == -1;
    }

    public unsafe ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, NormalizedRect region, CancellationToken ct = default)
    {
        // Empty regions are delegated before the read lock is taken, because the lock does not
        // allow recursion.
        if (region.IsEmpty)
        {
            return CaptureFrameAsync(frameId, ct);
        }
        _sync.EnterReadLock();
        try
        {
            if (_session == IntPtr.Zero)
            {
                return ValueTask.FromResult<FrameSnapshot?>(null);
            }
            lock (_frameCopyLock)
            {
                var rawFrameId = frameId > _epochOffset ? frameId - _epochOffset : 0;
                // The native crop path runs only without an adapter. It predicts the pixel
                // rectangle from the last known source size and reads just that region.
                if (_nativeAdapter is null)
                {
                    var expectedWidth = Math.Max(320, _lastWidth);
                    var expectedHeight = Math.Max(180, _lastHeight);
                    var crop = ToPixelRect(region, expectedWidth, expectedHeight);
                    var cropBufferIndex = _nativeFrameBufferIndex;
                    var cropBytes = crop.Width * 4 * crop.Height;
                    // Crop buffers only grow, so a snapshot's array can be longer than cropStride
                    // * crop.Height.
                    if (_nativeFrameBuffers[cropBufferIndex].Length < cropBytes)
                    {
                        _nativeFrameBuffers[cropBufferIndex] = new byte[cropBytes];
                    }
                    int sourceWidth, sourceHeight, cropStride, cropStatus;
                    ulong cropTimestampNs;
                    fixed (byte* cropPtr = _nativeFrameBuffers[cropBufferIndex])
                    {
                        cropStatus = ConsoleDiscovery.ReadFrameCrop(_session, rawFrameId, crop.X, crop.Y, crop.Width, crop.Height, cropPtr, (nuint)_nativeFrameBuffers[cropBufferIndex].Length, out sourceWidth, out sourceHeight, out cropStride, out cropTimestampNs);
                    }
                    if (!IsTransientStatus(cropStatus))
                    {
                        // When the source size differs from the prediction, or the read reported
                        // -2, the crop is recomputed for the real size and read again once.
                        if (sourceWidth > 0 && sourceHeight > 0
                            && (sourceWidth != expectedWidth || sourceHeight != expectedHeight || cropStatus == -2))
                        {
                            _lastWidth = sourceWidth;
                            _lastHeight = sourceHeight;
                            crop = ToPixelRect(region, sourceWidth, sourceHeight);
                            cropBytes = crop.Width * 4 * crop.Height;
                            if (_nativeFrameBuffers[cropBufferIndex].Length < cropBytes)
                            {
                                _nativeFrameBuffers[cropBufferIndex] = new byte[cropBytes];
                            }
                            fixed (byte* resizedPtr = _nativeFrameBuffers[cropBufferIndex])
                            {
                                cropStatus = ConsoleDiscovery.ReadFrameCrop(_session, rawFrameId, crop.X, crop.Y, crop.Width, crop.Height, resizedPtr, (nuint)_nativeFrameBuffers[cropBufferIndex].Length, out sourceWidth, out sourceHeight, out cropStride, out cropTimestampNs);
                            }
                        }
                        if (!IsTransientStatus(cropStatus))
                        {
                            // Non-transient failures return null here without trying the
                            // full-frame path.
                            if (cropStatus != 1 || sourceWidth <= 0 || sourceHeight <= 0 || cropStride <= 0)
                            {
                                return ValueTask.FromResult<FrameSnapshot?>(null);
                            }
                            _lastWidth = sourceWidth;
                            _lastHeight = sourceHeight;
                            MonotonicRaiseOverlayTimestamp(cropTimestampNs);
                            var cropBuffer = _nativeFrameBuffers[cropBufferIndex];
                            var hashRect = new PixelRect(0, 0, crop.Width, crop.Height);
                            // The hash covers only the crop's own pixels, from origin (0,0) of the
                            // crop buffer.
                            var cropHash = ComputeFrameHash(cropBuffer.AsSpan(0, Math.Min(cropBuffer.Length, cropStride * crop.Height)), cropStride, hashRect);
                            // An unchanged crop with unchanged bounds yields null, so callers such
                            // as OCR skip identical regions.
                            if (cropHash == _lastNativeFrameHash && crop == _lastNativeOcrBounds)
                            {
                                return ValueTask.FromResult<FrameSnapshot?>(null);
                            }
                            _lastNativeFrameHash = cropHash;
                            _lastNativeOcrBounds = crop;
                            // The index is flipped only when a snapshot is returned, so a buffer
                            // is rewritten only two returned regions later.
                            _nativeFrameBufferIndex ^= 1;
                            return ValueTask.FromResult<FrameSnapshot?>(new FrameSnapshot(cropBuffer, crop.Width, crop.Height, cropStride, _epochOffset + cropTimestampNs, UtcNow, crop, sourceWidth, sourceHeight));
                        }
                    }
                }

                // Full-frame fallback: used with an adapter, or after a transient crop status. It
                // reads the whole frame, hashes the region and copies it out.
                var stride = 0;
                int width, height, result;
                ulong rawTimestampNs;
                fixed (byte* ptr = _raw)
                {
                    result = ReadFrameBlock(_session, rawFrameId, ptr, (nuint)_raw.Length, out width, out height, ref stride, out rawTimestampNs);
                    if (result == -2)
                    {
                        _raw = new byte[MaxFrameBufferBytes];
                        stride = 0;
                        fixed (byte* grown = _raw)
                        {
                            result = ReadFrameBlock(_session, rawFrameId, grown, (nuint)_raw.Length, out width, out height, ref stride, out rawTimestampNs);
                        }
                    }
                }
                if (result != 1 || width <= 0 || height <= 0)
                {
                    return ValueTask.FromResult<FrameSnapshot?>(null);
                }
                MonotonicRaiseOverlayTimestamp(rawTimestampNs);
                var rect = ToPixelRect(region, width, height);
                // The hash is taken before copying, so an unchanged region costs no copy.
                var hash = ComputeFrameHash(_raw.AsSpan(0, Math.Min(_raw.Length, stride * height)), stride, rect);
                if (hash == _lastNativeFrameHash && rect == _lastNativeOcrBounds)
                {
                    return ValueTask.FromResult<FrameSnapshot?>(null);
                }
                _lastNativeFrameHash = hash;
                _lastNativeOcrBounds = rect;
                var bufferIndex = _nativeFrameBufferIndex;
                _nativeFrameBufferIndex ^= 1;
                var rowBytes = rect.Width * 4;
                var size = rowBytes * rect.Height;
                // Region buffers here are reallocated whenever their length differs, so they are
                // tightly packed with a stride of rowBytes.
                if (_nativeFrameBuffers[bufferIndex].Length != size)
                {
                    _nativeFrameBuffers[bufferIndex] = new byte[size];
                }
                var cropped = _nativeFrameBuffers[bufferIndex];
                for (var row = 0; row < rect.Height; row++)
                {
                    // Example: with rect X=100, Y=50 and a stride of 7,680, row 0 starts at
                    // 50*7,680 + 100*4 = 384,400 in _raw.
                    Buffer.BlockCopy(_raw, (rect.Y + row) * stride + rect.X * 4, cropped, row * rowBytes, rowBytes);
                }
                return ValueTask.FromResult<FrameSnapshot?>(new FrameSnapshot(cropped, rect.Width, rect.Height, rowBytes, _epochOffset + rawTimestampNs, UtcNow, rect, width, height));
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }

    /// <summary>
    /// Rounds with .NET's default to-even midpoint rule, keeps x and y inside the frame, and clamps
    /// size to at least 1 and at most the remaining width or height. For (0.25, 0.5, 0.5, 0.25) on
    /// 1920x1080 this gives (480, 540, 960, 270).
    /// </summary>
    public static PixelRect ToPixelRect(NormalizedRect region, int width, int height)
    {
        var x = Math.Clamp((int)Math.Round(region.X * width), 0, Math.Max(0, width - 1));
        var y = Math.Clamp((int)Math.Round(region.Y * height), 0, Math.Max(0, height - 1));
        var w = Math.Clamp((int)Math.Round(region.Width * width), 1, Math.Max(1, width - x));
        var h = Math.Clamp((int)Math.Round(region.Height * height), 1, Math.Max(1, height - y));
        return new PixelRect(x, y, w, h);
    }

    /// <summary>
    /// Computes a sampled FNV-1a hash of the given region, reading every fourth pixel of every second row.
    /// </summary>
    public static ulong ComputeFrameHash(ReadOnlySpan<byte> pixels, int stride, PixelRect rect)
    {
        // Returns 0 for empty input. Real hashes are never 0, so the initial _lastNativeFrameHash
        // of 0 cannot match a real region.
        if (pixels.IsEmpty || rect.IsEmpty || stride <= 0)
        {
            return 0;
        }
        // Standard 64-bit FNV offset basis; the multiplier below is the matching FNV prime.
        var hash = 14695981039346656037ul;
        var bottom = rect.Y + rect.Height;
        var right = rect.X + rect.Width;
        for (var y = rect.Y; y < bottom; y += 2)
        {
            var rowOffset = y * stride;
            // Stops at the end of the span instead of reading past a short buffer.
            if (rowOffset >= pixels.Length)
            {
                break;
            }
            for (var x = rect.X; x < right; x += 4)
            {
                var index = rowOffset + x * 4;
                if (index + 2 >= pixels.Length)
                {
                    break;
                }
                // Keeps the top 5 bits of each of the first three bytes in a pixel, packed into a
                // 15-bit sample, so small colour noise does not change the hash.
                var sample = (uint)(pixels[index] >> 3 | pixels[index + 1] >> 3 << 5 | pixels[index + 2] >> 3 << 10);
                hash ^= sample;
                hash *= 1099511628211ul;
            }
        }
        // A hash of exactly 0 is mapped to 1 to keep 0 for empty input.
        return hash != 0 ? hash : 1;
    }

    /// <summary>
    /// Stops the watchdog loop and closes the native session.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Evaluated before stopping, because CloseSession clears IsConnected. A host is marked
        // seen only when a connection was observed and the session did not end fatally.
        var shouldMarkSeen = _isManagedNativeBridgeEnabled && (_hasReceivedConnection || IsConnected) && !IsFatalDisconnected;
        // Cleared before cancelling, so a ReconnectAsync that is inside its delay does not reopen
        // the session.
        _isPumpRunning = false;
        if (_pumpCts is not null)
        {
            _pumpCts.Cancel();
            if (_pumpTask is not null)
            {
                try
                {
                    // Waits at most 3 s. Timeout, cancellation and pump exceptions are all
                    // swallowed, so stopping always goes on to close the session.
                    await _pumpTask.WaitAsync(TimeSpan.FromSeconds(3), ct);
                }
                catch
                {
                }
            }
            _pumpCts.Dispose();
            _pumpCts = null;
            _pumpTask = null;
        }
        // The close runs on the thread pool because the write lock blocks until every in-flight
        // reader finishes.
        await Task.Run(CloseSession, CancellationToken.None).ConfigureAwait(false);
        if (shouldMarkSeen)
        {
            ConsoleDiscovery.MarkHostSeen(_options.HostIp, UtcNow);
        }
    }

    /// <summary>
    /// Same as StopAsync with no cancellation token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
