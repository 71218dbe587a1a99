/*
 * Converts interleaved PCM frames into mono 16-bit little-endian samples at 16 kHz and returns
 * them in fixed-size byte chunks. The input frames can hold 16-bit integer, 32-bit integer or
 * 32-bit float samples. Each Resample call first averages the channels of every frame into a float
 * buffer. It then walks a fractional read position forward by the source-rate/16000 step,
 * box-averaging when that step is 2 or more and linearly interpolating otherwise. The read
 * position, the last mono sample and any pending bytes carry over between calls, so consecutive
 * calls form one continuous stream until Reset clears them.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace DictionaryCatalog;

/// <summary>
/// Chuyển PCM nhiều kênh (int16 / int32 / float) về mono 16-bit 16 kHz,
/// gom thành các khối có kích thước cố định.
/// </summary>
public sealed class PcmResampler
{
    /// <summary>
    /// Output rate in Hz.
    /// </summary>
    private const double TargetSampleRate = 16000d;

    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly bool _isFloat;
    private readonly int _bytesPerSample;
    private readonly double _step;
    private readonly int _chunkBytes;
    private readonly List<byte> _pending;
    /// <summary>
    /// Fractional index into the current call's mono buffer. After each call it is rebased to lie
    /// in [0, step).
    /// </summary>
    private double _position;
    private float _lastSample;
    private bool _hasLastSample;

    public PcmResampler(int sampleRate, int channels, bool isFloat, int bitsPerSample = 32, int chunkBytes = 6400)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        // Each output sample is 2 bytes, so an even size keeps every chunk made of whole samples.
        if (chunkBytes <= 0 || (chunkBytes & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        }

        _sampleRate = sampleRate;
        _channels = channels;
        _isFloat = isFloat;
        // Bytes per sample, never below 2. For example, 16 bits gives 2 and 32 gives 4.
        _bytesPerSample = Math.Max(2, bitsPerSample / 8);
        // Source frames consumed per output sample. For example, 48000 Hz gives 3.0 and 8000 Hz
        // gives 0.5.
        _step = sampleRate / TargetSampleRate;
        _chunkBytes = chunkBytes;
        _pending = new List<byte>(chunkBytes * 2);
    }

    /// <summary>Nhận một đoạn PCM thô, trả về các khối 16 kHz mono đã đủ kích thước.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public List<byte[]> Resample(ReadOnlySpan<byte> input)
    {
        var frameBytes = _channels * _bytesPerSample;
        // Integer division, so bytes after the last whole frame in this input are not read.
        var frameCount = input.Length / frameBytes;
        var chunks = new List<byte[]>();
        if (frameCount <= 0)
        {
            return chunks;
        }

        var mono = new float[frameCount];
        var channelScale = 1f / _channels;
        for (var frame = 0; frame < frameCount; frame++)
        {
            var frameOffset = frame * frameBytes;
            var sum = 0f;
            for (var channel = 0; channel < _channels; channel++)
            {
                var offset = frameOffset + channel * _bytesPerSample;
                if (_isFloat && _bytesPerSample == 4)
                {
                    sum += BinaryPrimitives.ReadSingleLittleEndian(input.Slice(offset, 4));
                }
                else if (_bytesPerSample == 2)
                {
                    // Divides by 2^15, mapping the int16 range onto [-1, 1).
                    sum += BinaryPrimitives.ReadInt16LittleEndian(input.Slice(offset, 2)) / 32768f;
                }
                else if (_bytesPerSample == 4)
                {
                    sum += BinaryPrimitives.ReadInt32LittleEndian(input.Slice(offset, 4)) / 2147483648f;
                }
            }

            mono[frame] = sum * channelScale;
        }

        while (_position < frameCount)
        {
            float value;
            if (_step >= 2d)
            {
                // Averages a window about one step wide centred on the position. With step 3 and
                // position 4.5, it averages mono[3] through mono[6].
                var from = Math.Max(0, (int)Math.Floor(_position - _step * 0.5));
                var to = Math.Min(frameCount - 1, (int)Math.Floor(_position + _step * 0.5));
                var total = 0f;
                var count = 0;
                for (var i = from; i <= to; i++)
                {
                    total += mono[i];
                    count++;
                }

                value = count > 0 ? total / count : mono[Math.Clamp((int)_position, 0, frameCount - 1)];
            }
            else
            {
                // With step 0.5 and position 2.5, this yields the midpoint of mono[2] and mono[3].
                // At the last frame, next falls back to that same frame.
                var index = (int)Math.Floor(_position);
                var fraction = _position - index;
                var current = index < 0 ? (_hasLastSample ? _lastSample : mono[0]) : mono[index];
                var next = index + 1 < frameCount ? mono[index + 1] : mono[frameCount - 1];
                value = (float)(current + (next - current) * fraction);
            }

            // Rescales to the int16 range and clamps, so values past ±1 saturate instead of
            // wrapping.
            var sample = (short)Math.Clamp(value * 32767f, -32768f, 32767f);
            // Low byte first, giving little-endian output.
            _pending.Add((byte)(sample & 0xFF));
            _pending.Add((byte)((sample >> 8) & 0xFF));
            // Samples add 2 bytes at a time and the chunk size is even, so pending reaches the
            // size exactly and emits at most one chunk per sample.
            if (_pending.Count >= _chunkBytes)
            {
                var chunk = new byte[_chunkBytes];
                _pending.CopyTo(0, chunk, 0, _chunkBytes);
                _pending.RemoveRange(0, _chunkBytes);
                chunks.Add(chunk);
            }

            _position += _step;
        }

        // Shifts the position into the next call's buffer. For example, 1001 after 1000 frames
        // becomes 1.
        _position -= frameCount;
        _lastSample = mono[frameCount - 1];
        _hasLastSample = true;
        return chunks;
    }

    /// <summary>Xoá buffer và trạng thái nội suy.</summary>
    public void Reset()
    {
        _pending.Clear();
        _position = 0d;
        _lastSample = 0f;
        _hasLastSample = false;
    }
}
