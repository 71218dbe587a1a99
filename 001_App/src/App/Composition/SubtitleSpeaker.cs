/*
 * Turns subtitle lines into speech and plays them. Speak resolves a voice, stamps the line with
 * the current epoch, a turn ticket and turn cues, and writes it to a lane: one per voice with
 * per-character voices, one shared lane otherwise, and a separate lane for quick narration. Each
 * lane runs a synthesis pump, which tries the Turbo runtime, the voice server process, then the
 * Windows voice, and a playback loop, which plays clips through WASAPI or WaveOut or sends them to
 * the LAN server. Resets bump an epoch and swap its cancellation source, so everything queued
 * under the old one is dropped. Queue counts, the busy window and activity ticks are shared by all
 * lanes; an options generation counter keeps background engine tasks from acting on superseded
 * settings.
 */
#nullable enable
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using App.LiveSession;
using DictionaryCatalog;
using PronounGuides;
using ScreenTranslation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PS5Translator.Core.Modules.Tts;
using PS5Translator.Core.Tts;
using PS5Translator.Windows.Services;
using Windows.Media.SpeechSynthesis;

namespace App.Composition;

public sealed partial class SubtitleSpeaker : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly DependencyInstaller _dependencyInstaller;
    private readonly VoiceRuntimeInstaller _voiceRuntimeInstaller;
    private readonly SocketSession _socketSession;
    private readonly EngineHost _engineHost;
    private readonly Func<string> _languageProvider;
    private readonly Func<ClientHub> _lanServerProvider;
    private readonly Func<PronounResolver> _localizerProvider;
    /// <summary>
    /// Guards _activePlaybacks and every start or stop of a player, so a flush cannot race a clip
    /// that is just starting.
    /// </summary>
    private readonly object _playbackLock;
    /// <summary>
    /// Taken so that _epoch and _epochCts are read and replaced together; a request never carries
    /// one epoch's number with another epoch's token.
    /// </summary>
    private readonly object _epochLock;
    private readonly object _quickEpochLock;
    /// <summary>
    /// Linked to _disposeCts. ResetEpoch cancels it and installs a new one, which stops every
    /// main-lane wait and playback made under the old epoch.
    /// </summary>
    private CancellationTokenSource _epochCts;
    private CancellationTokenSource _quickEpochCts;
    /// <summary>
    /// Raised by each ResetEpoch. Requests and clips keep the value they were created under and are
    /// dropped once it no longer matches.
    /// </summary>
    private int _epoch;
    private int _quickEpoch;
    /// <summary>
    /// Total of uncompleted tickets across all lanes. EnqueueRequest adds one;
    /// TurnTicket.TryComplete takes it back exactly once through ReleaseQueueSlot.
    /// </summary>
    private int _queuedCount;
    /// <summary>
    /// Number of pumps synthesizing right now; CheckIdle leaves the engines loaded while it is
    /// above zero.
    /// </summary>
    private int _activeSynthesisCount;
    /// <summary>
    /// UTC ticks until which audio is expected to be audible. It only moves forward in
    /// ExtendPlaybackBusyWindow and is zeroed by ResetEpoch; Skip mode reads it.
    /// </summary>
    private long _playbackBusyUntilTicks;
    /// <summary>
    /// 0 or 1. ScheduleWarmup sets it by compare-exchange and EnsureWarmupAsync clears it when
    /// done, so warmups never overlap.
    /// </summary>
    private int _warmupScheduled;
    private SubtitleTtsOptions _options;
    /// <summary>
    /// Players that have started and are not yet released. Read and changed only under
    /// _playbackLock.
    /// </summary>
    private readonly List<PlaybackHandle> _activePlaybacks;
    /// <summary>
    /// Lanes by key, compared without case; GetLane creates a lane, and its two loops, the first
    /// time its key is seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, SynthLane> _lanes;
    /// <summary>
    /// One synthesis at a time across all engines and lanes.
    /// </summary>
    private readonly SemaphoreSlim _synthesisSlot;
    /// <summary>
    /// Caps the players open at once at MaxConcurrentPlaybacks.
    /// </summary>
    private readonly SemaphoreSlim _playbackSlot;
    /// <summary>
    /// Parent of both epoch sources and the token of every lane loop, so cancelling it stops all of
    /// them.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts;
    private ITtsEngine? _modelRuntime;
    /// <summary>
    /// Raised on every Options set; a background task started for one change does nothing when a
    /// later change has raised it again.
    /// </summary>
    private long _optionsGeneration;
    private long _lastPlaybackStartTicks;
    /// <summary>
    /// Environment.TickCount64 of the last line, enable or finished clip. 0 means no activity yet,
    /// and CheckIdle then unloads nothing.
    /// </summary>
    private long _lastActivityTicks;
    private readonly Timer _idleTimer;
    /// <summary>
    /// Each of these flags lets its diagnostic be raised once per instance instead of once per
    /// line.
    /// </summary>
    private bool _engineMissingReported;
    private bool _voiceMissingReported;
    private bool _wasapiFallbackReported;
    private bool _streamingFallbackReported;
    /// <summary>
    /// The last WASAPI endpoint that failed twice, and the tick until which CreatePlayer skips
    /// WASAPI for it.
    /// </summary>
    private string? _failedEndpointId;
    private long _failedEndpointUntilTicks;
    /// <summary>
    /// Serializes starting, stopping and talking to the voice server process, which reads one line
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _serverProcessGate;
    private Process? _serverProcess;
    /// <summary>
    /// -1 while no server process runs; EnsureServerProcess sets it when it starts one.
    /// </summary>
    private double _serverSpeedRatio;
    /// <summary>
    /// Rate at which the server's raw PCM is wrapped into WAV; read from the voice config at each
    /// start.
    /// </summary>
    private int _serverSampleRate;
    private bool _disposed;
    /// <summary>
    /// 1 once a narration has been queued; RunPlaybackPipeline clears it and treats a 1 as a sign
    /// that audio must be stopped.
    /// </summary>
    private int _quickNarrationActive;
    /// <summary>
    /// Chains main-lane lines so each one waits for the cue of the line before it.
    /// </summary>
    private readonly TurnSequencer _turnSequencer = new TurnSequencer();
    private readonly VoiceNameFormatter _voiceResolver = new VoiceNameFormatter();
    /// <summary>
    /// Rising number that Speak and the first narration sentence pass to the Turbo runtime with
    /// each call.
    /// </summary>
    private long _requestSequence;
    private Process? _serverOutputProcess;
    /// <summary>
    /// stdout channel of the server process in _serverOutputProcess; GetServerOutput reuses it
    /// while that process is the current one.
    /// </summary>
    private Channel<byte[]>? _serverOutput;

    /// <summary>
    /// Lines of one voice share a lane; this is the lane when every line uses one voice. It is the
    /// LAN server's default audio channel, so TV clients see the same channel name.
    /// </summary>
    private const string MainLaneKey = "__single__";
    /// <summary>At most this many lines wait across the lanes; older ones are shed first.</summary>
    private const int MaxQueuedLines = 3;
    /// <summary>
    /// Size of _playbackSlot.
    /// </summary>
    private const int MaxConcurrentPlaybacks = 3;
    /// <summary>The Turbo runtime streams 48 kHz mono.</summary>
    private const int TurboSampleRate = 48000;
    /// <summary>The next turn may start this long before the current clip ends.</summary>
    private const int TurnOverlapLeadMs = 250;

    /// <summary>
    /// Key of the quick narration lane. Main resets, trimming and flushes from main lines all skip
    /// this lane; only RunPlaybackPipeline clears it.
    /// </summary>
    private static string QuickNarrationLaneKey => EmbeddedResourceStore.Lookup(1030, 31474, 19, -284995253);

    /// <summary>
    /// The installers tell which engines are present; the providers are read at each use: the
    /// language of the system voice, the LAN server that may take the audio for TV clients, and
    /// the pronoun resolver that names speakers for per-character voices.
    /// </summary>
    public SubtitleSpeaker(HttpClient httpClient, DependencyInstaller dependencyInstaller, VoiceRuntimeInstaller voiceRuntimeInstaller, Func<string> languageProvider, Func<ClientHub> lanServerProvider, Func<PronounResolver> localizerProvider)
    {
        // Stored without a null check, unlike the installers below.
        _httpClient = httpClient;
        _dependencyInstaller = dependencyInstaller ?? throw new ArgumentNullException(nameof(dependencyInstaller));
        _voiceRuntimeInstaller = voiceRuntimeInstaller ?? throw new ArgumentNullException(nameof(voiceRuntimeInstaller));
        _socketSession = new SocketSession();
        _engineHost = new EngineHost(voiceRuntimeInstaller);
        _languageProvider = languageProvider;
        _lanServerProvider = lanServerProvider;
        _localizerProvider = localizerProvider;
        _playbackLock = new object();
        _epochLock = new object();
        _quickEpochLock = new object();
        _disposeCts = new CancellationTokenSource();
        // Both epoch sources are linked to the dispose source, so Dispose cancels every epoch at
        // once.
        _epochCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        _quickEpochCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        _options = new SubtitleTtsOptions();
        _activePlaybacks = new List<PlaybackHandle>();
        _lanes = new ConcurrentDictionary<string, SynthLane>(StringComparer.OrdinalIgnoreCase);
        _synthesisSlot = new SemaphoreSlim(1, 1);
        // Starts full: three clips may hold a slot at the same time.
        _playbackSlot = new SemaphoreSlim(MaxConcurrentPlaybacks, MaxConcurrentPlaybacks);
        _serverProcessGate = new SemaphoreSlim(1, 1);
        // -1 marks that no server process is running yet.
        _serverSpeedRatio = -1d;
        _serverSampleRate = VoiceConfigReader.DefaultSampleRate;
        // The idle check runs once a minute; CheckIdle itself waits for 10 idle minutes.
        _idleTimer = new Timer(OnIdleTimer, null, 60000, 60000);
    }

    /// <summary>
    /// Queues one line. interrupt drops what is queued and playing first; force speaks even while
    /// reading is off (the panel's preview); quickNarration reads the line on its own lane,
    /// sentence by sentence, replacing any narration in progress. Nothing is spoken for a blank
    /// line or after Dispose.
    /// </summary>
    public void Speak(string text, bool interrupt, string? speaker = null, bool force = false, bool quickNarration = false)
    {
        if (_disposed || string.IsNullOrWhiteSpace(text)) return;
        // One snapshot of the options is used for the whole call, even if Options is replaced
        // meanwhile.
        var options = _options;
        if (!options.Enabled && !force) return;
        MarkActivity();

        string spokenText = text.Trim();
        if (options.SpeakSpeakerName && !string.IsNullOrWhiteSpace(speaker))
        {
            // For example, speaker " Guard " and text "Halt." become "Guard: Halt.".
            spokenText = speaker.Trim() + ": " + spokenText;
        }

        var engineKind = ToEngineKind(options.Engine);
        TtsVoiceSpec? voice;
        try
        {
            // The resolver gets the game, the speaker, the engine kind and the installed-engine
            // check; an exception drops the line with a diagnostic.
            voice = _voiceResolver.ResolveVoice(options.ActiveGameId, speaker ?? string.Empty, engineKind, options.EnableMultiCharacterVoices,
                _localizerProvider?.Invoke(), options.GeminiVoiceName, options.DisabledVoiceIds, null, IsEngineInstalled, options.VieNeuTier);
        }
        catch (Exception ex)
        {
            RaiseDiagnostic("TTS: no voice for the line: " + ex.Message);
            return;
        }
        if (voice == null)
        {
            // Reported once per instance; later lines without a voice are dropped silently.
            if (!_voiceMissingReported)
            {
                _voiceMissingReported = true;
                RaiseDiagnostic("TTS: no voice is available for the selected engine.");
            }
            return;
        }

        // Warmup is scheduled before the quick-narration branch, so both paths load the engine
        // ahead of need.
        ScheduleWarmup(options);
        if (quickNarration)
        {
            SpeakQuickNarration(spokenText, voice, options);
            return;
        }

        // Interrupt mode treats every line as an interrupt.
        bool flush = interrupt || options.OverlapMode == TtsOverlapMode.Interrupt;
        // Skip drops the new line while something is still queued or audible.
        if (!flush && options.OverlapMode == TtsOverlapMode.Skip
            && (Volatile.Read(ref _queuedCount) > 0 || DateTimeOffset.UtcNow.UtcTicks < Interlocked.Read(ref _playbackBusyUntilTicks)))
        {
            // The busy window is compared in UTC ticks, the same clock ExtendPlaybackBusyWindow
            // writes.
            return;
        }

        int epoch;
        CancellationToken epochToken;
        if (flush)
        {
            // The sequencer is reset before the epoch, so the new line does not wait on the cue of
            // a line that is being dropped.
            _turnSequencer.Reset();
            (epoch, epochToken) = ResetEpoch();
        }
        else
        {
            lock (_epochLock)
            {
                // Read under the lock so the epoch number and its token belong together.
                epoch = _epoch;
                epochToken = _epochCts.Token;
            }
        }

        // With per-character voices each voice gets its own lane and pump; otherwise every line
        // shares the main lane.
        string laneKey = options.EnableMultiCharacterVoices ? voice.Id : MainLaneKey;
        var lane = GetLane(laneKey);
        // waitBeforePlay is the previous line's cue; nextCue is the one this line sets when it
        // nears its end.
        var (waitBeforePlay, nextCue) = _turnSequencer.Next();
        var enqueuedUtc = DateTimeOffset.UtcNow;
        var ticket = new TurnTicket(this, lane, enqueuedUtc);
        // The request carries the main epoch; IsPinnedVoice and IsQuickNarration are false, and
        // the sequence number is new.
        var request = new SynthesisRequest(spokenText, voice, laneKey, options, flush, epoch, enqueuedUtc, epochToken, ticket,
            waitBeforePlay, nextCue, false, false, Interlocked.Increment(ref _requestSequence));
        EnqueueRequest(lane, request);
        if (options.OverlapMode == TtsOverlapMode.Queue)
        {
            // Only Queue mode trims. With five lines pending across lanes, two rounds shed the two
            // oldest to get back to three.
            TrimQueuedClips(MaxQueuedLines);
        }
    }

    /// <summary>
    /// The quick lane is reset first, so a new narration replaces the old one. The first sentence
    /// flushes other audio; the rest follow through RunSynthesisLoopAsync, which waits for room.
    /// </summary>
    private void SpeakQuickNarration(string text, TtsVoiceSpec voice, SubtitleTtsOptions options)
    {
        RunPlaybackPipeline();
        int epoch;
        CancellationToken token;
        // Read after RunPlaybackPipeline has installed the new quick epoch, so these requests
        // belong to it.
        lock (_quickEpochLock)
        {
            epoch = _quickEpoch;
            token = _quickEpochCts.Token;
        }
        // Tells the next RunPlaybackPipeline that narration audio may be pending.
        Interlocked.Exchange(ref _quickNarrationActive, 1);
        var lane = GetLane(QuickNarrationLaneKey);
        var sentences = SplitSentences(text);
        var enqueuedUtc = DateTimeOffset.UtcNow;
        var ticket = new TurnTicket(this, lane, enqueuedUtc);
        // The first sentence has ForceFlushBeforeClip set, so when it starts, TryStartPlayback
        // stops every other player. Narration requests get no turn cues and play in lane order.
        EnqueueRequest(lane, new SynthesisRequest(sentences[0], voice, QuickNarrationLaneKey, options, true, epoch, enqueuedUtc, token, ticket,
            IsPinnedVoice: true, IsQuickNarration: true, SequenceNumber: Interlocked.Increment(ref _requestSequence)));
        if (sentences.Count > 1)
        {
            // The rest go through a loop that waits for channel room, so a long narration is not
            // cut by EnqueueRequest's eviction of older requests once eight are queued.
            _ = RunSynthesisLoopAsync(lane, sentences, 1, voice, options, epoch, token);
        }
    }

    /// <summary>
    /// Splits after '.', '!', '?', '…' and line breaks, keeping the marks. A text with no break is
    /// one sentence.
    /// </summary>
    private static List<string> SplitSentences(string text)
    {
        var sentences = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // For example, "Hi. Go! ok" gives "Hi.", "Go!" and "ok".
            if (c is '.' or '!' or '?' or '…' or '\n')
            {
                string part = text.Substring(start, i - start + 1).Trim();
                if (part.Length > 0) sentences.Add(part);
                start = i + 1;
            }
        }
        string rest = text.Substring(start).Trim();
        if (rest.Length > 0) sentences.Add(rest);
        // Keeps at least one entry, so sentences[0] is always valid: a text of "\n" yields one
        // empty string.
        if (sentences.Count == 0) sentences.Add(text.Trim());
        return sentences;
    }

    private void MarkActivity()
    {
        // TickCount64 is monotonic milliseconds, the same clock CheckIdle compares against.
        Volatile.Write(ref _lastActivityTicks, Environment.TickCount64);
    }

    public SubtitleTtsOptions Options
    {
        get => _options;
        set
        {
            var previous = _options;
            // The tier is normalized before storing; the record is copied only when normalizing
            // changed it.
            var normalizedVieNeuTier = TurboVieNeuVoiceCatalog.Normalize(value.VieNeuTier);
            var normalized = normalizedVieNeuTier == value.VieNeuTier
                ? value
                : value with { VieNeuTier = normalizedVieNeuTier };
            _options = normalized;
            // Compares the old and new options to decide which engines to stop or warm.
            ApplyVoiceConfiguration(previous, normalized);
            // Enabling counts as activity, so the idle check does not unload right after reading
            // is turned on.
            if (normalized.Enabled) MarkActivity();
        }
    }

    public event Action<string>? OnDiagnostic;

    public event Action<RuntimeHealth>? OnTurboPerformanceAlert;

    public void ReleaseEngine()
    {
        // Cancels the current runtime's work without unloading it.
        _modelRuntime?.Cancel();
    }

    public void AttachEngine(ITtsEngine runtime)
    {
        _modelRuntime = runtime;
        // The runtime's diagnostics and health alerts are passed on through this class's events.
        runtime.OnDiagnostic += RaiseDiagnostic;
        runtime.OnHealthAlert += RaiseHealthAlert;
    }

    public void ResetSynthesis()
    {
        // Stops the engine host and unloads the runtime; the server process is left running.
        _engineHost.Stop();
        _modelRuntime?.Unload();
    }

    private void ApplyVoiceConfiguration(SubtitleTtsOptions previous, SubtitleTtsOptions current)
    {
        // Raised even when nothing relevant changed, so a task queued by an earlier set sees it is
        // stale.
        long generation = Interlocked.Increment(ref _optionsGeneration);
        bool disabled = previous.Enabled && !current.Enabled;
        bool engineChanged = previous.Engine != current.Engine;
        bool tierChanged = previous.VieNeuTier != current.VieNeuTier;
        // Only disabling, an engine change or a tier change needs work.
        if (!disabled && !engineChanged && !tierChanged) return;

        if (disabled)
        {
            // Turning reading off drops everything queued and playing; the engines are unloaded on
            // a background task.
            ResetEpoch();
            Task.Run(() => RefreshEngineEnable(generation));
            return;
        }

        if (previous.Engine == TtsEngineMode.Offline || current.Engine == TtsEngineMode.Offline)
        {
            // Moving into or out of Offline drops what is queued, since those lines were made for
            // the other engine.
            ResetEpoch();
        }

        if (current.Engine == TtsEngineMode.Offline)
        {
            if (current.VieNeuTier == VieNeuQualityTier.High)
            {
                // Entering the High tier stops the engine host and the server process in the
                // background.
                Task.Run(() => ApplyVieNeuTier(generation));
            }
            else if (previous.VieNeuTier == VieNeuQualityTier.High)
            {
                // Leaving High unloads the model runtime. A tier change that touches neither case
                // does nothing here.
                Task.Run(() => ApplyEngineStop(generation));
            }
            return;
        }

        if (previous.Engine == TtsEngineMode.Offline || current.Engine != TtsEngineMode.Neural)
        {
            // Runs when leaving Offline or when the new engine is not Neural; for example, Cloud
            // to Neural runs nothing here.
            Task.Run(() => ApplyEngineSwitch(generation));
        }
    }

    private void RefreshEngineEnable(long generation)
    {
        // The options may have changed again before this task ran; then only the newest change
        // acts.
        if (_disposed || Volatile.Read(ref _optionsGeneration) != generation) return;
        // Reading was turned back on meanwhile, so the engines stay loaded.
        if (_options.Enabled) return;
        _engineHost.Stop();
        StopServerProcessSafely();
        _modelRuntime?.Unload();
    }

    private void ApplyVieNeuTier(long generation)
    {
        if (Volatile.Read(ref _optionsGeneration) != generation) return;
        // Rechecked because the tier may have changed again since this task was queued.
        if (_options.VieNeuTier != VieNeuQualityTier.High) return;
        _engineHost.Stop();
        StopServerProcessSafely();
    }

    private void ApplyEngineStop(long generation)
    {
        if (Volatile.Read(ref _optionsGeneration) != generation) return;
        // Skipped when the tier went back to High meanwhile.
        if (_options.VieNeuTier == VieNeuQualityTier.High) return;
        _modelRuntime?.Unload();
    }

    public void StopServerProcessSafely()
    {
        if (_disposed || _serverProcess == null) return;
        bool acquired = false;
        try
        {
            // Waits up to two seconds for the gate; StopServerProcess runs even when the wait
            // times out, and the gate is released only if it was taken.
            acquired = _serverProcessGate.Wait(2000);
        }
        catch (ObjectDisposedException)
        {
            // The gate was disposed, so Dispose is already stopping the process.
            return;
        }
        try
        {
            StopServerProcess();
        }
        finally
        {
            if (acquired)
            {
                try { _serverProcessGate.Release(); } catch (ObjectDisposedException) { }
            }
        }
    }

    private void CheckIdle()
    {
        if (_disposed) return;
        // Nothing is unloaded while lines are queued or being synthesized.
        if (Volatile.Read(ref _queuedCount) != 0 || Volatile.Read(ref _activeSynthesisCount) != 0) return;
        long now = Environment.TickCount64;
        long lastActivity = Volatile.Read(ref _lastActivityTicks);
        // Ten minutes of inactivity are required. With last activity at 0 min, the ticks at 1 to 9
        // min do nothing and the tick at 10 min unloads.
        if (lastActivity <= 0L || now - lastActivity < 600000L) return;

        // Each engine is stopped only if it holds something, so a second idle tick has nothing to
        // do.
        if (_engineHost.IsLoaded) _engineHost.Stop();
        var runtime = _modelRuntime;
        if (runtime != null && runtime.IsLoaded) runtime.Unload();
        if (_serverProcess != null) StopServerProcessSafely();
    }

    public static bool HasSystemVoiceInstalled()
    {
        try
        {
            // True when any installed Windows voice has a language starting with a stored prefix;
            // any exception from the voice list gives false.
            return SpeechSynthesizer.AllVoices.Any(voice =>
                voice.Language.StartsWith(EmbeddedResourceStore.Lookup(1066, 32121, 2, -1048973413), StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    public void HandleEngineReset()
    {
        // Clears the turn chain, the quick lane and the main epoch, then stops audio on the LAN
        // server too.
        _turnSequencer.Reset();
        RunPlaybackPipeline();
        ResetEpoch();
        _lanServerProvider?.Invoke()?.StopAudio();
    }

    public void RunPlaybackPipeline()
    {
        CancellationTokenSource previous;
        // Created outside the lock to keep the locked part short.
        var next = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        lock (_quickEpochLock)
        {
            previous = _quickEpochCts;
            _quickEpochCts = next;
            // Raising the quick epoch makes the narration loop and pumps drop any request made
            // before this reset.
            Interlocked.Increment(ref _quickEpoch);
        }

        // Clearing the flag here means a reset with nothing running stops no players.
        bool hadWork = Interlocked.Exchange(ref _quickNarrationActive, 0) != 0;
        if (_lanes.TryGetValue(QuickNarrationLaneKey, out var lane))
        {
            // Sheds the narration clip playing now; its ticket completes and its playback token is
            // cancelled.
            Volatile.Read(ref lane.CurrentShed)?.TryShed();
            // Queued requests and clips are completed, so the queue counts drop and nothing waits
            // on their cues.
            while (lane.SynthChannel.Reader.TryRead(out var request))
            {
                hadWork = true;
                request.Ticket.TryComplete();
                request.NextTurnOverlapCue?.TrySetResult(true);
            }
            while (lane.PlayChannel.Reader.TryRead(out var clip))
            {
                hadWork = true;
                clip.Ticket.TryComplete();
                clip.NextTurnOverlapCue?.TrySetResult(true);
            }
        }

        // Players are stopped only when narration was running or queued, so a reset with no
        // narration leaves other audio alone.
        if (hadWork)
        {
            lock (_playbackLock)
            {
                StopPlaybacksForLane(QuickNarrationLaneKey);
            }
            _lanServerProvider?.Invoke()?.StopAudio();
        }

        // The old source is cancelled only after the new one is in place, so new narration is not
        // caught by this cancel.
        try { previous.Cancel(); } catch { }
        // Disposal is delayed for code still holding the old token.
        DisposeAfterDelay(previous);
    }

    private static void DisposeAfterDelay(CancellationTokenSource cts)
    {
        Task.Run(async () =>
        {
            try
            {
                // Waits five seconds before disposing, so tasks still reading the old source's
                // token in that window do not hit a disposed source.
                await Task.Delay(5000).ConfigureAwait(false);
            }
            catch
            {
            }
            try { cts.Dispose(); } catch { }
        });
    }

    private bool IsCurrentEpoch(bool isQuickNarration, int epoch)
    {
        if (!isQuickNarration)
        {
            // Main-lane items are checked against _epoch, narration items against _quickEpoch, so
            // each reset only stales its own kind.
            return epoch == Volatile.Read(ref _epoch);
        }
        return epoch == Volatile.Read(ref _quickEpoch);
    }

    private SynthLane GetLane(string laneKey)
    {
        // CreateLane starts the new lane's pump and playback loop.
        return _lanes.GetOrAdd(laneKey, CreateLane);
    }

    private void EnqueueRequest(SynthLane lane, SynthesisRequest request)
    {
        lock (lane.EnqueueSync)
        {
            // Counts are raised before the write, so dropping this request below still balances
            // them through its ticket.
            Interlocked.Increment(ref lane.QueuedCount);
            Interlocked.Increment(ref _queuedCount);
            // Kept per lane; it is the time of the newest line enqueued on the lane.
            Volatile.Write(ref lane.LastEnqueuedUtcTicks, request.EnqueuedUtc.UtcTicks);

            // The channel holds eight and TryWrite fails when it is full. Each failure evicts the
            // oldest queued request and completes its ticket; after eight evictions, or when
            // nothing can be read, the new request is dropped instead.
            int attempts = 8;
            while (!lane.SynthChannel.Writer.TryWrite(request))
            {
                if (attempts-- <= 0 || !lane.SynthChannel.Reader.TryRead(out var dropped))
                {
                    request.Ticket.TryComplete();
                    request.NextTurnOverlapCue?.TrySetResult(true);
                    return;
                }
                dropped.Ticket.TryComplete();
                dropped.NextTurnOverlapCue?.TrySetResult(true);
            }
        }
    }

    private void TrimQueuedClips(int maxQueued)
    {
        // At most 64 rounds. The total also counts narration tickets, but only other lanes are
        // shed; the loop stops when no lane has anything left.
        for (int round = 0; round < 64 && Volatile.Read(ref _queuedCount) > maxQueued; round++)
        {
            SynthLane? oldestLane = null;
            long oldestTicks = long.MaxValue;
            foreach (var lane in _lanes.Values)
            {
                // Narration is never trimmed.
                if (lane.Key.Equals(QuickNarrationLaneKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (Volatile.Read(ref lane.QueuedCount) <= 0) continue;
                long? ticks = GetOldestPendingTicks(lane);
                // The lane whose oldest pending item was enqueued first is shed next.
                if (ticks.HasValue && ticks.Value < oldestTicks)
                {
                    oldestTicks = ticks.Value;
                    oldestLane = lane;
                }
            }
            if (oldestLane == null || !ShedOldest(oldestLane)) break;
        }
    }

    private static long? GetOldestPendingTicks(SynthLane lane)
    {
        // The clip playing now is the lane's oldest item, then the head of the play channel, then
        // the head of the synthesis channel.
        var shed = Volatile.Read(ref lane.CurrentShed);
        if (shed != null && !shed.IsShed && !shed.Clip.Ticket.IsCompleted)
        {
            return shed.Clip.EnqueuedUtc.UtcTicks;
        }
        if (lane.PlayChannel.Reader.TryPeek(out var clip) && !clip.Ticket.IsCompleted)
        {
            return clip.EnqueuedUtc.UtcTicks;
        }
        if (lane.SynthChannel.Reader.TryPeek(out var request) && !request.Ticket.IsCompleted)
        {
            return request.EnqueuedUtc.UtcTicks;
        }
        return null;
    }

    private static bool ShedOldest(SynthLane lane)
    {
        var shed = Volatile.Read(ref lane.CurrentShed);
        // The clip playing now is shed first; its guard cancels the playback.
        if (shed != null && shed.TryShed()) return true;
        if (lane.PlayChannel.Reader.TryRead(out var clip))
        {
            clip.Ticket.TryComplete();
            clip.NextTurnOverlapCue?.TrySetResult(true);
            return true;
        }
        if (lane.SynthChannel.Reader.TryRead(out var request))
        {
            request.Ticket.TryComplete();
            request.NextTurnOverlapCue?.TrySetResult(true);
            return true;
        }
        // False when the lane has nothing to shed, which ends TrimQueuedClips.
        return false;
    }

    private (int Epoch, CancellationToken Token) ResetEpoch()
    {
        // Drains every lane but the narration lane. A request enqueued after the drain under the
        // old epoch is still dropped by the pump's epoch check.
        foreach (var lane in _lanes.Values)
        {
            if (lane.Key.Equals(QuickNarrationLaneKey, StringComparison.OrdinalIgnoreCase)) continue;
            Volatile.Read(ref lane.CurrentShed)?.TryShed();
            while (lane.SynthChannel.Reader.TryRead(out var request))
            {
                request.Ticket.TryComplete();
                request.NextTurnOverlapCue?.TrySetResult(true);
            }
            while (lane.PlayChannel.Reader.TryRead(out var clip))
            {
                clip.Ticket.TryComplete();
                clip.NextTurnOverlapCue?.TrySetResult(true);
            }
        }

        var next = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
        CancellationTokenSource previous;
        int epoch;
        lock (_epochLock)
        {
            previous = _epochCts;
            _epochCts = next;
            // The new epoch number is returned with the new token, read in the same lock.
            epoch = Interlocked.Increment(ref _epoch);
        }
        lock (_playbackLock)
        {
            // Stops all players except narration ones; the lock keeps TryStartPlayback from adding
            // a player halfway.
            StopPlaybacksExcept(QuickNarrationLaneKey);
        }
        // Clears the busy window so Skip mode accepts the next line at once.
        Interlocked.Exchange(ref _playbackBusyUntilTicks, 0L);
        try { previous.Cancel(); } catch { }
        DisposeAfterDelay(previous);
        return (epoch, next.Token);
    }

    /// <summary>
    /// The core names the engine kinds differently: the offline VieNeu voices (with their Turbo
    /// tier) are its Cloud kind, the neural voice server its Piper kind, the Windows system voices
    /// its Local kind, and the default arm is Custom on both sides.
    /// </summary>
    internal static TtsEngineKind ToEngineKind(TtsEngineMode mode)
    {
        // Hybrid maps to the core's Turbo kind.
        return mode switch
        {
            TtsEngineMode.Offline => TtsEngineKind.Cloud,
            TtsEngineMode.Neural => TtsEngineKind.Piper,
            TtsEngineMode.Hybrid => TtsEngineKind.Turbo,
            TtsEngineMode.Cloud => TtsEngineKind.Local,
            _ => TtsEngineKind.Custom,
        };
    }

    private bool IsEngineInstalled(TtsEngineKind kind)
    {
        return kind switch
        {
            TtsEngineKind.Cloud => TurboFeature.IsEnabled && _options.VieNeuTier == VieNeuQualityTier.High
                ? _voiceRuntimeInstaller.IsTurboInstalled || _voiceRuntimeInstaller.IsInstalled
                : _voiceRuntimeInstaller.IsInstalled,
            TtsEngineKind.Piper => _dependencyInstaller.IsInstalled,
            _ => true,
        };
    }

    private async Task<T> RunWithSynthesisSlotAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        // The wait can be cancelled; it throws before the try, so the slot is released only when
        // it was taken.
        await _synthesisSlot.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            _synthesisSlot.Release();
        }
    }

    private static async Task SignalCueAfterDelayAsync(TaskCompletionSource<bool> cue, int delayMs, CancellationToken cancellationToken)
    {
        try
        {
            // Waits at least 80 ms. A 2.0 s clip gives 2000 - 250 = 1750 ms; a 0.2 s clip gives
            // -50, so 80 ms.
            await Task.Delay(Math.Max(80, delayMs), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The cue is set even when cancelled, so the next turn never waits forever.
            cue.TrySetResult(true);
        }
    }

    private void ReleaseQueueSlot(SynthLane lane)
    {
        // Clamped at zero, so a count can never go negative.
        if (Interlocked.Decrement(ref lane.QueuedCount) < 0)
        {
            Interlocked.Exchange(ref lane.QueuedCount, 0);
        }
        if (Interlocked.Decrement(ref _queuedCount) < 0)
        {
            Interlocked.Exchange(ref _queuedCount, 0);
        }
    }

    private void ExtendPlaybackBusyWindow(double seconds)
    {
        // Clips of 50 ms or less leave the window as it is.
        if (seconds <= 0.05) return;
        // Clamped to 0.15-18 s: a 30 s clip keeps the window open for 18 s from now.
        long busyUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(seconds, 0.15, 18d)).UtcTicks;
        long current = Interlocked.Read(ref _playbackBusyUntilTicks);
        // Compare-exchange loop that only moves the deadline forward; a later deadline set by
        // another clip is kept.
        while (busyUntil > current)
        {
            long observed = Interlocked.CompareExchange(ref _playbackBusyUntilTicks, busyUntil, current);
            if (observed == current) return;
            current = observed;
        }
    }

    private async Task EnsureWarmupAsync(bool warmModelRuntime, bool warmEngineHost, bool startServerProcess)
    {
        try
        {
            // Either the model runtime or the engine host is warmed, never both.
            if (warmModelRuntime && _modelRuntime != null)
            {
                await _modelRuntime.WaitForReady(_disposeCts.Token).ConfigureAwait(false);
            }
            else if (warmEngineHost)
            {
                await _engineHost.EnsureRunningAsync(_disposeCts.Token).ConfigureAwait(false);
            }

            if (startServerProcess)
            {
                // The server start takes the same gate as synthesis, so it cannot race a line
                // being read.
                await _serverProcessGate.WaitAsync(_disposeCts.Token).ConfigureAwait(false);
                try
                {
                    EnsureServerProcess();
                }
                finally
                {
                    _serverProcessGate.Release();
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Cleared whatever happened, so a failed warmup can be scheduled again.
            Interlocked.Exchange(ref _warmupScheduled, 0);
        }
    }

    private async Task RunSynthesisLoopAsync(SynthLane lane, IReadOnlyList<string> texts, int startIndex, TtsVoiceSpec voice, SubtitleTtsOptions options, int epoch, CancellationToken cancellationToken)
    {
        try
        {
            for (int index = startIndex; index < texts.Count; index++)
            {
                // Stops as soon as a newer narration has reset the quick epoch.
                if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _quickEpoch) != epoch) break;
                // Waits for room in the lane's channel instead of evicting queued sentences.
                bool canWrite = await lane.SynthChannel.Writer.WaitToWriteAsync(cancellationToken).ConfigureAwait(false);
                if (!canWrite || _disposed) break;
                if (_disposed || cancellationToken.IsCancellationRequested) break;
                // Checked again after the wait, since a reset may have come while waiting.
                if (Volatile.Read(ref _quickEpoch) != epoch) break;

                var enqueuedUtc = DateTimeOffset.UtcNow;
                var ticket = new TurnTicket(this, lane, enqueuedUtc);
                // These sentences carry no turn cues and do not flush other lanes.
                var request = new SynthesisRequest(texts[index], voice, QuickNarrationLaneKey, options, false, epoch, enqueuedUtc, cancellationToken, ticket,
                    IsPinnedVoice: true, IsQuickNarration: true);
                EnqueueRequest(lane, request);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private Process? EnsureServerProcess()
    {
        // A live process is reused.
        if (_serverProcess != null && !_serverProcess.HasExited)
        {
            return _serverProcess;
        }

        // Disposes a process that has exited before starting a new one.
        StopServerProcess();
        string? executablePath = _dependencyInstaller.FindExecutablePath();
        string? configPath = _dependencyInstaller.FindConfigFile();
        if (executablePath == null || configPath == null)
        {
            // Without both the executable and its config, null makes the caller skip the server.
            return null;
        }

        // The command line comes from a stored format string filled with the config path.
        string arguments = string.Format(CultureInfo.InvariantCulture, EmbeddedResourceStore.Lookup(1031, 31493, 83, -1683722261), configPath);
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(executablePath),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = Encoding.UTF8,
        });
        if (process != null)
        {
            _serverProcess = process;
            _serverSpeedRatio = 1.1363636;
            // The rate is reread from the config at each start, as the config may change between
            // runs.
            _serverSampleRate = VoiceConfigReader.ReadSampleRate(configPath);
        }
        return _serverProcess;
    }

    private void StopServerProcess()
    {
        if (_serverProcess == null) return;
        try
        {
            if (!_serverProcess.HasExited)
            {
                try { _serverProcess.StandardInput.Close(); } catch { }
                // Closing stdin asks the server to exit; after 300 ms the process tree is killed.
                if (!_serverProcess.WaitForExit(300))
                {
                    _serverProcess.Kill(true);
                }
            }
        }
        catch
        {
        }
        finally
        {
            try { _serverProcess.Dispose(); } catch { }
            _serverProcess = null;
            // These run even if stopping failed, so the next call starts a fresh process.
            _serverSpeedRatio = -1d;
        }
    }

    private static byte[] BuildWaveFile(byte[] pcm, int sampleRate, short channels)
    {
        // A canonical 44-byte header for 16-bit PCM is written before the data.
        byte[] wav = new byte[44 + pcm.Length];
        // For 16-bit mono at 22050 Hz, blockAlign is 2 and byteRate 44100.
        short blockAlign = (short)(channels * 2);
        int byteRate = sampleRate * channels * 2;
        Encoding.ASCII.GetBytes(EmbeddedResourceStore.Lookup(1032, 31576, 4, -2081528493).AsSpan(), wav.AsSpan(0, 4));
        // The RIFF size is the file length minus 8: 36 header bytes plus the data.
        BitConverter.TryWriteBytes(wav.AsSpan(4, 4), 36 + pcm.Length);
        Encoding.ASCII.GetBytes(EmbeddedResourceStore.Lookup(1034, 31584, 4, -1145793515).AsSpan(), wav.AsSpan(8, 4));
        Encoding.ASCII.GetBytes(EmbeddedResourceStore.Lookup(1035, 31588, 4, -1988552269).AsSpan(), wav.AsSpan(12, 4));
        // Format chunk of 16 bytes, format code 1 (PCM), then channels and rate.
        BitConverter.TryWriteBytes(wav.AsSpan(16, 4), 16);
        BitConverter.TryWriteBytes(wav.AsSpan(20, 2), (short)1);
        BitConverter.TryWriteBytes(wav.AsSpan(22, 2), channels);
        BitConverter.TryWriteBytes(wav.AsSpan(24, 4), sampleRate);
        BitConverter.TryWriteBytes(wav.AsSpan(28, 4), byteRate);
        BitConverter.TryWriteBytes(wav.AsSpan(32, 2), blockAlign);
        // 16 bits per sample, then the data chunk tag and data length at offset 40.
        BitConverter.TryWriteBytes(wav.AsSpan(34, 2), (short)16);
        Encoding.ASCII.GetBytes(EmbeddedResourceStore.Lookup(1033, 31580, 4, -1354337045).AsSpan(), wav.AsSpan(36, 4));
        BitConverter.TryWriteBytes(wav.AsSpan(40, 4), pcm.Length);
        Buffer.BlockCopy(pcm, 0, wav, 44, pcm.Length);
        return wav;
    }

    private Task PlayCompressedAudioAsync(string laneKey, byte[] bytes, float volume, bool forceFlush, double estimatedDurationSeconds, Func<bool> onSlotAcquired, Action onPlaybackStarted, CancellationToken cancellationToken, CancellationToken shedToken)
    {
        // The stream factory runs only after a playback slot is taken, so waiting clips hold no
        // decoder.
        return PlayStreamAsync(laneKey, () => CreateMediaStream(bytes), volume, forceFlush, estimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, cancellationToken, shedToken);
    }

    private static WaveStream CreateMediaStream(byte[] bytes)
    {
        var stream = new MemoryStream(bytes, false);
        try
        {
            // Media Foundation is tried first.
            return new StreamMediaFoundationReader(stream);
        }
        catch
        {
            stream.Dispose();
            // On failure the first memory stream is disposed and the bytes are reopened as MP3
            // with the ACM frame decoder.
            return new Mp3FileReaderBase(new MemoryStream(bytes, false), format => new AcmMp3FrameDecompressor(format));
        }
    }

    private Task PlayWaveAudioAsync(string laneKey, byte[] bytes, float volume, bool forceFlush, double estimatedDurationSeconds, Func<bool> onSlotAcquired, Action onPlaybackStarted, CancellationToken cancellationToken, CancellationToken shedToken)
    {
        // Like the compressed path, the reader is created only inside the slot.
        return PlayStreamAsync(laneKey, () => new WaveFileReader(new MemoryStream(bytes, false)), volume, forceFlush, estimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, cancellationToken, shedToken);
    }

    private static WaveStream OpenValidatedStream(Func<WaveStream> factory)
    {
        var stream = factory();
        // A zero rate or channel count is rejected before any player is built; the stream is
        // disposed first.
        if (stream.WaveFormat.SampleRate <= 0 || stream.WaveFormat.Channels <= 0)
        {
            int sampleRate = stream.WaveFormat.SampleRate;
            int channels = stream.WaveFormat.Channels;
            try { stream.Dispose(); } catch { }
            throw new InvalidDataException(
                $"{EmbeddedResourceStore.Lookup(1036, 31592, 41, -316251847)}{sampleRate}{EmbeddedResourceStore.Lookup(1037, 31633, 4, -1564197345)}{channels}{EmbeddedResourceStore.Lookup(1038, 31637, 4, -844211015)}");
        }
        return stream;
    }

    private bool CanStreamTurbo(SynthesisRequest request)
    {
        // Streaming needs the Turbo feature, the High tier, the Turbo runtime, the Cloud engine
        // kind and a ready runtime.
        if (!TurboFeature.IsEnabled) return false;
        var options = request.Options;
        if (options.VieNeuTier != VieNeuQualityTier.High || !_voiceRuntimeInstaller.IsTurboInstalled) return false;
        // With per-character voices the voice's own engine decides, as in SynthesizeClipAsync.
        var engineKind = options.EnableMultiCharacterVoices ? request.Voice.EngineKind : ToEngineKind(options.Engine);
        if (engineKind != TtsEngineKind.Cloud) return false;
        var lanServer = _lanServerProvider?.Invoke();
        // A streamed clip has no bytes to send, so when TV routing would take the clip, whole-line
        // synthesis is used instead.
        if (options.RouteAudioToTv && lanServer != null && lanServer.IsRunning && lanServer.AudioClientCount > 0) return false;
        var runtime = _modelRuntime;
        return runtime != null && runtime.IsReady;
    }

    /// <summary>
    /// Runs after an engine or tier change outside Offline. Engines the new choice does not use
    /// are stopped, and the new one is warmed when reading is on.
    /// </summary>
    private void ApplyEngineSwitch(long generation)
    {
        if (_disposed || Volatile.Read(ref _optionsGeneration) != generation) return;
        var options = _options;
        var kind = ToEngineKind(options.Engine);
        // The server process is only kept for the Piper kind.
        if (kind != TtsEngineKind.Piper) StopServerProcessSafely();
        // The engine host and model runtime are only kept for the Cloud kind.
        if (kind != TtsEngineKind.Cloud)
        {
            _engineHost.Stop();
            var runtime = _modelRuntime;
            if (runtime != null && runtime.IsLoaded) runtime.Unload();
        }
        if (options.Enabled) ScheduleWarmup(options);
    }

    /// <summary>
    /// Loads the Turbo model, or starts the voice server, ahead of the first line. Only one warmup
    /// is scheduled at a time; nothing is scheduled when the chosen engine is not installed.
    /// </summary>
    private void ScheduleWarmup(SubtitleTtsOptions options)
    {
        if (_disposed) return;
        var kind = ToEngineKind(options.Engine);
        // Turbo is warmed only when all its conditions hold and the runtime is not loaded yet.
        bool warmTurbo = kind == TtsEngineKind.Cloud && options.VieNeuTier == VieNeuQualityTier.High && TurboFeature.IsEnabled
            && _voiceRuntimeInstaller.IsTurboInstalled && _modelRuntime != null && !_modelRuntime.IsLoaded;
        // The server is started only when installed and not already running.
        bool startServer = kind == TtsEngineKind.Piper && _dependencyInstaller.IsInstalled && _serverProcess == null;
        if (!warmTurbo && !startServer) return;
        // Only one warmup at a time; EnsureWarmupAsync clears the flag.
        if (Interlocked.CompareExchange(ref _warmupScheduled, 1, 0) != 0) return;
        _ = Task.Run(() => EnsureWarmupAsync(warmTurbo, false, startServer));
    }

    /// <summary>
    /// One pump per lane. A request that was shed or belongs to an old epoch is dropped; otherwise
    /// it is synthesized and handed to the lane's playback loop. A streamed clip is handed over at
    /// pre-roll, and the pump waits for its synthesis to end before taking the next request.
    /// Every path that drops a request completes its ticket and releases its overlap cue.
    /// </summary>
    private async Task RunSynthesisPumpAsync(SynthLane lane, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var request in lane.SynthChannel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // A ticket completed by eviction or shedding has already given back its count, so
                // the request is skipped without completing it again.
                if (request.Ticket.IsCompleted) continue;
                if (!IsCurrentEpoch(request.IsQuickNarration, request.Epoch) || request.EpochToken.IsCancellationRequested)
                {
                    DropRequest(request);
                    continue;
                }

                // The lane's activity time is updated before synthesis starts.
                Volatile.Write(ref lane.LastActivityTicks, Environment.TickCount64);
                Interlocked.Increment(ref _activeSynthesisCount);
                try
                {
                    if (request.WaitBeforeSynthTask != null)
                    {
                        // Waits on the request's optional synthesis gate; the epoch token cancels
                        // the wait.
                        await request.WaitBeforeSynthTask.WaitAsync(request.EpochToken).ConfigureAwait(false);
                    }
                    var clip = await SynthesizeClipAsync(lane, request).ConfigureAwait(false);
                    // Set as soon as synthesis ends, so a line waiting on it can start
                    // synthesizing; the finally sets it again for every other path.
                    request.NextTurnSynthCue?.TrySetResult(true);
                    if (clip == null)
                    {
                        DropRequest(request);
                        continue;
                    }
                    // Rechecked because synthesis can take long and the line may have been shed or
                    // reset meanwhile; a stream is aborted so the engine stops.
                    if (request.Ticket.IsCompleted || !IsCurrentEpoch(request.IsQuickNarration, request.Epoch))
                    {
                        clip.StreamingSession?.AbortStream();
                        DropRequest(request);
                        continue;
                    }
                    // Waits while the play channel holds eight clips, which holds back the pump.
                    await lane.PlayChannel.Writer.WriteAsync(clip, request.EpochToken).ConfigureAwait(false);
                    if (clip.StreamingSession != null)
                    {
                        // A streamed clip is handed over at pre-roll; the pump waits for the
                        // stream to end so only one line feeds the engine at a time.
                        await clip.StreamingSession.SynthFinished.Task.ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    DropRequest(request);
                }
                catch (Exception ex)
                {
                    DropRequest(request);
                    RaiseDiagnostic("TTS: synthesis failed: " + ex.Message);
                }
                finally
                {
                    // TrySetResult makes this harmless when the cue was already set.
                    request.NextTurnSynthCue?.TrySetResult(true);
                    Interlocked.Decrement(ref _activeSynthesisCount);
                    MarkActivity();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ChannelClosedException)
        {
        }
    }

    private static void DropRequest(SynthesisRequest request)
    {
        // Completing the ticket gives back the queue counts; setting the cue keeps the next turn
        // from waiting on a dropped line.
        request.Ticket.TryComplete();
        request.NextTurnOverlapCue?.TrySetResult(true);
    }

    /// <summary>
    /// Engine order: the Turbo runtime for the offline voices on the Turbo tier (streamed when
    /// CanStreamTurbo allows), the voice server for the neural voices, and the Windows system
    /// voice for everything else and whenever the chosen engine gives no audio. Returns null when
    /// no engine produced audio.
    /// </summary>
    private async Task<PreparedAudioClip?> SynthesizeClipAsync(SynthLane lane, SynthesisRequest request)
    {
        var options = request.Options;
        var token = request.EpochToken;
        // The same engine choice as CanStreamTurbo.
        var kind = options.EnableMultiCharacterVoices ? request.Voice.EngineKind : ToEngineKind(options.Engine);
        // Speech rate is clamped to 0.5-2.5.
        double speed = Math.Clamp(options.SpeechRate, 0.5, 2.5);
        // With lines waiting, the next ones are read faster by the catch-up percentage.
        if (options.AutoSpeedUpLongLines && Volatile.Read(ref lane.QueuedCount) > 1)
        {
            // For example, speed 1.0 with a 25% catch-up and two lines queued becomes 1.25; the
            // percentage is clamped to 0-100.
            speed *= 1d + Math.Clamp(options.QueueCatchUpPercent, 0, 100) / 100d;
        }

        var runtime = _modelRuntime;
        if (kind == TtsEngineKind.Cloud && options.VieNeuTier == VieNeuQualityTier.High && TurboFeature.IsEnabled
            && runtime != null && _voiceRuntimeInstaller.IsTurboInstalled)
        {
            string voiceName = VoiceNameFormatter.ResolveTurboVoiceName(request.Voice.Id);
            // The voice's own speed factor scales the line's speed.
            double turboSpeed = speed * VoiceNameFormatter.GetTurboSpeedFactor(voiceName);
            if (CanStreamTurbo(request))
            {
                var session = new StreamingPcmSession(TurboSampleRate, turboSpeed);
                // Synthesis runs in the background; the clip is returned as soon as enough samples
                // are buffered.
                _ = StreamTurboAsync(runtime, session, request.Text, voiceName, turboSpeed, request.SequenceNumber, token);
                if (await session.PreRollReady.Task.WaitAsync(token).ConfigureAwait(false))
                {
                    // A streamed clip has empty bytes; its duration is estimated from the text,
                    // since the engine has not reported one yet.
                    return CreateClip(request, Array.Empty<byte>(), "audio/pcm", EstimateDurationSeconds(request.Text, turboSpeed), session);
                }
                // No pre-roll was reached (stream failed or gave no audio); it is aborted and the
                // line is synthesized whole.
                session.AbortStream();
                if (!_streamingFallbackReported)
                {
                    _streamingFallbackReported = true;
                    RaiseDiagnostic("TTS: Turbo streaming gave no audio; whole lines are synthesized instead.");
                }
            }
            byte[]? turboWav = await RunWithSynthesisSlotAsync(
                () => runtime.Synthesize(request.Text, voiceName, turboSpeed, true, token, 1d, request.SequenceNumber), token).ConfigureAwait(false);
            // More than 44 bytes means audio follows the header; otherwise the line falls through
            // to the next engines.
            if (turboWav is { Length: > 44 })
            {
                return CreateClip(request, turboWav, "audio/wav", WaveDurationSeconds(turboWav, request.Text, turboSpeed), null);
            }
        }

        if (kind == TtsEngineKind.Piper && _dependencyInstaller.IsInstalled)
        {
            byte[]? serverWav = await RunWithSynthesisSlotAsync(() => SynthesizeWithServerAsync(request.Text, token), token).ConfigureAwait(false);
            if (serverWav != null)
            {
                // The server's WAV is timed from its header.
                return CreateClip(request, serverWav, "audio/wav", WaveDurationSeconds(serverWav, request.Text, speed), null);
            }
        }

        // Reported only when the engine is missing; an installed engine that gave no audio falls
        // back silently.
        if (!IsEngineInstalled(kind) && !_engineMissingReported)
        {
            _engineMissingReported = true;
            RaiseDiagnostic("TTS: the selected voice engine is not installed; the Windows voice reads the lines.");
        }
        byte[]? systemWav = await RunWithSynthesisSlotAsync(() => SynthesizeWithSystemVoiceAsync(request.Text, speed, request.Voice, token), token).ConfigureAwait(false);
        // Null when the Windows voice also gave nothing; the pump then drops the line.
        return systemWav == null ? null : CreateClip(request, systemWav, "audio/wav", WaveDurationSeconds(systemWav, request.Text, speed), null);
    }

    private static PreparedAudioClip CreateClip(SynthesisRequest request, byte[] bytes, string mimeType, double estimatedDurationSeconds, StreamingPcmSession? session)
    {
        // Carries the request's epoch, token, ticket and cues over to the playback side.
        return new PreparedAudioClip(bytes, mimeType, request.Text, request.LaneKey, estimatedDurationSeconds, request.Options, request.ForceFlushBeforeClip,
            request.Epoch, request.EnqueuedUtc, request.EpochToken, request.Ticket, request.WaitBeforePlayTask, request.NextTurnOverlapCue,
            request.IsQuickNarration, session);
    }

    /// <summary>
    /// Streams one line into the session. Aborting the session cancels the engine's synthesis;
    /// the session is completed whatever the outcome, so its waiters always resume.
    /// </summary>
    private async Task StreamTurboAsync(ITtsEngine runtime, StreamingPcmSession session, string text, string voiceName, double speed, long sequence, CancellationToken cancellationToken)
    {
        bool ok = false;
        double duration = 0d;
        // If the session was already aborted, the callback runs at once and cancels the engine.
        session.RegisterAbortCallback(runtime.Cancel);
        try
        {
            var result = await RunWithSynthesisSlotAsync(
                () => runtime.SynthesizeStreaming(text, voiceName, speed, (pcm, _) => session.AddPcm(pcm), cancellationToken, sequence), cancellationToken).ConfigureAwait(false);
            ok = result.Ok;
            duration = result.DurationSeconds;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            RaiseDiagnostic("TTS: Turbo synthesis failed: " + ex.Message);
        }
        finally
        {
            // Cleared before completing, so a later abort cannot cancel the engine's next line.
            session.ClearAbortCallback();
            session.CompleteStream(ok, duration);
        }
    }

    /// <summary>
    /// The voice server reads one line of text on stdin and answers with raw 16-bit mono PCM on
    /// stdout at the config's sample rate; the answer ends when the output pauses. Returns null
    /// when the server cannot start or says nothing.
    /// </summary>
    private async Task<byte[]?> SynthesizeWithServerAsync(string text, CancellationToken cancellationToken)
    {
        await _serverProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var process = EnsureServerProcess();
            if (process == null) return null;
            var output = GetServerOutput(process);
            // Leftover output from an earlier line is discarded so it does not start this line's
            // audio.
            while (output.Reader.TryRead(out _))
            {
            }
            // Line breaks are replaced with spaces, since each input line is one request.
            await process.StandardInput.WriteLineAsync(text.Replace('\r', ' ').Replace('\n', ' ').AsMemory(), cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);

            using var pcm = new MemoryStream();
            // The first audio may take a while (model load); after that a 400 ms pause ends the line.
            int waitMs = 20000;
            while (true)
            {
                // A new linked source per wait gives each wait its own timeout.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                wait.CancelAfter(waitMs);
                bool more;
                try
                {
                    more = await output.Reader.WaitToReadAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // False once the output channel is completed, when the process's stdout has ended.
                if (!more) break;
                while (output.Reader.TryRead(out var chunk))
                {
                    pcm.Write(chunk, 0, chunk.Length);
                }
                // After the first chunk, each wait is cut to 400 ms.
                waitMs = 400;
            }
            // An odd trailing byte would split a sample, so it is dropped.
            int length = (int)(pcm.Length & ~1L);
            // 44101 bytes of output become 44100 bytes of mono audio at the config's rate; no
            // output gives null.
            return length == 0 ? null : BuildWaveFile(pcm.GetBuffer().AsSpan(0, length).ToArray(), _serverSampleRate, 1);
        }
        finally
        {
            // Guarded, since Dispose may already have disposed the gate.
            try { _serverProcessGate.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// One reader per server process copies its stdout into a channel (and drains stderr), so a
    /// line's wait can time out without leaving a read pending on the pipe. Called under
    /// _serverProcessGate.
    /// </summary>
    private Channel<byte[]> GetServerOutput(Process process)
    {
        if (_serverOutput != null && ReferenceEquals(_serverOutputProcess, process))
        {
            return _serverOutput;
        }
        // Unbounded, so the reader task never blocks on a slow line.
        var channel = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        _serverOutput = channel;
        _serverOutputProcess = process;
        _ = Task.Run(async () =>
        {
            var buffer = new byte[8192];
            try
            {
                var stdout = process.StandardOutput.BaseStream;
                int read;
                while ((read = await stdout.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    // The chunk is copied because the read buffer is reused.
                    channel.Writer.TryWrite(buffer.AsSpan(0, read).ToArray());
                }
            }
            catch
            {
            }
            finally
            {
                // Completing the channel ends the waits in SynthesizeWithServerAsync when the
                // process's stdout closes.
                channel.Writer.TryComplete();
            }
        });
        _ = Task.Run(async () =>
        {
            try
            {
                // Stderr is read and thrown away so the redirected pipe does not fill.
                while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) != null)
                {
                }
            }
            catch
            {
            }
        });
        return channel;
    }

    /// <summary>
    /// The Windows voice of the provided language (the whole list when none matches), the one of
    /// the line's gender first. The voice's Hz offset becomes a relative pitch around 1.
    /// </summary>
    private async Task<byte[]?> SynthesizeWithSystemVoiceAsync(string text, double speed, TtsVoiceSpec voice, CancellationToken cancellationToken)
    {
        try
        {
            using var synthesizer = new SpeechSynthesizer();
            // An empty language matches every installed voice.
            string language = _languageProvider?.Invoke() ?? string.Empty;
            var voices = SpeechSynthesizer.AllVoices
                .Where(v => language.Length == 0 || v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Any gender other than Male maps to a female Windows voice.
            var wantedGender = voice.Gender == PS5Translator.Core.Tts.VoiceGender.Male
                ? Windows.Media.SpeechSynthesis.VoiceGender.Male
                : Windows.Media.SpeechSynthesis.VoiceGender.Female;
            // Falls back to the first matching voice when none has the wanted gender; with no
            // match at all the synthesizer's default voice stays.
            var systemVoice = voices.FirstOrDefault(v => v.Gender == wantedGender) ?? voices.FirstOrDefault();
            if (systemVoice != null)
            {
                synthesizer.Voice = systemVoice;
            }
            // The Windows rate is clamped to 0.5-6.
            synthesizer.Options.SpeakingRate = Math.Clamp(speed, 0.5, 6d);
            // PitchFactor 1 with a 20 Hz offset gives 1.2; the result is clamped to 0-2.
            synthesizer.Options.AudioPitch = Math.Clamp(voice.PitchFactor + voice.PitchHzOffset / 100d, 0d, 2d);
            using var stream = await synthesizer.SynthesizeTextToStreamAsync(text).AsTask(cancellationToken).ConfigureAwait(false);
            using var input = stream.AsStreamForRead();
            using var wav = new MemoryStream();
            await input.CopyToAsync(wav, cancellationToken).ConfigureAwait(false);
            // A stream of 44 bytes or less has no audio and gives null.
            return wav.Length > 44 ? wav.ToArray() : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so the pump can drop the line.
            throw;
        }
        catch (Exception ex)
        {
            RaiseDiagnostic("TTS: the Windows voice failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Roughly 14 characters a second at speed 1, never under 0.6 s.</summary>
    private static double EstimateDurationSeconds(string text, double speed)
    {
        // 42 characters at speed 1.5 give 42 / 21 = 2 s; speed is floored at 0.1.
        return Math.Max(0.6, text.Length / (14d * Math.Max(0.1, speed)));
    }

    /// <summary>
    /// Data length over the byte rate of a canonical WAV header; an unreadable header falls back
    /// to the text estimate.
    /// </summary>
    private static double WaveDurationSeconds(byte[] wav, string text, double speed)
    {
        // Only trusted when the file starts with "RIFF".
        if (wav.Length > 44 && wav[0] == (byte)'R' && wav[1] == (byte)'I' && wav[2] == (byte)'F' && wav[3] == (byte)'F')
        {
            int byteRate = BitConverter.ToInt32(wav, 28);
            // An 88244-byte file with byteRate 44100 gives 88200 / 44100 = 2 s.
            if (byteRate > 0) return (wav.Length - 44) / (double)byteRate;
        }
        return EstimateDurationSeconds(text, speed);
    }

    /// <summary>
    /// One loop per lane plays its clips in order. Each clip waits for the previous turn's cue,
    /// then plays under a shed guard that TrimQueuedClips and resets can trip. With TV routing on
    /// and audio clients connected, a whole clip goes to the LAN server instead of the speakers.
    /// </summary>
    private async Task RunPlaybackLoopAsync(SynthLane lane, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var clip in lane.PlayChannel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // A clip shed or reset after synthesis is dropped; a stream still running is
                // aborted.
                if (clip.Ticket.IsCompleted || !IsCurrentEpoch(clip.IsQuickNarration, clip.Epoch) || clip.EpochToken.IsCancellationRequested)
                {
                    clip.StreamingSession?.AbortStream();
                    clip.Ticket.TryComplete();
                    clip.NextTurnOverlapCue?.TrySetResult(true);
                    continue;
                }

                var shed = new ClipShedGuard(clip);
                // Published so TrimQueuedClips and resets can shed the clip that is playing.
                Volatile.Write(ref lane.CurrentShed, shed);
                try
                {
                    // Stops on either an epoch reset or a shed.
                    using var stop = CancellationTokenSource.CreateLinkedTokenSource(clip.EpochToken, shed.ShedToken);
                    if (clip.WaitBeforePlayTask != null)
                    {
                        // Waits for the previous turn's cue.
                        await clip.WaitBeforePlayTask.WaitAsync(stop.Token).ConfigureAwait(false);
                    }
                    Volatile.Write(ref lane.LastActivityTicks, Environment.TickCount64);
                    await PlayClipAsync(lane, clip, stop.Token, shed.ShedToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    RaiseDiagnostic("TTS: playback failed: " + ex.Message);
                }
                finally
                {
                    // Cleared only if this clip's guard is still the lane's current one.
                    Interlocked.CompareExchange(ref lane.CurrentShed, null, shed);
                    // A stream still being synthesized is stopped; a finished one is left alone so its
                    // abort callback cannot cancel the engine's next line.
                    if (clip.StreamingSession != null && !clip.StreamingSession.SynthFinished.Task.IsCompleted)
                    {
                        clip.StreamingSession.AbortStream();
                    }
                    clip.Ticket.TryComplete();
                    clip.NextTurnOverlapCue?.TrySetResult(true);
                    // The guard's token source is disposed after the clip is done.
                    shed.Dispose();
                    MarkActivity();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ChannelClosedException)
        {
        }
    }

    private async Task PlayClipAsync(SynthLane lane, PreparedAudioClip clip, CancellationToken stopToken, CancellationToken shedToken)
    {
        // Volume is clamped to 0-2.
        float volume = (float)Math.Clamp(clip.Options.Volume, 0d, 2d);
        var lanServer = _lanServerProvider?.Invoke();
        if (clip.StreamingSession == null && clip.Bytes.Length > 0 && clip.Options.RouteAudioToTv
            && lanServer != null && lanServer.IsRunning && lanServer.AudioClientCount > 0)
        {
            // The LAN server takes the whole clip with its lane key and flush flag.
            await lanServer.EnqueueAudioClip(clip.Bytes, clip.MimeType, clip.Text, clip.ForceFlushBeforeClip, lane.Key, stopToken).ConfigureAwait(false);
            OnClipStarted(clip);
            // Waits the estimated duration (at least 0.2 s) so the lane's next clip does not play
            // over this one on the TV.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.2, clip.EstimatedDurationSeconds)), stopToken).ConfigureAwait(false);
            return;
        }

        // Rechecked once a playback slot is taken, since waiting for the slot can take long.
        Func<bool> onSlotAcquired = () => !clip.Ticket.IsCompleted && IsCurrentEpoch(clip.IsQuickNarration, clip.Epoch);
        Action onPlaybackStarted = () => OnClipStarted(clip);
        if (clip.StreamingSession != null)
        {
            var session = clip.StreamingSession;
            // The player reads straight from the session buffer; there is no source to dispose
            // here.
            await PlayProviderAsync(lane.Key, () => (new SoftKneeVolumeSampleProvider(session.Buffer.ToSampleProvider(), volume), null), volume,
                clip.ForceFlushBeforeClip, clip.EstimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, clip.EpochToken, shedToken).ConfigureAwait(false);
        }
        else if (clip.MimeType.EndsWith("wav", StringComparison.OrdinalIgnoreCase))
        {
            await PlayWaveAudioAsync(lane.Key, clip.Bytes, volume, clip.ForceFlushBeforeClip, clip.EstimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, clip.EpochToken, shedToken).ConfigureAwait(false);
        }
        else
        {
            await PlayCompressedAudioAsync(lane.Key, clip.Bytes, volume, clip.ForceFlushBeforeClip, clip.EstimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, clip.EpochToken, shedToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the start, keeps the busy window open for the clip, and lets the next turn begin a
    /// little before this clip ends.
    /// </summary>
    private void OnClipStarted(PreparedAudioClip clip)
    {
        Interlocked.Exchange(ref _lastPlaybackStartTicks, Environment.TickCount64);
        ExtendPlaybackBusyWindow(clip.EstimatedDurationSeconds);
        // A streamed clip's length is not known yet, so its cue is only set when it finishes, in
        // the playback loop.
        if (clip.NextTurnOverlapCue != null && clip.StreamingSession == null)
        {
            // A 3 s clip lets the next turn start after 2750 ms.
            _ = SignalCueAfterDelayAsync(clip.NextTurnOverlapCue, (int)(clip.EstimatedDurationSeconds * 1000d) - TurnOverlapLeadMs, clip.EpochToken);
        }
    }

    private Task PlayStreamAsync(string laneKey, Func<WaveStream> streamFactory, float volume, bool forceFlush, double estimatedDurationSeconds, Func<bool> onSlotAcquired, Action onPlaybackStarted, CancellationToken cancellationToken, CancellationToken shedToken)
    {
        return PlayProviderAsync(laneKey, () =>
        {
            // The stream is opened and checked inside the slot, then wrapped with the volume
            // stage.
            var stream = OpenValidatedStream(streamFactory);
            return (CreateVolumeProvider(stream, volume), stream);
        }, volume, forceFlush, estimatedDurationSeconds, onSlotAcquired, onPlaybackStarted, cancellationToken, shedToken);
    }

    /// <summary>
    /// Takes a playback slot, opens the source, starts a player (WASAPI, else WaveOut) and waits
    /// until it stops, is cancelled or shed, or runs far past its estimate. The handle and the
    /// source are released on every path; a stale clip (onSlotAcquired false) plays nothing.
    /// </summary>
    private async Task PlayProviderAsync(string laneKey, Func<(SoftKneeVolumeSampleProvider Provider, IDisposable? Source)> open, float volume, bool forceFlush, double estimatedDurationSeconds, Func<bool> onSlotAcquired, Action onPlaybackStarted, CancellationToken cancellationToken, CancellationToken shedToken)
    {
        await _playbackSlot.WaitAsync(cancellationToken).ConfigureAwait(false);
        IDisposable? source = null;
        PlaybackHandle? handle = null;
        try
        {
            // A clip that went stale while waiting for the slot plays nothing.
            if (!onSlotAcquired() || shedToken.IsCancellationRequested) return;
            var opened = open();
            source = opened.Source;
            var (created, done) = CreatePlayer(laneKey, opened.Provider, volume, out string? fallbackReason);
            if (fallbackReason != null && !_wasapiFallbackReported)
            {
                _wasapiFallbackReported = true;
                RaiseDiagnostic("TTS: WASAPI output unavailable, using WaveOut: " + fallbackReason);
            }
            // No player was created, so nothing plays.
            if (created == null || done == null) return;

            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shedToken);
            if (!TryStartPlayback(created, forceFlush, stop.Token, out _, out Exception? playError))
            {
                // A failed Play is thrown so the playback loop reports it.
                if (playError != null) throw playError;
                return;
            }
            handle = created;
            onPlaybackStarted();
            // Cancellation or shedding completes the wait at once.
            using (stop.Token.Register(() => done.TrySetResult(false)))
            {
                // A 4 s clip gets 4 × 3 + 10 = 22 s before the wait gives up; the limit is clamped
                // to 10-600 s.
                var limit = TimeSpan.FromSeconds(Math.Clamp(estimatedDurationSeconds * 3d + 10d, 10d, 600d));
                try
                {
                    await done.Task.WaitAsync(limit).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }
        }
        finally
        {
            if (handle != null)
            {
                lock (_playbackLock)
                {
                    // Remove fails when a flush already took and released the handle, so each
                    // player is released once.
                    if (_activePlaybacks.Remove(handle)) ReleasePlayback(handle);
                }
            }
            try { source?.Dispose(); } catch { }
            try { _playbackSlot.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// WASAPI shared mode plays the device mix format: the clip is resampled to its rate and
    /// mapped to its channel count (a mono clip goes to both front channels).
    /// </summary>
    private static ISampleProvider ConvertToMixFormat(SoftKneeVolumeSampleProvider provider, WaveFormat mixFormat)
    {
        ISampleProvider output = provider;
        if (output.WaveFormat.SampleRate != mixFormat.SampleRate)
        {
            output = new WdlResamplingSampleProvider(output, mixFormat.SampleRate);
        }
        int channels = output.WaveFormat.Channels;
        if (channels != mixFormat.Channels)
        {
            // A stereo or wider clip keeps its second channel on the right; a mono clip copies
            // channel 0 to both sides.
            output = CreateChannelMap(output, mixFormat.Channels, channels >= 2 ? 1 : 0);
        }
        return output;
    }

    /// <summary>
    /// WaveOut takes the clip as is, or resampled when a rate is given; more than two channels
    /// are folded to the front pair.
    /// </summary>
    private static ISampleProvider ConvertForWaveOut(SoftKneeVolumeSampleProvider provider, int? sampleRate)
    {
        ISampleProvider output = provider;
        if (sampleRate.HasValue && output.WaveFormat.SampleRate != sampleRate.Value)
        {
            output = new WdlResamplingSampleProvider(output, sampleRate.Value);
        }
        if (output.WaveFormat.Channels > 2)
        {
            output = CreateChannelMap(output, 2, 1);
        }
        return output;
    }

    private static bool TryGetRenderEndpointId(out string? endpointId, out string? error)
    {
        endpointId = null;
        error = null;
        try
        {
            // The default multimedia render device; its ID identifies the endpoint for the
            // cooldown check.
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            endpointId = device.ID;
            return !string.IsNullOrEmpty(endpointId);
        }
        catch (Exception ex)
        {
            // The error message becomes the reason for falling back to WaveOut.
            error = ex.Message;
            return false;
        }
    }

    private static SoftKneeVolumeSampleProvider CreateVolumeProvider(WaveStream stream, float volume)
    {
        return new SoftKneeVolumeSampleProvider(stream.ToSampleProvider(), volume);
    }

    private bool TryStartPlayback(PlaybackHandle handle, bool flushOtherLanes, CancellationToken cancellationToken, out bool handleReleased, out Exception? playError)
    {
        handleReleased = false;
        playError = null;
        lock (_playbackLock)
        {
            // A clip cancelled while its player was being built is released without playing.
            if (cancellationToken.IsCancellationRequested || _disposed)
            {
                ReleasePlayback(handle);
                handleReleased = true;
                return false;
            }

            if (flushOtherLanes)
            {
                // A flushing main line stops every player but narration; a flushing narration
                // sentence stops every player.
                StopPlaybacksExcept(handle.LaneKey.Equals(QuickNarrationLaneKey, StringComparison.OrdinalIgnoreCase) ? null : QuickNarrationLaneKey);
            }
            else
            {
                // A line without a flush replaces the older player of its own lane.
                StopPlaybacksForLane(handle.LaneKey);
                foreach (var active in _activePlaybacks)
                {
                    // Other players are ducked to 68% of their base volume, with a floor of 0.05;
                    // BaseVolume keeps repeated ducking from compounding.
                    active.VolumeProvider.Volume = Math.Clamp(active.BaseVolume * 0.68f, 0.05f, 2f);
                }
            }

            try
            {
                handle.Player.Play();
                // Added only after Play succeeded, still under the lock.
                _activePlaybacks.Add(handle);
                return true;
            }
            catch (Exception ex)
            {
                playError = ex;
                ReleasePlayback(handle);
                return false;
            }
        }
    }

    private (PlaybackHandle? Handle, TaskCompletionSource<bool>? Done) CreatePlayer(string laneKey, SoftKneeVolumeSampleProvider provider, float volume, out string? wasapiFallbackReason)
    {
        wasapiFallbackReason = null;
        if (!TryGetRenderEndpointId(out string? endpointId, out string? endpointError))
        {
            // Without an endpoint the clip goes to WaveOut with the error as reason.
            wasapiFallbackReason = endpointError ?? EmbeddedResourceStore.Lookup(1039, 31641, 27, -454873113);
        }
        else if (!IsEndpointInCooldown(endpointId))
        {
            // First try: polling at 75 ms latency; second: event sync at 80 ms.
            if (TryCreateWasapiPlayer(laneKey, provider, volume, endpointId, false, 75, out var handle, out var done, out string? firstError))
            {
                return (handle, done);
            }
            if (TryCreateWasapiPlayer(laneKey, provider, volume, endpointId, true, 80, out handle, out done, out string? secondError))
            {
                return (handle, done);
            }
            // After two failures the endpoint is skipped for two minutes.
            MarkEndpointFailed(endpointId);
            wasapiFallbackReason = secondError ?? firstError ?? EmbeddedResourceStore.Lookup(1040, 31668, 18, -2104467365);
        }
        // An endpoint in cooldown goes straight to WaveOut with no reason, so no new diagnostic is
        // raised.
        return CreateWaveOutPlayer(laneKey, provider, volume, wasapiFallbackReason);
    }

    private static (PlaybackHandle? Handle, TaskCompletionSource<bool>? Done) CreateWaveOutPlayer(string laneKey, SoftKneeVolumeSampleProvider provider, float volume, string? priorReason)
    {
        var converted = ConvertForWaveOut(provider, null);
        // Three tries: float at 90 ms, 16-bit at 100 ms, 16-bit resampled to 48 kHz at 110 ms.
        if (TryCreateWaveOutPlayer(laneKey, provider, volume, converted, false, 90, out var handle, out var done, out _))
        {
            return (handle, done);
        }
        if (TryCreateWaveOutPlayer(laneKey, provider, volume, converted, true, 100, out handle, out done, out _))
        {
            return (handle, done);
        }
        var resampled = ConvertForWaveOut(provider, 48000);
        if (TryCreateWaveOutPlayer(laneKey, provider, volume, resampled, true, 110, out handle, out done, out var lastError))
        {
            return (handle, done);
        }
        // The last error is thrown; the playback loop turns it into a diagnostic.
        throw lastError ?? new InvalidOperationException(priorReason ?? EmbeddedResourceStore.Lookup(1041, 31686, 33, -247303555));
    }

    private bool IsEndpointInCooldown(string? endpointId)
    {
        if (string.IsNullOrEmpty(endpointId)) return false;
        // Only one failed endpoint is remembered; a different default device is tried at once.
        if (!string.Equals(Volatile.Read(ref _failedEndpointId), endpointId, StringComparison.OrdinalIgnoreCase)) return false;
        return Environment.TickCount64 < Interlocked.Read(ref _failedEndpointUntilTicks);
    }

    private void MarkEndpointFailed(string? endpointId)
    {
        if (string.IsNullOrEmpty(endpointId)) return;
        Volatile.Write(ref _failedEndpointId, endpointId);
        // 120000 ms, two minutes from now.
        Interlocked.Exchange(ref _failedEndpointUntilTicks, Environment.TickCount64 + 120000L);
    }

    private static bool TryCreateWasapiPlayer(string laneKey, SoftKneeVolumeSampleProvider provider, float volume, string? endpointId, bool useEventSync, int latencyMs, out PlaybackHandle? handle, out TaskCompletionSource<bool>? done, out string? errorMessage)
    {
        handle = null;
        done = null;
        errorMessage = null;
        MMDevice? device = null;
        WasapiOut? player = null;
        try
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var mixFormat = device.AudioClient.MixFormat;
                // A zero rate or channel count makes the try fail with a message.
                if (mixFormat.SampleRate <= 0 || mixFormat.Channels <= 0)
                {
                    errorMessage = $"{EmbeddedResourceStore.Lookup(1042, 31719, 26, -2100187077)}{mixFormat.SampleRate}{EmbeddedResourceStore.Lookup(1037, 31633, 4, -1564197345)}{mixFormat.Channels}{EmbeddedResourceStore.Lookup(1043, 31745, 3, -1826195483)}";
                    device.Dispose();
                    return false;
                }

                // The clip is converted to the device mix format, as shared mode requires.
                var output = ConvertToMixFormat(provider, mixFormat);
                player = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync, latencyMs);
                var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // PlaybackStopped completes the task PlayProviderAsync waits on.
                player.PlaybackStopped += (_, _) => stopped.TrySetResult(true);
                player.Init(output, false);
                // The handle owns the device, which ReleasePlayback disposes.
                handle = new PlaybackHandle(laneKey, player, provider, volume, device, endpointId);
                done = stopped;
                return true;
            }
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            // Every partial object is released; the caller tries the next setting.
            try { player?.Stop(); } catch { }
            try { player?.Dispose(); } catch { }
            try { device?.Dispose(); } catch { }
            return false;
        }
    }

    private static bool TryCreateWaveOutPlayer(string laneKey, SoftKneeVolumeSampleProvider provider, float volume, ISampleProvider output, bool convertTo16Bit, int latencyMs, out PlaybackHandle? handle, out TaskCompletionSource<bool>? done, out Exception? error)
    {
        handle = null;
        done = null;
        error = null;
        WaveOutEvent? player = null;
        try
        {
            // Three buffers at the given latency.
            player = new WaveOutEvent { DesiredLatency = latencyMs, NumberOfBuffers = 3 };
            var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            player.PlaybackStopped += (_, _) => stopped.TrySetResult(true);
            if (convertTo16Bit)
            {
                // 16-bit output is for devices that reject float samples.
                player.Init(new SampleToWaveProvider16(output));
            }
            else
            {
                player.Init(output, false);
            }
            // WaveOut handles have no render device.
            handle = new PlaybackHandle(laneKey, player, provider, volume, null, string.Empty);
            done = stopped;
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            try { player?.Stop(); } catch { }
            try { player?.Dispose(); } catch { }
            return false;
        }
    }

    private static MultiplexingSampleProvider CreateChannelMap(ISampleProvider source, int outputChannels, int secondInputChannel)
    {
        // Wraps the one source so its channels can be routed to the outputs.
        var multiplexer = new MultiplexingSampleProvider(new SingleItemList<ISampleProvider>(source), outputChannels);
        multiplexer.ConnectInputToOutput(0, 0);
        if (outputChannels >= 2)
        {
            // Output 1 takes the given input channel.
            multiplexer.ConnectInputToOutput(secondInputChannel, 1);
        }
        return multiplexer;
    }

    private static void ReleasePlayback(PlaybackHandle handle)
    {
        // Each step is guarded so one failure does not skip the rest.
        try { handle.Player.Stop(); } catch { }
        try { handle.Player.Dispose(); } catch { }
        try { handle.RenderDevice?.Dispose(); } catch { }
    }

    private void StopPlaybacksForLane(string laneKey)
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited; callers hold
        // _playbackLock.
        for (int index = _activePlaybacks.Count - 1; index >= 0; index--)
        {
            var playback = _activePlaybacks[index];
            if (playback.LaneKey.Equals(laneKey, StringComparison.OrdinalIgnoreCase))
            {
                _activePlaybacks.RemoveAt(index);
                ReleasePlayback(playback);
            }
        }
    }

    private void StopPlaybacksExcept(string? exceptLaneKey = null)
    {
        // The same backward walk; a null key stops every player.
        for (int index = _activePlaybacks.Count - 1; index >= 0; index--)
        {
            if (exceptLaneKey != null && _activePlaybacks[index].LaneKey.Equals(exceptLaneKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ReleasePlayback(_activePlaybacks[index]);
            _activePlaybacks.RemoveAt(index);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so Speak and the loops stop taking work.
        _disposed = true;

        foreach (var lane in _lanes.Values)
        {
            // Completing the writers ends each lane's ReadAllAsync loop.
            lane.SynthChannel.Writer.TryComplete();
            lane.PlayChannel.Writer.TryComplete();
        }
        // Cancels every linked epoch source and the lane loops.
        _disposeCts.Cancel();
        try { _quickEpochCts.Cancel(); } catch { }
        // Drains queued items and completes their tickets.
        ResetEpoch();
        lock (_playbackLock)
        {
            StopPlaybacksExcept(null);
        }
        foreach (var lane in _lanes.Values)
        {
            // Each lane task gets 250 ms to finish.
            try { lane.SynthTask.Wait(250); } catch { }
            try { lane.PlayTask.Wait(250); } catch { }
        }
        try { _idleTimer.Dispose(); } catch { }
        try { _quickEpochCts.Dispose(); } catch { }

        _disposeCts.Dispose();
        _synthesisSlot.Dispose();
        _playbackSlot.Dispose();
        _engineHost.Dispose();
        (_modelRuntime as IDisposable)?.Dispose();
        _socketSession.Dispose();
        // Waits up to 500 ms for a server call in progress before stopping the process.
        _serverProcessGate.Wait(500);
        try
        {
            StopServerProcess();
        }
        finally
        {
            _serverProcessGate.Release();
        }
        _serverProcessGate.Dispose();
    }

    private void RaiseDiagnostic(string message)
    {
        // Raised on the calling thread, which may be a pump, a timer or a player thread.
        OnDiagnostic?.Invoke(message);
    }

    private void RaiseHealthAlert(RuntimeHealth alert)
    {
        OnTurboPerformanceAlert?.Invoke(alert);
    }

    private void OnIdleTimer(object? state)
    {
        // Runs on a thread-pool thread every minute.
        CheckIdle();
    }

    private SynthLane CreateLane(string laneKey)
    {
        // Passed as GetOrAdd's factory; the lane starts its loops when built.
        return new SynthLane(laneKey, StartSynthesisPump, StartPlaybackLoop);
    }

    private Task StartSynthesisPump(SynthLane lane)
    {
        // Lane loops run until dispose; resets cancel only epochs.
        return RunSynthesisPumpAsync(lane, _disposeCts.Token);
    }

    private Task StartPlaybackLoop(SynthLane lane)
    {
        return RunPlaybackLoopAsync(lane, _disposeCts.Token);
    }

    /// <summary>
    /// Chains turns: each call returns the previous turn's cue to wait on and a new cue for the
    /// next.
    /// </summary>
    private sealed class TurnSequencer
    {
        private readonly object _sync = new object();
        private TaskCompletionSource<bool>? _lastCue;

        /// <summary>
        /// Each turn waits for the cue of the turn before it (none for the first) and gets the cue
        /// the next turn will wait for.
        /// </summary>
        public (Task? WaitBeforePlay, TaskCompletionSource<bool> NextCue) Next()
        {
            // RunContinuationsAsynchronously keeps the waiting turn from running on the thread
            // that sets the cue.
            var cue = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                Task? wait = _lastCue?.Task;
                _lastCue = cue;
                return (wait, cue);
            }
        }

        /// <summary>
        /// Releases the last turn's cue, so a new turn does not wait on turns being dropped.
        /// </summary>
        public void Reset()
        {
            TaskCompletionSource<bool>? cue;
            lock (_sync)
            {
                cue = _lastCue;
                _lastCue = null;
            }
            // Set outside the lock.
            cue?.TrySetResult(true);
        }
    }

    /// <summary>
    /// One per queued line. Completing it once gives back the lane and total queue counts; later
    /// completions do nothing.
    /// </summary>
    private sealed class TurnTicket
    {
        private readonly SubtitleSpeaker _owner;
        private readonly SynthLane _lane;
        private int _completed;
        private readonly DateTimeOffset _enqueuedUtc;

        public TurnTicket(SubtitleSpeaker owner, SynthLane lane, DateTimeOffset enqueuedUtc)
        {
            _owner = owner;
            _lane = lane;
            _enqueuedUtc = enqueuedUtc;
        }

        public DateTimeOffset EnqueuedUtc => _enqueuedUtc;
        public bool IsCompleted => Volatile.Read(ref _completed) != 0;

        public bool TryComplete()
        {
            // Only the first call releases the counts: two sheds of one line take one count.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return false;
            _owner.ReleaseQueueSlot(_lane);
            return true;
        }
    }

    /// <summary>
    /// Lets trimming or a reset stop the clip playing on a lane, only once.
    /// </summary>
    private sealed class ClipShedGuard : IDisposable
    {
        private int _shed;
        private readonly PreparedAudioClip _clip;
        private readonly CancellationTokenSource _shedCts = new CancellationTokenSource();

        public ClipShedGuard(PreparedAudioClip clip)
        {
            _clip = clip;
        }

        public PreparedAudioClip Clip => _clip;
        public CancellationToken ShedToken => _shedCts.Token;
        public bool IsShed => Volatile.Read(ref _shed) != 0;

        public bool TryShed()
        {
            // The first shed completes the clip's ticket, sets its cue and cancels the token that
            // stops its player.
            if (Interlocked.Exchange(ref _shed, 1) != 0) return false;
            Clip.Ticket.TryComplete();
            Clip.NextTurnOverlapCue?.TrySetResult(true);
            try { _shedCts.Cancel(); } catch { }
            return true;
        }

        public void Dispose()
        {
            try { _shedCts.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Buffers streamed 16-bit mono PCM for one line and tells the pump when playback can start and
    /// when synthesis ends.
    /// </summary>
    private sealed class StreamingPcmSession
    {
        private readonly int _preRollSamples;
        private Action? _abortCallback;
        private int _receivedSamples;
        private int _aborted;
        private readonly BufferedWaveProvider _buffer;
        private readonly double _catchUpTempo;
        public volatile bool HasAudio;
        public double ReportedDurationSeconds;
        private readonly object _sync = new object();
        private readonly TaskCompletionSource<bool> _preRollReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _synthFinished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public StreamingPcmSession(int sampleRate, double catchUpTempo)
        {
            // Tempo is floored at 0.68.
            _catchUpTempo = Math.Max(0.68, catchUpTempo);
            // At 48 kHz the default pre-roll is 6960 samples, 145 ms.
            int defaultPreRoll = sampleRate * 145 / 1000;
            // Near tempo 1 the default stays. At tempo 1.25: 48000 × 0.145 / 1.25 - 640 = 4928; at
            // tempo 2 the 2840 is raised to 3000 (rate / 16).
            _preRollSamples = Math.Abs(CatchUpTempo - 1d) < 0.03
                ? defaultPreRoll
                : Math.Clamp((int)Math.Floor(sampleRate * 0.145 / CatchUpTempo - 640d), sampleRate / 16, defaultPreRoll);
            // Holds 60 s and drops overflow. ReadFully returns silence while empty, so the player
            // keeps running through gaps until the stream ends.
            _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, 1))
            {
                BufferDuration = TimeSpan.FromSeconds(60d),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };
        }

        public BufferedWaveProvider Buffer => _buffer;
        public double CatchUpTempo => _catchUpTempo;
        public TaskCompletionSource<bool> PreRollReady => _preRollReady;
        public TaskCompletionSource<bool> SynthFinished => _synthFinished;
        public bool IsAborted => Volatile.Read(ref _aborted) != 0;

        /// <summary>
        /// Registering after an abort calls the callback at once, outside the lock.
        /// </summary>
        public void RegisterAbortCallback(Action callback)
        {
            bool alreadyAborted;
            lock (_sync)
            {
                alreadyAborted = IsAborted;
                if (!alreadyAborted)
                {
                    _abortCallback = callback;
                }
            }
            if (alreadyAborted)
            {
                try { callback(); } catch { }
            }
        }

        public void ClearAbortCallback()
        {
            lock (_sync)
            {
                _abortCallback = null;
            }
        }

        public void AddPcm(short[] samples)
        {
            // Ignored after an abort, so a late chunk cannot refill a cleared buffer.
            if (IsAborted || samples.Length == 0) return;
            int byteCount = samples.Length * 2;
            // A pooled byte array holds the copy; AddSamples copies it again into the buffer.
            byte[] bytes = ArrayPool<byte>.Shared.Rent(byteCount);
            try
            {
                System.Buffer.BlockCopy(samples, 0, bytes, 0, byteCount);
                Buffer.AddSamples(bytes, 0, byteCount);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(bytes, false);
            }
            HasAudio = true;
            // The count is added atomically; pre-roll fires on the chunk that reaches the
            // threshold.
            if (Interlocked.Add(ref _receivedSamples, samples.Length) >= _preRollSamples)
            {
                PreRollReady.TrySetResult(true);
            }
        }

        public void CompleteStream(bool succeeded, double durationSeconds)
        {
            ReportedDurationSeconds = durationSeconds;
            // Turning ReadFully off lets the player stop once the buffer drains.
            Buffer.ReadFully = false;
            // Success needs no abort, a successful engine call and at least one chunk; false here
            // makes SynthesizeClipAsync fall back to whole-line synthesis.
            bool success = !IsAborted & succeeded && HasAudio;
            PreRollReady.TrySetResult(success);
            SynthFinished.TrySetResult(success);
        }

        public void AbortStream()
        {
            // Only the first abort acts.
            if (Interlocked.Exchange(ref _aborted, 1) != 0) return;
            Action? callback;
            lock (_sync)
            {
                callback = _abortCallback;
                _abortCallback = null;
            }
            if (callback != null)
            {
                // The callback cancels the engine; errors from it are ignored.
                try { callback(); } catch { }
            }
            Buffer.ReadFully = false;
            // The buffer is emptied so playback ends at once.
            Buffer.ClearBuffer();
            PreRollReady.TrySetResult(false);
            SynthFinished.TrySetResult(false);
        }
    }

    private sealed class SoftKneeVolumeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private float _volume;

        public SoftKneeVolumeSampleProvider(ISampleProvider source, float initialVolume)
        {
            _source = source;
            _volume = initialVolume;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public float Volume
        {
            get => Volatile.Read(ref _volume);
            set => Volatile.Write(ref _volume, value);
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            float volume = Volatile.Read(ref _volume);
            // A volume within 0.001 of 1 leaves samples untouched.
            if (read <= 0 || MathF.Abs(volume - 1f) < 0.001f)
            {
                return read;
            }
            // Up to 1 the gain is linear.
            if (volume <= 1f)
            {
                for (int i = 0; i < read; i++)
                {
                    buffer[offset + i] *= volume;
                }
                return read;
            }
            for (int i = 0; i < read; i++)
            {
                float sample = buffer[offset + i] * volume;
                float magnitude = MathF.Abs(sample);
                if (magnitude > 0.85f)
                {
                    // Above 1, a magnitude past 0.85 is bent by tanh toward 1: 0.6 × 1.5 = 0.9
                    // becomes about 0.898.
                    sample = MathF.CopySign(0.85f + 0.14999998f * MathF.Tanh((magnitude - 0.85f) / 0.14999998f), sample);
                }
                buffer[offset + i] = sample;
            }
            return read;
        }
    }

    /// <summary>
    /// One line to synthesize, with the epoch, token, ticket and cues it was queued with.
    /// </summary>
    private sealed record SynthesisRequest(string Text, TtsVoiceSpec Voice, string LaneKey, SubtitleTtsOptions Options, bool ForceFlushBeforeClip, int Epoch, DateTimeOffset EnqueuedUtc, CancellationToken EpochToken, TurnTicket Ticket, Task? WaitBeforePlayTask = null, TaskCompletionSource<bool>? NextTurnOverlapCue = null, bool IsPinnedVoice = false, bool IsQuickNarration = false, long SequenceNumber = 0L, Task? WaitBeforeSynthTask = null, TaskCompletionSource<bool>? NextTurnSynthCue = null);

    /// <summary>
    /// A synthesized line ready for the playback loop; StreamingSession is set for streamed clips,
    /// whose Bytes are empty.
    /// </summary>
    private sealed record PreparedAudioClip(byte[] Bytes, string MimeType, string Text, string LaneKey, double EstimatedDurationSeconds, SubtitleTtsOptions Options, bool ForceFlushBeforeClip, int Epoch, DateTimeOffset EnqueuedUtc, CancellationToken EpochToken, TurnTicket Ticket, Task? WaitBeforePlayTask = null, TaskCompletionSource<bool>? NextTurnOverlapCue = null, bool IsQuickNarration = false, StreamingPcmSession? StreamingSession = null);

    /// <summary>
    /// A started or starting player with its lane, volume stage and base volume (for ducking), plus
    /// its device when WASAPI is used.
    /// </summary>
    private sealed class PlaybackHandle
    {
        public PlaybackHandle(string laneKey, IWavePlayer player, SoftKneeVolumeSampleProvider volumeProvider, float baseVolume, MMDevice? renderDevice, string? endpointSignature)
        {
            LaneKey = laneKey;
            Player = player;
            VolumeProvider = volumeProvider;
            BaseVolume = baseVolume;
            RenderDevice = renderDevice;
            EndpointSignature = endpointSignature;
        }

        public string LaneKey { get; }
        public IWavePlayer Player { get; }
        public SoftKneeVolumeSampleProvider VolumeProvider { get; }
        public float BaseVolume { get; }
        public MMDevice? RenderDevice { get; }
        public string? EndpointSignature { get; }
        public bool IsWasapi => RenderDevice != null;
    }

    /// <summary>
    /// A lane: a synthesis channel, a play channel and the two loops that drain them. Counters are
    /// public fields so Interlocked can use them.
    /// </summary>
    private sealed class SynthLane
    {
        public int QueuedCount;
        public long LastEnqueuedUtcTicks;
        public long LastActivityTicks;
        public ClipShedGuard? CurrentShed;

        public SynthLane(string key, Func<SynthLane, Task> synthesisLoop, Func<SynthLane, Task> playbackLoop)
        {
            EnqueueSync = new object();
            Key = key;
            LastActivityTicks = Environment.TickCount64;
            // Holds eight requests; Speak and the narration loop both write.
            SynthChannel = Channel.CreateBounded<SynthesisRequest>(new BoundedChannelOptions(8)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = false,
            });
            // Holds eight clips; only the lane's pump writes.
            PlayChannel = Channel.CreateBounded<PreparedAudioClip>(new BoundedChannelOptions(8)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true,
            });
            // Both loops start as soon as the lane is built.
            SynthTask = Task.Run(() => synthesisLoop(this));
            PlayTask = Task.Run(() => playbackLoop(this));
        }

        public string Key { get; }
        public object EnqueueSync { get; }
        public Channel<SynthesisRequest> SynthChannel { get; }
        public Channel<PreparedAudioClip> PlayChannel { get; }
        public Task SynthTask { get; }
        public Task PlayTask { get; }
    }
}
