/*
 * Routes live audio from a capture endpoint to the default speakers. EnumerateCaptureInputs ranks
 * the active capture endpoints by name score, and Start opens the chosen one with WasapiCapture.
 * OnDataAvailable pushes each captured block into a BufferedWaveProvider, which is read through a
 * VolumeSampleProvider and a format adapter into a WASAPI or WaveOut player. Start and Dispose
 * share the teardown in Stop under one lock, while SetVolume and SetMuted change the live mix from
 * any thread without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PS5Translator.Windows.Services;

namespace App.Composition
{
    public sealed class AudioInputCapture : IDisposable
    {
        private static readonly string[] StrongExclusions =
        {
            "马克风", "麦克风", "microphone", "mic", "array",
            "桌面", "系统", "stereo mix", "loopback", "what u hear", "wave out",
            "扬声器", "speakers", "realtek", "headphone", "playback"
        };

        private static readonly string[] StrongCaptureCardHints =
        {
            "macro", "catvideocapture", "video capture", "capture card", "usb video", "hagibis", "earise",
            "鼠标宏", "采集卡"
        };

        /// <summary>
        /// Device id prefix that DirectShowCaptureBackend.EnumerateVideoDevices gives a device
        /// with no device path: a software (virtual) filter, such as an audio loopback capturer,
        /// that MediaCapture cannot open.
        /// </summary>
        public const string VirtualDevicePrefix = "DirectShow · ";

        /// <summary>
        /// Serialises Start and Dispose, so a restart never overlaps a teardown; Stop relies on its
        /// callers holding it.
        /// </summary>
        private readonly object gate = new();
        private MMDevice? device;
        private MMDevice? captureOutputDevice;
        private WasapiCapture? capture;
        private BufferedWaveProvider? buffer;
        private VolumeSampleProvider? volumeProvider;
        private IWavePlayer? playback;
        /// <summary>
        /// Volume and mute are volatile because SetVolume and SetMuted write them without taking
        /// the lock.
        /// </summary>
        private volatile float currentVolume = 1f;
        private volatile bool muted;
        private volatile bool disposed;
        private bool running;
        private string activeDeviceName = string.Empty;

        public bool IsRunning
        {
            get => running;
            private set => running = value;
        }
        public string ActiveDeviceName
        {
            get => activeDeviceName;
            private set => activeDeviceName = value;
        }

        public event Action<string>? OnDiagnostic;

        /// <summary>
        /// Any failure, such as the enumerator throwing, yields an empty list rather than an
        /// exception. Scores 3, 0 and 3 sort as the two 3s by name, ignoring case in the current
        /// culture, then the 0.
        /// </summary>
        public static IReadOnlyList<CaptureAudioInputInfo> EnumerateCaptureInputs(string? videoDeviceName = null)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                var ranked = new List<(CaptureAudioInputInfo Device, int Score)>(devices.Count);

                foreach (var device in devices)
                {
                    try
                    {
                        // Each endpoint is disposed right after its ID and name are read, so the
                        // returned records hold only strings.
                        var name = device.FriendlyName ?? "输入设备";
                        var score = ComputeScore(name, videoDeviceName);
                        // Any score above zero flags the entry as preferred capture audio.
                        ranked.Add((new CaptureAudioInputInfo(device.ID, name, score > 0), score));
                    }
                    finally
                    {
                        device.Dispose();
                    }
                }

                return ranked
                    .OrderByDescending(x => x.Score)
                    .ThenBy(x => x.Device.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(x => x.Device)
                    .ToList();
            }
            catch
            {
                return Array.Empty<CaptureAudioInputInfo>();
            }
        }

        /// <summary>
        /// Because the list is sorted by score, the first preferred entry has the highest positive
        /// score; null means no endpoint scored above zero.
        /// </summary>
        public static string? GetPreferredDeviceId(string? videoDeviceName) =>
            EnumerateCaptureInputs(videoDeviceName).FirstOrDefault(static device => device.IsPreferredCaptureAudio)?.DeviceId;

        private static int ComputeScore(string name, string? videoDeviceName)
        {
            return global::App.Media.QualityProfile.ScoreNameTokens(name, videoDeviceName);
        }

        /// <summary>
        /// Calling Start again replaces the running session, because Stop first releases the
        /// previous capture, player and devices. The volume and mute passed here overwrite any
        /// values set since the last run.
        /// </summary>
        public bool Start(string? deviceId, string? videoDeviceName, int bufferMs, double initialVolume, bool initiallyMuted)
        {
            lock (gate)
            {
                if (disposed) return false;

                Stop();
                // Out-of-range volumes are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
                currentVolume = (float)Math.Clamp(initialVolume, 0, 1);
                muted = initiallyMuted;

                // A blank id falls back to the best-ranked endpoint for the video device name; a
                // given id is used after trimming.
                var resolvedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? GetPreferredDeviceId(videoDeviceName) : deviceId!.Trim();
                if (string.IsNullOrWhiteSpace(resolvedDeviceId))
                {
                    OnDiagnostic?.Invoke("未找到可用的采集卡音频输入设备。");
                    return false;
                }

                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    device = enumerator.GetDevice(resolvedDeviceId);
                    if (device is null || device.State != DeviceState.Active)
                    {
                        // Releases the endpoint just fetched; this path returns false without a
                        // diagnostic message.
                        Stop();
                        return false;
                    }

                    ActiveDeviceName = device.FriendlyName ?? "采集卡音频";
                    capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 20);

                    var sourceFormat = capture.WaveFormat;
                    // The jitter buffer is held to 80–400 ms: 50 becomes 80, 1000 becomes 400.
                    var safeBufferMs = Math.Clamp(bufferMs, 80, 400);
                    // A full buffer drops incoming samples instead of throwing, and ReadFully pads
                    // empty reads with silence so the player keeps running while capture lags.
                    buffer = new BufferedWaveProvider(sourceFormat)
                    {
                        BufferDuration = TimeSpan.FromMilliseconds(safeBufferMs),
                        DiscardOnBufferOverflow = true,
                        ReadFully = true
                    };

                    // Player latency follows the buffer size: 100 ms gives 30, 200 gives 45 and
                    // 300 gives 65.
                    var outputLatency = safeBufferMs <= 120 ? 30 : safeBufferMs >= 250 ? 65 : 45;
                    volumeProvider = new VolumeSampleProvider(buffer.ToSampleProvider())
                    {
                        Volume = muted ? 0f : currentVolume
                    };

                    // Playback starts before recording, reading silence from the buffer until the
                    // first captured block arrives.
                    StartPlayback(enumerator, volumeProvider, sourceFormat, outputLatency);
                    capture.DataAvailable += OnDataAvailable;
                    capture.RecordingStopped += OnRecordingStopped;
                    capture.StartRecording();
                    IsRunning = true;
                    OnDiagnostic?.Invoke($"采集卡音频路由已启动：{ActiveDeviceName}（缓冲 {safeBufferMs}ms）");
                    return true;
                }
                catch (Exception ex)
                {
                    OnDiagnostic?.Invoke($"采集卡音频启动失败：{ex.Message}");
                    // Stop releases whatever was built before the failure, leaving IsRunning
                    // false.
                    Stop();
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries event-driven WASAPI first, then polled WASAPI on the same endpoint, then
        /// WaveOutEvent. Only the WaveOut path gets the unadapted source, and a failure there
        /// reaches Start's catch.
        /// </summary>
        private void StartPlayback(MMDeviceEnumerator enumerator, ISampleProvider source, WaveFormat sourceFormat, int outputLatency)
        {
            WasapiOut? wasapiOut = null;
            try
            {
                var outputDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // Stored so Stop disposes the render endpoint with the rest of the session.
                captureOutputDevice = outputDevice;
                var outputMixFormat = outputDevice.AudioClient.MixFormat;
                // Shared-mode WASAPI plays in the endpoint's mix format, so rate and channels are
                // converted to it first.
                var adaptedSource = AdaptSourceToOutput(source, sourceFormat, outputMixFormat);

                try
                {
                    wasapiOut = new WasapiOut(outputDevice, AudioClientShareMode.Shared, useEventSync: true, latency: outputLatency);
                    wasapiOut.Init(adaptedSource);
                    wasapiOut.Play();
                    playback = wasapiOut;
                    return;
                }
                catch
                {
                    try { wasapiOut?.Stop(); } catch { }
                    try { wasapiOut?.Dispose(); } catch { }
                    wasapiOut = null;
                }

                wasapiOut = new WasapiOut(outputDevice, AudioClientShareMode.Shared, useEventSync: false, latency: outputLatency);
                wasapiOut.Init(adaptedSource);
                wasapiOut.Play();
                playback = wasapiOut;
                return;
            }
            catch
            {
                if (wasapiOut is not null)
                {
                    try { wasapiOut.Stop(); } catch { }
                    try { wasapiOut.Dispose(); } catch { }
                }
                if (captureOutputDevice is not null)
                {
                    try { captureOutputDevice.Dispose(); } catch { }
                    captureOutputDevice = null;
                }
            }

            var waveOut = new WaveOutEvent
            {
                DesiredLatency = outputLatency,
                NumberOfBuffers = 3
            };
            waveOut.Init(source);
            waveOut.Play();
            playback = waveOut;
        }

        /// <summary>
        /// Resamples first, then maps channels. With 2 input and 6 output channels the multiplexer
        /// copies channels 0 and 1 and leaves 2 to 5 silent.
        /// </summary>
        private static ISampleProvider AdaptSourceToOutput(ISampleProvider source, WaveFormat inputFormat, WaveFormat outputFormat)
        {
            ISampleProvider adapted = source;

            if (outputFormat.SampleRate != inputFormat.SampleRate)
            {
                adapted = new WdlResamplingSampleProvider(adapted, outputFormat.SampleRate);
            }

            var inputChannels = inputFormat.Channels;
            var outputChannels = outputFormat.Channels;

            if (inputChannels == outputChannels)
                return adapted;

            if (inputChannels == 1 && outputChannels == 2)
                return new MonoToStereoSampleProvider(adapted);

            if (inputChannels == 2 && outputChannels == 1)
                return new StereoToMonoSampleProvider(adapted);

            var multiplexer = new MultiplexingSampleProvider(new[] { adapted }, outputChannels);
            var channelsToCopy = Math.Min(inputChannels, outputChannels);
            for (var i = 0; i < channelsToCopy; i++)
            {
                multiplexer.ConnectInputToOutput(i, i);
            }

            if (inputChannels == 1 && outputChannels >= 2)
            {
                // Mirror mono sources across both headphone channels so game audio is less likely to feel one-sided.
                multiplexer.ConnectInputToOutput(0, 1);
            }

            return multiplexer;
        }

        /// <summary>
        /// Applies at once to the live mix and needs no lock; with nothing running it only stores
        /// the value, which the next Start replaces.
        /// </summary>
        public void SetVolume(double volume)
        {
            currentVolume = (float)Math.Clamp(volume, 0, 1);
            ApplyMixVolume();
        }

        public void SetMuted(bool value)
        {
            muted = value;
            ApplyMixVolume();
        }

        private void ApplyMixVolume()
        {
            // The provider is read into a local once, so a concurrent Stop clearing the field
            // cannot cause a null dereference.
            var provider = volumeProvider;
            if (provider is not null)
            {
                provider.Volume = muted ? 0f : currentVolume;
            }
        }

        /// <summary>
        /// Runs on the capture thread. Empty blocks and data arriving after Dispose are ignored,
        /// and the buffer reference is read once for the same reason as in ApplyMixVolume.
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded <= 0 || disposed) return;
            var currentBuffer = buffer;
            currentBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }

        /// <summary>
        /// Only reports a stop caused by an error; IsRunning is left unchanged.
        /// </summary>
        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception is not null)
            {
                OnDiagnostic?.Invoke($"采集卡音频采集停止：{e.Exception.Message}");
            }
        }

        /// <summary>
        /// Capture handlers are removed first so no more data reaches the buffer, then the player
        /// stops, and the devices are disposed last, after the clients that use them. Each step has
        /// its own catch so one failure does not skip the rest.
        /// </summary>
        private void Stop()
        {
            IsRunning = false;

            if (capture is not null)
            {
                try { capture.DataAvailable -= OnDataAvailable; } catch { }
                try { capture.RecordingStopped -= OnRecordingStopped; } catch { }
                try { capture.StopRecording(); } catch { }
                try { capture.Dispose(); } catch { }
                capture = null;
            }

            if (playback is not null)
            {
                try { playback.Stop(); } catch { }
                try { playback.Dispose(); } catch { }
                playback = null;
            }

            volumeProvider = null;
            buffer = null;

            if (captureOutputDevice is not null)
            {
                try { captureOutputDevice.Dispose(); } catch { }
                captureOutputDevice = null;
            }

            if (device is not null)
            {
                try { device.Dispose(); } catch { }
                device = null;
            }
        }

        /// <summary>
        /// Safe to call twice. Setting disposed before Stop makes late capture callbacks drop their
        /// data and any later Start return false.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                Stop();
            }
        }
    }
}

namespace PS5Translator.Windows.Services
{
    public sealed record CaptureAudioInputInfo(string DeviceId, string Name, bool IsPreferredCaptureAudio = false)
    {
        /// <summary>
        /// Text conversion shows only the friendly name, not the device id.
        /// </summary>
        public override string ToString() => Name;
    }

    public sealed record CaptureCardDeviceInfo(string DeviceId, string Name, bool IsPreferredCaptureCard = false)
    {
        /// <summary>
        /// Formats as Name alone, like CaptureAudioInputInfo.
        /// </summary>
        public override string ToString() => Name;
    }
}
