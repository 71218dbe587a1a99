/*
 * Runs one captured frame through OCR, scene classification and gating, then builds text surfaces,
 * translates their blocks and publishes them. ProcessFrameAsync chooses an OCR path and, after
 * each await, compares its generation stamp with epochCounter so that results from a superseded
 * frame are dropped. Offline-only documents take a single-candidate path that also sets the
 * cooldownUntilTicks and nextScanTicks timestamps. Other scenes pass menu or reliability gates;
 * cached translations may be published at once, and TranslateBlocksAsync fills the remaining
 * blocks with one batched call, caching results and reporting progress.
 */
using App;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Translation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    private async Task ProcessFrameAsync(
        FrameSnapshot frame,
        RegionStabilityInfo stability,
        long generation,
        bool isBypassed,
        bool isFirstFrame,
        bool isRefresh,
        CancellationToken cancellationToken)
    {
        // Whether a dictionary exists for the current scene key decides whether cooldown applies
        // at all and whether the offline-document path may run.
        bool isScreenActive = ProfileProvider().HasDictionaryForGame(SceneKeyProvider());
        bool isCooldownActive;
        // Since & binds tighter than ||, cooldown is forced when bypassed, or on a first frame
        // that is not a full-screen menu while a dictionary exists; otherwise it lasts only until
        // the stored cooldownUntilTicks.
        if (isBypassed || (isFirstFrame && !stability.IsFullScreenMenu) & isScreenActive)
            isCooldownActive = true;
        else if (isScreenActive)
            isCooldownActive = DateTimeOffset.UtcNow.UtcTicks < Volatile.Read(ref cooldownUntilTicks);
        else
            isCooldownActive = false;

        OcrResult ocr;
        // During cooldown, OCR goes straight to frameSource with a fixed mode string instead of
        // through RecognizeTextAsync.
        if (isCooldownActive)
            ocr = await frameSource.RecognizeText(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, "B0_2", cancellationToken).ConfigureAwait(false);
        else
            ocr = await RecognizeTextAsync(frame, stability, cancellationToken).ConfigureAwait(false);

        // An empty OCR result or a bumped epochCounter means the frame is blank or stale, so
        // nothing is published.
        if (ocr.Lines.Count == 0 || generation != Interlocked.Read(ref epochCounter))
            return;

        bool hasTextOverlap = SceneClassifier.HasBookMarkers(ocr.Lines, frame.Width, frame.Height);
        // Refresh passes skip classification and keep default stats, so neither the
        // offline-document branch nor the dialogue override below can fire for them.
        ScreenPageStats pageStats = isRefresh
            ? default
            : SceneClassifier.ClassifyScene(ocr.Lines, frame.Width, frame.Height, true, false);

        if (!isRefresh && pageStats.IsOfflineOnlyDocument)
        {
            // Offline documents are handled only while a dictionary exists and the mode is not
            // Scan.
            if (!isScreenActive || currentMode == ScreenArOperationMode.Scan)
                return;

            ScreenSurface? candidate = RecognizeLines(ocr.Lines, frame.BgraPixels, frame.Width, frame.Height, frame.Stride, generation, out int candidateCount, out _);
            // A second full OCR pass is tried only outside cooldown, when the first pass gave no
            // candidate or fewer than two lines, and the mean luma of hashRegion is below 158; the
            // retry replaces the first candidate only if there was none or it has more lines, e.g.
            // 3 against 1.
            if (!isCooldownActive &&
                !(candidate != null && candidateCount >= 2) &&
                SceneStabilityTracker.MeanLumaInRect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, hashRegion) < 158d)
            {
                OcrResult fullOcr = await frameSource.RecognizeText(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, "B0_2", cancellationToken).ConfigureAwait(false);
                if (fullOcr.Lines.Count > 0 && generation == Interlocked.Read(ref epochCounter))
                {
                    ScreenSurface? retryCandidate = RecognizeLines(fullOcr.Lines, frame.BgraPixels, frame.Width, frame.Height, frame.Stride, generation, out int retryCount, out _);
                    if (retryCandidate != null && (candidate == null || retryCount > candidateCount))
                        candidate = retryCandidate;
                }
            }

            // State is checked again after the awaits, since a newer frame or a stop may have
            // arrived meanwhile.
            if (candidate == null || generation != Interlocked.Read(ref epochCounter) || !active || isStopped)
                return;

            // If the frame changed during recognition, the area is marked dirty and cooldown still
            // starts, but nothing is recorded or shown.
            if (IsFrameChanged(frame))
            {
                SceneTracker.MarkRegionDirty(WideFootprint);
                Volatile.Write(ref cooldownUntilTicks, DateTimeOffset.UtcNow.AddSeconds(12d).UtcTicks);
                return;
            }

            // A shown candidate starts a 12-second cooldown and delays the next scan by 260 ms.
            Volatile.Write(ref cooldownUntilTicks, DateTimeOffset.UtcNow.AddSeconds(12d).UtcTicks);
            Volatile.Write(ref nextScanTicks, DateTimeOffset.UtcNow.AddMilliseconds(260d).UtcTicks);
            RecordCandidate(SceneKeyProvider(), frame, candidate);
            UpdateSurfaces(new SingleItemList<ScreenSurface>(candidate), frame, true, false);
            PublishSurfaces();
            ReportProgress(new SingleItemList<ScreenSurface>(candidate), 0d, null);
            return;
        }

        // Outside refresh, frames with book markers stop here, and bypassed frames stop once the
        // offline-document path is done.
        if (!isRefresh & hasTextOverlap)
            return;
        if (isBypassed)
            return;

        bool isMenuScene = currentMode is ScreenArOperationMode.Scan or ScreenArOperationMode.Calibrate;
        // A frame classified as dialogue in Render or Calibrate mode passes the menu and
        // reliability gates below as if it were a full-screen menu.
        bool isMenuOverride = !isRefresh &&
            pageStats.Category == ScreenSceneCategory.Dialogue &&
            currentMode is ScreenArOperationMode.Render or ScreenArOperationMode.Calibrate;

        if (!isRefresh)
        {
            if (isMenuScene)
            {
                if (!(stability.IsFullScreenMenu || isMenuOverride))
                    return;
                // In Scan or Calibrate mode, a positive pixel detection aborts the frame.
                DetectionResult detection = AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride);
                if (detection.Detected)
                    return;
            }
            else
            {
                ScreenDetection layout = BubbleLayout.BuildTextRegion(ocr.Lines, frame.BgraPixels, frame.Width, frame.Height, frame.Stride);
                bool layoutDetected = layout.Detected;
                // In other modes the frame continues only as a full-screen menu, under the
                // override, or when the OCR result is judged reliable.
                if (!stability.IsFullScreenMenu && !isMenuOverride && !SubtitleFilter.IsReliableOcrResult(ocr.Lines, layoutDetected))
                    return;
            }
        }

        IReadOnlyList<OcrLine> lines = await RecognizeLinesAsync(ocr.Lines, frame, cancellationToken).ConfigureAwait(false);
        if (generation != Interlocked.Read(ref epochCounter))
            return;

        IReadOnlyList<ScreenSurface> surfaces = TextBlockBuilder.BuildCandidates(
            lines,
            frame.BgraPixels,
            frame.Width,
            frame.Height,
            frame.Stride,
            generation,
            activeSubtitleBoxProvider(),
            stability.IsFullScreenMenu && !isMenuOverride);

        // In Scan or Calibrate mode without override, only surfaces that IsMenuSurface accepts are
        // kept.
        if (isMenuScene && !isRefresh && !isMenuOverride)
        {
            var menuSurfaces = new List<ScreenSurface>(surfaces.Count);
            for (int i = 0; i < surfaces.Count; i++)
            {
                if (!hasTextOverlap && IsMenuSurface(surfaces[i]))
                    menuSurfaces.Add(surfaces[i]);
            }
            surfaces = menuSurfaces;
        }

        if (surfaces.Count == 0)
            return;

        IReadOnlyList<ScreenSurface> cachedSurfaces = TranslateBlocks(surfaces, out bool hasPending, out int cachedCount, out int totalCount);
        bool published = false;
        // Cached results are shown early when nothing is pending, or when at least 60% of blocks
        // were cached: 3 of 5 gives 300 < 300, false, so it qualifies, while 2 of 5 does not.
        if ((!hasPending || totalCount > 0 && !(cachedCount * 100 < totalCount * 60)) &&
            generation == Interlocked.Read(ref epochCounter) &&
            HasNonStandardTier(cachedSurfaces))
        {
            UpdateSurfaces(cachedSurfaces, frame, stability.IsFullScreenMenu, isRefresh);
            PublishSurfaces();
            published = true;
        }

        // When every block was resolved from cache, the surfaces are published once if not
        // already, and progress is reported with zero elapsed time.
        if (!hasPending)
        {
            if (!published && generation == Interlocked.Read(ref epochCounter))
            {
                UpdateSurfaces(cachedSurfaces, frame, stability.IsFullScreenMenu, isRefresh);
                PublishSurfaces();
            }
            ReportProgress(cachedSurfaces, 0d, null);
            return;
        }

        // Pending blocks are translated in one batch under the timeout, and the outcome is
        // published only if the generation is still current and the tracker is running.
        IReadOnlyList<ScreenSurface> translatedSurfaces = await TranslateBlocksAsync(surfaces, generation, true, cancellationToken).ConfigureAwait(false);
        if (generation == Interlocked.Read(ref epochCounter) && active && !isStopped)
        {
            UpdateSurfaces(translatedSurfaces, frame, stability.IsFullScreenMenu, isRefresh);
            PublishSurfaces();
        }
    }

    /// <summary>
    /// Resolves each block from the page cache, then stored text, then skip rules that keep the
    /// source unchanged, and queues the rest for one batch call; the returned surfaces keep their
    /// original block order.
    /// </summary>
    private async Task<IReadOnlyList<ScreenSurface>> TranslateBlocksAsync(
        IReadOnlyList<ScreenSurface> surfaces,
        long generation,
        bool useTimeout,
        CancellationToken cancellationToken)
    {
        string gameId = SceneKeyProvider();
        TranslationService translator = ProfileProvider();
        var sourceTexts = new List<string>();
        var isLabelFlags = new List<bool>();
        var pendingEntries = new List<(int SurfaceIndex, int BlockIndex, string CacheKey)>();
        GameGlossary glossary = glossaryLoader(gameId);
        string? senderHint = null;
        var resultBuffers = new List<ScreenTextBlock[]>(surfaces.Count);

        for (int surfaceIndex = 0; surfaceIndex < surfaces.Count; surfaceIndex++)
        {
            ScreenSurface surface = surfaces[surfaceIndex];
            // The first non-blank sender hint found across all surfaces is used for the whole
            // batch.
            if (!string.IsNullOrWhiteSpace(surface.SenderHint) && senderHint == null)
                senderHint = surface.SenderHint;

            // Each buffer is index-aligned with the surface's Blocks, so pending results can be
            // written back by surface and block index.
            var buffer = new ScreenTextBlock[surface.Blocks.Count];
            for (int blockIndex = 0; blockIndex < surface.Blocks.Count; blockIndex++)
            {
                ScreenTextBlock block = surface.Blocks[blockIndex];
                string cacheKey = BuildSurfaceKey(surface.Kind, block.SourceEn, block.IsUppercase);
                if (pageTextCache.TryGetValue(cacheKey, out string? pageText))
                {
                    buffer[blockIndex] = block.WithTranslation(pageText, "");
                }
                else if (TryGetCachedText(block.SourceEn, out string? storedText))
                {
                    // A hit in stored text is copied into the page cache, so the next lookup
                    // succeeds at the first level.
                    CacheTextResult(cacheKey, block.SourceEn, storedText);
                    buffer[blockIndex] = block.WithTranslation(storedText, "");
                }
                else if (textSkipRules.IsCached(block.SourceEn))
                {
                    buffer[blockIndex] = block.WithTranslation(block.SourceEn, "");
                }
                else
                {
                    // The unchanged block stays as a placeholder, and sourceTexts, isLabelFlags
                    // and pendingEntries grow together so that index i refers to the same block in
                    // all three.
                    buffer[blockIndex] = block;
                    sourceTexts.Add(block.SourceEn);
                    isLabelFlags.Add(block.BlockKind == ScreenArBlockKind.Label);
                    pendingEntries.Add((surfaceIndex, blockIndex, cacheKey));
                }
            }

            resultBuffers.Add(buffer);
        }

        double elapsedMs = 0d;
        List<string>? providerNames = null;
        if (sourceTexts.Count > 0)
        {
            using CancellationTokenSource timeoutSource = useTimeout
                ? new CancellationTokenSource(TimeSpan.FromSeconds(8d))
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With useTimeout the batch runs under its own 8-second token; otherwise it runs under
            // the caller's token.
            CancellationToken token = useTimeout ? timeoutSource.Token : cancellationToken;
            Stopwatch timer = Stopwatch.StartNew();
            IReadOnlyList<TranslationResult> results = await translator.TranslateDialogueBatchAsync(
                sourceTexts,
                isLabelFlags,
                senderHint,
                gameId,
                glossary,
                "",
                ScreenTextTranslator.Translate,
                token).ConfigureAwait(false);
            timer.Stop();
            elapsedMs = timer.Elapsed.TotalMilliseconds;

            // Results are paired with pending entries by index, stopping at the shorter list, so a
            // block without a result keeps its untranslated placeholder.
            for (int i = 0; i < pendingEntries.Count && i < results.Count; i++)
            {
                (int surfaceIndex, int blockIndex, string cacheKey) = pendingEntries[i];
                ScreenTextBlock block = resultBuffers[surfaceIndex][blockIndex];
                TranslationResult result = results[i];
                // A blank translation falls back to the source text, so a block never ends up
                // empty.
                string translated = string.IsNullOrWhiteSpace(result.TranslatedText)
                    ? sourceTexts[i]
                    : result.TranslatedText.Trim();
                string formatted = ScreenTextTranslator.FormatBlock(sourceTexts[i], translated, block.IsUppercase, block.BlockKind);

                if (!(string.Equals(result.SourceTier, "", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(result.SourceTier, "", StringComparison.OrdinalIgnoreCase)))
                {
                    CacheTextResult(cacheKey, sourceTexts[i], formatted);
                    textSkipRules.CachePair(sourceTexts[i], formatted);
                    // Provider names outside extended tiers are collected once each, compared
                    // without case.
                    if (!IsExtendedTier(result.SourceTier) && !string.IsNullOrWhiteSpace(result.ProviderName))
                    {
                        providerNames ??= new List<string>();
                        if (!providerNames.Contains(result.ProviderName, StringComparer.OrdinalIgnoreCase))
                            providerNames.Add(result.ProviderName);
                    }
                }

                // Every paired block gets its formatted text and source tier, whether or not it
                // was cached.
                resultBuffers[surfaceIndex][blockIndex] = block.WithTranslation(formatted, result.SourceTier);
            }
        }

        var translatedSurfaces = new List<ScreenSurface>(surfaces.Count);
        for (int i = 0; i < surfaces.Count; i++)
            translatedSurfaces.Add(surfaces[i].WithBlocks(resultBuffers[i]));

        // Progress carries the batch time in milliseconds, which stays 0 when nothing was pending.
        ReportProgress(translatedSurfaces, elapsedMs, providerNames);
        return translatedSurfaces;
    }
}
