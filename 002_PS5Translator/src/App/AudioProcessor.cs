/*
 * Decodes 16-bit PCM WAV bytes into mono samples, optionally trims quiet edges, changes speed and
 * pitch, and re-encodes the result as a mono 16-bit WAV. ProcessWav drives the path: TryReadWav,
 * then TrimSilence, then either ChangePitch (which itself calls TimeStretch and then resamples) or
 * TimeStretch alone, and finally ToWavBytes. When nothing changes, the caller's own array is
 * returned. The only shared state is a thread-safe cache of Hann windows keyed by length.
 * GetWavDuration walks the same chunk layout on its own to report seconds, and falls back to an
 * estimate from text length.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace App;

public static class AudioProcessor
{
    /// <summary>
    /// One window per length, shared across threads; TimeStretch only reads the cached arrays.
    /// </summary>
    static readonly ConcurrentDictionary<int, double[]> hannCache = new();

    static double[] hann(int n)
    {
        return hannCache.GetOrAdd(n, static k =>
        {
            var w = new double[k];
            var twoPiK = 2 * Math.PI / Math.Max(1, k);
            // The (i + 0.5) offset samples bin centres, so no weight is exactly zero; for k=4 this
            // gives about 0.146, 0.854, 0.854, 0.146. Math.Max(1, k) avoids dividing by zero when
            // k is 0, where the loop is empty anyway.
            for (int i = 0; i < k; i++) w[i] = 0.5 * (1 - Math.Cos(twoPiK * (i + 0.5)));
            return w;
        });
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ApplyVolume(Span<short> samples, double gain)
    {
        // Gains within 0.015 of 1.0 leave the span untouched. Other gains are limited to 0..2, and
        // anything near zero mutes.
        if (samples.IsEmpty || Math.Abs(gain - 1.0) < 0.015) return;
        var g = Math.Clamp(gain, 0.0, 2.0);
        if (g <= 0.0001)
        {
            samples.Clear();
            return;
        }

        if (g <= 1.0)
        {
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)Math.Clamp((int)Math.Round(samples[i] * g), short.MinValue, short.MaxValue);
            return;
        }

        // Boosting soft-clips: past ±0.88 of full scale the excess is squeezed through tanh into
        // at most 0.12 more. For example, sample 30000 at g=1.5 gives x≈1.373, which becomes about
        // 0.9999, or roughly 32765 instead of a hard clip.
        for (int i = 0; i < samples.Length; i++)
        {
            var x = samples[i] / 32768.0 * g;
            if (x > 0.88) x = 0.88 + 0.12 * Math.Tanh((x - 0.88) / 0.12);
            else if (x < -0.88) x = -0.88 + 0.12 * Math.Tanh((x + 0.88) / 0.12);
            samples[i] = (short)Math.Clamp((int)Math.Round(x * 32767.0), short.MinValue, short.MaxValue);
        }
    }

    /// <summary>
    /// Accepts only a RIFF/WAVE file with PCM format 1 at 16 bits. Multi-channel frames are
    /// averaged to mono, and on failure the outputs stay empty and 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static bool TryReadWav(ReadOnlySpan<byte> wav, out short[] samples, out int sampleRate)
    {
        samples = [];
        sampleRate = 0;
        if (wav.Length < 44 || wav[0] != (byte)'R' || wav[1] != (byte)'I' || wav[2] != (byte)'F' || wav[3] != (byte)'F' ||
            wav[8] != (byte)'W' || wav[9] != (byte)'A' || wav[10] != (byte)'V' || wav[11] != (byte)'E') return false;

        var offset = 12;
        ushort audioFormat = 0;
        ushort channels = 0;
        ushort bitsPerSample = 0;
        int sampleRateInHeader = 0;
        ReadOnlySpan<byte> dataChunk = default;
        var fmtSeen = false;
        var dataSeen = false;

        while (offset + 8 <= wav.Length)
        {
            var chunkId = wav.Slice(offset, 4);
            var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(wav.Slice(offset + 4, 4));
            offset += 8;
            // A negative size, or one running past the end, is cut to the bytes that remain, so a
            // truncated file still yields its partial data.
            if (chunkSize < 0 || offset + (long)chunkSize > wav.Length) chunkSize = Math.Max(0, wav.Length - offset);
            if (chunkId[0] == (byte)'f' && chunkId[1] == (byte)'m' && chunkId[2] == (byte)'t' && chunkId[3] == (byte)' ' && chunkSize >= 16)
            {
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(offset, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(offset + 2, 2));
                sampleRateInHeader = BinaryPrimitives.ReadInt32LittleEndian(wav.Slice(offset + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(offset + 14, 2));
                fmtSeen = true;
            }
            else if (chunkId[0] == (byte)'d' && chunkId[1] == (byte)'a' && chunkId[2] == (byte)'t' && chunkId[3] == (byte)'a')
            {
                dataChunk = wav.Slice(offset, chunkSize);
                dataSeen = true;
                // Scanning stops at the first data chunk only once fmt has been seen; if data
                // comes before fmt, a later data chunk replaces the earlier one.
                if (fmtSeen) break;
            }
            // RIFF chunks are padded to an even length, so odd sizes skip one extra byte.
            offset += chunkSize + (chunkSize & 1);
        }
        if (!fmtSeen || !dataSeen || audioFormat != 1 || bitsPerSample != 16 || channels == 0 || sampleRateInHeader <= 0) return false;
        sampleRate = sampleRateInHeader;
        var frame = channels * 2;
        // Bytes left over after the last whole frame are dropped.
        var frameCount = dataChunk.Length / frame;
        if (frameCount == 0) return false;
        samples = new short[frameCount];
        if (channels == 1)
        {
            for (int i = 0; i < frameCount; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(dataChunk.Slice(i * 2, 2));
        }
        else
        {
            for (int i = 0; i < frameCount; i++)
            {
                int sum = 0;
                var fo = i * frame;
                for (int c = 0; c < channels; c++) sum += BinaryPrimitives.ReadInt16LittleEndian(dataChunk.Slice(fo + c * 2, 2));
                // Integer division truncates toward zero; for example, stereo 3 and -2 average to
                // 0.
                samples[i] = (short)(sum / channels);
            }
        }
        return true;
    }

    /// <summary>
    /// Writes the canonical 44-byte header for mono 16-bit PCM: byte rate is sampleRate*2 and block
    /// align is 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static byte[] ToWavBytes(ReadOnlySpan<short> samples, int sampleRate)
    {
        var dataSize = samples.Length * 2; var output = new byte[44 + dataSize];
        // The RIFF size field counts everything after its own 8 bytes: 36 header bytes plus the
        // data.
        Ascii(output.AsSpan(0, 4), "RIFF"); BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(4, 4), 36 + dataSize);
        Ascii(output.AsSpan(8, 4), "WAVE"); Ascii(output.AsSpan(12, 4), "fmt "); BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(16, 4), 16);
        BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(20, 2), 1); BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(22, 2), 1);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(24, 4), sampleRate); BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(28, 4), sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(32, 2), 2); BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(34, 2), 16);
        Ascii(output.AsSpan(36, 4), "data"); BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(40, 4), dataSize);
        for (int i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(44 + i * 2, 2), samples[i]);
        return output;
    }

    /// <summary>
    /// Keeps the span from the first to the last sample louder than threshold, widened by marginMs
    /// on each side. At 16000 Hz, 24 ms is 384 samples. All-quiet input comes back as an unchanged
    /// copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static short[] TrimSilence(ReadOnlySpan<short> samples, int sampleRate, short threshold = 320, int marginMs = 24)
    {
        if (samples.IsEmpty || sampleRate <= 0) return samples.ToArray();
        int first = -1;
        for (int i = 0; i < samples.Length; i++) { if (Math.Abs((int)samples[i]) > threshold) { first = i; break; } }
        if (first < 0) return samples.ToArray();
        int last = first;
        for (int i = samples.Length - 1; i >= first; i--) { if (Math.Abs((int)samples[i]) > threshold) { last = i; break; } }
        var margin = Math.Max(0, sampleRate * marginMs / 1000);
        var start = Math.Max(0, first - margin);
        var end = Math.Min(samples.Length - 1, last + margin);
        var length = end - start + 1;
        // A length covering the whole input means nothing was trimmed, so a full copy is returned.
        if (length <= 0 || length >= samples.Length) return samples.ToArray();
        return samples.Slice(start, length).ToArray();
    }

    /// <summary>
    /// Overlap-add stretch: the output has about samples.Length/ratio samples, so a ratio above 1
    /// shortens the sound. Block n is taken near input n*hop*ratio, nudged to the offset that best
    /// correlates with the previous block's continuation, then Hann-weighted and summed at hop
    /// spacing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static short[] TimeStretch(ReadOnlySpan<short> samples, int sampleRate, double speed)
    {
        var ratio = Math.Clamp(speed, 0.66d, 2.10d);
        // Returns a copy for a near-unity ratio, a bad rate, or input shorter than 40 ms
        // (sampleRate/25).
        if (Math.Abs(ratio - 1.0) < 0.02 || sampleRate <= 0 || samples.Length < sampleRate / 25) return samples.ToArray();

        // & ~1 forces an even window. At 48000 Hz: win 1152, hop 576, search 384, decimate 4,
        // sparse 4.
        var win = Math.Max(64, sampleRate * 24 / 1000 & ~1); // ~24 ms
        var hop = win / 2;
        var search = Math.Max(16, sampleRate * 8 / 1000); // ±8 ms
        // decimate thins the correlation sum and sparse steps over candidate offsets, trading
        // alignment precision for speed at higher rates.
        var decimate = sampleRate >= 40_000 ? 4 : sampleRate >= 20_000 ? 2 : 1;
        var sparse = sampleRate >= 40_000 ? 4 : 2;
        if (samples.Length <= win + hop) return samples.ToArray();

        // Output length, at least one window; 48000 samples at ratio 1.5 give 32000.
        var on = (int)Math.Max(win, Math.Round(samples.Length / ratio));
        // Rented arrays may be longer and hold stale values, so only the first on entries are
        // cleared and used. Both are returned in finally.
        var sum = ArrayPool<double>.Shared.Rent(on);
        var w = ArrayPool<double>.Shared.Rent(on);
        Array.Clear(sum, 0, on); Array.Clear(w, 0, on);
        var win2 = hann(win);
        try
        {
            var lastPos = 0;
            var outPos = 0;
            var block = 0;
            while (outPos < on)
            {
                var toCopy = Math.Min(win, on - outPos);
                var maxInput = Math.Max(0, samples.Length - toCopy);
                // Clamped so a full toCopy block can still be read from the input.
                var expectedIn = (int)Math.Clamp(Math.Round(block * hop * ratio), 0, maxInput);
                var pos = expectedIn;

                if (block > 0 && toCopy >= hop)
                {
                    // The previous block's natural continuation starts at lastPos + hop; matching
                    // candidates against it keeps the waveforms in phase across the overlap.
                    var overlapStart = Math.Clamp(lastPos + hop, 0, Math.Max(0, samples.Length - hop));
                    var m0 = Math.Max(0, expectedIn - search);
                    var m1 = Math.Min(maxInput, expectedIn + search);
                    var maxStart = Math.Max(0, samples.Length - hop);
                    if (m1 > maxStart) m1 = maxStart;
                    if (m0 <= m1)
                    {
                        var bestScore = double.NegativeInfinity;
                        var bestPos = m0;
                        for (int p = m0; p <= m1; p += sparse)
                        {
                            // The 1e-6 seeds keep the denominator nonzero on silence. The score is
                            // normalised cross-correlation, from -1 to 1.
                            double dot = 0, na = 1e-6, nb = 1e-6;
                            for (int k = 0; k < hop; k += decimate)
                            {
                                double a = samples[overlapStart + k];
                                double b = samples[p + k];
                                dot += a * b; na += a * a; nb += b * b;
                            }
                            var score = dot / Math.Sqrt(na * nb);
                            if (score > bestScore) { bestScore = score; bestPos = p; }
                        }
                        pos = bestPos;
                    }
                }

                // The final block may be shorter than win, and it skips the search when shorter
                // than hop.
                for (int i = 0; i < toCopy; i++)
                {
                    var h = win2[i];
                    sum[outPos + i] += samples[pos + i] * h;
                    w[outPos + i] += h;
                }

                lastPos = pos; outPos += hop; block++;
            }

            var dst = new short[on];
            for (int i = 0; i < on; i++)
            {
                // Dividing by the summed weights removes the window's amplitude ripple; points
                // with near-zero weight keep the raw sum.
                var y = w[i] > 1e-6 ? sum[i] / w[i] : sum[i];
                dst[i] = (short)Math.Clamp((int)Math.Round(y), short.MinValue, short.MaxValue);
            }
            return dst;
        }
        finally
        {
            ArrayPool<double>.Shared.Return(sum);
            ArrayPool<double>.Shared.Return(w);
        }
    }

    /// <summary>
    /// Shifts pitch by ratio while scaling duration by 1/strength. It stretches by strength/ratio
    /// first, then reads ratio input samples per output sample. With ratio 1.2 and strength 1,
    /// length L becomes about 1.2L and then about L again, with pitch raised by 1.2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static short[] ChangePitch(ReadOnlySpan<short> samples, int sampleRate, double speedRatio, double preservationStrength = 1.0)
    {
        var ratio = Math.Clamp(speedRatio, 0.75d, 1.35d);
        var strength = Math.Clamp(preservationStrength, 0.70d, 2.10d);
        // Near-unity ratio or fewer than 128 samples: no resampling is done, only the stretch by
        // strength when it differs from 1.
        if (Math.Abs(ratio - 1.0) < 0.02 || samples.Length < 128)
            return Math.Abs(strength - 1.0) < 0.02 ? samples.ToArray() : TimeStretch(samples, sampleRate, strength);
        var preScale = strength / ratio;
        var prescaled = TimeStretch(samples, sampleRate, preScale);
        int n = Math.Max(1, (int)Math.Round(prescaled.Length / ratio));
        var dst = new short[n];
        for (int i = 0; i < n; i++)
        {
            var src = i * ratio; var left = (int)src; var frac = src - left;
            var a = left < prescaled.Length ? prescaled[left] : (short)0;
            // At the end, b holds a; an index past the end reads as silence.
            var b = left + 1 < prescaled.Length ? prescaled[left + 1] : a;
            var value = (a + (b - a) * frac);
            dst[i] = (short)Math.Clamp((int)Math.Round(value), short.MinValue, short.MaxValue);
        }
        return dst;
    }

    /// <summary>
    /// Returns the same array it was given when the input is unreadable or no step changed
    /// anything. Speed counts only beyond ±0.02 and pitch strength only beyond ±0.03.
    /// </summary>
    public static byte[] ProcessWav(byte[] wav, double pitchStrength = 1.0, double speedRatio = 1.0, bool trimLeadingTrailing = true)
    {
        if (!TryReadWav(wav, out var samples, out var rate)) return wav;
        var changed = false;
        if (trimLeadingTrailing)
        {
            var trimmed = TrimSilence(samples, rate);
            if (trimmed.Length != samples.Length)
            {
                samples = trimmed;
                changed = true;
            }
        }
        var needsSpeed = Math.Abs(speedRatio - 1.0) >= 0.02;
        var needsPitch = Math.Abs(pitchStrength - 1.0) >= 0.03;
        if (needsSpeed)
        {
            // Strength is forwarded only when it passes its own threshold; otherwise 1.0 leaves
            // duration alone.
            samples = ChangePitch(samples, rate, speedRatio, needsPitch ? pitchStrength : 1.0);
            changed = true;
        }
        else if (needsPitch)
        {
            // Pitch strength alone changes only duration, by time-stretching without resampling.
            samples = TimeStretch(samples, rate, pitchStrength);
            changed = true;
        }
        if (!changed) return wav;
        return ToWavBytes(samples, rate);
    }

    /// <summary>
    /// Seconds are dataSize / (rate × channels × bytes per sample). Unlike TryReadWav, any format
    /// code and bit depth of 8 or more is accepted. For example, 96000 bytes of 48000 Hz mono
    /// 16-bit give 1.0 s.
    /// </summary>
    public static double GetWavDuration(ReadOnlySpan<byte> wav, string? fallbackText = null)
    {
        if (wav.Length >= 44 && wav[0] == (byte)'R' && wav[1] == (byte)'I' && wav[2] == (byte)'F' && wav[3] == (byte)'F' &&
            wav[8] == (byte)'W' && wav[9] == (byte)'A' && wav[10] == (byte)'V' && wav[11] == (byte)'E')
        {
            int offset = 12; ushort channels = 0, bits = 0; int dataSize = 0, sampleRate = 0; bool fmt = false, dataSeen = false;
            while (offset + 8 <= wav.Length)
            {
                var id = wav.Slice(offset, 4);
                var size = BinaryPrimitives.ReadInt32LittleEndian(wav.Slice(offset + 4, 4));
                offset += 8;
                if (size < 0 || offset + (long)size > wav.Length) size = Math.Max(0, wav.Length - offset);
                if (id[0] == (byte)'f' && id[1] == (byte)'m' && id[2] == (byte)'t' && id[3] == (byte)' ' && size >= 16)
                {
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(offset + 2, 2));
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(wav.Slice(offset + 4, 4));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(wav.Slice(offset + 14, 2));
                    fmt = true;
                }
                else if (id[0] == (byte)'d' && id[1] == (byte)'a' && id[2] == (byte)'t' && id[3] == (byte)'a')
                {
                    dataSize = size;
                    dataSeen = true;
                    if (fmt) break;
                }
                offset += size + (size & 1);
            }
            if (fmt && dataSeen && sampleRate > 0 && channels > 0 && bits >= 8 && dataSize > 0)
            {
                var denom = (long)sampleRate * channels * (bits / 8);
                if (denom > 0) return (double)dataSize / denom;
            }
        }
        // Fallback allows 0.055 s per trimmed character, limited to 0.55–24 s. For example, 20
        // characters give 1.1 s, and null gives 0.55.
        return Math.Clamp((fallbackText?.Trim().Length ?? 0) * 0.055, 0.55, 24d);
    }

    /// <summary>
    /// Writes a four-letter chunk tag; the returned byte count is discarded.
    /// </summary>
    static void Ascii(Span<byte> target, string value) => _ = System.Text.Encoding.ASCII.GetBytes(value.AsSpan(), target);
}
