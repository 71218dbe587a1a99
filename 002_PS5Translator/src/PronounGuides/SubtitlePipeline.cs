/*
 * Decides which subtitle layout a capture session uses and moves between layouts as OCR frames
 * arrive. ProcessOcrFrame classifies each frame into a probe signal and sends it to a handler
 * chosen by the current resolvedLayout. Standard acts as the probing state, and each other layout
 * has its own handler. The handlers keep counters and last-seen text in shared fields and switch
 * layout through ClearSession, AbortSession or CommitSession. Every switch resets the OCR cache,
 * duplicate filter, last frame and layout fields, then reapplies the glitch hold and reports a
 * status string. StopSession clears the per-session caches and pacing state.
 */
using System.Threading;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Core.Vision;
using Support;

namespace PronounGuides;

public sealed partial class SubtitlePipeline : IAsyncDisposable
{
    public void StopSession()
    {
        // Pacing, caches, stroke samples and hold time are cleared before the layout branch, so
        // both branches and the final pacing update start from an empty session.
        ResetPacingState();
        Interlocked.Exchange(ref lastFrame, null);
        ocrCache.Clear();
        duplicateFilter.Reset();
        ClearStrokeSamples();
        holdSeconds = 0d;
        pacingOverride = null;
        // A null Filters object counts as Bottom mode, which takes the full ResetSessionState
        // path. Any other mode keeps its session state and only refreshes the glitch hold and
        // overlay.
        if ((Options.Filters?.LayoutMode ?? SubtitleLayoutMode.Bottom) == SubtitleLayoutMode.Bottom)
        {
            ResetSessionState();
        }
        else
        {
            UpdateGlitchHold();
        }

        TryUpdatePacingMode(out _);
    }

    private void UpdateGlitchHold()
    {
        // One flag sets both the extra 30 ms soft-glitch hold and the cover overlay's visibility,
        // so the two stay in step. When the flag is false, the hold is zero and the overlay is
        // hidden.
        bool active = IsSplitHeaderVisionActive;
        stabilizer.SoftGlitchExtraHold = active ? TimeSpan.FromMilliseconds(30d) : TimeSpan.Zero;
        if (ocrEngine is ICoverOverlay overlay)
        {
            overlay.SetVisible(active);
        }
    }

    private void ProcessOcrFrame(OcrResult ocr, BgraImage image, bool isUpscaled)
    {
        // The frame is classified before the switch, so every layout handler receives the same
        // signal. An unrecognised layout value drops the frame.
        SubtitleLayoutProbeSignal signal = SubtitleFilter.ClassifySubtitleLayout(ocr, image, isUpscaled);
        switch (resolvedLayout)
        {
            case ResolvedSessionLayout.Standard:
                ApplyProbeSignal(signal);
                return;
            case ResolvedSessionLayout.Alternate:
                ApplyStackedLayout(ocr, signal);
                return;
            case ResolvedSessionLayout.Wide:
                ApplyInlineLayout(ocr, signal);
                return;
            case ResolvedSessionLayout.WideAlternate:
                ApplyVisionLayout(ocr, image, isUpscaled, signal);
                return;
            default:
                return;
        }
    }

    private void ApplyProbeSignal(SubtitleLayoutProbeSignal signal)
    {
        // Overflow, Fits and Clipped each switch layout on the first frame. Collision switches
        // only on its second occurrence.
        if (signal == SubtitleLayoutProbeSignal.Overflow)
        {
            resolvedLayout = ResolvedSessionLayout.Alternate;
            ResetLayoutFields();
            UpdateGlitchHold();
            onStatus?.Invoke(HashHelper.LookupString(3326, 83347, 60, -1102310243));
            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Fits)
        {
            resolvedLayout = ResolvedSessionLayout.WideAlternate;
            ResetLayoutFields();
            UpdateGlitchHold();
            onStatus?.Invoke(HashHelper.LookupString(3327, 83407, 82, -1203320835));
            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Clipped)
        {
            resolvedLayout = ResolvedSessionLayout.Wide;
            ResetLayoutFields();
            UpdateGlitchHold();
            onStatus?.Invoke(HashHelper.LookupString(3325, 83286, 61, -1720911215));
            return;
        }

        // The streak is reset only by a signal that matches none of these four, so Collision
        // frames need not be back to back. For example, Collision, Fits's switch aside, any
        // unlisted signal in between sets the streak back to zero.
        if (signal == SubtitleLayoutProbeSignal.Collision)
        {
            bSignalStreak++;
            if (bSignalStreak >= 2)
            {
                resolvedLayout = ResolvedSessionLayout.Wide;
                ResetLayoutFields();
                UpdateGlitchHold();
                onStatus?.Invoke(HashHelper.LookupString(3325, 83286, 61, -1720911215));
            }

            return;
        }

        bSignalStreak = 0;
    }

