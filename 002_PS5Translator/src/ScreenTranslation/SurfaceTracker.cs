/*
 * Keeps the shared state and control entry points of a tracker that finds text surfaces on
 * captured frames and publishes them for translation; this partial class declares the fields used
 * by its other parts. Subscribers attach through three events whose handler lists are swapped
 * lock-free. Mode changes and Reset clear surface and tracking state under epochLock and advance
 * epochCounter. The analysisGate flag marks an analysis pass in progress: WaitUntilIdle can force
 * it back to idle, and the poll interval reads it. Log messages go out through a throttled
 * OnLogEntry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Translation;
using Support;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    private readonly IOcrEngine frameSource;
    private readonly Func<TranslationService> ProfileProvider;
    private readonly Func<string> SceneKeyProvider;
    private readonly Func<string, GameGlossary> glossaryLoader;
    private readonly Func<SubtitleNormBoxDto?> activeSubtitleBoxProvider;
    private readonly Action<bool> fullScreenMenuCallback;
    private readonly Func<long> TickSource;
    private readonly SceneStabilityTracker SceneTracker;
    private readonly SubtitleFilter textSkipRules;
    private readonly int maxHistoryLength;

    /// <summary>
    /// Reset sets this to Lost, and RecommendedPollIntervalMs treats any other value as tracking in
    /// progress.
    /// </summary>
    private PhoneTrackState trackState;
    private int candidateFrames;
    private double baselineAreaRatio;
    private NormalizedQuad lastQuad;
    private double phoneDeltaRatio;
    private bool candidateConfirmed;
    private bool contentBaselineSet;
    private int missCount;
    private int contentMutationCount;
    private int cornerJumpCount;
    private int detectFailures;
    private int probeMotionSkips;
    private NormalizedRect lastRect;
    private ulong lastHash;
    private double cornerJumpPx;
    private bool contentMutated;
    private int contentMutationCount2;
    private int manualOnDemandFrames;
    private long nextScanTicks;
    /// <summary>
    /// Compared with DateTimeOffset.UtcNow.UtcTicks, so it holds 100 ns ticks, not TickSource
    /// milliseconds; a full Reset writes 0, which ends any cooldown.
    /// </summary>
    private long cooldownUntilTicks;
    private ulong lastHashHigh;
    private ulong lastHashLow;
    private double areaDeltaRatio;
    private bool hasLastHash;
    /// <summary>
    /// Incremented by Reset and by forced gate recovery in WaitUntilIdle; CurrentEpochId reads it
    /// with Interlocked.Read so the 64-bit value is read whole on 32-bit platforms.
    /// </summary>
    private long epochCounter;
    /// <summary>
    /// 0 means idle and 1 means an analysis pass holds the gate; WaitUntilIdle moves it from 1 to 0
    /// with CompareExchange.
    /// </summary>
    private int analysisGate;
    /// <summary>
    /// UtcTicks at which the gate was taken; 0 means unknown, and WaitUntilIdle never treats 0 as
    /// stale.
    /// </summary>
    private long busySinceTicks;
    private long lastLogTicks;
    private int disabledFlag;
    private long activeGeneration;
    private bool hasPendingSample;
    private ulong contentHashA;
    private ulong contentHashB;
    private double contentDeltaPx;
    private NormalizedRect pendingRect;
    private ulong pendingSignature;
    private ulong pendingColumnHash;
    private double pendingScore;
    /// <summary>
    /// These volatile flags are read without locks by the public properties, so each read sees the
    /// latest write from any thread.
    /// </summary>
    private volatile ScreenArOperationMode currentMode;
    private volatile bool active;
    private volatile bool isStopped;
    private volatile bool manualOnDemandOn;
    private volatile bool lastDetected;
    private volatile bool disposed;
    private Action<ScreenSnapshot>? epochReady;
    private Action<string?>? statusChanged;
    private Action<TranslationRecord>? logEntryHandlers;

    /// <summary>
    /// Thresholds are read from the shared weight table by index on every access, so nothing is
    /// cached here.
    /// </summary>
    private static double PhoneCornerJumpHidePx => LexiconCache.Weights[20];
    private static double PhoneCornerSettleMaxPx => LexiconCache.Weights[21];
    private static double PhoneAreaDeltaHideRatio => LexiconCache.Weights[22];
    private static double PhoneAreaSettleMaxRatio => LexiconCache.Weights[23];
    private static double PhoneContentMutationThreshold => LexiconCache.Weights[24];
    private static double PhoneContentInstantHideThreshold => LexiconCache.Weights[25];
    private static double PhoneSettleScrollMaxMut => LexiconCache.Weights[26];

    /// <summary>Event raised when new surfaces are available.</summary>
    public event Action<ScreenSnapshot>? OnSurfacesUpdated
    {
        // Retries Delegate.Combine until CompareExchange confirms no other thread replaced the
        // field in between; Combine builds a new delegate, so a reader that already copied the
        // field keeps its old handler list.
        add
        {
            var current = epochReady;
            Action<ScreenSnapshot>? previous;
            do
            {
                previous = current;
                var combined = (Action<ScreenSnapshot>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref epochReady, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        // Same retry loop; removing a handler that is not subscribed yields the same list, and the
        // loop ends after one exchange.
        remove
        {
            var current = epochReady;
            Action<ScreenSnapshot>? previous;
            do
            {
                previous = current;
                var reduced = (Action<ScreenSnapshot>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref epochReady, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>Event raised when a surface is cleared.</summary>
    public event Action<string?>? OnSurfaceCleared
    {
        // Same lock-free combine and exchange loop as OnSurfacesUpdated, on the statusChanged
        // field.
        add
        {
            var current = statusChanged;
            Action<string?>? previous;
            do
            {
                previous = current;
                var combined = (Action<string?>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref statusChanged, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = statusChanged;
            Action<string?>? previous;
            do
            {
                previous = current;
                var reduced = (Action<string?>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref statusChanged, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>Event raised for log entries.</summary>
    public event Action<TranslationRecord>? OnLogEntry
    {
        // Same lock-free pattern on logEntryHandlers, which EmitLogEntry copies before invoking.
        add
        {
            var current = logEntryHandlers;
            Action<TranslationRecord>? previous;
            do
            {
                previous = current;
                var combined = (Action<TranslationRecord>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref logEntryHandlers, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
        remove
        {
            var current = logEntryHandlers;
            Action<TranslationRecord>? previous;
            do
            {
                previous = current;
                var reduced = (Action<TranslationRecord>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref logEntryHandlers, reduced, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }

    private readonly SubtitleRegionDetector gate = new();
    private readonly object analyzerLock = new();
    /// <summary>
    /// Ordinal comparison, so keys match only byte-for-byte, with no culture or case folding.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> pageTextCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Guarded by cacheLock, as in ClearCaches.
    /// </summary>
    private readonly List<(string Surface, string RawOcr, HashSet<int> Positions)> pendingEntries = new(32);
    private readonly object cacheLock = new();
    private readonly object epochLock = new();
    /// <summary>
    /// Guarded by epochLock wherever it is read or cleared here.
    /// </summary>
    private readonly List<SurfaceFingerprint> activeSurfaces = new(4);
    private readonly List<TemplateFingerprint> pendingTiles = new(20);
    private string lastCandidateKey = string.Empty;
    private byte[] frameBuffer = Array.Empty<byte>();
    private byte[] cachedFrameBytes = Array.Empty<byte>();
    private byte[] aspectBuffer = Array.Empty<byte>();
    private byte[] cachedJpegBytes = Array.Empty<byte>();
    private byte[] cropBuffer = Array.Empty<byte>();
    private readonly NormalizedQuad[] quadHistory = new NormalizedQuad[3];
    private readonly ulong[] baselineHashes = new ulong[60];
    private readonly ulong[] currentHashes = new ulong[60];
    private readonly ulong[] motionHashes = new ulong[60];
    private readonly ulong[] motionTimes = new ulong[60];
    private readonly ulong[] baselineHashesCopy = new ulong[60];
    private readonly ulong[] contentTimes = new ulong[60];
    /// <summary>
    /// long.MinValue is the reset value, written back by a full Reset.
    /// </summary>
    private long lastCheckTicks = long.MinValue;
    private Task analysisTask = Task.CompletedTask;
    private readonly object logLock = new();
    /// <summary>
    /// seenBlockKeys and the last status text and time are guarded by logLock.
    /// </summary>
    private readonly HashSet<string> seenBlockKeys = new(StringComparer.Ordinal);
    private string lastStatusText = string.Empty;
    private DateTimeOffset lastStatusTime = DateTimeOffset.MinValue;

    public SurfaceTracker(
        IOcrEngine ocrEngine,
        Func<TranslationService> translationServiceProvider,
        Func<string> sceneKeyProvider,
        Func<string, GameGlossary> glossaryProvider,
        Func<SubtitleNormBoxDto?>? activeSubtitleBoxProvider = null,
        Action<bool>? notifyFullScreenMenuActive = null,
        int maxLocks = 4,
        Func<long>? monotonicMsProvider = null)
    {
        frameSource = ocrEngine;
        ProfileProvider = translationServiceProvider;
        SceneKeyProvider = sceneKeyProvider;
        glossaryLoader = glossaryProvider;
        // Optional callbacks get no-op defaults, so later code calls them without null checks.
        this.activeSubtitleBoxProvider = activeSubtitleBoxProvider ?? (() => null);
        fullScreenMenuCallback = notifyFullScreenMenuActive ?? (_ => { });
        // Without a provider, time is wall-clock milliseconds from DateTime.UtcNow.
        TickSource = monotonicMsProvider ?? (() => DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
        SceneTracker = new SceneStabilityTracker(maxLocks, 2.4f, 1.5f);
        // Clamps the history length to 2 or 3: the default maxLocks of 4 gives 3, and a maxLocks
        // of 1 gives 2.
        maxHistoryLength = Math.Clamp(maxLocks, 2, 3);
        textSkipRules = new SubtitleFilter(512);
    }

    internal int PhoneProbeRunCount => Volatile.Read(ref detectFailures);
    internal int PhoneProbeMotionSkipCount => Volatile.Read(ref probeMotionSkips);

    public bool IsEnabled => active;
    public ScreenArOperationMode OperationMode => currentMode;
    public bool IsPeekOriginalHidden => isStopped;
    /// <summary>
    /// True when either the manual request flag or the last-detected flag is set;
    /// IsActiveForProcessing also counts the enabled state.
    /// </summary>
    public bool IsManualOnDemandActive => manualOnDemandOn || lastDetected;
    public bool IsActiveForProcessing => active || IsManualOnDemandActive;
    /// <summary>
    /// Taking epochLock keeps this read consistent with Reset clearing the list.
    /// </summary>
    public bool HasLockedSurfaces { get { lock (epochLock) { return activeSurfaces.Count > 0; } } }
    public long CurrentEpochId => Interlocked.Read(ref epochCounter);

    public static string FormatSurfaceList(IReadOnlyList<ScreenSurface> surfaces)
        => DocumentLayoutAnalyzer.ComposeReadingText(surfaces);

    /// <summary>
    /// Checks run in priority order: active cooldown 115 ms, analysis running 45, surfaces,
    /// tracking or settling tiles 45, still scene 72, otherwise 50. Example: no cooldown, gate
    /// idle, no surfaces, state Lost, nothing settling and the scene moving gives 50.
    /// </summary>
    public int RecommendedPollIntervalMs
    {
        get
        {
            bool hasSurfaces, tracking;
            // Both values are copied under the lock, and the lock is released before SceneTracker
            // is queried.
            lock (epochLock)
            {
                hasSurfaces = activeSurfaces.Count > 0;
                tracking = trackState != PhoneTrackState.Lost;
            }

            if (DateTimeOffset.UtcNow.UtcTicks < Volatile.Read(ref cooldownUntilTicks))
            {
                return 115;
            }

            if (Volatile.Read(ref analysisGate) != 0)
            {
                return 45;
            }

            // The non-short-circuit | is harmless here because both operands are already local
            // bools.
            if ((hasSurfaces | tracking) || SceneTracker.HasSettlingTiles)
            {
                return 45;
            }

            if (!SceneTracker.IsSceneActivelyMoving)
            {
                return 72;
            }

            return 50;
        }
    }

    /// <summary>
    /// true maps to Calibrate and false to Idle.
    /// </summary>
    public void SetEnabled(bool peekHidden)
        => SetOperationMode(peekHidden ? ScreenArOperationMode.Calibrate : ScreenArOperationMode.Idle);

    /// <summary>
    /// Every call clears the peek and manual on-demand flags. Switching to Idle resets only when
    /// the previous mode was not Idle, and releases the byte buffers only while analysisGate is 0;
    /// otherwise they are kept.
    /// </summary>
    public void SetOperationMode(ScreenArOperationMode operationMode)
    {
        var previous = currentMode;
        var enabling = operationMode != ScreenArOperationMode.Idle;

        currentMode = operationMode;
        active = enabling;
        isStopped = false;
        manualOnDemandOn = false;
        lastDetected = false;

        if (!enabling)
        {
            if (previous != ScreenArOperationMode.Idle)
            {
                Reset(true);
                if (Volatile.Read(ref analysisGate) == 0)
                {
                    frameBuffer = Array.Empty<byte>();
                    aspectBuffer = Array.Empty<byte>();
                    cachedJpegBytes = Array.Empty<byte>();
                    cropBuffer = Array.Empty<byte>();
                }
            }

            return;
        }

        // Enabling from any mode does a full reset, then WaitUntilIdle(3000) may force-release a
        // gate whose task has finished or that has been held for 3 seconds.
        Reset(true);
        WaitUntilIdle(3000);
    }

    /// <summary>
    /// Never blocks. It returns at once when idle; otherwise it releases the gate only if
    /// analysisTask has completed or the gate has been busy for staleAfterMs. Example: 3000 ms is
    /// 30,000,000 ticks.
    /// </summary>
    private void WaitUntilIdle(int staleAfterMs = 20000)
    {
        if (Volatile.Read(ref analysisGate) == 0)
        {
            return;
        }

        var busySince = Volatile.Read(ref busySinceTicks);
        var now = DateTimeOffset.UtcNow;
        var nowTicks = now.UtcTicks;
        var completed = analysisTask.IsCompleted;
        var stale = busySince > 0L && nowTicks - busySince >= TimeSpan.FromMilliseconds(staleAfterMs).Ticks;
        if (!completed && !stale)
        {
            return;
        }

        // Only the caller whose exchange moves the gate from 1 to 0 does the recovery, so
        // concurrent callers cannot double-increment the epoch.
        if (Interlocked.CompareExchange(ref analysisGate, 0, 1) != 1)
        {
            return;
        }

        Volatile.Write(ref busySinceTicks, 0L);
        // After a forced release, the epoch advances and every scene tile is marked dirty before
        // the log entry is raised.
        Interlocked.Increment(ref epochCounter);
        SceneTracker.MarkAllDirty();
        EmitLogEntry(HashHelper.LookupString(3905, 99904, 90, -631406049));
    }

    private void LogException(string context, Exception exception)
    {
        // Only the exception's type name goes into the message, between the context and the fixed
        // lookup strings.
        EmitLogEntry(
            $"{HashHelper.LookupString(3906, 99994, 40, -530238041)}{context}{HashHelper.LookupString(3907, 100034, 19, -48014173)}{exception.GetType().Name}{HashHelper.LookupString(421, 8455, 2, -1482183951)}");
    }

    /// <summary>
    /// With no subscribers it returns before touching lastLogTicks, so the throttle window is not
    /// used up.
    /// </summary>
    private void EmitLogEntry(string message)
    {
        var handlers = logEntryHandlers;
        if (handlers == null)
        {
            return;
        }

        var nowTicks = DateTimeOffset.UtcNow.UtcTicks;
        var lastTicks = Volatile.Read(ref lastLogTicks);
        // At most one entry per 15 seconds; messages inside the window are dropped, not queued.
        if (nowTicks - lastTicks < TimeSpan.FromSeconds(15d).Ticks)
        {
            return;
        }

        // When several threads pass the time check at once, only the one whose exchange succeeds
        // publishes.
        if (Interlocked.CompareExchange(ref lastLogTicks, nowTicks, lastTicks) != lastTicks)
        {
            return;
        }

        handlers(new TranslationRecord(
            true,
            message,
            HashHelper.LookupString(1652, 49203, 6, -685907543),
            HashHelper.LookupString(3908, 100053, 8, -1507978265),
            string.Empty,
            string.Empty,
            0d,
            null));
    }

    /// <summary>
    /// Returns the new hidden state, or false without any change when the tracker is disabled.
    /// Hiding raises OnSurfaceCleared with null; unhiding calls PublishSurfaces.
    /// </summary>
    public bool TogglePeekHidden()
    {
        if (!active)
        {
            return false;
        }

        var nextState = !isStopped;
        isStopped = nextState;
        if (nextState)
        {
            statusChanged?.Invoke(null);
        }
        else
        {
            PublishSurfaces();
        }

        return nextState;
    }

    /// <summary>
    /// The epoch advances before the lock is taken, then surfaces, cached frame bytes and tracking
    /// counters are cleared together under epochLock. A full reset also ends the cooldown, restores
    /// the lastCheckTicks reset value, clears hasLastHash and resets SceneTracker.
    /// </summary>
    public void Reset(bool full = false)
    {
        Interlocked.Increment(ref epochCounter);
        lock (epochLock)
        {
            activeSurfaces.Clear();
            cachedFrameBytes = Array.Empty<byte>();
            trackState = PhoneTrackState.Lost;
            candidateFrames = 0;
            candidateConfirmed = false;
            contentBaselineSet = false;
            missCount = 0;
            contentMutationCount = 0;
            cornerJumpCount = 0;
            contentMutated = false;
            contentMutationCount2 = 0;
            manualOnDemandFrames = 0;
            manualOnDemandOn = false;
            lastDetected = false;
        }

        if (full)
        {
            Volatile.Write(ref cooldownUntilTicks, 0L);
            Volatile.Write(ref lastCheckTicks, long.MinValue);
            lock (epochLock)
            {
                hasLastHash = false;
            }

            SceneTracker.ResetState();
        }

        // Both notifications run after epochLock is released, so handlers run without holding it.
        fullScreenMenuCallback(false);
        statusChanged?.Invoke(null);
    }

    /// <summary>
    /// Clears the text caches, pending tiles, seen keys and skip rules, each under its own lock;
    /// tracking state and the epoch are left unchanged.
    /// </summary>
    public void ClearCaches()
    {
        pageTextCache.Clear();
        lock (cacheLock)
        {
            pendingEntries.Clear();
        }

        lock (epochLock)
        {
            pendingTiles.Clear();
            lastCandidateKey = string.Empty;
        }

        lock (logLock)
        {
            seenBlockKeys.Clear();
            lastStatusText = string.Empty;
            lastStatusTime = DateTimeOffset.MinValue;
        }

        textSkipRules.ClearEntries();
    }
}
