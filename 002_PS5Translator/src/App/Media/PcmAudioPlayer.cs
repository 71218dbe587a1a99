/*
 * Plays stereo 16-bit audio at 48 kHz from a remote play session. The constructor sets the sink
 * format and starts a background thread. That thread first discards up to 12 queued blocks, then
 * loops: RenderPcmBlock reads a block, ramps the gain toward the current volume and writes bytes
 * to the sink. ComputeBackoffStep then picks a wait on the stop event. Volume and mute are set
 * from other threads through atomically read fields that the worker samples once per block.
 * Dispose signals stop, waits briefly for the thread, flushes the sink and disposes it only if
 * owned.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using DictionaryCatalog;
using RemotePlay.Sessions;

namespace App.Media;

/// <summary>
/// Pulls PCM audio from a remote play session on a dedicated thread and writes it to an audio sink with volume and mute control.
/// </summary>
public sealed class PcmAudioPlayer : IDisposable
{
    private const int SampleRate = 48_000;
    private const int Channels = 2;
    /// <summary>
    /// A block holds 1920 frames, which is 40 ms at 48 kHz: 3840 samples, or 7680 bytes.
    /// </summary>
    private const int FramesPerBuffer = 1920;
    private readonly RemotePlaySession _source;
    private readonly IAudioSink _sink;
    private readonly bool _ownsSink;
    private readonly Thread _worker;
    /// <summary>
    /// The float volume is stored as its int bits so Volatile reads and writes move it atomically
    /// between threads.
    /// </summary>
    private int _volumeBits;
    private int _mutedSignal;
    private int _disposed;
    /// <summary>
    /// Only the worker thread touches this value after construction. It holds the gain reached at
    /// the end of the last block, so the next block's ramp continues from it.
    /// </summary>
    private float _currentGain;
    /// <summary>
    /// The event doubles as the stop flag and as an interruptible sleep for the worker's backoff
    /// waits.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new(false);

    public PcmAudioPlayer(RemotePlaySession source, IAudioSink sink, double volume = 1d, bool startMuted = false, bool ownsSink = true)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(sink);
        _source = source;
        _sink = sink;
        _ownsSink = ownsSink;
        float normalized = NormalizeVolume(volume);
        _volumeBits = BitConverter.SingleToInt32Bits(normalized);
        _mutedSignal = startMuted ? 1 : 0;
        // The starting gain equals the volume, so playback begins at full level without a fade-in,
        // unless the player starts muted.
        _currentGain = startMuted ? 0f : normalized;
        // The format is set before the thread starts, so the first write always finds a configured
        // sink.
        _sink.SetFormat(SampleRate, Channels);
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "PS5-CRT-triad-audio",
            Priority = ThreadPriority.AboveNormal
        };
        _worker.Start();
    }

    public RemotePlaySession Source => _source;

    public float Volume => BitConverter.Int32BitsToSingle(Volatile.Read(ref _volumeBits));

    public bool IsMuted => Volatile.Read(ref _mutedSignal) != 0;

    public bool IsRunning => Volatile.Read(ref _disposed) == 0 && !_stop.IsSet;

    public void SetVolume(double volume)
    {
        float normalized = NormalizeVolume(volume);
        Volatile.Write(ref _volumeBits, BitConverter.SingleToInt32Bits(normalized));
        // Dropping to effectively zero volume also flushes audio already queued in the sink, so it
        // stops at once instead of playing out.
        if (normalized <= 0.0001f) ClearStreamBestEffort();
    }

    public void SetMuted(bool muted)
    {
        int previous = Interlocked.Exchange(ref _mutedSignal, muted ? 1 : 0);
        // The sink is flushed only on the change from unmuted to muted. Repeated mute calls leave
        // it alone.
        if (muted && previous == 0) ClearStreamBestEffort();
    }

    public static float NormalizeVolume(double volume)
    {
        // Non-finite input falls back to full volume. Other values are clamped to the range 0 to
        // 1.
        if (double.IsNaN(volume) || double.IsInfinity(volume)) return 1f;
        if (volume <= 0d) return 0f;
        if (volume >= 1d) return 1f;
        return (float)volume;
    }

    // Drains queued audio; stops when a read comes back empty or short.
    public static int CountReadyBuffers(RemotePlaySession source, int maxBlocksPerCall = 12)
    {
        // The 12 limit caps one drain at about half a second of audio.
        if (source == null || maxBlocksPerCall <= 0) return 0;
        short[] block = new short[FramesPerBuffer * Channels];
        int total = 0;
        int blocks = 0;
        while (blocks < maxBlocksPerCall)
        {
            int readLength = source.Read(block);
            if (readLength <= 0) break;
            total += readLength;
            if (readLength < FramesPerBuffer) break; // Final partial read ran dry.
            blocks++;
        }

        return total;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int WriteScaledPcm16(System.ReadOnlySpan<short> monoSamples, int frames, float volume, bool muted, System.Span<byte> buffer)
    {
        if (frames <= 0 || monoSamples.IsEmpty || buffer.IsEmpty) return 0;
        // Samples are treated as interleaved stereo, so a frame is two samples. The count is
        // capped by both the source and the buffer, at two bytes per sample.
        int maxMono = Math.Min(monoSamples.Length, buffer.Length / 2);
        int sampleCount = Math.Min(frames * 2, maxMono);
        if (sampleCount <= 0) return 0;
        int byteCount = sampleCount * 2;

        // A silent block still reports its full byte count, so callers advance as if audio had
        // been written.
        if (muted || volume <= 0.0001f)
        {
            buffer.Slice(0, byteCount).Clear();
            return byteCount;
        }

        // At near-unity volume on a little-endian machine, the samples are copied byte for byte
        // without scaling.
        if (volume >= 0.999f && BitConverter.IsLittleEndian)
        {
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                    monoSamples.Slice(0, sampleCount)).CopyTo(buffer.Slice(0, byteCount));
            return byteCount;
        }
        float v = volume < 0f ? 0f : volume > 1f ? 1f : volume;
        for (int i = 0; i < sampleCount; i++)
        {
            // MathF.Round uses round-half-to-even. The product is clamped to the short range
            // before it is narrowed.
            int scaled = (int)MathF.Round(monoSamples[i] * v);
            if (scaled > 32767) scaled = 32767;
            else if (scaled < -32768) scaled = -32768;
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(buffer.Slice(i * 2, 2), (short)scaled);
        }
        return byteCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static int WriteRampedPcm16(
        System.ReadOnlySpan<short> monoSamples,
        int frames,
        float gain,
        float targetGain,
        bool muted,
        System.Span<byte> buffer,
        out float renderedGain)
    {
        float clampedGain = gain < 0f ? 0f : gain > 1f ? 1f : gain;
        float clampedTarget = muted ? 0f : targetGain < 0f ? 0f : targetGain > 1f ? 1f : targetGain;

        if (frames <= 0 || monoSamples.IsEmpty || buffer.IsEmpty)
        {
            renderedGain = clampedGain;
            return 0;
        }

        // Once the gain is within 0.0005 of the target there is no ramp, and the block is rendered
        // at the flat target gain.
        if (MathF.Abs(clampedTarget - clampedGain) < 0.0005f)
        {
            renderedGain = clampedTarget;
            return WriteScaledPcm16(monoSamples, frames, clampedTarget, muted, buffer);
        }

        // Each frame needs two source samples and four output bytes.
        int maxMono = Math.Min(monoSamples.Length / 2, buffer.Length / 4);
        int sampleCount = Math.Min(frames, maxMono);
        if (sampleCount <= 0)
        {
            renderedGain = clampedGain;
            return 0;
        }

        float current = clampedGain;
        // The gain moves at most 1/240 per frame, so a full 0 to 1 fade takes 240 frames, about 5
        // ms. A change from 0.5 to 1.0 finishes after 120 frames.
        float step = 1f / 240f;
        for (int i = 0; i < sampleCount; i++)
        {
            float delta = clampedTarget - current;
            if (MathF.Abs(delta) <= step) current = clampedTarget;
            else current += delta > 0f ? step : -step;
            int srcIndex = i * 2;
            int left = (int)MathF.Round(monoSamples[srcIndex] * current);
            int right = (int)MathF.Round(monoSamples[srcIndex + 1] * current);
            if (left > 32767) left = 32767; else if (left < -32768) left = -32768;
            if (right > 32767) right = 32767; else if (right < -32768) right = -32768;
            int dstIndex = srcIndex * 2;
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(buffer.Slice(dstIndex, 2), (short)left);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(buffer.Slice(dstIndex + 2, 2), (short)right);
        }

        // The gain reached at the last frame is reported so the caller can resume the ramp from
        // that point.
        renderedGain = current;
        return sampleCount * 4;
    }

    internal static int ComputeBackoffStep(int produced, ref int consecutiveFailures)
    {
        if (produced > 0)
        {
            consecutiveFailures = 0;
            // A full block means no wait. A partial block means the source is running low, so the
            // loop waits 3 ms.
            return produced < FramesPerBuffer ? 3 : 0;
        }

        // The counter stops at 100. The waits are 3 ms for failures 1 to 4, 6 ms for 5 to 16 and
        // 12 ms after that.
        if (consecutiveFailures < 100) consecutiveFailures++;
        if (consecutiveFailures > 16) return 12;
        if (consecutiveFailures <= 4) return 3;
        return 6;
    }

    private void WorkerLoop()
    {
        short[] monoSamples = new short[FramesPerBuffer * Channels];
        byte[] pcmBuffer = new byte[FramesPerBuffer * Channels * 2];
        int consecutiveFailures = 0;
        bool boosted = false;
        if (OperatingSystem.IsWindows())
        {
            // The timer resolution is raised to 1 ms so short waits on the stop event wake close
            // to on time. It is undone in the finally block only if it succeeded.
            try { boosted = timeBeginPeriod(1u) == 0u; }
            catch { }
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsIOS())
        {
            // Render-thread QoS promotion (USER_INTERACTIVE class).
            try { pthread_set_qos_class_self_np(0x21u, 0); }
            catch { }
        }
        try
        {
            // Audio that queued before the thread started is discarded, so playback starts near
            // live.
            CountReadyBuffers(_source, 12);
            while (!_stop.IsSet)
            {
                int produced = 0;
                try
                {
                    produced = RenderPcmBlock(monoSamples, pcmBuffer);
                }
                catch (ObjectDisposedException)
                {
                    break; // Shutdown race: the queue was detached before the worker observed stop.
                }
                catch
                {
                    // Setting the counter to 16 makes the next backoff step raise it to 17, so the
                    // loop waits 12 ms.
                    consecutiveFailures = 16; // Scaling failure: idle, never spin or throw.
                }

                int backoff = ComputeBackoffStep(produced, ref consecutiveFailures);
                // Waiting on the stop event lets Dispose wake the thread at once. If Dispose has
                // already disposed the event, the outer catch ends the loop.
                if (backoff > 0) _stop.Wait(backoff);
            }
        }
        catch (ObjectDisposedException)
        {
            // Player disposed while the worker was committing a block.
        }
        finally
        {
            if (boosted)
            {
                try { timeEndPeriod(1u); }
                catch { }
            }
        }
    }

    // Reads one block, ramps the gain toward the current volume and writes it to the sink; muted or silent blocks are dropped.
    private int RenderPcmBlock(short[] monoSamples, byte[] pcmBuffer)
    {
        int produced = _source.Read(monoSamples);
        if (produced <= 0) return 0;
        float gain = Volume;
        if (IsMuted || gain <= 0.0001f)
        {
            // The gain is reset to zero while muted or silent, so unmuting fades in from silence
            // instead of jumping to full volume.
            _currentGain = 0f;
            return produced;
        }
        int byteCount = WriteRampedPcm16(
            monoSamples, produced, _currentGain, gain, false, pcmBuffer, out float renderedGain);
        _currentGain = renderedGain;
        if (byteCount <= 0) return produced;
        // Only the bytes actually rendered are written. The return value is the read count, which
        // the backoff logic uses.
        _sink.Write(System.MemoryExtensions.AsSpan(pcmBuffer, 0, byteCount));
        return produced;
    }

    [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint timeEndPeriod(uint period);

    private void ClearStreamBestEffort()
    {
        try { _sink.Flush(); }
        catch { }
    }

    public void Dispose()
    {
        // The exchange makes Dispose run its body only once, even when it is called from several
        // threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _stop.Set(); }
        catch { }
        try
        {
            // The join is limited to 350 ms. If the thread is still running after that, it is left
            // behind as a background thread.
            if (_worker.IsAlive) _worker.Join(TimeSpan.FromMilliseconds(350));
        }
        catch { }
        try { _stop.Dispose(); } catch { }
        // The sink is flushed even when it is not owned, so queued audio does not keep playing
        // after disposal.
        ClearStreamBestEffort();
        if (_ownsSink)
        {
            try { _sink.Dispose(); }
            catch { }
        }
    }

    [System.Runtime.InteropServices.DllImport("libSystem.B.dylib", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int pthread_set_qos_class_self_np(uint qos_class, int relative_priority);
}
