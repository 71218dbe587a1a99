/*
 * Decides, for each captured frame, whether to track a screen quad, refresh the published
 * surfaces, or hand a settled region to one background analysis run. In Render or Calibrate mode,
 * or while manualOnDemandOn is set, HandleDetection runs first and can consume the frame.
 * Otherwise the frame goes through UpdateSurfaces and SceneTracker, and cell-count checks decide
 * whether to start a run. A run starts only after analysisGate is moved from 0 to 1; its start
 * records a pending sample under epochLock. Later frames compare against that sample in
 * UpdateStability and invalidate the run by bumping epochCounter. epochLock guards the tracking
 * and sample fields, and analyzerLock serializes every call into gate.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker
{
    /// <summary>
    /// Always returns a completed task, even when analysis is started; the started work is stored
    /// in analysisTask and exposed through GetProcessingTask. Each return below is an early exit
    /// that leaves the frame partly or wholly unprocessed.
    /// </summary>
    public Task ProcessFrameAsync(FrameSnapshot frame, CancellationToken cancellationToken = default)
    {
        DetectionRunContext context = new DetectionRunContext();
        context.Owner = this;
        context.Cancellation = cancellationToken;

        // Frames smaller than 64x36 or with no pixel bytes are dropped before any state is read or
        // changed.
        if (disposed ||
            !IsActiveForProcessing ||
            frame.Width < 64 ||
            frame.Height < 36 ||
            frame.BgraPixels.Length == 0)
        {
            return Task.CompletedTask;
        }

        if (Volatile.Read(ref disabledFlag) != 0)
            return Task.CompletedTask;

        WaitUntilIdle(20000);

        ScreenArOperationMode mode = currentMode;
        bool trackingMode = mode is ScreenArOperationMode.Render or ScreenArOperationMode.Calibrate;
        if (trackingMode || manualOnDemandOn)
        {
            bool allowThroughMotion = false;
            // While the scene moves and the track is Lost, the detector runs at most once per 215
            // TickSource units. For example, with the last attempt at 1000, a frame at 1100 is
            // skipped and counted in probeMotionSkips, while a frame at 1300 runs and records
            // 1300. long.MinValue means no attempt has been recorded yet.
            if (!manualOnDemandOn && SceneTracker.IsSceneActivelyMoving)
            {
                PhoneTrackState state;
                lock (epochLock)
                {
                    state = trackState;
                }

                if (state == PhoneTrackState.Lost)
                {
                    long now = TickSource();
                    long lastCheck = Volatile.Read(ref lastCheckTicks);
                    if (lastCheck != long.MinValue && now - lastCheck < 215L)
                    {
                        allowThroughMotion = true;
                        Interlocked.Increment(ref probeMotionSkips);
                    }
                    else
                    {
                        Volatile.Write(ref lastCheckTicks, now);
                    }
                }
            }

            if (!allowThroughMotion)
            {
                Interlocked.Increment(ref detectFailures);
                // A true result means the tracking path handled this frame, so surface updates and
                // analysis are skipped.
                if (HandleDetection(frame, context.Cancellation))
                    return Task.CompletedTask;
            }
        }

        bool hasSurfaces = UpdateSurfaces(
            frame,
            out bool frameChanged,
            out bool sceneSettled,
            out bool textVisible,
            out bool skipProcessing);
        // An unchanged frame clears lastDetected, and it clears isStopped when surfaces exist, so
        // the next changed frame can publish again.
        if (!frameChanged)
        {
            lastDetected = false;
            if (hasSurfaces)
                isStopped = false;
        }

        if (hasSurfaces & frameChanged && !isStopped)
            PublishSurfaces();

        if (skipProcessing)
            return Task.CompletedTask;

        if (!active)
            return Task.CompletedTask;

        // Runs before any new sample is taken, so this frame is checked against the sample
        // recorded when the current run started.
        UpdateStability(frame);

        bool inCooldown = DateTimeOffset.UtcNow.UtcTicks < Volatile.Read(ref cooldownUntilTicks);
        // During a cooldown or an active run, the last-hash fields are refreshed every frame so
        // that they describe the latest frame rather than an older one.
        if (inCooldown || Volatile.Read(ref analysisGate) != 0)
        {
            (ulong high, ulong low) = SceneStabilityTracker.ComputeCellPattern(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
            double luma = SceneStabilityTracker.MeanLumaInRect(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
            lock (epochLock)
            {
                lastHashHigh = high;
                lastHashLow = low;
                areaDeltaRatio = luma;
                hasLastHash = true;
            }
        }

        // A forced refresh asks SceneTracker for a candidate on a settled scene that has no recent
        // detection, but only when no text is visible.
        bool forceRefresh = sceneSettled && !lastDetected && !skipProcessing;
        SettlingReport report = SceneTracker.ProcessFrame(
            frame.BgraPixels,
            frame.Width,
            frame.Height,
            frame.Stride,
            forceRefresh && !textVisible);

        mode = currentMode;
        bool inTrackingMode = mode is ScreenArOperationMode.Render or ScreenArOperationMode.Calibrate;
        // A dictionary counts only in Render or Calibrate mode, so hasDictionary is always false
        // in Scan mode.
        bool hasDictionary = inTrackingMode && ProfileProvider().HasDictionaryForGame(SceneKeyProvider());
        bool fromFallback = false;

        // Fallback path: during a cooldown with a dictionary, an unsettled scene can still yield a
        // candidate from the wide footprint if enough cells have been stable for at least 2
        // frames.
        if (inCooldown & hasDictionary && !textVisible && !sceneSettled && !isStopped)
        {
            bool qualifies;
            int stableCells;
            int confirmedCells;
            int unstableCells;
            SceneTracker.CountQualifiedCells(
                WideFootprint,
                2,
                out int qualifiedStable,
                out int qualifiedConfirmed,
                out int qualifiedUnstable);
            int qualifiedTotal = qualifiedStable + qualifiedUnstable;
            if (qualifiedTotal >= 4)
            {
                // Rejects when unstable cells exceed 18% of the qualified cells. For example, 9
                // stable and 2 unstable gives 200 > 198, so it rejects; 9 stable and 1 unstable
                // gives 100 ≤ 180, so it passes.
                if (qualifiedUnstable > 0 && qualifiedUnstable * 100 > qualifiedTotal * 18)
                    return Task.CompletedTask;

                qualifies = qualifiedStable >= 4;
                stableCells = qualifiedStable;
                confirmedCells = qualifiedConfirmed;
                unstableCells = qualifiedUnstable;
            }
            else
            {
                // With fewer than 4 qualified cells, plain region counts are used instead. Note
                // that the out order here is unstable, stable, confirmed.
                SceneTracker.CountRegionCells(
                    WideFootprint,
                    2,
                    out int regionUnstable,
                    out int regionStable,
                    out int regionConfirmed,
                    out _);
                if (regionUnstable > 2)
                    return Task.CompletedTask;

                qualifies = regionStable >= 6;
                stableCells = regionStable;
                confirmedCells = regionConfirmed;
                unstableCells = regionUnstable;
            }

            if (qualifies && confirmedCells >= 4)
            {
                // A cached match is tried only when no run is active; a hit ends the frame without
                // starting analysis.
                if (Volatile.Read(ref analysisGate) == 0 && TryMatchCandidate(frame, SceneKeyProvider()))
                    return Task.CompletedTask;

                if (!report.HasNewSettledCandidate)
                {
                    // When SceneTracker offered nothing, a synthetic settled candidate covering
                    // WideFootprint is built from the counted cells and marked as fallback.
                    report = new SettlingReport(
                        true,
                        new RegionStabilityInfo(WideFootprint, false, stableCells, stableCells),
                        stableCells,
                        unstableCells);
                    fromFallback = true;
                }
            }
        }

        if (!report.HasNewSettledCandidate || isStopped)
            return Task.CompletedTask;

        // Full-screen menus are never force-refreshed, so they take the normal checks below.
        context.ForceRefresh = forceRefresh && !report.Candidate.IsFullScreenMenu;

        mode = currentMode;
        if (mode is ScreenArOperationMode.Scan or ScreenArOperationMode.Calibrate)
        {
            if (!report.Candidate.IsFullScreenMenu && !context.ForceRefresh)
            {
                // Because hasDictionary is false in Scan mode, a Scan candidate that is neither a
                // menu nor forced always stops here.
                if (!hasDictionary || currentMode == ScreenArOperationMode.Scan)
                    return Task.CompletedTask;

                if (!fromFallback)
                {
                    // The bounds are normalized, so this asks for a block at least a quarter of
                    // the frame wide and 35% high, with at least 6 high-edge tiles. Smaller blocks
                    // need a positive light analysis instead.
                    bool largeTextBlock =
                        report.Candidate.Bounds.Width >= 0.25 &&
                        report.Candidate.Bounds.Height >= 0.35 &&
                        report.Candidate.HighEdgeTileCount >= 6;
                    if (!largeTextBlock &&
                        !AnalyzePixelsLight(frame.BgraPixels, frame.Width, frame.Height, frame.Stride).Detected)
                    {
                        return Task.CompletedTask;
                    }

                    fromFallback = true;
                }
            }

            if (!context.ForceRefresh)
            {
                // If the full detector reports a detection on this frame, no analysis run is
                // started.
                if (AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride).Detected)
                    return Task.CompletedTask;
            }
        }

        if (fromFallback)
        {
            // Fallback candidates are re-verified with the same thresholds as above. Outside a
            // cooldown the cells must be at least 3 frames old instead of 2.
            int minimumAge = inCooldown ? 2 : 3;
            SceneTracker.CountQualifiedCells(
                WideFootprint,
                minimumAge,
                out int qualifiedStable,
                out _,
                out int qualifiedUnstable);
            int qualifiedTotal = qualifiedStable + qualifiedUnstable;
            if (qualifiedTotal >= 4)
            {
                if (qualifiedStable < 4 || qualifiedUnstable * 100 > qualifiedTotal * 18)
                    return Task.CompletedTask;
            }
            else
            {
                SceneTracker.CountRegionCells(
                    WideFootprint,
                    minimumAge,
                    out int regionUnstable,
                    out int regionStable,
                    out _,
                    out _);
                if (regionStable < 6 || regionUnstable > 2)
                    return Task.CompletedTask;
            }

            if (Volatile.Read(ref analysisGate) == 0 && TryMatchCandidate(frame, SceneKeyProvider()))
                return Task.CompletedTask;
        }

        // Only one run may be in flight; whichever call moves the gate from 0 to 1 owns it until
        // the run releases it.
        if (Interlocked.CompareExchange(ref analysisGate, 1, 0) != 0)
            return Task.CompletedTask;

        Volatile.Write(ref busySinceTicks, DateTimeOffset.UtcNow.UtcTicks);
        bool started = false;
        try
        {
            // The shared frameBuffer is written only after the gate is won, so a later frame
            // cannot overwrite it while this call is still filling it.
            context.FrameCopy = CopyIntoFrameBuffer(frame);
            FrameSnapshot copy = context.FrameCopy;
            // A baseline of the hash region is captured for fallback or cooldown candidates, or
            // when light analysis confirms a dictionary candidate. Without one, UpdateStability
            // falls back to the candidate's row pattern.
            bool captureBaseline =
                fromFallback ||
                (inCooldown & hasDictionary) ||
                (hasDictionary &&
                 !context.ForceRefresh &&
                 AnalyzePixelsLight(copy.BgraPixels, copy.Width, copy.Height, copy.Stride).Detected);

            ulong baselineHigh = 0ul;
            ulong baselineLow = 0ul;
            if (captureBaseline)
            {
                (baselineHigh, baselineLow) = SceneStabilityTracker.ComputeCellPattern(
                    copy.BgraPixels, copy.Width, copy.Height, copy.Stride, hashRegion);
            }

            double baselineLuma = captureBaseline
                ? SceneStabilityTracker.MeanLumaInRect(copy.BgraPixels, copy.Width, copy.Height, copy.Stride, hashRegion)
                : 0d;

            // The new counter value becomes this run's generation; any later increment makes
            // UpdateStability ignore the run.
            context.Timestamp = Interlocked.Increment(ref epochCounter);
            SceneTracker.ClearRegionDirty(report.Candidate.Bounds);

            // All pending-sample fields are written under one lock, so UpdateStability always
            // reads a consistent set.
            lock (epochLock)
            {
                activeGeneration = context.Timestamp;
                hasPendingSample = captureBaseline;
                contentHashA = baselineHigh;
                contentHashB = baselineLow;
                contentDeltaPx = baselineLuma;
                pendingRect = report.Candidate.Bounds;
                pendingSignature = SceneStabilityTracker.ComputeRowPattern(
                    copy.BgraPixels, copy.Width, copy.Height, copy.Stride, report.Candidate.Bounds);
                pendingColumnHash = SceneStabilityTracker.ComputeColumnPattern(
                    copy.BgraPixels, copy.Width, copy.Height, copy.Stride, report.Candidate.Bounds);
                pendingScore = SceneStabilityTracker.MeanLumaInRect(
                    copy.BgraPixels, copy.Width, copy.Height, copy.Stride, report.Candidate.Bounds);
                if (captureBaseline)
                {
                    lastHashHigh = baselineHigh;
                    lastHashLow = baselineLow;
                    areaDeltaRatio = baselineLuma;
                    hasLastHash = true;
                }
                else
                {
                    hasLastHash = false;
                }
            }

            context.Region = report.Candidate;
            context.IsPrimary = fromFallback;
            context.AllowFallback = captureBaseline;
            analysisTask = Task.Run(context.RunAsync);
            started = true;
        }
        catch (Exception ex)
        {
            LogException(HashHelper.LookupString(3909, 100061, 11, -1121895025), ex);
        }
        finally
        {
            // If the copy or the scheduling threw, the gate and busy timestamp are released here;
            // otherwise the run is left holding them.
            if (!started)
            {
                Volatile.Write(ref busySinceTicks, 0L);
                Interlocked.Exchange(ref analysisGate, 0);
            }
        }

        return Task.CompletedTask;
    }

    private FrameSnapshot CopyIntoFrameBuffer(FrameSnapshot frame)
    {
        // Copies only the rows that exist. For example, width 1280, stride 5120 and height 720
        // give 5120*720 = 3,686,400 bytes, capped at the array length. A non-positive result falls
        // back to copying the whole array.
        int packedLength = Math.Min(frame.BgraPixels.Length, Math.Max(frame.Stride, frame.Width * 4) * frame.Height);
        if (packedLength <= 0)
            packedLength = frame.BgraPixels.Length;

        // The buffer only grows, so same-sized frames reuse one allocation.
        if (frameBuffer.Length < packedLength)
            frameBuffer = new byte[packedLength];

        Buffer.BlockCopy(frame.BgraPixels, 0, frameBuffer, 0, packedLength);
        return new FrameSnapshot(
            frameBuffer,
            frame.Width,
            frame.Height,
            frame.Stride,
            frame.SequenceId,
            frame.CapturedAtUtc,
            null,
            0,
            0);
    }

    /// <summary>
    /// Returns the last task started by ProcessFrameAsync, which may already have finished.
    /// </summary>
    public Task GetProcessingTask()
    {
        return analysisTask;
    }

    /// <summary>
    /// Invalidates the active run when the frame drifts from its recorded sample: it increments
    /// epochCounter and marks every SceneTracker region dirty. It does nothing while no run holds
    /// analysisGate.
    /// </summary>
    private void UpdateStability(FrameSnapshot frame)
    {
        if (Volatile.Read(ref analysisGate) == 0)
            return;

        long generation;
        bool hasSample;
        ulong hashA;
        ulong hashB;
        double deltaPx;
        NormalizedRect rect;
        ulong signature;
        ulong columnHash;
        double score;
        lock (epochLock)
        {
            generation = activeGeneration;
            hasSample = hasPendingSample;
            hashA = contentHashA;
            hashB = contentHashB;
            deltaPx = contentDeltaPx;
            rect = pendingRect;
            signature = pendingSignature;
            columnHash = pendingColumnHash;
            score = pendingScore;
        }

        // A mismatch means the run was already invalidated or superseded, so it is not checked
        // again.
        if (generation != Interlocked.Read(ref epochCounter))
            return;

        // Without a baseline sample, the drift checks apply only while the cooldown lasts.
        if (!hasSample && DateTimeOffset.UtcNow.UtcTicks >= Volatile.Read(ref cooldownUntilTicks))
            return;

        if (hasSample)
        {
            int distance = ComputeHashDistance(frame, (hashA, hashB), hashRegion);
            double luma = SceneStabilityTracker.MeanLumaInRect(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
            // More than 14 differing hash bits, or a mean luma shift above 14, counts as a changed
            // scene; execution then continues to the block classification.
            if (distance > 14 || Math.Abs(deltaPx - luma) > 14d)
            {
                Interlocked.Increment(ref epochCounter);
                SceneTracker.MarkAllDirty();
            }
        }
        else
        {
            ulong rowPattern = SceneStabilityTracker.ComputeRowPattern(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride, rect);
            // Compares the 64-bit row pattern of the candidate rect. For example, 15 differing
            // bits, or a luma change of 15, invalidates the run and returns at once.
            if (BitOperations.PopCount(signature ^ rowPattern) > 14 ||
                Math.Abs(score - SceneStabilityTracker.MeanLumaInRect(
                    frame.BgraPixels, frame.Width, frame.Height, frame.Stride, rect)) > 14d)
            {
                Interlocked.Increment(ref epochCounter);
                SceneTracker.MarkAllDirty();
                return;
            }
        }

        // A candidate block still classed as Settling also invalidates the run.
        if (SceneStabilityTracker.ClassifyBlockChange(
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                rect,
                signature,
                columnHash,
                score) == SurfaceStabilityStatus.Settling)
        {
            Interlocked.Increment(ref epochCounter);
            SceneTracker.MarkAllDirty();
        }
    }

    /// <summary>
    /// Both analyzers share analyzerLock, so the two entry points into gate never run at the same
    /// time.
    /// </summary>
    private DetectionResult AnalyzePixels(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        lock (analyzerLock)
        {
            return gate.Detect(pixels, width, height, stride);
        }
    }

    private SpreadDetectionResult AnalyzePixelsLight(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        lock (analyzerLock)
        {
            return gate.AnalyzeFrame(pixels, width, height, stride);
        }
    }

    /// <summary>
    /// Returns tracking to Lost and clears all candidate and mutation counters under one lock. It
    /// does not change manualOnDemandOn.
    /// </summary>
    private void ResetTracking()
    {
        lock (epochLock)
        {
            trackState = PhoneTrackState.Lost;
            candidateFrames = 0;
            candidateConfirmed = false;
            contentBaselineSet = false;
            missCount = 0;
            contentMutationCount = 0;
            cornerJumpCount = 0;
            contentMutated = false;
        }
    }

    /// <summary>
    /// Returns true when the tracking path consumed the frame, and false when surface processing
    /// should continue. Every successful detection returns true.
    /// </summary>
    private bool HandleDetection(FrameSnapshot frame, CancellationToken cancellationToken)
    {
        DetectionResult detection = AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride);
        if (!detection.Detected)
        {
            bool lost = false;
            bool keepTracking = false;
            lock (epochLock)
            {
                if (trackState != PhoneTrackState.Lost)
                {
                    missCount++;
                    // A Locked track tolerates one missed frame. A second miss, or any miss while
                    // Searching, drops the track and turns manual mode off.
                    if (trackState == PhoneTrackState.Locked && missCount < 2)
                    {
                        keepTracking = true;
                    }
                    else
                    {
                        lost = true;
                        trackState = PhoneTrackState.Lost;
                        candidateFrames = 0;
                        candidateConfirmed = false;
                        contentBaselineSet = false;
                        missCount = 0;
                        contentMutationCount = 0;
                        manualOnDemandOn = false;
                    }
                }
            }

            if (keepTracking)
                return true;

            // Reset and the SceneTracker reset run outside epochLock, after the fields have been
            // cleared.
            if (lost)
            {
                Reset();
                SceneTracker.ResetState();
            }

            return false;
        }

        // Any detection ends a run of misses.
        lock (epochLock)
        {
            missCount = 0;
        }

        PruneSurfaces();

        PhoneTrackState state;
        lock (epochLock)
        {
            state = trackState;
        }

        // Only a Locked track is compared against its reference quad; other states pass the
        // detection on to ProcessFrame.
        if (state == PhoneTrackState.Locked)
        {
            UpdateTrackedQuad(frame, detection);
            return true;
        }

        ProcessFrame(frame, detection, cancellationToken);
        return true;
    }

    /// <summary>
    /// Drops or restarts a Locked track when the detected quad jumps or its content changes, using
    /// consecutive-frame counters so that a single noisy frame is ignored.
    /// </summary>
    private void UpdateTrackedQuad(FrameSnapshot frame, DetectionResult detection)
    {
        NormalizedQuad referenceQuad;
        double referenceArea;
        lock (epochLock)
        {
            referenceQuad = lastQuad;
            referenceArea = phoneDeltaRatio;
        }

        double cornerJump = SubtitleRegionDetector.ComputeScaledQuadDistance(
            detection.ScreenQuad, referenceQuad, frame.Width, frame.Height);
        // This is the relative area change. For example, a reference area of 0.25 and a detected
        // area of 0.30 give 0.05/0.25 = 0.2. The 0.001 floor avoids dividing by zero.
        double areaDelta = Math.Abs(detection.AreaRatio - referenceArea) / Math.Max(0.001, referenceArea);
        if (cornerJump > PhoneCornerJumpHidePx || areaDelta > PhoneAreaDeltaHideRatio)
        {
            // A jump of at least 85 scaled pixels or at least 14% area is acted on at once;
            // smaller over-threshold jumps need two frames in a row.
            bool severeJump = cornerJump >= 85d || areaDelta >= 0.14;
            bool jumpConfirmed;
            lock (epochLock)
            {
                cornerJumpCount++;
                jumpConfirmed = severeJump || cornerJumpCount >= 2;
                if (jumpConfirmed)
                    cornerJumpCount = 0;
            }

            if (!jumpConfirmed)
                return;

            // manualOnDemandOn is read before Reset so the branch below uses the value it had
            // before the reset.
            bool manual = manualOnDemandOn;
            Reset();
            lock (epochLock)
            {
                if (manual)
                {
                    trackState = PhoneTrackState.Lost;
                    candidateFrames = 0;
                    manualOnDemandOn = false;
                }
                else
                {
                    trackState = PhoneTrackState.Searching;
                    // Searching restarts with this quad as its first history entry and its area as
                    // the baseline.
                    quadHistory[0] = detection.ScreenQuad;
                    candidateFrames = 1;
                    baselineAreaRatio = detection.AreaRatio;
                }

                candidateConfirmed = false;
                contentBaselineSet = false;
                contentMutationCount = 0;
            }

            return;
        }

        lock (epochLock)
        {
            // A within-threshold frame breaks any run of jumps.
            cornerJumpCount = 0;
        }

        // Without a content signature for the current quad, the mutation check is skipped for this
        // frame.
        if (!SubtitleRegionDetector.TryComputeSignature(
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                detection.ScreenQuad,
                currentHashes,
                out _,
                0d,
                0d))
        {
            return;
        }

        lock (epochLock)
        {
            // baselineHashes is copied under the lock so the score below runs outside the lock on
            // a stable copy.
            baselineHashes.CopyTo(baselineHashesCopy, 0);
        }

        double mutation = SubtitleRegionDetector.ComputeMatchScore(
            frame.BgraPixels,
            frame.Width,
            frame.Height,
            frame.Stride,
            detection.ScreenQuad,
            referenceQuad,
            baselineHashesCopy,
            currentHashes,
            PhoneContentMutationThreshold);

        bool mutated = false;
        lock (epochLock)
        {
            // A score at or above the instant threshold hides at once; a score between the two
            // thresholds needs two frames in a row; a lower score resets the count.
            if (mutation >= PhoneContentInstantHideThreshold)
            {
                mutated = true;
                contentMutationCount = 0;
            }
            else if (mutation >= PhoneContentMutationThreshold)
            {
                contentMutationCount++;
                if (contentMutationCount >= 2)
                {
                    mutated = true;
                    contentMutationCount = 0;
                }
            }
            else
            {
                contentMutationCount = 0;
            }
        }

        if (!mutated)
            return;

        if (manualOnDemandOn)
        {
            Reset();
            lock (epochLock)
            {
                trackState = PhoneTrackState.Lost;
                candidateFrames = 0;
                manualOnDemandOn = false;
                contentBaselineSet = false;
            }

            return;
        }

        bool sameContent = false;
        bool hadMutation;
        NormalizedRect previousRect;
        ulong previousHash;
        double previousBrightness;
        lock (epochLock)
        {
            hadMutation = contentMutated;
            previousRect = lastRect;
            previousHash = lastHash;
            previousBrightness = cornerJumpPx;
        }

        // After an earlier mutation, a mild score below 0.65 may still be the same content. It
        // counts as the same when at most 6 pattern bits differ and brightness moves by less than
        // 18.
        if (hadMutation && mutation < 0.65)
        {
            (ulong currentHash, double currentBrightness) = SceneStabilityTracker.ComputeBrightnessPattern(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride, previousRect);
            if (BitOperations.PopCount(currentHash ^ previousHash) <= 6 &&
                Math.Abs(currentBrightness - previousBrightness) < 18d)
            {
                sameContent = true;
            }
        }

        // Matching content keeps current surfaces apart from stale ones, while new content resets
        // everything.
        if (sameContent)
            RemoveStaleSurfaces();
        else
            Reset();

        lock (epochLock)
        {
            trackState = PhoneTrackState.Searching;
            quadHistory[0] = detection.ScreenQuad;
            candidateFrames = 1;
            baselineAreaRatio = detection.AreaRatio;
            candidateConfirmed = false;
            // The current hashes become the content baseline for the restarted search, and
            // contentBaselineSet records that one exists.
            Array.Copy(currentHashes, motionTimes, currentHashes.Length);
            contentBaselineSet = true;
        }
    }
}