    private void ApplyStackedLayout(OcrResult ocr, SubtitleLayoutProbeSignal signal)
    {
        // Overflow zeroes both text trackers, so the counts for the Fits and Clipped branches
        // start over.
        if (signal == SubtitleLayoutProbeSignal.Overflow)
        {
            firstLineCount = 0;
            firstLineText = string.Empty;
            bodyLineCount = 0;
            bodyText = string.Empty;
            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Fits)
        {
            string? topLine = FindTopLineText(ocr);
            // If the top line is a recognised speaker, the switch waits until two dissimilar texts
            // have been seen. Without a speaker, it commits at once.
            if (!string.IsNullOrWhiteSpace(topLine) && IsValidSubtitle(topLine))
            {
                if (TrackRepeatedText(ocr.FullText, ref bodyText, ref bodyLineCount, 2))
                {
                    CommitSession();
                }

                return;
            }

            CommitSession();
            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Clipped)
        {
            bool hasMenuLine = ocr.Lines.Any(MatchesMenuText);
            string? topLine = FindTopLineText(ocr);
            bool hasSpeakerLine = !string.IsNullOrWhiteSpace(topLine) && IsValidSubtitle(topLine);
            // The non-short-circuit OR still evaluates both operands. The session aborts if the
            // frame has neither a menu line nor a speaker line.
            if (!(hasMenuLine | hasSpeakerLine))
            {
                AbortSession();
                return;
            }

            if (TrackRepeatedText(ocr.FullText, ref firstLineText, ref firstLineCount, 2))
            {
                AbortSession();
            }
        }
    }

    private void ApplyInlineLayout(OcrResult ocr, SubtitleLayoutProbeSignal signal)
    {
        if (signal == SubtitleLayoutProbeSignal.Overflow)
        {
            bodyLineCount = 0;
            bodyText = string.Empty;
            // The body tracker is cleared first. ShouldAcceptText then counts consecutive frames
            // that have no allowed colon-speaker, and ClearSession runs on the second such frame.
            if (ShouldAcceptText(ocr))
            {
                ClearSession();
            }

            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Fits)
        {
            bodyOffset = 0;
            if (TrackRepeatedText(ocr.FullText, ref bodyText, ref bodyLineCount, 2))
            {
                CommitSession();
            }

            return;
        }

        // Collision and Clipped reset the body tracker and the miss counter. Any other unlisted
        // signal leaves them unchanged.
        bool supportsInline = signal is SubtitleLayoutProbeSignal.Collision or SubtitleLayoutProbeSignal.Clipped;
        if (supportsInline)
        {
            bodyOffset = 0;
            bodyLineCount = 0;
            bodyText = string.Empty;
        }
    }

