/*
 * Runs OCR for the surface tracker in three ways: it re-reads suspect words inside recognized
 * lines, reads a menu either from the whole frame or from a crop, and analyses a rectified surface
 * image into a block that is merged into the tracked surfaces. Crop results are shifted back into
 * frame pixels and frame-normalized quads. The analysis path shares mutable tracker state: reused
 * buffers, the epoch counter and lock, the track state and the on-demand flag. After each await it
 * compares its generation with epochCounter and drops its work once a newer epoch has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker
{
    /// <summary>
    /// Re-reads suspect words of OCR lines, either from a known code or from a wider
    /// crop of the frame, and marks each replaced word.
    /// </summary>
    private async Task<IReadOnlyList<OcrLine>> RecognizeLinesAsync(
        IReadOnlyList<OcrLine> lines,
        FrameSnapshot frame,
        CancellationToken cancellationToken)
    {
        // An empty list, a frame with no pixels, or a frame smaller than 200x120 returns the input
        // list object itself, untouched.
        if (lines.Count == 0 || frame.BgraPixels.Length == 0 ||
            frame.Width < 200 || frame.Height < 120)
        {
            return lines;
        }

        // The cap counts crop re-reads across the whole call, not per line. Words resolved by
        // NormalizeCode do not use it, so a fifth word with no code is skipped once four re-reads
        // are spent.
        const int maxRepairs = 4;
        var repairsUsed = 0;
        List<OcrLine>? updated = null;

        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            if (line.Words.Count < 3)
            {
                continue;
            }

            // Lines on a light surface are left as they are.
            var lineReceipt = ScreenArTextAnalyzer.AnalyzeTextRegion(
                frame.BgraPixels, frame.Width, frame.Height, frame.Stride,
                line.Bounds, ScreenArTextAlign.Left);
            if (lineReceipt.IsLightSurface)
            {
                continue;
            }

            List<OcrWord>? updatedWords = null;

            for (var wordIdx = 0; wordIdx < line.Words.Count; wordIdx++)
            {
                var word = line.Words[wordIdx];
                var trimmed = word.Text.Trim();

                if (!IsCandidateBlock(trimmed, word.Bounds, frame))
                {
                    continue;
                }

                // A known code is tried first. Only when NormalizeCode returns null is the word
                // re-read from the frame, and only while the cap allows.
                var repairedText = NormalizeCode(trimmed);
                if (repairedText is null && repairsUsed < maxRepairs)
                {
                    repairsUsed++;
                    repairedText = await ReadBlockTextAsync(
                            frame, word.Bounds, cancellationToken)
                        .ConfigureAwait(false);
                }

                // A null or empty result leaves the original word in place.
                if (string.IsNullOrEmpty(repairedText))
                {
                    continue;
                }

                // The word list is copied only on the first replacement, so lines with no change
                // keep their original word objects.
                updatedWords ??= new List<OcrWord>(line.Words);
                updatedWords[wordIdx] = new OcrWord(
                    "[안녕" + repairedText + "안녕",
                    word.Bounds,
                    word.Confidence,
                    word.Quad);
            }

            if (updatedWords is not null)
            {
                // The line list is copied lazily in the same way, and the method returns the
                // original list when nothing was replaced.
                updated ??= new List<OcrLine>(lines);
                // The line text is rebuilt from the updated words, skipping blank ones, so it
                // matches the new wrapped word texts.
                var joined = string.Join(
                    " ",
                    updatedWords.Select(w => w.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
                updated[lineIndex] = new OcrLine(
                    joined,
                    line.Bounds,
                    updatedWords,
                    line.Confidence,
                    line.Quad);
            }
        }

        return updated ?? lines;
    }

    /// <summary>
    /// Reads the text of a menu. A full-screen menu is read from the whole frame; otherwise
    /// the menu region is cropped and the results are moved back into frame coordinates.
    /// </summary>
    private async Task<OcrResult> RecognizeTextAsync(
        FrameSnapshot frame,
        RegionStabilityInfo menu,
        CancellationToken cancellationToken)
    {
        if (menu.IsFullScreenMenu)
        {
            return await frameSource.RecognizeText(
                    frame.BgraPixels, frame.Width, frame.Height, frame.Stride,
                    HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken)
                .ConfigureAwait(false);
        }

        var bounds = menu.Bounds;
        // Only a panel at least 22% tall, at most 55% wide and lying between 12% and 88%
        // horizontally is widened. Example: X=0.3, W=0.4, Y=0.3, H=0.3 gives left 0.25, right
        // 0.75, top 0.08 and bottom 0.92, so the rect becomes (0.25, 0.08, 0.5, 0.84).
        if (bounds.Height >= 0.22 && bounds.Width <= 0.55 && bounds.X >= 0.12 && bounds.X + bounds.Width <= 0.88)
        {
            // A narrow centered panel is widened and stretched to nearly the full height.
            var left = Math.Max(0d, bounds.X - 0.05);
            var right = Math.Min(1d, bounds.X + bounds.Width + 0.05);
            var top = Math.Min(bounds.Y, 0.08);
            var bottom = Math.Max(bounds.Y + bounds.Height, 0.92);
            bounds = new NormalizedRect(left, top, right - left, bottom - top);
        }

        // Normalized bounds become pixels: floor for the origin, ceiling for the size. On a
        // 1920-wide frame, X=0.25 and W=0.5 give cropX 480 and cropWidth 960.
        var cropX = Math.Clamp((int)Math.Floor(bounds.X * frame.Width), 0, frame.Width - 2);
        var cropY = Math.Clamp((int)Math.Floor(bounds.Y * frame.Height), 0, frame.Height - 2);
        var cropWidth = Math.Clamp((int)Math.Ceiling(bounds.Width * frame.Width), 16, frame.Width - cropX);
        var cropHeight = Math.Clamp((int)Math.Ceiling(bounds.Height * frame.Height), 16, frame.Height - cropY);
        var cropRect = new PixelRect(cropX, cropY, cropWidth, cropHeight);
        var crop = TextImageProcessor.CropRegion(
            frame.BgraPixels, frame.Width, frame.Height, frame.Stride, cropRect);

        var recognition = await frameSource.RecognizeText(
                crop.Pixels, crop.Width, crop.Height, crop.Stride,
                HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken)
            .ConfigureAwait(false);
        if (recognition.Lines.Count == 0)
        {
            return recognition;
        }

        // Lines touching a cut edge of the crop are dropped.
        var clippedLeft = cropX > 4;
        var clippedRight = cropX + cropWidth < frame.Width - 4;
        var shifted = new List<OcrLine>(recognition.Lines.Count);
        for (var lineIndex = 0; lineIndex < recognition.Lines.Count; lineIndex++)
        {
            var line = recognition.Lines[lineIndex];
            if (clippedLeft && line.Bounds.X <= 3)
            {
                continue;
            }

            if (clippedRight && line.Bounds.X + line.Bounds.Width >= cropWidth - 3)
            {
                continue;
            }

            // Line and word pixel bounds are moved by the crop offset. Word quads are set to null
            // because they are crop-relative.
            var lineBounds = new PixelRect(
                line.Bounds.X + cropX, line.Bounds.Y + cropY, line.Bounds.Width, line.Bounds.Height);
            var words = line.Words.Count > 0 ? new OcrWord[line.Words.Count] : Array.Empty<OcrWord>();
            for (var wordIndex = 0; wordIndex < line.Words.Count; wordIndex++)
            {
                var word = line.Words[wordIndex];
                var wordBounds = new PixelRect(
                    word.Bounds.X + cropX, word.Bounds.Y + cropY, word.Bounds.Width, word.Bounds.Height);
                words[wordIndex] = new OcrWord(word.Text, wordBounds, word.Confidence, null);
            }

            NormalizedQuad? quad = null;
            // A crop-normalized quad point maps to the frame as (cropX + x * cropWidth) /
            // frame.Width. With cropX 480, cropWidth 960, x 0.5 and a 1920 frame, the result is
            // 0.5.
            if (line.Quad is { } box)
            {
                quad = new NormalizedQuad(
                    (cropX + box.X0 * cropWidth) / frame.Width, (cropY + box.Y0 * cropHeight) / frame.Height,
                    (cropX + box.X1 * cropWidth) / frame.Width, (cropY + box.Y1 * cropHeight) / frame.Height,
                    (cropX + box.X2 * cropWidth) / frame.Width, (cropY + box.Y2 * cropHeight) / frame.Height,
                    (cropX + box.X3 * cropWidth) / frame.Width, (cropY + box.Y3 * cropHeight) / frame.Height);
            }

            shifted.Add(new OcrLine(line.Text, lineBounds, words, line.Confidence, quad));
        }

        // Full text, average confidence and engine name still come from the whole crop, including
        // the lines that were dropped.
        return new OcrResult(recognition.FullText, shifted, recognition.AverageConfidence, recognition.EngineName);
    }

    /// <summary>
    /// Reads the rectified surface image, builds its block and merges it into the tracked
    /// surfaces, translating it first when needed.
    /// </summary>
    private async Task RunAspectAnalysis(
        int width,
        int height,
        int stride,
        NormalizedQuad quad,
        Homography homography,
        bool hasRegion,
        PixelRect region,
        int sourceWidth,
        int sourceHeight,
        long generation,
        CancellationToken cancellationToken)
    {
        // The scratch buffer only grows and is reused across calls. Each call uses just its first
        // stride * height bytes.
        var length = stride * height;
        if (cachedJpegBytes.Length < length)
        {
            cachedJpegBytes = new byte[length];
        }

        // OCR reads a contrast-normalized copy, while block building below still uses the
        // untouched aspectBuffer pixels.
        TextImageProcessor.NormalizeContrast(
            aspectBuffer.AsSpan(0, length), width, height, stride,
            cachedJpegBytes.AsSpan(0, length), 0.55f);
        var result = await frameSource.RecognizeText(
                cachedJpegBytes.AsMemory(0, length), width, height, stride,
                HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken)
            .ConfigureAwait(false);

        // During the await a newer epoch or a deactivation makes this result stale, so nothing is
        // applied.
        if (!IsActiveForProcessing || generation != Interlocked.Read(ref epochCounter))
        {
            return;
        }

        var block = TextBlockBuilder.BuildRectifiedBlock(
            result.Lines, aspectBuffer.AsSpan(0, length), width, height, stride, quad, homography, generation);
        if (block is null)
        {
            // The generation is checked again under epochLock, so the state change applies only to
            // the current epoch. A manual on-demand read ends as Lost. Otherwise the baseline
            // hashes are restored into motionHashes and tracking goes back to Searching.
            lock (epochLock)
            {
                if (generation == Interlocked.Read(ref epochCounter))
                {
                    if (manualOnDemandOn)
                    {
                        manualOnDemandOn = false;
                        trackState = PhoneTrackState.Lost;
                    }
                    else
                    {
                        candidateConfirmed = true;
                        Array.Copy(baselineHashes, motionHashes, baselineHashes.Length);
                        trackState = PhoneTrackState.Searching;
                    }
                }
            }

            return;
        }

        // The previous block comes from the region crop only when a region exists. That call also
        // fills cropBuffer, which the brightness pattern below reads.
        var previousBlock = hasRegion
            ? await CropRegionAsync(cropBuffer, region, sourceWidth, sourceHeight, generation, cancellationToken)
                .ConfigureAwait(false)
            : null;

        // The region is normalized by the source size. The result is default when there is no
        // region or the source size is not positive.
        var normalizedRegion = !hasRegion || sourceWidth <= 0 || sourceHeight <= 0
            ? default
            : new NormalizedRect(
                (double)region.X / sourceWidth,
                (double)region.Y / sourceHeight,
                (double)region.Width / sourceWidth,
                (double)region.Height / sourceHeight);

        // Without a region the hash and score stay zero.
        ulong hash;
        double score;
        if (!hasRegion)
        {
            hash = 0ul;
            score = 0d;
        }
        else
        {
            (hash, score) = SceneStabilityTracker.ComputeBrightnessPattern(
                cropBuffer, region.Width, region.Height, region.Width * 4,
                new NormalizedRect(0d, 0d, 1d, 1d));
        }

        // The crop await can outlive the epoch, so the generation is checked again.
        if (generation != Interlocked.Read(ref epochCounter) || !IsActiveForProcessing)
        {
            return;
        }

        // A menu layout skips ShouldSkipFrame and translation. The rebuilt surface is published
        // directly, and a null surface resets to this epoch.
        if (SceneClassifier.HasMenuLayout(result.Lines, width, height))
        {
            var surface = RebuildSurface(block);
            if (surface is null)
            {
                ResetToEpoch(generation);
                return;
            }

            if (generation == Interlocked.Read(ref epochCounter) && !isStopped)
            {
                UpdateSurfaces(surface, previousBlock, hasRegion, normalizedRegion, hash, score);
                PublishSurfaces();
                ReportProgress(new SingleItemList<ScreenSurface>(surface), 0d, null);
            }

            return;
        }

        // Calibration counts only when no manual on-demand read is active.
        var isCalibrating = !manualOnDemandOn && currentMode == ScreenArOperationMode.Calibrate;
        if (ShouldSkipFrame(result.Lines, width, height, block, previousBlock, isCalibrating))
        {
            ResetToEpoch(generation);
            return;
        }

        var blocks = new SingleItemList<ScreenSurface>(block);
        // The synchronous pass reports whether any translation is still pending, and how many of
        // the total items were already cached.
        var surfaces = TranslateBlocks(blocks, out var pending, out var cachedCount, out var totalCount);
        var published = false;
        // The result is published early when nothing is pending or at least 60% is cached. For
        // example, 3 of 5 gives 300 >= 300 and passes. The surface must also have a non-standard
        // tier.
        if ((!pending || (totalCount > 0 && cachedCount * 100 >= totalCount * 60)) &&
            generation == Interlocked.Read(ref epochCounter) && !isStopped && HasNonStandardTier(surfaces))
        {
            UpdateSurfaces(surfaces[0], previousBlock, hasRegion, normalizedRegion, hash, score);
            PublishSurfaces();
            published = true;
        }

        // With nothing pending there is no async step. The surface is published unless that
        // already happened, and progress is reported.
        if (!pending)
        {
            if (!published && generation == Interlocked.Read(ref epochCounter) && !isStopped)
            {
                UpdateSurfaces(surfaces[0], previousBlock, hasRegion, normalizedRegion, hash, score);
                PublishSurfaces();
            }

            ReportProgress(surfaces, 0d, null);
            return;
        }

        // Otherwise the method awaits the async translation and publishes its first surface only
        // if the epoch is still current. This path does not call ReportProgress.
        var translated = await TranslateBlocksAsync(blocks, generation, true, cancellationToken)
            .ConfigureAwait(false);
        if (generation != Interlocked.Read(ref epochCounter) || !IsActiveForProcessing || isStopped ||
            translated.Count == 0)
        {
            return;
        }

        UpdateSurfaces(translated[0], previousBlock, hasRegion, normalizedRegion, hash, score);
        PublishSurfaces();
    }
}
