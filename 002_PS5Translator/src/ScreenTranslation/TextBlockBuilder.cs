/*
 * Turns OCR lines read from a captured BGRA frame into ScreenSurface objects whose ScreenTextBlock
 * entries each carry a placement rectangle, an erase rectangle, an alignment, an ink sample and a
 * normalized font height. BuildCandidates handles a whole frame: lines inside a region found by
 * BubbleLayout are projected into that region's canonical plane and grouped by BuildRowBlocks and
 * AddBodyBlocks into a Curved surface, while the remaining lines go through PrepareStructuredRows,
 * paragraph grouping, BuildBlocks and EqualizeFontHeights into a Flat surface. BuildRectifiedBlock
 * reuses the row path for lines already read from a rectified buffer, and BuildCropBlock turns
 * lines from a cropped buffer into one Shape block per line. The only state shared between calls
 * is the static token tables; icon rectangle lists are created per call and filled as tokens are
 * trimmed, so later gap and alignment steps see every icon found before them.
 */
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

public static class TextBlockBuilder
{
    /// <summary>
    /// Characters removed by TrimStart before a caption is compared with section titles or the
    /// sender hint. The space is in the set, so a run such as a marker, a space and another marker
    /// is stripped in one call.
    /// </summary>
    private static readonly char[] LeadingMarkers = { '<', '‹', '←', '•', '·', ' ' };

    /// <summary>
    /// Compared in IsIconToken against the upper-invariant form of a token, and a match always
    /// marks the token as an icon. Because only the upper-cased token is compared, an entry holding
    /// any lowercase letter could never match.
    /// </summary>
    private static readonly string[] IconGlyphPairs =
    {
        HashHelper.LookupString(1903, 53544, 2, -2078395651),
        HashHelper.LookupString(1904, 53546, 2, -123925349),
        HashHelper.LookupString(1905, 53548, 2, -540609895),
        HashHelper.LookupString(1906, 53550, 2, -141236849),
        HashHelper.LookupString(1907, 53552, 2, -235217377),
        HashHelper.LookupString(1908, 53554, 2, -1887362375),
        HashHelper.LookupString(1909, 53556, 2, -1022090039),
        HashHelper.LookupString(1910, 53558, 2, -2127432877),
        HashHelper.LookupString(1911, 53560, 2, -1290303083),
        HashHelper.LookupString(1912, 53562, 2, -1202564273),
    };

    /// <summary>
    /// A match here makes a token an icon only when its run has at most five words and either the
    /// whole run is mostly uppercase or the gap to the next word is at least max(6, 0.45 × line
    /// height).
    /// </summary>
    private static readonly string[] BulletTokens =
    {
        HashHelper.LookupString(791, 23693, 1, -948928257),
        HashHelper.LookupString(3986, 100837, 1, -1981964957),
        HashHelper.LookupString(3987, 100838, 1, -575649869),
        HashHelper.LookupString(3985, 100836, 1, -1214759617),
    };

    /// <summary>
    /// A match here makes a token an icon with no further condition, unlike the bullet and
    /// uppercase-line tables.
    /// </summary>
    private static readonly string[] SymbolTokens =
    {
        HashHelper.LookupString(4002, 100914, 1, -15908685),
        HashHelper.LookupString(4003, 100915, 2, -1221778277),
        HashHelper.LookupString(4004, 100917, 2, -1300940103),
        HashHelper.LookupString(4005, 100919, 3, -274713319),
        HashHelper.LookupString(4006, 100922, 2, -1220689157),
    };

    /// <summary>
    /// Counted as icons only on mostly uppercase lines of at most five words. The first entry is
    /// looked up with the same arguments as one of the separator glyphs tested in SplitWordRuns.
    /// </summary>
    private static readonly string[] UppercaseLineTokens =
    {
        HashHelper.LookupString(5, 608, 1, -1402668329),
        HashHelper.LookupString(4007, 100924, 3, -365194353),
        HashHelper.LookupString(4008, 100927, 3, -166067541),
    };

    /// <summary>
    /// Consulted only by the aspect-ratio test in IsBadgeToken: a letter-only token of up to three
    /// characters whose upper-case form is listed here is never taken as a badge by that test.
    /// </summary>
    private static readonly string[] KnownShortWords =
    {
        HashHelper.LookupString(4009, 100930, 2, -1432141095),
        HashHelper.LookupString(4010, 100932, 2, -623265751),
        HashHelper.LookupString(4011, 100934, 2, -736394703),
        HashHelper.LookupString(4012, 100936, 2, -1390045143),
        HashHelper.LookupString(4013, 100938, 2, -1678835579),
        HashHelper.LookupString(4014, 100940, 2, -308455265),
        HashHelper.LookupString(4015, 100942, 2, -1020565159),
        HashHelper.LookupString(4016, 100944, 2, -981759065),
        HashHelper.LookupString(4017, 100946, 2, -1167955237),
        HashHelper.LookupString(4018, 100948, 2, -2146411449),
        HashHelper.LookupString(4019, 100950, 2, -1839080747),
        HashHelper.LookupString(4020, 100952, 3, -505658491),
        HashHelper.LookupString(4021, 100955, 3, -898906743),
        HashHelper.LookupString(4022, 100958, 3, -291068835),
        HashHelper.LookupString(4023, 100961, 3, -334742135),
        HashHelper.LookupString(4024, 100964, 3, -1042105293),
        HashHelper.LookupString(4025, 100967, 3, -1559378561),
        HashHelper.LookupString(3821, 99367, 3, -689863349),
        HashHelper.LookupString(4026, 100970, 3, -1595337913),
        HashHelper.LookupString(4027, 100973, 3, -725890269),
        HashHelper.LookupString(4028, 100976, 3, -1018887311),
        HashHelper.LookupString(4029, 100979, 3, -1458228581),
        HashHelper.LookupString(4030, 100982, 3, -1400365565),
        HashHelper.LookupString(4031, 100985, 3, -513328743),
        HashHelper.LookupString(3818, 99358, 3, -1619087563),
        HashHelper.LookupString(4032, 100988, 3, -855837309),
        HashHelper.LookupString(3816, 99352, 3, -1303919793),
        HashHelper.LookupString(3820, 99364, 3, -78270289),
        HashHelper.LookupString(4033, 100991, 3, -831408409),
        HashHelper.LookupString(3836, 99412, 3, -729156713),
        HashHelper.LookupString(2064, 54356, 3, -158507915),
        HashHelper.LookupString(4034, 100994, 3, -2144079179),
    };

    /// <summary>
    /// A two-character trailing token is dropped as noise only when its upper-case form is listed
    /// here and, in addition, the text becomes translatable once the token is removed while it was
    /// not translatable with it.
    /// </summary>
    private static readonly string[] TrailingNoiseWords =
    {
        HashHelper.LookupString(4011, 100934, 2, -736394703),
        HashHelper.LookupString(4013, 100938, 2, -1678835579),
        HashHelper.LookupString(4035, 100997, 2, -809567745),
        HashHelper.LookupString(1338, 39221, 2, -1164855015),
        HashHelper.LookupString(4036, 100999, 2, -1663671549),
        HashHelper.LookupString(4010, 100932, 2, -623265751),
        HashHelper.LookupString(4015, 100942, 2, -1020565159),
        HashHelper.LookupString(4014, 100940, 2, -308455265),
        HashHelper.LookupString(4019, 100950, 2, -1839080747),
        HashHelper.LookupString(2066, 54361, 2, -1876494495),
        HashHelper.LookupString(4037, 101001, 2, -384022759),
        HashHelper.LookupString(4038, 101003, 2, -1433078059),
        HashHelper.LookupString(4018, 100948, 2, -2146411449),
        HashHelper.LookupString(2065, 54359, 2, -1601497841),
        HashHelper.LookupString(4016, 100944, 2, -981759065),
        HashHelper.LookupString(4017, 100946, 2, -1167955237),
        HashHelper.LookupString(4039, 101005, 2, -357457623),
        HashHelper.LookupString(4040, 101007, 2, -1019736673),
        HashHelper.LookupString(4041, 101009, 2, -1661245091),
        HashHelper.LookupString(4042, 101011, 2, -15323781),
        HashHelper.LookupString(4043, 101013, 2, -1742280381),
        HashHelper.LookupString(4044, 101015, 2, -2002258203),
        HashHelper.LookupString(4045, 101017, 2, -1968035975),
        HashHelper.LookupString(4046, 101019, 2, -721431893),
    };

    /// <summary>
    /// Words that LooksLikeNameWords accepts even when they do not start with an uppercase letter.
    /// Array.IndexOf uses ordinal string equality, so the match is case-sensitive.
    /// </summary>
    private static readonly string[] NameConnectorWords =
    {
        HashHelper.LookupString(3997, 100882, 2, -1852587401),
        HashHelper.LookupString(243, 5166, 3, -1960311485),
        HashHelper.LookupString(3995, 100878, 2, -1854610669),
        HashHelper.LookupString(2568, 68673, 1, -1831449397),
        HashHelper.LookupString(3996, 100880, 2, -1312670759),
    };

    /// <summary>
    /// Joins words, runs and paragraph lines everywhere below. As an expression-bodied property it
    /// performs the lookup again on every access instead of holding a cached value.
    /// </summary>
    private static string Separator => HashHelper.LookupString(495, 10991, 1, -706265577);

    /// <summary>
    /// A line or word run after icon trimming. The two flags record whether a token was removed at
    /// the start or end; BuildFlatSurface refuses to join flagged segments into paragraphs and
    /// ClassifyAlign uses them to pick Left or Right.
    /// </summary>
    private readonly struct OcrLineSegment
    {
        public OcrLineSegment(OcrLine line, bool hadLeadingIcon, bool hadTrailingIcon)
        {
            Line = line;
            HadLeadingIcon = hadLeadingIcon;
            HadTrailingIcon = hadTrailingIcon;
        }

        public OcrLine Line { get; }
        public bool HadLeadingIcon { get; }
        public bool HadTrailingIcon { get; }
    }

    /// <summary>
    /// One flat-path text group. Lines is a reference to a list that BuildFlatSurface appends to in
    /// place when a line joins, after which the struct is rebuilt with the longer Text, the
    /// enclosing Bounds and IsParagraph set to true.
    /// </summary>
    private readonly struct ParagraphGroup
    {
        public ParagraphGroup(string text, PixelRect bounds, List<OcrLine> lines, bool isParagraph, bool hadLeadingIcon, bool hadTrailingIcon)
        {
            Text = text;
            Bounds = bounds;
            Lines = lines;
            IsParagraph = isParagraph;
            HadLeadingIcon = hadLeadingIcon;
            HadTrailingIcon = hadTrailingIcon;
        }

        public string Text { get; }
        public PixelRect Bounds { get; }
        public List<OcrLine> Lines { get; }
        public bool IsParagraph { get; }
        public bool HadLeadingIcon { get; }
        public bool HadTrailingIcon { get; }
    }

    /// <summary>
    /// Returns at most two surfaces, the detected-region surface first and then the flat one. An
    /// empty result comes back for no lines, a non-positive buffer size, or a frame
    /// IsSystemOverlayScreen recognises.
    /// </summary>
    public static IReadOnlyList<ScreenSurface> BuildCandidates(
        IReadOnlyList<OcrLine> paddleLines,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        long frameSerial,
        SubtitleNormBoxDto? activeSubtitleBox,
        bool allowParagraphs)
    {
        if (paddleLines.Count == 0 || bufW <= 0 || bufH <= 0)
            return Array.Empty<ScreenSurface>();
        // Checked on the raw lines before any layout work, so such a frame costs no region
        // detection or pixel sampling.
        if (IsSystemOverlayScreen(paddleLines))
            return Array.Empty<ScreenSurface>();

        var results = new List<ScreenSurface>(2);
        // The curved path runs only when a region is detected with at least four member lines.
        // Those line indices are then withheld from the flat pass even if BuildDetectedSurface
        // returns null, so no line is placed on both surfaces.
        var detection = BubbleLayout.BuildTextRegion(paddleLines, bgra, bufW, bufH, stride);
        HashSet<int>? protectedLines = null;
        if (detection.Detected && detection.MemberLineIndices.Count >= 4)
        {
            protectedLines = new HashSet<int>(detection.MemberLineIndices);
            var detectedSurface = BuildDetectedSurface(detection, paddleLines, bgra, bufW, bufH, stride, frameSerial);
            if (detectedSurface != null)
                results.Add(detectedSurface);
        }

        // Lines keep their input order here; BuildFlatSurface sorts its segments by top and then
        // left before grouping.
        var leftToRight = new List<OcrLine>(paddleLines.Count);
        var iconBounds = new List<PixelRect>(12);
        for (var i = 0; i < paddleLines.Count; i++)
        {
            if (protectedLines != null && protectedLines.Contains(i))
                continue;

            var line = paddleLines[i];
            // A line that the subtitle filter knows as a word is kept as an icon rectangle rather
            // than text, so its box still narrows the gaps MeasureGaps measures around
            // neighbouring blocks.
            if (SubtitleFilter.IsKnownWord(line.Text.Trim()))
            {
                iconBounds.Add(line.Bounds);
                continue;
            }
            // Lines the subtitle filter rejects, judged against the active subtitle box, are
            // dropped without leaving any icon rectangle behind.
            if (SubtitleFilter.ShouldSkipSubtitle(line.Text, line.Confidence, OverlayNorm(line.Bounds, bufW, bufH), false, activeSubtitleBox))
                continue;
            leftToRight.Add(line);
        }

        if (leftToRight.Count > 0)
        {
            // Paragraph mode is passed on only when the caller allows it and no region with four
            // or more lines was detected, whether or not that region produced a surface.
            var block = BuildFlatSurface(
                leftToRight,
                iconBounds,
                bgra,
                bufW,
                bufH,
                stride,
                frameSerial,
                allowParagraphs && protectedLines == null);
            if (block != null)
                results.Add(block);
        }

        return results;
    }

