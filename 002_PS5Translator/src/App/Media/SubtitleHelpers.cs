/*
 * Static helpers for the subtitle and OCR pipeline. They cover mode checks, where modes 1 and 3
 * are the target modes, and gating on whether a frame source or Remote Play session can be used.
 * They also clean subtitle text, format latency summaries, do the rectangle maths that maps a
 * subtitle region into an OCR crop, and merge OCR lines into paragraphs. Finally they build filter
 * options and session reset flags. Every user-visible string comes from HashHelper.LookupString.
 * Several methods run a loop in which HashHelper.ComputeHash turns a state value into a case
 * number, and any unmatched number throws. The class holds no state, so every call is independent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using RemotePlay.Sessions;
using Support;

namespace App.Media
{
    /// <summary>
    /// Holds only static methods and no fields, so callers never create an instance.
    /// </summary>
    public sealed class SubtitleHelpers
    {
        public static bool IsTargetModeWide(int mode)
        {
            bool result;
            // The unsigned cast folds a range check into one comparison: mode 3 gives 0 and mode 4
            // gives 1, both of which pass. Mode 2 gives (uint)-1, a huge value, so it fails. The
            // result is true for modes 1, 3 and 4.
            if (mode == 1 || (uint)(mode - 3) <= 1u)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// This narrower test than IsTargetModeWide accepts only modes 1 and 3. Most other helpers
        /// here gate on it.
        /// </summary>
        public static bool IsTargetMode(int mode)
        {
            bool result;
            if (mode == 1 || mode == 3)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// A source that is null or not running is never usable, whatever the mode.
        /// </summary>
        public static bool IsSessionUsable(int mode, IFrameSource source, bool requireNameMatch, string expectedName = null, string actualName = null)
        {
            if (source == null || !source.IsRunning)
            {
                return false;
            }
            // Mode 1 needs requireNameMatch to be set. The names are compared only when both are
            // non-blank, so a blank name on either side counts as a match. Example: "A" vs "a"
            // passes because case is ignored, and "A" vs "B" fails.
            if (mode == 1)
            {
                if (!requireNameMatch)
                {
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(expectedName) && !string.IsNullOrWhiteSpace(actualName)
                    && !string.Equals(expectedName, actualName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return true;
            }
            // Mode 3 is usable only when the source is a RemotePlaySession that is not the
            // headless TV companion and has not hit a fatal disconnect. Any other source type
            // returns false.
            if (mode == 3)
            {
                RemotePlaySession session = source as RemotePlaySession;
                if (session != null && !session.IsHeadlessTvCompanion)
                {
                    return !session.IsFatalDisconnected;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsSessionUsable, this also needs the feature to be enabled and the mode to be a
        /// target mode before the per-mode checks run.
        /// </summary>
        public static bool IsPlaybackActive(int mode, bool enabled, IFrameSource source, bool allowDirect)
        {
            if (source == null || !source.IsRunning)
            {
                return false;
            }
            if (!enabled || !IsTargetMode(mode))
            {
                return false;
            }
            if (mode == 3)
            {
                RemotePlaySession session = source as RemotePlaySession;
                if (session != null && !session.IsHeadlessTvCompanion)
                {
                    return !session.IsFatalDisconnected;
                }
                return false;
            }
            // The non-short-circuit & just yields true when mode is 1 and allowDirect is set. Mode
            // 3 has already returned above.
            return mode == 1 & allowDirect;
        }

        /// <summary>
        /// Delegates entirely to ModeParser.IsEnabled, passing the four flags in order.
        /// </summary>
        public static bool ShouldPromptAction(bool first, bool second, bool third = false, bool fourth = false)
        {
            return ModeParser.IsEnabled(first, second, third, fourth);
        }

        /// <summary>
        /// Mode 4 or a forced flag always selects the fallback. Otherwise the decision goes to
        /// ShouldPromptAction, where the third flag is true only for mode 2.
        /// </summary>
        public static bool ShouldUseFallback(int mode, bool forced, bool first, bool second, bool extra = false)
        {
            if (mode == 4 | forced)
            {
                return true;
            }
            return ShouldPromptAction(first, second, mode == 2, extra);
        }

        /// <summary>
        /// Mode 4 or forced short-circuits to true. Otherwise the flag is parsed from value through
        /// ModeParser.ResolveFlag, with false as its default.
        /// </summary>
        public static bool IsNamedMatch(int mode, bool forced, string value = null)
        {
            if (mode == 4 | forced)
            {
                return true;
            }
            return ModeParser.ResolveFlag(value, false);
        }

        /// <summary>
        /// The state loop below returns rawName itself, one of several looked-up strings, or a
        /// looked-up string for blank input. It chooses by case-insensitive substring tests on
        /// rawName.
        /// </summary>
        public static string GetDisplayLabel(string rawName)
        {
            int state = -1312555183;
            while (true)
            {
                switch (HashHelper.ComputeHash(state, -138696975, 6))
                {
                    default:
                        // A dispatch value with no matching case throws a NullReferenceException.
                        throw null;
                    case 0:
                        return HashHelper.LookupString(4930, 111446, 13, -148890679);
                    case 1:
                        return HashHelper.LookupString(4931, 111459, 14, -1373037497);
                    case 2:
                        if (rawName.Contains(HashHelper.LookupString(4932, 111473, 6, -2065598803), StringComparison.OrdinalIgnoreCase))
                        {
                            state = -558257295;
                            continue;
                        }
                        state = -1934055668;
                        continue;
                    case 3:
                        return rawName;
                    case 4:
                        if (rawName.Contains(HashHelper.LookupString(4933, 111479, 17, -1025060869), StringComparison.OrdinalIgnoreCase))
                        {
                            state = 1801718452;
                            continue;
                        }
                        state = 1976199103;
                        continue;
                    case 5:
                        break;
                }
                // Blank or null input gets its own looked-up label here, before any Contains call
                // runs on rawName.
                if (string.IsNullOrWhiteSpace(rawName))
                {
                    return HashHelper.LookupString(4934, 111496, 3, -2097217665);
                }
                state = -2099207421;
            }
        }

        /// <summary>
        /// Null input becomes an empty string. Secrets are redacted before the chain of
        /// case-insensitive replacements runs; the last replacement in the chain is case-sensitive.
        /// </summary>
        public static string NormalizeSubtitleText(string raw)
        {
            string text = SecretRedactor.RedactSecrets(raw ?? string.Empty)
                .Replace(HashHelper.LookupString(4935, 111499, 22, -926698685), HashHelper.LookupString(4936, 111521, 27, -1700334289), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4937, 111548, 17, -23350023), HashHelper.LookupString(4938, 111565, 26, -790411847), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4933, 111479, 17, -1025060869), HashHelper.LookupString(4939, 111591, 18, -162745581), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4940, 111609, 5, -119621085), HashHelper.LookupString(4941, 111614, 16, -1700342417), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4942, 111630, 9, -320314137), HashHelper.LookupString(4943, 111639, 15, -1968801731), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4944, 111654, 10, -1428878507), HashHelper.LookupString(4945, 111664, 14, -1382708615), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4946, 111678, 11, -534809515), HashHelper.LookupString(4947, 111689, 13, -1708196283), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4948, 111702, 13, -1693643329), HashHelper.LookupString(4949, 111715, 22, -1864194321), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4950, 111737, 12, -1740406713), HashHelper.LookupString(4951, 111749, 23, -457973501), StringComparison.OrdinalIgnoreCase)
                .Replace(HashHelper.LookupString(4952, 111772, 5, -1468995689), HashHelper.LookupString(2520, 67623, 5, -1036929197));
            // The capacity matches the 220-character cap applied in the loop below.
            StringBuilder builder = new StringBuilder(Math.Min(text.Length, 220));
            bool lastWasSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Tabs and line breaks become spaces so they collapse with ordinary spaces.
                // Example: "a\t\r\nb" yields "a b".
                if (c == '\t' || c == '\n' || c == '\r')
                {
                    c = ' ';
                }
                if (c == ' ')
                {
                    // Leading spaces are dropped because nothing has been appended yet, and runs
                    // of spaces are kept to one.
                    if (lastWasSpace || builder.Length == 0)
                    {
                        continue;
                    }
                    lastWasSpace = true;
                }
                else
                {
                    lastWasSpace = false;
                }
                builder.Append(c);
                // Once 220 characters are kept, a looked-up suffix is appended and the rest of the
                // text is discarded. The result can therefore run past 220 by the suffix's length.
                if (builder.Length >= 220)
                {
                    builder.Append(HashHelper.LookupString(510, 11654, 3, -1875132993));
                    break;
                }
            }
            // Trim removes the single trailing space that can remain when the text ends in
            // whitespace.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// A brute-force part appears when a step was used or its latency rounds up to at least 0.5
        /// ms. An OCR part appears when OCR latency reaches 0.5 ms. With neither, only LatencyMs
        /// and a suffix are returned.
        /// </summary>
        public static string FormatLogSummary(TranslationLogEntry entry)
        {
            bool hasBruteForce = entry.BruteForceStep > 0 || entry.BruteForceLatencyMs >= 0.5;
            bool hasOcr = entry.OcrLatencyMs >= 0.5;
            if (!hasBruteForce && !hasOcr)
            {
                return entry.LatencyMs.ToString(HashHelper.LookupString(1442, 41021, 2, -1792356713))
                    + HashHelper.LookupString(4953, 111777, 3, -887082693);
            }
            List<string> parts = new List<string>(3);
            if (hasBruteForce)
            {
                // The step is clamped to 1..3 before it is appended to the label, so step 7 prints
                // as 3. A step of zero or less keeps the bare label; that happens when only the
                // latency crossed 0.5 ms.
                string label = entry.BruteForceStep <= 0
                    ? HashHelper.LookupString(4954, 111780, 2, -450648157)
                    : HashHelper.LookupString(4954, 111780, 2, -450648157) + Math.Clamp(entry.BruteForceStep, 1, 3);
                parts.Add(label
                    + HashHelper.LookupString(495, 10991, 1, -706265577)
                    + entry.BruteForceLatencyMs.ToString(HashHelper.LookupString(1442, 41021, 2, -1792356713)));
            }
            if (hasOcr)
            {
                parts.Add(HashHelper.LookupString(4955, 111782, 4, -194303603)
                    + entry.OcrLatencyMs.ToString(HashHelper.LookupString(1442, 41021, 2, -1792356713)));
            }
            // The tier label depends on a case-insensitive comparison of SourceTier with one
            // looked-up value. Any other value, null included, takes the second label.
            string tier = string.Equals(entry.SourceTier, HashHelper.LookupString(1436, 40925, 2, -1586482547), StringComparison.OrdinalIgnoreCase)
                ? HashHelper.LookupString(1338, 39221, 2, -1164855015)
                : HashHelper.LookupString(4956, 111786, 6, -1056844885);
            parts.Add(tier
                + HashHelper.LookupString(495, 10991, 1, -706265577)
                + entry.LatencyMs.ToString(HashHelper.LookupString(1442, 41021, 2, -1792356713)));
            // The result is the total latency, then a separator and the parts joined by a
            // looked-up delimiter, then a closing string. There are at most three parts: brute
            // force, OCR and tier.
            return entry.TotalLatencyMs.ToString(HashHelper.LookupString(1442, 41021, 2, -1792356713))
                + HashHelper.LookupString(4957, 111792, 5, -752285191)
                + string.Join(HashHelper.LookupString(3340, 83994, 3, -922270835), parts)
                + HashHelper.LookupString(700, 21359, 1, -1195987909);
        }

        /// <summary>
        /// Returns one of three looked-up string pairs. Mode 2, mode 3 and every other mode take
        /// separate state paths in the switch below.
        /// </summary>
        public static (string, string) GetHintPair(int mode)
        {
            (string, string) hint = default((string, string));
            int state = -844783457;
            while (true)
            {
                switch (HashHelper.ComputeHash(state, -1165067271, 6))
                {
                    default:
                        throw null;
                    case 0:
                        hint = (HashHelper.LookupString(4958, 111797, 48, -1484246595), HashHelper.LookupString(4959, 111845, 12, -496667703));
                        state = -1801830368;
                        continue;
                    case 1:
                        return hint;
                    case 2:
                        // Only modes 2 and 3 get dedicated states. Every other mode falls through
                        // to the same default state.
                        switch (mode)
                        {
                            case 2:
                                state = -732453169;
                                continue;
                            case 3:
                                state = -1026534377;
                                continue;
                        }
                        state = -1585893044;
                        continue;
                    case 3:
                        hint = (HashHelper.LookupString(4960, 111857, 61, -1585102045), HashHelper.LookupString(4961, 111918, 11, -1443304461));
                        state = -1801830368;
                        continue;
                    case 4:
                        hint = (HashHelper.LookupString(4962, 111929, 64, -65700197), HashHelper.LookupString(4963, 111993, 18, -771443027));
                        state = -1801830368;
                        continue;
                    case 5:
                        break;
                }
                state = 648327300;
            }
        }

        public static string FormatCountSuffix(int count)
        {
            if (count > 0)
            {
                return HashHelper.LookupString(1746, 51443, 1, -872384983) + count + HashHelper.LookupString(4964, 112011, 9, -2107082369);
            }
            return HashHelper.LookupString(4965, 112020, 10, -869775599);
        }

        /// <summary>
        /// The method decides whether other covers at least 80% of region's area, using integer
        /// overlap arithmetic. It also checks region's size against a 320 by 180 minimum and
        /// requires other to have positive width and height.
        /// </summary>
        public static bool IsMostlyOverlapping(PixelRect region, PixelRect other)
        {
            int left = default(int), top = default(int), bottom = default(int), overlapWidth = default(int), overlapHeight = default(int);
            long regionArea;
            int state = -126984954;
            while (true)
            {
                switch (HashHelper.ComputeHash(state, 449745907, 11))
                {
                    default:
                        throw null;
                    case 0:
                        if (region.Width >= 320 && region.Height >= 180)
                        {
                            state = 905093368;
                            continue;
                        }
                        state = -399372861;
                        continue;
                    case 1:
                        return true;
                    case 2:
                        // Areas are multiplied as long so large rectangles cannot overflow int.
                        // Example: a 400x200 region has area 80000. An overlap of 360x200 is
                        // 72000, and 72000*100 = 7,200,000 ≥ 80000*80 = 6,400,000, so the result
                        // is true.
                        long overlapArea = (long)overlapWidth * (long)overlapHeight;
                        regionArea = (long)region.Width * region.Height;
                        return overlapArea * 100L >= regionArea * 80L;
                    case 3:
                        top = Math.Max(region.Y, other.Y);
                        state = -2132940867;
                        continue;
                    case 4:
                        if (overlapHeight <= 0)
                        {
                            state = -424556430;
                            continue;
                        }
                        state = 585780034;
                        continue;
                    case 5:
                        left = Math.Max(region.X, other.X);
                        state = -970438984;
                        continue;
                    case 6:
                        // Intersection edges are the larger of the lefts and tops and the smaller
                        // of the rights and bottoms. A width or height of zero or less means the
                        // rectangles do not intersect.
                        int right = Math.Min(region.X + region.Width, other.X + other.Width);
                        bottom = Math.Min(region.Y + region.Height, other.Y + other.Height);
                        overlapWidth = right - left;
                        state = 991807906;
                        continue;
                    case 7:
                        return false;
                    case 8:
                        if (other.Width > 0 && other.Height > 0)
                        {
                            state = -403254646;
                            continue;
                        }
                        state = -1990783241;
                        continue;
                    case 9:
                        return false;
                    case 10:
                        break;
                }
                overlapHeight = bottom - top;
                // A non-positive overlap width sends the loop to the same state as a non-positive
                // overlap height, so the area test is skipped.
                if (overlapWidth > 0)
                {
                    state = 1956203891;
                }
                else
                {
                    state = -424556430;
                }
            }
        }

        /// <summary>
        /// The method requires a target mode (1 or 3) and both enabled and available; then it
        /// returns allowed as is.
        /// </summary>
        public static bool IsEligibleForOcr(int mode, bool enabled, bool available, bool allowed)
        {
            if (!IsTargetMode(mode))
            {
                return false;
            }
            if (!enabled || !available)
            {
                return false;
            }
            return allowed;
        }

        public static bool ShouldSkipLine(int mode, bool enabled, bool suppressed)
        {
            // Because & binds tighter than &&, this reads as (target mode and enabled) and not
            // suppressed. For example, mode 3, enabled and not suppressed returns true.
            return IsTargetMode(mode) & enabled && !suppressed;
        }

        /// <summary>
        /// Mode 1 and every other mode get different looked-up prefixes but share the same
        /// one-character closing string.
        /// </summary>
        public static string WrapWithQuotes(int mode, string value)
        {
            if (mode != 1)
            {
                return HashHelper.LookupString(4966, 112030, 81, -1892848495) + value + HashHelper.LookupString(329, 7222, 1, -1745418583);
            }
            return HashHelper.LookupString(4967, 112111, 95, -677548831) + value + HashHelper.LookupString(329, 7222, 1, -1745418583);
        }

        /// <summary>
        /// Trims rect symmetrically to the target aspect ratio and keeps it centred. Non-positive
        /// sizes and ratios within 0.005 are returned unchanged.
        /// </summary>
        public static PixelRect FitRectToAspect(PixelRect rect, int targetWidth, int targetHeight)
        {
            if (rect.Width <= 0 || rect.Height <= 0 || targetWidth <= 0 || targetHeight <= 0)
            {
                return rect;
            }
            double targetAspect = (double)targetWidth / (double)targetHeight;
            double currentAspect = (double)rect.Width / (double)rect.Height;
            if (Math.Abs(currentAspect - targetAspect) <= 0.005)
            {
                return rect;
            }
            // Too wide: keep the height and narrow the width. Example: 2400x1080 against 16:9
            // gives a width of round(1080*1.7778) = 1920 and an x offset of (2400-1920)/2 = 240.
            if (currentAspect > targetAspect)
            {
                int newWidth = Math.Max(1, (int)Math.Round(rect.Height * targetAspect));
                int offsetX = (rect.Width - newWidth) / 2;
                return new PixelRect(rect.X + offsetX, rect.Y, newWidth, rect.Height);
            }
            // Too tall: keep the width and shorten the height. Example: 1920x1200 against 16:9
            // gives a height of 1080 and a y offset of 60. Math.Max keeps each dimension at least
            // 1.
            int newHeight = Math.Max(1, (int)Math.Round(rect.Width / targetAspect));
            int offsetY = (rect.Height - newHeight) / 2;
            return new PixelRect(rect.X, rect.Y + offsetY, rect.Width, newHeight);
        }

        /// <summary>
        /// Maps a subtitle region from frame coordinates into a width x height image. It succeeds
        /// only when the target is at least 32x32, the region overlaps the aspect-fitted frame, and
        /// that overlap covers at least 60% of the region.
        /// </summary>
        public static bool TryFindCropRegion(PixelRect region, PixelRect frame, int width, int height, out PixelRect crop)
        {
            crop = default(PixelRect);
            if (region.Width <= 0 || region.Height <= 0 || width < 32 || height < 32)
            {
                return false;
            }
            // The frame is first fitted to the target aspect ratio, so that scaling by the target
            // size later is uniform in both axes.
            PixelRect fitted = FitRectToAspect(frame, width, height);
            if (fitted.Width <= 0 || fitted.Height <= 0)
            {
                return false;
            }
            int left = Math.Max(region.X, fitted.X);
            int top = Math.Max(region.Y, fitted.Y);
            int right = Math.Min(region.X + region.Width, fitted.X + fitted.Width);
            int bottom = Math.Min(region.Y + region.Height, fitted.Y + fitted.Height);
            int overlapWidth = right - left;
            int overlapHeight = bottom - top;
            if (overlapWidth <= 0 || overlapHeight <= 0)
            {
                return false;
            }
            long overlapArea = (long)overlapWidth * (long)overlapHeight;
            long regionArea = (long)region.Width * region.Height;
            // The area check uses long arithmetic and a 60% threshold. That is looser than the 80%
            // used by IsMostlyOverlapping.
            if (overlapArea * 100L < regionArea * 60L)
            {
                return false;
            }
            double scaleX = (double)width / (double)fitted.Width;
            double scaleY = (double)height / (double)fitted.Height;
            // Coordinates are shifted to the fitted frame's origin and then scaled. Example:
            // fitted 1920x1080 and target 640x360 give a scale of 1/3, so region (300,900,600,120)
            // maps to a crop of (100,300,200,40).
            int x = Math.Clamp((int)Math.Floor((left - fitted.X) * scaleX), 0, width - 16);
            int y = Math.Clamp((int)Math.Floor((top - fitted.Y) * scaleY), 0, height - 16);
            // Floor on the origin and Ceiling on the size round outward. Because x is at most
            // width-16, width-x is at least 16, so the clamp range is never inverted and the crop
            // stays within the image with a minimum side of 16.
            int cropWidth = Math.Clamp((int)Math.Ceiling(overlapWidth * scaleX), 16, width - x);
            int cropHeight = Math.Clamp((int)Math.Ceiling(overlapHeight * scaleY), 16, height - y);
            crop = new PixelRect(x, y, cropWidth, cropHeight);
            return true;
        }

        /// <summary>
        /// Whitespace-only lines are dropped first. With no lines left, the trimmed fallback text
        /// is returned instead, and an empty string is returned if the fallback is null.
        /// </summary>
        public static string JoinOcrLines(IReadOnlyList<OcrLine> lines, string fallbackFullText)
        {
            if (lines == null || lines.Count == 0)
            {
                return (fallbackFullText ?? string.Empty).Trim();
            }
            List<OcrLine> kept = new List<OcrLine>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i].Text))
                {
                    kept.Add(lines[i]);
                }
            }
            if (kept.Count == 0)
            {
                return (fallbackFullText ?? string.Empty).Trim();
            }
            if (kept.Count == 1)
            {
                return kept[0].Text.Trim();
            }
            // Every kept line has non-blank text, so after trimming each currentText is non-empty
            // and currentText[0] is safe.
            StringBuilder builder = new StringBuilder(kept.Count * 40);
            OcrLine previous = kept[0];
            string previousText = previous.Text.Trim();
            builder.Append(previousText);
            for (int index = 1; index < kept.Count; index++)
            {
                OcrLine current = kept[index];
                string currentText = current.Text.Trim();
                // A trailing hyphen after a letter, followed by a line starting in lowercase, is
                // treated as a split word. The hyphen is the last character appended, so
                // shortening the builder by one removes it. Example: "transla-" + "tion" gives
                // "translation".
                if (previousText.Length >= 2 && previousText[previousText.Length - 1] == '-'
                    && char.IsLetter(previousText[previousText.Length - 2]) && char.IsLower(currentText[0]))
                {
                    builder.Length -= 1;
                    builder.Append(currentText);
                }
                else if (ShouldJoinLines(previous, previousText, current, currentText))
                {
                    builder.Append(' ').Append(currentText);
                }
                else
                {
                    builder.Append('\n').Append(currentText);
                }
                previous = current;
                previousText = currentText;
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Joins lines only when their boxes are valid, sit close together vertically, start near
        /// each other and overlap horizontally. The text must also not suggest a label, list item
        /// or heading.
        /// </summary>
        private static bool ShouldJoinLines(OcrLine previous, string previousText, OcrLine current, string currentText)
        {
            PixelRect upper = previous.Bounds;
            PixelRect lower = current.Bounds;
            if (upper.Height <= 0 || upper.Width <= 0 || lower.Height <= 0 || lower.Width <= 0)
            {
                return false;
            }
            // The gap is measured from the upper box's bottom edge. Example: an upper height of 40
            // allows a gap from -14 (slight overlap) up to 34 pixels.
            int gap = lower.Y - (upper.Y + upper.Height);
            if (gap > (int)(upper.Height * 0.85) || gap < -(int)(upper.Height * 0.35))
            {
                return false;
            }
            // The allowed left-edge shift grows with line height but never drops below 36 px.
            // Example: a height of 40 allows 88 px.
            double maxShift = Math.Max(upper.Height * 2.2, 36d);
            if (Math.Abs(lower.X - upper.X) > maxShift)
            {
                return false;
            }
            if (Math.Min(upper.X + upper.Width, lower.X + lower.Width) - Math.Max(upper.X, lower.X) <= 0)
            {
                return false;
            }
            // Previous lines shorter than 24 characters are treated as complete and never joined.
            if (previousText.Length < 24)
            {
                return false;
            }
            char last = previousText[previousText.Length - 1];
            // A colon, semicolon or bullet at the end of the previous line marks a break before
            // the next line.
            if (last == ':' || last == ';' || last == '\u2022')
            {
                return false;
            }
            char first = currentText[0];
            if (first == '-' || first == '\u2022' || first == '*' || first == '[' || first == '(')
            {
                return false;
            }
            // A next line starting like "1." or "2)" is treated as a numbered item and kept on its
            // own line.
            if (char.IsDigit(first) && currentText.Length >= 2 && (currentText[1] == '.' || currentText[1] == ')'))
            {
                return false;
            }
            return !IsShortAllCaps(previousText);
        }

        /// <summary>
        /// True for short all-caps text: at least 3 letters, every letter uppercase and at most 4
        /// spaces. Example: "GAME OVER" has 8 uppercase letters and 1 space, so it counts. "OK" has
        /// too few letters.
        /// </summary>
        private static bool IsShortAllCaps(string text)
        {
            int letters = 0, upper = 0, spaces = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ' ')
                {
                    spaces++;
                }
                else if (char.IsLetter(c))
                {
                    letters++;
                    if (char.IsUpper(c))
                    {
                        upper++;
                    }
                }
            }
            if (letters < 3)
            {
                return false;
            }
            return upper == letters && spaces <= 4;
        }

        /// <summary>
        /// Returns three looked-up strings under named tuple fields. The method takes no input.
        /// </summary>
        public static (string TinyJson, string FullXmlApply, string InGameCommandPaths) GetDefaultLabels()
        {
            return (HashHelper.LookupString(4968, 112206, 54, -1659437455), HashHelper.LookupString(4969, 112260, 232, -362391577), HashHelper.LookupString(4970, 112492, 95, -64880107));
        }

        /// <summary>
        /// Fills a SmartOcrFilterOptions through the state loop. It clamps the numeric inputs,
        /// copies the flags, and picks one of three layout modes through checks on mode against 1
        /// and 2.
        /// </summary>
        public static SmartOcrFilterOptions BuildOcrFilterOptions(int mode, bool bruteForce, int extraFrames, int minContrast, double similarityPercent, bool cooldown, bool ignoreInterjections, bool ignoreCenterOutliers, bool ignoreSkewed, bool ignoreUiMenus)
        {
            SubtitleLayoutMode layout = default(SubtitleLayoutMode);
            SmartOcrFilterOptions options = default(SmartOcrFilterOptions);
            int state = -615948506;
            while (true)
            {
                switch (HashHelper.ComputeHash(state, 1140773177, 13))
                {
                    case 12:
                        return options;
                    default:
                        throw null;
                    case 0:
                        // The contrast threshold is limited to 0..120, so -5 becomes 0 and 200
                        // becomes 120.
                        options.MinContrastThreshold = Math.Clamp(minContrast, 0, 120);
                        state = 533819181;
                        continue;
                    case 1:
                        options.SkipTrivialLinesFromAiAndTts = false;
                        options.IgnoreCenterOutliers = ignoreCenterOutliers;
                        state = 1875430750;
                        continue;
                    case 2:
                        options.IgnoreSkewedText = ignoreSkewed;
                        options.IgnoreUiMenuBlocks = ignoreUiMenus;
                        state = 1055794943;
                        continue;
                    case 3:
                        // The percentage is clamped to 50..99 and turned into a fraction. 85
                        // becomes 0.85, 30 becomes 0.5 and 100 becomes 0.99.
                        options.DeduplicationSimilarity = Math.Clamp(similarityPercent, 50d, 99d) / 100d;
                        state = 1576826580;
                        continue;
                    case 4:
                        options = new SmartOcrFilterOptions();
                        if (mode != 1)
                        {
                            state = -1524573751;
                            continue;
                        }
                        state = 379525324;
                        continue;
                    case 5:
                        options.BruteForceMultiFrameOcr = bruteForce;
                        // Zero or negative extra frames become 1 before the clamp to 1..3, so 0
                        // gives 1 and 5 gives 3.
                        options.BruteForceExtraFrames = Math.Clamp(extraFrames <= 0 ? 1 : extraFrames, 1, 3);
                        state = -432416166;
                        continue;
                    case 6:
                        options.SmartOcrCooldown = cooldown;
                        options.IgnoreInterjectionsAndSfx = ignoreInterjections;
                        state = -1755786749;
                        continue;
                    case 7:
                        layout = SubtitleLayoutMode.Bottom;
                        state = 1539447973;
                        continue;
                    case 8:
                        if (mode != 2)
                        {
                            state = 406566021;
                            continue;
                        }
                        state = -940408592;
                        continue;
                    case 9:
                        layout = SubtitleLayoutMode.Top;
                        state = 1539447973;
                        continue;
                    case 10:
                        layout = SubtitleLayoutMode.Split;
                        state = 1539447973;
                        continue;
                    case 11:
                        break;
                }
                options.LayoutMode = layout;
                // Mode 3 uses pacing value 2 and every other mode uses 1, cast straight to
                // SubtitlePacingMode.
                options.PacingMode = (SubtitlePacingMode)(mode == 3 ? 2 : 1);
                state = 1865165592;
            }
        }

        /// <summary>
        /// Derives six reset flags from a mode switch. They are passed by position to
        /// SessionResetFlags, so the argument order must match its constructor.
        /// </summary>
        public static SessionResetFlags BuildFlagSet(int currentMode, int newMode, bool hasOverride, int? overrideMode, bool restartCapture, bool resetOverlay, bool resetTranslation)
        {
            bool modeChanged = !(currentMode == newMode);
            // The override counts as changed only when one is set and either the new mode is not a
            // target mode or a given override value differs from newMode. A null override with a
            // target newMode does not count.
            bool overrideChanged = hasOverride && (!IsTargetMode(newMode) || overrideMode.HasValue && !(overrideMode.Value == newMode));
            // & binds tighter than ||, so a restart happens on any override change, or on a mode
            // change when restartCapture is set. Example: mode 1 to 3 with restartCapture and no
            // override restarts, and with all reset flags off it sets neither reset.
            bool restart = overrideChanged || modeChanged & restartCapture;
            // A full reset needs a mode change plus either reset option, or an override change
            // while restartCapture is set.
            bool resetAll = modeChanged && (resetOverlay | resetTranslation || overrideChanged & restartCapture);
            bool resetOverlayOnly = modeChanged && (resetOverlay || overrideChanged & restartCapture);
            bool anyChange = modeChanged | overrideChanged;
            return new SessionResetFlags(modeChanged, overrideChanged, restart, resetAll, resetOverlayOnly, anyChange);
        }

        /// <summary>
        /// The override is used only when it is enabled, has a value and is a target mode. Example:
        /// an override of 4 is ignored and mode is returned.
        /// </summary>
        public static int ResolveOverrideValue(int mode, bool useOverride, int? overrideMode)
        {
            if (useOverride && overrideMode.HasValue)
            {
                int value = overrideMode.GetValueOrDefault();
                if (IsTargetMode(value))
                {
                    return value;
                }
            }
            return mode;
        }

        /// <summary>
        /// Modes 0 through 4 each have their own looked-up name. Any other value, negative ones
        /// included, gets a shared fallback name.
        /// </summary>
        public static string GetModeName(int mode)
        {
            switch (mode)
            {
                case 0:
                    return HashHelper.LookupString(4972, 112604, 37, -693659457);
                case 1:
                    return HashHelper.LookupString(4973, 112641, 35, -707784931);
                case 2:
                    return HashHelper.LookupString(4974, 112676, 46, -1723357221);
                case 3:
                    return HashHelper.LookupString(4975, 112722, 33, -1362453517);
                case 4:
                    return HashHelper.LookupString(4976, 112755, 24, -197945775);
                default:
                    return HashHelper.LookupString(4971, 112587, 17, -1568348373);
            }
        }

        public static (string HighNative, string Balanced, string Low) BuildLabelTuple(int mode, bool first, bool second)
        {
            string modeName = GetModeName(mode);
            // The balanced label wraps the mode name in one of three looked-up suffixes: both
            // flags set, first only, or neither. second alone gives the same result as neither.
            string balanced = first & second ? HashHelper.LookupString(4977, 112779, 15, -67443971) + modeName + HashHelper.LookupString(4980, 113006, 106, -1786929969) : first ? HashHelper.LookupString(4977, 112779, 15, -67443971) + modeName + HashHelper.LookupString(4979, 112887, 119, -404740993) : HashHelper.LookupString(4977, 112779, 15, -67443971) + modeName + HashHelper.LookupString(4978, 112794, 93, -574310447);
            // The first and last tuple entries are fixed looked-up strings; only the balanced
            // entry depends on the arguments.
            return (HashHelper.LookupString(4981, 113112, 32, -89453463), balanced, HashHelper.LookupString(4982, 113144, 20, -1077024425));
        }

        /// <summary>
        /// Builds a message from a looked-up prefix, the mode name and the closing string used by
        /// WrapWithQuotes. The prefix depends on which combination of the three flags is set, and
        /// one state path returns null, which callers must handle.
        /// </summary>
        public static string BuildPrefixedLabel(int mode, bool first, bool second, bool third)
        {
            string modeName = default(string);
            int state = 1320013075;
            while (true)
            {
                switch (HashHelper.ComputeHash(state, -244126723, 7))
                {
                    default:
                        throw null;
                    case 0:
                        if (first)
                        {
                            return HashHelper.LookupString(4983, 113164, 49, -457194779) + modeName + HashHelper.LookupString(329, 7222, 1, -1745418583);
                        }
                        state = 1526657117;
                        continue;
                    case 1:
                        if (second)
                        {
                            return HashHelper.LookupString(4984, 113213, 50, -1221774481) + modeName + HashHelper.LookupString(329, 7222, 1, -1745418583);
                        }
                        state = 341964653;
                        continue;
                    case 2:
                        return HashHelper.LookupString(4985, 113263, 69, -158791781) + modeName + HashHelper.LookupString(329, 7222, 1, -1745418583);
                    case 3:
                        if (third)
                        {
                            return HashHelper.LookupString(4986, 113332, 56, -1035832757) + modeName + HashHelper.LookupString(329, 7222, 1, -1745418583);
                        }
                        state = 1022990716;
                        continue;
                    case 4:
                        return null;
                    case 5:
                        if (first & third)
                        {
                            return HashHelper.LookupString(4987, 113388, 70, -1788826549) + modeName + HashHelper.LookupString(329, 7222, 1, -1745418583);
                        }
                        state = -961749406;
                        continue;
                    case 6:
                        break;
                }
                // The mode name is resolved here, before any return that uses it. The next state
                // depends on whether both first and second are set.
                modeName = GetModeName(mode);
                if (first & second)
                {
                    state = 1011840998;
                }
                else
                {
                    state = -537951179;
                }
            }
        }
    }
}
