namespace Synthesis;

/// <summary>
/// Streaming silence trimmer for synthesized speech. Silence before the first sample above the
/// threshold is dropped except for a short lead margin, pauses inside the speech are shortened to
/// at most maxPauseMs, and trailing silence is held back until more speech arrives; Flush releases
/// only the tail margin of it.
/// </summary>
public sealed class SpeechSegmenter
{
    private readonly short threshold;

    private readonly int leadSamples;

    private readonly int tailSamples;

    private readonly int maxPauseSamples;

    private readonly Queue<short> preRoll = new Queue<short>();

    private readonly List<short> pendingSilence = new List<short>();

    private bool speechStarted;

    public SpeechSegmenter(int sampleRate, short threshold, int leadMarginMs, int tailMarginMs, int maxPauseMs)
    {
        int rate = Math.Max(1, sampleRate);
        this.threshold = threshold;
        leadSamples = Math.Max(0, rate * leadMarginMs / 1000);
        tailSamples = Math.Max(0, rate * tailMarginMs / 1000);
        maxPauseSamples = Math.Max(0, rate * maxPauseMs / 1000);
    }

    /// <summary>
    /// Returns the samples that can be released now. A chunk of silence may return nothing; those
    /// samples are held and come out with the next speech or at Flush.
    /// </summary>
    public short[] Process(short[] pcm)
    {
        List<short> output = new List<short>(pcm.Length);
        foreach (short sample in pcm)
        {
            bool loud = Math.Abs((int)sample) > threshold;
            if (!speechStarted)
            {
                if (!loud)
                {
                    preRoll.Enqueue(sample);
                    if (preRoll.Count > leadSamples)
                    {
                        preRoll.Dequeue();
                    }
                    continue;
                }
                // Speech starts: the lead margin kept so far goes out before the first loud sample.
                output.AddRange(preRoll);
                preRoll.Clear();
                speechStarted = true;
                output.Add(sample);
                continue;
            }
            if (!loud)
            {
                pendingSilence.Add(sample);
                continue;
            }
            ReleasePause(output);
            output.Add(sample);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Ends the utterance: returns up to the tail margin of the held silence and resets the state,
    /// so the instance can trim the next utterance. Nothing comes out if no speech was seen.
    /// </summary>
    public short[] Flush()
    {
        short[] tail = speechStarted
            ? pendingSilence.GetRange(0, Math.Min(tailSamples, pendingSilence.Count)).ToArray()
            : Array.Empty<short>();
        pendingSilence.Clear();
        preRoll.Clear();
        speechStarted = false;
        return tail;
    }

    private void ReleasePause(List<short> output)
    {
        if (pendingSilence.Count <= maxPauseSamples)
        {
            output.AddRange(pendingSilence);
        }
        else
        {
            // A long pause keeps its two edges, half of the allowed length each, so the decay of
            // the previous word and the onset of the next one stay intact.
            int half = maxPauseSamples / 2;
            output.AddRange(pendingSilence.GetRange(0, half));
            output.AddRange(pendingSilence.GetRange(pendingSilence.Count - (maxPauseSamples - half), maxPauseSamples - half));
        }
        pendingSilence.Clear();
    }
}