    /// <summary>
    /// Builds one Curved surface from lines read in a rectified buffer. The square quad and
    /// homography are stored in the ScreenDetection built below, together with the buffer size, and
    /// every entry is clamped to that same buffer size first. Returns null for fewer than two
    /// usable lines, a buffer under 64 pixels on either side, or an invalid quad.
    /// </summary>
    public static ScreenSurface? BuildRectifiedBlock(
        IReadOnlyList<OcrLine> rectifiedLines,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        NormalizedQuad squareQuad,
        Homography homography,
        long frameSerial)
    {
        if (rectifiedLines.Count == 0 || bufW < 64 || bufH < 64 || !squareQuad.IsValid)
            return null;

        var entries = new List<(OcrLine Line, double Left, double Top, double Right, double Bottom)>(rectifiedLines.Count);
        for (var i = 0; i < rectifiedLines.Count; i++)
        {
            var line = rectifiedLines[i];
            var trimmed = line.Text.Trim();
            // Texts shorter than two characters after trimming are dropped before any filtering.
            if (trimmed.Length < 2)
                continue;
            var overlay = OverlayNorm(line.Bounds, bufW, bufH);
            if (SubtitleFilter.ShouldSkipSubtitle(trimmed, line.Confidence, overlay, true, null))
                continue;
            // A thin line in the top strip (normalized Y under 0.055 and height under 0.04) is
            // dropped when it contains either of two looked-up substrings or a degree sign; lower
            // or taller lines with the same text are kept.
            if (overlay.Y < 0.055 && overlay.Height < 0.04 &&
                (trimmed.Contains(HashHelper.LookupString(242, 5164, 2, -1167442763), StringComparison.OrdinalIgnoreCase) ||
                 trimmed.Contains(HashHelper.LookupString(3989, 100840, 2, -1592299113), StringComparison.OrdinalIgnoreCase) ||
                 trimmed.Contains('°', StringComparison.Ordinal)))
                continue;
            // Every entry is clamped to at least 4 pixels wide and tall inside the buffer. Example
            // with bufW 1280: X 1279 and width 10 give left clamp(1279, 0, 1276) = 1276 and right
            // clamp(1289, 1280, 1280) = 1280.
            var left = Math.Clamp(line.Bounds.X, 0, Math.Max(0, bufW - 4));
            var top = Math.Clamp(line.Bounds.Y, 0, Math.Max(0, bufH - 4));
            var right = Math.Clamp(line.Bounds.X + line.Bounds.Width, left + 4, bufW);
            var bottom = Math.Clamp(line.Bounds.Y + line.Bounds.Height, top + 4, bufH);

            entries.Add((line, left, top, right, bottom));
        }

        if (entries.Count < 2)
            return null;

        // Heights are floored at 4 and sorted; index count >> 1 picks the upper of the two middle
        // values for an even count. Example: heights 10, 12, 20, 30 give index 2, so the median is
        // 20.
        var heights = new List<double>(entries.Count);
        for (var i = 0; i < entries.Count; i++)
            heights.Add(Math.Max(4, entries[i].Bottom - entries[i].Top));
        heights.Sort();
        var medianHeight = heights[heights.Count >> 1];
        // Walks backwards so RemoveAt never shifts an entry that is still to be checked. A row is
        // removed when it is under 72% of the median height and either starts in the top 11.5% of
        // the buffer with at most 22 characters, or ends below 96.5% of the buffer height.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            var height = entry.Bottom - entry.Top;
            var strictSmallBadge = entry.Top < bufH * 0.115 &&
                                   height < medianHeight * 0.72 &&
                                   entry.Line.Text.Trim().Length <= 22;
            var lowSmallBadge = entry.Bottom > bufH * 0.965 &&
                                height < medianHeight * 0.72;
            if (strictSmallBadge || lowSmallBadge)
                entries.RemoveAt(i);
        }

        // Checked again because the badge removal above can leave fewer than two rows.
        if (entries.Count < 2)
            return null;

