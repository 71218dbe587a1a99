/*
 * Wraps a native speech engine so text becomes streamed 16-bit PCM chunks or a finished WAV byte
 * array, while tracking runtime health. Every open, synthesis, unload and dispose goes through one
 * async mutex, so only one native call holds the engine at a time. SynthesizeStreaming acquires
 * the mutex, opens the model through TryOpen if needed, and runs RunSynthesis on a worker thread.
 * RunSynthesis pipes each engine chunk through an optional silence trimmer and a speed resampler
 * before handing it to the caller. Timing from each run is fed to the AlertTracker, and alerts go
 * out through both an event and the optional subscription hub.
 */
using System.Diagnostics;
using App;
using App.Media;
using DictionaryCatalog;
using PronounGuides;

namespace Synthesis;

public sealed class TurboSpeechEngine : ITtsEngine, IDisposable
{
    /// <summary>
    /// Supplies the model path, per-voice asset paths, backend name and the installed flag that
    /// gates loading and synthesis.
    /// </summary>
    private readonly ITurboEngine installer;

    /// <summary>
    /// Read again on every open and synthesis, so changes to threads, backend or trimming take
    /// effect on the next call without rebuilding the engine.
    /// </summary>
    private readonly Func<RuntimeOptions> resolveProfile;

    /// <summary>
    /// Optional text-to-phoneme step; its flag is passed to the native engine to say whether the
    /// string is already phonemes rather than raw text.
    /// </summary>
    private readonly Func<string, (string Phonemes, bool Prepassed)>? prePhonemize;

    /// <summary>
    /// Optional gate checked after the mutex is held; returning false makes synthesis fail without
    /// touching the engine.
    /// </summary>
    private readonly Func<bool>? canSynthesize;

    /// <summary>
    /// Invoked after the native engine has been shut down by UnloadWhenIdle.
    /// </summary>
    private readonly Action? onConnectionRetired;

    private readonly ISubscriptionHub? subscriptionHub;

    /// <summary>
    /// Volatile so that threads checking it without the mutex see Dispose's write.
    /// </summary>
    private volatile bool disposed;

    private readonly SynthesisEngine engine = new SynthesisEngine();

    private readonly AlertTracker tracker = new AlertTracker();

    /// <summary>
    /// Serializes model loading, synthesis, unloading and disposal; IsBusy reports whether it is
    /// currently held.
    /// </summary>
    private readonly AsyncMutex mutex = new AsyncMutex();

    public event Action<RuntimeHealth>? OnHealthAlert;

    public event Action<string>? OnDiagnostic;

    public TurboSpeechEngine(ITurboEngine installer, Func<RuntimeOptions> resolveProfile, Func<string, (string Phonemes, bool Prepassed)>? prePhonemize = null, Func<bool>? canSynthesize = null, Action? onConnectionRetired = null, ISubscriptionHub? subscriptionHub = null)
    {
        this.installer = installer;
        this.resolveProfile = resolveProfile;
        this.prePhonemize = prePhonemize;
        this.canSynthesize = canSynthesize;
        this.onConnectionRetired = onConnectionRetired;
        this.subscriptionHub = subscriptionHub;
    }

