/*
 * Wraps a TurboSpeechEngine behind ITtsEngine and IDisposable, building it from an ITurboEngine
 * installer and an optional EventBus. The public members use their own names, and each explicit
 * ITtsEngine member routes to one of them. For example, an interface call to WaitForReady passes
 * through StopAsync before reaching the engine. CreateDefaultOptions picks the thread count and
 * the other engine options from the processor count and the available GC memory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition
{
    /// <summary>
    /// Every member forwards to one TurboSpeechEngine. Event handlers are attached directly to the
    /// engine and stay attached as long as it does, unless they are removed.
    /// </summary>
    public sealed class TranslationRuntime : global::DictionaryCatalog.ITtsEngine, IDisposable
    {
        private readonly global::Synthesis.TurboSpeechEngine _coordinator;

        public event Action<global::DictionaryCatalog.RuntimeHealth>? OnHealthAlert
        {
            add => _coordinator.OnHealthAlert += value;
            remove => _coordinator.OnHealthAlert -= value;
        }

        public event Action<string>? OnDiagnostic
        {
            add => _coordinator.OnDiagnostic += value;
            remove => _coordinator.OnDiagnostic -= value;
        }

        public TranslationRuntime(global::DictionaryCatalog.ITurboEngine installer, global::Messaging.EventBus? eventBus = null)
        {
            // CreateDefaultOptions is passed as a method group, which is a delegate rather than
            // its result, so options are computed whenever the engine invokes it. The three nulls
            // and eventBus fill the remaining engine parameters.
            _coordinator = new global::Synthesis.TurboSpeechEngine(installer, CreateDefaultOptions, null, null, null, eventBus);
        }

        public bool IsReady => _coordinator.IsReady;

        public bool IsBusy => _coordinator.IsBusy;

        public bool IsLoaded => _coordinator.IsLoaded;

        public string ActiveBackend => _coordinator.ActiveBackend;

        /// <summary>
        /// A call written as Load() binds to this parameterless overload, not to Load(bool) with
        /// its default, because C# prefers the candidate that needs no optional arguments filled
        /// in. Only an explicit bool reaches the other overload.
        /// </summary>
        public void Load()
        {
            _coordinator.Load();
        }

        public void Unload()
        {
            _coordinator.Unload();
        }

        public void Load(bool includeTelemetry = false)
        {
            _coordinator.Load(includeTelemetry);
        }

        public void Reset()
        {
            _coordinator.Reset();
        }

        /// <summary>
        /// Returns the engine's WaitForReady task for the given token, and ITtsEngine.WaitForReady
        /// is mapped here.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _coordinator.WaitForReady(cancellationToken);
        }

        /// <summary>
        /// Calls the engine's Cancel, and ITtsEngine.Cancel is mapped to this method.
        /// </summary>
        public void Release()
        {
            _coordinator.Cancel();
        }

        /// <summary>
        /// Forwards every argument in order to SynthesizeStreaming. When omitted, expectedRevision
        /// defaults to 0 and onTurnAcquired to null.
        /// </summary>
        public Task<global::DictionaryCatalog.SynthesisResult> TranslateAudioAsync(string text, string speaker, double speed, Action<short[], int> onChunk, CancellationToken cancellationToken, long expectedRevision = 0L, Action? onTurnAcquired = null)
        {
            return _coordinator.SynthesizeStreaming(text, speaker, speed, onChunk, cancellationToken, expectedRevision, onTurnAcquired);
        }

        /// <summary>
        /// Forwards to the engine's Synthesize in the same order. When omitted, contextSkipSeconds
        /// defaults to 1, expectedRevision to 0 and onTurnAcquired to null.
        /// </summary>
        public Task<byte[]> SynthesizeSpeechAsync(string text, string speaker, double speed, bool useContextWindow, CancellationToken cancellationToken, double contextSkipSeconds = 1, long expectedRevision = 0L, Action? onTurnAcquired = null)
        {
            return _coordinator.Synthesize(text, speaker, speed, useContextWindow, cancellationToken, contextSkipSeconds, expectedRevision, onTurnAcquired);
        }

        void global::DictionaryCatalog.ITtsEngine.Cancel() => Release();

        Task global::DictionaryCatalog.ITtsEngine.WaitForReady(CancellationToken cancellationToken) => StopAsync(cancellationToken);

        /// <summary>
        /// The interface's voice and requestId arrive here under different names and are passed by
        /// position to TranslateAudioAsync.
        /// </summary>
        Task<global::DictionaryCatalog.SynthesisResult> global::DictionaryCatalog.ITtsEngine.SynthesizeStreaming(string text, string voice, double speed, Action<short[], int> onChunk, CancellationToken cancellationToken, long requestId, Action? onTurnAcquired)
            => TranslateAudioAsync(text, voice, speed, onChunk, cancellationToken, requestId, onTurnAcquired);

        /// <summary>
        /// Like the member above, this forwards by position, so each interface argument lands in
        /// the parameter at the same place in SynthesizeSpeechAsync.
        /// </summary>
        Task<byte[]> global::DictionaryCatalog.ITtsEngine.Synthesize(string text, string voice, double speed, bool normalize, CancellationToken cancellationToken, double volume, long requestId, Action? onTurnAcquired)
            => SynthesizeSpeechAsync(text, voice, speed, normalize, cancellationToken, volume, requestId, onTurnAcquired);

        internal static global::PronounGuides.RuntimeOptions CreateDefaultOptions()
        {
            // At 12 or more logical processors the count is 6. Below that it is half the
            // processors, clamped to the range 2 to 5: 8 gives 4, 11 gives 5 by integer division,
            // and 2 gives 1, which is raised to 2.
            int threadCount = Environment.ProcessorCount >= 12 ? 6 : Math.Clamp(Environment.ProcessorCount / 2, 2, 5);
            // The pattern matches only a positive value up to 10737418240 bytes. An unreported 0
            // or anything larger takes the first return, while a machine reporting 8589934592
            // bytes skips it.
            if (!(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes is > 0 and <= 10737418240L))
            {
                return new global::PronounGuides.RuntimeOptions(EmbeddedResourceStore.Lookup(204, 6510, 4, -909497593), threadCount, 25, true, true, EmbeddedResourceStore.Lookup(1583, 44087, 12, -313743881), null);
            }
            // In this branch the thread count is capped at 4, so 16 processors give 6 and then 4,
            // and the third argument is 8 instead of 25. The second Lookup and the trailing true,
            // true and null are the same as in the other branch.
            return new global::PronounGuides.RuntimeOptions(EmbeddedResourceStore.Lookup(1582, 44074, 13, -266306277), Math.Min(threadCount, 4), 8, true, true, EmbeddedResourceStore.Lookup(1583, 44087, 12, -313743881), null);
        }

        /// <summary>
        /// Ends the engine's lifetime. Every other member of this class goes to the same engine, so
        /// the object should not be used after this call.
        /// </summary>
        public void Dispose()
        {
            _coordinator.Dispose();
        }
    }
}
