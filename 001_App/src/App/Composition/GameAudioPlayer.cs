using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App.Composition;

/// <summary>
/// Phát PCM 16-bit của âm thanh game ra thiết bị phát mặc định của Windows qua WASAPI;
/// có fallback WaveOut tương thích nếu driver từ chối WASAPI.
/// </summary>
public sealed class GameAudioPlayer : global::DictionaryCatalog.IAudioSink, IDisposable
{
    private readonly int _bufferMilliseconds;
    private readonly int _wasapiLatencyMilliseconds;
    private readonly string _captureDeviceName;

    private IWavePlayer? _player;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;
    private int _channels;
    private string? _deviceId;
    private long _lastDefaultMonitorTick;
    private int _defaultDeviceChanged;
    private MMDeviceEnumerator? _deviceEnumerator;
    private DeviceChangeNotifier? _defaultDeviceChangeClient;
    private readonly object _syncRoot = new();
    private byte[] _directBuffer = Array.Empty<byte>();
    private byte[] _settleBuffer = Array.Empty<byte>();
    private bool _disposed;
    private Action<string>? _diagnostic;

    public string ActiveDeviceName { get; private set; } = "Windows mặc định";

    public event Action<string>? OnDiagnostic
    {
        add
        {
            // This compare-and-swap loop lets handlers be added or removed without a lock while
            // other threads raise the event.
            Action<string>? current;
            Action<string>? updated;
            do
            {
                current = _diagnostic;
                updated = (Action<string>?)Delegate.Combine(current, value);
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref _diagnostic, updated, current), current));
        }
        remove
        {
            Action<string>? current;
            Action<string>? updated;
            do
            {
                current = _diagnostic;
                updated = (Action<string>?)Delegate.Remove(current, value);
            }
            while (!ReferenceEquals(Interlocked.CompareExchange(ref _diagnostic, updated, current), current));
        }
    }

    public GameAudioPlayer() : this(10000, 80, "Âm thanh game PS5")
    {
    }

    public GameAudioPlayer(
        int bufferMilliseconds,
        int wasapiLatencyMilliseconds,
        string captureDeviceName = "Âm thanh game PS5")
    {
        // Out-of-range values are clamped rather than rejected.
        _bufferMilliseconds = Math.Clamp(bufferMilliseconds, 100, 30000);
        _wasapiLatencyMilliseconds = Math.Clamp(wasapiLatencyMilliseconds, 25, 200);
        // A blank name falls back to the default label.
        _captureDeviceName = string.IsNullOrWhiteSpace(captureDeviceName) ? "Âm thanh game PS5" : captureDeviceName;
        try
        {
            // The fields are set only after registration succeeds. On failure they stay null, and
            // the 1.5 s polling alone detects device changes.
            var enumerator = new MMDeviceEnumerator();
            var callback = new DeviceChangeNotifier(RequestDefaultDeviceCheck);
            enumerator.RegisterEndpointNotificationCallback(callback);
            _deviceEnumerator = enumerator;
            _defaultDeviceChangeClient = callback;
        }
        catch
        {
            // Vẫn giữ polling monitor phòng hờ notification COM bị máy ảo/group policy chặn.
        }
    }

    public void SetFormat(int sampleRate, int channels)
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;
            if (_player is not null && _sampleRate == sampleRate && _channels == channels)
                return;
            Start(sampleRate, channels);
        }
    }

    private void Start(int sampleRate, int channels)
    {
        StopCurrent();
        _sampleRate = sampleRate;
        _channels = channels;
        // Resetting the stamp makes the monitor wait 1.5 s after every start.
        _lastDefaultMonitorTick = Environment.TickCount64;

        var wanted = new WaveFormat(sampleRate, 16, channels);
        // The buffer holds at least twice the configured length and never less than 500 ms. With
        // the default of 10000 ms that is 20000 ms.
        var bufferMs = Math.Max(_bufferMilliseconds * 2, 500);
        // ReadFully pads with silence when the buffer is empty, so output keeps running between
        // packets.
        _buffer = new BufferedWaveProvider(wanted)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(bufferMs),
            ReadFully = true
        };

        // Thử WASAPI trên thiết bị phát mặc định (polling trước, rồi event-driven).
        // Nếu cả hai đều bị từ chối thì dùng WaveOut tương thích.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var endpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            var source = endpoint.AudioClient.MixFormat;
            var sourceSample = _buffer.ToSampleProvider();
            var converted = ConvertForOutput(sourceSample, sampleRate, channels, source);

            // Polling is tried first, then event-driven. If both refuse, _deviceId stays null and
            // the WaveOut fallback below is used.
            if (TryCreateWasapi(endpoint, converted, false, out var mode)
                || TryCreateWasapi(endpoint, converted, true, out mode))
            {
                ActiveDeviceName = endpoint.FriendlyName;
                _deviceId = endpoint.ID;
                _diagnostic?.Invoke(
                    $"{_captureDeviceName}: {mode} - {ActiveDeviceName} - output PS5 {sampleRate} Hz x {channels}; nguồn {source.SampleRate} Hz x {source.Channels}");
                return;
            }
        }
        catch (Exception ex)
        {
            _deviceId = null;
            _diagnostic?.Invoke($"WASAPI chưa sẵn sàng - {ex.Message}; đang thử lại theo lịch.");
        }

        ActiveDeviceName = "Cưỡng bức tương thích";
        var fallback = new WaveOutEvent
        {
            DesiredLatency = Math.Clamp(_wasapiLatencyMilliseconds + 15, 50, 120),
            NumberOfBuffers = 3
        };
        fallback.Init(_buffer);
        fallback.Play();
        _player = fallback;
        _diagnostic?.Invoke($"{_captureDeviceName}: dùng compatibility - {ActiveDeviceName} - {sampleRate} Hz x {channels}");
    }

    private static ISampleProvider ConvertForOutput(ISampleProvider source, int outputSampleRate, int outputChannels, WaveFormat wanted)
    {
        ISampleProvider converted = source;

        // Resampler phải chạy trong domain gốc rồi mới đổi số kênh.
        if (wanted.SampleRate != outputSampleRate)
            converted = new WdlResamplingSampleProvider(converted, wanted.SampleRate);

        if (outputChannels == 2 && wanted.Channels == 1)
            return new StereoToMonoSampleProvider(converted);
        if (outputChannels == 1 && wanted.Channels == 2)
            return new MonoToStereoSampleProvider(converted);
        if (outputChannels == 2 && wanted.Channels > 2)
        {
            // Đưa L/R vào hai kênh đầu của thiết bị nhiều kênh.
            var downmix = new MultiplexingSampleProvider([converted], wanted.Channels);
            downmix.ConnectInputToOutput(0, 0);
            downmix.ConnectInputToOutput(1, 1);
            return downmix;
        }
        if (outputChannels == 1 && wanted.Channels > 2)
        {
            var downmix = new MultiplexingSampleProvider([converted], wanted.Channels);
            downmix.ConnectInputToOutput(0, 0);
            downmix.ConnectInputToOutput(0, 1);
            return downmix;
        }
        return converted;
    }

    /// <summary>
    /// Kiểm tra thiết bị phát mặc định của Windows tối đa mỗi 1.5s (hoặc ngay khi có thông báo
    /// đổi thiết bị) và khởi tạo lại output khi thiết bị đã đổi hoặc output đã dừng.
    /// </summary>
    private void MonitorDefaultDevice()
    {
        // The flag is taken and cleared in one step, so a notification arriving during this check
        // is kept for the next call. Device callbacks only set the flag, and the restart itself
        // runs here on the writer thread under _syncRoot.
        bool forced = Interlocked.Exchange(ref _defaultDeviceChanged, 0) != 0;
        long now = Environment.TickCount64;
        if (!forced && now - _lastDefaultMonitorTick < 1500)
            return;

        // StopCurrent zeroes the format, so no restart happens until SetFormat has set one.
        if (_sampleRate <= 0 || _channels <= 0) return;
        // The time is stamped before the enumerator call, so a failing COM call also waits the
        // full 1.5 s before the next try.
        _lastDefaultMonitorTick = now;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // A forced check on the same device with output still playing rebuilds nothing. When
            // _deviceId is null after a fallback start, only a device notification rebuilds the
            // output, so the working fallback is not torn down on every poll.
            if (forced || (_deviceId is not null && !string.Equals(defaultDevice.ID, _deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                // Nếu output vẫn đang chạy trên chính thiết bị đó thì không tạo lại.
                if (!string.Equals(defaultDevice.ID, _deviceId, StringComparison.OrdinalIgnoreCase)
                    || _player is null || _player.PlaybackState == PlaybackState.Stopped)
                {
                    Start(_sampleRate, _channels);
                }
            }
        }
        catch
        {
            // Lỗi tạm thời của COM/enumerator không nên giết luồng phát hiện tại.
        }
    }

    private bool TryCreateWasapi(
        MMDevice device, ISampleProvider provider, bool useEventSync, out string reason)
    {
        reason = useEventSync ? "WASAPI event-driven" : "WASAPI polling";
        WasapiOut? player = null;
        try
        {
            player = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync, _wasapiLatencyMilliseconds);
            player.Init(provider);
            player.Play();
            _player = player;
            return true;
        }
        catch
        {
            try { player?.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Bỏ phần PCM cũ trong BufferedWaveProvider, chỉ giữ lại đoạn gần nhất,
    /// để nghe gần thời điểm hiện tại hơn.
    /// </summary>
    /// <param name="settleMilliseconds">Thời lượng PCM gần nhất cần giữ lại.</param>
    private void SettleBufferedPcm(BufferedWaveProvider provider, int settleMilliseconds)
    {
        int bps = provider.WaveFormat.AverageBytesPerSecond;
        int align = Math.Max(2, provider.WaveFormat.BlockAlign);
        // With 48000 Hz stereo 16-bit, bps is 192000 and align is 4. Keeping 150 ms gives
        // keepBytes 28800, and everything older than that is read out and dropped.
        int keepBytes = (int)((long)bps * settleMilliseconds / 1000);
        keepBytes -= keepBytes % align;
        int buffered = provider.BufferedBytes - keepBytes;
        buffered -= buffered % align;
        if (buffered <= 0) return;

        // This scratch array is reused across calls and is never smaller than 4096 bytes.
        if (_settleBuffer.Length < 4096) _settleBuffer = new byte[4096];
        while (buffered > 0)
        {
            int request = Math.Min(buffered, _settleBuffer.Length);
            request -= request % align;
            if (request <= 0) break;
            int read = provider.Read(_settleBuffer, 0, request);
            if (read <= 0) break;
            buffered -= read;
        }
    }

    public void WriteSamples(ReadOnlySpan<byte> pcm16)
    {
        if (pcm16.IsEmpty) return;
        lock (_syncRoot)
        {
            if (_disposed || _buffer is null || _player is null) return;

            // AddSamples takes an array, so the span is copied into a reused array of at least
            // 8192 bytes. The copy is also what gets re-added if Play() fails and output is
            // rebuilt.
            if (_directBuffer.Length < pcm16.Length)
                _directBuffer = new byte[Math.Max(pcm16.Length, 8192)];
            pcm16.CopyTo(_directBuffer);
            MonitorDefaultDevice();
            // MonitorDefaultDevice may have called Start, which replaces _buffer and _player, so
            // both are read again.
            if (_disposed)
                return;
            if (_buffer is null || _player is null) return;

            // Với buffer ngắn, khi lượng đệm vượt giới hạn thì bỏ phần cũ, chỉ giữ lại một nửa.
            if (_bufferMilliseconds <= 500 && _buffer.BufferedDuration.TotalMilliseconds > _bufferMilliseconds)
            {
                SettleBufferedPcm(_buffer, Math.Max(30, _bufferMilliseconds / 2));
            }
            _buffer.AddSamples(_directBuffer, 0, pcm16.Length);

            // Chỉ gọi Play() khi output không ở trạng thái đang phát.
            if (_player.PlaybackState == PlaybackState.Playing) return;
            try
            {
                _player.Play();
            }
            catch
            {
                // Play() lỗi thì khởi tạo lại output và đẩy lại khối vừa nhận.
                try { Start(_sampleRate, _channels); _buffer?.AddSamples(_directBuffer, 0, pcm16.Length); }
                catch { }
            }
        }
    }

    void global::DictionaryCatalog.IAudioSink.Write(ReadOnlySpan<byte> samples) => WriteSamples(samples);

    void global::DictionaryCatalog.IAudioSink.Flush() => ClearAndStop();

    /// <summary>Xoá buffer game; với buffer dài thì dừng luôn output.</summary>
    public void ClearAndStop()
    {
        lock (_syncRoot)
        {
            _buffer?.ClearBuffer();
            // Short buffers keep playing silence. The next WriteSamples calls Play() again
            // whenever output is not Playing.
            if (_bufferMilliseconds > 500 && _player is not null && _player.PlaybackState != PlaybackState.Stopped)
            {
                try { _player.Stop(); } catch { }
            }
        }
    }

    private void StopCurrent()
    {
        var buffer = _buffer;
        buffer?.ClearBuffer();
        if (_player is not null)
        {
            try { _player.Stop(); } catch { }
            try { _player.Dispose(); } catch { }
            _player = null;
        }
        _buffer = null;
        // Clearing the ID and format makes SetFormat rebuild and makes MonitorDefaultDevice skip
        // until a new format is set.
        _deviceId = null;
        _sampleRate = 0;
        _channels = 0;
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed) return;
            // The flag is set under the lock, so SetFormat and WriteSamples do nothing afterwards.
            _disposed = true;
            StopCurrent();
        }

        var enumerator = Interlocked.Exchange(ref _deviceEnumerator, null);
        var callback = Interlocked.Exchange(ref _defaultDeviceChangeClient, null);
        if (enumerator is not null && callback is not null)
        {
            // Unregistering needs the same callback instance that was registered. It runs outside
            // the lock.
            try { enumerator.UnregisterEndpointNotificationCallback(callback); } catch { }
        }
        try { enumerator?.Dispose(); } catch { }
    }

    private void RequestDefaultDeviceCheck() => Volatile.Write(ref _defaultDeviceChanged, 1);

    private sealed class DeviceChangeNotifier(Action requestCheck) : IMMNotificationClient
    {
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Windows có thể báo nhiều role; chỉ Multimedia + Console mới ảnh hưởng
            // tới thiết bị phát đang dùng.
            if (flow == DataFlow.Render && (role == Role.Multimedia || role == Role.Console))
                requestCheck();
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            // Any device leaving Active triggers a check, but the check restarts output only if
            // the default changed or playback stopped.
            if (newState != DeviceState.Active)
                requestCheck();
        }

        /// <summary>
        /// These notifications are ignored, because state and default-device changes already cover
        /// removal.
        /// </summary>
        public void OnDeviceAdded(string deviceId) { }
        public void OnDeviceRemoved(string deviceId) { }
        public void OnPropertyValueChanged(string deviceId, PropertyKey key) { }
    }
}