    /// <summary>
    /// Requires an installed model and an available native bridge, but not a loaded model; IsLoaded
    /// reports that separately.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (disposed)
            {
                return false;
            }
            if (installer.IsTurboInstalled)
            {
                return SynthesisEngine.IsBridgeAvailable();
            }
            return false;
        }
    }

    public bool IsBusy => mutex.IsBusy;

    public bool IsLoaded => engine.IsOpen;

    public string? ActiveBackend => engine.ActiveBackend;

    public AlertTracker HealthTracker => tracker;

    /// <summary>
    /// This parameterless overload only dismisses alerts for the session; the bool overload below
    /// resets the tracker instead.
    /// </summary>
    public void Load()
    {
        tracker.DismissForSession();
    }

    public void Unload()
    {
        tracker.ClearAlert();
        Reset();
    }

    public void Load(bool preferTurbo = false)
    {
        tracker.Reset(preferTurbo);
    }

    public void Cancel()
    {
        engine.CancelSynthesis();
    }

    /// <summary>
    /// Returns at once when nothing can or needs to load, then checks again under the mutex so
    /// concurrent callers do not load the model twice. Cancellation is swallowed, and LoadModel's
    /// success flag is discarded.
    /// </summary>
    public async Task WaitForReady(CancellationToken cancellation)
    {
        if (!installer.IsTurboInstalled || disposed || engine.IsOpen)
        {
            return;
        }
        await mutex.AcquireAsync(long.MaxValue, cancellation).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (!disposed && !cancellation.IsCancellationRequested && !engine.IsOpen)
            {
                await Task.Run(LoadModel, cancellation).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            mutex.Release();
        }
    }

    public void Reset()
    {
        UnloadWhenIdle(2000, "reset");
    }

    /// <summary>
    /// Cancelling first lets a running synthesis finish and release the mutex within the timeout.
    /// Shutdown then runs whether or not the lock was obtained, and the mutex is released only if
    /// it was taken.
    /// </summary>
    public void UnloadWhenIdle(int timeoutMilliseconds, string diagnosticTag)
    {
        if (disposed)
        {
            return;
        }
        engine.CancelSynthesis();
        bool lockTaken = mutex.TryAcquire(long.MinValue, timeoutMilliseconds);
        try
        {
            if (!disposed)
            {
                engine.Shutdown();
                onConnectionRetired?.Invoke();
                tracker.Reset(clearDismissal: false);
                subscriptionHub?.Publish(new FailureReason(diagnosticTag));
            }
        }
        finally
        {
            if (lockTaken)
            {
                mutex.Release();
            }
        }
    }

    /// <summary>
    /// Feeds an externally measured duration and outcome to the tracker and raises an alert when
    /// the tracker asks for one.
    /// </summary>
    public RuntimeHealth RecordHealth(long durationBeforeRequest, bool turboSucceeded)
    {
        RuntimeHealth health = tracker.EvaluateCode(durationBeforeRequest, turboSucceeded);
        if (health.ShouldAlertUser)
        {
            RaiseAlert(health);
        }
        return health;
    }

    /// <summary>
    /// Fails fast on disposal, blank text, or a closed engine with no installed model. Because
    /// &amp;&amp; binds tighter than ||, an already open engine proceeds even if IsTurboInstalled
    /// is false.
    /// </summary>
    public async Task<SynthesisResult> SynthesizeStreaming(string text, string voiceId, double speed, Action<short[], int> onChunk, CancellationToken cancellation, long waitTimeout = 0L, Action? onTurnAcquired = null)
    {
        if (disposed || string.IsNullOrWhiteSpace(text) || !engine.IsOpen && !installer.IsTurboInstalled)
        {
            // Invoked on the early exit and again once the mutex is held, so a caller waiting for
            // its turn is notified on both paths.
            onTurnAcquired?.Invoke();
            return new SynthesisResult(false, 0.0);
        }
        await mutex.AcquireAsync(waitTimeout, cancellation).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            onTurnAcquired?.Invoke();
            if (disposed || cancellation.IsCancellationRequested)
            {
                return new SynthesisResult(false, 0.0);
            }
            if (canSynthesize != null && !canSynthesize())
            {
                return new SynthesisResult(false, 0.0);
            }
            VoiceAssetPaths? voice = installer.LoadVoice(voiceId);
            if (voice == null)
            {
                return new SynthesisResult(false, 0.0);
            }
            RuntimeOptions profile = resolveProfile();
            // Opens the model on first use; if it is already open, TryOpen's Open call runs under
            // the same lock.
            if (!TryOpen(profile))
            {
                return new SynthesisResult(false, 0.0);
            }
            string phonemes = text;
            bool hasPhonemes = false;
            if (prePhonemize != null)
            {
                (phonemes, hasPhonemes) = prePhonemize(text);
            }
            SpeechSegmenter? trimmer = (profile.UseStreamingSilenceTrimmer ? new SpeechSegmenter(48000, 140, 20, 24, 160) : null);
            OverlapResampler resampler = new OverlapResampler(48000, 12);
            long sampleCount = 0L;
            bool hasOutput = false;
            int sampleRate = 48000;
            long processingTicks = 0L;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The counters are captured locals passed by ref into RunSynthesis and written back at
            // its end, so they are read only after the awaited task completes.
            bool success = await Task.Run(() => RunSynthesis(phonemes, hasPhonemes, voice, speed, trimmer, resampler, onChunk, profile.DiagnosticTag, cancellation, ref sampleCount, ref hasOutput, ref sampleRate, ref processingTicks), cancellation).ConfigureAwait(continueOnCapturedContext: false);
            stopwatch.Stop();
            // Uses raw engine samples before trimming or resampling, at the last chunk's rate:
            // 96000 samples at 48000 Hz gives 2.0 seconds. Max(1, …) avoids dividing by zero.
            double durationSeconds = (double)sampleCount / (double)Math.Max(1, sampleRate);
            ReportPerformance(text, success, stopwatch.Elapsed.TotalSeconds, processingTicks, durationSeconds, cancellation);
            // Success also requires at least one non-empty chunk, so a run whose audio was
            // entirely trimmed away reports failure.
            return new SynthesisResult(success && hasOutput, durationSeconds);
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Collects every streamed chunk into one buffer, keeping the last reported sample rate for the
    /// header. Returns null on failure, empty output or cancellation.
    /// </summary>
    public async Task<byte[]?> Synthesize(string text, string voiceId, double speed, bool applyFilter, CancellationToken cancellation, double tempo = 1.0, long waitTimeout = 0L, Action? onTurnAcquired = null)
    {
        List<short> list = new List<short>(96000);
        int lastSampleRate = 48000;
        SynthesisResult result = await SynthesizeStreaming(text, voiceId, speed, delegate(short[] pcm, int sampleRate)
        {
            lastSampleRate = sampleRate;
            list.AddRange(pcm);
        }, cancellation, waitTimeout, onTurnAcquired).ConfigureAwait(continueOnCapturedContext: false);
        if (!result.Ok || list.Count == 0 || cancellation.IsCancellationRequested)
        {
            return null;
        }
        // The profile is resolved again here to decide whether silence still needs trimming.
        return BuildWav(list, lastSampleRate, tempo, applyFilter, resolveProfile().UseStreamingSilenceTrimmer);
    }

    /// <summary>
    /// Runs on a worker thread. The local counters are updated by OnSamples during the native call
    /// and copied to the ref parameters only at the end.
    /// </summary>
    private bool RunSynthesis(string phonemes, bool hasPhonemes, VoiceAssetPaths voice, double speed, SpeechSegmenter? trimmer, OverlapResampler resampler, Action<short[], int> onChunk, string diagnosticTag, CancellationToken cancellation, ref long totalSamples, ref bool producedOutput, ref int lastSampleRate, ref long totalProcessingTicks)
    {
        long sampleCount = 0L;
        bool hasOutput = false;
        int sampleRate = lastSampleRate;
        long processingTicks = 0L;
        // Each chunk the engine produces is routed to OnSamples; st receives the engine's error
        // text when it fails.
        bool result = engine.Synthesize(phonemes, hasPhonemes, voice.RefCodesPath, voice.SpeakerEmbPath, OnSamples, cancellation, out string? st, 300, 0);
        if (result && !cancellation.IsCancellationRequested)
        {
            long timestamp = Stopwatch.GetTimestamp();
            // After success, audio the trimmer held back is resampled and emitted before the
            // resampler's own tail, keeping output in order.
            if (trimmer != null)
            {
                short[] array = trimmer.Flush();
                if (array.Length != 0)
                {
                    short[] array2 = resampler.Process(array, speed);
                    // Only trimming and resampling time is counted, not the consumer's onChunk
                    // callback.
                    processingTicks += Stopwatch.GetTimestamp() - timestamp;
                    if (array2.Length != 0)
                    {
                        hasOutput = true;
                        onChunk(array2, sampleRate);
                    }
                    timestamp = Stopwatch.GetTimestamp();
                }
            }
            short[] array3 = resampler.Flush();
            processingTicks += Stopwatch.GetTimestamp() - timestamp;
            if (array3.Length != 0)
            {
                hasOutput = true;
                onChunk(array3, sampleRate);
            }
        }
        else if (!string.IsNullOrWhiteSpace(st) && !cancellation.IsCancellationRequested)
        {
            this.OnDiagnostic?.Invoke("[" + diagnosticTag + "] " + SecretRedactor.RedactSecrets(st));
        }
        totalSamples = sampleCount;
        producedOutput = hasOutput;
        lastSampleRate = sampleRate;
        totalProcessingTicks = processingTicks;
        return result;

        void OnSamples(short[] pcm, int chunkRate)
        {
            // A non-positive chunk rate falls back to 48000 Hz, and the last chunk's rate is the
            // one reported.
            sampleRate = ((chunkRate > 0) ? chunkRate : 48000);
            sampleCount += pcm.Length;
            long timestamp2 = Stopwatch.GetTimestamp();
            short[] array4 = ((trimmer != null) ? trimmer.Process(pcm) : pcm);
            // A chunk fully absorbed by the trimmer still has its processing time counted, but
            // nothing reaches the resampler or caller.
            if (array4.Length == 0)
            {
                processingTicks += Stopwatch.GetTimestamp() - timestamp2;
                return;
            }
            short[] array5 = resampler.Process(array4, speed);
            processingTicks += Stopwatch.GetTimestamp() - timestamp2;
            if (array5.Length != 0)
            {
                hasOutput = true;
                onChunk(array5, sampleRate);
            }
        }
    }

    /// <summary>
    /// Skips cancelled, failed and very short runs of 0.05 s of audio or less. Otherwise it
    /// subtracts post-processing time from wall time: 1.5 s total minus 0.2 s processing leaves 1.3
    /// s, judged against the audio length. The result is floored at 0.01 s.
    /// </summary>
    private void ReportPerformance(string text, bool success, double totalSeconds, long processingTicks, double audioSeconds, CancellationToken cancellation)
    {
        double num = (double)processingTicks / (double)Stopwatch.Frequency;
        if (cancellation.IsCancellationRequested)
        {
            return;
        }
        if (!success || audioSeconds <= 0.05)
        {
            return;
        }
        double durationSecondsForHealth = Math.Max(0.01, totalSeconds - num);
        RuntimeHealth health = tracker.EvaluateReading(text, durationSecondsForHealth, audioSeconds);
        if (health.ShouldAlertUser)
        {
            RaiseAlert(health);
        }
    }

    private void RaiseAlert(RuntimeHealth alert)
    {
        this.OnHealthAlert?.Invoke(alert);
        this.subscriptionHub?.Publish(new DecisionResult(alert));
    }

    /// <summary>
    /// Trims silence here only when the streaming trimmer did not already do it, so trimming
    /// happens once.
    /// </summary>
    private static byte[] BuildWav(List<short> pcm, int sampleRate, double tempo, bool applyFilter, bool useStreamingSilenceTrimmer)
    {
        short[] array = pcm.ToArray();
        if (!useStreamingSilenceTrimmer)
        {
            array = AudioProcessor.TrimSilence(array, sampleRate, 320, 24);
        }
        int num = sampleRate;
        // Decimation halves the rate, for example 48000 Hz becomes 24000 Hz; rates below 44100 are
        // left unchanged.
        if (applyFilter && num >= 44100)
        {
            array = OverlapResampler.DecimateByTwo(array);
            num /= 2;
        }
        // A tempo above 1.02 is passed to ApplyVolume on the samples; the sample rate is
        // unaffected.
        if (tempo > 1.02)
        {
            AudioProcessor.ApplyVolume(array, tempo);
        }
        return AudioProcessor.ToWavBytes(array, num);
    }

    private bool LoadModel()
    {
        return TryOpen(this.resolveProfile());
    }

    /// <summary>
    /// When the profile asks for external G2P paths, a missing backend name fails the open before
    /// the engine is touched.
    /// </summary>
    private bool TryOpen(RuntimeOptions profile)
    {
        string? text = (profile.PassExternalG2pPaths ? this.installer.GetBackendName() : null);
        if (profile.PassExternalG2pPaths && string.IsNullOrEmpty(text))
        {
            return false;
        }
        string? text2 = (profile.PassExternalG2pPaths ? NativeG2pLibrary.FindLibraryPath() : null);
        // Captured before Open so the tracker reset and ready diagnostic happen only on a
        // transition from closed to open.
        bool isOpen = this.engine.IsOpen;
        bool flag = this.engine.Open(this.installer.TurboGgufPath, text, text2, profile.BackendPreference, profile.Threads, profile.VoiceCacheSlots, out string? error);
        // The fallback is tried only when it is non-blank and differs case-insensitively from the
        // primary preference. Its error replaces the first only when it carries text.
        if (!flag && !string.IsNullOrWhiteSpace(profile.FallbackBackendPreference) && !string.Equals(profile.BackendPreference, profile.FallbackBackendPreference, StringComparison.OrdinalIgnoreCase))
        {
            flag = this.engine.Open(this.installer.TurboGgufPath, text, text2, profile.FallbackBackendPreference, profile.Threads, profile.VoiceCacheSlots, out string? error2);
            if (!flag && !string.IsNullOrWhiteSpace(error2))
            {
                error = error2;
            }
        }
        if (flag)
        {
            if (!isOpen)
            {
                this.tracker.Reset(clearDismissal: false);
                // The kv label is "cache8" when the backend preference mentions turboquant,
                // otherwise empty.
                string text3 = (profile.BackendPreference.Contains("turboquant", StringComparison.OrdinalIgnoreCase) ? "cache8" : string.Empty);
                this.OnDiagnostic?.Invoke($"[{profile.DiagnosticTag}] custom TurboVoice backend ready: {this.engine.ActiveBackend}, threads={profile.Threads}, cache_slots={profile.VoiceCacheSlots}, kv={text3}.");
            }
            return true;
        }
        this.OnDiagnostic?.Invoke("[" + profile.DiagnosticTag + "] custom TurboVoice unavailable: " + SecretRedactor.RedactSecrets(error ?? "unknown"));
        return false;
    }

    /// <summary>
    /// Sets disposed before cancelling so other entry points bail out, then waits up to 2000 ms for
    /// the mutex. The native engine is disposed even if the lock was not obtained.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        engine.CancelSynthesis();
        bool lockTaken = mutex.TryAcquire(long.MinValue, 2000);
        try
        {
            engine.Dispose();
        }
        finally
        {
            if (lockTaken)
            {
                mutex.Release();
            }
        }
    }
}