    private void ApplyVisionLayout(OcrResult ocr, BgraImage image, bool isUpscaled, SubtitleLayoutProbeSignal signal)
    {
        if (signal == SubtitleLayoutProbeSignal.Fits)
        {
            bodyOffset = 0;
            visionCount = 0;
            visionText = string.Empty;
            // Band analysis reads image pixels, so upscaled OCR bounds are first mapped to halved
            // coordinates that match the image.
            IReadOnlyList<OcrLine> lines = isUpscaled
                ? InflateLines(ocr.Lines, image.Width, image.Height)
                : ocr.Lines;
            var bands = TextImageProcessor.AnalyzeTextBands(image.Pixels, image.Width, image.Height, image.Stride, lines);
            // When the first band flag is set, the footer tracker restarts. A frame with an
            // alternate menu line keeps the layout. Otherwise the second flag together with at
            // least one OCR line aborts the session.
            if (bands.Item1)
            {
                footerLineCount = 0;
                footerText = string.Empty;
                if (ocr.Lines.Any(MatchesMenuTextAlt))
                {
                    return;
                }

                if (bands.Item2 && ocr.Lines.Count > 0)
                {
                    AbortSession();
                }

                return;
            }

            string text = ocr.FullText?.Trim() ?? string.Empty;
            // Texts shorter than 4 characters after trimming are not counted. The session aborts
            // once two dissimilar footer texts have been counted.
            if (text.Length >= 4 && TrackRepeatedText(text, ref footerText, ref footerLineCount, 2))
            {
                AbortSession();
            }

            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Overflow)
        {
            footerLineCount = 0;
            footerText = string.Empty;
            visionCount = 0;
            if (ShouldAcceptText(ocr))
            {
                ClearSession();
            }

            return;
        }

        if (signal == SubtitleLayoutProbeSignal.Clipped)
        {
            string? topLine = FindTopLineText(ocr);
            // Abort is considered only when the top line is missing or not allowed, and it needs
            // two dissimilar texts.
            bool allowed = !string.IsNullOrWhiteSpace(topLine) && IsAllowedText(topLine);
            if (!allowed && TrackRepeatedText(ocr.FullText, ref visionText, ref visionCount, 2))
            {
                AbortSession();
            }
        }
    }

    private bool ShouldAcceptText(OcrResult ocr)
    {
        // A found allowed speaker resets the miss counter and refuses. Otherwise, with bodyOffset
        // at 0, the first miss gives 1 (false) and the second gives 2 (true).
        string? word = FindLeadingWord(ocr);
        if (!string.IsNullOrWhiteSpace(word) && IsAllowedText(word))
        {
            bodyOffset = 0;
            return false;
        }

        bodyOffset++;
        return bodyOffset >= 2;
    }

    /// <summary>
    /// This method counts changes of text, not repeats. Blank input returns false without counting.
    /// Text similar to lastText (by the three thresholds) returns false and leaves both values
    /// unchanged. With threshold 2, "Hi", "Hi", "Bye" gives counts 1, 1, 2 and returns true on
    /// "Bye".
    /// </summary>
    private static bool TrackRepeatedText(string rawText, ref string lastText, ref int count, int threshold)
    {
        string text = rawText?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return false;
        }

        if (lastText.Length > 0 && DuplicateTextFilter.AreSimilar(lastText, text, 0.86, 0.85, 0.72))
        {
            return false;
        }

