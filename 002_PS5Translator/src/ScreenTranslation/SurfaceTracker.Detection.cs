/*
 * Turns a captured frame into translated screen surfaces through OCR. DetectSurfacesAsync first
 * looks for a screen quad in the pixels, warps it into a rectified crop, raises its contrast and
 * recognizes the text there. If that text has a menu layout the surface is rebuilt; otherwise it
 * is translated, and a second region crop is added to the result. When no quad is found or the
 * rectified path yields no surface, the whole frame is recognized and classified, and the lines
 * either become a single document page or are split into candidate blocks that are translated.
 * ReadBlockTextAsync and CropRegionAsync share the same OCR source for smaller regions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PS5Translator.Core.Abstractions;
using Support;
using DictionaryCatalog;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    public async Task<IReadOnlyList<ScreenSurface>> DetectSurfacesAsync(FrameSnapshot frame, bool allowMerge, CancellationToken cancellationToken)
    {
        // Incremented atomically, so concurrent passes get distinct ids. Every surface built in
        // this pass is stamped with this id.
        long frameId = Interlocked.Increment(ref this.epochCounter);
        DetectionResult detection = this.AnalyzePixels((ReadOnlySpan<byte>) frame.BgraPixels, frame.Width, frame.Height, frame.Stride);
        if (detection.Detected)
        {
            (int targetWidth, int targetHeight) = ComputeTargetSize(detection.AspectRatio);
            // Starts empty and is passed by ref, so WarpFrameToBuffer can replace it with a buffer
            // of the right size.
            byte[] cropBuffer = Array.Empty<byte>();
            if (SubtitleRegionDetector.WarpFrameToBuffer((ReadOnlySpan<byte>) frame.BgraPixels, frame.Width, frame.Height, frame.Stride, detection.ScreenQuad, targetWidth, targetHeight, ref cropBuffer, out Homography cropInfo))
            {
                // Tightly packed at 4 bytes per pixel with no row padding, which is why each later
                // call on this data uses targetWidth * 4 as the stride.
                byte[] enhanced = new byte[targetWidth * 4 * targetHeight];
                TextImageProcessor.NormalizeContrast((ReadOnlySpan<byte>) cropBuffer, targetWidth, targetHeight, targetWidth * 4, (Span<byte>) enhanced, 0.55f);
                OcrResult rectifiedResult = await this.frameSource.RecognizeText((ReadOnlyMemory<byte>) enhanced, targetWidth, targetHeight, targetWidth * 4, HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken).ConfigureAwait(false);
                // The surface is built from the unenhanced crop pixels; the contrast-normalized
                // copy is used only for OCR.
                ScreenSurface surface = TextBlockBuilder.BuildRectifiedBlock(rectifiedResult.Lines, (ReadOnlySpan<byte>) cropBuffer, targetWidth, targetHeight, targetWidth * 4, detection.ScreenQuad, cropInfo, frameId);
                if (surface != null)
                {
                    // A menu layout short-circuits the pass: only the rebuilt surface is returned,
                    // with no translation pass and no region crop.
                    if (SceneClassifier.HasMenuLayout(rectifiedResult.Lines, targetWidth, targetHeight))
                    {
                        ScreenSurface rebuilt = this.RebuildSurface(surface);
                        return rebuilt != null ? new ScreenSurface[] { rebuilt } : Array.Empty<ScreenSurface>();
                    }

                    IReadOnlyList<ScreenSurface> partialBlocks = await this.TranslateBlocksAsync((IReadOnlyList<ScreenSurface>) new SingleItemList<ScreenSurface>(surface), frameId, true, cancellationToken).ConfigureAwait(false);
                    byte[] regionBuffer = Array.Empty<byte>();
                    ScreenSurface regionSurface;
                    // The region crop is optional. If it fails, regionSurface stays null and only
                    // the translated blocks are returned.
                    if (TryCropRegion(frame, detection.ScreenQuad, ref regionBuffer, out PixelRect region))
                        regionSurface = await this.CropRegionAsync(regionBuffer, region, frame.Width, frame.Height, frameId, cancellationToken).ConfigureAwait(false);
                    else
                        regionSurface = null;

                    if (regionSurface != null)
                    {
                        // Sized for the translated blocks plus the one region surface, which is
                        // appended after them.
                        List<ScreenSurface> merged = new List<ScreenSurface>(partialBlocks.Count + 1);
                        merged.AddRange(partialBlocks);
                        merged.Add(regionSurface);
                        return merged;
                    }
                    return partialBlocks;
                }
            }
        }

        // Reached when no quad was detected, the warp failed, or the rectified builder returned
        // null.
        OcrResult fullResult = await this.frameSource.RecognizeText((ReadOnlyMemory<byte>) frame.BgraPixels, frame.Width, frame.Height, frame.Stride, HashHelper.LookupString(3984, 100821, 15, -657748159), cancellationToken).ConfigureAwait(false);
        if (fullResult.Lines.Count == 0)
            return Array.Empty<ScreenSurface>();
        // This profile setting is read on every pass, but it only matters when the page is
        // classified as an offline-only document.
        bool documentsEnabled = this.ProfileProvider().AllowsOfflineDocuments(this.SceneKeyProvider());
        ScreenPageStats pageStats = SceneClassifier.ClassifyScene(fullResult.Lines, frame.Width, frame.Height, true, false);
        if (pageStats.IsOfflineOnlyDocument)
        {
            if (!documentsEnabled)
                return Array.Empty<ScreenSurface>();
            // Both line-count outputs are discarded, and a null page becomes an empty array rather
            // than a null list.
            ScreenSurface page = this.RecognizeLines(fullResult.Lines, (ReadOnlySpan<byte>) frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frameId, out int _, out int _);
            return page != null ? new ScreenSurface[] { page } : Array.Empty<ScreenSurface>();
        }

        // allowMerge is used only on this full-frame path, together with the currently active
        // subtitle box.
        IReadOnlyList<ScreenSurface> candidates = TextBlockBuilder.BuildCandidates(fullResult.Lines, (ReadOnlySpan<byte>) frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frameId, this.activeSubtitleBoxProvider(), allowMerge);
        if (candidates.Count == 0)
            return Array.Empty<ScreenSurface>();
        return await this.TranslateBlocksAsync(candidates, frameId, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pads the region by 6 px on each side and clamps the result to the frame. For example, a
    /// region at X=3 with Width=20 gives left=0 and a crop width of min(frame.Width, 32).
    /// </summary>
    private async Task<string> ReadBlockTextAsync(FrameSnapshot frame, PixelRect region, CancellationToken cancellationToken)
    {
        int left = Math.Max(0, region.X - 6);
        int top = Math.Max(0, region.Y - 6);
        int cropWidth = Math.Min(frame.Width - left, region.Width + 12);
        int cropHeight = Math.Min(frame.Height - top, region.Height + 12);
        // Crops smaller than 8 px in either dimension are rejected before any OCR is run.
        if (cropWidth < 8 || cropHeight < 8)
            return null;

        // Nearest-neighbour 3x upscale: each source pixel fills a 3x3 block. For example, target
        // column x=7 reads source column left+2, because 7/3 is 2.
        int scaledWidth = cropWidth * 3;
        int scaledHeight = cropHeight * 3;
        int scaledStride = scaledWidth * 4;
        byte[] scaled = new byte[scaledStride * scaledHeight];
        byte[] source = frame.BgraPixels;
        for (int y = 0; y < scaledHeight; y++)
        {
            int sourceRow = (top + y / 3) * frame.Stride;
            int targetRow = y * scaledStride;
            for (int x = 0; x < scaledWidth; x++)
            {
                // Shifting by 2 multiplies by the 4 bytes per pixel. The source index uses the
                // frame's stride, while the target uses the packed stride.
                int sourceIndex = sourceRow + ((left + x / 3) << 2);
                int targetIndex = targetRow + (x << 2);
                // Pixels whose source bytes would fall past the end of the array are left as
                // zeros. Copied pixels have their alpha forced to 255.
                if (sourceIndex + 2 < source.Length)
                {
                    scaled[targetIndex] = source[sourceIndex];
                    scaled[targetIndex + 1] = source[sourceIndex + 1];
                    scaled[targetIndex + 2] = source[sourceIndex + 2];
                    scaled[targetIndex + 3] = (byte) 255;
                }
            }
        }

        OcrResult result = await this.frameSource.RecognizeText((ReadOnlyMemory<byte>) scaled, scaledWidth, scaledHeight, scaledStride, HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken).ConfigureAwait(false);
        // The text is trimmed, upper-cased with the invariant culture, and every occurrence of one
        // looked-up string is removed before matching.
        string text = (result.FullText ?? string.Empty).Trim().ToUpperInvariant().Replace(HashHelper.LookupString(495, 10991, 1, -706265577), string.Empty);
        if (text.Length == 0)
            return null;

        // Two-character text is kept only if it equals one of the two looked-up strings listed for
        // its second character; anything else returns null.
        if (text.Length == 2)
        {
            bool known;
            switch (text[1])
            {
                case '1':
                    known = text == HashHelper.LookupString(1904, 53546, 2, -123925349) || text == HashHelper.LookupString(1903, 53544, 2, -2078395651);
                    break;
                case '2':
                    known = text == HashHelper.LookupString(1906, 53550, 2, -141236849) || text == HashHelper.LookupString(1905, 53548, 2, -540609895);
                    break;
                case '3':
                    known = text == HashHelper.LookupString(1908, 53554, 2, -1887362375) || text == HashHelper.LookupString(1907, 53552, 2, -235217377);
                    break;
                case 'B':
                    known = text == HashHelper.LookupString(3977, 100790, 2, -1404385343) || text == HashHelper.LookupString(3978, 100792, 2, -1207517079);
                    break;
                case 'S':
                    known = text == HashHelper.LookupString(1909, 53556, 2, -1022090039) || text == HashHelper.LookupString(1910, 53558, 2, -2127432877);
                    break;
                case 'T':
                    known = text == HashHelper.LookupString(1911, 53560, 2, -1290303083) || text == HashHelper.LookupString(1912, 53562, 2, -1202564273);
                    break;
                default:
                    known = false;
                    break;
            }
            return known ? text : null;
        }

        // A single character is mapped to a looked-up token. Several glyphs share a token; for
        // example '0', 'O' and '○' all return the same string.
        if (text.Length == 1)
        {
            switch (text[0])
            {
                case '0':
                case 'O':
                case '○':
                    return HashHelper.LookupString(3985, 100836, 1, -1214759617);
                case 'A':
                case '△':
                    return HashHelper.LookupString(791, 23693, 1, -948928257);
                case '□':
                    return HashHelper.LookupString(3986, 100837, 1, -1981964957);
                case 'X':
                case '×':
                    return HashHelper.LookupString(3987, 100838, 1, -575649869);
                case 'L':
                    return HashHelper.LookupString(3979, 100794, 3, -1371014839);
                case 'R':
                case '®':
                    return HashHelper.LookupString(3980, 100797, 3, -577493701);
                default:
                    return null;
            }
        }

        // Text of three or more characters is never accepted.
        return null;
    }

    /// <summary>
    /// Expects pixels packed at region.Width * 4 bytes per row. The array may be longer than that,
    /// because only the leading region-sized slice is passed to the block builder.
    /// </summary>
    public async Task<ScreenSurface> CropRegionAsync(
      byte[] pixels,
      PixelRect region,
      int frameWidth,
      int frameHeight,
      long frameId,
      CancellationToken cancellationToken)
    {
        OcrResult result = await this.frameSource.RecognizeText((ReadOnlyMemory<byte>) pixels, region.Width, region.Height, region.Width * 4, HashHelper.LookupString(3983, 100809, 12, -1085911113), cancellationToken).ConfigureAwait(false);
        if (result.Lines.Count == 0)
            return null;

        ScreenSurface surface = TextBlockBuilder.BuildCropBlock(result.Lines, (ReadOnlySpan<byte>) pixels.AsSpan(0, region.Width * 4 * region.Height), region, frameWidth, frameHeight, frameId);
        if (surface == null || surface.Blocks.Count == 0)
            return null;

        // This call uses the synchronous TranslateBlocks, and all of its out values are discarded.
        IReadOnlyList<ScreenSurface> translated = this.TranslateBlocks((IReadOnlyList<ScreenSurface>) new SingleItemList<ScreenSurface>(surface), out bool _, out int _, out int _);
        if (translated.Count == 0)
            return null;

        List<ScreenTextBlock> kept = new List<ScreenTextBlock>(translated[0].Blocks.Count);
        for (int index = 0; index < translated[0].Blocks.Count; index++)
        {
            ScreenTextBlock block = translated[0].Blocks[index];
            // Blocks whose translation equals the source text, ignoring surrounding whitespace and
            // case, are dropped because nothing was translated.
            if (string.Equals(block.TranslatedVi.Trim(), block.SourceEn.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            // Blocks are also dropped when SourceTier exactly matches either of two looked-up
            // strings, using an ordinal comparison.
            if (string.Equals(block.SourceTier, HashHelper.LookupString(3914, 100109, 4, -1982517341), StringComparison.Ordinal)
                || string.Equals(block.SourceTier, HashHelper.LookupString(3915, 100113, 7, -1502523189), StringComparison.Ordinal))
                continue;
            kept.Add(block);
        }

        // Returns null instead of an empty surface when no block survives. Otherwise WithBlocks
        // keeps the translated surface but swaps in only the blocks that were kept.
        return kept.Count > 0 ? translated[0].WithBlocks((IReadOnlyList<ScreenTextBlock>) kept) : null;
    }
}
