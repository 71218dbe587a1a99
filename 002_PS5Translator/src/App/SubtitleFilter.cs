/*
 * Decides which OCR text from a game frame is subtitle dialogue and which is screen furniture,
 * such as controller button prompts, edge HUD labels and menus, and turns the surviving lines into
 * one caption string with a normalized bounding box. FilterSubtitleOcr hands off to
 * BuildFilteredSubtitle, which scales OCR lines into frame pixels, drops unusable lines, and then
 * runs one of two filter chains depending on the layout mode. Controller prompts are found by
 * token rules in IsDialogueLineWithWords, backed up by pixel scans of the BGRA frame for bright
 * neutral marks on dark backing beside the label. ProbeSubtitleLayout and ClassifySubtitleLayout
 * reuse the same row building to grade a header/body pair into a layout signal. The word sets come
 * from LexiconCache each time their properties are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;
using PS5Translator.Core.Vision;
using Support;

namespace App;

public static partial class SubtitleFilter
{
    /// <summary>
    /// Matches an opening bracket or parenthesis, 1 to 64 characters containing no closing bracket
    /// or parenthesis, then a closing one; the two sides need not match, so "(sighs]" also matches.
    /// IsInterjectionOnly and IsSpokenDialogue use it to delete bracketed notes before they inspect
    /// the words.
    /// </summary>
    [GeneratedRegex(@"[\[\(][^\]\)]{1,64}[\]\)]", RegexOptions.Compiled)]
    private static partial Regex StageDirectionRegex();

    /// <summary>
    /// Tokens that IsInterjectionOnly accepts; they are looked up after NormalizeCaptionToken has
    /// stripped edge punctuation.
    /// </summary>
    private static HashSet<string> InterjectionTokens => LexiconCache.GetWordSet(49);

    /// <summary>
    /// Words that IsSpokenDialogue lets through in a short line, along with any known speaker
    /// names.
    /// </summary>
    private static HashSet<string> BasicTrivialWords => LexiconCache.GetWordSet(50);

    /// <summary>
    /// Looked up with the text trimmed of whitespace, brackets, parentheses and bullet dots;
    /// FilterEdgeHudLines, FilterCornerHudLines and TryBuildProbeRows drop lines that match
    /// exactly.
    /// </summary>
    private static HashSet<string> CornerHudPrompts => LexiconCache.GetWordSet(51);

    /// <summary>
    /// Labels before a colon that ProbeSubtitleLayout will not treat as a character name, even when
    /// they parse as a speaker.
    /// </summary>
    private static HashSet<string> NonCharacterColonLabels => LexiconCache.GetWordSet(52);

    /// <summary>
    /// Whole action phrases, matched against the full line text or against the text left after
    /// glyph tokens are cut from its ends.
    /// </summary>
    private static HashSet<string> ControllerActionPromptVerbs => LexiconCache.GetWordSet(53);

    // ─────────────── 一行命中（snap / 静态图） ───────────────

    /// <summary>判断 OCR 出的单行文本是不是手柄按键提示（按键图标 + 动作词）。</summary>
    public static bool IsDialogueLine(string text, PixelRect bounds, BgraImage? frame)
    {
        // With an empty word list, ExtendControllerActionBounds cannot pair words with tokens, so
        // any pixel check runs on the whole line box.
        return IsDialogueLineWithWords(text, bounds, Array.Empty<OcrWord>(), frame);
    }

    public static bool IsDialogueLineWithWords(
        string text,
        PixelRect bounds,
        IReadOnlyList<OcrWord> words,
        BgraImage? frame)
    {
        // Prompts are short; anything blank or over 36 characters is treated as dialogue or other
        // text, and never as a prompt.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 36)
        {
            return false;
        }

        // A colon marks a "Name: text" line, which is never treated as a prompt.
        if (text.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }

        // 动作提示必须是一小句短指令。保留长度上限和末尾标点检查，避免把普通对白抠掉。
        if (text.IndexOfAny(['.', '!', '?', '…', ',', ';', '"', '”']) >= 0)
        {
            return false;
        }

        // Only plain spaces separate tokens; runs of spaces produce no empty tokens.
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length is 0 or > 6)
        {
            return false;
        }

        var hasLetters = text.Any(char.IsLetter);
        // allUpper needs at least one uppercase letter and no lowercase letter; digits and symbols
        // are allowed, so "L1 SPRINT" counts as all upper.
        var allUpper = hasLetters && !text.Any(char.IsLower) && text.Any(char.IsUpper);
        // actionStart is the number of leading prefix tokens (glyphs, button marks, lone
        // characters, short hyphenated mixed-case words); FindControllerActionStart always leaves
        // at least one token after them.
        var actionStart = FindControllerActionStart(tokens);
        if (actionStart > 0 && actionStart < tokens.Length)
        {
            var suffixLength = tokens.Length - actionStart;
            // The action part must be 1 to 3 tokens, each at least two characters with no
            // lowercase. Example "(X) JUMP": "(X)" is a wrapped glyph, so actionStart is 1, "JUMP"
            // passes, and the next loop returns true without reading pixels.
            if (suffixLength is >= 1 and <= 3 && AreControllerGlyphTokens(tokens, actionStart))
            {
                var hasExplicitPlatformGlyph = false;
                for (var i = 0; i < actionStart; i++)
                {
                    if (IsControllerGlyphToken(tokens[i]) || IsButtonMarkToken(tokens[i]))
                    {
                        hasExplicitPlatformGlyph = true;
                        break;
                    }
                }

                // A recognised glyph or button mark in the prefix is enough. If the prefix held
                // only a lone character or a hyphenated word, the frame has to show an icon shape
                // before the line is accepted.
                if (hasExplicitPlatformGlyph)
                {
                    return true;
                }

                // The scan area starts at the action word's left edge so that the icon search
                // looks right beside the action text and not beside the stray prefix token.
                var promptBounds = ExtendControllerActionBounds(bounds, words, tokens.Length, actionStart);
                if (HasControllerPromptShape(frame, promptBounds, requireButtonLikeMark: true))
                {
                    return true;
                }
            }
        }

        // The checks below handle only lines of at most four tokens; longer lines could pass only
        // through the prefix path above.
        if (tokens.Length > 4)
        {
            return false;
        }

        // 全大写短串：首尾是按键图标时，剩下的部分若是动作词则视为按键提示。
        if (allUpper && tokens.Length >= 2)
        {
            // A glyph at either end is cut off, and the rest becomes the action core. Example "R1
            // AIM": first is true, core is "AIM", and two tokens are at most three, so the line is
            // a prompt. A four-token line needs its core to be an exact entry in
            // ControllerActionPromptVerbs.
            var first = IsControllerGlyphToken(tokens[0]);
            var last = IsControllerGlyphToken(tokens[^1]);
            if (first || last)
            {
                var core = string.Join(' ', tokens[(first ? 1 : 0)..(last ? tokens.Length - 1 : tokens.Length)]);
                if (core.Length >= 2 && (tokens.Length <= 3 || ControllerActionPromptVerbs.Contains(core)))
                {
                    return true;
                }
            }

            // Bare single letters or "0" at the ends are common in ordinary text, so here the core
            // must be a known action phrase, or the frame must show a button shape.
            var firstColor = IsColorGlyphToken(tokens[0]);
            var lastColor = IsColorGlyphToken(tokens[^1]);
            if (firstColor || lastColor)
            {
                var core = string.Join(' ', tokens[(firstColor ? 1 : 0)..(lastColor ? tokens.Length - 1 : tokens.Length)]);
                if (core.Length >= 2 &&
                    (ControllerActionPromptVerbs.Contains(core) ||
                     HasControllerPromptShape(frame, bounds, requireButtonLikeMark: true)))
                {
                    return true;
                }
            }
        }

        // An all-caps line that is itself an exact action phrase needs no pixel evidence.
        if (allUpper && ControllerActionPromptVerbs.Contains(text))
        {
            return true;
        }

        // All-caps text, or a known phrase in any case, gets a pixel check. The wide search for an
        // icon far to the left is allowed only for all-caps lines of up to three tokens.
        if (allUpper || ControllerActionPromptVerbs.Contains(text))
        {
            var canCheckWideErasedIcon = allUpper && tokens.Length <= 3;
            if (HasControllerPromptShape(frame, bounds, requireButtonLikeMark: canCheckWideErasedIcon))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts leading prefix tokens, stopping at the first token that is not a prefix or at min(3,
    /// count - 1). Example: five lone letters give 3; a single token gives 0, so the prefix path
    /// never fires for one-word lines.
    /// </summary>
    private static int FindControllerActionStart(string[] tokens)
    {
        var start = 0;
        var last = Math.Min(3, tokens.Length - 1);
        while (start < last && IsControllerPromptPrefixToken(tokens[start]))
        {
            start++;
        }

        return start;
    }

    private static bool IsControllerPromptPrefixToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Known glyphs and button marks are prefixes whether or not they are wrapped in brackets.
        if (IsControllerGlyphToken(token) || IsButtonMarkToken(token))
        {
            return true;
        }

        if (token.Length == 1 && !char.IsDigit(token[0]))
        {
            return !token.Equals("", StringComparison.Ordinal) &&
                   !token.Equals("", StringComparison.Ordinal);
        }

        // Besides glyphs, a 3 to 8 character token with a hyphen and mixed case is a prefix, e.g.
        // "L-Stick" (7 characters, hyphen, upper and lower).
        var length = token.Length;
        return length >= 3 &&
               length <= 8 &&
               token.Contains('-', StringComparison.Ordinal) &&
               token.Any(char.IsLower) &&
               token.Any(char.IsUpper);
    }

    /// <summary>
    /// Every token from start on must be at least two characters with no lowercase letter, and the
    /// run as a whole needs an uppercase letter. "OK" passes, "12" fails for lack of a letter, and
    /// "Go" fails on its lowercase letter.
    /// </summary>
    private static bool AreControllerGlyphTokens(string[] tokens, int start)
    {
        var hasUpper = false;
        for (var i = start; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (token.Length < 2)
            {
                return false;
            }

            foreach (var ch in token)
            {
                if (char.IsLower(ch))
                {
                    return false;
                }

                if (char.IsUpper(ch))
                {
                    hasUpper = true;
                }
            }
        }

        return hasUpper;
    }

    /// <summary>
    /// Moves the left edge to the action word and keeps the union of the line and word boxes for
    /// the other sides. Example: line X=100 W=200, word X=160 W=60 gives X=160 and width max(300,
    /// 220) - 160 = 140.
    /// </summary>
    private static PixelRect ExtendControllerActionBounds(
        PixelRect bounds,
        IReadOnlyList<OcrWord> words,
        int tokenCount,
        int actionStart)
    {
        // Words can be matched to tokens by index only when the counts agree; otherwise the line
        // box is returned unchanged.
        if (words.Count != tokenCount || actionStart >= words.Count)
        {
            return bounds;
        }

        var actionBounds = words[actionStart].Bounds;
        if (actionBounds.IsEmpty)
        {
            return bounds;
        }

        var right = Math.Max(actionBounds.X + actionBounds.Width, bounds.X + bounds.Width);
        var top = Math.Min(actionBounds.Y, bounds.Y);
        var bottom = Math.Max(actionBounds.Y + actionBounds.Height, bounds.Y + bounds.Height);
        return new PixelRect(actionBounds.X, top, Math.Max(1, right - actionBounds.X), Math.Max(1, bottom - top));
    }

    private static bool IsControllerGlyphToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // && binds tighter than ||, so wrapped means either matching parentheses or matching
        // square brackets around the token.
        var wrapped = token.StartsWith('(') && token.EndsWith(')') ||
                      token.StartsWith('[') && token.EndsWith(']');
        // Trim removes brackets and parentheses from both ends, however many there are, before the
        // uppercase lookup; so "[l2]" becomes "L2".
        var normalized = token.Trim('(', ')', '[', ']').ToUpperInvariant();
        var known = normalized switch
        {
            "@" or "©" or "®" or "×" or "□" or "△" or "○" or "✕" => true,
            "L1" or "R1" => true,
            "L2" or "R2" => true,
            "L3" or "R3" => true,
            "LB" or "RB" => true,
            "LT" or "RT" => true,
            _ => false
        };
        if (known)
        {
            return true;
        }

        // Single letters and "0" count only when wrapped: "(a)" is a glyph, but a bare "A" is not.
        return wrapped && normalized is
            "0" or "A" or "B" or "E" or "F" or "L" or "O" or "R" or "X" or "Y";
    }

    private static bool IsButtonMarkToken(string token)
    {
        var trimmed = token.Trim('(', ')', '[', ']');
        if (trimmed.Length < 2 || trimmed.Length > 4)
        {
            return false;
        }

        var hasMark = false;
        foreach (var ch in trimmed)
        {
            if (ch is '0' or '@' or '©' or '®' or '○' or '◎')
            {
                hasMark = true;
                continue;
            }

            if (ch is not ('O' or 'o'))
            {
                return false;
            }
        }

        return hasMark;
    }

    /// <summary>
    /// Unlike IsControllerGlyphToken, brackets are not trimmed here, so only a bare letter from the
    /// list matches and "(X)" does not.
    /// </summary>
    private static bool IsColorGlyphToken(string token)
    {
        var normalized = token.Trim().ToUpperInvariant();
        return normalized is
            "0" or "A" or "B" or "E" or "F" or "L" or "O" or "R" or "X" or "Y";
    }

    /// <summary>
    /// Controller glyph OCR often drops the circular button mark and returns only the label.
    /// Look beside the label for a button mark so that ordinary text lines are not taken for prompts.
    /// </summary>
    private static bool HasControllerPromptShape(
        BgraImage? frame,
        PixelRect labelBounds,
        bool requireButtonLikeMark = false)
    {
        // Without pixels, or with a frame smaller than 32x16, no shape evidence is possible and
        // the answer is no.
        if (frame?.Pixels is null || frame.Pixels.Length == 0 || frame.Width < 32 || frame.Height < 16)
        {
            return false;
        }

        if (labelBounds.Height < 10)
        {
            return false;
        }

        // Sizes scale with the label height. Example height 30: glyphSize 30, gap 7, armReach
        // Math.Round(49.5) = 50; the band runs from Y-7 to Y+37, clamped to the frame.
        var glyphSize = Math.Clamp(labelBounds.Height, 12, 56);
        var gap = Math.Max(3, glyphSize / 4);
        var top = Math.Clamp(labelBounds.Y - gap, 0, frame.Height - 1);
        var bottom = Math.Clamp(labelBounds.Y + labelBounds.Height + gap, top + 1, frame.Height);
        var armReach = (int)Math.Round(glyphSize * 1.65);
        // A mark is searched first within armReach to the left of the label, then within armReach
        // to its right; either side accepted without the vertical-arm test.
        if (HasControllerGlyphArmInRange(frame, labelBounds.X - armReach, labelBounds.X - 1, top, bottom, glyphSize, requireArmEvidence: false, out _))
        {
            return true;
        }

        if (HasControllerGlyphArmInRange(
                frame,
                labelBounds.X + labelBounds.Width + 1,
                labelBounds.X + labelBounds.Width + armReach,
                top,
                bottom,
                glyphSize,
                requireArmEvidence: false,
                out _))
        {
            return true;
        }

        // The wide search left of the label runs only when the caller asks for it.
        if (!requireButtonLikeMark)
        {
            return false;
        }

        // The wide search reaches at least 115 px, or 7.2 glyph sizes (216 px for glyphSize 30),
        // to the left, and stops max(4, glyphSize/2) px short of the label. A mark found there
        // must also show vertical arms, and the pixels between it and the label must look like
        // label content.
        var wideLabelLimit = Math.Max((int)Math.Round(glyphSize * 7.2), 115);
        var wideLeft = Math.Max(0, labelBounds.X - wideLabelLimit);
        var wideRight = Math.Max(wideLeft, labelBounds.X - Math.Max(4, glyphSize / 2));
        if (!HasControllerGlyphArmInRange(frame, wideLeft, wideRight, top, bottom, glyphSize, requireArmEvidence: true, out var armEnd))
        {
            return false;
        }

        return HasControllerLabelShape(frame, armEnd, labelBounds.X, top, bottom, glyphSize);
    }

    /// <summary>
    /// Slides a window of about one glyph width leftward from xEnd, stepping a quarter window, and
    /// stops at the first window that looks like a bright mark on dark backing. Going right to left
    /// means the window nearest the label wins. armEnd returns that window's right edge.
    /// </summary>
    private static bool HasControllerGlyphArmInRange(
        BgraImage frame,
        int xStart,
        int xEnd,
        int top,
        int bottom,
        int glyphSize,
        bool requireArmEvidence,
        out int armEnd)
    {
        armEnd = 0;
        // Right is exclusive and may equal frame.Width; a negative xStart is clamped to 0.
        var left = Math.Clamp(xStart, 0, frame.Width - 1);
        var right = Math.Clamp(xEnd, left, frame.Width);
        // A range narrower than max(8, glyphSize/2) px cannot hold a mark.
        if (right - left < Math.Max(8, glyphSize / 2))
        {
            return false;
        }

        var windowWidth = Math.Min(Math.Max(10, glyphSize), right - left);
        var step = Math.Max(2, windowWidth / 4);
        var pixels = frame.Pixels;

        for (var windowLeft = right - windowWidth; windowLeft >= left; windowLeft -= step)
        {
            var labelPixels = 0;
            var dimPixels = 0;
            var totalPixels = 0;
            for (var y = top; y < bottom; y++)
            {
                var rowOffset = y * frame.Stride;
                for (var x = windowLeft; x < windowLeft + windowWidth; x++)
                {
                    var offset = rowOffset + (x << 2);
                    // Pixels past the end of the buffer are skipped, so windows near the bottom
                    // edge still work.
                    if (offset + 2 >= pixels.Length)
                    {
                        continue;
                    }

                    var blue = pixels[offset];
                    var green = pixels[offset + 1];
                    var red = pixels[offset + 2];
                    // The weights 77, 150 and 29 add up to 256, so the shift gives an integer luma
                    // from 0 to 255. Chroma is the max-min channel spread, so low chroma means a
                    // grey or white pixel.
                    var luminance = (77 * red + 150 * green + 29 * blue) >> 8;
                    var chroma = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
                    // Bright and near-neutral pixels count as mark; dark pixels at luma 105 or
                    // below count as backing; the rest count toward the total only.
                    if (luminance >= 200 && chroma <= 55)
                    {
                        labelPixels++;
                    }
                    else if (luminance <= 105)
                    {
                        dimPixels++;
                    }

                    totalPixels++;
                }
            }

            // A window passes with at least 30% bright neutral and 8% dark pixels, and it must not
            // sit in a bright band. Example: a 30x44 window of 1320 pixels needs 396 bright and
            // 106 dark. When requireArmEvidence is set, bright strips above and below are also
            // needed.
            if (totalPixels > 0 &&
                labelPixels * 100 >= totalPixels * 30 &&
                dimPixels * 100 >= totalPixels * 8 &&
                !IsInsideBrightBand(frame, windowLeft, windowLeft + windowWidth, top, bottom) &&
                (!requireArmEvidence ||
                 HasVerticalGlyphArmEvidence(frame, windowLeft, windowLeft + windowWidth, top, bottom, glyphSize)))
            {
                armEnd = windowLeft + windowWidth;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads 4-row strips just above and below the window; if both are at least 65% bright neutral,
    /// the window is inside a wide bright area rather than a mark. A strip shorter than two rows at
    /// the frame edge makes the answer false.
    /// </summary>
    private static bool IsInsideBrightBand(BgraImage frame, int left, int right, int top, int bottom)
    {
        var aboveTop = Math.Max(0, top - 4);
        if (top - aboveTop < 2)
        {
            return false;
        }

        if (BrightNeutralPixelPercent(frame, left, right, aboveTop, top) < 65)
        {
            return false;
        }

        var belowBottom = Math.Min(frame.Height, bottom + 4);
        if (belowBottom - bottom < 2)
        {
            return false;
        }

        return BrightNeutralPixelPercent(frame, left, right, bottom, belowBottom) >= 65;
    }

    /// <summary>
    /// Looks for bright strokes further out: above, rows top-reach-4 to top-reach/2; below, rows
    /// bottom+reach/2 to bottom+reach+4. Each strip needs at least 28% bright neutral. Example
    /// glyphSize 30: reach 15, above rows top-19 to top-7, below bottom+7 to bottom+19.
    /// </summary>
    private static bool HasVerticalGlyphArmEvidence(
        BgraImage frame,
        int left,
        int right,
        int top,
        int bottom,
        int glyphSize)
    {
        var reach = Math.Max(4, glyphSize / 2);
        var aboveTop = Math.Max(0, top - reach - 4);
        var aboveBottom = Math.Max(aboveTop, top - reach / 2);
        if (aboveBottom - aboveTop < 2 ||
            BrightNeutralPixelPercent(frame, left, right, aboveTop, aboveBottom) < 28)
        {
            return false;
        }

        var belowTop = Math.Min(frame.Height, bottom + reach / 2);
        var belowBottom = Math.Min(frame.Height, bottom + reach + 4);
        return belowBottom - belowTop >= 2 &&
               BrightNeutralPixelPercent(frame, left, right, belowTop, belowBottom) >= 28;
    }

    /// <summary>
    /// Integer percent of bright neutral pixels, using the same luma and chroma test as the window
    /// scan; it returns 0 when no pixel is inside the buffer.
    /// </summary>
    private static int BrightNeutralPixelPercent(BgraImage frame, int left, int right, int top, int bottom)
    {
        var pixels = frame.Pixels;
        var bright = 0;
        var total = 0;
        for (var y = top; y < bottom; y++)
        {
            var rowOffset = y * frame.Stride;
            for (var x = left; x < right; x++)
            {
                var offset = rowOffset + (x << 2);
                if (offset + 2 >= pixels.Length)
                {
                    continue;
                }

                var blue = pixels[offset];
                var green = pixels[offset + 1];
                var red = pixels[offset + 2];
                var luminance = ((77 * red) + (150 * green) + (29 * blue)) >> 8;
                var chroma = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
                if (luminance >= 200 && chroma <= 55)
                {
                    bright++;
                }

                total++;
            }
        }

        return total == 0 ? 0 : bright * 100 / total;
    }

    /// <summary>
    /// Checks the gap between a found mark and the label text. A narrow gap, at most max(6, 0.7
    /// glyph), passes at once. Otherwise the gap is cut into vertical bands, and each band must
    /// show a coloured mark or light text on dark backing.
    /// </summary>
    private static bool HasControllerLabelShape(
        BgraImage frame,
        int left,
        int right,
        int top,
        int bottom,
        int glyphSize)
    {
        if (right - left <= Math.Max(6, (int)(glyphSize * 0.7)))
        {
            return true;
        }

        // Bands are glyphSize wide, clamped to 12 to 32 px.
        var bandSize = Math.Clamp(glyphSize, 12, 32);
        var bands = 0;
        var qualifiedBands = 0;
        var markBands = 0;
        var pixels = frame.Pixels;
        for (var bandStart = left; bandStart < right; bandStart += bandSize)
        {
            var bandEnd = Math.Min(right, bandStart + bandSize);
            // A last band narrower than 5 px is dropped instead of scored.
            if (bandEnd - bandStart < 5)
            {
                break;
            }

            var glyphPixels = 0;
            var backingPixels = 0;
            var characterPixels = 0;
            var total = 0;
            for (var y = top; y < bottom; y++)
            {
                var rowOffset = y * frame.Stride;
                for (var x = bandStart; x < bandEnd; x++)
                {
                    var offset = rowOffset + (x << 2);
                    if (offset + 2 >= pixels.Length)
                    {
                        continue;
                    }

                    var blue = pixels[offset];
                    var green = pixels[offset + 1];
                    var red = pixels[offset + 2];
                    var luminance = ((77 * red) + (150 * green) + (29 * blue)) >> 8;
                    var chroma = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
                    // One pixel can be counted as coloured and also as backing or character.
                    // Because of the else-if, a dark pixel is never also a character pixel.
                    if (chroma >= 55 && luminance >= 85)
                    {
                        glyphPixels++;
                    }

                    if (luminance <= 105)
                    {
                        backingPixels++;
                    }
                    else if (luminance >= 195 && chroma <= 60)
                    {
                        characterPixels++;
                    }

                    total++;
                }
            }

            if (total == 0)
            {
                continue;
            }

            bands++;
            // A coloured mark needs 4% coloured and 25% dark pixels; label text needs 12% light
            // neutral and 25% dark.
            var hasColoredMark = glyphPixels * 100 >= total * 4 && backingPixels * 100 >= total * 25;
            var hasLabelText = characterPixels * 100 >= total * 12 && backingPixels * 100 >= total * 25;
            if (hasColoredMark)
            {
                markBands++;
            }

            if (hasColoredMark || hasLabelText)
            {
                qualifiedBands++;
            }
        }

        // If no band could be measured, the gap does not count against the prompt.
        if (bands == 0)
        {
            return true;
        }

        // Reads as (markBands >= 1 and at least half qualified) or at least 70% qualified.
        // Example: 4 bands, 1 mark, 2 qualified is 50%, so it passes.
        return markBands >= 1 && qualifiedBands * 100 >= bands * 50 ||
               qualifiedBands * 100 >= bands * 70;
    }

    // ─────────────── 多行 filter ───────────────

    /// <summary>
    /// 智能 OCR 过滤：把 OCR 出的整帧结果转换为"对白级"的字符串 + 它在原图中的归一化包围盒。
    /// 过滤掉 HUD 信息、按键提示、UI 选项等。
    /// </summary>
    public static FilteredOcrResult FilterSubtitleOcr(
        OcrResult? ocrResult,
        BgraImage frame,
        PixelRect roi,
        int renderedWidth,
        int renderedHeight,
        bool scoutPassApplied,
        SmartOcrFilterOptions options)
    {
        // Split and Floating layouts take the single-panel chain; every other mode takes the
        // caption chain.
        var singlePanel = options.LayoutMode is SubtitleLayoutMode.Split or SubtitleLayoutMode.Floating;
        return BuildFilteredSubtitle(ocrResult, frame, roi, renderedWidth, renderedHeight, scoutPassApplied, options, singlePanel);
    }

    public static FilteredOcrResult BuildFilteredSubtitle(
        OcrResult? ocrResult,
        BgraImage frame,
        PixelRect roi,
        int renderedWidth,
        int renderedHeight,
        bool scoutPassApplied,
        SmartOcrFilterOptions options,
        bool singlePanel,
        IReadOnlyCollection<string>? knownSpeakers = null)
    {
        // With no line data, FullText is returned trimmed, with no box and no reason; with nothing
        // at all, the reason is "empty-ocr".
        if (ocrResult is null || ocrResult.Lines is null || ocrResult.Lines.Count == 0)
        {
            return string.IsNullOrWhiteSpace(ocrResult?.FullText)
                ? new FilteredOcrResult(string.Empty, null, "empty-ocr")
                : new FilteredOcrResult(ocrResult.FullText.Trim(), null, null);
        }

        // 识别结果必须落到原始 framebuffer 坐标系，后续 highlight 才能稳定对白。
        // didScout=true 时 OCR 坐标按 0.5 缩放；否则按 1:1。
        var scale = scoutPassApplied ? 0.5 : 1.0;

        // Each kept entry holds trimmed text, its box in frame pixels, and word boxes scaled the
        // same way.
        var kept = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(ocrResult.Lines.Count);
        foreach (var line in ocrResult.Lines)
        {
            // Blank lines and lines that ContainsVietnameseDiacritics flags are skipped before any
            // geometry work.
            if (string.IsNullOrWhiteSpace(line.Text) || ContainsVietnameseDiacritics(line.Text))
                continue;

            // ScaleBounds clamps to the frame, so boxes lying wholly outside can collapse and are
            // dropped.
            var sourceBounds = ScaleBounds(line.Bounds, scale, frame.Width, frame.Height);
            if (sourceBounds.IsEmpty)
                continue;

            // Filters small text by height relative to the frame. Example: a 12 px line in a 720
            // px frame gives 0.0167, which a 0.02 threshold drops.
            if (options.MinLineHeightRatio > 0 && frame.Height > 0)
            {
                var heightRatio = (double)sourceBounds.Height / frame.Height;
                if (heightRatio < options.MinLineHeightRatio)
                    continue;
            }

            if (options.MinContrastThreshold > 0)
            {
                // The value TextImageProcessor.MeasureTextHeight returns for the line box is
                // compared with MinContrastThreshold; a zero threshold skips the measurement.
                var lineContrast = TextImageProcessor.MeasureTextHeight(
                    frame.Pixels, frame.Width, frame.Height, frame.Stride, sourceBounds);
                if (lineContrast < options.MinContrastThreshold)
                    continue;
            }

            // Words are copied with the record 'with' expression, so the caller's OcrWord values
            // keep their original bounds.
            var scaledWords = new List<OcrWord>(line.Words.Count);
            foreach (var word in line.Words)
            {
                var scaledWord = ScaleBounds(word.Bounds, scale, frame.Width, frame.Height);
                scaledWords.Add(word with { Bounds = scaledWord });
            }

            // The skew test needs word boxes; lines with fewer than three words are never dropped
            // as skewed.
            if (options.IgnoreSkewedText && IsSkewedTextLine(scaledWords))
                continue;

            kept.Add((line.Text.Trim(), sourceBounds, scaledWords));
        }

        if (kept.Count == 0)
            return new FilteredOcrResult(string.Empty, null, "no-usable-ocr-lines");

        // Caption chain order: edge HUD, then the menu test, then prompt removal. Each step that
        // empties the list returns its own reason string.
        if (!singlePanel)
        {
            if (options.IgnoreCenterOutliers)
            {
                kept = FilterEdgeHudLines(kept, frame.Width);
                if (kept.Count == 0)
                    return new FilteredOcrResult(string.Empty, null, "caption-center-outlier");
            }

            // The menu test sees the lines before prompt removal, so prompt lines still count
            // toward the four-line minimum and the token ratio.
            if (options.IgnoreUiMenuBlocks && IsUiMenuBlock(kept))
            {
                return new FilteredOcrResult(string.Empty, null, "ui-menu-block");
            }

            if (options.IgnoreUiMenuBlocks)
            {
                kept = FilterTopCornerUiPrompts(kept, frame);
                if (kept.Count == 0)
                    return new FilteredOcrResult(string.Empty, null, "top-corner-ui-prompt");
            }
        }
        else
        {
            if (options.IgnoreUiMenuBlocks && IsUiMenuBlock(kept))
            {
                return new FilteredOcrResult(string.Empty, null, "ui-menu-block");
            }

            if (options.IgnoreUiMenuBlocks)
            {
                kept = FilterTopCornerUiPrompts(kept, frame);
                if (kept.Count == 0)
                    return new FilteredOcrResult(string.Empty, null, "top-corner-ui-prompt");
            }

            kept = MergeSameRowLines(kept);
            kept = RemoveSeparatorLines(kept);
            // Empty here means every row was a separator.
            if (kept.Count == 0)
                return new FilteredOcrResult(string.Empty, null, "vertical-comment");

            if (options.IgnoreCenterOutliers)
            {
                kept = FilterCornerHudLines(kept, frame.Width);
                if (kept.Count == 0)
                    return new FilteredOcrResult(string.Empty, null, "caption-center-outlier");
            }

            kept = MergeSpeakerHeader(kept, frame.Width, knownSpeakers);
        }

        // minX and minY start at int.MaxValue, but kept is non-empty here, so both are always
        // replaced.
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = 0;
        var maxY = 0;
        var heightSum = 0.0;
        foreach (var line in kept)
        {
            minX = Math.Min(minX, line.Bounds.X);
            minY = Math.Min(minY, line.Bounds.Y);
            maxX = Math.Max(maxX, line.Bounds.X + line.Bounds.Width);
            maxY = Math.Max(maxY, line.Bounds.Y + line.Bounds.Height);
            heightSum += line.Bounds.Height;
        }

        // 触边检测：bbox 紧贴/越过帧边缘 ±3px 视为被画面边界截断
        var edgeFlags = 0;
        // Bit flags for a box within 3 px of a frame edge: 1 left, 2 top, 4 right, 8 bottom.
        if (minX <= 3) edgeFlags |= 0x1;
        if (minY <= 3) edgeFlags |= 0x2;
        if (maxX >= frame.Width - 3) edgeFlags |= 0x4;
        if (maxY >= frame.Height - 3) edgeFlags |= 0x8;

        // The box is offset by the ROI origin and divided by the rendered size. Example: roi.Y
        // 540, minY 100, height 1080 gives 0.593. Width and height are clamped so that the box
        // never passes 1.
        var safeWidth = Math.Max(1, renderedWidth);
        var safeHeight = Math.Max(1, renderedHeight);
        var normalizedX = Math.Clamp((roi.X + minX) / (double)safeWidth, 0, 1);
        var normalizedY = Math.Clamp((roi.Y + minY) / (double)safeHeight, 0, 1);
        var normalizedWidth = Math.Clamp((maxX - minX) / (double)safeWidth, 0, 1 - normalizedX);
        var normalizedHeight = Math.Clamp((maxY - minY) / (double)safeHeight, 0, 1 - normalizedY);
        // Average line height in rendered units, used as a character-size hint.
        var normalizedCharHeight = Math.Clamp(heightSum / kept.Count / safeHeight, 0, 1);

        var normalizedBox = new SubtitleNormBoxDto(
            normalizedX, normalizedY, normalizedWidth, normalizedHeight, normalizedCharHeight, edgeFlags);

        // Lines are joined with newlines in their final list order.
        var combined = string.Join('\n', kept.Select(static line => line.Text));
        return new FilteredOcrResult(combined, normalizedBox, null);
    }

    /// <summary>
    /// Returns the first signal that applies. A colon line with a plausible speaker gives Overflow.
    /// Any colon or semicolon otherwise gives None. Then the top two probe rows are graded: a
    /// narrow header with a strong name gives Clipped if a separator was seen or the body lines up
    /// left, and Collision if the body is much wider and ends a sentence.
    /// </summary>
    public static SubtitleLayoutProbeSignal ProbeSubtitleLayout(
        OcrResult? result,
        int renderedWidth,
        int renderedHeight,
        bool scoutPassApplied)
    {
        if (result is null || result.Lines is null || result.Lines.Count == 0)
            return SubtitleLayoutProbeSignal.None;

        foreach (var line in result.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text) || ContainsVietnameseDiacritics(line.Text))
                continue;

            // Overflow needs a name of two or more characters starting uppercase, not in
            // NonCharacterColonLabels, scoring at least 6, and content with a letter.
            if (SpeakerParser.TryParseColonLine(line.Text, out var speaker, out var content) &&
                speaker.Length >= 2 &&
                char.IsUpper(speaker[0]) &&
                !NonCharacterColonLabels.Contains(speaker) &&
                SpeakerParser.ScoreSpeakerName(speaker) >= 6 &&
                content.Any(char.IsLetter))
            {
                return SubtitleLayoutProbeSignal.Overflow;
            }
        }

        if (HasColonLines(result.Lines))
            return SubtitleLayoutProbeSignal.None;

        if (result.Lines.Count < 2 || renderedWidth <= 0)
            return SubtitleLayoutProbeSignal.None;

        // The rendered size only clamps the probe boxes; rows come back merged, with separators
        // and corner prompts removed.
        if (!TryBuildProbeRows(result.Lines, renderedWidth, renderedHeight, scoutPassApplied, out var rows, out var hasSeparator))
            return SubtitleLayoutProbeSignal.None;

        var header = rows[0];
        var body = rows[1];
        // A header wider than 36% of the render is too wide for a name.
        if (header.Bounds.Width > renderedWidth * 0.36)
            return SubtitleLayoutProbeSignal.None;

        if (!SpeakerParser.TryParseSpeakerHeader(header.Text, body.Text, null, out var name) ||
            SpeakerParser.ScoreSpeakerName(name) < 8)
            return SubtitleLayoutProbeSignal.None;

        if (hasSeparator)
            return SubtitleLayoutProbeSignal.Clipped;

        // Tolerance is max(28, 8% width); at width 1280 it is 102.4 px.
        var leftAligned = Math.Abs(body.Bounds.X - header.Bounds.X) <= Math.Max(28d, renderedWidth * 0.08);
        var widerBody = body.Bounds.Width >= header.Bounds.Width * 1.25;
        var endsSentence = EndsWithSentencePunctuation(body.Text);
        if (leftAligned && (widerBody || endsSentence))
            return SubtitleLayoutProbeSignal.Clipped;

        // Reached only when the body is not left-aligned, because an aligned body ending a
        // sentence already returned Clipped.
        if (body.Bounds.Width >= header.Bounds.Width * 1.6 && endsSentence)
            return SubtitleLayoutProbeSignal.Collision;

        return SubtitleLayoutProbeSignal.None;
    }

    /// <summary>
    /// Starts from ProbeSubtitleLayout and only ever replaces its signal with Fits. This happens
    /// when a short, valid speaker header sits over a body that is centred under it, at least 1.6
    /// times as wide, and not left-aligned, and the last row ends a sentence. Every failed check
    /// returns the probe signal unchanged.
    /// </summary>
    public static SubtitleLayoutProbeSignal ClassifySubtitleLayout(
        OcrResult? result,
        BgraImage? frame,
        bool scoutPassApplied)
    {
        if (frame is null)
            return SubtitleLayoutProbeSignal.None;

        var signal = ProbeSubtitleLayout(result, frame.Width, frame.Height, scoutPassApplied);
        if (signal == SubtitleLayoutProbeSignal.Overflow)
            return signal;

        if (result is null || result.Lines is null || result.Lines.Count < 2)
            return signal;

        if (frame.Width <= 0 || frame.Height <= 0)
            return signal;

        if (HasColonLines(result.Lines))
            return signal;

        if (!TryBuildProbeRows(result.Lines, frame.Width, frame.Height, scoutPassApplied, out var rows, out var hasSeparator))
            return signal;

        if (hasSeparator)
            return signal;

        var header = rows[0];
        var body = rows[1];
        if (header.Bounds.Width > frame.Width * 0.36)
            return signal;

        if (!SpeakerParser.TryParseSpeakerHeader(header.Text, body.Text, null, out var speaker))
            return signal;

        // Three-character names need a score of only 5; others need 8.
        var minimumScore = speaker.Length == 3 ? 5 : 8;
        if (SpeakerParser.ScoreSpeakerName(speaker) < minimumScore)
            return signal;

        if (!LooksLikeSpeakerAndBody(header.Text, body.Text))
            return signal;

        // Probe row bounds are already scaled, so the OCR lines passed along are halved too when
        // the scout pass ran. That keeps all boxes given to EvaluateRegionPair in frame pixels.
        IReadOnlyList<OcrLine> lines = scoutPassApplied
            ? ScaleLineToRoi(result.Lines, 0.5, frame.Width, frame.Height)
            : result.Lines;
        if (!TextImageProcessor.EvaluateRegionPair(
                frame.Pixels, frame.Width, frame.Height, frame.Stride, header.Bounds, body.Bounds, lines).Item1)
            return signal;

        // A left-aligned body counts as clipped rather than centred, so it keeps the probe signal.
        var tolerance = Math.Max(28d, frame.Width * 0.08);
        if (Math.Abs(body.Bounds.X - header.Bounds.X) <= tolerance)
            return signal;

        var headerCenterX = header.Bounds.X + header.Bounds.Width * 0.5;
        var bodyCenterX = body.Bounds.X + body.Bounds.Width * 0.5;
        var centered = Math.Abs(headerCenterX - bodyCenterX) <= tolerance;
        // Sentence punctuation is read from the last row, which may differ from the body row when
        // there are three or more rows.
        var endsSentence = EndsWithSentencePunctuation(rows[^1].Text);
        var muchWider = body.Bounds.Width >= header.Bounds.Width * 1.6;
        return centered && muchWider && endsSentence ? SubtitleLayoutProbeSignal.Fits : signal;
    }

    // ─────────────── 辅助判断 ───────────────

    private static bool HasColonLines(IReadOnlyList<OcrLine> lines)
    {
        // Semicolons count as colons here. Lines skipped by the diacritic test cannot block either
        // probe.
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i].Text;
            if (string.IsNullOrWhiteSpace(text) || ContainsVietnameseDiacritics(text))
                continue;

            if (text.Contains(':') || text.Contains(';'))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the rows both probes grade. Lines are scaled, clamped to the rendered size and given
    /// empty word lists. The build fails with fewer than two candidates or a menu block; rows are
    /// then merged by height and cleaned, and at least two must remain. On failure rows may be
    /// empty.
    /// </summary>
    private static bool TryBuildProbeRows(
        IReadOnlyList<OcrLine> lines,
        int renderedWidth,
        int renderedHeight,
        bool scoutPassApplied,
        out List<(string Text, PixelRect Bounds, List<OcrWord> Words)> rows,
        out bool hasSeparator)
    {
        rows = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>();
        hasSeparator = false;
        var scale = scoutPassApplied ? 0.5 : 1.0;
        var candidates = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(lines.Count);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text) || ContainsVietnameseDiacritics(line.Text))
                continue;

            var bounds = ScaleBounds(line.Bounds, scale, Math.Max(1, renderedWidth), Math.Max(1, renderedHeight));
            if (!bounds.IsEmpty)
                candidates.Add((line.Text.Trim(), bounds, new List<OcrWord>()));
        }

        if (candidates.Count < 2 || IsUiMenuBlock(candidates))
            return false;

        rows = MergeSameRowLines(candidates);
        // hasSeparator is recorded before separators are removed, since removal would erase that
        // evidence.
        hasSeparator = rows.Any(static row => SpeakerParser.IsSeparatorLine(row.Text));
        rows = RemoveSeparatorLines(rows);
        rows.RemoveAll(static row => CornerHudPrompts.Contains(row.Text.Trim().Trim('[', ']', '(', ')', '•', '·')));
        return rows.Count >= 2;
    }

    /// <summary>
    /// Both parts must be free of decoration symbols, and the body needs at least four letters.
    /// </summary>
    private static bool LooksLikeSpeakerAndBody(string header, string body)
    {
        if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(body))
            return false;

        var letters = 0;
        foreach (var ch in body)
        {
            if (char.IsLetter(ch))
            {
                letters++;
            }
            else if (IsDecorationSymbol(ch))
            {
                return false;
            }
        }

        foreach (var ch in header)
        {
            if (IsDecorationSymbol(ch))
                return false;
        }

        return letters >= 4;
    }

    private static bool IsDecorationSymbol(char ch) =>
        ch is '*' or '+' or '<' or '=' or '>' or '\\' or '^' or '_' or '`' or '{' or '|' or '}' or '~' or '•';

    /// <summary>
    /// Closing quotes and an ellipsis count as sentence ends as well as . ! ?.
    /// </summary>
    private static bool EndsWithSentencePunctuation(string text)
    {
        var trimmed = text.TrimEnd();
        return trimmed[^1] is '!' or '"' or '.' or '?' or '”' or '…';
    }

    /// <summary>
    /// Builds new lines with scaled bounds. Words are passed on unscaled, and the last two
    /// arguments are fixed at 1d and null.
    /// </summary>
    private static List<OcrLine> ScaleLineToRoi(IReadOnlyList<OcrLine> lines, double scale, int frameWidth, int frameHeight)
    {
        var result = new List<OcrLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            result.Add(new OcrLine(line.Text, ScaleBounds(line.Bounds, scale, frameWidth, frameHeight), line.Words, 1d, null));
        }
        return result;
    }

    /// <summary>只剩拟声词（或括号注释）的一行文本。</summary>
    public static bool IsInterjectionOnly(string text)
    {
        // Bracketed notes are removed first, then a speaker prefix if TryParseColonLine splits one
        // off. A line that was only notes, such as "(sighs)", gives true. Otherwise every
        // non-empty normalized token must be in InterjectionTokens.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var body = StageDirectionRegex().Replace(text, "").Trim();
        if (SpeakerParser.TryParseColonLine(body, out _, out var content))
            body = content.Trim();

        if (body.Length == 0)
            return true;

        var tokens = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return true;

        foreach (var token in tokens)
        {
            var word = NormalizeCaptionToken(token);
            if (word.Length != 0 && !InterjectionTokens.Contains(word))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the same stripping as IsInterjectionOnly. The answer is true only for 1 to 5 words that
    /// are all basic trivial words or known speaker names; a line empty after stripping is also
    /// true, and more than five words is false.
    /// </summary>
    public static bool IsSpokenDialogue(string text, IReadOnlyCollection<string>? knownSpeakers = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var body = StageDirectionRegex().Replace(text, "").Trim();
        if (SpeakerParser.TryParseColonLine(body, out _, out var content))
            body = content.Trim();

        if (body.Length == 0)
            return true;

        var words = body.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeCaptionToken)
            .Where(static word => word.Length > 0)
            .ToArray();
        if (words.Length == 0 || words.Length > 5)
            return false;

        foreach (var word in words)
        {
            if (BasicTrivialWords.Contains(word))
                continue;

            // The LINQ Contains overload with a comparer ignores case, so "KAI" matches a known
            // speaker "Kai".
            if (knownSpeakers is not null &&
                knownSpeakers.Contains(word, StringComparer.OrdinalIgnoreCase))
                continue;

            return false;
        }

        return true;
    }

    /// <summary>屏幕边角的短文本：若画面中部还有宽文本行，或它本身是按键提示，则视为 HUD 丢弃。</summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> FilterEdgeHudLines(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines,
        int roiWidth)
    {
        // A short line (14 characters or fewer) hugging the left or right edge is dropped when any
        // wide centre line exists or its text is a corner prompt. Example width 1920: the left
        // edge means centre under 153.6 and right end under 422.4.
        if (roiWidth <= 0)
            return lines;

        var anyLong = lines.Any(l => IsWideCenterLine(l, roiWidth));
        var column = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(lines.Count);
        foreach (var l in lines)
        {
            var cx = l.Bounds.X + l.Bounds.Width * 0.5;
            var edgeLeft = cx < roiWidth * 0.08 && l.Bounds.X + l.Bounds.Width < roiWidth * 0.22;
            var edgeRight = cx > roiWidth * 0.92 && l.Bounds.X > roiWidth * 0.78;
            if ((edgeLeft || edgeRight) && l.Text.Length <= 14)
            {
                var trimmed = l.Text.Trim().Trim('[', ']', '(', ')', '•', '·');
                if (anyLong || CornerHudPrompts.Contains(trimmed))
                {
                    continue;
                }
            }
            column.Add(l);
        }
        return column;
    }

    /// <summary>对白框模式的边角 HUD 过滤：左上角紧贴正文上方的短行（说话人名字）保留。</summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> FilterCornerHudLines(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines,
        int roiWidth)
    {
        // Corner prompts are dropped anywhere on screen. An edge line that is first in the list is
        // kept when the next line starts within max(28, 10% width) of its X and at least 35% of
        // its height lower, as a name above dialogue. Other edge lines are dropped only when a
        // wide centre line exists.
        if (roiWidth <= 0)
            return lines;

        var anyLong = lines.Any(l => IsWideCenterLine(l, roiWidth));
        var column = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            var l = lines[index];
            var trimmed = l.Text.Trim().Trim('[', ']', '(', ')', '•', '·');
            if (CornerHudPrompts.Contains(trimmed))
                continue;

            var cx = l.Bounds.X + l.Bounds.Width * 0.5;
            var edgeLeft = cx < roiWidth * 0.08 && l.Bounds.X + l.Bounds.Width < roiWidth * 0.22;
            var edgeRight = cx > roiWidth * 0.92 && l.Bounds.X > roiWidth * 0.78;
            if ((edgeLeft || edgeRight) && l.Text.Length <= 14)
            {
                if (edgeLeft && index == 0 && lines.Count >= 2)
                {
                    var next = lines[1];
                    if (Math.Abs(next.Bounds.X - l.Bounds.X) <= Math.Max(28d, roiWidth * 0.1) &&
                        next.Bounds.Y >= l.Bounds.Y + l.Bounds.Height * 0.35)
                    {
                        column.Add(l);
                        continue;
                    }
                }

                if (anyLong)
                    continue;
            }

            column.Add(l);
        }
        return column;
    }

    /// <summary>
    /// A line counts as wide and central when its centre lies between 18% and 82% of the width and
    /// it spans at least 12% of it. At 1920 px that is a centre from 345.6 to 1574.4 and a width of
    /// at least 230.4.
    /// </summary>
    private static bool IsWideCenterLine((string Text, PixelRect Bounds, List<OcrWord> Words) line, int width)
    {
        var centerX = line.Bounds.X + line.Bounds.Width * 0.5;
        return centerX >= width * 0.18 &&
               centerX <= width * 0.82 &&
               line.Bounds.Width >= width * 0.12;
    }

    /// <summary>剔除手柄按键提示行。</summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> FilterTopCornerUiPrompts(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines,
        BgraImage frame)
    {
        // Removes every line that IsDialogueLineWithWords accepts, using its word boxes for the
        // icon bounds.
        var column = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(lines.Count);
        foreach (var l in lines)
        {
            if (!IsDialogueLineWithWords(l.Text, l.Bounds, l.Words, frame))
                column.Add(l);
        }
        return column;
    }

    /// <summary>把同一行上被 OCR 拆开的片段按 X 顺序合并成一行。</summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> MergeSameRowLines(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines)
    {
        // Lines are sorted by centre Y, then X, so rows form top to bottom; each line joins the
        // newest row whose mean centre is close enough. Example: a row with centre 100 and mean
        // height 20, and a line of height 24 with centre 109, give tolerance 20; since 9 <= 10.4,
        // the line joins the row.
        if (lines.Count <= 1)
            return lines;

        var sorted = lines
            .OrderBy(static line => line.Bounds.Y + line.Bounds.Height * 0.5)
            .ThenBy(static line => line.Bounds.X)
            .ToList();
        var rows = new List<List<(string Text, PixelRect Bounds, List<OcrWord> Words)>>();
        foreach (var line in sorted)
        {
            var centerY = line.Bounds.Y + line.Bounds.Height * 0.5;
            var placed = false;
            for (var index = rows.Count - 1; index >= 0; index--)
            {
                var row = rows[index];
                var rowCenterY = row.Average(static item => item.Bounds.Y + item.Bounds.Height * 0.5);
                // Tolerance uses the smaller of the line height and the row's mean height, with a
                // floor of 6 px, so a tall fragment cannot pull in a neighbouring row.
                var tolerance = Math.Max(6d, Math.Min(line.Bounds.Height, row.Average(static item => (double)item.Bounds.Height)));
                if (Math.Abs(centerY - rowCenterY) <= tolerance * 0.52)
                {
                    row.Add(line);
                    placed = true;
                    break;
                }
            }

            if (!placed)
                rows.Add([line]);
        }

        var merged = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(rows.Count);
        foreach (var row in rows)
        {
            // A single-fragment row keeps its original tuple, words included.
            if (row.Count == 1)
            {
                merged.Add(row[0]);
                continue;
            }

            // Fragments are sorted by X, so text, the union box and the word list all read left to
            // right.
            row.Sort(static (a, b) => a.Bounds.X.CompareTo(b.Bounds.X));
            var text = string.Join(' ', row.Select(static item => item.Text.Trim()).Where(static part => part.Length > 0));
            var left = row.Min(static item => item.Bounds.X);
            var top = row.Min(static item => item.Bounds.Y);
            var right = row.Max(static item => item.Bounds.X + item.Bounds.Width);
            var bottom = row.Max(static item => item.Bounds.Y + item.Bounds.Height);
            var words = new List<OcrWord>(row.Sum(static item => item.Words.Count));
            foreach (var item in row)
            {
                words.AddRange(item.Words);
            }

            merged.Add((text, new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)), words));
        }

        return merged;
    }

    /// <summary>
    /// Drops rows that SpeakerParser.IsSeparatorLine matches; order is kept.
    /// </summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> RemoveSeparatorLines(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines)
    {
        if (lines.Count == 0)
            return lines;

        var kept = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(lines.Count);
        foreach (var line in lines)
        {
            if (!SpeakerParser.IsSeparatorLine(line.Text))
                kept.Add(line);
        }
        return kept;
    }

    /// <summary>第一行是人名、第二行是台词正文时，合并为一条 caption。</summary>
    private static List<(string Text, PixelRect Bounds, List<OcrWord> Words)> MergeSpeakerHeader(
        List<(string Text, PixelRect Bounds, List<OcrWord> Words)> rows,
        int canvasWidth,
        IReadOnlyCollection<string>? knownSpeakers)
    {
        // Merges only when no row is already in a speaker form, the header is no wider than 46% of
        // the canvas, and TryParseSpeakerHeader accepts rows 0 and 1. The merged row becomes
        // "speaker: body" with the union box and both word lists; later rows follow unchanged.
        if (rows.Count < 2)
            return rows;

        foreach (var row in rows)
        {
            if (SpeakerParser.TryParseColonLine(row.Text, out _, out _) ||
                SpeakerParser.TryParseSpeakerDialogue(row.Text, out _, out _, out _))
                return rows;
        }

        var header = rows[0];
        var body = rows[1];
        if (canvasWidth > 0 && header.Bounds.Width > canvasWidth * 0.46)
            return rows;

        if (!SpeakerParser.TryParseSpeakerHeader(header.Text, body.Text, knownSpeakers, out var speaker))
            return rows;

        var merged = new List<(string Text, PixelRect Bounds, List<OcrWord> Words)>(rows.Count - 1);
        var text = speaker + ": " + body.Text;
        var bounds = UnionBounds(header.Bounds, body.Bounds);
        var words = new List<OcrWord>(header.Words.Count + body.Words.Count);
        words.AddRange(header.Words);
        words.AddRange(body.Words);
        merged.Add((text, bounds, words));
        for (var index = 2; index < rows.Count; index++)
        {
            merged.Add(rows[index]);
        }

        return merged;
    }

    /// <summary>
    /// Smallest box covering both, with width and height at least 1.
    /// </summary>
    private static PixelRect UnionBounds(PixelRect first, PixelRect second)
    {
        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        var right = Math.Max(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Max(first.Y + first.Height, second.Y + second.Height);
        return new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// 对白框主体里游戏 UI / 菜单：同一行上有多个相隔较远的块，或大部分词是数字 / 大写开头的标签。
    /// </summary>
    private static bool IsUiMenuBlock(List<(string Text, PixelRect Bounds, List<OcrWord> Words)> lines)
    {
        // Flags a menu when there are at least four lines and any one of three tests passes: one
        // row of three or more boxes with two gaps over 24 px; any two lines on one centre line
        // more than 14 px apart; or at least 6 tokens with 65% or more of them label-like.
        if (lines.Count < 4)
            return false;

        for (var i = 0; i < lines.Count; i++)
        {
            var anchor = lines[i].Bounds;
            var anchorCenterY = anchor.Y + anchor.Height * 0.5;
            var rowBounds = new List<PixelRect>(4) { anchor };
            for (var j = 0; j < lines.Count; j++)
            {
                if (j == i)
                    continue;

                var other = lines[j].Bounds;
                var otherCenterY = other.Y + other.Height * 0.5;
                var tolerance = Math.Max(4, Math.Min(anchor.Height, other.Height));
                // Boxes share a row when their centres differ by at most 0.65 of the smaller
                // height, with a floor of 4 px.
                if (Math.Abs(anchorCenterY - otherCenterY) <= tolerance * 0.65)
                    rowBounds.Add(other);
            }

            if (rowBounds.Count >= 3)
            {
                rowBounds.Sort(static (a, b) => a.X.CompareTo(b.X));
                var wideGaps = 0;
                for (var k = 1; k < rowBounds.Count; k++)
                {
                    if (rowBounds[k].X - (rowBounds[k - 1].X + rowBounds[k - 1].Width) > 24)
                        wideGaps++;
                }

                if (wideGaps >= 2)
                    return true;
            }
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var current = lines[i].Bounds;
            var currentCenterY = current.Y + current.Height * 0.5;
            for (var j = i + 1; j < lines.Count; j++)
            {
                var other = lines[j].Bounds;
                var otherCenterY = other.Y + other.Height * 0.5;
                var tolerance = Math.Max(4, Math.Min(current.Height, other.Height));
                // Gap is the horizontal distance between the two boxes in either order; it is
                // negative when they overlap.
                var gap = Math.Max(other.X - (current.X + current.Width), current.X - (other.X + other.Width));
                // The tighter 0.45 tolerance and the 14 px gap mean that two same-height fragments
                // side by side already mark a menu.
                if (Math.Abs(currentCenterY - otherCenterY) <= tolerance * 0.45 && gap > 14)
                    return true;
            }
        }

        var tokenCount = 0;
        var uiTokenCount = 0;
        foreach (var line in lines)
        {
            foreach (var piece in line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var token = NormalizeCaptionToken(piece);
                if (token.Length == 0)
                    continue;

                tokenCount++;
                var hasDigit = token.Any(char.IsDigit);
                var startsUpper = char.IsUpper(token[0]);
                // Non-letters are ignored in the caps test, so "OK!" counts after normalization
                // and "12" counts through its digits.
                var allCaps = token.Length >= 2 && token.All(static c => !char.IsLetter(c) || char.IsUpper(c));
                if (hasDigit || startsUpper || allCaps)
                    uiTokenCount++;
            }
        }

        // Example: 8 tokens with 6 label-like gives 0.75, so the block is a menu; 5 tokens can
        // never trigger this test.
        return tokenCount >= 6 && (double)uiTokenCount / tokenCount >= 0.65;
    }

    /// <summary>
    /// Floors the origin and ceils the size, then clamps so the box stays in the frame. Example at
    /// 0.5: X=101, W=31 gives x=50, w=16.
    /// </summary>
    private static PixelRect ScaleBounds(PixelRect bounds, double scale, int frameWidth, int frameHeight)
    {
        var x = Math.Clamp((int)Math.Floor(bounds.X * scale), 0, Math.Max(0, frameWidth - 1));
        var y = Math.Clamp((int)Math.Floor(bounds.Y * scale), 0, Math.Max(0, frameHeight - 1));
        var width = Math.Clamp((int)Math.Ceiling(bounds.Width * scale), 0, Math.Max(0, frameWidth - x));
        var height = Math.Clamp((int)Math.Ceiling(bounds.Height * scale), 0, Math.Max(0, frameHeight - y));
        return new PixelRect(x, y, width, height);
    }

    /// <summary>
    /// Only leading and trailing punctuation is removed, so "'Hey!'" becomes "Hey" while "don't" is
    /// unchanged.
    /// </summary>
    private static string NormalizeCaptionToken(string token) =>
        token.Trim('.', ',', '!', '?', ':', ';', '"', '\'', '(', ')', '[', ']', '-', '—', '…');

    /// <summary>文本里出现越南语字母 / 声调字符（通常是已经翻译过的覆盖层文字）。</summary>
    public static bool ContainsVietnameseDiacritics(string text)
    {
        // Returns true on any character from U+1EA0 to U+1EF9. Otherwise it needs one character
        // from the accented vowel set and one from the letter set; for example "Đá" has both.
        // ASCII characters are skipped.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var hasToneMark = false;
        var hasVietnameseLetter = false;
        foreach (var ch in text)
        {
            if (ch <= 127)
                continue;

            if (ch >= '\u1EA0' && ch <= '\u1EF9')
                return true;

            if (ch is 'Á' or 'Ì' or 'Í' or 'Ò' or 'Ó' or 'Ú' or 'Ý' or 'á' or 'ì' or 'í' or 'ò' or 'ó' or 'ú' or 'ý')
            {
                hasToneMark = true;
            }
            else if (ch is 'Â' or 'Ê' or 'Ô' or 'â' or 'ê' or 'ô' or
                     'Ă' or 'ă' or 'Đ' or 'đ' or 'Ĩ' or 'ĩ' or 'Ũ' or 'ũ' or 'Ơ' or 'ơ' or 'Ư' or 'ư')
            {
                hasVietnameseLetter = true;
            }

            if (hasToneMark && hasVietnameseLetter)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Compares the centres of the leftmost and rightmost words. The line counts as skewed when
    /// their vertical offset exceeds 0.14 of the horizontal span; spans under 60 px are never
    /// skewed. Example: span 200 and offset 30 give 0.15, so the line is dropped.
    /// </summary>
    private static bool IsSkewedTextLine(List<OcrWord> words)
    {
        if (words.Count < 3)
            return false;

        var minWord = words[0];
        var maxWord = words[0];
        foreach (var word in words)
        {
            if (word.Bounds.X + word.Bounds.Width * 0.5 < minWord.Bounds.X + minWord.Bounds.Width * 0.5)
            {
                minWord = word;
            }
            if (word.Bounds.X + word.Bounds.Width * 0.5 > maxWord.Bounds.X + maxWord.Bounds.Width * 0.5)
            {
                maxWord = word;
            }
        }

        var firstY = minWord.Bounds.Y + minWord.Bounds.Height * 0.5;
        var lastY = maxWord.Bounds.Y + maxWord.Bounds.Height * 0.5;
        var xSpan = maxWord.Bounds.X + maxWord.Bounds.Width * 0.5 - minWord.Bounds.X - minWord.Bounds.Width * 0.5;
        return xSpan < 60.0 ? false : Math.Abs(lastY - firstY) / xSpan > 0.14;
    }
}
