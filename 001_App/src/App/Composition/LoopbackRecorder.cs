/*
 * Captures the system's audio output and hands it to subscribers as byte chunks produced by a
 * PcmResampler, choosing between two capture paths. StartAsync first tries process loopback: it
 * activates an audio client asynchronously through mmdevapi with parameters naming this process,
 * then runs a background loop that waits on a packet event and drains the capture client. If that
 * attempt returns false, it falls back to NAudio's WasapiLoopbackCapture, whose DataAvailable
 * callback resamples under a lock. Both paths share _isRunning, which the loop and callbacks
 * recheck so that StopAsync can halt delivery. StopAsync detaches every field under _syncRoot,
 * then cancels, wakes and waits on the loop and stops each device, with each wait capped in time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DictionaryCatalog;

namespace App.Composition;

/// <summary>
/// Captures system playback via WASAPI loopback. When the OS supports
/// process loopback, all audio from this process and its child processes
/// is excluded from the capture. Otherwise the whole endpoint mix is
/// captured through the classic loopback path.
/// </summary>
public sealed partial class LoopbackRecorder : IAudioSource, IAsyncDisposable
{
    /// <summary>
    /// Interface identifier passed as riid when activating the process-loopback client; the
    /// activated object is later cast to NAudio's IAudioClient.
    /// </summary>
    private static readonly Guid DevInterfaceAudioClientGuid =
        new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    /// <summary>
    /// Endpoint-path state, set only by StartEndpointLoopback and cleared by StopAsync.
    /// </summary>
    private WasapiLoopbackCapture? _loopbackCapture;
    private PcmResampler? _loopbackResampler;
    /// <summary>
    /// Process-loopback state, published together inside the lock by TryStartProcessLoopbackAsync
    /// and taken together by StopAsync.
    /// </summary>
    private AudioClient? _processAudioClient;
    private AudioCaptureClient? _processCaptureClient;
    /// <summary>
    /// Guards field assignment on start and stop, and serialises calls into _loopbackResampler from
    /// the NAudio callback.
    /// </summary>
    private readonly object _syncRoot = new object();
    private AutoResetEvent? _packetEvent;
    private PcmResampler? _processResampler;
    private CancellationTokenSource? _processCancellation;
    private Task? _processCaptureTask;
    /// <summary>
    /// Volatile because the capture loop and callbacks read it without the lock on other threads;
    /// clearing it makes them stop forwarding chunks.
    /// </summary>
    private volatile bool _isRunning = false;
    private volatile bool _excludesSelfAudio = false;
    public string SourceName => _excludesSelfAudio ? "Windows Audio Session API (WASAPI) - self audio excluded" : "Windows Audio Session API (WASAPI)";
    public bool IsRunning => _isRunning;
    public bool ExcludesSelfAudio => _excludesSelfAudio;
    /// <summary>
    /// Raised once per chunk returned by a resampler, from the capture loop's thread or NAudio's
    /// callback thread, and never while _syncRoot is held.
    /// </summary>
    public event Action<byte[]>? OnPcm16Mono16kChunk;
    public event Action<string>? OnDiagnostic;

    public async Task StartAsync(CancellationToken token = default)
    {
        // A second call while running returns at once; StartEndpointLoopback repeats the check
        // inside the lock.
        if (_isRunning) return;
        // Returns here on success; when the process path declines or fails it returns false and
        // the endpoint capture is tried instead.
        if (await TryStartProcessLoopbackAsync(token).ConfigureAwait(false)) return;
        // The token only decides whether this work gets scheduled; it does not stop the endpoint
        // capture once it is recording.
        await Task.Run(StartEndpointLoopback, token).ConfigureAwait(false);
    }

    private void StartEndpointLoopback()
    {
        lock (_syncRoot)
        {
            if (_isRunning) return;
            var capture = new WasapiLoopbackCapture();
            var format = capture.WaveFormat;

            // Extensible formats with 32 bits are treated as float, so a 48000 Hz, 2-channel,
            // Extensible 32-bit mix gives isFloat true, while other Extensible depths go to the
            // resampler as integer PCM.
            var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat ||
                    ((format.Encoding == WaveFormatEncoding.Extensible) && (format.BitsPerSample == 32));
            _loopbackResampler = new PcmResampler(format.SampleRate, format.Channels, isFloat, format.BitsPerSample, 6400);
            capture.DataAvailable += OnLoopbackDataAvailable;
            capture.RecordingStopped += OnLoopbackRecordingStopped;
            // The fields and _isRunning are set before StartRecording so that the first
            // DataAvailable callback finds a resampler and a running state.
            _loopbackCapture = capture;
            _excludesSelfAudio = false;
            _isRunning = true;
            capture.StartRecording();

            OnDiagnostic?.Invoke($"WASAPI capture started at {format.SampleRate}Hz, {format.Channels}ch");
        }
    }

    /// <summary>
    /// The call returns an HRESULT at once and delivers the activated interface later through the
    /// completion handler.
    /// </summary>
    [DllImport("mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        ref PropVariant activationParams,
        INativeActivateAudioInterfaceCompletionHandler completionHandler,
        out INativeActivateAudioInterfaceAsyncOperation? activationOperation);

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    private interface INativeActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(INativeActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    private interface INativeActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>Marks the completion handler as free-threaded, so Windows may call it from any thread.</summary>
    [ComImport]
    [Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    /// <summary>
    /// Bridges the COM completion callback to a Task; continuations run asynchronously, so awaiting
    /// code does not resume on the callback's thread.
    /// </summary>
    private sealed class ActivationHandler : INativeActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        private readonly TaskCompletionSource<IAudioClient> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<IAudioClient> Task => _completion.Task;

        public void ActivateCompleted(INativeActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                operation.GetActivateResult(out var result, out var activated);
                // A nonzero activation HRESULT becomes an exception, with a COMException built
                // from the code when no mapped exception is returned.
                if (result != 0)
                {
                    _completion.TrySetException(Marshal.GetExceptionForHR(result) ?? new COMException("Activation failed.", result));
                    return;
                }
                _completion.TrySetResult((IAudioClient)activated);
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// Returns true only after the client is initialised, started and its loop launched; any
    /// exception is reported and turned into false so that StartAsync can fall back.
    /// </summary>
    private async Task<bool> TryStartProcessLoopbackAsync(CancellationToken token)
    {
        // Builds older than 10.0.20348 go straight to the endpoint path, without a diagnostic.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
            return false;

        IntPtr activationBuffer = IntPtr.Zero;
        try
        {
            var activation = new ActivationBuffer
            {
                Size = 1,
                Params = new ProcessLoopbackParams
                {
                    TargetProcessId = (uint)Environment.ProcessId,
                    ProcessLoopbackMode = 1
                }
            };
            // The struct is copied into unmanaged memory because the PropVariant carries only a
            // size and a pointer; the finally block frees the memory.
            var bufferSize = Marshal.SizeOf<ActivationBuffer>();
            activationBuffer = Marshal.AllocHGlobal(bufferSize);
            Marshal.StructureToPtr(activation, activationBuffer, false);
            var propVariant = new PropVariant
            {
                VarType = 65,
                BlobSize = (uint)bufferSize,
                BlobData = activationBuffer
            };
            var handler = new ActivationHandler();
            // A nonzero return means activation was not started, so there is nothing to await.
            var hr = ActivateAudioInterfaceAsync("PROCESS_LOOPBACK_DEVICE_PATH", DevInterfaceAudioClientGuid, ref propVariant, handler, out _);

            if (hr != 0)
            {
                OnDiagnostic?.Invoke($"ActivateAudioInterfaceAsync failed with HRESULT=0x{hr:X8}");
                return false;
            }

            // Waits at most three seconds; a timeout or cancellation throws, and the catch below
            // reports it.
            var activatedClient = await handler.Task.WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
            var audioClient = new AudioClient(activatedClient);

            // The format is fixed at 48000 Hz, 16-bit, 2 channels, giving a BlockAlign of 4; the
            // resampler below is built for the same format.
            var format = new WaveFormat(48000, 16, 2);

            // EventCallback makes the client signal the handle set below when data is ready, and
            // the capture loop waits on that handle.
            audioClient.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
                0,
                0,
                format,
                Guid.Empty);

            var captureClient = audioClient.AudioCaptureClient;
            var packetEvent = new AutoResetEvent(false);
            audioClient.SetEventHandle(packetEvent.SafeWaitHandle.DangerousGetHandle());

            var resampler = new PcmResampler(48000, 2, false, 16, 6400);
            // Linked, so either the caller's token or StopAsync's Cancel ends the loop.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);

            // The process fields and the running flag are published and the client is started
            // under one lock, which StopAsync also takes to detach them.
            lock (_syncRoot)
            {
                _processAudioClient = audioClient;
                _processCaptureClient = captureClient;
                _packetEvent = packetEvent;
                _processResampler = resampler;
                _processCancellation = cancellation;
                _excludesSelfAudio = true;
                _isRunning = true;
                audioClient.Start();
            }

            // The loop receives local references to the client, event and resampler, so it does
            // not read the fields that StopAsync sets to null.
            _processCaptureTask = Task.Run(() => ProcessCaptureLoop(captureClient, packetEvent, resampler, format.BlockAlign, cancellation.Token), cancellation.Token);

            OnDiagnostic?.Invoke($"Process loopback active for PID {Environment.ProcessId} child processes included, own process excluded");
            return true;
        }
        catch (Exception ex)
        {
            OnDiagnostic?.Invoke($"Process loopback activation failed: {ex.Message} — falling back");
            return false;
        }
        finally
        {
            if (activationBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(activationBuffer);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessCaptureLoop(AudioCaptureClient captureClient, AutoResetEvent packetEvent, PcmResampler resampler, int blockAlign,
        CancellationToken token)
    {
        // Starts at 192000 bytes and is replaced with a larger array when a packet needs more; it
        // is reused across packets.
        byte[] buffer = new byte[192000];

        try
        {
            while (!token.IsCancellationRequested && _isRunning)
            {
                // The 50 ms timeout lets the loop notice cancellation or a cleared _isRunning even
                // when no packet signal arrives.
                packetEvent.WaitOne(50);

                if (token.IsCancellationRequested || !_isRunning) break;

                // Drains every queued packet after each wake, because one signal can leave several
                // packets waiting.
                var packetSize = captureClient.GetNextPacketSize();
                while (packetSize > 0 && !token.IsCancellationRequested && _isRunning)
                {
                    var data = captureClient.GetBuffer(out var frames, out var flags);
                    // Frames times BlockAlign; with the 4-byte block align chosen at start, 480
                    // frames give 1920 bytes.
                    var byteCount = frames * blockAlign;

                    try
                    {
                        if (byteCount > 0)
                        {
                            if (byteCount > buffer.Length)
                            {
                                buffer = new byte[byteCount];
                            }

                            // Silent packets and a null data pointer are delivered as zeroed bytes
                            // of the same length, so the output keeps its timing.
                            if ((flags & AudioClientBufferFlags.Silent) != 0 || data == IntPtr.Zero)
                            {
                                Array.Clear(buffer, 0, byteCount);
                            }
                            else
                            {
                                Marshal.Copy(data, buffer, 0, byteCount);
                            }
                        }
                    }
                    finally
                    {
                        // Released in finally so that the client gets its buffer back even if
                        // copying throws; resampling then runs on the copied bytes.
                        captureClient.ReleaseBuffer(frames);
                    }

                    if (byteCount > 0)
                    {
                        var chunks = resampler.Resample(buffer.AsSpan(0, byteCount));
                        // Read once into a local so that an unsubscribe during the foreach cannot
                        // change the delegate being invoked.
                        var handlers = OnPcm16Mono16kChunk;
                        if (handlers != null && chunks.Count > 0)
                        {
                            foreach (var chunk in chunks)
                            {
                                if (!_isRunning || token.IsCancellationRequested) break;
                                handlers(chunk);
                            }
                        }
                    }

                    packetSize = captureClient.GetNextPacketSize();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors raised after _isRunning is cleared are dropped silently; only errors during
            // active capture are reported.
            if (_isRunning)
            {
                OnDiagnostic?.Invoke("Process loopback capture error: " + ex.Message);
            }
        }
    }

    private void OnLoopbackDataAvailable(object? sender, WaveInEventArgs e)
    {
        // A cheap unlocked check first; it is repeated under the lock because StopAsync may set
        // the resampler to null in between.
        if (!_isRunning || e.BytesRecorded <= 0) return;

        List<byte[]> items;
        lock (_syncRoot)
        {
            if (!_isRunning || _loopbackResampler is null) return;
            items = _loopbackResampler.Resample(e.Buffer.AsSpan(0, e.BytesRecorded));
        }

        if (items.Count == 0) return;

        var handlers = OnPcm16Mono16kChunk;
        if (handlers is null) return;

        foreach (var item in items)
        {
            // Stops partway through a batch as soon as StopAsync clears the flag.
            if (!_isRunning) return;
            handlers(item);
        }
    }

    /// <summary>
    /// Marks the recorder stopped when NAudio ends recording, so callbacks stop forwarding; the
    /// fields stay set until StopAsync runs.
    /// </summary>
    private void OnLoopbackRecordingStopped(object? sender, StoppedEventArgs e)
    {
        _isRunning = false;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken token = default)
    {
        WasapiLoopbackCapture? loopbackCapture;
        AudioClient? audioClient;
        AudioCaptureClient? captureClient;
        AutoResetEvent? packetEvent;
        CancellationTokenSource? cancellation;
        Task? captureTask;

        // Cleared before the lock is taken, so the loop and callbacks start exiting while the
        // fields are being detached.
        _isRunning = false;

        // Fields are moved to locals under the lock and the slow teardown runs outside it, so
        // callbacks that take the lock are held up only briefly.
        lock (_syncRoot)
        {
            loopbackCapture = _loopbackCapture;
            _loopbackCapture = null;
            _loopbackResampler?.Reset();
            _loopbackResampler = null;
            audioClient = _processAudioClient;
            _processAudioClient = null;
            captureClient = _processCaptureClient;
            _processCaptureClient = null;
            packetEvent = _packetEvent;
            _packetEvent = null;
            _processResampler?.Reset();
            _processResampler = null;
            cancellation = _processCancellation;
            _processCancellation = null;
            captureTask = _processCaptureTask;
            _processCaptureTask = null;
            _excludesSelfAudio = false;
        }

        if (cancellation is not null)
        {
            try
            {
                cancellation.Cancel();
            }
            catch { }
        }

        try
        {
            // Wakes the loop from WaitOne so that it sees the cancellation without waiting out its
            // 50 ms timeout.
            packetEvent?.Set();
        }
        catch { }

        if (captureTask is not null)
        {
            try
            {
                // Waits up to 800 ms for the loop to exit; a loop still running after that is not
                // awaited again.
                await Task.WhenAny(captureTask, Task.Delay(800, CancellationToken.None)).ConfigureAwait(false);
            }
            catch { }
        }

        // Disposed only after the loop has had its chance to exit.
        cancellation?.Dispose();
        packetEvent?.Dispose();

        if (audioClient is not null || captureClient is not null)
        {
            // Stop and dispose run on the thread pool with a one-second cap, each in its own try
            // so that one failure does not skip the rest.
            await Task.WhenAny(Task.Run(() =>
            {
                try { audioClient?.Stop(); } catch { }
                try { captureClient?.Dispose(); } catch { }
                try { audioClient?.Dispose(); } catch { }
            }), Task.Delay(1000, CancellationToken.None)).ConfigureAwait(false);
        }

        if (loopbackCapture is not null)
        {
            // Unsubscribed before stopping, so the endpoint capture raises no further chunks into
            // this recorder.
            loopbackCapture.DataAvailable -= OnLoopbackDataAvailable;
            await Task.WhenAny(Task.Run(() =>
            {
                try { loopbackCapture!.StopRecording(); } catch { }
                try { loopbackCapture!.Dispose(); } catch { }
            }), Task.Delay(1000, CancellationToken.None)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Managed mirror of the PROPVARIANT layout that ActivateAudioInterfaceAsync receives; the blob
    /// size and pointer follow the type and reserved fields.
    /// </summary>
    private struct PropVariant
    {
        public ushort VarType;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint BlobSize;
        public uint Padding;
        public IntPtr BlobData;
    }

    /// <summary>
    /// Layout copied into the blob, with Size placed before the process-loopback parameters.
    /// </summary>
    private struct ActivationBuffer
    {
        public uint Size;
        public ProcessLoopbackParams Params;
    }

    private struct ProcessLoopbackParams
    {
        public uint TargetProcessId;
        public uint ProcessLoopbackMode;
    }
}
