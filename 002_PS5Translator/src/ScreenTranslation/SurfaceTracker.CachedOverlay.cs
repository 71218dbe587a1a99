/*
 * Tries to turn one captured frame into translated overlay surfaces on demand and reports whether
 * it produced any. If a phone screen is detected and warped, it stores that quad and its hash
 * signature as the locked baseline, then hands the frame to aspect analysis. Otherwise it copies
 * the pixels, recognizes text on the whole frame and either publishes one document surface or
 * builds and translates text blocks. Each attempt increments epochCounter, and every stage drops
 * its results once a newer attempt has moved the counter on.
 */
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using Support;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    public async Task<bool> TryRetainCachedOverlayAsync(FrameSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Rejects a disposed tracker, a frame with no pixels, or one under 64x36; a 63-pixel-wide
        // frame returns false without any analysis.
        if (disposed || snapshot.Width < 64 || snapshot.Height < 36 || snapshot.BgraPixels.Length == 0)
        {
            return false;
        }

        // disabledFlag stays at 1 for the whole call, and the finally block clears it on every
        // exit, including exceptions and cancellation.
        Interlocked.Exchange(ref disabledFlag, 1);
        try
        {
            isStopped = false;
            Reset(true);
            var phoneTrack = AnalyzePixels(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride);
            if (phoneTrack.Detected)
            {
                var (targetWidth, targetHeight) = ComputeTargetSize(phoneTrack.AspectRatio);
                // A detected phone is not enough. If the warp fails, control falls through to the
                // full-frame recognition path below.
                if (SubtitleRegionDetector.WarpFrameToBuffer(
                    snapshot.BgraPixels,
                    snapshot.Width,
                    snapshot.Height,
                    snapshot.Stride,
                    phoneTrack.ScreenQuad,
                    targetWidth,
                    targetHeight,
                    ref aspectBuffer,
                    out var perspective))
                {
                    bool screenshotInput = TryCropRegion(
                        snapshot,
                        phoneTrack.ScreenQuad,
                        ref cropBuffer,
                        out var screenshotBounds);
                    // Fills currentHashes for the detected quad, and these become the baseline
                    // copied under epochLock. The out value is discarded.
                    SubtitleRegionDetector.TryComputeSignature(
                        snapshot.BgraPixels,
                        snapshot.Width,
                        snapshot.Height,
                        snapshot.Stride,
                        phoneTrack.ScreenQuad,
                        currentHashes,
                        out _,
                        0d,
                        0d);

                    // Incrementing the epoch makes any earlier attempt still awaiting fail its
                    // requestId check, and generation tags the aspect analysis that follows.
                    var generation = Interlocked.Increment(ref epochCounter);
                    var observedTrackedQuad = phoneTrack.ScreenQuad;
                    var observedTrackedAreaRatio = phoneTrack.AreaRatio;
                    // The quad, area ratio, baseline hashes and track state change together under
                    // epochLock, and the counters are zeroed, so tracking restarts cleanly from
                    // Locked.
                    lock (epochLock)
                    {
                        lastQuad = observedTrackedQuad;
                        phoneDeltaRatio = observedTrackedAreaRatio;
                        Array.Copy(currentHashes, baselineHashes, currentHashes.Length);
                        trackState = PhoneTrackState.Locked;
                        candidateFrames = 0;
                        contentMutationCount = 0;
                        manualOnDemandOn = true;
                    }

                    await RunAspectAnalysis(
                            targetWidth,
                            targetHeight,
                            targetWidth * 4,
                            phoneTrack.ScreenQuad,
                            perspective,
                            screenshotInput,
                            screenshotBounds,
                            snapshot.Width,
                            snapshot.Height,
                            generation,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // The result depends on whether aspect analysis left locked surfaces, not
                    // merely on a phone being found.
                    return HasLockedSurfaces;
                }
            }

            // ToArray gives this attempt its own copy of the pixels for all the awaits that
            // follow.
            var request = new FrameSnapshot(
                snapshot.BgraPixels.ToArray(),
                snapshot.Width,
                snapshot.Height,
                snapshot.Stride,
                snapshot.SequenceId,
                snapshot.CapturedAtUtc,
                null,
                0,
                0);
            // requestId is compared with epochCounter after each await, so a newer attempt makes
            // this one return false instead of publishing stale surfaces.
            var requestId = Interlocked.Increment(ref epochCounter);
            bool trackerDocumentLikely = ProfileProvider().AllowsOfflineDocuments(SceneKeyProvider());
            // The light overlay analysis runs only when the profile allows offline documents for
            // the current scene key, and its result chooses which lookup string RecognizeText
            // receives.
            bool trackerOverlayClassification = trackerDocumentLikely &&
                AnalyzePixelsLight(request.BgraPixels, request.Width, request.Height, request.Stride).Detected;
            OcrResult ocrResult = await frameSource.RecognizeText((ReadOnlyMemory<byte>)request.BgraPixels, request.Width, request.Height, request.Stride, trackerOverlayClassification ? HashHelper.LookupString(3984, 100821, 15, -657748159) : HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (ocrResult.Lines.Count == 0 || requestId != Interlocked.Read(in epochCounter))
            {
                return false;
            }

            if (trackerDocumentLikely &&
                SceneClassifier.ClassifyScene(ocrResult.Lines, request.Width, request.Height, true, false).IsOfflineOnlyDocument)
            {
                ScreenSurface candidate = RecognizeLines(ocrResult.Lines, request.BgraPixels, request.Width, request.Height, request.Stride, requestId, out var candidateCount, out _);
                // A retry needs three things: the first pass used the other lookup string, it
                // yielded no candidate or fewer than 2 lines, and the mean luma in hashRegion is
                // below 158. For example, count 1 at luma 120 retries, while luma 170 does not.
                if (!trackerOverlayClassification &&
                    (candidate == null || candidateCount < 2) &&
                    SceneStabilityTracker.MeanLumaInRect(request.BgraPixels, request.Width, request.Height, request.Stride, hashRegion) < 158d)
                {
                    OcrResult retryResult = await frameSource.RecognizeText((ReadOnlyMemory<byte>)request.BgraPixels, request.Width, request.Height, request.Stride, HashHelper.LookupString(3984, 100821, 15, -657748159), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (retryResult.Lines.Count > 0 && requestId == Interlocked.Read(in epochCounter))
                    {
                        ScreenSurface retryCandidate = RecognizeLines(retryResult.Lines, request.BgraPixels, request.Width, request.Height, request.Stride, requestId, out var retryCount, out _);
                        // The retry wins only if there was no first candidate or its count is
                        // strictly higher, so a tie keeps the first.
                        if (retryCandidate != null && (candidate == null || retryCount > candidateCount))
                        {
                            candidate = retryCandidate;
                        }
                    }
                }

                // Publishes the single document surface, then reports progress with 0 as the
                // value.
                if (candidate != null && requestId == Interlocked.Read(in epochCounter))
                {
                    lastDetected = true;
                    UpdateSurfaces(new SingleItemList<ScreenSurface>(candidate), request, true, false);
                    PublishSurfaces();
                    ReportProgress(new SingleItemList<ScreenSurface>(candidate), 0d, null);
                    return true;
                }
            }

            // Reached when no scene profile applies, the frame is not classified as an offline
            // document, or no candidate survives.
            IReadOnlyList<OcrLine> recognizedLines = await RecognizeLinesAsync(ocrResult.Lines, request, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            var blocks = TextBlockBuilder.BuildCandidates(recognizedLines, request.BgraPixels, request.Width, request.Height, request.Stride, requestId, activeSubtitleBoxProvider(), true);
            if (blocks.Count == 0)
            {
                return false;
            }

            IReadOnlyList<ScreenSurface> surfaces = await TranslateBlocksAsync(blocks, requestId, true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Translation can take a while, so the epoch is checked again before surfaces are
            // replaced.
            if (requestId != Interlocked.Read(in epochCounter) || surfaces.Count == 0)
            {
                return false;
            }

            lastDetected = true;
            UpdateSurfaces(surfaces, request, true, false);
            PublishSurfaces();
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref disabledFlag, 0);
        }
    }

    /// <summary>
    /// Locked is the state the phone path sets when it records a new baseline.
    /// </summary>
    private enum PhoneTrackState
    {
        Lost = 0,
        Searching = 1,
        Locked = 2,
    }
}
