// STAND-IN for the native PS5 Remote Play bridge (the remote_play_video_bridge library that
// RemotePlaySession drives through ConsoleDiscovery). No console and no native library can be had
// here, so this keeps each "session" in memory: it never opens a socket, reports the session as
// connected, serves a generated BGRA test picture that changes every read, a 48 kHz stereo tone
// as audio, and records the last controller state, PIN and window/quality settings it was given.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using PronounGuides;

namespace PS5Translator.Core.RemotePlay;

internal static class ConsoleDiscovery
{
    private const int AudioSampleRate = 48_000;
    private const long FrameIntervalNs = 16_666_667;

    private static readonly ConcurrentDictionary<nint, StandInSession> Sessions = new();
    private static readonly ConcurrentDictionary<string, DateTimeOffset> SeenHosts = new(StringComparer.OrdinalIgnoreCase);
    private static long _nextHandle;

    private sealed class StandInSession
    {
        public readonly object Sync = new();
        public string HostIp = string.Empty;
        public int Width;
        public int Height;
        public int QualityLevel;
        public int Profile;
        public string? Pin;
        public nint Window;
        public ulong FrameIndex;
        public bool KeyframeRequested = true;
        public bool LastFrameWasKeyframe;
        public bool Detached;
        public long AudioFramesServed;
        public readonly DateTime OpenedUtc = DateTime.UtcNow;
        public GamepadState? LastGamepadState;
    }

    /// <summary>Always available: reports where the stand-in lives instead of a library path.</summary>
    public static bool TryGetBridgeStatus(out string nativeLibraryPath)
    {
        nativeLibraryPath = "managed stand-in (stubs/Core/ConsoleDiscovery.cs)";
        return true;
    }

    /// <summary>
    /// Opens a session from the config: Handle points at the UTF-8 host address, Context at the
    /// UTF-8 console PIN (or is zero), Trailer and Header carry the regist and morning keys.
    /// </summary>
    public static unsafe nint OpenSession(in RemoteVideoState config)
    {
        if (config.Handle == nint.Zero || config.Width <= 0 || config.Height <= 0) return nint.Zero;
        var session = new StandInSession
        {
            HostIp = Marshal.PtrToStringUTF8(config.Handle) ?? string.Empty,
            Pin = config.Context == nint.Zero ? null : Marshal.PtrToStringUTF8(config.Context),
            Width = config.Width,
            Height = config.Height,
            QualityLevel = config.QualityLevel,
            Profile = config.Profile,
        };
        var handle = (nint)Interlocked.Increment(ref _nextHandle);
        Sessions[handle] = session;
        return handle;
    }

    /// <summary>Detaches the renderer (also the first step of a close).</summary>
    public static void DetachRenderer(nint session)
    {
        if (Sessions.TryGetValue(session, out var s)) lock (s.Sync) { s.Window = nint.Zero; s.Detached = true; }
    }

    /// <summary>Frees the session.</summary>
    public static void FreeSession(nint session) => Sessions.TryRemove(session, out _);

    /// <summary>Requests a keyframe: the next frame read is flagged as one.</summary>
    public static void RequestKeyframe(nint session)
    {
        if (Sessions.TryGetValue(session, out var s)) lock (s.Sync) s.KeyframeRequested = true;
    }

    /// <summary>Sets the console PIN.</summary>
    public static void SetPin(nint session, string pin)
    {
        if (Sessions.TryGetValue(session, out var s)) lock (s.Sync) s.Pin = pin;
    }

    /// <summary>Binds the renderer to a window; 0 on success.</summary>
    public static int AttachWindow(nint session, nint window)
    {
        if (!Sessions.TryGetValue(session, out var s)) return -1;
        lock (s.Sync) { s.Window = window; s.Detached = false; }
        return 0;
    }

    /// <summary>Sets the renderer quality level.</summary>
    public static void SetQualityLevel(nint session, int qualityLevel)
    {
        if (Sessions.TryGetValue(session, out var s)) lock (s.Sync) s.QualityLevel = qualityLevel;
    }

    /// <summary>Sets the window client size (the stand-in draws nothing, so it is only accepted).</summary>
    public static void SetWindowSize(nint session, int width, int height)
    {
    }

    /// <summary>Sends a controller state to the console.</summary>
    public static void SendGamepadState(nint session, in GamepadState state)
    {
        if (Sessions.TryGetValue(session, out var s)) lock (s.Sync) s.LastGamepadState = state;
    }