        // Sorted by top because InferSenderHint only looks at the first two rows and
        // BuildRowBlocks measures gaps between neighbours in this order.
        entries.Sort((a, b) => a.Top.CompareTo(b.Top));
        var senderHint = InferSenderHint(entries, bufW, bufH);
        return BuildRowBlocks(
            new ScreenDetection(true, squareQuad, bufW, bufH, homography, senderHint, Array.Empty<int>()),
            entries,
            bgra,
            bufW,
            bufH,
            stride,
            frameSerial,
            true);
    }

    /// <summary>
    /// Builds a Flat surface from lines whose boxes are in crop-local pixels over a buffer holding
    /// only the crop. Each kept line becomes one Shape block with a single line limit; no paragraph
    /// grouping is done. Output rectangles are converted to full-frame fractions by adding the crop
    /// origin and dividing by the full frame size.
    /// </summary>
    public static ScreenSurface? BuildCropBlock(
        IReadOnlyList<OcrLine> cropLocalLines,
        ReadOnlySpan<byte> bgra,
        PixelRect cropRectAbs,
        int bufWAbs,
        int bufHAbs,
        long frameSerial)
    {
        if (cropLocalLines.Count == 0 || cropRectAbs.Width < 32 || cropRectAbs.Height < 32 || bufWAbs <= 0 || bufHAbs <= 0)
            return null;

        var cropW = cropRectAbs.Width;
        var cropH = cropRectAbs.Height;
        var stride = cropW * 4;
        // The stride is derived as cropW × 4, so the buffer must hold the crop tightly packed with
        // no row padding; a shorter buffer returns null instead of being read past its end.
        if (bgra.Length < stride * cropH)
            return null;

        var usable = new List<OcrLine>(cropLocalLines.Count);
        var iconBounds = new List<PixelRect>(8);
        for (var i = 0; i < cropLocalLines.Count; i++)
        {
            var line = cropLocalLines[i];
            var trimmed = line.Text.Trim();
            if (trimmed.Length == 0)
                continue;
            if (SubtitleFilter.IsKnownWord(trimmed))
            {
                iconBounds.Add(line.Bounds);
                continue;
            }
            // Lines longer than 24 characters are skipped, but only after the known-word test, so
            // a known word of any length still becomes an icon box.
            if (trimmed.Length > 24)
                continue;
            // Position is shifted by the crop origin and divided by the full frame size, so the
            // subtitle filter judges the line where it sits in the whole frame.
            var overlay = new NormalizedRect(
                (double)(cropRectAbs.X + line.Bounds.X) / bufWAbs,
                (double)(cropRectAbs.Y + line.Bounds.Y) / bufHAbs,
                (double)line.Bounds.Width / bufWAbs,
                (double)line.Bounds.Height / bufHAbs);
            if (SubtitleFilter.ShouldSkipSubtitle(trimmed, line.Confidence, overlay, false, null))
                continue;
            usable.Add(line);
        }
        if (usable.Count == 0)
            return null;

        // The icon list returned here holds boxes trimmed at either end of a line, and known-word
        // boxes are added to it. ContainsNearbyBounds counts only the ones that start near a
        // line's right edge, so leading icons in the list do not make a line right-aligned.
        var (normalized, trailingIcons) = PrepareStructuredRows(usable);
        if (iconBounds.Count > 0)
            trailingIcons.AddRange(iconBounds);
        if (normalized.Count == 0)
            return null;

        var blocks = new List<ScreenTextBlock>(normalized.Count);
        for (var i = 0; i < normalized.Count; i++)
        {
            var first = normalized[i].Line;
            var trimmed = first.Text.Trim();
            if (trimmed.Length == 0)
                continue;

            var bounds = first.Bounds;
            var rightEdge = bounds.X + bounds.Width;
            // A line counts as trailing an icon when trimming removed a token at its end, when
            // bright ink sits just right of it, when an icon box starts near its right edge, or
            // when its right edge reaches 91% of the full frame width.
            var isTrailingIcon = normalized[i].HadTrailingIcon
                                 || HasTrailingIconInk(bgra, cropW, cropH, stride, bounds)
                                 || ContainsNearbyBounds(trailingIcons, bounds)
                                 || (double)(cropRectAbs.X + rightEdge) / bufWAbs >= 0.91;
            // Padding is 14% and 16% of the line height rounded and clamped to 2 to 6 pixels.
            // Example: height 20 gives round(2.8) = 3 and round(3.2) = 3.
            var padX = Math.Clamp((int)Math.Round(bounds.Height * 0.14), 2, 6);
            var padY = Math.Clamp((int)Math.Round(bounds.Height * 0.16), 2, 6);
            var padLeftA = Math.Max(0, bounds.X - padX);
            // With a trailing icon the right pad shrinks to at most 3 pixels, so the erase box
            // stays close to the text instead of reaching toward the icon.
            var padRightA = Math.Min(cropW, rightEdge + (isTrailingIcon ? Math.Min(3, padX) : padX));
            var padTopA = Math.Max(0, bounds.Y - padY);
            var padBottomA = Math.Min(cropH, bounds.Y + bounds.Height + padY);

            ScreenArTextAlign align;
            int canonicalX;
            int textRight;
            // The canonical span is anchored on one side and grows away from it. Right-aligned, it
            // ends 2 pixels past the text and reaches back max(2.2 × width, 8.5% of frame width);
            // left-aligned, it starts 2 pixels before the text and runs max(1.9 × width, 8%).
            // Example: width 100 in a 1920-wide frame gives max(220, 163) = 220 for Right and
            // max(190, 154) = 190 for Left.
            if (isTrailingIcon)
            {
                align = ScreenArTextAlign.Right;
                textRight = Math.Min(cropW, rightEdge + 2);
                var maxShift = Math.Max((int)Math.Round(bounds.Width * 2.2), (int)Math.Round(bufWAbs * 0.085));
                canonicalX = Math.Max(0, textRight - maxShift);
            }
            else
            {
                align = ScreenArTextAlign.Left;
                canonicalX = Math.Max(0, bounds.X - 2);
                var maxShift = Math.Max((int)Math.Round(bounds.Width * 1.9), (int)Math.Round(bufWAbs * 0.080));
                textRight = Math.Min(cropW, canonicalX + maxShift);
            }

            // The ink sample is taken from the crop buffer using crop-local bounds, with the
            // alignment chosen above.
            var fg = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, cropW, cropH, stride, bounds, align);
            // Both rectangles use the same padded top and bottom; they differ only horizontally.
            // Width and height are floored at 0.01 so a degenerate span still yields a visible
            // box.
            var eraseCanonical = new NormalizedRect(
                Math.Clamp((double)(cropRectAbs.X + canonicalX) / bufWAbs, 0, 1),
                Math.Clamp((double)(cropRectAbs.Y + padTopA) / bufHAbs, 0, 1),
                Math.Clamp((double)(textRight - canonicalX) / bufWAbs, 0.01, 1),
                Math.Clamp((double)(padBottomA - padTopA) / bufHAbs, 0.01, 1));
            var eraseBox = new NormalizedRect(
                Math.Clamp((double)(cropRectAbs.X + padLeftA) / bufWAbs, 0, 1),
                Math.Clamp((double)(cropRectAbs.Y + padTopA) / bufHAbs, 0, 1),
                Math.Clamp((double)(padRightA - padLeftA) / bufWAbs, 0.01, 1),
                Math.Clamp((double)(padBottomA - padTopA) / bufHAbs, 0.01, 1));
            // Both text arguments receive the same trimmed text; the kind is always Shape and the
            // line limit 1.
            blocks.Add(new ScreenTextBlock(
                eraseCanonical,
                eraseBox,
                trimmed,
                trimmed,
                ScreenArBlockKind.Shape,
                align,
                fg,
                (double)bounds.Height / bufHAbs,
                1,
                HashHelper.LookupString(3915, 100113, 7, -1502523189),
                true,
                IsMostlyUppercase(trimmed),
                null,
                null));
        }
        if (blocks.Count == 0)
            return null;

        // The id is a looked-up prefix followed by the frame serial. The plane quad covers the
        // whole unit square and the homography is the identity, since every rectangle is already
        // in full-frame fractions.
        return new ScreenSurface(
            $"{HashHelper.LookupString(3911, 100084, 13, -337534797)}{frameSerial}",
            ScreenArSurfaceKind.Flat,
            frameSerial,
            new NormalizedQuad(0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f),
            bufWAbs,
            bufHAbs,
            Homography.Identity,
            null,
            blocks,
            false,
            0d,
            0d,
            false);
    }

    /// <summary>
    /// True when any candidate box starts between 4 pixels inside the target's right edge and
    /// max(36, 2 × height) beyond it, with its vertical centre within max(14, height) of the
    /// target's. Example: a target at X 100, width 200, height 20 accepts candidates whose X lies
    /// from 296 to 340.
    /// </summary>
    private static bool ContainsNearbyBounds(List<PixelRect> candidates, PixelRect target)
    {
        var targetRight = target.X + target.Width;
        var targetCy = target.Y + (target.Height >> 1);
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (Math.Abs(candidate.Y + (candidate.Height >> 1) - targetCy) > Math.Max(14, target.Height))
                continue;
            if (candidate.X >= targetRight - 4 && candidate.X <= targetRight + Math.Max(36, target.Height * 2))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Samples a window starting 3 pixels right of the box and max(18, 1.45 × height) wide,
    /// extended 2 pixels above and below. When the box already touches the right edge, the window's
    /// right side is clamped below its left side and HasBrightInk returns false.
    /// </summary>
    private static bool HasTrailingIconInk(ReadOnlySpan<byte> bgra, int width, int height, int stride, PixelRect bounds)
    {
        var left = bounds.X + bounds.Width + 3;
        var right = Math.Min(width - 1, left + Math.Max(18, (int)(bounds.Height * 1.45)));
        var top = Math.Max(0, bounds.Y - 2);
        var bottom = Math.Min(height - 1, bounds.Y + bounds.Height + 2);
        return HasBrightInk(bgra, width, height, stride, left, top, right, bottom);
    }

    /// <summary>
    /// Mirror of the trailing test with a window max(18, 1.55 × height) wide ending 3 pixels left
    /// of the box. A box within 3 pixels of the left edge gives a negative right side, which
    /// HasBrightInk rejects.
    /// </summary>
    private static bool HasLeadingIconInk(ReadOnlySpan<byte> bgra, int width, int height, int stride, PixelRect bounds)
    {
        var right = bounds.X - 3;
        var left = Math.Max(0, right - Math.Max(18, (int)(bounds.Height * 1.55)));
        var top = Math.Max(0, bounds.Y - 2);
        var bottom = Math.Min(height - 1, bounds.Y + bounds.Height + 2);
        return HasBrightInk(bgra, width, height, stride, left, top, right, bottom);
    }

    /// <summary>
    /// Samples every second pixel in both directions over an inclusive window and counts pixels
    /// that are bright (luma at least 185) or strongly coloured (largest channel at least 165 and
    /// at least 55 above the smallest). Windows that leave the frame or are no more than 4 pixels
    /// across in either direction return false, and pixels past the end of the span are skipped.
    /// </summary>
    private static bool HasBrightInk(ReadOnlySpan<byte> bgra, int width, int height, int stride, int left, int top, int right, int bottom)
    {
        if (left < 0 || top < 0 || right >= width || bottom >= height || right <= left + 4 || bottom <= top + 4)
            return false;

        var total = 0;
        var bright = 0;
        for (var y = top; y <= bottom; y += 2)
        {
            var row = y * stride;
            for (var x = left; x <= right; x += 2)
            {
                var index = row + (x << 2);
                if (index + 2 >= bgra.Length)
                    continue;
                int b = bgra[index];
                int g = bgra[index + 1];
                int r = bgra[index + 2];
                // The weights sum to 256, so the shift yields luma in 0 to 255, and the shift
                // applies to the whole sum because it binds looser than addition. Example: red
                // 220, green 40, blue 40 gives 24100 >> 8 = 94, which is not bright, but the
                // colour test passes with 220 and a spread of 180.
                var luma = 77 * r + 150 * g + 29 * b >> 8;
                var max = Math.Max(r, Math.Max(g, b));
                var min = Math.Min(r, Math.Min(g, b));
                total++;
                if (luma >= 185 || max >= 165 && max - min >= 55)
                    bright++;
            }
        }

        if (total <= 0)
            return false;
        // Integer form of at least 12% bright samples. Example: 12 bright of 100 gives 1200 >=
        // 1200, so the window has ink; 11 of 100 does not.
        return bright * 100 >= total * 12;
    }

    /// <summary>
    /// Recognises a short frame of at most 14 lines that has a title line, a line with a colon
    /// together with either of two looked-up substrings (or a four-character looked-up substring),
    /// and no line of 24 or more characters containing a space. Any long line makes the frame
    /// ordinary text.
    /// </summary>
    private static bool IsSystemOverlayScreen(IReadOnlyList<OcrLine> lines)
    {
        if (lines.Count > 14)
            return false;

        var hasClock = false;
        var hasTitle = false;
        var longLines = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i].Text.Trim();
            // The title test runs before the length check below, so it also sees very short lines.
            if (text.Equals(HashHelper.LookupString(3805, 99279, 6, -110049101), StringComparison.OrdinalIgnoreCase) ||
                text.Equals(HashHelper.LookupString(3991, 100854, 9, -2058669005), StringComparison.OrdinalIgnoreCase) ||
                text.Contains(HashHelper.LookupString(3990, 100842, 12, -579901367), StringComparison.OrdinalIgnoreCase))
                hasTitle = true;

            if (text.Length < 2)
                continue;

            // Grouping is (colon and either substring) or the four-character substring; the last
            // substring alone sets hasClock.
            if (text.Contains(':', StringComparison.Ordinal) &&
                (text.Contains(HashHelper.LookupString(242, 5164, 2, -1167442763), StringComparison.OrdinalIgnoreCase) ||
                 text.Contains(HashHelper.LookupString(3989, 100840, 2, -1592299113), StringComparison.OrdinalIgnoreCase)) ||
                text.Contains(HashHelper.LookupString(3992, 100863, 4, -761224721), StringComparison.Ordinal))
                hasClock = true;

            if (text.Length >= 24 && text.Contains(' ', StringComparison.Ordinal))
                longLines++;
        }

        if (!(hasClock && hasTitle))
            return false;
        return longLines == 0;
    }

    /// <summary>
    /// Case-insensitive equality with four looked-up strings; a line that only contains one of them
    /// does not count.
    /// </summary>
    private static bool IsSectionTitle(string text)
    {
        return text.Equals(HashHelper.LookupString(3806, 99285, 8, -1351342949), StringComparison.OrdinalIgnoreCase) ||
               text.Equals(HashHelper.LookupString(3807, 99293, 9, -1732190059), StringComparison.OrdinalIgnoreCase) ||
               text.Equals(HashHelper.LookupString(3808, 99302, 11, -263163907), StringComparison.OrdinalIgnoreCase) ||
               text.Equals(HashHelper.LookupString(3993, 100867, 5, -422690099), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks a short heading from the first two rows as the surface's sender hint, or returns null.
    /// Because rows are sorted by top, the first row lower than 22% of the buffer ends the search,
    /// as every later row is lower still.
    /// </summary>
    private static string? InferSenderHint(
        List<(OcrLine Line, double Left, double Top, double Right, double Bottom)> ordered,
        int bufW,
        int bufH)
    {
        if (LooksLikeMessageList(ordered, bufH))
            return null;

        for (var i = 0; i < Math.Min(2, ordered.Count); i++)
        {
            var row = ordered[i];
            if (row.Top > bufH * 0.22)
                return null;

            // A row is skipped when, after trimming markers, it has under 2 or over 26 characters,
            // equals one of the looked-up headings or a section title, carries sentence
            // punctuation, has more than three words, or is centred outside 25% to 78% of the
            // width. The first row that passes is returned as trimmed here.
            var trimmed = row.Line.Text.Trim().TrimStart(LeadingMarkers);
            if (trimmed.Length is < 2 or > 26 ||
                trimmed.Equals(HashHelper.LookupString(3808, 99302, 11, -263163907), StringComparison.OrdinalIgnoreCase))
                continue;
            if (IsSectionTitle(trimmed) ||
                trimmed.Equals(HashHelper.LookupString(3991, 100854, 9, -2058669005), StringComparison.OrdinalIgnoreCase))
                continue;
            if (trimmed.Contains('?', StringComparison.Ordinal) ||
                trimmed.Contains('.', StringComparison.Ordinal) ||
                trimmed.Contains('!', StringComparison.Ordinal))
                continue;

            var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var centerX = (row.Left + row.Right) * 0.5 / Math.Max(1, bufW);
            if (words.Length > 3)
                continue;
            if (centerX < 0.25 || centerX > 0.78)
                continue;

            return trimmed;
        }

        return null;
    }

    /// <summary>
    /// Treats the rows as a list of messages rather than one conversation. Any row ending with
    /// either of two looked-up suffixes returns true at once; otherwise it needs two section titles
    /// within the first four rows and the top 35%, or two caption breaks between consecutive rows.
    /// Fewer than three rows is never a list.
    /// </summary>
    private static bool LooksLikeMessageList(
        List<(OcrLine Line, double Left, double Top, double Right, double Bottom)> ordered,
        int bufH)
    {
        if (ordered.Count < 3)
            return false;

        var headerCount = 0;
        var captionPairs = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            var text = ordered[i].Line.Text.Trim().TrimStart(LeadingMarkers);
            // The suffix test sits in the else branch, so a row already counted as a section
            // heading is not tested for the suffixes.
            if (i < 4 && ordered[i].Top <= bufH * 0.35 && IsSectionTitle(text))
            {
                headerCount++;
            }
            else if (text.EndsWith(HashHelper.LookupString(510, 11654, 3, -1875132993), StringComparison.Ordinal) ||
                     text.EndsWith(HashHelper.LookupString(1568, 47827, 3, -1282145909), StringComparison.Ordinal))
            {
                return true;
            }

            if (i + 1 < ordered.Count)
            {
                var rowHeight = Math.Max(6d, ordered[i].Bottom - ordered[i].Top);
                var gap = ordered[i + 1].Top - ordered[i].Bottom;
                if (IsCaptionBreak(text, ordered[i + 1].Line.Text.Trim(), gap, rowHeight))
                    captionPairs++;
            }
        }

        if (headerCount >= 2)
            return true;
        return captionPairs >= 2;
    }

    /// <summary>
    /// Builds the Curved surface for a detected region. Each member line's quad, or its pixel box
    /// turned into a quad, is projected through the inverse of HomographyToScreen, and the
    /// axis-aligned box of the four projected corners is clamped into the canonical width and
    /// height with at least 4 units per side. Returns null when the homography cannot be inverted
    /// or every member line is filtered out.
    /// </summary>
    private static ScreenSurface? BuildDetectedSurface(
        ScreenDetection detection,
        IReadOnlyList<OcrLine> allLines,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        long frameSerial)
    {
        if (!detection.HomographyToScreen.TryInvert(out var inverse))
            return null;

        var ordered = new List<(OcrLine Line, double Left, double Top, double Right, double Bottom)>(detection.MemberLineIndices.Count);
        foreach (var index in detection.MemberLineIndices)
        {
            var line = allLines[index];
            var overlay = OverlayNorm(line.Bounds, bufW, bufH);
            if (SubtitleFilter.ShouldSkipSubtitle(line.Text, line.Confidence, overlay, true, null))
                continue;

            var quad = line.Quad ?? NormalizedQuad.FromPixelRect(line.Bounds, bufW, bufH);
            var (x0, y0) = inverse.Project(quad.X0, quad.Y0);
            var (x1, y1) = inverse.Project(quad.X1, quad.Y1);
            var (x2, y2) = inverse.Project(quad.X2, quad.Y2);
            var (x3, y3) = inverse.Project(quad.X3, quad.Y3);
            var minX = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
            var maxX = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
            var minY = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
            var maxY = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
            // The left and top limits leave 4 units before the far edge, so the minimum-size
            // clamps for right and bottom never exceed the canonical size.
            var maxLeft = Math.Max(0d, detection.CanonicalWidth - 4d);
            var maxTop = Math.Max(0d, detection.CanonicalHeight - 4d);
            var left = Math.Clamp(minX, 0d, maxLeft);
            var right = Math.Clamp(maxX, left + 4d, detection.CanonicalWidth);
            var top = Math.Clamp(minY, 0d, maxTop);
            var bottom = Math.Clamp(maxY, top + 4d, detection.CanonicalHeight);
            ordered.Add((line, left, top, right, bottom));
        }

        if (ordered.Count == 0)
            return null;

        // Rows are sorted by projected top so BuildRowBlocks and AddBodyBlocks see them top to
        // bottom in the canonical plane.
        ordered.Sort((a, b) => a.Top.CompareTo(b.Top));
        return BuildRowBlocks(detection, ordered, bgra, bufW, bufH, stride, frameSerial, false);
    }

    /// <summary>
    /// Splits ordered rows into leading captions and body paragraphs. At most the first two rows
    /// can be captions, and the scan stops at the first row that is not one, so a body row never
    /// precedes a caption. Returns null when no block was produced; otherwise a Curved surface
    /// carrying the layout's quad, canonical size, homography and sender hint.
    /// </summary>
    private static ScreenSurface? BuildRowBlocks(
        ScreenDetection layout,
        List<(OcrLine Line, double Left, double Top, double Right, double Bottom)> ordered,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        long frameSerial,
        bool isRectified)
    {
        var blocks = new List<ScreenTextBlock>();
        var bodyStart = 0;
        for (var i = 0; i < Math.Min(2, ordered.Count); i++)
        {
            var row = ordered[i];
            var text = row.Line.Text.Trim();
            var rowWidth = row.Right - row.Left;
            // A caption has at most 22 characters, no full stop, is narrower than 65% of the
            // canonical width, and is followed by a gap larger than 45% of its own height.
            // Example: a row 20 tall needs more than 9 units before the next row starts.
            var isShortCaption = text.Length <= 22 &&
                                 rowWidth < layout.CanonicalWidth * 0.65 &&
                                 !text.Contains('.', StringComparison.Ordinal);
            var separatedFromNext = i + 1 < ordered.Count &&
                                    ordered[i + 1].Top - row.Bottom > (row.Bottom - row.Top) * 0.45;
            if (!isShortCaption || !separatedFromNext)
                break;

            // Ink is sampled from the screen buffer at the line's pixel bounds, while the
            // rectangles below are fractions of the canonical plane.
            var ink = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, bufW, bufH, stride, row.Line.Bounds, ScreenArTextAlign.Left);
            // Width is floored at 0.1 and height at 0.03 of the canonical size before inflating;
            // the erase box is inflated a little more horizontally for rectified input.
            var rowRect = new NormalizedRect(
                row.Left / layout.CanonicalWidth,
                row.Top / layout.CanonicalHeight,
                Math.Max(0.1, (row.Right - row.Left) / layout.CanonicalWidth),
                Math.Max(0.03, (row.Bottom - row.Top) / layout.CanonicalHeight));
            var canonical = Inflate(rowRect, 0.04, 0.008);
            var erase = Inflate(rowRect, isRectified ? 0.03 : 0.025, 0.012);
            var caption = text.TrimStart(LeadingMarkers);
            // A caption equal to the sender hint, compared case-insensitively, yields no block,
            // yet bodyStart still moves past it so it is not repeated as body text.
            if (string.IsNullOrWhiteSpace(layout.SenderHint) ||
                !string.Equals(caption, layout.SenderHint, StringComparison.OrdinalIgnoreCase))
            {
                blocks.Add(new ScreenTextBlock(
                    canonical,
                    erase,
                    caption,
                    caption,
                    ScreenArBlockKind.Icon,
                    ScreenArTextAlign.Left,
                    ink,
                    (row.Bottom - row.Top) / layout.CanonicalHeight,
                    1,
                    HashHelper.LookupString(3915, 100113, 7, -1502523189),
                    i == 0,
                    IsMostlyUppercase(caption),
                    null,
                    null));
            }
            bodyStart = i + 1;
        }

        if (bodyStart < ordered.Count)
            AddBodyBlocks(layout, ordered, bodyStart, bgra, bufW, bufH, stride, blocks, isRectified);

        if (blocks.Count == 0)
            return null;

        return new ScreenSurface(
            $"{HashHelper.LookupString(3994, 100872, 6, -621396701)}{frameSerial}",
            ScreenArSurfaceKind.Curved,
            frameSerial,
            layout.PlaneQuad,
            layout.CanonicalWidth,
            layout.CanonicalHeight,
            layout.HomographyToScreen,
            layout.SenderHint,
            blocks,
            false,
            0d,
            0d,
            false);
    }

    /// <summary>
    /// Groups body rows into paragraphs and emits one block per group. A split falls between two
    /// consecutive rows when the gap exceeds 65% of the median row height, the left edges differ by
    /// more than 14% of the canonical width, the backdrop changes, or the first row reads as a
    /// caption. Example: with median 20, a gap of 14 splits because it exceeds 13.
    /// </summary>
    private static void AddBodyBlocks(
        ScreenDetection layout,
        List<(OcrLine Line, double Left, double Top, double Right, double Bottom)> ordered,
        int start,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        List<ScreenTextBlock> outBlocks,
        bool isRectified)
    {
        var count = ordered.Count - start;
        var heights = new List<double>(count);
        // Backdrops are sampled once per row up front so each neighbouring pair can be compared
        // without sampling again.
        var backdrops = new BackdropSample[count];
        for (var i = 0; i < count; i++)
        {
            var row = ordered[start + i];
            heights.Add(Math.Max(6d, row.Bottom - row.Top));
            backdrops[i] = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, bufW, bufH, stride, row.Line.Bounds, ScreenArTextAlign.Left);
        }
        heights.Sort();
        // Heights are floored at 6 and the upper middle value is used for an even count.
        var medianHeight = heights[heights.Count >> 1];

        var groupStart = 0;
        // The loop runs to count inclusive so the last group is always flushed; the pixel boxes
        // are compared only between neighbours, never with the group's first row.
        for (var i = 1; i <= count; i++)
        {
            var split = i == count;
            if (!split)
            {
                var previous = ordered[start + i - 1];
                var current = ordered[start + i];
                var gap = current.Top - previous.Bottom;
                var leftShift = Math.Abs(current.Left - previous.Left);
                var largeGap = gap > medianHeight * 0.65;
                var shifted = leftShift > layout.CanonicalWidth * 0.14;
                var backdropChanged = IsBackdropChange(backdrops[i - 1], backdrops[i]);
                var captionBreak = IsCaptionBreak(previous.Line.Text.Trim(), current.Line.Text.Trim(), gap, medianHeight);
                split = largeGap || shifted || backdropChanged || captionBreak;
            }

            if (split)
            {
                AddParagraphBlock(layout, ordered, start + groupStart, start + i, bgra, bufW, bufH, stride, outBlocks, isRectified);
                groupStart = i;
            }
        }
    }

    /// <summary>
    /// True when light and dark surfaces differ or the summed absolute difference of the top-left
    /// colour channels reaches 95. Example: 40,40,40 against 80,80,80 sums to 120, a change;
    /// against 60,60,60 it sums to 60, not a change.
    /// </summary>
    private static bool IsBackdropChange(BackdropSample previous, BackdropSample current)
    {
        if (previous.IsLightSurface != current.IsLightSurface)
            return true;
        var dr = Math.Abs(previous.TopLeft.R - current.TopLeft.R);
        var dg = Math.Abs(previous.TopLeft.G - current.TopLeft.G);
        var db = Math.Abs(previous.TopLeft.B - current.TopLeft.B);
        return dr + dg + db >= 95;
    }

    /// <summary>
    /// Decides whether current is a short name-like caption over a longer line. A section title
    /// breaks regardless of gap; otherwise the gap must be at most 85% of the median height,
    /// current must have 2 to 34 characters, one to four words, no sentence punctuation and only
    /// name-like words, and next at least 4 characters.
    /// </summary>
    private static bool IsCaptionBreak(string current, string next, double gap, double medianHeight)
    {
        current = current.TrimStart(LeadingMarkers);
        if (IsSectionTitle(current))
            return true;
        if (gap > medianHeight * 0.85 || current.Length is < 2 or > 34)
            return false;
        if (current.Contains('?', StringComparison.Ordinal) ||
            current.Contains('.', StringComparison.Ordinal) ||
            current.Contains('!', StringComparison.Ordinal) ||
            current.Contains(',', StringComparison.Ordinal))
            return false;

        var words = current.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is < 1 or > 4 || next.Length < 4)
            return false;
        if (!LooksLikeNameWords(current, words))
            return false;
        // Once current looks like a name, next breaks it off if it is at least 4 characters
        // longer, carries punctuation, an apostrophe or either looked-up substring, or has a word
        // after its first starting in lowercase.
        if (next.Length >= current.Length + 4)
            return true;
        if (next.Contains('.', StringComparison.Ordinal) ||
            next.Contains('?', StringComparison.Ordinal) ||
            next.Contains('!', StringComparison.Ordinal) ||
            next.Contains(',', StringComparison.Ordinal) ||
            next.Contains('\'', StringComparison.Ordinal) ||
            next.Contains(HashHelper.LookupString(510, 11654, 3, -1875132993), StringComparison.Ordinal) ||
            next.Contains(HashHelper.LookupString(1568, 47827, 3, -1282145909), StringComparison.Ordinal))
            return true;

        return HasLowercaseWords(next);
    }

    /// <summary>
    /// A single word starting with '@' of three or more characters passes at once. Otherwise every
    /// word must be a connector word, start uppercase, or, when not first, start with '(' or end
    /// with ')'. Example: "Blue (Team)" passes with two valid words of two.
    /// </summary>
    private static bool LooksLikeNameWords(string text, string[] words)
    {
        if (text.StartsWith('@') && words.Length == 1 && text.Length >= 3)
            return true;

        var valid = 0;
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            if (word.Length == 0)
                continue;
            if (Array.IndexOf(NameConnectorWords, word) >= 0)
            {
                valid++;
                continue;
            }
            if (char.IsUpper(word[0]))
            {
                valid++;
                continue;
            }
            if (i > 0 && (word.StartsWith('(') || word.EndsWith(')')))
                valid++;
        }

        return valid == words.Length;
    }

    /// <summary>
    /// Needs at least two words and ignores the first one, which usually starts a sentence; any
    /// later word starting lowercase is enough.
    /// </summary>
    private static bool HasLowercaseWords(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2)
            return false;

        var lowercase = 0;
        for (var i = 1; i < words.Length; i++)
        {
            if (words[i].Length > 0 && char.IsLower(words[i][0]))
                lowercase++;
        }
        return lowercase >= 1;
    }

    /// <summary>
    /// Emits one block for rows from through to (exclusive). Canonical and pixel extents are
    /// gathered separately: canonical for placement, pixel for sampling ink. A single row that
    /// reads as a name label is skipped entirely.
    /// </summary>
    private static void AddParagraphBlock(
        ScreenDetection layout,
        List<(OcrLine Line, double Left, double Top, double Right, double Bottom)> ordered,
        int from,
        int to,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        List<ScreenTextBlock> outBlocks,
        bool isRectified)
    {
        var lineCount = to - from;
        double minLeft = layout.CanonicalWidth;
        var maxRight = 0d;
        double minTop = layout.CanonicalHeight;
        var maxBottom = 0d;
        var heightSum = 0d;
        var pixelLeft = int.MaxValue;
        var pixelTop = int.MaxValue;
        var pixelRight = 0;
        var pixelBottom = 0;
        var texts = new List<string>(lineCount);
        for (var i = from; i < to; i++)
        {
            var row = ordered[i];
            if (row.Left < minLeft)
                minLeft = row.Left;
            if (row.Right > maxRight)
                maxRight = row.Right;
            if (row.Top < minTop)
                minTop = row.Top;
            if (row.Bottom > maxBottom)
                maxBottom = row.Bottom;
            heightSum += Math.Max(6d, row.Bottom - row.Top);
            texts.Add(row.Line.Text.Trim());

            var bounds = row.Line.Bounds;
            if (bounds.X < pixelLeft)
                pixelLeft = bounds.X;
            if (bounds.Y < pixelTop)
                pixelTop = bounds.Y;
            if (bounds.X + bounds.Width > pixelRight)
                pixelRight = bounds.X + bounds.Width;
            if (bounds.Y + bounds.Height > pixelBottom)
                pixelBottom = bounds.Y + bounds.Height;
        }

        // Lines are joined with the separator before the blank test, so a group whose texts are
        // all blank emits nothing.
        var text = string.Join(Separator, texts);
        if (string.IsNullOrWhiteSpace(text))
            return;
        if (lineCount == 1 && IsNameLikeLabel(text))
            return;

        // The pixel union is floored at 12 pixels on each side so a tiny group still gives the
        // analyser a usable area.
        var pixelBounds = new PixelRect(pixelLeft, pixelTop, Math.Max(12, pixelRight - pixelLeft), Math.Max(12, pixelBottom - pixelTop));
        var ink = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, bufW, bufH, stride, pixelBounds, ScreenArTextAlign.Left);
        // The contrast tail is tested only for three or more lines, on the last row's pixel box
        // against the surface lightness just sampled.
        var hasContrastTail = lineCount >= 3 &&
                              ScreenArTextAnalyzer.HasTextContrast(bgra, bufW, bufH, stride, ordered[to - 1].Line.Bounds, ink.IsLightSurface);
        // A single line of 8 or more characters whose second character is a space loses its first
        // two characters, but only when the rest is translatable. Example: "X Quit game" becomes
        // "Quit game" if that text is known to the translator.
        if (lineCount == 1 && text.Length >= 8 && text[1] == ' ')
        {
            var stripped = text.Substring(2, text.Length - 2).Trim();
            if (ScreenTextTranslator.TryTranslate(stripped, out _))
                text = stripped;
        }

        var averageHeight = heightSum / Math.Max(1, lineCount);
        // A title is a single line that is a section title or equals one looked-up string; titles
        // become Icon blocks with a one-line limit.
        var isTitle = lineCount == 1 &&
                      (IsSectionTitle(text) ||
                       text.Equals(HashHelper.LookupString(3998, 100884, 18, -382588921), StringComparison.OrdinalIgnoreCase));
        // Left is kept within 0.005 to 0.9 and top within 0.005 to 0.94, so some room always
        // remains for the width and height clamps that follow.
        var left = Math.Clamp(minLeft / layout.CanonicalWidth, 0.005, 0.9);
        var top = Math.Clamp(minTop / layout.CanonicalHeight, 0.005, 0.94);
        var rawWidth = (maxRight - minLeft) / layout.CanonicalWidth;
        // Titles are widened to at least 0.28. Blocks are at least 0.14 wide where room allows and
        // end by 0.99.
        var width = Math.Clamp(isTitle ? Math.Max(rawWidth, 0.28) : rawWidth, Math.Min(0.14, 0.99 - left), 0.99 - left);
        // Height is at least 0.03 and never runs past 0.99; at the top limit of 0.94 it is capped
        // at 0.05.
        var height = Math.Clamp((maxBottom - minTop) / layout.CanonicalHeight, 0.03, 0.99 - top);
        var bounds2 = new NormalizedRect(left, top, width, height);

        var padLeft = isRectified ? lineCount == 1 ? 0.022 : 0.032 : 0.016;
        var padRight = isRectified ? lineCount == 1 ? 0.036 : 0.038 : 0.026;
        var padTop = lineCount == 1 ? isRectified ? 0.006 : 0.004 : isRectified ? 0.014 : 0.011;
        var padBottom = lineCount == 1 ? isRectified ? 0.008 : 0.006 : isRectified ? 0.015 : 0.012;
        var eraseLeft = Math.Clamp(left - padLeft, 0d, 0.96);
        var eraseTop = Math.Clamp(top - padTop, 0d, 0.96);
        // The erase right edge uses rawWidth, not the clamped width, so title widening and the
        // minimum width do not enlarge the area erased. The erase box is always at least 0.04 wide
        // and 0.02 tall.
        var eraseRight = Math.Clamp(left + rawWidth + padRight, eraseLeft + 0.04, 1d);
        var eraseBottom = Math.Clamp(top + height + padBottom, eraseTop + 0.02, 1d);
        var erase = new NormalizedRect(eraseLeft, eraseTop, eraseRight - eraseLeft, eraseBottom - eraseTop);

        // Font height is the average row height over the canonical height, clamped to 0.022 to
        // 0.075. The line limit is one for titles and otherwise line count plus 2 for two or more
        // lines and plus 1 for one, so three rows allow five lines.
        outBlocks.Add(new ScreenTextBlock(
            bounds2,
            erase,
            text,
            text,
            isTitle ? ScreenArBlockKind.Icon : ScreenArBlockKind.Label,
            ScreenArTextAlign.Left,
            ink,
            Math.Clamp(averageHeight / layout.CanonicalHeight, 0.022, 0.075),
            isTitle ? 1 : Math.Max(1, lineCount + (lineCount >= 2 ? 2 : 1)),
            HashHelper.LookupString(3915, 100113, 7, -1502523189),
            false,
            IsMostlyUppercase(text),
            hasContrastTail ? HashHelper.LookupString(3999, 100902, 4, -603818621) : null,
            null));
    }

    /// <summary>
    /// Returns true for text that should not become a block on its own: blank text, text with no
    /// letter or digit, or a single '@' word up to 32 characters. Text outside 2 to 34 characters,
    /// translatable text, or text with sentence punctuation or a colon is never a label.
    /// </summary>
    private static bool IsNameLikeLabel(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var trimmed = text.Trim();
        var hasLetterOrDigit = false;
        for (var i = 0; i < trimmed.Length; i++)
        {
            if (char.IsLetterOrDigit(trimmed[i]))
            {
                hasLetterOrDigit = true;
                break;
            }
        }
        if (!hasLetterOrDigit)
            return true;

        if (trimmed.StartsWith('@') && !trimmed.Contains(' ', StringComparison.Ordinal) && trimmed.Length <= 32)
            return true;
        if (trimmed.Length is < 2 or > 34)
            return false;
        if (ScreenTextTranslator.TryTranslate(trimmed, out _))
            return false;
        if (trimmed.Contains('.', StringComparison.Ordinal) ||
            trimmed.Contains('?', StringComparison.Ordinal) ||
            trimmed.Contains('!', StringComparison.Ordinal) ||
            trimmed.Contains(',', StringComparison.Ordinal) ||
            trimmed.Contains(':', StringComparison.Ordinal))
            return false;

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is < 1 or > 4)
            return false;

        // One or two words without parentheses or the looked-up marker must each be an uppercase
        // letter followed only by lowercase letters. Example: "Red Fox" is a label, "RED FOX" is
        // not, and "Red" alone is.
        var hasParens = trimmed.Contains('(', StringComparison.Ordinal) && trimmed.EndsWith(')');
        var hasMarker = trimmed.Contains(HashHelper.LookupString(4000, 100906, 3, -1404191101), StringComparison.OrdinalIgnoreCase);
        if (words.Length <= 2 && !hasParens && !hasMarker)
        {
            for (var i = 0; i < words.Length; i++)
            {
                if (words[i].Length < 2 || !char.IsUpper(words[i][0]))
                    return false;
                for (var j = 1; j < words[i].Length; j++)
                {
                    if (!char.IsLower(words[i][j]))
                        return false;
                }
            }
            return true;
        }

        // Three or four words, or text with a trailing parenthesis or the marker, count as a label
        // only when LooksLikeNameWords accepts them; four plain words never do.
        return (hasParens || hasMarker || words.Length == 3) && LooksLikeNameWords(trimmed, words);
    }

    /// <summary>
    /// Builds the Flat surface. Segments are sorted top then left, each is attached to the most
    /// recent group it can extend or starts a new one, and BuildBlocks turns groups into blocks.
    /// Bottom-centre captions are removed unless the screen is dense, and font heights are then
    /// equalized across rows and columns.
    /// </summary>
    private static ScreenSurface? BuildFlatSurface(
        List<OcrLine> lines,
        List<PixelRect> iconBounds,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride,
        long frameSerial,
        bool allowParagraphs)
    {
        var (segments, icons) = PrepareStructuredRows(lines);
        if (iconBounds.Count > 0)
            icons.AddRange(iconBounds);
        if (segments.Count == 0)
            return null;

        // Ties on top are broken by left edge, so segments on the same pixel row are visited left
        // to right.
        segments.Sort((a, b) =>
        {
            var byTop = a.Line.Bounds.Y.CompareTo(b.Line.Bounds.Y);
            return byTop != 0 ? byTop : a.Line.Bounds.X.CompareTo(b.Line.Bounds.X);
        });

        // orderedLines stays index-parallel to segments, so HasRowNeighborToRight(orderedLines, i)
        // refers to the same line as segments[i].
        var orderedLines = new List<OcrLine>(segments.Count);
        for (var i = 0; i < segments.Count; i++)
            orderedLines.Add(segments[i].Line);

        var paragraphs = new List<ParagraphGroup>(segments.Count);
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var line = segment.Line;
            var text = line.Text.Trim();
            if (text.Length == 0)
                continue;

            var joined = false;
            // Only a line with no text to its right on the same row and no trimmed icon may join a
            // group, and groups are searched newest first so the nearest group above is tried
            // first.
            if (!HasRowNeighborToRight(orderedLines, i) && !segment.HadLeadingIcon && !segment.HadTrailingIcon)
            {
                for (var p = paragraphs.Count - 1; p >= 0; p--)
                {
                    var group = paragraphs[p];
                    // A group that started with an icon on either side never absorbs another line.
                    if (group.HadLeadingIcon || group.HadTrailingIcon || !CanJoinParagraph(group.Lines, line, orderedLines))
                        continue;

                    var merged = EncloseBounds(group.Bounds, line.Bounds);
                    // The group's line list is extended in place, then the struct is rebuilt as a
                    // paragraph with both icon flags cleared.
                    group.Lines.Add(line);
                    paragraphs[p] = new ParagraphGroup(group.Text + Separator + text, merged, group.Lines, true, false, false);
                    joined = true;
                    break;
                }
            }

            if (!joined)
                paragraphs.Add(new ParagraphGroup(text, line.Bounds, new List<OcrLine>(1) { line }, false, segment.HadLeadingIcon, segment.HadTrailingIcon));
        }

        var (blocks, iconFlags) = BuildBlocks(paragraphs, icons, bgra, bufW, bufH, stride);
        // With paragraph mode allowed, six or more blocks make the screen dense; the flag is
        // passed to the surface and keeps bottom-centre captions.
        var denseScreen = allowParagraphs && blocks.Count >= 6;
        if (!denseScreen)
        {
            for (var i = blocks.Count - 1; i >= 0; i--)
            {
                // Removal runs backwards and drops the same index from iconFlags, keeping the two
                // lists parallel for EqualizeFontHeights.
                if (SubtitleFilter.IsBottomCenterCaption(blocks[i].SourceEn, blocks[i].Bounds))
                {
                    blocks.RemoveAt(i);
                    iconFlags.RemoveAt(i);
                }
            }
        }

        if (blocks.Count == 0)
            return null;

        EqualizeFontHeights(blocks, iconFlags);
        return new ScreenSurface(
            $"{HashHelper.LookupString(4001, 100909, 5, -546944419)}{frameSerial}",
            ScreenArSurfaceKind.Flat,
            frameSerial,
            new NormalizedQuad(0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f),
            bufW,
            bufH,
            Homography.Identity,
            null,
            blocks,
            denseScreen,
            0d,
            0d,
            false);
    }

    /// <summary>
    /// Converts each group into a block and records whether it has an icon beside it. Image-kind
    /// groups that read as stage directions are skipped, so from then on block indices no longer
    /// match group indices. Icons found by ink sampling here are appended to the shared icons list,
    /// so they narrow the gaps of this group and of every later one.
    /// </summary>
    private static (List<ScreenTextBlock> Blocks, List<bool> IconFlags) BuildBlocks(
        List<ParagraphGroup> groups,
        List<PixelRect> icons,
        ReadOnlySpan<byte> bgra,
        int bufW,
        int bufH,
        int stride)
    {
        var blocks = new List<ScreenTextBlock>(groups.Count);
        var iconFlags = new List<bool>(groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            var kind = ClassifyBlockKind(group.Text, group.Bounds, group.IsParagraph, groups, i, bufW, bufH);
            if (kind == ScreenArBlockKind.Image && SubtitleFilter.IsStageDirection(group.Text))
                continue;

            var hadLeading = group.HadLeadingIcon;
            var hadTrailing = group.HadTrailingIcon;
            var bounds = group.Bounds;
            // Ink sampling runs only for single-line groups no wider than 22% of the frame, and
            // only when the buffer covers the full stride times height.
            if (!group.IsParagraph && bounds.Width <= bufW * 0.22 && bgra.Length >= stride * bufH)
            {
                // A trailing icon is searched for only in the bottom-right area, at 68% or more
                // across and down; elsewhere a leading icon is searched for instead.
                if (!hadTrailing && bounds.X >= bufW * 0.68 && bounds.Y >= bufH * 0.68 &&
                    HasTrailingIconInk(bgra, bufW, bufH, stride, bounds))
                {
                    hadTrailing = true;
                    var iconX = Math.Min(bufW - 4, bounds.X + bounds.Width + 3);
                    // The synthetic icon box starts 3 pixels past the text, is at least 14 pixels
                    // wide, and its X is capped 4 pixels inside the frame.
                    icons.Add(new PixelRect(iconX, bounds.Y, Math.Max(14, bounds.Height), bounds.Height));
                }
                else if (!hadLeading && !hadTrailing && HasLeadingIconInk(bgra, bufW, bufH, stride, bounds))
                {
                    hadLeading = true;
                    var iconWidth = Math.Max(14, bounds.Height);
                    var iconX = Math.Max(0, bounds.X - 3 - iconWidth);
                    icons.Add(new PixelRect(iconX, bounds.Y, iconWidth, bounds.Height));
                }
            }

            // Gaps are measured against every other group, including ones skipped as stage
            // directions, and against all icons gathered so far.
            var (gapAbove, gapBelow, gapLeft, gapRight) = MeasureGaps(bounds, groups, i, icons, bufW, bufH);
            var align = ClassifyAlign(bounds, kind, hadLeading, hadTrailing, gapLeft, gapRight, bufW, bufH);
            var canonical = ExpandCanonical(bounds, kind, align, gapAbove, gapBelow, gapLeft, gapRight, bufW, bufH);
            var erase = ExpandErase(bounds, gapAbove, gapBelow, gapLeft, gapRight, bufW, bufH);
            // The ink sample uses the erase rectangle, not the raw text bounds.
            var ink = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, bufW, bufH, stride, erase, align);
            var canonicalNorm = OverlayNorm(canonical, bufW, bufH);
            var eraseNorm = OverlayNorm(erase, bufW, bufH);
            var fontHeight = Math.Clamp(
                (group.Lines.Count > 0 ? group.Lines.Average(line => line.Bounds.Height) : bounds.Height) / Math.Max(1, bufH),
                0.014,
                0.065);
            // Only Button blocks, which come from multi-line paragraphs, allow more than one line:
            // at least 2 and up to line count plus 2.
            var maxLines = kind == ScreenArBlockKind.Button ? Math.Max(2, group.Lines.Count + 2) : 1;
            NormalizedQuad? tiltedQuad = null;
            // A single-line group keeps its OCR quad when its baseline is tilted by 0.8 degrees or
            // more in either direction.
            if (!group.IsParagraph && group.Lines.Count == 1 && group.Lines[0].Quad is { } lineQuad &&
                Math.Abs(lineQuad.BaselineAngleDegrees()) >= 0.8)
                tiltedQuad = lineQuad;

            blocks.Add(new ScreenTextBlock(
                canonicalNorm,
                eraseNorm,
                group.Text,
                group.Text,
                kind,
                align,
                ink,
                fontHeight,
                maxLines,
                HashHelper.LookupString(3915, 100113, 7, -1502523189),
                kind == ScreenArBlockKind.Image || kind == ScreenArBlockKind.Shape,
                IsMostlyUppercase(group.Text),
                null,
                tiltedQuad));
            iconFlags.Add(hadLeading || hadTrailing);
        }

        return (blocks, iconFlags);
    }

    /// <summary>
    /// First pass: each unused Image block collects other Image blocks, and each non-Image block in
    /// the bottom 12% collects other non-Button blocks there, when their erase centres are within
    /// 0.026 of its own. Rows of two or more share the median height and are marked used, then
    /// AlignColumnFontHeights handles the rest. Fewer than two blocks leaves everything unchanged.
    /// </summary>
    private static void EqualizeFontHeights(List<ScreenTextBlock> blocks, List<bool> iconFlags)
    {
        if (blocks.Count < 2)
            return;

        var used = new bool[blocks.Count];
        for (var i = 0; i < blocks.Count; i++)
        {
            if (used[i])
                continue;
            var block = blocks[i];
            // Button blocks and multi-line blocks never start a row, though the bottom-row test
            // admits non-Button candidates without checking their line limit.
            if (block.BlockKind == ScreenArBlockKind.Button || block.MaxLines > 1)
                continue;

            var isImage = block.BlockKind == ScreenArBlockKind.Image;
            var isBottomRow = !isImage && block.Bounds.Y >= 0.88;
            if (!isImage && !isBottomRow)
                continue;

            var rowCenter = block.EraseBounds.Y + block.EraseBounds.Height * 0.5;
            var row = new List<int>(8) { i };
            for (var j = i + 1; j < blocks.Count; j++)
            {
                if (used[j])
                    continue;
                var candidate = blocks[j];
                if (isImage && candidate.BlockKind != ScreenArBlockKind.Image)
                    continue;
                if (isBottomRow && (candidate.BlockKind == ScreenArBlockKind.Button || candidate.Bounds.Y < 0.88))
                    continue;
                // Distance is measured to the first block's centre, not to the last one added, so
                // a row cannot drift downward.
                if (Math.Abs(candidate.EraseBounds.Y + candidate.EraseBounds.Height * 0.5 - rowCenter) <= 0.026)
                    row.Add(j);
            }

            if (row.Count >= 2)
                ApplyMedianFontHeight(blocks, row, used);
        }

        AlignColumnFontHeights(blocks, iconFlags, used);
    }

    /// <summary>
    /// Links single-line Text or Shape blocks above the bottom 12% into columns. A later block
    /// joins when kind, case, alignment and line limit match, its anchor edge is within 0.032 of
    /// the first block's (0.068 when either has an icon), it sits below the previous member at a
    /// gap of -0.01 to 0.14 and not on its row, and its font height is within 1.75 times the first
    /// block's.
    /// </summary>
    private static void AlignColumnFontHeights(List<ScreenTextBlock> blocks, List<bool> iconFlags, bool[] used)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (used[i])
                continue;
            var block = blocks[i];
            if (block.BlockKind != ScreenArBlockKind.Text && block.BlockKind != ScreenArBlockKind.Shape)
                continue;
            if (block.MaxLines > 1 || block.Bounds.Y >= 0.88 || block.TextAlign == ScreenArTextAlign.Center)
                continue;

            var column = new List<int>(8) { i };
            var previousErase = block.EraseBounds;
            var hasIcon = i < iconFlags.Count && iconFlags[i];
            for (var j = i + 1; j < blocks.Count; j++)
            {
                if (used[j])
                    continue;
                var candidate = blocks[j];
                if (candidate.BlockKind != block.BlockKind ||
                    candidate.IsUppercase != block.IsUppercase ||
                    candidate.TextAlign != block.TextAlign ||
                    candidate.MaxLines > 1)
                    continue;
                if (candidate.Bounds.Y >= 0.88)
                    continue;

                var candidateHasIcon = j < iconFlags.Count && iconFlags[j];
                var tolerance = hasIcon || candidateHasIcon ? 0.068 : 0.032;
                // Right-aligned blocks are anchored on their right edge and the others on their
                // left, so ragged text still lines up on the edge it grows from.
                var anchor = block.TextAlign == ScreenArTextAlign.Right
                    ? block.EraseBounds.X + block.EraseBounds.Width
                    : block.EraseBounds.X;
                var candidateAnchor = candidate.TextAlign == ScreenArTextAlign.Right
                    ? candidate.EraseBounds.X + candidate.EraseBounds.Width
                    : candidate.EraseBounds.X;
                if (Math.Abs(candidateAnchor - anchor) > tolerance)
                    continue;

                var gap = candidate.EraseBounds.Y - (previousErase.Y + previousErase.Height);
                var sameRow = Math.Abs(candidate.EraseBounds.Y + candidate.EraseBounds.Height * 0.5 - (previousErase.Y + previousErase.Height * 0.5)) <= 0.016;
                // The ratio is taken against the first block, not the previous member. Example:
                // 0.02 and 0.036 give 1.8, which is over 1.75, so the candidate is skipped.
                var ratio = Math.Max(block.FontHeightNorm, candidate.FontHeightNorm) /
                            Math.Max(1e-05, Math.Min(block.FontHeightNorm, candidate.FontHeightNorm));
                if (sameRow || gap > 0.14 || gap < -0.01 || ratio > 1.75)
                    continue;

                column.Add(j);
                previousErase = candidate.EraseBounds;
            }

            if (column.Count >= 2)
                ApplyMedianFontHeight(blocks, column, used);
        }
    }

    /// <summary>
    /// Marks every index used and replaces each block with the one returned by WithFontHeight at
    /// the true median: the middle value for an odd count, the mean of the two middle values for an
    /// even one. Example: 0.02, 0.024, 0.03, 0.04 give 0.027.
    /// </summary>
    private static void ApplyMedianFontHeight(List<ScreenTextBlock> blocks, List<int> indices, bool[] used)
    {
        var heights = new double[indices.Count];
        for (var i = 0; i < indices.Count; i++)
        {
            var index = indices[i];
            used[index] = true;
            heights[i] = blocks[index].FontHeightNorm;
        }
        Array.Sort(heights);
        var mid = heights.Length >> 1;
        var median = (heights.Length & 1) == 1 ? heights[mid] : (heights[mid - 1] + heights[mid]) * 0.5;
        for (var i = 0; i < indices.Count; i++)
        {
            var index = indices[i];
            blocks[index] = blocks[index].WithFontHeight(median);
        }
    }

    /// <summary>
    /// Lines with two or more word boxes are split into runs at wide gaps and icon glyphs, and each
    /// run is trimmed using its word boxes; other lines are trimmed by splitting their text and
    /// estimating widths. Every trimmed token adds a rectangle to the returned icon list before
    /// continuations are merged.
    /// </summary>
    private static (List<OcrLineSegment> Paragraphs, List<PixelRect> Icons) PrepareStructuredRows(
        List<OcrLine> lines)
    {
        var segments = new List<OcrLineSegment>(lines.Count + 4);
        var icons = new List<PixelRect>(16);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.Words.Count >= 2)
            {
                var runs = SplitWordRuns(line.Words, line.Bounds.Height);
                for (var r = 0; r < runs.Count; r++)
                {
                    if (TrimRunIcons(runs[r], line.Confidence, icons) is { } runSegment)
                        segments.Add(runSegment);
                }
            }
            else if (TrimLineIcons(line, icons) is { } lineSegment)
            {
                segments.Add(lineSegment);
            }
        }

        return (MergeContinuations(segments), icons);
    }

    /// <summary>
    /// A segment that is not mostly uppercase absorbs any other non-uppercase segment on the same
    /// row that starts within -6 to 1.4 row heights after its right edge and begins with '[' or a
    /// lowercase letter. Example: current at X 100, width 200, height 20 and a lowercase segment at
    /// X 310 with the same centre give a gap of 10, within 28, so they merge.
    /// </summary>
    private static List<OcrLineSegment> MergeContinuations(List<OcrLineSegment> segments)
    {
        if (segments.Count < 2)
            return segments;

        var result = new List<OcrLineSegment>(segments.Count);
        // Marks segments absorbed into another, so a later one is not emitted again at its own
        // turn.
        var consumed = new bool[segments.Count];
        // Where each emitted segment sits in result, so an earlier one absorbed later is taken out.
        var slot = new int[segments.Count];
        // Indexed by result slot, not by segment index; those slots are filtered out at the end.
        var absorbed = new bool[segments.Count];
        for (var i = 0; i < segments.Count; i++)
        {
            if (consumed[i])
                continue;

            var current = segments[i];
            if (!IsMostlyUppercase(current.Line.Text))
            {
                // Every other segment is scanned, earlier ones included; an earlier one is taken as
                // it stands in the result and leaves it when absorbed. current grows after each
                // merge, so later tests measure against the merged box.
                for (var j = 0; j < segments.Count; j++)
                {
                    if (j == i || consumed[j])
                        continue;
                    // An earlier segment is read from the result so any merge it already made is
                    // carried along.
                    var other = j < i ? result[slot[j]] : segments[j];
                    if (IsMostlyUppercase(other.Line.Text))
                        continue;

                    var currentBounds = current.Line.Bounds;
                    var otherBounds = other.Line.Bounds;
                    // Row height is at least 10 pixels, so tiny boxes still allow a centre offset
                    // of 4.5 and a gap of up to 14.
                    var rowHeight = Math.Max(10, Math.Max(currentBounds.Height, otherBounds.Height));
                    var centerDelta = Math.Abs(currentBounds.Y + currentBounds.Height * 0.5 - (otherBounds.Y + otherBounds.Height * 0.5));
                    var gap = otherBounds.X - (currentBounds.X + currentBounds.Width);
                    var continues = other.Line.Text.StartsWith('[') ||
                                    other.Line.Text.Length > 0 && char.IsLower(other.Line.Text[0]);
                    if (centerDelta <= rowHeight * 0.45 && gap >= -6 && gap <= rowHeight * 1.4 && continues)
                    {
                        var words = new List<OcrWord>(current.Line.Words.Count + other.Line.Words.Count);
                        words.AddRange(current.Line.Words);
                        words.AddRange(other.Line.Words);
                        var merged = new OcrLine(
                            current.Line.Text + Separator + other.Line.Text,
                            EncloseBounds(currentBounds, otherBounds),
                            words,
                            Math.Min(current.Line.Confidence, other.Line.Confidence),
                            null);
                        // The merged line has no quad and the lower confidence, keeps the current
                        // leading flag and takes the absorbed segment's trailing flag.
                        current = new OcrLineSegment(merged, current.HadLeadingIcon, other.HadTrailingIcon);
                        consumed[j] = true;
                        if (j < i)
                            absorbed[slot[j]] = true;
                    }
                }
            }

            // The slot is recorded before adding so a later segment that absorbs this one can find
            // it.
            slot[i] = result.Count;
            result.Add(current);
        }

        return result.Where((_, k) => !absorbed[k]).ToList();
    }

    /// <summary>
    /// Sorts words left to right and starts a new run at each gap of max(16, 1.15 × max(10, line
    /// height)) pixels. Example: height 20 gives a split gap of 23; height 8 gives 16. Icon glyphs
    /// and separator glyphs are dropped as they split runs.
    /// </summary>
    private static List<List<OcrWord>> SplitWordRuns(IReadOnlyList<OcrWord> words, int lineHeight)
    {
        var sorted = new List<OcrWord>(words);
        sorted.Sort((a, b) => a.Bounds.X.CompareTo(b.Bounds.X));
        var splitGap = Math.Max(16, (int)(Math.Max(10, lineHeight) * 1.15));
        var runs = new List<List<OcrWord>>(2);
        var current = new List<OcrWord>();
        for (var i = 0; i < sorted.Count; i++)
        {
            var word = sorted[i];
            var text = word.Text.Trim();
            var isSeparatorGlyph = text == HashHelper.LookupString(5, 608, 1, -1402668329) ||
                                   text == HashHelper.LookupString(791, 23693, 1, -948928257) ||
                                   text == HashHelper.LookupString(3986, 100837, 1, -1981964957);
            // A separator glyph splits only when the word before it and the word after it are both
            // mostly uppercase; otherwise it stays in the run as ordinary text.
            var splitsUppercaseRun = isSeparatorGlyph &&
                                     current.Count > 0 &&
                                     i + 1 < sorted.Count &&
                                     IsMostlyUppercase(current[current.Count - 1].Text.Trim()) &&
                                     IsMostlyUppercase(sorted[i + 1].Text.Trim());
            // Icon glyphs always close the current run and are dropped, even in the middle of a
            // run.
            var isIconGlyph = text is "@" or "©" or "®" or "□" or "△" or "○" or "✕";
            if (isIconGlyph || splitsUppercaseRun)
            {
                if (current.Count > 0)
                {
                    runs.Add(current);
                    current = new List<OcrWord>();
                }
                continue;
            }

            if (current.Count > 0)
            {
                var previous = current[current.Count - 1];
                // The gap is measured from the previous word's right edge to this word's left
                // edge; overlapping words give a negative gap and never split.
                if (word.Bounds.X - (previous.Bounds.X + previous.Bounds.Width) >= splitGap)
                {
                    runs.Add(current);
                    current = new List<OcrWord> { word };
                    continue;
                }
            }
            current.Add(word);
        }

        if (current.Count > 0)
            runs.Add(current);
        return runs;
    }

    /// <summary>
    /// Strips icon, badge, counter and noise tokens from both ends of a word run and records their
    /// boxes as icons. The two loops never remove the last remaining word, the kept box encloses
    /// the remaining non-blank words, and null is returned when the kept text is shorter than two
    /// characters.
    /// </summary>
    private static OcrLineSegment? TrimRunIcons(List<OcrWord> words, double confidence, List<PixelRect> icons)
    {
        if (words.Count == 0)
            return null;

        // The uppercase test uses the whole run before trimming, so trimmed tokens still count
        // toward it.
        var uppercaseLine = IsMostlyUppercase(string.Join(Separator, words.Select(word => word.Text.Trim()).Where(text => text.Length > 0)));
        var lineHeight = Math.Max(10, words.Max(word => word.Bounds.Height));
        var first = 0;
        var last = words.Count - 1;
        var trimmedLeading = false;
        var trimmedTrailing = false;

        for (; first < last; first++)
        {
            var token = words[first].Text.Trim();
            var gap = words[first + 1].Bounds.X - (words[first].Bounds.X + words[first].Bounds.Width);
            var withToken = string.Join(Separator, words.Skip(first).Take(last - first + 1).Select(word => word.Text.Trim()));
            var withoutToken = string.Join(Separator, words.Skip(first + 1).Take(last - first).Select(word => word.Text.Trim()));
            // A leading badge is dropped only when the run is not translatable with it but becomes
            // translatable without it, so a badge-shaped word inside known text is kept.
            var isLeadingBadge = !ScreenTextTranslator.TryTranslate(withToken, out _) &&
                                 IsBadgeToken(token, words[first].Bounds, gap, lineHeight) &&
                                 ScreenTextTranslator.TryTranslate(withoutToken, out _);
            if (!isLeadingBadge && !IsIconToken(token, uppercaseLine, words.Count, gap, lineHeight))
                break;

            icons.Add(words[first].Bounds);
            trimmedLeading = true;
        }

        // From the end, a token goes when it is a counter, noise whose removal makes the text
        // translatable, or an icon; the first token that is none of these stops the loop.
        while (last > first)
        {
            var token = words[last].Text.Trim();
            var gap = words[last].Bounds.X - (words[last - 1].Bounds.X + words[last - 1].Bounds.Width);
            var isCounter = IsTrailingCounter(token, words, first, last);
            var withToken = string.Join(Separator, words.Skip(first).Take(last - first + 1).Select(word => word.Text.Trim()));
            var withoutToken = string.Join(Separator, words.Skip(first).Take(last - first).Select(word => word.Text.Trim()));
            var isNoise = IsTrailingNoise(token, withToken, withoutToken);
            if (!isCounter && !isNoise && !IsIconToken(token, uppercaseLine, words.Count, gap, lineHeight))
                break;

            icons.Add(words[last].Bounds);
            trimmedTrailing = true;
            last--;
        }

        var kept = new List<OcrWord>(last - first + 1);
        var bounds = words[first].Bounds;
        var texts = new List<string>(last - first + 1);
        for (var i = first; i <= last; i++)
        {
            var text = words[i].Text.Trim();
            if (text.Length == 0)
                continue;
            kept.Add(words[i]);
            texts.Add(text);
            bounds = EncloseBounds(bounds, words[i].Bounds);
        }

        if (texts.Count == 0)
            return null;
        var joined = string.Join(Separator, texts);
        if (joined.Length < 2)
            return null;

        // The new line keeps the run's words and confidence but has no quad.
        return new OcrLineSegment(new OcrLine(joined, bounds, kept, confidence, null), trimmedLeading, trimmedTrailing);
    }

    /// <summary>
    /// Text-only trimming for lines without two word boxes. A single token is returned unchanged,
    /// and a line with nothing trimmed is returned as it came, words and all. The badge test gets
    /// empty bounds and a zero gap, so its aspect-ratio branch never fires here.
    /// </summary>
    private static OcrLineSegment? TrimLineIcons(OcrLine line, List<PixelRect> icons)
    {
        var text = line.Text.Trim();
        if (text.Length == 0)
            return null;

        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
            return new OcrLineSegment(line, false, false);

        var uppercaseLine = IsMostlyUppercase(text);
        var first = 0;
        var last = tokens.Length - 1;
        var trimmedLeading = false;
        var trimmedTrailing = false;

        for (; first < last; first++)
        {
            var token = tokens[first];
            var isLeadingBadge = IsBadgeToken(token, default, 0, line.Bounds.Height) &&
                                 ScreenTextTranslator.TryTranslate(string.Join(Separator, tokens[(first + 1)..(last + 1)]), out _);
            if (!isLeadingBadge && !IsIconToken(token, uppercaseLine, tokens.Length, 0, line.Bounds.Height))
                break;
            trimmedLeading = true;
        }

        while (last > first)
        {
            var token = tokens[last];
            if (!IsIconToken(token, uppercaseLine, tokens.Length, 0, line.Bounds.Height) &&
                !IsTrailingGlyph(token) &&
                !IsTrailingNoise(token, string.Join(Separator, tokens[first..(last + 1)]), string.Join(Separator, tokens[first..last])))
                break;
            trimmedTrailing = true;
            last--;
        }

        if (!trimmedLeading && !trimmedTrailing)
            return new OcrLineSegment(line, false, false);

        var keptText = string.Join(Separator, tokens[first..(last + 1)]);
        if (keptText.Length < 2)
            return null;

        // Icon widths are estimated from the first and last token only, as their length plus one
        // over the whole text length times the line width. Example: width 300, text "X Start game"
        // of 12 characters, token "X" gives round(300 × 2 / 12) = 50 pixels.
        double charCount = Math.Max(1, text.Length);
        var leadWidth = trimmedLeading ? (int)Math.Round(line.Bounds.Width * ((tokens[0].Length + 1) / charCount)) : 0;
        var trailWidth = trimmedTrailing ? (int)Math.Round(line.Bounds.Width * ((tokens[tokens.Length - 1].Length + 1) / charCount)) : 0;
        if (leadWidth > 2)
            icons.Add(new PixelRect(line.Bounds.X, line.Bounds.Y, leadWidth, line.Bounds.Height));
        if (trailWidth > 2)
            icons.Add(new PixelRect(line.Bounds.X + line.Bounds.Width - trailWidth, line.Bounds.Y, trailWidth, line.Bounds.Height));

        // The kept box starts after the leading estimate and is at least 8 pixels wide; the new
        // line has no words but keeps the original quad.
        var keptWidth = Math.Max(8, line.Bounds.Width - leadWidth - trailWidth);
        var keptBounds = new PixelRect(line.Bounds.X + leadWidth, line.Bounds.Y, keptWidth, line.Bounds.Height);
        return new OcrLineSegment(
            new OcrLine(keptText, keptBounds, Array.Empty<OcrWord>(), line.Confidence, line.Quad),
            trimmedLeading,
            trimmedTrailing);
    }

    /// <summary>
    /// Arrow and shape glyphs or an IconGlyphPairs entry are always icons, as is any SymbolTokens
    /// entry. Bullets count only in runs of five or fewer words that are uppercase or widely
    /// spaced, and uppercase-line tokens only in uppercase runs of five or fewer words.
    /// </summary>
    private static bool IsIconToken(string token, bool uppercaseLine, int wordCount, int gap, int lineHeight)
    {
        if (token.Length == 0)
            return false;

        var upper = token.ToUpperInvariant();
        if (upper is "<" or ">" or "«" or "»" or "‹" or "›" or "□" or "△" or "○" or "✕" ||
            Array.IndexOf(IconGlyphPairs, upper) >= 0)
            return true;

        if (wordCount <= 5 &&
            Array.IndexOf(BulletTokens, upper) >= 0 &&
            (uppercaseLine || gap >= Math.Max(6, (int)(lineHeight * 0.45))))
            return true;

        if (Array.IndexOf(SymbolTokens, upper) >= 0)
            return true;

        return wordCount <= 5 && uppercaseLine && Array.IndexOf(UppercaseLineTokens, upper) >= 0;
    }

    /// <summary>
    /// A badge has one to four characters. Bracketed tokens such as "[A]" are not badges, while a
    /// single character or a token opening with '[', '(' or '{' is. Tokens without letters, mixing
    /// letters and digits, or with other characters in three or fewer are badges; examples: "7",
    /// "A1", "x!".
    /// </summary>
    private static bool IsBadgeToken(string token, PixelRect bounds, int gap, int lineHeight)
    {
        if (token.Length == 0 || token.Length > 4)
            return false;
        if (token.StartsWith('[') && token.EndsWith(']') && token.Length <= 4)
            return false;
        if (token.Length == 1 || token.StartsWith('[') || token.StartsWith('(') || token.StartsWith('{'))
            return true;

        var hasDigit = false;
        var hasLetter = false;
        var hasOther = false;
        for (var i = 0; i < token.Length; i++)
        {
            var c = token[i];
            if (char.IsDigit(c))
                hasDigit = true;
            else if (char.IsLetter(c))
                hasLetter = true;
            else
                hasOther = true;
        }

        // Grouping is: no letter, or letters with digits, or another character in at most three
        // characters.
        if (!hasLetter || hasDigit && hasLetter || hasOther && token.Length <= 3)
            return true;

        // Letter-only tokens of up to three characters, not in KnownShortWords, count as badges
        // when roughly square (aspect 0.35 to 1.95) and separated by at least 2 pixels. Example: a
        // 30 by 20 box has aspect 1.5.
        if (bounds.Width > 0 && bounds.Height > 0 && token.Length <= 3)
        {
            var aspect = (double)bounds.Width / bounds.Height;
            var isKnownWord = Array.IndexOf(KnownShortWords, token.ToUpperInvariant()) >= 0;
            if (!isKnownWord && aspect >= 0.35 && aspect <= 1.95 && gap >= 2)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only one- or two-character tokens that are not a single digit qualify, and only when
    /// removing them turns untranslatable text into translatable text. Any single character passing
    /// that test is noise; two characters must also be in TrailingNoiseWords.
    /// </summary>
    private static bool IsTrailingNoise(string token, string withToken, string withoutToken)
    {
        if (token.Length == 0 || token.Length > 2)
            return false;
        if (token.Length == 1 && char.IsDigit(token[0]))
            return false;
        if (ScreenTextTranslator.TryTranslate(withToken, out _))
            return false;
        if (!ScreenTextTranslator.TryTranslate(withoutToken, out _))
            return false;
        if (token.Length == 1)
            return true;

        return Array.IndexOf(TrailingNoiseWords, token.ToUpperInvariant()) >= 0;
    }

    /// <summary>
    /// A trailing glyph counts at once. Otherwise the token must be up to five digits or slashes
    /// with a letter somewhere earlier in the kept words; a slash, as in "3/10", is enough.
    /// </summary>
    private static bool IsTrailingCounter(string token, List<OcrWord> words, int first, int index)
    {
        if (IsTrailingGlyph(token))
            return true;
        if (token.Length > 5 || !token.All(c => char.IsDigit(c) || c == '/'))
            return false;

        var hasLetterBefore = false;
        for (var i = first; i < index; i++)
        {
            if (words[i].Text.Any(char.IsLetter))
            {
                hasLetterBefore = true;
                break;
            }
        }

        if (!hasLetterBefore)
            return false;
        if (token.Contains('/', StringComparison.Ordinal))
            return true;
        // Plain digits count only when the word before them equals one looked-up single character,
        // or, when that word is the first kept one, when the word after them is a trailing glyph.
        if (index - 1 > first)
            return words[index - 1].Text.Trim() == HashHelper.LookupString(1029, 32447, 1, -882405889);
        return index + 1 < words.Count && IsTrailingGlyph(words[index + 1].Text.Trim());
    }

    /// <summary>
    /// One of five single characters, or one of three looked-up two-character strings; null and
    /// every other length give false.
    /// </summary>
    private static bool IsTrailingGlyph(string text)
    {
        if (text == null)
            return false;

        return text.Length switch
        {
            1 => text[0] is '/' or '<' or '>' or '‹' or '›',
            2 => text == HashHelper.LookupString(4047, 101021, 2, -1604766537) ||
                 text == HashHelper.LookupString(4048, 101023, 2, -12127045) ||
                 text == HashHelper.LookupString(4049, 101025, 2, -2049877233),
            _ => false,
        };
    }

    /// <summary>
    /// True when another line starts more than 8 pixels past this line's right edge but less than
    /// 18 line heights away, with vertical centres within 0.65 of the taller height. Example:
    /// height 20 accepts starts from 9 to 359 pixels past the edge, centres within 13.
    /// </summary>
    private static bool HasRowNeighborToRight(List<OcrLine> lines, int index)
    {
        var bounds = lines[index].Bounds;
        var right = bounds.X + bounds.Width;
        var centerY = bounds.Y + (bounds.Height >> 1);
        for (var i = 0; i < lines.Count; i++)
        {
            if (i == index)
                continue;
            var other = lines[i].Bounds;
            if (other.X > right + 8 &&
                other.X - right < bounds.Height * 18 &&
                Math.Abs(other.Y + (other.Height >> 1) - centerY) <= Math.Max(bounds.Height, other.Height) * 0.65)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A line may extend a group when it sits just below the group's last line (gap -4 to 0.72 ×
    /// tolerance), stays within 1.1 × tolerance of the first line's left edge, and the heights
    /// differ by at most 28%. Example: heights 20 and 22 give tolerance 20, a gap limit of 14.4 and
    /// an indent limit of 22.
    /// </summary>
    private static bool CanJoinParagraph(List<OcrLine> groupLines, OcrLine line, List<OcrLine> allLines)
    {
        var last = groupLines[groupLines.Count - 1];
        var tolerance = Math.Max(12, Math.Min(last.Bounds.Height, line.Bounds.Height));
        var gap = line.Bounds.Y - (last.Bounds.Y + last.Bounds.Height);
        var indent = Math.Abs(line.Bounds.X - groupLines[0].Bounds.X);
        if (gap < -4 || gap > tolerance * 0.72 || indent > tolerance * 1.1)
            return false;
        if ((double)Math.Max(last.Bounds.Height, line.Bounds.Height) / Math.Max(1, Math.Min(last.Bounds.Height, line.Bounds.Height)) > 1.28)
            return false;

        var previousText = last.Text.Trim();
        var text = line.Text.Trim();
        // Two title-like lines never form a two-line group, so a stack of short headings stays
        // separate.
        if (IsTitleLike(previousText) && IsTitleLike(text) && groupLines.Count == 1)
            return false;
        // The last line must look unfinished: at least 26 characters, a comma, at least 16
        // characters followed by a lowercase start, or a group already of two lines.
        if (!(previousText.Length >= 26 ||
              previousText.Contains(',', StringComparison.Ordinal) ||
              previousText.Length >= 16 && char.IsLower(text[0]) ||
              groupLines.Count >= 2))
            return false;

        // The line is located by position in allLines; when it is not found, the neighbour test is
        // skipped and the join is allowed.
        var index = allLines.IndexOf(line);
        if (index >= 0 && HasRowNeighborToRight(allLines, index))
            return false;
        return true;
    }

    /// <summary>
    /// At most 28 characters, no closing full stop, exclamation or question mark, at most four
    /// words, and at most one word not starting uppercase. An empty string fails because it needs
    /// at least one capitalized word.
    /// </summary>
    private static bool IsTitleLike(string text)
    {
        if (text.Length > 28)
            return false;
        if (text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?'))
            return false;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 4)
            return false;

        var capitalized = 0;
        for (var i = 0; i < words.Length; i++)
        {
            if (words[i].Length > 0 && char.IsUpper(words[i][0]))
                capitalized++;
        }
        return capitalized >= Math.Max(1, words.Length - 1);
    }

    /// <summary>
    /// Multi-line paragraphs are Buttons. Short mostly uppercase text narrower than 35% of the
    /// frame is Image in the top 22% and Text below it. Text up to 22 characters with at least two
    /// other groups on its row (centres within max(10, 0.7 × height)) is Shape; everything else is
    /// Text.
    /// </summary>
    private static ScreenArBlockKind ClassifyBlockKind(
        string text,
        PixelRect bounds,
        bool isParagraph,
        List<ParagraphGroup> groups,
        int index,
        int bufW,
        int bufH)
    {
        if (isParagraph)
            return ScreenArBlockKind.Button;

        if (IsMostlyUppercase(text) && text.Length <= 32 && bounds.Width < bufW * 0.35)
            return bounds.Y < bufH * 0.22 ? ScreenArBlockKind.Image : ScreenArBlockKind.Text;

        if (text.Length <= 22)
        {
            var centerY = bounds.Y + (bounds.Height >> 1);
            var sameRow = 0;
            for (var i = 0; i < groups.Count; i++)
            {
                if (i == index)
                    continue;
                var other = groups[i].Bounds;
                if (Math.Abs(other.Y + (other.Height >> 1) - centerY) <= Math.Max(10d, bounds.Height * 0.7))
                    sameRow++;
            }
            if (sameRow >= 2)
                return ScreenArBlockKind.Shape;
        }

        return ScreenArBlockKind.Text;
    }

    /// <summary>
    /// Starts from the distances to the frame edges and shrinks each side to the nearest other
    /// group or icon. Boxes overlapping horizontally, with 6 pixels slack, limit above and below;
    /// boxes overlapping vertically, with 4 pixels slack, limit left and right. A box overlapping
    /// on both axes shrinks nothing.
    /// </summary>
    private static (int GapAbove, int GapBelow, int GapLeft, int GapRight) MeasureGaps(
        PixelRect bounds,
        List<ParagraphGroup> groups,
        int index,
        List<PixelRect> icons,
        int bufW,
        int bufH)
    {
        var gapAbove = bounds.Y;
        var gapBelow = Math.Max(0, bufH - (bounds.Y + bounds.Height));
        var gapLeft = bounds.X;
        var gapRight = Math.Max(0, bufW - (bounds.X + bounds.Width));

        for (var i = 0; i < groups.Count; i++)
        {
            if (i != index)
                ShrinkGaps(groups[i].Bounds);
        }
        for (var i = 0; i < icons.Count; i++)
            ShrinkGaps(icons[i]);

        return (gapAbove, gapBelow, gapLeft, gapRight);

        // Local function that writes straight into the four gap variables of the enclosing method.
        void ShrinkGaps(PixelRect other)
        {
            var overlapsX = other.X < bounds.X + bounds.Width + 6 && other.X + other.Width > bounds.X - 6;
            var overlapsY = other.Y < bounds.Y + bounds.Height + 4 && other.Y + other.Height > bounds.Y - 4;
            if (overlapsX)
            {
                if (other.Y + other.Height <= bounds.Y)
                    gapAbove = Math.Min(gapAbove, bounds.Y - (other.Y + other.Height));
                else if (other.Y >= bounds.Y + bounds.Height)
                    gapBelow = Math.Min(gapBelow, other.Y - (bounds.Y + bounds.Height));
            }
            if (overlapsY)
            {
                if (other.X + other.Width <= bounds.X)
                {
                    gapLeft = Math.Min(gapLeft, bounds.X - (other.X + other.Width));
                    return;
                }
                if (other.X >= bounds.X + bounds.Width)
                    gapRight = Math.Min(gapRight, other.X - (bounds.X + bounds.Width));
            }
        }
    }

    /// <summary>
    /// Image blocks are centred. A single icon side decides: leading gives Left, trailing gives
    /// Right. Without that, narrow Text hugging the right edge, Text or Shape in the bottom-right
    /// area, and short boxes in the centre-left band are right-aligned; all others are Left.
    /// </summary>
    private static ScreenArTextAlign ClassifyAlign(
        PixelRect bounds,
        ScreenArBlockKind kind,
        bool hadLeadingIcon,
        bool hadTrailingIcon,
        int gapLeft,
        int gapRight,
        int bufW,
        int bufH)
    {
        if (kind == ScreenArBlockKind.Image)
            return ScreenArTextAlign.Center;
        if (hadLeadingIcon && !hadTrailingIcon)
            return ScreenArTextAlign.Left;
        if (hadTrailingIcon && !hadLeadingIcon)
            return ScreenArTextAlign.Right;
        // Narrow Text (under 14% of the width) with under 28 pixels to its right and over 70 to
        // its left is right-aligned.
        if (kind == ScreenArBlockKind.Text && gapRight < 28 && gapLeft > 70 && bounds.Width < bufW * 0.14)
            return ScreenArTextAlign.Right;

        if (kind == ScreenArBlockKind.Text || kind == ScreenArBlockKind.Shape)
        {
            if (bounds.Y >= bufH * 0.88 && bounds.X >= bufW * 0.45)
                return ScreenArTextAlign.Right;

            var rightNorm = (double)(bounds.X + bounds.Width) / Math.Max(1, bufW);
            var leftNorm = (double)bounds.X / Math.Max(1, bufW);
            // A box starting at 28% or more, ending by 54% and no wider than 24% is right-aligned.
            // Example in a 1920-wide frame: X 600 and width 300 give 0.3125 to 0.469, width 0.156,
            // so Right.
            if (rightNorm <= 0.54 && rightNorm - leftNorm <= 0.24 && leftNorm >= 0.28)
                return ScreenArTextAlign.Right;
        }

        return ScreenArTextAlign.Left;
    }

    /// <summary>
    /// Grows the placement box into free space. Top and bottom pads are 18% and 14% of the height
    /// but never over 45% of the gap (at least 1 pixel). Left and right depend on kind and
    /// alignment: text grows away from its anchored side, at most 12 pixels short of the next
    /// obstacle.
    /// </summary>
    private static PixelRect ExpandCanonical(
        PixelRect bounds,
        ScreenArBlockKind kind,
        ScreenArTextAlign align,
        int gapAbove,
        int gapBelow,
        int gapLeft,
        int gapRight,
        int bufW,
        int bufH)
    {
        var padTop = Math.Min((int)Math.Ceiling(bounds.Height * 0.18), Math.Max(1, (int)(gapAbove * 0.45)));
        var padBottom = Math.Min((int)Math.Ceiling(bounds.Height * 0.14), Math.Max(1, (int)(gapBelow * 0.45)));
        int padLeft;
        int padRight;
        if (kind == ScreenArBlockKind.Button)
        {
            padLeft = Math.Min(6, Math.Max(2, (int)(gapLeft * 0.35)));
            padRight = Math.Min(16, Math.Max(4, (int)(gapRight * 0.35)));
            // Buttons get extra bottom room for wrapping: the gap below less 10 pixels, capped at
            // max(10, height / 3). Example: height 60 and gap 50 give min(40, 20) = 20.
            var wrapRoom = Math.Min(Math.Max(0, gapBelow - 10), Math.Max(10, bounds.Height / 3));
            padBottom = Math.Max(padBottom, wrapRoom);
        }
        else if (align == ScreenArTextAlign.Center)
        {
            var limit = Math.Max(18, (int)(bounds.Width * 0.6));
            padLeft = Math.Min(limit, Math.Max(2, (int)(gapLeft * 0.45)));
            padRight = Math.Min(limit, Math.Max(2, (int)(gapRight * 0.45)));
        }
        else if (align == ScreenArTextAlign.Right)
        {
            padRight = Math.Min(3, Math.Max(0, (int)(gapRight * 0.3)));
            // Right-aligned text grows left by 1.15 × width + 46, clamped to 34 pixels up to 22%
            // of the frame and kept 12 pixels clear of the left obstacle, with at least 2 pixels.
            padLeft = Math.Min(Math.Clamp((int)(bounds.Width * 1.15) + 46, 34, (int)(bufW * 0.22)), Math.Max(2, gapLeft - 12));
        }
        else
        {
            padLeft = gapLeft <= 6 ? 0 : Math.Min(4, Math.Max(1, (int)(gapLeft * 0.3)));
            // Left-aligned text grows right by 1.35 × width + 52, clamped to 40 pixels up to 25%
            // of the frame. Example: width 100, frame 1920, gap 500 gives 187 pixels.
            padRight = Math.Min(Math.Clamp((int)(bounds.Width * 1.35) + 52, 40, (int)(bufW * 0.25)), Math.Max(2, gapRight - 12));
        }

        // The result is kept inside the frame and at least 2 pixels wide and tall.
        var left = Math.Clamp(bounds.X - padLeft, 0, Math.Max(0, bufW - 2));
        var top = Math.Clamp(bounds.Y - padTop, 0, Math.Max(0, bufH - 2));
        var right = Math.Clamp(bounds.X + bounds.Width + padRight, left + 2, bufW);
        var bottom = Math.Clamp(bounds.Y + bounds.Height + padBottom, top + 2, bufH);
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The erase box hugs the text: top and bottom pads of at least 3 pixels (16% and 14% of
    /// height) capped by 45% of each gap, side pads of at most 5 and 6 pixels capped by 40% of the
    /// gaps, and at least 1 pixel per side.
    /// </summary>
    private static PixelRect ExpandErase(
        PixelRect bounds,
        int gapAbove,
        int gapBelow,
        int gapLeft,
        int gapRight,
        int bufW,
        int bufH)
    {
        var padTop = Math.Min(Math.Max(3, (int)Math.Ceiling(bounds.Height * 0.16)), Math.Max(1, (int)(gapAbove * 0.45)));
        var padBottom = Math.Min(Math.Max(3, (int)Math.Ceiling(bounds.Height * 0.14)), Math.Max(1, (int)(gapBelow * 0.45)));
        var padLeft = Math.Min(5, Math.Max(1, (int)(gapLeft * 0.4)));
        var padRight = Math.Min(6, Math.Max(1, (int)(gapRight * 0.4)));
        var left = Math.Clamp(bounds.X - padLeft, 0, Math.Max(0, bufW - 1));
        var top = Math.Clamp(bounds.Y - padTop, 0, Math.Max(0, bufH - 1));
        var right = Math.Clamp(bounds.X + bounds.Width + padRight, left + 1, bufW);
        var bottom = Math.Clamp(bounds.Y + bounds.Height + padBottom, top + 1, bufH);
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Needs at least two letters, with at least 80% of them uppercase in integer form; non-letters
    /// are ignored. Example: "HELLo" has 4 of 5, 20 &gt;= 20, so true; "OK go" has 2 of 4, false.
    /// </summary>
    private static bool IsMostlyUppercase(string text)
    {
        var letters = 0;
        var upper = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (!char.IsLetter(text[i]))
                continue;
            letters++;
            if (char.IsUpper(text[i]))
                upper++;
        }

        if (letters < 2)
            return false;
        return upper * 5 >= letters * 4;
    }

    /// <summary>
    /// Smallest pixel box containing both inputs.
    /// </summary>
    private static PixelRect EncloseBounds(PixelRect a, PixelRect b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var right = Math.Max(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Pixel box to fractions of the buffer; the divisor is at least 1 so a zero size cannot divide
    /// by zero.
    /// </summary>
    private static NormalizedRect OverlayNorm(PixelRect bounds, int bufW, int bufH)
    {
        return new NormalizedRect(
            (double)bounds.X / Math.Max(1, bufW),
            (double)bounds.Y / Math.Max(1, bufH),
            (double)bounds.Width / Math.Max(1, bufW),
            (double)bounds.Height / Math.Max(1, bufH));
    }

    /// <summary>
    /// Pads a normalized box on all sides; left and top stay at or below 0.98, right and bottom at
    /// or below 1, and the result is at least 0.01 wide and tall.
    /// </summary>
    private static NormalizedRect Inflate(NormalizedRect rect, double padX, double padY)
    {
        var left = Math.Clamp(rect.X - padX, 0d, 0.98);
        var top = Math.Clamp(rect.Y - padY, 0d, 0.98);
        var right = Math.Clamp(rect.X + rect.Width + padX, left + 0.01, 1d);
        var bottom = Math.Clamp(rect.Y + rect.Height + padY, top + 0.01, 1d);
        return new NormalizedRect(left, top, right - left, bottom - top);
    }
}
