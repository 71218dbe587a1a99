using System.Numerics;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker
{
    /// <summary>
    /// Translates an offline-only document page (book, note, letter) from the game's dictionary
    /// alone. Returns the page surface, or null when no paragraph was found in the dictionary.
    /// </summary>
    private ScreenSurface? RecognizeLines(
        IReadOnlyList<OcrLine> lines,
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        long generation,
        out int translatedBlocks,
        out int promptBlocks)
    {
        var service = ProfileProvider();
        var sceneKey = SceneKeyProvider();
        var layout = DocumentLayoutAnalyzer.AnalyzePage(lines, pixels, width, height, stride);
        TextMatchHandler translate = (string input, out string translation, out string matchedKey, out string matchedEn) =>
        {
            var found = service.TryLookupDictionary(input, sceneKey, out translation, out matchedKey, out var en);
            matchedEn = en ?? string.Empty;
            return found;
        };
        var page = DocumentLayoutAnalyzer.BuildTranslatedPage(layout, translate, generation, width, height, out translatedBlocks, out promptBlocks);
        return page != null && translatedBlocks > 0 ? page : null;
    }

    /// <summary>
    /// Whether the latest frame seen (recorded while the job ran) differs from the analysed frame
    /// in the hash region, by the same rule as UpdateStability.
    /// </summary>
    private bool IsFrameChanged(FrameSnapshot frame)
    {
        bool hasHash;
        ulong high;
        ulong low;
        double luma;
        lock (epochLock)
        {
            hasHash = hasLastHash;
            high = lastHashHigh;
            low = lastHashLow;
            luma = areaDeltaRatio;
        }

        if (!hasHash)
        {
            return false;
        }

        var distance = ComputeHashDistance(frame, (high, low), hashRegion);
        var frameLuma = SceneStabilityTracker.MeanLumaInRect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
        return distance > 14 || Math.Abs(frameLuma - luma) > 14d;
    }

    private static int ComputeHashDistance(FrameSnapshot frame, (ulong, ulong) hash, NormalizedRect region)
    {
        var pattern = SceneStabilityTracker.ComputeCellPattern(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, region);
        return SceneStabilityTracker.HammingDistance((pattern.Horizontal, pattern.Vertical), hash);
    }

    /// <summary>
    /// Remembers a published document page by the look of the hash region, so the same page seen
    /// again is shown at once without OCR. A page that looks the same replaces the older entry.
    /// </summary>
    private void RecordCandidate(string sceneKey, FrameSnapshot frame, ScreenSurface candidate)
    {
        var pattern = SceneStabilityTracker.ComputeCellPattern(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
        var luma = SceneStabilityTracker.MeanLumaInRect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
        var template = new TemplateFingerprint(sceneKey ?? string.Empty, pattern.Horizontal, pattern.Vertical, luma, candidate);
        lock (epochLock)
        {
            pendingTiles.RemoveAll(t => MatchesTemplate(t, template.GameId, pattern.Horizontal, pattern.Vertical, luma));
            if (pendingTiles.Count >= 20)
            {
                pendingTiles.RemoveAt(0);
            }

            pendingTiles.Add(template);
            lastCandidateKey = BuildTemplateKey(template);
        }
    }

    /// <summary>
    /// Shows a remembered page when the frame matches it. Returns true when a page matched (it is
    /// then tracked and published), false otherwise.
    /// </summary>
    private bool TryMatchCandidate(FrameSnapshot frame, string sceneKey)
    {
        var pattern = SceneStabilityTracker.ComputeCellPattern(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
        var luma = SceneStabilityTracker.MeanLumaInRect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion);
        TemplateFingerprint? match = null;
        lock (epochLock)
        {
            // Newest first, so a page recorded again wins over an older look-alike.
            for (var i = pendingTiles.Count - 1; i >= 0; i--)
            {
                if (MatchesTemplate(pendingTiles[i], sceneKey ?? string.Empty, pattern.Horizontal, pattern.Vertical, luma))
                {
                    match = pendingTiles[i];
                    break;
                }
            }

            if (match == null)
            {
                return false;
            }

            // The same page still on show needs no new publish.
            var key = BuildTemplateKey(match);
            if (string.Equals(key, lastCandidateKey, StringComparison.Ordinal) && activeSurfaces.Count > 0)
            {
                return true;
            }

            lastCandidateKey = key;
        }

        Volatile.Write(ref cooldownUntilTicks, DateTimeOffset.UtcNow.AddSeconds(12d).UtcTicks);
        UpdateSurfaces(new SingleItemList<ScreenSurface>(match.TemplateSurface), frame, true, false);
        PublishSurfaces();
        return true;
    }

    private static bool MatchesTemplate(TemplateFingerprint template, string gameId, ulong horizontal, ulong vertical, double luma)
    {
        return string.Equals(template.GameId, gameId, StringComparison.OrdinalIgnoreCase)
            && SceneStabilityTracker.HammingDistance((template.InnerHorizHash, template.InnerVertHash), (horizontal, vertical)) <= 14
            && Math.Abs(template.InnerLuma - luma) <= 14d;
    }

    private static string BuildTemplateKey(TemplateFingerprint template)
        => $"{template.GameId}:{template.InnerHorizHash:X16}{template.InnerVertHash:X16}";

    /// <summary>
    /// Checks every tracked surface against the new frame. A surface whose area changed as a
    /// whole is dropped; one with only some blocks changed keeps the rest (their areas are marked
    /// dirty for a re-read); one that only got lighter or darker gets its backdrops resampled.
    /// Returns whether any surface is still tracked.
    /// </summary>
    /// <param name="frameChanged">The tracked surfaces changed and must be published again.</param>
    /// <param name="sceneSettled">Some blocks changed inside a surface that is otherwise still on screen.</param>
    /// <param name="textVisible">Tracked text is still on screen.</param>
    /// <param name="skipProcessing">A full-screen menu is tracked and unchanged, so no new detection is needed.</param>
    private bool UpdateSurfaces(FrameSnapshot frame, out bool frameChanged, out bool sceneSettled, out bool textVisible, out bool skipProcessing)
    {
        frameChanged = false;
        sceneSettled = false;
        textVisible = false;
        skipProcessing = false;
        bool hasSurfaces;
        var anyFullScreenMenu = false;
        lock (epochLock)
        {
            if (activeSurfaces.Count == 0)
            {
                return false;
            }

            for (var i = activeSurfaces.Count - 1; i >= 0; i--)
            {
                var tracked = activeSurfaces[i];
                var luma = SceneStabilityTracker.MeanLumaInRect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, tracked.Footprint);
                if (tracked.BlockSignatures.Length > 0)
                {
                    var stability = SceneStabilityTracker.AnalyzeSurface(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, tracked.BlockSignatures);
                    if (stability.Status == SurfaceStabilityStatus.Settling)
                    {
                        activeSurfaces.RemoveAt(i);
                        frameChanged = true;
                        continue;
                    }

                    if (stability.Status == SurfaceStabilityStatus.Unstable && stability.MutatedBlockMask != null)
                    {
                        var masked = ApplyMutationMask(tracked.Surface, stability.MutatedBlockMask, frame);
                        SceneTracker.MarkRegionDirty(stability.DirtyScanRegion.IsEmpty ? tracked.Footprint : stability.DirtyScanRegion);
                        sceneSettled = true;
                        frameChanged = true;
                        if (masked.Blocks.Count == 0)
                        {
                            activeSurfaces.RemoveAt(i);
                            continue;
                        }

                        var signatures = SceneStabilityTracker.BuildLockedSignatures(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, masked.Blocks);
                        activeSurfaces[i] = tracked.WithUpdate(masked, luma, signatures);
                        continue;
                    }
                }
                else
                {
                    // Flat surfaces keep only their row and column patterns: more than 14
                    // differing bits in either, or a luma shift over 14, means new content.
                    var rows = SceneStabilityTracker.ComputeRowPattern(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, tracked.Footprint);
                    var columns = SceneStabilityTracker.ComputeColumnPattern(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, tracked.Footprint);
                    if (BitOperations.PopCount(rows ^ tracked.SpatialDHash) > 14
                        || BitOperations.PopCount(columns ^ tracked.StrokeEdgeSig) > 14
                        || Math.Abs(luma - tracked.MeanLuma) > 14d)
                    {
                        activeSurfaces.RemoveAt(i);
                        frameChanged = true;
                        continue;
                    }
                }

                // The same text under a fading or brightening scene gets backdrops from this frame.
                if (Math.Abs(luma - tracked.MeanLuma) > 6d)
                {
                    activeSurfaces[i] = tracked.WithUpdate(RenderAllBlocks(tracked.Surface, frame), luma);
                    frameChanged = true;
                }
            }

            hasSurfaces = activeSurfaces.Count > 0;
            for (var i = 0; i < activeSurfaces.Count; i++)
            {
                if (activeSurfaces[i].Surface.IsFullScreenMenu)
                {
                    anyFullScreenMenu = true;
                }
            }

            textVisible = hasSurfaces;
            skipProcessing = hasSurfaces && !frameChanged && anyFullScreenMenu;
        }

        if (frameChanged)
        {
            fullScreenMenuCallback(anyFullScreenMenu);
            // Nothing left to show: listeners clear the overlay, as PublishSurfaces does.
            if (!hasSurfaces)
            {
                statusChanged?.Invoke(null);
            }
        }

        return hasSurfaces;
    }

    /// <summary>Runs one rectified-surface analysis started by ProcessFrame.</summary>
    private sealed class BlockDetectionContext
    {
        public SurfaceTracker owner = null!;
        public CancellationToken cancellation;
        public NormalizedQuad quad;
        public int blockIndex;
        public int rowStart;
        public int rowEnd;
        public Homography mode;
        public bool isFullScreen;
        public PixelRect pixelRect;
        public int colStart;
        public int colEnd;
        public long timestamp;

        public async Task RunAsync()
        {
            try
            {
                await owner.RunAspectAnalysis(blockIndex, rowStart, rowEnd, quad, mode, isFullScreen, pixelRect, colStart, colEnd, timestamp, cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                owner.LogException(nameof(RunAspectAnalysis), ex);
            }
            finally
            {
                owner.ReleaseAnalysisGate(timestamp);
            }
        }
    }

    /// <summary>Runs one text job started by ProcessFrameAsync.</summary>
    private sealed class DetectionRunContext
    {
        public SurfaceTracker Owner = null!;
        public CancellationToken Cancellation;
        public bool ForceRefresh;
        public FrameSnapshot FrameCopy = null!;
        public long Timestamp;
        public RegionStabilityInfo Region;
        public bool IsPrimary;
        public bool AllowFallback;

        public async Task RunAsync()
        {
            try
            {
                await Owner.ProcessFrameAsync(FrameCopy, Region, Timestamp, IsPrimary, AllowFallback, ForceRefresh, Cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Owner.LogException(nameof(ProcessFrameAsync), ex);
            }
            finally
            {
                Owner.ReleaseAnalysisGate(Timestamp);
            }
        }
    }

    /// <summary>Ends a job: the gate opens only if no newer job took it over meanwhile.</summary>
    private void ReleaseAnalysisGate(long generation)
    {
        lock (epochLock)
        {
            if (activeGeneration != generation)
            {
                return;
            }
        }

        Volatile.Write(ref busySinceTicks, 0L);
        Interlocked.Exchange(ref analysisGate, 0);
    }
}