        lastText = text;
        count = count + 1;
        return count >= threshold;
    }

    private static List<OcrLine> InflateLines(IReadOnlyList<OcrLine> lines, int width, int height)
    {
        var result = new List<OcrLine>(lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            OcrLine line = lines[i];
            PixelRect bounds = line.Bounds;
            // Each bound is halved, with floor for the origin and ceiling for the size, then
            // clamped so the rectangle stays inside the image. For example, (101, 50, 31, 9) in a
            // 640x360 image gives (50, 25, 16, 5).
            int x = Math.Clamp((int)Math.Floor(bounds.X * 0.5), 0, Math.Max(0, width - 1));
            int y = Math.Clamp((int)Math.Floor(bounds.Y * 0.5), 0, Math.Max(0, height - 1));
            int w = Math.Clamp((int)Math.Ceiling(bounds.Width * 0.5), 0, Math.Max(0, width - x));
            int h = Math.Clamp((int)Math.Ceiling(bounds.Height * 0.5), 0, Math.Max(0, height - y));
            // Text and words are kept. The fourth argument is set to 1 and the last to null.
            result.Add(new OcrLine(line.Text, new PixelRect(x, y, w, h), line.Words, 1d, null));
        }

        return result;
    }

    /// <summary>
    /// Every transition empties the OCR cache, duplicate filter and last frame before changing the
    /// layout, so frames from the old layout do not carry over. Only this transition also clears
    /// speakerClusters, under sessionLock.
    /// </summary>
    private void ClearSession()
    {
        ocrCache.Clear();
        duplicateFilter.Reset();
        Interlocked.Exchange(ref lastFrame, null);
        resolvedLayout = ResolvedSessionLayout.Alternate;
        ResetLayoutFields();
        lock (sessionLock)
        {
            speakerClusters.Clear();
        }

        if (ocrEngine is ICoverOverlay overlay)
        {
            overlay.Refresh();
        }

        UpdateGlitchHold();
        onStatus?.Invoke(HashHelper.LookupString(3328, 83489, 60, -589715967));
    }

    /// <summary>
    /// Same reset sequence as ClearSession, but it targets Wide, keeps speakerClusters, and reports
    /// a different status string.
    /// </summary>
    private void AbortSession()
    {
        ocrCache.Clear();
        duplicateFilter.Reset();
        Interlocked.Exchange(ref lastFrame, null);
        resolvedLayout = ResolvedSessionLayout.Wide;
        ResetLayoutFields();
        if (ocrEngine is ICoverOverlay overlay)
        {
            overlay.Refresh();
        }

        UpdateGlitchHold();
        onStatus?.Invoke(HashHelper.LookupString(3329, 83549, 61, -400379));
    }

    /// <summary>
    /// Same reset sequence, targeting WideAlternate. Each transition helper refreshes the overlay
    /// before UpdateGlitchHold, so the overlay's visibility follows the new layout.
    /// </summary>
    private void CommitSession()
    {
        ocrCache.Clear();
        duplicateFilter.Reset();
        Interlocked.Exchange(ref lastFrame, null);
        resolvedLayout = ResolvedSessionLayout.WideAlternate;
        ResetLayoutFields();
        if (ocrEngine is ICoverOverlay overlay)
        {
            overlay.Refresh();
        }

        UpdateGlitchHold();
        onStatus?.Invoke(HashHelper.LookupString(3330, 83610, 82, -1499782325));
    }

    private static string? FindTopLineText(OcrResult ocr)
    {
        // Chooses the non-blank, non-separator line with the smallest Y. On a tie, the earlier
        // line wins because the comparison is strict.
        OcrLine? top = null;
        foreach (OcrLine line in ocr.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            if (SpeakerParser.IsSeparatorLine(line.Text))
            {
                continue;
            }

            if (top is null || line.Bounds.Y < top.Bounds.Y)
            {
                top = line;
            }
        }

        if (top is null)
        {
            return null;
        }

        // Returns null when normalization yields only whitespace, so callers can treat that the
        // same as no line.
        string speaker = SpeakerParser.NormalizeSpeaker(top.Text);
        return string.IsNullOrWhiteSpace(speaker) ? null : speaker;
    }

    private static string? FindLeadingWord(OcrResult ocr)
    {
        // Lines are scanned in OCR order, not by position. The first "speaker: dialogue" line wins
        // if its speaker has at least 2 characters and starts uppercase, and its dialogue contains
        // a letter.
        foreach (OcrLine line in ocr.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            if (SpeakerParser.TryParseColonLine(line.Text, out string speaker, out string dialogue)
                && speaker.Length >= 2
                && char.IsUpper(speaker[0])
                && dialogue.Any(char.IsLetter))
            {
                return speaker;
            }
        }

        return null;
    }

    private bool IsValidSubtitle(string text)
    {
        // Static game lookups are checked first. The session's known-speaker list is consulted
        // only when it is non-empty.
        if (GameLookup.IsKnownSpeaker(text) || SpeakerParser.IsRoleSpeaker(text))
        {
            return true;
        }

        IReadOnlyCollection<string> knownSpeakers = GetKnownSpeakers();
        if (knownSpeakers != null && knownSpeakers.Count > 0)
        {
            return SpeakerParser.TryMatchKnownSpeaker(text, knownSpeakers, out _);
        }

        return false;
    }

    private bool IsAllowedText(string text)
    {
        IReadOnlyCollection<string> knownSpeakers = GetKnownSpeakers();
        if (knownSpeakers != null && knownSpeakers.Count > 0 && SpeakerParser.TryMatchKnownSpeaker(text, knownSpeakers, out _))
        {
            return true;
        }

        // The game-context match applies only when the current game id is not in the ignored-title
        // catalog.
        if (!KnownGameCatalog.IsIgnoredTitle(Options.GameId) && GameLookup.MatchesGameContext(Options.GameId, text))
        {
            return true;
        }

        return false;
    }
}
