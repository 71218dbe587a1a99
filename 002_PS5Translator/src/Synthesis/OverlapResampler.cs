using App;

namespace Synthesis;

/// <summary>
/// Streaming speed changer for synthesized chunks. Each chunk is time-stretched on its own
/// (AudioProcessor.TimeStretch, pitch kept); the last overlapMs of output is held back and
/// cross-faded into the start of the next stretched chunk so chunk seams do not click. At speed
/// 1 (within 2%) chunks pass through unchanged and are only delayed by the held tail.
/// </summary>
public sealed class OverlapResampler
{
    private readonly int sampleRate;

    private readonly int overlapSamples;

    private short[] tail = Array.Empty<short>();

    public OverlapResampler(int sampleRate, int overlapMs)
    {
        this.sampleRate = Math.Max(1, sampleRate);
        overlapSamples = Math.Max(0, this.sampleRate * overlapMs / 1000);
    }

    public short[] Process(short[] samples, double speed)
    {
        if (samples.Length == 0)
        {
            return Array.Empty<short>();
        }
        bool stretch = Math.Abs(speed - 1.0) >= 0.02;
        short[] block = stretch ? AudioProcessor.TimeStretch(samples, sampleRate, speed) : samples;
        short[] combined;
        int fade = stretch ? Math.Min(tail.Length, block.Length) : 0;
        combined = new short[tail.Length + block.Length - fade];
        Array.Copy(tail, combined, tail.Length - fade);
        for (int i = 0; i < fade; i++)
        {
            // Linear cross-fade: the held tail fades out while the new chunk fades in.
            double w = (i + 1) / (double)(fade + 1);
            double mixed = tail[tail.Length - fade + i] * (1.0 - w) + block[i] * w;
            combined[tail.Length - fade + i] = (short)Math.Clamp((int)Math.Round(mixed), short.MinValue, short.MaxValue);
        }
        Array.Copy(block, fade, combined, tail.Length, block.Length - fade);
        if (combined.Length <= overlapSamples)
        {
            tail = combined;
            return Array.Empty<short>();
        }
        int release = combined.Length - overlapSamples;
        tail = combined[release..];
        return combined[..release];
    }

    /// <summary>Returns the held tail and clears it.</summary>
    public short[] Flush()
    {
        short[] rest = tail;
        tail = Array.Empty<short>();
        return rest;
    }

    /// <summary>
    /// Halves the sample rate: each output sample is a [1, 2, 1] / 4 low-pass of its input
    /// neighbourhood, with the edges repeating the end samples.
    /// </summary>
    public static short[] DecimateByTwo(short[] samples)
    {
        short[] output = new short[(samples.Length + 1) / 2];
        for (int i = 0; i < output.Length; i++)
        {
            int center = i * 2;
            int left = samples[Math.Max(0, center - 1)];
            int right = samples[Math.Min(samples.Length - 1, center + 1)];
            output[i] = (short)((left + 2 * samples[center] + right) / 4);
        }
        return output;
    }
}