    /// <summary>Connection info: 0 on success. The stand-in is always connected and streaming.</summary>
    public static unsafe int GetConnectionInfo(nint session, out TimingSnapshot info)
    {
        info = default;
        if (!Sessions.TryGetValue(session, out var s)) return -1;
        TimingSnapshot snapshot = default;
        lock (s.Sync)
        {
            snapshot.Sequence = (int)RpSessionState.Connecting;
            snapshot.Version = 0;
            snapshot.Timestamp = s.FrameIndex * FrameIntervalNs;
            snapshot.Duration = (ulong)Math.Max(1, (DateTime.UtcNow - s.OpenedUtc).TotalMilliseconds);
            snapshot.Offset = 0;
        }
        var detail = Encoding.UTF8.GetBytes("stand-in bridge: streaming");
        fixed (byte* src = detail)
        {
            Buffer.MemoryCopy(src, snapshot.Samples, 255, Math.Min(detail.Length, 255));
        }
        info = snapshot;
        return 0;
    }

    /// <summary>Latest frame timestamp and keyframe flag.</summary>
    public static bool TryGetLatestFrameInfo(nint session, out ulong timestampNs, out bool isKeyframe, out string detail)
    {
        timestampNs = 0;
        isKeyframe = false;
        detail = string.Empty;
        if (!Sessions.TryGetValue(session, out var s)) return false;
        lock (s.Sync)
        {
            timestampNs = s.FrameIndex * FrameIntervalNs;
            isKeyframe = s.LastFrameWasKeyframe;
            detail = "stand-in bridge";
        }
        return true;
    }

    /// <summary>
    /// Copies the next frame (BGRA) into destination. 1 on success, -2 when capacity is too small
    /// (width and height are still reported), 0 when there is no session.
    /// </summary>
    public static unsafe int ReadFrame(nint session, ulong frameId, byte* destination, nuint capacity, out int width, out int height, ref int stride, out ulong timestampNs)
    {
        width = 0;
        height = 0;
        timestampNs = 0;
        if (!Sessions.TryGetValue(session, out var s)) return 0;
        lock (s.Sync)
        {
            width = s.Width;
            height = s.Height;
            if (stride < width * 4) stride = width * 4;
            if ((ulong)stride * (ulong)height > capacity) return -2;
            var frame = NextFrame(s);
            timestampNs = frame * FrameIntervalNs;
            for (var y = 0; y < height; y++)
            {
                FillRow(destination + (long)y * stride, 0, y, width, frame);
            }
            return 1;
        }
    }

