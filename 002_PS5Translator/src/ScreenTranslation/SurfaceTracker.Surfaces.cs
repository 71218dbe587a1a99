/*
 * Tracks a detected screen quad across frames, waits for it to settle, then hands a warped copy of
 * it to one background analysis, and keeps the list of active surfaces. ProcessFrame keeps a short
 * quad history and content hashes under epochLock, restarts that history when corners, area or
 * content jump, and averages the history once enough steady frames build up; analysisGate lets
 * only one analysis start at a time. The other methods replace, prune or clear activeSurfaces
 * under the same lock, then report outside it through fullScreenMenuCallback, statusChanged or
 * PublishSurfaces. Reset, RemoveStaleSurfaces and each started analysis advance epochCounter, so a
 * counter value read earlier no longer equals the current one.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    /// <summary>
    /// Runs once per recognized frame: it either skips a frame that matches the confirmed quad, or
    /// adds the quad to the settle history and, once settled, starts an analysis on a warped copy.
    /// </summary>
    private void ProcessFrame(FrameSnapshot frame, DetectionResult recognition, CancellationToken cancellationToken)
    {
        var context = new BlockDetectionContext();
        context.owner = this;
        context.cancellation = cancellationToken;
        if (isStopped)
        {
            return;
        }

        bool hasSignature = SubtitleRegionDetector.TryComputeSignature(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, recognition.ScreenQuad, currentHashes, out int signatureBits, 0d, 0d);
        if (hasSignature)
        {
            lock (epochLock)
            {
                // A confirmed candidate whose hashes and corners both stay within limits is the
                // same content in the same place, so the frame is dropped before it touches the
                // history.
                if (candidateConfirmed)
                {
                    double contentDistance = SubtitleRegionDetector.ComputeSignatureDistance(motionHashes, currentHashes);
                    double cornerDistance = SubtitleRegionDetector.ComputeScaledQuadDistance(recognition.ScreenQuad, lastQuad, frame.Width, frame.Height);
                    if (contentDistance < PhoneContentMutationThreshold && cornerDistance <= PhoneCornerJumpHidePx)
                    {
                        return;
                    }

                    // Any larger change drops confirmation, so later frames must settle again
                    // before anything is reused.
                    candidateConfirmed = false;
                }
            }
        }
        else
        {
            // Without a signature the frame counts as having no detail bits, which later sends it
            // down the low-detail path instead of analysis.
            signatureBits = 0;
        }

        double scrollContentMutation = 0;
        if (hasSignature)
        {
            NormalizedQuad prevQuadSnap = default;
            bool prevExisted;
            lock (epochLock)
            {
                // A scroll score is only computed against an earlier settled frame; the quad and
                // the hashes are snapshotted here so the scoring below can run outside the lock.
                prevExisted = contentBaselineSet && candidateFrames > 0;
                if (prevExisted)
                {
                    prevQuadSnap = quadHistory[candidateFrames - 1];
                    motionTimes.CopyTo(contentTimes, 0);
                }
            }

            if (prevExisted)
            {
                scrollContentMutation = SubtitleRegionDetector.ComputeMatchScore(
                    frame.BgraPixels, frame.Width, frame.Height, frame.Stride,
                    recognition.ScreenQuad, prevQuadSnap,
                    contentTimes, currentHashes,
                    PhoneSettleScrollMaxMut);
            }
        }

        bool bufferChanged = false;
        context.quad = default;
        lock (epochLock)
        {
            trackState = PhoneTrackState.Searching;
            if (candidateFrames > 0)
            {
                NormalizedQuad prev = quadHistory[candidateFrames - 1];
                double cornerJump = SubtitleRegionDetector.ComputeScaledQuadDistance(recognition.ScreenQuad, prev, frame.Width, frame.Height);
                double areaGate = System.Math.Abs(recognition.AreaRatio - baselineAreaRatio) /
                                  System.Math.Max(0.001, baselineAreaRatio);
                // The history restarts when the corners jump, when the area changes by more than
                // the allowed fraction of the last area (0.30 to 0.36 gives 0.2), or when the
                // content looks scrolled; the 0.001 floor avoids dividing by zero.
                if (cornerJump > PhoneCornerSettleMaxPx || areaGate > PhoneAreaSettleMaxRatio || scrollContentMutation >= PhoneSettleScrollMaxMut)
                {
                    candidateFrames = 0;
                }
            }

            // While the history has room the quad is appended; once full, the oldest entry drops
            // and the new quad goes in last.
            if (candidateFrames < quadHistory.Length)
            {
                quadHistory[candidateFrames++] = recognition.ScreenQuad;
            }
            else
            {
                quadHistory[0] = quadHistory[1];
                quadHistory[1] = quadHistory[2];
                quadHistory[2] = recognition.ScreenQuad;
            }

            baselineAreaRatio = recognition.AreaRatio;
            if (hasSignature)
            {
                // These hashes become the baseline that the next frame's scroll score compares
                // against.
                Array.Copy(currentHashes, motionTimes, currentHashes.Length);
                contentBaselineSet = true;
            }

            // Only when maxHistoryLength steady frames have gathered is one averaged quad
            // produced; until then the method returns with nothing more to do.
            if (candidateFrames >= maxHistoryLength)
            {
                context.quad = SubtitleRegionDetector.AverageQuads(quadHistory.AsSpan(0, candidateFrames));
                bufferChanged = true;
            }
        }

        if (!bufferChanged)
        {
            return;
        }

        // With fewer than 4 signature bits the region has too little detail to analyse, so it is
        // only recorded as confirmed; the first check then skips the matching frames that follow.
        if (signatureBits < 4)
        {
            lock (epochLock)
            {
                candidateConfirmed = true;
                lastQuad = context.quad;
                Array.Copy(currentHashes, motionHashes, currentHashes.Length);
            }

            return;
        }

        // Only the caller that moves the gate from 0 to 1 goes on; while it is held, settled
        // frames are dropped rather than queued.
        if (Interlocked.CompareExchange(ref analysisGate, 1, 0) != 0)
        {
            return;
        }

        Volatile.Write(ref busySinceTicks, DateTimeOffset.UtcNow.UtcTicks);
        bool started = false;
        try
        {
            // The target is always 540 wide, with a height taken from the aspect ratio.
            var aspect = ComputeTargetSize(recognition.AspectRatio);
            context.blockIndex = aspect.Item1;
            context.rowStart = aspect.Item2;
            // If the warp fails the method returns, and the finally block releases the gate.
            if (!SubtitleRegionDetector.WarpFrameToBuffer(frame.BgraPixels, frame.Width, frame.Height,
                    frame.Stride, context.quad, context.blockIndex, context.rowStart, ref aspectBuffer,
                    out context.mode))
            {
                return;
            }

            // The side crop is separate from the warp; its result is stored in the context whether
            // or not a region was found.
            context.isFullScreen = TryCropRegion(frame, context.quad, ref cropBuffer, out context.pixelRect);
            context.colStart = frame.Width;
            context.colEnd = frame.Height;
            context.timestamp = Interlocked.Increment(ref epochCounter);

            // The lock state is committed under the lock, and the history is emptied so the next
            // settle starts from scratch; activeGeneration ties the state to this analysis's
            // counter value.
            lock (epochLock)
            {
                lastQuad = context.quad;
                phoneDeltaRatio = recognition.AreaRatio;
                Array.Copy(currentHashes, baselineHashes, currentHashes.Length);
                trackState = PhoneTrackState.Locked;
                candidateFrames = 0;
                contentMutationCount = 0;
                activeGeneration = context.timestamp;
                hasPendingSample = false;
            }

            // Four times the width, 2160 for the fixed 540.
            context.rowEnd = context.blockIndex * 4;
            // Once the task is started the gate and busy time stay set after this method returns;
            // they are cleared here only when no task started.
            analysisTask = Task.Run(context.RunAsync);
            started = true;
        }
        catch (Exception ex)
        {
            LogException(HashHelper.LookupString(3910, 100072, 12, -632060003), ex);
        }
        finally
        {
            if (!started)
            {
                Volatile.Write(ref busySinceTicks, 0L);
                Interlocked.Exchange(ref analysisGate, 0);
            }
        }
    }

    /// <summary>
    /// Returns a copy of the surface with dictionary translations for the current game, or null
    /// when that game has no dictionary or no block is in it.
    /// </summary>
    private ScreenSurface? RebuildSurface(ScreenSurface surface)
    {
        TranslationService translator = ProfileProvider();
        string gameId = SceneKeyProvider();
        if (!translator.HasDictionaryForGame(gameId))
        {
            return null;
        }

        var blocks = new List<ScreenTextBlock>(surface.Blocks.Count);
        int dictionaryHits = 0;
        for (int i = 0; i < surface.Blocks.Count; i++)
        {
            ScreenTextBlock block = surface.Blocks[i];
            // Dictionary lookup wins; icon blocks fall back to the built-in translator, and any
            // block matched by neither is left out of the copy.
            if (translator.TryLookupDictionary(block.SourceEn, gameId, out string translated, out _, out _))
            {
                blocks.Add(block.WithTranslation(translated, HashHelper.LookupString(1416, 40700, 4, -1023807565)));
                dictionaryHits++;
            }
            else if (block.BlockKind == ScreenArBlockKind.Icon && ScreenTextTranslator.TryTranslate(block.SourceEn, out string iconText))
            {
                blocks.Add(block.WithTranslation(iconText, HashHelper.LookupString(1419, 40721, 7, -2102098469)));
            }
        }

        // Icon matches alone don't count, so a surface made only of icons yields null.
        if (dictionaryHits == 0)
        {
            return null;
        }

        // Geometry and IDs are carried over unchanged; only the block list and the trailing flags
        // differ from the input.
        return new ScreenSurface(
            surface.SurfaceId,
            surface.Kind,
            surface.EpochId,
            surface.PlaneQuad,
            surface.CanonicalWidth,
            surface.CanonicalHeight,
            surface.HomographyToScreen,
            null,
            blocks,
            false,
            surface.SwayOffsetXNorm,
            surface.SwayOffsetYNorm,
            true);
    }

    /// <summary>
    /// Copies the lower-right part of the frame, right of the quad and below 72 % of the height,
    /// into a reusable buffer, returning false when the frame is too small or no usable region
    /// remains.
    /// </summary>
    private static bool TryCropRegion(FrameSnapshot frame, NormalizedQuad quad, ref byte[] area, out PixelRect mappedRect)
    {
        mappedRect = default;
        if (frame.Width < 320 || frame.Height < 180)
        {
            return false;
        }

        var bounds = quad.ToBoundingRect();
        // The region starts at least at 75 % of the width, and 1.2 % to the right of the quad; a
        // quad reaching past about 93 % leaves no room.
        var contentRight = System.Math.Max(0.75, bounds.X + bounds.Width + 0.012);
        if (contentRight >= 0.94)
        {
            return false;
        }

        // For 1920x1080 with the quad ending at 0.6: start 0.75, so x = 1440 and the width is 480.
        int x = System.Math.Clamp((int)System.Math.Floor(contentRight * frame.Width), 0, frame.Width - 32);
        int contentWidth = frame.Width - x;
        // Same frame: floor(0.72 * 1080) = 777, so the height is 303; both sides must be at least
        // 48 pixels.
        int h = System.Math.Clamp((int)System.Math.Floor(0.72 * frame.Height), 0, frame.Height - 32);
        int contentHeight = frame.Height - h;
        if (contentWidth < 48 || contentHeight < 48)
        {
            return false;
        }

        // A stride of zero or less means tightly packed rows of four bytes per pixel.
        int stride = frame.Stride > 0 ? frame.Stride : frame.Width * 4;
        int rowStride = contentWidth * 4;
        int requestedArea = rowStride * contentHeight;
        // The buffer only grows, so it can be longer than the copied area; callers should use
        // mappedRect for the size.
        if (area.Length < requestedArea)
        {
            area = new byte[requestedArea];
        }

        for (int row = 0; row < contentHeight; row++)
        {
            // x << 2 is the byte offset of column x at four bytes per pixel; each row is copied to
            // its packed place.
            System.Buffer.BlockCopy(frame.BgraPixels, ((h + row) * stride) + (x << 2), area, row * rowStride, rowStride);
        }

        mappedRect = new PixelRect(x, h, contentWidth, contentHeight);
        return true;
    }

    /// <summary>
    /// Replaces the active surfaces with the new main surface plus a footer, keeping the earlier
    /// footer when no new one is given and the footer area looks the same as last time.
    /// </summary>
    private void UpdateSurfaces(ScreenSurface surface, ScreenSurface? footerSurface, bool marketSemanticTemplate, NormalizedRect footerContentArea, ulong footerContentHash, double footerArea)
    {
        lock (epochLock)
        {
            SurfaceFingerprint? preservedFooter = null;
            if (footerSurface == null || footerSurface.Blocks.Count == 0)
            {
                bool sameFooter = false;
                // Reuse needs this call and the one before both to be template calls, the left
                // edge within 0.05, at most 6 differing hash bits, and footerArea within 18 of the
                // stored value; these are read before being overwritten below.
                if (marketSemanticTemplate && contentMutated
                    && System.Math.Abs(footerContentArea.X - lastRect.X) <= 0.05
                    && BitOperations.PopCount(footerContentHash ^ lastHash) <= 6
                    && System.Math.Abs(footerArea - cornerJumpPx) < 18d)
                {
                    sameFooter = true;
                }

                if (sameFooter)
                {
                    for (int i = 0; i < activeSurfaces.Count; i++)
                    {
                        // The earlier footer is found by its ID prefix; if none is present, no
                        // footer is kept.
                        if (activeSurfaces[i].Surface.SurfaceId.StartsWith(HashHelper.LookupString(3911, 100084, 13, -337534797), System.StringComparison.Ordinal))
                        {
                            preservedFooter = activeSurfaces[i];
                            break;
                        }
                    }
                }
            }

            // The list is cleared before the new entries go in, so the main surface is always
            // first.
            activeSurfaces.Clear();
            cachedFrameBytes = System.Array.Empty<byte>();
            lastRect = footerContentArea;
            lastHash = footerContentHash;
            cornerJumpPx = footerArea;
            // The stored values set here are what the next call compares against.
            contentMutated = marketSemanticTemplate;
            activeSurfaces.Add(new SurfaceFingerprint(surface, surface.PlaneQuad.ToBoundingRect(), 0ul, 0ul, 0d, null, System.Array.Empty<SceneStabilityTracker.LockedSignature>()));

            if (preservedFooter != null)
            {
                activeSurfaces.Add(preservedFooter);
            }
            else if (footerSurface != null && footerSurface.Blocks.Count > 0)
            {
                activeSurfaces.Add(new SurfaceFingerprint(footerSurface, FormatSurfaceList(footerSurface.Blocks), 0ul, 0ul, 0d, null, System.Array.Empty<SceneStabilityTracker.LockedSignature>()));
            }
            else
            {
                // Without any footer the next call can't reuse one, as contentMutated must be true
                // for that.
                contentMutated = false;
            }
        }

        // The callback runs after the lock is released.
        fullScreenMenuCallback(false);
    }

    /// <summary>
    /// Drops every curved surface; nothing is reported when none were present.
    /// </summary>
    private void RemoveStaleSurfaces()
    {
        Interlocked.Increment(ref epochCounter);
        bool removed = false;
        bool footerRemains = false;
        lock (epochLock)
        {
            for (int i = activeSurfaces.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps indices valid while removing; footer-prefixed surfaces
                // that aren't curved are only noted.
                if (activeSurfaces[i].Surface.Kind == ScreenArSurfaceKind.Curved)
                {
                    activeSurfaces.RemoveAt(i);
                    removed = true;
                }
                else if (activeSurfaces[i].Surface.SurfaceId.StartsWith(HashHelper.LookupString(3911, 100084, 13, -337534797), System.StringComparison.Ordinal))
                {
                    footerRemains = true;
                }
            }

            cachedFrameBytes = System.Array.Empty<byte>();
        }

        if (!removed)
        {
            return;
        }

        fullScreenMenuCallback(false);
        // A remaining footer is published again; otherwise, or once stopped, the status is
        // cleared.
        if (footerRemains && !isStopped)
        {
            PublishSurfaces();
            return;
        }

        statusChanged?.Invoke(null);
    }

    /// <summary>
    /// Clears all surfaces and the stop flag; listeners are told only if something was actually
    /// removed.
    /// </summary>
    private void Reset()
    {
        Interlocked.Increment(ref epochCounter);
        isStopped = false;
        bool acceptedSurfaceRemoved;
        lock (epochLock)
        {
            acceptedSurfaceRemoved = activeSurfaces.Count > 0;
            activeSurfaces.Clear();
            cachedFrameBytes = System.Array.Empty<byte>();
            contentMutated = false;
        }

        if (acceptedSurfaceRemoved)
        {
            fullScreenMenuCallback(false);
            statusChanged?.Invoke(null);
        }
    }

    /// <summary>
    /// The counterpart of RemoveStaleSurfaces: it keeps curved and footer-prefixed surfaces and
    /// drops all others.
    /// </summary>
    private void PruneSurfaces()
    {
        bool removed = false;
        lock (epochLock)
        {
            for (int i = activeSurfaces.Count - 1; i >= 0; i--)
            {
                var surface = activeSurfaces[i].Surface;
                if (surface.Kind != ScreenArSurfaceKind.Curved && !surface.SurfaceId.StartsWith(HashHelper.LookupString(3911, 100084, 13, -337534797), System.StringComparison.Ordinal))
                {
                    activeSurfaces.RemoveAt(i);
                    removed = true;
                }
            }
        }

        if (removed)
        {
            SceneTracker.ResetState();
            fullScreenMenuCallback(false);
            // The status is cleared only when no surface of any kind is left.
            if (activeSurfaces.Count == 0)
            {
                statusChanged?.Invoke(null);
            }
        }
    }

    /// <summary>
    /// Returns a fixed width of 540 and a height of 540 times the aspect clamped to 1.4 to 2.3.
    /// </summary>
    private static (int, int) ComputeTargetSize(double aspect)
    {
        double clamped = System.Math.Clamp(aspect, 1.4, 2.3);
        // Aspect 1.78 gives round(961.2) = 961; 2.3 gives 1242, capped at 980; the smallest
        // aspect, 1.4, gives 756.
        int height = System.Math.Clamp((int)System.Math.Round(540.0 * clamped), 720, 980);
        return (540, height);
    }
}
