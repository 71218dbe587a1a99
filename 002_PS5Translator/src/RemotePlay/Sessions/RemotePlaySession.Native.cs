using System.Runtime.InteropServices;
using PronounGuides;
using PS5Translator.Core.RemotePlay;

namespace RemotePlay.Sessions;

public sealed partial class RemotePlaySession
{
    /// <summary>
    /// Opens the native session from the options and stores its handle. The host address and the
    /// PIN go to the native layer as UTF-8 strings that live only for the call; the two 16-byte
    /// pairing keys travel inline in the config.
    /// </summary>
    private unsafe void OpenSession()
    {
        var host = Marshal.StringToCoTaskMemUTF8(_options.HostIp.Trim());
        var pin = string.IsNullOrWhiteSpace(_consolePin) ? nint.Zero : Marshal.StringToCoTaskMemUTF8(_consolePin.Trim());
        try
        {
            var config = new RemoteVideoState
            {
                Handle = host,
                Width = _options.Width,
                Height = _options.Height,
                Stride = _options.Width * 4,
                Bitrate = _options.BitrateKbps,
                Codec = ConfiguredCodec,
                // One keyframe per second of frames.
                KeyFrameInterval = _options.MaxFps,
                QualityLevel = _qualityLevel,
                Profile = BitrateMapper.BuildFlags(_options.ShowHardwareStats, _options.AutoDowngrade, _options.EnableIdrOnFecFailure),
                Context = pin,
            };
            _options.RegistKey.AsSpan(0, 16).CopyTo(new Span<byte>(config.Trailer, 16));
            _options.MorningKey.AsSpan(0, 16).CopyTo(new Span<byte>(config.Header, 16));

            var session = _nativeAdapter is not null
                ? _nativeAdapter.OpenSession(in config)
                : ConsoleDiscovery.OpenSession(in config);
            if (session == nint.Zero)
            {
                throw new InvalidOperationException("PS5 Remote Play session could not be opened for " + _options.HostIp + ".");
            }

            _sync.EnterWriteLock();
            try
            {
                _session = session;
            }
            finally
            {
                _sync.ExitWriteLock();
            }
            LastStatusMessage = "PS5 Remote Play session opened for " + _options.HostIp + ".";
            OnStatusChanged?.Invoke(LastStatusMessage, false);
        }
        finally
        {
            Marshal.FreeCoTaskMem(host);
            if (pin != nint.Zero) Marshal.FreeCoTaskMem(pin);
        }
    }

    /// <summary>
    /// Reads one decoded frame from the adapter or the native bridge. stride comes in as the
    /// requested row size (0 for tightly packed rows) and goes out as the row size written.
    /// </summary>
    private unsafe int ReadFrameBlock(nint session, ulong frameId, byte* destination, nuint capacity, out int width, out int height, ref int stride, out ulong timestampNs)
    {
        if (_nativeAdapter is not null)
        {
            var result = _nativeAdapter.ReadBlock(session, frameId, destination, capacity, out width, out height, out var adapterStride, out timestampNs);
            if (adapterStride > 0) stride = adapterStride;
            return result;
        }
        return ConsoleDiscovery.ReadFrame(session, frameId, destination, capacity, out width, out height, ref stride, out timestampNs);
    }

    /// <summary>
    /// Reads queued 48 kHz interleaved stereo PCM16 audio into buffer and returns the number of
    /// frames (sample pairs) read; 0 when nothing is queued or no session is open.
    /// </summary>
    public unsafe int Read(short[] buffer)
    {
        if (buffer is null || buffer.Length < 2)
        {
            return 0;
        }
        _sync.EnterReadLock();
        try
        {
            if (_session == nint.Zero)
            {
                return 0;
            }
            fixed (short* ptr = buffer)
            {
                return _nativeAdapter is not null
                    ? _nativeAdapter.ProcessFrame(_session, ptr, buffer.Length / 2)
                    : ConsoleDiscovery.ReadAudio(_session, ptr, buffer.Length / 2);
            }
        }
        finally
        {
            _sync.ExitReadLock();
        }
    }
}