    /// <summary>
    /// Copies a crop of the next frame. Same results as ReadFrame; the crop is clipped to the frame.
    /// </summary>
    public static unsafe int ReadFrameCrop(nint session, ulong frameId, int x, int y, int w, int h, byte* destination, nuint capacity, out int sourceWidth, out int sourceHeight, out int stride, out ulong timestampNs)
    {
        sourceWidth = 0;
        sourceHeight = 0;
        stride = 0;
        timestampNs = 0;
        if (!Sessions.TryGetValue(session, out var s)) return 0;
        lock (s.Sync)
        {
            sourceWidth = s.Width;
            sourceHeight = s.Height;
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > s.Width || y + h > s.Height) return -2;
            stride = w * 4;
            if ((ulong)stride * (ulong)h > capacity) return -2;
            var frame = NextFrame(s);
            timestampNs = frame * FrameIntervalNs;
            for (var row = 0; row < h; row++)
            {
                FillRow(destination + (long)row * stride, x, y + row, w, frame);
            }
            return 1;
        }
    }

    /// <summary>
    /// Reads up to maxFrames interleaved stereo PCM16 frames of a 440 Hz tone, as many as 48 kHz
    /// playback has produced since the session opened. Returns the frame count.
    /// </summary>
    public static unsafe int ReadAudio(nint session, short* destination, int maxFrames)
    {
        if (maxFrames <= 0 || !Sessions.TryGetValue(session, out var s)) return 0;
        lock (s.Sync)
        {
            var produced = (long)((DateTime.UtcNow - s.OpenedUtc).TotalSeconds * AudioSampleRate);
            var count = (int)Math.Clamp(produced - s.AudioFramesServed, 0, maxFrames);
            for (var i = 0; i < count; i++)
            {
                var t = (s.AudioFramesServed + i) / (double)AudioSampleRate;
                var sample = (short)(Math.Sin(2 * Math.PI * 440 * t) * 8000);
                destination[i * 2] = sample;
                destination[i * 2 + 1] = sample;
            }
            s.AudioFramesServed += count;
            return count;
        }
    }

    /// <summary>Last controller state sent to the session opened for hostIp.</summary>
    public static bool TryGetLastGamepadState(string hostIp, out GamepadState state)
    {
        foreach (var s in Sessions.Values)
        {
            lock (s.Sync)
            {
                if (string.Equals(s.HostIp, hostIp, StringComparison.OrdinalIgnoreCase) && s.LastGamepadState is { } last)
                {
                    state = last;
                    return true;
                }
            }
        }
        state = default;
        return false;
    }

    public static unsafe string ReadNullTerminatedUtf8(byte* text, int maxBytes)
    {
        if (text == null || maxBytes <= 0) return string.Empty;
        var length = 0;
        while (length < maxBytes && text[length] != 0) length++;
        return Encoding.UTF8.GetString(text, length);
    }

    /// <summary>Bridge error codes: 4 and 11 are a console in standby, 2 a rejected registration.</summary>
    public static string MapErrorMessage(int errorCode, string? detail)
    {
        var message = errorCode switch
        {
            0 => "PS5 Remote Play session closed.",
            2 => "PS5 rejected the Remote Play registration. Please pair your console again.",
            4 or 11 => "PS5 is in rest mode or not answering.",
            _ => $"PS5 Remote Play connection failed (code {errorCode}).",
        };
        return string.IsNullOrWhiteSpace(detail) ? message : message + " " + detail.Trim();
    }

    /// <summary>
    /// Decides whether a closed session is retried and after how many seconds. Nothing is retried
    /// without auto-reconnect or after a rejected registration; a console waking from standby that
    /// was seen recently gets up to 7 tries, others 5 after streaming and 3 before.
    /// </summary>
    public static (bool ShouldRetry, int RetryDelaySeconds) ClassifyProbeReply(bool autoReconnect, bool hasStreamed, int errorCode, string? detail, int attempts, bool wasRecentlySeen)
    {
        if (!autoReconnect || errorCode == 2) return (false, 0);
        var isStandby = errorCode is 4 or 11 || (detail?.Contains("standby", StringComparison.OrdinalIgnoreCase) ?? false);
        if (!hasStreamed && wasRecentlySeen && isStandby) return (attempts < 7, Math.Clamp(2 + attempts, 1, 10));
        return hasStreamed ? (attempts < 5, 5) : (attempts < 3, 4);
    }

    /// <summary>Reconnect delay: baseSeconds doubled per attempt after the first, at most 30 s.</summary>
    public static int ComputeParallelism(int attempt, int baseSeconds)
    {
        var delay = Math.Max(1, baseSeconds);
        for (var i = 1; i < attempt && delay < 30; i++) delay *= 2;
        return Math.Min(delay, 30);
    }

    public static void MarkHostSeen(string hostIp, DateTimeOffset nowUtc)
    {
        if (!string.IsNullOrWhiteSpace(hostIp)) SeenHosts[hostIp.Trim()] = nowUtc;
    }

    public static void ForgetHost(string hostIp)
    {
        if (!string.IsNullOrWhiteSpace(hostIp)) SeenHosts.TryRemove(hostIp.Trim(), out _);
    }

    /// <summary>True when the host was marked seen in the last 10 minutes.</summary>
    public static bool IsHostRecentlySeen(string hostIp, DateTimeOffset nowUtc)
    {
        return !string.IsNullOrWhiteSpace(hostIp)
            && SeenHosts.TryGetValue(hostIp.Trim(), out var seen)
            && nowUtc - seen <= TimeSpan.FromMinutes(10);
    }

    private static ulong NextFrame(StandInSession s)
    {
        // Every 60th frame is a keyframe, and so is the first one after a request.
        s.FrameIndex++;
        s.LastFrameWasKeyframe = s.KeyframeRequested || s.FrameIndex % 60 == 1;
        s.KeyframeRequested = false;
        return s.FrameIndex;
    }

    /// <summary>A moving gradient: blue follows x, green y, red the frame number.</summary>
    private static unsafe void FillRow(byte* row, int x0, int y, int width, ulong frame)
    {
        for (var i = 0; i < width; i++)
        {
            var p = row + i * 4;
            p[0] = (byte)((x0 + i + (int)frame * 8) & 0xFF);
            p[1] = (byte)(y & 0xFF);
            p[2] = (byte)(frame * 16 & 0xFF);
            p[3] = 0xFF;
        }
    }
}
