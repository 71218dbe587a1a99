// Stand-in for the native TurboVoice runtime bridge (the Turbo TTS model runtime loaded from a
// native library), which cannot be had here. It keeps the bridge's calls and open/cancel/shutdown
// behaviour: opening needs the model file to exist, synthesis needs the voice's two files to exist,
// and the "speech" it streams is a plain deterministic tone per character, not a voice.
namespace Synthesis;

public sealed class SynthesisEngine : IDisposable
{
    private const int OutputSampleRate = 48000;

    private readonly object sync = new object();

    private volatile bool isOpen;

    private volatile string? activeBackend;

    private int cancelGeneration;

    private bool disposed;

    public bool IsOpen => isOpen;

    public string? ActiveBackend => activeBackend;

    /// <summary>The stand-in bridge is built in, so it is always available.</summary>
    public static bool IsBridgeAvailable()
    {
        return true;
    }

    /// <summary>Opens the model. Fails when the model file is missing or after Dispose.</summary>
    public bool Open(string modelPath, string? backendName, string? g2pLibraryPath, string backendPreference, int threads, int cacheSlots, out string? error)
    {
        lock (sync)
        {
            error = null;
            if (disposed)
            {
                error = "engine disposed";
                return false;
            }
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                error = "model file not found: " + modelPath;
                return false;
            }
            activeBackend = string.IsNullOrWhiteSpace(backendPreference) ? "cpu" : backendPreference.Trim();
            isOpen = true;
            return true;
        }
    }

    /// <summary>
    /// Streams the tone for the text to onSamples in chunks of chunkMilliseconds at 48000 Hz.
    /// Returns false when the engine is closed, a voice file is missing, or the run was cancelled.
    /// </summary>
    public bool Synthesize(string phonemes, bool hasPhonemes, string refCodesPath, string speakerEmbPath, Action<short[], int> onSamples, CancellationToken cancellation, out string? error, int chunkMilliseconds, int seed)
    {
        error = null;
        int generation = Volatile.Read(ref cancelGeneration);
        if (!isOpen)
        {
            error = "engine is not open";
            return false;
        }
        if (!File.Exists(refCodesPath) || !File.Exists(speakerEmbPath))
        {
            error = "voice files not found";
            return false;
        }
        short[] pcm = RenderTone(phonemes ?? string.Empty);
        int chunk = Math.Max(1, OutputSampleRate * Math.Max(1, chunkMilliseconds) / 1000);
        for (int offset = 0; offset < pcm.Length; offset += chunk)
        {
            if (cancellation.IsCancellationRequested || generation != Volatile.Read(ref cancelGeneration) || !isOpen)
            {
                return false;
            }
            onSamples(pcm[offset..Math.Min(pcm.Length, offset + chunk)], OutputSampleRate);
        }
        return !cancellation.IsCancellationRequested;
    }

    public void CancelSynthesis()
    {
        Interlocked.Increment(ref cancelGeneration);
    }

    public void Shutdown()
    {
        lock (sync)
        {
            isOpen = false;
            activeBackend = null;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            isOpen = false;
            activeBackend = null;
        }
    }

    /// <summary>
    /// 60 ms of tone per letter (pitch from the character), 40 ms of silence per blank, with 20 ms of
    /// leading and trailing silence like a real utterance.
    /// </summary>
    private static short[] RenderTone(string text)
    {
        List<short> samples = new List<short>();
        AddSilence(samples, 20);
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                AddSilence(samples, 40);
                continue;
            }
            double frequency = 180 + (c % 8) * 20;
            int count = OutputSampleRate * 60 / 1000;
            for (int i = 0; i < count; i++)
            {
                double envelope = Math.Min(1.0, Math.Min(i, count - i) / 480.0);
                samples.Add((short)(6000 * envelope * Math.Sin(2 * Math.PI * frequency * i / OutputSampleRate)));
            }
        }
        AddSilence(samples, 20);
        return samples.ToArray();
    }

    private static void AddSilence(List<short> samples, int milliseconds)
    {
        samples.AddRange(new short[OutputSampleRate * milliseconds / 1000]);
    }
}
