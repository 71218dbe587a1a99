/*
 * Caches translations of recognized screen text and builds the surfaces handed to listeners. Exact
 * matches are stored per key, and long passages are also matched approximately by comparing
 * trigram sets. Frame pixels are copied into a reused buffer, and each kept text block gets a
 * backdrop sampled from the pixels under its erase bounds. Rectangle helpers merge and compare
 * normalized bounds, and ShouldSkipFrame scores OCR lines by position, word count and fixed phrase
 * lists to decide whether a group is dropped. The fuzzy list is guarded by cacheLock, and the
 * surface list and tracking state by epochLock.
 */
using System.Linq;
using App.Media;
using PS5Translator.Core.Abstractions;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker
{
    /// <summary>
    /// The returned snapshot points at the shared cachedFrameBytes field, so the next call
    /// overwrites its pixels. Dimensions, sequence id and capture time are carried over, while the
    /// last three constructor arguments are passed as null, 0 and 0.
    /// </summary>
    private FrameSnapshot CopyIntoCachedFrameBytes(FrameSnapshot snapshot)
    {
        // Copies rows times the larger of stride and width*4, capped at the source length; for
        // example, width 100, stride 384 and height 10 give max(384, 400) * 10 = 4000 bytes.
        var length = Math.Min(snapshot.BgraPixels.Length, Math.Max(snapshot.Stride, snapshot.Width * 4) * snapshot.Height);
        // Zero or negative dimensions would give no bytes to copy, so the whole source array is
        // used instead.
        if (length <= 0)
        {
            length = snapshot.BgraPixels.Length;
        }

        // The buffer only grows, so bytes past length may still hold data from an earlier, larger
        // frame.
        if (cachedFrameBytes.Length < length)
        {
            cachedFrameBytes = new byte[length];
        }

        Buffer.BlockCopy(snapshot.BgraPixels, 0, cachedFrameBytes, 0, length);
        return new FrameSnapshot(
            cachedFrameBytes,
            snapshot.Width,
            snapshot.Height,
            snapshot.Stride,
            snapshot.SequenceId,
            snapshot.CapturedAtUtc,
            null,
            0,
            0);
    }

    private void CacheTextResult(string key, string sourceText, string translation)
    {
        const int maxCacheEntries = 4096;
        const int maxFuzzyEntries = 128;

        // At 4096 entries the exact cache is emptied entirely rather than evicting single entries.
        if (pageTextCache.Count >= maxCacheEntries)
        {
            pageTextCache.Clear();
        }

        pageTextCache[key] = translation;

        // Only sources of at least 80 characters whose translation differs from the source
        // (ignoring case and outer spaces) become fuzzy entries, so untranslated text is never
        // returned by the fuzzy lookup.
        if (sourceText.Length < 80 || string.Equals(sourceText.Trim(), translation.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var normalized = ScreenTextTranslator.NormalizeKey(sourceText);
        // Uses the same 75-character floor as TryGetCachedText, so every stored entry is long
        // enough to be looked up.
        if (normalized.Length < 75)
        {
            return;
        }

        var shingles = BuildTrigramSet(normalized);
        lock (cacheLock)
        {
            // The fuzzy list is first-in first-out with at most 128 entries, and the oldest entry
            // sits at index 0.
            if (pendingEntries.Count >= maxFuzzyEntries)
            {
                pendingEntries.RemoveAt(0);
            }

            pendingEntries.Add((normalized, translation, shingles));
        }
    }

    /// <summary>
    /// Looks only in the fuzzy list, never in pageTextCache, and returns the newest entry that
    /// passes both the length filter and the similarity threshold.
    /// </summary>
    private bool TryGetCachedText(string original, out string translation)
    {
        translation = string.Empty;
        if (original.Length < 80)
        {
            return false;
        }

        var normalized = ScreenTextTranslator.NormalizeKey(original);
        if (normalized.Length < 75)
        {
            return false;
        }

        var shingles = BuildTrigramSet(normalized);
        // Texts with fewer than 16 distinct trigrams are never matched.
        if (shingles.Count < 16)
        {
            return false;
        }

        lock (cacheLock)
        {
            // Walks from newest to oldest, so the most recent translation wins when several
            // entries qualify.
            for (var index = pendingEntries.Count - 1; index >= 0; index--)
            {
                var (cachedNormalized, cachedTranslation, cachedShingles) = pendingEntries[index];
                var shortest = Math.Min(normalized.Length, cachedNormalized.Length);
                var longest = Math.Max(normalized.Length, cachedNormalized.Length);
                // The shorter text must be at least 92% of the longer one: 100 against 108 passes
                // (10000 ≥ 9936), but 100 against 110 is skipped (10000 < 10120).
                if (shortest * 100 < longest * 92)
                {
                    continue;
                }

                var overlap = 0;
                foreach (var shingle in shingles)
                {
                    if (cachedShingles.Contains(shingle))
                    {
                        overlap++;
                    }
                }

                // The Jaccard ratio must reach 94%: with 100 trigrams each, an overlap of 97 gives
                // union 103 and matches (9700 ≥ 9682), while 96 gives union 104 and misses.
                var union = shingles.Count + cachedShingles.Count - overlap;
                if (union > 0 && overlap * 100 >= union * 94)
                {
                    translation = cachedTranslation;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each trigram is packed into one int, with the characters shifted by 16, 8 and 0 bits;
    /// strings shorter than three characters give an empty set.
    /// </summary>
    private static HashSet<int> BuildTrigramSet(string normalized)
    {
        var grams = new HashSet<int>(Math.Max(16, normalized.Length));
        var index = 0;
        while (index <= normalized.Length - 3)
        {
            var gram = (normalized[index] << 16) | (normalized[index + 1] << 8) | normalized[index + 2];
            grams.Add(gram);
            index++;
        }

        return grams;
    }

    /// <summary>
    /// An empty rectangle acts as the identity, so the other rectangle is returned unchanged.
    /// </summary>
    private static NormalizedRect UnionRect(NormalizedRect first, NormalizedRect second)
    {
        if (first.IsEmpty)
        {
            return second;
        }

        if (second.IsEmpty)
        {
            return first;
        }

        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        var right = Math.Max(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Max(first.Y + first.Height, second.Y + second.Height);
        return new NormalizedRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Compares the intersection with the smaller rectangle's area, not the union. For example, a
    /// 0.1 by 0.1 box covered over 0.05 by 0.1 gives 0.005 / 0.01 = 0.5, which counts as overlap.
    /// The 1e-6 floor prevents division by zero for zero-area rectangles.
    /// </summary>
    private static bool RectsOverlap(NormalizedRect first, NormalizedRect second)
    {
        var overlapWidth = Math.Max(0, Math.Min(first.X + first.Width, second.X + second.Width) - Math.Max(first.X, second.X));
        var overlapHeight = Math.Max(0, Math.Min(first.Y + first.Height, second.Y + second.Height) - Math.Max(first.Y, second.Y));
        var overlapArea = overlapWidth * overlapHeight;
        var smallerArea = Math.Max(1e-6, Math.Min(first.Width * first.Height, second.Width * second.Height));
        return overlapArea / smallerArea >= 0.25;
    }

    /// <summary>
    /// Copies the surfaces under epochLock and raises epochReady after the lock is released. With
    /// no active surfaces it calls statusChanged with null and does not raise epochReady.
    /// </summary>
    private void PublishSurfaces()
    {
        ScreenSurface[] surfaces;
        var hasFullScreenMenu = false;

        lock (epochLock)
        {
            if (activeSurfaces.Count == 0)
            {
                statusChanged?.Invoke(null);
                return;
            }

            surfaces = new ScreenSurface[activeSurfaces.Count];
            for (var i = 0; i < activeSurfaces.Count; i++)
            {
                surfaces[i] = activeSurfaces[i].Surface;
                if (surfaces[i].IsFullScreenMenu)
                {
                    hasFullScreenMenu = true;
                }
            }
        }

        epochReady?.Invoke(new ScreenSnapshot(CurrentEpochId, surfaces, hasFullScreenMenu));
    }

    /// <summary>
    /// A block is dropped when its index is true in the mask; a null mask, or an index past the
    /// mask's end, keeps the block. Kept blocks get a backdrop analyzed from the snapshot pixels.
    /// </summary>
    private static ScreenSurface ApplyMutationMask(
        ScreenSurface surface,
        bool[]? mutatedMask,
        FrameSnapshot snapshot)
    {
        var filtered = new List<ScreenTextBlock>(surface.Blocks.Count);
        for (var index = 0; index < surface.Blocks.Count; index++)
        {
            var source = surface.Blocks[index];
            if (mutatedMask is not null && index < mutatedMask.Length && mutatedMask[index])
            {
                continue;
            }

            // Normalized erase bounds are rounded to pixels, with width and height at least 4; for
            // example, a width of 0.001 on a 1920-pixel frame rounds to 2 and becomes 4.
            var pixelRect = new PixelRect(
                (int)Math.Round(source.EraseBounds.X * snapshot.Width),
                (int)Math.Round(source.EraseBounds.Y * snapshot.Height),
                Math.Max(4, (int)Math.Round(source.EraseBounds.Width * snapshot.Width)),
                Math.Max(4, (int)Math.Round(source.EraseBounds.Height * snapshot.Height)));
            var backdrop = ScreenArTextAnalyzer.AnalyzeTextRegion(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride, pixelRect, source.TextAlign);
            filtered.Add(source.WithBackdrop(backdrop));
        }

        return surface.WithBlocks(filtered);
    }

    /// <summary>
    /// Works like ApplyMutationMask with no mask: every block is kept at its original index, each
    /// with a freshly analyzed backdrop.
    /// </summary>
    private static ScreenSurface RenderAllBlocks(
        ScreenSurface surface,
        FrameSnapshot snapshot)
    {
        var blocks = new ScreenTextBlock[surface.Blocks.Count];
        for (var index = 0; index < surface.Blocks.Count; index++)
        {
            var source = surface.Blocks[index];
            var pixelRect = new PixelRect(
                (int)Math.Round(source.EraseBounds.X * snapshot.Width),
                (int)Math.Round(source.EraseBounds.Y * snapshot.Height),
                Math.Max(4, (int)Math.Round(source.EraseBounds.Width * snapshot.Width)),
                Math.Max(4, (int)Math.Round(source.EraseBounds.Height * snapshot.Height)));
            var backdrop = ScreenArTextAnalyzer.AnalyzeTextRegion(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride, pixelRect, source.TextAlign);
            blocks[index] = source.WithBackdrop(backdrop);
        }

        return surface.WithBlocks(blocks);
    }

    /// <summary>
    /// Returns the bounding box of the blocks' Bounds, not their EraseBounds. The extremes start
    /// inverted so the first block sets them. An empty list yields the full frame, and size is
    /// floored at 0.05, so a block at (0.5, 0.5, 0.01, 0.02) gives (0.5, 0.5, 0.05, 0.05).
    /// </summary>
    private static NormalizedRect FormatSurfaceList(IReadOnlyList<ScreenTextBlock> blocks)
    {
        if (blocks.Count == 0)
        {
            return new NormalizedRect(0, 0, 1, 1);
        }

        var left = 1.0;
        var top = 1.0;
        var right = 0.0;
        var bottom = 0.0;

        for (var index = 0; index < blocks.Count; index++)
        {
            var bounds = blocks[index].Bounds;
            if (bounds.X < left)
            {
                left = bounds.X;
            }

            if (bounds.Y < top)
            {
                top = bounds.Y;
            }

            if (bounds.X + bounds.Width > right)
            {
                right = bounds.X + bounds.Width;
            }

            if (bounds.Y + bounds.Height > bottom)
            {
                bottom = bounds.Y + bounds.Height;
            }
        }

        return new NormalizedRect(left, top, Math.Max(0.05, right - left), Math.Max(0.05, bottom - top));
    }

    /// <summary>
    /// Ignores an epoch id that no longer equals the counter. A pending manual on-demand request is
    /// consumed once: motion hashes are restored from the baseline and tracking ends as Lost.
    /// Otherwise tracking returns to Searching.
    /// </summary>
    private void ResetToEpoch(long epochId)
    {
        lock (epochLock)
        {
            if (epochId != Interlocked.Read(ref epochCounter))
            {
                return;
            }

            if (manualOnDemandOn)
            {
                manualOnDemandOn = false;
                candidateConfirmed = true;
                Array.Copy(baselineHashes, motionHashes, baselineHashes.Length);
                trackState = PhoneTrackState.Lost;
                return;
            }

            trackState = PhoneTrackState.Searching;
        }
    }

    /// <summary>
    /// True means the group is skipped. It is kept early for an empty group, a non-positive frame
    /// size, any footer block that is a known term, or any line that looks like a header.
    /// </summary>
    private static bool ShouldSkipFrame(
        IReadOnlyList<OcrLine> lines,
        int frameWidth,
        int frameHeight,
        ScreenSurface group,
        ScreenSurface? footerSurface,
        bool strictFooterOverlapRemoval)
    {
        if (group.Blocks.Count == 0 || frameWidth <= 0 || frameHeight <= 0)
        {
            return false;
        }

        // Any of these footer labels forces a skip when strict removal is on.
        var stripFooterOverlap = false;
        if (footerSurface is not null)
        {
            for (var index = 0; index < footerSurface.Blocks.Count; index++)
            {
                var source = ScreenTextTranslator.NormalizeKey(footerSurface.Blocks[index].SourceEn);
                if (IsKnownTerm(source))
                {
                    return false;
                }

                if (source is "menu" or "help" or "call" or "send" or "quit" or "back" or "view" or "exit" or "view exit")
                {
                    stripFooterOverlap = true;
                }
            }
        }

        var total = 0;
        var long_ = 0;
        var footerish = 0;
        var noiseLines = 0;
        // A non-blank sender hint already counts as a label candidate.
        var hasLabelCandidate = !string.IsNullOrWhiteSpace(group.SenderHint);
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var text = line.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (LooksLikeHeader(text, line.Bounds.Y / (double)frameHeight))
            {
                return false;
            }

            if (ContainsNoiseWord(text))
            {
                noiseLines++;
            }

            var wordCount = CountWords(text);
            total += wordCount;

            var width = line.Bounds.Width / (double)frameWidth;
            var x = line.Bounds.X / (double)frameWidth;
            var y = line.Bounds.Y / (double)frameHeight;
            // A long line spans at least 62% of the frame width and has six or more words.
            if (width >= 0.62 && wordCount >= 6)
            {
                long_++;
            }

            // A label candidate sits in the top 16% of the frame with at most 3 words and 26
            // characters.
            if (y <= 0.16 && wordCount <= 3 && text.Length <= 26)
            {
                hasLabelCandidate = true;
            }

            if (y >= 0.16 && x >= 0.24 && width <= 0.72)
            {
                footerish++;
            }
        }

        // Blank lines were skipped above but still count in lines.Count, so they lower both
        // averages.
        var averageWords = lines.Count > 0 ? (double)total / lines.Count : 0;
        var longShare = lines.Count > 0 ? (double)long_ / lines.Count : 0;
        // A dense block of text is kept. For example, 10 lines with 70 words and 6 long lines give
        // an average of 7 and a share of 0.6, so the group is kept if no noise or footerish lines
        // were seen.
        if (total >= 65 && averageWords >= 7 && longShare >= 0.55 && noiseLines == 0 && footerish == 0)
        {
            return false;
        }

        // Without strict removal, anything that fails the dense-text test is skipped.
        if (!strictFooterOverlapRemoval)
        {
            return true;
        }

        if (noiseLines >= 1 || stripFooterOverlap || footerish >= 1)
        {
            return true;
        }

        // A labelled group with two or more blocks, or at most 75 words, is skipped only when
        // under 65% of its lines are long.
        if (hasLabelCandidate && (group.Blocks.Count >= 2 || total <= 75))
        {
            return longShare < 0.65;
        }

        return false;
    }

    private static bool IsKnownTerm(string normalized)
    {
        return normalized is "red" or "yellow" or "green" or "blue"
            or "x is diagonal" or "grid letters" or "coloured plus mark in y ii"
            or "ro" or "ee" or "at" or "world" or "v" or "ahous" or "breakout"
            or "2-" or "debug" or "pickable-item";
    }

    /// <summary>
    /// Uppercasing makes the phrase checks case-insensitive. The second rule accepts a short
    /// bracketed token containing a digit in the bottom 15% of the frame, for example "[12]" at
    /// 0.9.
    /// </summary>
    private static bool LooksLikeHeader(string text, double relativeY)
    {
        var upper = text.Trim().ToUpperInvariant();
        if (upper.StartsWith("INTERVIEWER", StringComparison.Ordinal)
            || upper.Contains("ONLY USE IF CHANGE IS NOT PARTICULARLY POSITIVE", StringComparison.Ordinal)
            || upper.Contains("STATE QUO", StringComparison.Ordinal)
            || upper.Contains("DEMARCATES", StringComparison.Ordinal)
            || upper.Contains("CULTURAL IMPERIALISM", StringComparison.Ordinal))
        {
            return true;
        }

        return (upper.StartsWith('[') || upper.EndsWith(']'))
            && relativeY >= 0.85
            && upper.Length <= 6
            && upper.Any(char.IsDigit);
    }

    /// <summary>
    /// Substring checks run on the lowercased text, and the phrase list must match the normalized
    /// text exactly.
    /// </summary>
    private static bool ContainsNoiseWord(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        if (lower.Contains("ue: nu\\fapdfine_nu", StringComparison.Ordinal)
            || lower.Contains("ammunition booster", StringComparison.Ordinal)
            || lower.Contains("~ules of engagements the combat zone", StringComparison.Ordinal))
        {
            return true;
        }

        var normalized = ScreenTextTranslator.NormalizeKey(lower);
        return normalized is "featured" or "condition" or "contents" or "specific"
            or "site" or "cover featured" or "featured condition" or "specific site"
            or "projects contents" or "covers week" or "conveys winds" or "cons covers week";
    }

    /// <summary>
    /// Counts each change from whitespace to non-whitespace, so "  a  bc " gives 2 and an empty
    /// string gives 0.
    /// </summary>
    private static int CountWords(string text)
    {
        var count = 0;
        var inWord = false;
        for (var index = 0; index < text.Length; index++)
        {
            var isWhitespace = char.IsWhiteSpace(text[index]);
            if (!isWhitespace && !inWord)
            {
                count++;
            }

            inWord = !isWhitespace;
        }

        return count;
    }
}
