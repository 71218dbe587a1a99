/*
 * Runs one captured frame through the subtitle path. A menu guard may drain and skip the frame.
 * Otherwise the subtitle region is cropped, or taken as already cropped, and fingerprinted by its
 * ink signature. The result is then read from the OCR cache or recognized, optionally after
 * merging several similar frames. Recognized text is filtered and then either deduplicated line by
 * line in rolling mode or stripped of leading speaker tags. The outcome (text, empty string or
 * suppression marker) is cached by ink hash together with its box, and non-empty text goes through
 * a stabilizer before a stable event is published with latency figures. Fields such as
 * stableSince, holdSeconds, lastFrame and the multi-frame buffer carry over between calls, so each
 * frame's handling depends on the ones before it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Text;
using PS5Translator.Core.Vision;
using ScreenTranslation;
using Support;
using SubtitleFilter = App.SubtitleFilter;

namespace PronounGuides;

public sealed partial class SubtitlePipeline
{
    /// <summary>缓存里表示“本帧无新字幕行”的标记串。</summary>
    private static readonly string SuppressedTextMarker = HashHelper.LookupString(3335, 83885, 15, -477365521);

    /// <summary>
    /// 处理一帧：菜单守卫 → 裁出字幕区 → 按签名查缓存 → OCR（可多帧合成）→ 过滤与说话人拆分 → 发布稳定字幕。
    /// </summary>
    private async Task ProcessFrameAsync(FrameSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Paused or guard-active states, and snapshots with no pixels or a non-positive size, are
        // dropped before any state changes.
        if (paused || guardActive || snapshot?.BgraPixels == null || snapshot.Width <= 0 || snapshot.Height <= 0)
            return;

        // Interlocked.Exchange reads and zeroes the counter in one step, so any number of releases
        // signalled since the last frame cause a single detector reset and resource release.
        if (Interlocked.Exchange(ref guardReleasedCount, 0) != 0)
        {
            menuDetector.ResetState();
            ReleaseResources();
        }

        var guardTime = DateTimeOffset.UtcNow;
        if (Options.EnableRealtimeMenuGuard)
        {
            // A full-frame snapshot lets the detector judge its pixels directly. A pre-cropped
            // snapshot holds only the ROI, so that branch asks frameSource instead.
            if (!snapshot.PreCroppedRoi.HasValue)
            {
                // A Close transition means the guard has left a menu, so resources are released
                // before processing goes on.
                if (menuDetector.EvaluateFrame(snapshot, guardTime, false) == MenuGuardTransition.Close)
                    ReleaseResources();

                // If the detector is still locked, a second check that uses live OCR can unlock it
                // within this same frame.
                if (menuDetector.IsMenuLocked)
                {
                    var transition = await menuDetector.EvaluateLiveFrameAsync(
                        snapshot, frameSource, ocrEngine, Options.OcrLanguageTag, guardTime, cancellationToken);
                    if (transition == MenuGuardTransition.Close)
                        ReleaseResources();
                }

                // While a menu stays locked, the frame is never OCR'd: DrainAsync is awaited and
                // processing stops here.
                if (menuDetector.IsMenuLocked)
                {
                    await DrainAsync(cancellationToken);
                    return;
                }
            }
            else if (menuDetector.IsMenuLocked)
            {
                var transition = await menuDetector.EvaluateFrameAsync(frameSource, guardTime, cancellationToken);
                if (transition == MenuGuardTransition.Close)
                    ReleaseResources();

                if (menuDetector.IsMenuLocked)
                {
                    // The snapshot is passed as null here because its pixels cover only the ROI,
                    // not the full frame.
                    transition = await menuDetector.EvaluateLiveFrameAsync(
                        null, frameSource, ocrEngine, Options.OcrLanguageTag, guardTime, cancellationToken);
                    if (transition == MenuGuardTransition.Close)
                        ReleaseResources();
                }

                if (menuDetector.IsMenuLocked)
                {
                    await DrainAsync(cancellationToken);
                    return;
                }
            }
        }

        // A null Filters option falls back to default filter settings for this frame.
        var filters = Options.Filters ?? new SmartOcrFilterOptions();
        UpdateGlitchHold();
        // The threshold is copied on every frame, so a change to the option takes effect on the
        // next frame.
        duplicateFilter.SimilarityThreshold = filters.DeduplicationSimilarity;

        int frameWidth;
        int frameHeight;
        PixelRect roi;
        BgraImage frame;
        // The pre-cropped path uses the pixels as the region itself but keeps the full-frame size
        // and ROI, so filters can place text relative to the whole screen.
        if (snapshot.PreCroppedRoi is { } preCropped && snapshot.FullFrameWidth > 0 && snapshot.FullFrameHeight > 0)
        {
            frameWidth = snapshot.FullFrameWidth;
            frameHeight = snapshot.FullFrameHeight;
            roi = preCropped;
            frame = new BgraImage(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride);
        }
        else
        {
            frameWidth = snapshot.Width;
            frameHeight = snapshot.Height;
            var area = Options.SubtitleRoi;
            // SubtitleRoi is fractional. For example, X=0.1, Y=0.8, Width=0.8, Height=0.15 on a
            // 1920x1080 frame truncates to (192, 864, 1536, 162). Width and height are never below
            // 8 pixels.
            roi = new PixelRect(
                (int)(area.X * snapshot.Width),
                (int)(area.Y * snapshot.Height),
                Math.Max(8, (int)(area.Width * snapshot.Width)),
                Math.Max(8, (int)(area.Height * snapshot.Height)));
            frame = TextImageProcessor.CropRegion(snapshot.BgraPixels, snapshot.Width, snapshot.Height, snapshot.Stride, roi);
        }

        // The signature's hash keys both ocrCache and boxesByHash, and its ink ratio feeds the
        // stroke check below.
        var ink = OcrCache.ComputeSignature(frame.Pixels, frame.Width, frame.Height, frame.Stride);
        var now = DateTimeOffset.UtcNow;
        // No ink means a blank subtitle area. Stored frame, stroke samples, frame state and hold
        // are cleared, and pacing may expire the shown line.
        if (!ink.HasInk)
        {
            Interlocked.Exchange(ref lastFrame, null);
            ClearStrokeSamples();
            ResetFrameState();
            holdSeconds = 0d;
            await ExpirePacingAsync(now, cancellationToken);
            return;
        }

        // The snapshot is kept in lastFrame only while split-header text or typewriter mode is
        // active.
        if (IsSplitHeaderTextActive || IsTypewriterRpgActive)
            Volatile.Write(ref lastFrame, snapshot);

        // A typewriter step means text is still being revealed, so stability is reset and the
        // frame is not recognized.
        if (DetectTypewriterStep(frame, now))
        {
            stableSince = null;
            ClearStrokeSamples();
            return;
        }

        strokeTarget = ink.InkRatio;
        SubtitleNormBoxDto box = null;
        var confidence = 0.92;
        var isMultiFrame = false;
        var multiFrameMs = 0d;

        // With cooldown on and a clear delay of at least 350 ms, a lastBoxAt later than now is
        // reset to MinValue.
        if (filters.SmartOcrCooldown
            && Options.EmptySubtitleClearDelay >= TimeSpan.FromMilliseconds(350d)
            && now < lastBoxAt)
        {
            lastBoxAt = DateTimeOffset.MinValue;
        }

        var extraFrames = 0;
        var ocrElapsedMs = 0d;
        string text;
        // A cache hit skips OCR entirely. ocrElapsedMs then stays 0, so the latency later falls
        // back to holdSeconds.
        if (ocrCache.TryGet(ink.Hash, out var cached, now))
        {
            // The marker means every line of this image was already shown, so the method returns
            // without touching pacing. An empty cached string instead reaches the empty-text path
            // below and expires pacing.
            if (string.Equals(cached, SuppressedTextMarker, StringComparison.Ordinal))
            {
                stableSince = null;
                return;
            }

            text = cached;
            boxesByHash.TryGetValue(ink.Hash, out box);
        }
        else
        {
            // Tolerance is 16% of strokeRatio, clamped to [0.00025, 0.0018]. A strokeRatio of
            // 0.005 gives 0.0008, so an ink ratio of 0.0055 counts as a match. A strokeRatio of
            // 0.02 gives 0.0032, which is clamped to 0.0018.
            var tolerance = Math.Clamp(strokeRatio * 0.16, 0.00025, 0.0018);
            // A frame whose ink matches the stroke ratio returns before OCR and starts
            // holdStartTime if it is not already set.
            if (strokeRatio > 0d && Math.Abs(ink.InkRatio - strokeRatio) <= tolerance)
            {
                Interlocked.Exchange(ref lastFrame, null);
                ClearStrokeSamples();
                awaitingSnapshot = false;
                holdStartTime ??= now;
                return;
            }

            Interlocked.Exchange(ref lastFrame, null);
            if (filters.BruteForceMultiFrameOcr)
            {
                // Extra frames are clamped to 1..3, so 2 to 4 samples are buffered before a merge.
                var extra = Math.Clamp(filters.BruteForceExtraFrames, 1, 3);
                var needed = 1 + extra;
                BgraImage merged = null;
                // imageLock guards recentImages, pendingBytes and lastSampleTime together.
                lock (imageLock)
                {
                    if (recentImages.Count > 0)
                    {
                        var previous = recentImages[recentImages.Count - 1];
                        // Frames of a different size cannot be merged pixel by pixel, so the
                        // buffer restarts with this frame.
                        if (previous.Width != frame.Width || previous.Height != frame.Height)
                        {
                            recentImages.Clear();
                            pendingBytes = 0L;
                        }
                        else
                        {
                            // A frame arriving sooner than BruteForceFrameInterval after the last
                            // sample is dropped without OCR and without being buffered.
                            if (now - lastSampleTime < Options.BruteForceFrameInterval)
                                return;

                            // A frame whose pattern differs from the previous one starts a new
                            // buffer, so different subtitles are not merged.
                            if (!TextImageProcessor.ArePatternsSimilar(previous, frame))
                            {
                                recentImages.Clear();
                                pendingBytes = 0L;
                            }
                        }
                    }

                    // pendingBytes holds the Stopwatch timestamp of the first buffered sample, and
                    // multiFrameMs is measured from it.
                    if (recentImages.Count == 0)
                        pendingBytes = Stopwatch.GetTimestamp();

                    recentImages.Add(frame);
                    lastSampleTime = now;
                    // With extra=2 the method returns on the first and second samples and merges
                    // on the third.
                    if (recentImages.Count < needed)
                        return;

                    // The darkest value at each pixel is kept across the buffered frames. The
                    // buffer is then cleared so the next merge starts from scratch.
                    merged = TextImageProcessor.MergeDarkestPixels(recentImages);
                    multiFrameMs = pendingBytes <= 0L
                        ? 0d
                        : Stopwatch.GetElapsedTime(pendingBytes).TotalMilliseconds;
                    recentImages.Clear();
                    pendingBytes = 0L;
                }

                frame = merged;
                extraFrames = extra;
                isMultiFrame = true;
            }
            else
            {
                ClearStrokeSamples();
            }

            var ocrStartTicks = Stopwatch.GetTimestamp();
            // Frames under 64 pixels tall are OCR'd at double size. The flag is passed on to
            // ProcessOcrFrame and BuildFilteredSubtitle.
            var isSmallFrame = frame.Height < 64;
            var ocrImage = isSmallFrame
                ? TextImageProcessor.DoubleSize(frame.Pixels, frame.Width, frame.Height, frame.Stride)
                : frame;
            var ocrOutput = await ocrEngine.RecognizeText(
                ocrImage.Pixels, ocrImage.Width, ocrImage.Height, ocrImage.Stride, Options.OcrLanguageTag, cancellationToken)
                ?? OcrResult.Empty(ocrEngine.Name);
            // An engine confidence of 0 or below is replaced by 0.9.
            confidence = ocrOutput.AverageConfidence > 0d ? ocrOutput.AverageConfidence : 0.9;

            // ProcessOcrFrame and the re-recognition below run only when LayoutMode has its
            // default value.
            if (filters.LayoutMode == default)
            {
                var wasStandard = resolvedLayout == ResolvedSessionLayout.Standard;
                var visionWasActive = IsSplitHeaderVisionActive;
                ProcessOcrFrame(ocrOutput, frame, isSmallFrame);
                // If the layout stays Standard and the engine has an overlay, frames at least 240
                // wide are recognized again at full size with the overlay shown. That second
                // result replaces the first only when it turns on split-header vision.
                if (wasStandard && resolvedLayout == ResolvedSessionLayout.Standard
                    && ocrEngine is ICoverOverlay overlay && frame.Width >= 240)
                {
                    overlay.SetVisible(true);
                    var fullOutput = await ocrEngine.RecognizeText(
                        frame.Pixels, frame.Width, frame.Height, frame.Stride, Options.OcrLanguageTag, cancellationToken)
                        ?? OcrResult.Empty(ocrEngine.Name);
                    ProcessOcrFrame(fullOutput, frame, false);
                    UpdateGlitchHold();
                    if (IsSplitHeaderVisionActive)
                    {
                        ocrOutput = fullOutput;
                        isSmallFrame = false;
                        confidence = ocrOutput.AverageConfidence > 0d ? ocrOutput.AverageConfidence : 0.9;
                    }
                }
                else if (!visionWasActive && IsSplitHeaderVisionActive && ocrEngine is ICoverOverlay)
                {
                    ocrOutput = await ocrEngine.RecognizeText(
                        frame.Pixels, frame.Width, frame.Height, frame.Stride, Options.OcrLanguageTag, cancellationToken)
                        ?? OcrResult.Empty(ocrEngine.Name);
                    isSmallFrame = false;
                    confidence = ocrOutput.AverageConfidence > 0d ? ocrOutput.AverageConfidence : 0.9;
                }
            }

            var splitHeaderText = IsSplitHeaderTextActive;
            // Split-header vision adds a 30 ms soft-glitch hold to the stabilizer, and the hold is
            // zero otherwise.
            stabilizer.SoftGlitchExtraHold = IsSplitHeaderVisionActive
                ? TimeSpan.FromMilliseconds(30d)
                : TimeSpan.Zero;

            // The two branches below mirror each other. The plain path cleans dialogue text, while
            // the split-header path filters with known speakers and extracts the speaker.
            if (!splitHeaderText)
            {
                var filtered = SubtitleFilter.BuildFilteredSubtitle(
                    ocrOutput, frame, roi, frameWidth, frameHeight, isSmallFrame, filters, false, null);
                // A rejected or blank result caches an empty string. Later frames with the same
                // ink hash then skip OCR and take the empty-text path.
                if (filtered.RejectionReason != null || string.IsNullOrWhiteSpace(filtered.FilteredText))
                {
                    text = null;
                    ocrCache.Put(ink.Hash, string.Empty, now);
                    CacheNormBox(ink.Hash, null);
                }
                else
                {
                    box = filtered.Box;
                    var cleaned = SpeakerParser.CleanDialogueText(filtered.FilteredText);
                    var lines = filtered.FilteredText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // In rolling mode, multi-line subtitles scroll, so only lines shortDeduper has
                    // not passed before are joined and cleaned.
                    if (Options.EnableRollingSubtitleMode && lines.Length > 1)
                    {
                        if (cleaned == null)
                        {
                            text = null;
                            ocrCache.Put(ink.Hash, string.Empty, now);
                            CacheNormBox(ink.Hash, null);
                        }
                        else
                        {
                            var freshLines = shortDeduper.FilterNew(lines);
                            // If no line is new, the marker is cached, so later frames with this
                            // hash return early at the cache check.
                            if (freshLines.Count == 0)
                            {
                                ocrCache.Put(ink.Hash, SuppressedTextMarker, now);
                                CacheNormBox(ink.Hash, null);
                                stableSince = null;
                                return;
                            }

                            text = SpeakerParser.CleanDialogueText(string.Join(' ', freshLines));
                            if (filters.IgnoreInterjectionsAndSfx && SubtitleFilter.IsInterjectionOnly(text))
                                text = null;

                            // An interjection-only result caches the marker rather than an empty
                            // string, so it is silently skipped instead of expiring pacing.
                            ocrCache.Put(ink.Hash, text ?? SuppressedTextMarker, now);
                            CacheNormBox(ink.Hash, text == null ? null : box);
                        }
                    }
                    else
                    {
                        if (cleaned != null && lines.Length > 1)
                        {
                            // If every line is a leading speaker tag, nothing is shown. Otherwise
                            // the leading tags are dropped: three lines with one tag leave
                            // lines[1..], which are re-cleaned.
                            var tagCount = CountLeadingSpeakerTags(lines);
                            if (tagCount == lines.Length)
                            {
                                ocrCache.Put(ink.Hash, SuppressedTextMarker, now);
                                CacheNormBox(ink.Hash, null);
                                stableSince = null;
                                return;
                            }

                            if (tagCount > 0)
                            {
                                lines = lines[tagCount..];
                                cleaned = SpeakerParser.CleanDialogueText(string.Join('\n', lines));
                            }
                        }

                        if (filters.IgnoreInterjectionsAndSfx && SubtitleFilter.IsInterjectionOnly(cleaned))
                            cleaned = null;

                        text = cleaned;
                        // Variant names are recorded only for non-blank text, using the lines
                        // after any tags were removed.
                        if (!string.IsNullOrWhiteSpace(text))
                            CacheVariantNames(text, lines);

                        // A null result is cached as an empty string, so repeat frames lead to
                        // pacing expiry.
                        ocrCache.Put(ink.Hash, text ?? string.Empty, now);
                        CacheNormBox(ink.Hash, text == null ? null : box);
                    }
                }
            }
            else
            {
                var speakers = GetKnownSpeakers();
                var filtered = SubtitleFilter.BuildFilteredSubtitle(
                    ocrOutput, frame, roi, frameWidth, frameHeight, isSmallFrame, filters, true, speakers);
                if (filtered.RejectionReason != null || string.IsNullOrWhiteSpace(filtered.FilteredText))
                {
                    text = null;
                    ocrCache.Put(ink.Hash, string.Empty, now);
                    CacheNormBox(ink.Hash, null);
                }
                else
                {
                    box = filtered.Box;
                    // The extracted text also passes through ResolveSpeakerName with the same
                    // known-speaker list before any line handling.
                    var extracted = ResolveSpeakerName(SpeakerParser.ExtractSpeaker(filtered.FilteredText, speakers), speakers);
                    var lines = filtered.FilteredText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (Options.EnableRollingSubtitleMode && lines.Length > 1)
                    {
                        if (extracted == null)
                        {
                            text = null;
                            ocrCache.Put(ink.Hash, string.Empty, now);
                            CacheNormBox(ink.Hash, null);
                        }
                        else
                        {
                            var freshLines = shortDeduper.FilterNew(lines);
                            if (freshLines.Count == 0)
                            {
                                ocrCache.Put(ink.Hash, SuppressedTextMarker, now);
                                CacheNormBox(ink.Hash, null);
                                stableSince = null;
                                return;
                            }

                            // Rolling mode re-extracts from the new lines only, joined with
                            // spaces.
                            text = SpeakerParser.ExtractSpeaker(string.Join(' ', freshLines), speakers);
                            if (filters.IgnoreInterjectionsAndSfx && SubtitleFilter.IsInterjectionOnly(text))
                                text = null;

                            ocrCache.Put(ink.Hash, text ?? SuppressedTextMarker, now);
                            CacheNormBox(ink.Hash, text == null ? null : box);
                        }
                    }
                    else
                    {
                        if (extracted != null && lines.Length > 1)
                        {
                            var tagCount = CountLeadingSpeakerTags(lines);
                            if (tagCount == lines.Length)
                            {
                                ocrCache.Put(ink.Hash, SuppressedTextMarker, now);
                                CacheNormBox(ink.Hash, null);
                                stableSince = null;
                                return;
                            }

                            if (tagCount > 0)
                            {
                                lines = lines[tagCount..];
                                // Once leading tags are dropped, the speaker is extracted again
                                // from the remaining lines joined by newlines.
                                extracted = SpeakerParser.ExtractSpeaker(string.Join('\n', lines), speakers);
                            }
                        }

                        if (filters.IgnoreInterjectionsAndSfx && SubtitleFilter.IsInterjectionOnly(extracted))
                            extracted = null;

                        text = extracted;
                        if (!string.IsNullOrWhiteSpace(text))
                            CacheVariantNames(text, lines);

                        ocrCache.Put(ink.Hash, text ?? string.Empty, now);
                        CacheNormBox(ink.Hash, text == null ? null : box);
                    }
                }
            }

            // The elapsed time runs from before recognition and therefore also includes filtering
            // and caching.
            ocrElapsedMs = Stopwatch.GetElapsedTime(ocrStartTicks).TotalMilliseconds;
        }

        // Blank text, whether from OCR or from a cached empty string, clears the hold and lets
        // pacing expire the shown line.
        if (string.IsNullOrWhiteSpace(text))
        {
            holdSeconds = 0d;
            await ExpirePacingAsync(now, cancellationToken);
            return;
        }

        // Only a fresh OCR updates holdSeconds, which stores milliseconds. Cache hits reuse the
        // last value as their latency.
        if (ocrElapsedMs > 0d)
            holdSeconds = ocrElapsedMs;

        stableSince = null;
        boxVisible = false;
        HandleRecognizedText(text, box, now);

        // After text is recognized, the guard is updated while unlocked. Full frames are evaluated
        // directly, and pre-cropped ones go through frameSource unless MenuGuard.IsMenuText
        // matches the text.
        if (Options.EnableRealtimeMenuGuard && !menuDetector.IsMenuLocked)
        {
            if (!snapshot.PreCroppedRoi.HasValue)
                menuDetector.EvaluateFrame(snapshot, now, true);
            else if (!MenuGuard.IsMenuText(text))
                await menuDetector.ProcessFrameAsync(frameSource, now, cancellationToken);
        }

        // Typewriter mode passes holdStartTime to its own stabilizer. Otherwise confidence and the
        // multi-frame flag go to the main stabilizer. A null result means the text is not stable
        // yet.
        var stableEvent = IsTypewriterRpgActive
            ? typewriterStabilizer.Process(text, now, box, holdStartTime)
            : stabilizer.Observe(text, confidence, now, box, isMultiFrame);
        if (stableEvent == null)
            return;

        // Latency is this frame's OCR time, or the stored hold on a cache hit. It is then cleared
        // so the next event does not reuse it.
        var latencyMs = ocrElapsedMs > 0d ? ocrElapsedMs : holdSeconds;
        holdSeconds = 0d;
        var measurement = new PacingMeasurement(latencyMs, multiFrameMs, extraFrames);
        // The snapshot is published only for full frames. Pre-cropped snapshots pass null.
        await PublishEventAsync(
            stableEvent,
            now,
            measurement,
            cancellationToken,
            snapshot.PreCroppedRoi.HasValue ? null : snapshot);
    }
}
