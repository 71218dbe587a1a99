/*
 * Resolves recognized screen text blocks to translations from local sources, reports per-frame
 * translation status to log listeners, and maintains the list of tracked on-screen surfaces.
 * TranslateBlocks runs each block through page memory, game glossary, text cache and skip rules.
 * Blocks that none of these resolve are left untouched and flagged as still needing AI
 * translation. ReportProgress tallies blocks by their SourceTier string and emits a throttled
 * summary plus one record per newly seen label on curved surfaces, sharing logLock,
 * lastStatusText, lastStatusTime and seenBlockKeys. UpdateSurfaces, under epochLock, either merges
 * new blocks into the tracked curved surface or replaces overlapping tracked surfaces with
 * fingerprints measured from the frame pixels, then reports whether any full-screen menu is
 * tracked.
 */
using System;
using System.Collections.Generic;
using App;
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Translation;

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    /// <summary>
    /// Resolves each block through a fixed order of local sources and returns new surfaces in the
    /// same order; the first source that answers wins. blockCount counts every block, memHits every
    /// block resolved locally, and aiUsed turns true if even one block falls through every source.
    /// An empty source list returns an empty list with all outputs at their defaults.
    /// </summary>
    private IReadOnlyList<ScreenSurface> TranslateBlocks(
        IReadOnlyList<ScreenSurface> source,
        out bool aiUsed,
        out int memHits,
        out int blockCount)
    {
        aiUsed = false;
        memHits = 0;
        blockCount = 0;
        // Scene key, glossary and translation profile are read once per call, so every block in
        // this batch uses the same ones.
        var sceneKey = SceneKeyProvider();
        var glossary = glossaryLoader(sceneKey);
        var service = ProfileProvider();
        var list = new List<ScreenSurface>(source.Count);
        for (int s = 0; s < source.Count; s++)
        {
            var surface = source[s];
            var bl = new List<ScreenTextBlock>(surface.Blocks.Count);
            for (int i = 0; i < surface.Blocks.Count; i++)
            {
                blockCount++;
                var b = surface.Blocks[i];
                // The key combines surface kind, source text and the uppercase flag, so the same
                // English on another surface kind or in another case is cached separately.
                string key = BuildSurfaceKey(surface.Kind, b.SourceEn, b.IsUppercase);
                bool label = b.BlockKind == ScreenArBlockKind.Label;
                // Page cache hits are tagged "mem"; ReportProgress counts that tier through
                // IsCoreTier as local, not toward its "Cache" count.
                if (pageTextCache.TryGetValue(key, out var memVi))
                {
                    memHits++;
                    bl.Add(b.WithTranslation(memVi, "mem"));
                }
                else if (service.TryTranslateDictionaryGameOnly(b.SourceEn, label, sceneKey, glossary, ScreenTextTranslator.Translate, out var gTranslated, out var glossaryTier))
                {
                    // Glossary output is reformatted for block kind and casing, stored under the
                    // surface key and counted as a memory hit; the tier recorded is whatever the
                    // glossary lookup returned.
                    var viFromGlossary = ScreenTextTranslator.FormatBlock(b.SourceEn, gTranslated, b.IsUppercase, b.BlockKind);
                    CacheTextResult(key, b.SourceEn, viFromGlossary);
                    memHits++;
                    bl.Add(b.WithTranslation(viFromGlossary, glossaryTier));
                }
                else if (TryGetCachedText(b.SourceEn, out var lv))
                {
                    CacheTextResult(key, b.SourceEn, lv);
                    memHits++;
                    bl.Add(b.WithTranslation(lv, "local"));
                }
                else if (textSkipRules.IsCached(b.SourceEn))
                {
                    memHits++;
                    bl.Add(b.WithTranslation(b.SourceEn, "obro"));
                }
                else
                {
                    // The block is added as it came in, with its translation and tier unchanged;
                    // callers use aiUsed to decide on AI translation.
                    aiUsed = true;
                    bl.Add(b);
                }
            }
            list.Add(surface.WithBlocks(bl));
        }
        return list;
    }

    /// <summary>
    /// Tier comparisons in both helpers ignore case. Every core tier is also an extended tier, so
    /// callers must test core before extended.
    /// </summary>
    private static bool IsCoreTier(string tier)
    {
        return string.Equals(tier, "Cục bộ", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tier, "mem", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tier, "local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any tier outside these names, including the glossary tiers and "unset", returns false.
    /// </summary>
    private static bool IsExtendedTier(string tier)
    {
        if (IsCoreTier(tier) || string.Equals(tier, "menu_exact", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(tier, "Cache", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(tier, "local_thin", StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(tier, "obro", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Nothing is sent when no handler is attached, the list is empty, or no block has non-blank
    /// source text.
    /// </summary>
    private void ReportProgress(
        IReadOnlyList<ScreenSurface> localized,
        double ocrMs,
        IReadOnlyList<string> aiProviders)
    {
        var notify = logEntryHandlers;
        if (notify is null || localized.Count == 0) return;

        int total = 0, memN = 0, localN = 0, aiN = 0, glossaryN = 0;
        bool screenArActive = false, cameraModeActive = false, offlineDoc = false;
        string? senderId = null;
        for (int s = 0; s < localized.Count; s++)
        {
            var surface = localized[s];
            // The first non-blank sender hint among curved surfaces, trimmed, names the sender for
            // every record of this frame.
            if (surface.Kind == ScreenArSurfaceKind.Curved)
            {
                screenArActive = true;
                if (!string.IsNullOrWhiteSpace(surface.SenderHint) && senderId is null)
                    senderId = surface.SenderHint.Trim();
            }
            if (surface.IsOfflineDocument) offlineDoc = true;
            if (surface.IsFullScreenMenu) cameraModeActive = true;
            for (int i = 0; i < surface.Blocks.Count; i++)
            {
                var b = surface.Blocks[i];
                if (string.IsNullOrWhiteSpace(b.SourceEn)) continue;
                total++;
                // Order sets the bucket: "Cache" counts as memory first, core tiers as local;
                // other extended tiers (menu_exact, local_thin, obro) count only toward total. Of
                // the rest, glossary tiers count as glossary, "unset" in no bucket, and every
                // other tier string as AI.
                if (string.Equals(b.SourceTier, "Cache", StringComparison.OrdinalIgnoreCase)) memN++;
                else if (IsCoreTier(b.SourceTier)) localN++;
                else if (!IsExtendedTier(b.SourceTier))
                {
                    if (string.Equals(b.SourceTier, "glossary_exc", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(b.SourceTier, "glossary_curated", StringComparison.OrdinalIgnoreCase))
                        glossaryN++;
                    else if (!string.Equals(b.SourceTier, "unset", StringComparison.OrdinalIgnoreCase))
                        aiN++;
                }
            }
        }
        if (total == 0) return;

        // Badge precedence is offline document, then curved surface, then full-screen menu, then
        // the default; an offline document with a curved surface gets the combined offline
        // screen-reply badge.
        string badgeSource =
            offlineDoc ? (screenArActive ? "Offline Mode · SCREEN REPLY" : "Offline Mode · Document")
            : screenArActive ? (string.IsNullOrWhiteSpace(senderId) ? "SCREEN REPLY" : "SCREEN REPLY (" + senderId + ")")
            : cameraModeActive ? "DETECT · Camera Mode"
            : "DIRECT · Drama Text";
        string providerText = aiProviders != null && aiProviders.Count > 0
            ? string.Join("/", aiProviders)
            : "—";
        string summary = BuildStatusMessage(memN, localN, aiN, providerText, ocrMs);
        string status = $"Đã dịch [{badgeSource}] {total} dòng ({summary})";
        // The fingerprint leaves out timing and provider names, so frames with the same badge and
        // counts compare equal even when OCR time changes.
        string fingerprint = $"{badgeSource}|{total}|{memN}|{localN}|{aiN}|{glossaryN}";

        var now = DateTimeOffset.UtcNow;
        bool emit;
        // A status goes out only if the fingerprint changed or at least 2.5 seconds passed since
        // the last one sent; both fields are updated together under logLock. Example: identical
        // counts 1.0 s after the last emit are dropped, at 2.6 s they are sent again.
        lock (logLock)
        {
            emit = !string.Equals(lastStatusText, fingerprint, StringComparison.Ordinal)
                || (now - lastStatusTime).TotalSeconds >= 2.5;
            if (emit)
            {
                lastStatusText = fingerprint;
                lastStatusTime = now;
            }
        }

        if (emit)
        {
            // Label and detail follow the strongest source present: any AI line wins over memory,
            // memory over local.
            string qualityLabel =
                aiN > 0 ? "Claude" :
                memN > 0 ? "Cache" :
                localN > 0 ? "Cục bộ" : "—";
            string qualityDetail =
                aiN > 0 ? providerText :
                memN > 0 ? "bộ nhớ" :
                localN > 0 ? "từ cục bộ" : "đang chờ";
            notify(new TranslationRecord(true, status, qualityLabel, qualityDetail, string.Empty, string.Empty, ocrMs, senderId));
            if (glossaryN > 0)
            {
                notify(new TranslationRecord(
                    true,
                    $"Game glossary matched {glossaryN}/{total} lines; remaining lines come from memory, the local dictionary or AI translation.",
                    "—",
                    providerText,
                    string.Empty,
                    string.Empty,
                    ocrMs,
                    senderId));
            }
        }

        // This pass runs whether or not the status was throttled, relying on seenBlockKeys
        // instead. It reports only labels on curved, non-offline surfaces whose tier is not unset
        // or glossary and whose translation differs from the source after trimming, ignoring case.
        for (int s = 0; s < localized.Count; s++)
        {
            var surface = localized[s];
            if (surface.Kind != ScreenArSurfaceKind.Curved || surface.IsOfflineDocument) continue;
            string sender = string.IsNullOrWhiteSpace(surface.SenderHint) ? string.Empty : surface.SenderHint.Trim();
            for (int i = 0; i < surface.Blocks.Count; i++)
            {
                var b = surface.Blocks[i];
                if (b.BlockKind != ScreenArBlockKind.Label
                    || string.IsNullOrWhiteSpace(b.SourceEn)
                    || string.IsNullOrWhiteSpace(b.TranslatedVi)
                    || string.Equals(b.SourceTier, "unset", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.SourceTier, "glossary_exc", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.SourceTier, "glossary_curated", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.SourceEn.Trim(), b.TranslatedVi.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                // The key pairs sender with normalized source text, so the same line from two
                // senders is reported twice.
                string seenKey = sender + "|" + FuzzyLookupIndex.NormalizeKey(b.SourceEn);
                bool added;
                lock (logLock)
                {
                    // The set is emptied once it holds more than 512 keys, which bounds its size
                    // but lets earlier lines be reported again afterward.
                    if (seenBlockKeys.Count > 512) seenBlockKeys.Clear();
                    added = seenBlockKeys.Add(seenKey);
                }
                if (!added) continue;

                // Cache is tested before core and core before extended, because Cache is extended
                // and every core tier is also extended; anything else is labeled as AI with the
                // provider list. Extended tiers report 0 ms instead of the OCR time.
                bool isMem = string.Equals(b.SourceTier, "Cache", StringComparison.OrdinalIgnoreCase);
                bool isCore = IsCoreTier(b.SourceTier);
                bool isExtended = IsExtendedTier(b.SourceTier);
                string sourceText = string.IsNullOrWhiteSpace(sender) ? b.SourceEn.Trim() : sender + ": " + b.SourceEn.Trim();
                string translatedText = string.IsNullOrWhiteSpace(sender) ? b.TranslatedVi.Trim() : sender + ": " + b.TranslatedVi.Trim();
                notify(new TranslationRecord(
                    false,
                    string.Empty,
                    isMem ? "Cache" : isCore ? "Cục bộ" : isExtended ? "—" : "Claude",
                    isMem ? "bộ nhớ" : isCore ? "từ cục bộ" : isExtended ? "SCREEN REPLY" : "SCREEN REPLY (" + providerText + ")",
                    sourceText,
                    translatedText,
                    isExtended ? 0d : ocrMs,
                    sender));
            }
        }
    }

    /// <summary>
    /// With AI lines, nonzero memory and local counts are listed before the AI count and provider
    /// text; otherwise only memory or local wording appears. Time is rounded to whole ms: memN 2,
    /// localN 0, aiN 3, providers "A", ms 41.6 gives "2 bộ nhớ · 3 A · 42ms".
    /// </summary>
    private static string BuildStatusMessage(int memN, int localN, int aiN, string providers, double ms)
    {
        if (aiN > 0)
        {
            var parts = new List<string>(3);
            if (memN > 0) parts.Add($"{memN} bộ nhớ");
            if (localN > 0) parts.Add($"{localN} từ cục bộ");
            parts.Add($"{aiN} {providers}");
            return $"{string.Join(" · ", parts)} · {ms:F0}ms";
        }
        if (memN > 0 && localN > 0)
            return $"{memN} bộ nhớ · {localN} từ cục bộ · {ms:F0}ms";
        if (memN > 0)
            return $"Bộ nhớ · {ms:F0}ms";
        if (localN > 0)
            return $"Từ cục bộ · {ms:F0}ms";
        return $"{ms:F0}ms";
    }

    /// <summary>
    /// freshInitialization drops every tracked surface and the cached frame bytes before adding;
    /// otherwise new surfaces displace overlapping ones. evolveFullScreenMenu is ignored on a fresh
    /// start and otherwise first tries merging into the tracked curved surface.
    /// </summary>
    private void UpdateSurfaces(
        IReadOnlyList<ScreenSurface> localizedSurfaces,
        FrameSnapshot frameSnapshot,
        bool freshInitialization,
        bool evolveFullScreenMenu = false)
    {
        bool anyFullScreenMenu = false;
        lock (epochLock)
        {
            if (evolveFullScreenMenu && !freshInitialization)
            {
                int existingIndex = FindPlaneSurfaceIndex();
                // On a successful merge the method returns early, and the callback here runs while
                // epochLock is still held. With no curved surface or nothing to merge, the
                // replacement path below runs instead.
                if (existingIndex >= 0 && MergeIntoSurface(existingIndex, localizedSurfaces, frameSnapshot))
                {
                    for (int j = 0; j < activeSurfaces.Count; j++)
                        if (activeSurfaces[j].Surface.IsFullScreenMenu)
                            anyFullScreenMenu = true;
                    fullScreenMenuCallback(anyFullScreenMenu);
                    return;
                }
            }

            if (freshInitialization)
            {
                activeSurfaces.Clear();
                cachedFrameBytes = Array.Empty<byte>();
            }

            for (int i = 0; i < localizedSurfaces.Count; i++)
            {
                var surface = localizedSurfaces[i];
                // Curved surfaces use the bounding rectangle of their plane quad as footprint;
                // other kinds derive it from their blocks.
                var surfaceFootprint = surface.Kind == ScreenArSurfaceKind.Curved
                    ? surface.PlaneQuad.ToBoundingRect()
                    : FormatSurfaceList(surface.Blocks);

                if (!freshInitialization)
                {
                    bool skipSurface = false;
                    if (surface.Kind == ScreenArSurfaceKind.Curved)
                    {
                        // A curved surface with fewer blocks that overlaps a tracked curved
                        // surface and is under 85% of its height is skipped, keeping the fuller
                        // one. Example: tracked height 200, new 160 is below 170 and skipped; 180
                        // goes on to replace it.
                        for (int k = 0; k < activeSurfaces.Count; k++)
                        {
                            var existing = activeSurfaces[k];
                            if (existing.Surface.Kind == ScreenArSurfaceKind.Curved
                                && RectsOverlap(existing.Footprint, surfaceFootprint)
                                && surface.Blocks.Count < existing.Surface.Blocks.Count)
                            {
                                bool fragment = surfaceFootprint.Height < existing.Footprint.Height * 0.85;
                                if (fragment)
                                {
                                    skipSurface = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (skipSurface) continue;

                    // Walking backward keeps RemoveAt from shifting entries not yet visited. A
                    // tracked surface is removed if it overlaps the new footprint, and every
                    // tracked curved surface is removed when the new one is curved. Surfaces added
                    // earlier in this same call can be removed by later ones.
                    for (int j = activeSurfaces.Count - 1; j >= 0; j--)
                    {
                        if (RectsOverlap(activeSurfaces[j].Footprint, surfaceFootprint)
                            || (activeSurfaces[j].Surface.Kind == ScreenArSurfaceKind.Curved
                                && surface.Kind == ScreenArSurfaceKind.Curved))
                        {
                            activeSurfaces.RemoveAt(j);
                        }
                    }
                }

                // Row pattern, column pattern and mean brightness are measured over the footprint
                // in the current frame and stored with the surface.
                ulong rowPattern = SceneStabilityTracker.ComputeRowPattern(
                    frameSnapshot.BgraPixels,
                    frameSnapshot.Width,
                    frameSnapshot.Height,
                    frameSnapshot.Stride,
                    surfaceFootprint);

                ulong columnPattern = SceneStabilityTracker.ComputeColumnPattern(
                    frameSnapshot.BgraPixels,
                    frameSnapshot.Width,
                    frameSnapshot.Height,
                    frameSnapshot.Stride,
                    surfaceFootprint);

                double brightness = SceneStabilityTracker.MeanLumaInRect(
                    frameSnapshot.BgraPixels,
                    frameSnapshot.Width,
                    frameSnapshot.Height,
                    frameSnapshot.Stride,
                    surfaceFootprint);

                // Only curved surfaces get per-block signatures and a copy of the frame; other
                // kinds store an empty array and no frame.
                SceneStabilityTracker.LockedSignature[] signatures = surface.Kind == ScreenArSurfaceKind.Curved
                    ? SceneStabilityTracker.BuildLockedSignatures(
                        frameSnapshot.BgraPixels,
                        frameSnapshot.Width,
                        frameSnapshot.Height,
                        frameSnapshot.Stride,
                        surface.Blocks)
                    : Array.Empty<SceneStabilityTracker.LockedSignature>();

                FrameSnapshot? planeFrame = surface.Kind == ScreenArSurfaceKind.Curved
                    ? CopyIntoCachedFrameBytes(frameSnapshot)
                    : null;

                activeSurfaces.Add(new SurfaceFingerprint(
                    surface, surfaceFootprint, rowPattern, columnPattern, brightness, planeFrame, signatures));
            }

            // The flag is recomputed over all tracked surfaces, not only the ones added in this
            // call.
            for (int i = 0; i < activeSurfaces.Count; i++)
                if (activeSurfaces[i].Surface.IsFullScreenMenu) anyFullScreenMenu = true;
        }
        fullScreenMenuCallback(anyFullScreenMenu);
    }

    /// <summary>
    /// Returns the index of the first tracked curved surface, or -1 when none is tracked.
    /// </summary>
    private int FindPlaneSurfaceIndex()
    {
        for (int i = 0; i < activeSurfaces.Count; i++)
            if (activeSurfaces[i].Surface.Kind == ScreenArSurfaceKind.Curved)
                return i;
        return -1;
    }

    /// <summary>
    /// In-place refresh of an existing tracked surface with newly recognized blocks.
    /// Returns <c>false</c> if there is nothing to merge.
    /// </summary>
    private bool MergeIntoSurface(
        int index,
        IReadOnlyList<ScreenSurface> localized,
        FrameSnapshot frameSnapshot)
    {
        var state = activeSurfaces[index];
        // Blocks from every curved surface in the batch are pooled; surfaces of other kinds are
        // ignored here.
        var recoveredBlocks = new List<ScreenTextBlock>(8);
        for (int i = 0; i < localized.Count; i++)
            if (localized[i].Kind == ScreenArSurfaceKind.Curved)
                recoveredBlocks.AddRange(localized[i].Blocks);
        if (recoveredBlocks.Count == 0)
            return false;

        var mergedBlocks = new List<ScreenTextBlock>(state.Surface.Blocks.Count + recoveredBlocks.Count);
        mergedBlocks.AddRange(state.Surface.Blocks);

        for (int j = 0; j < recoveredBlocks.Count; j++)
        {
            var recovered = recoveredBlocks[j];
            // Unset blocks carry no translation and are never merged in; this comparison is
            // case-sensitive, unlike the tier checks in ReportProgress.
            if (string.Equals(recovered.SourceTier, "unset", StringComparison.Ordinal))
                continue;

            int mergeTarget = -1;
            bool collided = false;
            // Only the first existing or already-merged block whose erase bounds overlap decides:
            // an unset one is replaced in place, any other makes the new block be dropped. A block
            // with no overlap is appended and checked against by later recovered blocks, so of two
            // overlapping recovered blocks only the first is kept.
            for (int k = 0; k < mergedBlocks.Count; k++)
            {
                if (!RectsOverlap(mergedBlocks[k].EraseBounds, recovered.EraseBounds))
                    continue;

                if (string.Equals(mergedBlocks[k].SourceTier, "unset", StringComparison.Ordinal))
                    mergeTarget = k;
                else
                    collided = true;
                break;
            }

            if (mergeTarget >= 0)
                mergedBlocks[mergeTarget] = recovered;
            else if (!collided)
                mergedBlocks.Add(recovered);
        }

        var surface = state.Surface.WithBlocks(mergedBlocks);
        // The footprint is rebuilt from the merged blocks rather than the plane quad, and
        // brightness and signatures are remeasured over the new blocks; row and column patterns
        // and the stored frame are not recomputed here.
        var footprint = FormatSurfaceList(mergedBlocks);
        double brightness = SceneStabilityTracker.MeanLumaInRect(
            frameSnapshot.BgraPixels,
            frameSnapshot.Width,
            frameSnapshot.Height,
            frameSnapshot.Stride,
            footprint);
        var signatures = SceneStabilityTracker.BuildLockedSignatures(
            frameSnapshot.BgraPixels,
            frameSnapshot.Width,
            frameSnapshot.Height,
            frameSnapshot.Stride,
            mergedBlocks);

        activeSurfaces[index] = state.WithUpdate(surface, brightness, signatures, footprint);
        return true;
    }
}
