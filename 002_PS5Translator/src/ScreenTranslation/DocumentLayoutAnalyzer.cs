/*
 * Turns the OCR lines of one captured document frame into translated overlay blocks. AnalyzePage
 * drops UI chrome, margin noise and corner labels, and sets aside lower-corner prompts. It looks
 * for a two-page spread, groups the remaining lines into paragraph TextGroups per column role, and
 * works out erase and render rectangles and sampled backdrops. The result is a SpreadLayout of
 * paragraphs, corner prompts and page canvases. BuildTranslatedPage sends that layout through a
 * TextMatchHandler delegate, retries missing paragraphs after a whole-page request, and emits
 * ScreenTextBlocks on a full-frame flat ScreenSurface. ComposeReadingText later joins the
 * translated document blocks of such surfaces into one reading string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

/// <summary>
/// Groups OCR lines of a captured document page (single page or two-page spread) into
/// paragraphs and page canvases, and turns their translations into overlay blocks.
/// </summary>
internal static class DocumentLayoutAnalyzer
{
    /// <summary>
    /// Joins two source strings that sit on one visual row (MergeRowFragments) or that run across
    /// the spine (the cross-page request in BuildTranslatedPage).
    /// </summary>
    private static string RowJoiner => HashHelper.LookupString(495, 10991, 1, -706265577);

    /// <summary>
    /// Separates paragraphs in the combined source and translated text of a canvas; the
    /// cleanlySplit check tests for its presence in the joined translation.
    /// </summary>
    private static string ParagraphSeparator => HashHelper.LookupString(378, 8014, 2, -690316163);

    /// <summary>
    /// Replaced by LineBreakReplacement in translated text, both when paragraph breaks are
    /// normalized and when reading text is composed.
    /// </summary>
    private static string LineBreakToken => HashHelper.LookupString(778, 23316, 2, -1256814443);

    private static string LineBreakReplacement => HashHelper.LookupString(1017, 32152, 1, -1106665805);

    /// <summary>
    /// Removed entirely from translated text before it is appended to the reading text.
    /// </summary>
    private static string StrippedMarker => HashHelper.LookupString(3811, 99323, 3, -113300741);

    /// <summary>
    /// The three heading keywords are matched case-insensitively in IsTitleLine and in the
    /// running-header test of BuildGroups; a line containing one is treated as a heading, not as a
    /// running header.
    /// </summary>
    private static string HeadingKeywordA => HashHelper.LookupString(3812, 99326, 7, -564199391);

    private static string HeadingKeywordB => HashHelper.LookupString(3813, 99333, 8, -1905292901);

    private static string HeadingKeywordC => HashHelper.LookupString(3814, 99341, 8, -753228107);

    /// <summary>
    /// Source tags stored on each emitted block: document paragraphs and canvases get the first,
    /// corner prompts the second.
    /// </summary>
    private static string DocumentBlockSource => HashHelper.LookupString(1416, 40700, 4, -1023807565);

    private static string PromptBlockSource => HashHelper.LookupString(1419, 40721, 7, -2102098469);

    /// <summary>
    /// Prefixed to the epoch to form the identifier of the returned ScreenSurface.
    /// </summary>
    private static string SurfaceDebugPrefix => HashHelper.LookupString(3810, 99319, 4, -570719621);

    /// <summary>
    /// Splits the OCR lines into body text, corner prompts and chrome, detects a two-page spread
    /// and builds the paragraph and page-canvas layout of the frame.
    /// </summary>
    internal static SpreadLayout AnalyzePage(IReadOnlyList<OcrLine> lines, ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Empty input or a bad frame size gives an empty layout with divider ratio 0.5 and both
        // page indices -1, so the cross-page step in BuildTranslatedPage never runs.
        if (lines.Count == 0 || width <= 0 || height <= 0)
        {
            return new SpreadLayout(Array.Empty<ParagraphLayout>(), Array.Empty<CornerPrompt>(), false, 0.5, -1, -1, string.Empty, string.Empty, null);
        }

        var bodyLines = new List<OcrLine>(lines.Count);
        var promptLines = new List<OcrLine>(8);
        var chromeRects = new List<PixelRect>(12);
        // Classifies each line as chrome, skipped, prompt, corner label, margin noise or body
        // text; the first test that matches wins, so the order of the checks decides where a line
        // goes.
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var text = line.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Known words are not translated, but their rectangles are kept so BuildCornerPrompts
            // can keep prompt padding from reaching into them.
            if (SubtitleFilter.IsKnownWord(text))
            {
                chromeRects.Add(line.Bounds);
                continue;
            }

            if (SubtitleFilter.IsSkippableText(text))
            {
                continue;
            }

            // Fractions of the frame size. Example: a 200 px wide line at x=1500 in a 1920 px
            // frame gives normX 0.78 and normWidth about 0.104.
            var normX = (double)line.Bounds.X / width;
            var normY = (double)line.Bounds.Y / height;
            var normWidth = (double)line.Bounds.Width / width;
            // A lower-right candidate lies right of 76% and below 64% of the frame, is at most 26%
            // of the width wide and has at most 30 characters. A bottom candidate must already be
            // translatable by ScreenTextTranslator.
            var lowerRightCandidate = normX >= 0.76 && normY >= 0.64 && normWidth <= 0.26 && text.Length <= 30;
            var bottomCandidate = normY >= 0.88 && normWidth <= 0.24 && text.Length <= 26 && ScreenTextTranslator.TryTranslate(text, out _);
            if (lowerRightCandidate || bottomCandidate)
            {
                // Any candidate leaves the body text; only those ScreenTextTranslator can
                // translate become prompts, and the others are dropped.
                if (ScreenTextTranslator.TryTranslate(text, out _))
                {
                    promptLines.Add(line);
                }

                continue;
            }

            // Short labels (at most four words) in the top 14% of the frame that sit in the right
            // quarter or end within the left 24% are dropped.
            var topCornerLabel = normY < 0.14 && (normX >= 0.76 || normX + normWidth <= 0.24) && CountWords(text) <= 4;
            if (topCornerLabel)
            {
                continue;
            }

            if (!IsMarginNoise(text, normY))
            {
                bodyLines.Add(line);
            }
        }

        // Prompts are built before the body checks, so every layout returned from here on carries
        // them, even one with no paragraphs.
        var cornerPrompts = BuildCornerPrompts(promptLines, chromeRects, bgra, width, height, stride);
        if (bodyLines.Count == 0)
        {
            return new SpreadLayout(Array.Empty<ParagraphLayout>(), cornerPrompts, false, 0.5, -1, -1, string.Empty, string.Empty, null);
        }

        // On failure divider stays at half the width, or at the best gutter found if one side
        // later proved too thin.
        var twoPage = TrySplitColumns(bodyLines, width, out var divider, out var leftLines, out var rightLines);
        var groups = new List<TextGroup>(16);
        // dividerX keeps the divider even when a sparse left column cancels the spread, so Note
        // groups can still use it as their left bound below.
        var dividerX = twoPage ? divider : -1;
        if (twoPage)
        {
            // A sparse left column (short labels beside right-hand prose) is not a page: its lines
            // are discarded and only the right lines are grouped, as Note.
            if (IsSparseLeftColumn(leftLines, rightLines, width))
            {
                twoPage = false;
                BuildGroups(rightLines, DocumentColumnRole.Note, width, height, groups);
            }
            else
            {
                // Left lines are grouped before right lines, so all Value groups come before all
                // Total groups. The loop below relies on this to take the last Value and the first
                // Total paragraph.
                BuildGroups(leftLines, DocumentColumnRole.Value, width, height, groups);
                BuildGroups(rightLines, DocumentColumnRole.Total, width, height, groups);
            }
        }
        else
        {
            BuildGroups(bodyLines, DocumentColumnRole.Label, width, height, groups);
        }

        if (groups.Count == 0)
        {
            // The ratio here uses divider even when there is no spread, which is half the width
            // unless a gutter was found.
            return new SpreadLayout(Array.Empty<ParagraphLayout>(), cornerPrompts, twoPage, (double)divider / width, -1, -1, string.Empty, string.Empty, null);
        }

        // One ink decision for the whole frame, so every backdrop below is tinted the same way.
        var darkText = PrefersDarkText(groups, bgra, width, height, stride);
        // Example: a median body line of 24 px in a 1080 px frame gives 0.0222, which is clamped
        // to 0.022. All body paragraphs share this height; only titles use their own.
        var bodyFontHeight = Math.Clamp((double)MedianBodyLineHeight(groups) / height, 0.0135, 0.022);
        var paragraphs = new List<ParagraphLayout>(groups.Count);
        var leftBottomIndex = -1;
        var rightTopIndex = -1;
        var leftPageText = new StringBuilder();
        var rightPageText = new StringBuilder();
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            MeasureVerticalGaps(groups, index, out var gapAbove, out var gapBelow);
            var lineHeight = Math.Max(10, group.MedianLineHeight);
            // Each side takes at most 45% of the gap to the nearest group of the same role above
            // or below it, so the erase rects of vertical neighbours cannot overlap. Example:
            // lineHeight 30 and gapAbove 10 give min(6, 4) = 4.
            var padTop = Math.Min(Math.Max(2, lineHeight / 5), Math.Max(0, (int)(gapAbove * 0.45)));
            var padBottom = Math.Min(Math.Max(3, lineHeight / 4), Math.Max(0, (int)(gapBelow * 0.45)));
            var padLeft = 4;
            var padRight = 6;
            var minX = 4;
            var maxX = width - 4;
            var bounds = group.Bounds;
            // On a spread the gutter is max(6, 0.5% of width), 9 px at 1920. Left-page erase rects
            // stop short of the divider by that much unless the text itself crosses it, and
            // right-page rects mirror this.
            if (twoPage && dividerX > 0)
            {
                var gutter = Math.Max(6, (int)(width * 0.005));
                if (group.Role == DocumentColumnRole.Value)
                {
                    maxX = Math.Max(bounds.X + bounds.Width, dividerX - gutter);
                    padLeft = Math.Min(12, Math.Max(4, (int)(width * 0.006)));
                }
                else if (group.Role == DocumentColumnRole.Total)
                {
                    minX = Math.Min(bounds.X, dividerX + gutter);
                    padRight = Math.Min(12, Math.Max(4, (int)(width * 0.006)));
                }
            }
            else if (group.Role == DocumentColumnRole.Note && dividerX > 0)
            {
                minX = Math.Min(bounds.X, dividerX + 6);
                padRight = 10;
            }
            else
            {
                padLeft = 8;
                padRight = 8;
            }

            // The Math.Max terms keep each clamp's upper bound at or above its lower bound. Each
            // erase rect is at least 8 px wide and tall.
            var eraseLeft = Math.Clamp(bounds.X - padLeft, minX, Math.Max(minX, width - 2));
            var eraseTop = Math.Clamp(bounds.Y - padTop, 2, Math.Max(2, height - 2));
            var eraseRight = Math.Clamp(bounds.X + bounds.Width + padRight, eraseLeft + 8, maxX);
            var eraseBottom = Math.Clamp(bounds.Y + bounds.Height + padBottom, eraseTop + 8, height - 2);
            var eraseRect = new PixelRect(eraseLeft, eraseTop, eraseRight - eraseLeft, eraseBottom - eraseTop);
            // The render rect uses smaller padding (at most 4 left, 2 top, 8 right, 3 bottom) and
            // is clamped inside the erase rect, so the drawn text never leaves the erased area.
            var renderLeft = Math.Clamp(bounds.X - Math.Min(padLeft, 4), minX, Math.Max(minX, eraseRight - 4));
            var renderTop = Math.Clamp(bounds.Y - Math.Min(padTop, 2), eraseTop, Math.Max(eraseTop, eraseBottom - 4));
            var renderRight = Math.Clamp(bounds.X + bounds.Width + Math.Min(padRight, 8), renderLeft + 8, eraseRight);
            var renderBottom = Math.Clamp(bounds.Y + bounds.Height + Math.Min(padBottom, 3), renderTop + 8, eraseBottom);
            var backdrop = SampleBackdrop(bgra, width, height, stride, eraseRect, group.Align, darkText);
            var renderBounds = ToNormalized(new PixelRect(renderLeft, renderTop, renderRight - renderLeft, renderBottom - renderTop), width, height);
            var eraseBounds = ToNormalized(eraseRect, width, height);
            // Titles size from their own line height, clamped to [0.016, 0.065] of the frame
            // height.
            var fontHeight = group.IsTitle ? Math.Clamp((double)lineHeight / height, 0.016, 0.065) : bodyFontHeight;
            // The line budget allows translated text to wrap more than the source: titles get one
            // extra line, body paragraphs three, with at least two.
            var maxLines = group.IsTitle ? Math.Max(1, group.LineCount + 1) : Math.Max(2, group.LineCount + 3);
            var paragraphIndex = paragraphs.Count;
            paragraphs.Add(new ParagraphLayout(group.Text, group.Role, group.Bounds, renderBounds, eraseBounds, fontHeight, maxLines, group.Align, backdrop, group.IsTitle, group.LineCount));
            // Titles take no part in the page texts or in the cross-page indices.
            if (group.IsTitle)
            {
                continue;
            }

            if (group.Role == DocumentColumnRole.Value)
            {
                // Overwritten on every Value body paragraph, so it ends as the last one on the
                // left page.
                leftBottomIndex = paragraphIndex;
                if (leftPageText.Length > 0)
                {
                    leftPageText.Append('\n');
                }

                leftPageText.Append(group.Text);
            }
            else if (group.Role == DocumentColumnRole.Total)
            {
                // Set only once, so it holds the first body paragraph on the right page.
                if (rightTopIndex < 0)
                {
                    rightTopIndex = paragraphIndex;
                }

                if (rightPageText.Length > 0)
                {
                    rightPageText.Append('\n');
                }

                rightPageText.Append(group.Text);
            }
        }

        var pageCanvases = BuildPageCanvases(groups, bgra, width, height, stride, twoPage, dividerX, darkText, bodyFontHeight);
        return new SpreadLayout(paragraphs, cornerPrompts, twoPage, twoPage ? (double)divider / width : 0.5, leftBottomIndex, rightTopIndex, leftPageText.ToString(), rightPageText.ToString(), pageCanvases);
    }

    /// <summary>
    /// Translates the analysed layout and builds the overlay surface. Returns null when nothing was translated.
    /// </summary>
    internal static ScreenSurface BuildTranslatedPage(SpreadLayout layout, TextMatchHandler translate, long epoch, int width, int height, out int translatedBlocks, out int promptBlocks)
    {
        // The out counters are zeroed first, so callers read 0 on every early null return.
        translatedBlocks = 0;
        promptBlocks = 0;
        if (layout.Paragraphs.Count == 0)
        {
            return null;
        }

        var count = layout.Paragraphs.Count;
        var translations = new string[count];
        var leftMissing = false;
        var rightMissing = false;
        // First pass: each paragraph is translated alone. Failures only flag the spread pages
        // here; single-page roles are checked through the canvases below.
        for (var index = 0; index < count; index++)
        {
            var paragraph = layout.Paragraphs[index];
            // The delegate returns success and a translation through its first out; the third out
            // is read further down as the matched source text.
            if (translate(paragraph.SourceEn, out var translated, out _, out _))
            {
                translations[index] = translated;
            }
            else if (paragraph.ColumnRole == DocumentColumnRole.Value)
            {
                leftMissing = true;
            }
            else if (paragraph.ColumnRole == DocumentColumnRole.Total)
            {
                rightMissing = true;
            }
        }

        // When any left-page paragraph is missing and the left page text has at least 40
        // characters, the whole page text is sent once (its result is discarded), and then each
        // missing Value paragraph is requested again. Only that second request fills slots.
        if (leftMissing && layout.LeftPageWholeText.Length >= 40)
        {
            translate(layout.LeftPageWholeText, out _, out _, out _);
            for (var index = 0; index < count; index++)
            {
                if (translations[index] == null
                    && layout.Paragraphs[index].ColumnRole == DocumentColumnRole.Value
                    && translate(layout.Paragraphs[index].SourceEn, out var translated, out _, out _))
                {
                    translations[index] = translated;
                }
            }
        }

        if (rightMissing && layout.RightPageWholeText.Length >= 40)
        {
            translate(layout.RightPageWholeText, out _, out _, out _);
            for (var index = 0; index < count; index++)
            {
                if (translations[index] == null
                    && layout.Paragraphs[index].ColumnRole == DocumentColumnRole.Total
                    && translate(layout.Paragraphs[index].SourceEn, out var translated, out _, out _))
                {
                    translations[index] = translated;
                }
            }
        }

        var singlePageMissing = false;
        var singlePageText = string.Empty;
        // Only the first Label or Note canvas is looked at, because of the break at the end of the
        // loop. The inner scan only asks whether any of its non-title paragraphs lacks a
        // translation.
        for (var canvasIndex = 0; canvasIndex < layout.PageCanvases.Count; canvasIndex++)
        {
            var canvas = layout.PageCanvases[canvasIndex];
            if (canvas.ColumnRole != DocumentColumnRole.Label && canvas.ColumnRole != DocumentColumnRole.Note)
            {
                continue;
            }

            singlePageText = canvas.WholeText;
            for (var index = 0; index < count; index++)
            {
                if (translations[index] == null && layout.Paragraphs[index].ColumnRole == canvas.ColumnRole && !layout.Paragraphs[index].IsTitle)
                {
                    singlePageMissing = true;
                    break;
                }
            }

            break;
        }

        // Same whole-text-then-retry pattern for a single page; the retry covers both Label and
        // Note paragraphs, whatever the canvas role.
        if (singlePageMissing && singlePageText.Length >= 40)
        {
            translate(singlePageText, out _, out _, out _);
            for (var index = 0; index < count; index++)
            {
                var role = layout.Paragraphs[index].ColumnRole;
                if (translations[index] == null
                    && (role == DocumentColumnRole.Label || role == DocumentColumnRole.Note)
                    && translate(layout.Paragraphs[index].SourceEn, out var translated, out _, out _))
                {
                    translations[index] = translated;
                }
            }
        }

        // The last body paragraph of the left page and the first of the right page may be one
        // sentence broken by the spine. When either is missing, the two are joined with RowJoiner
        // and translated as one, and SpanMatcher splits the result back. Slots that already have a
        // translation are kept.
        if (layout.HasTwoPageSpread && layout.LeftBottomParagraphIndex >= 0 && layout.RightTopParagraphIndex >= 0
            && (translations[layout.LeftBottomParagraphIndex] == null || translations[layout.RightTopParagraphIndex] == null))
        {
            var leftParagraph = layout.Paragraphs[layout.LeftBottomParagraphIndex];
            var rightParagraph = layout.Paragraphs[layout.RightTopParagraphIndex];
            var joined = leftParagraph.SourceEn + RowJoiner + rightParagraph.SourceEn;
            if (translate(joined, out var joinedTranslation, out _, out var matchedSource)
                && SpanMatcher.TrySplitSpans(leftParagraph.SourceEn, rightParagraph.SourceEn, matchedSource ?? joined, joinedTranslation, out var split))
            {
                if (translations[layout.LeftBottomParagraphIndex] == null)
                {
                    translations[layout.LeftBottomParagraphIndex] = split.LeftVi;
                }

                if (translations[layout.RightTopParagraphIndex] == null)
                {
                    translations[layout.RightTopParagraphIndex] = split.RightVi;
                }
            }
        }

        var blocks = new List<ScreenTextBlock>(Math.Max(4, layout.PageCanvases.Count + layout.CornerPrompts.Count + 2));
        // With canvases, each canvas becomes one container block plus an optional title block;
        // without them, each translated paragraph becomes its own block.
        if (layout.PageCanvases.Count > 0)
        {
            for (var canvasIndex = 0; canvasIndex < layout.PageCanvases.Count; canvasIndex++)
            {
                var canvas = layout.PageCanvases[canvasIndex];
                var isPageSide = canvas.ColumnRole == DocumentColumnRole.Value || canvas.ColumnRole == DocumentColumnRole.Total;
                // The canvas title index is used only if it is in range and points to a title
                // paragraph of the canvas role; otherwise titleIndex is -1 and the title is merged
                // with the body text.
                var titleIndex = canvas.HasSeparateTopTitle
                    && canvas.TopTitleParagraphIndex >= 0
                    && canvas.TopTitleParagraphIndex < count
                    && layout.Paragraphs[canvas.TopTitleParagraphIndex].ColumnRole == canvas.ColumnRole
                    && layout.Paragraphs[canvas.TopTitleParagraphIndex].IsTitle
                        ? canvas.TopTitleParagraphIndex
                        : -1;
                ScreenTextBlock titleBlock = null;
                if (titleIndex >= 0)
                {
                    var titleTranslation = translations[titleIndex];
                    if (!string.IsNullOrWhiteSpace(titleTranslation))
                    {
                        var titleParagraph = layout.Paragraphs[titleIndex];
                        var uppercase = IsMostlyUppercase(titleParagraph.SourceEn);
                        var titleText = uppercase ? titleTranslation.Trim().ToUpperInvariant() : titleTranslation.Trim();
                        // On page sides the title sits in TopTitleBounds inside the page
                        // rectangle, which the container erases. So it gets an empty erase rect
                        // and the canvas backdrop, and falls back to its own render bounds only
                        // when TopTitleBounds is empty.
                        var titleRender = !canvas.TopTitleBounds.IsEmpty ? canvas.TopTitleBounds : titleParagraph.RenderBounds;
                        var titleErase = isPageSide ? default(NormalizedRect) : titleParagraph.EraseBounds;
                        var titleBackdrop = isPageSide ? canvas.Backdrop : titleParagraph.Backdrop;
                        // Page-side titles use at least 1.45 times the body height, clamped to
                        // [0.024, 0.048]. Example: canvas 0.02 and title 0.018 give 0.029.
                        var titleFontHeight = isPageSide
                            ? Math.Clamp(Math.Max(titleParagraph.FontHeightNorm, canvas.FontHeightNorm * 1.45), 0.024, 0.048)
                            : titleParagraph.FontHeightNorm;
                        var titleAlign = isPageSide ? ScreenArTextAlign.Center : titleParagraph.TextAlign;
                        titleBlock = new ScreenTextBlock(titleRender, titleErase, titleParagraph.SourceEn, titleText, ScreenArBlockKind.Shape, titleAlign, titleBackdrop, titleFontHeight, Math.Max(1, titleParagraph.MaxLines), DocumentBlockSource, true, uppercase, null, default(NormalizedQuad?));
                    }
                }

                // Collects the canvas source and translation paragraph by paragraph.
                // translatedParts, missingParts and bodyParts later decide whether the whole page
                // text replaces this result.
                var sourceText = new StringBuilder(512);
                var translatedText = new StringBuilder(512);
                string firstTitle = null;
                var previousText = string.Empty;
                var translatedParts = 0;
                var missingParts = 0;
                var bodyParts = 0;
                for (var index = 0; index < count; index++)
                {
                    if (index == titleIndex)
                    {
                        continue;
                    }

                    var paragraph = layout.Paragraphs[index];
                    if (paragraph.ColumnRole != canvas.ColumnRole)
                    {
                        continue;
                    }

                    if (!paragraph.IsTitle)
                    {
                        bodyParts++;
                    }

                    if (sourceText.Length > 0)
                    {
                        sourceText.Append(ParagraphSeparator);
                    }

                    // Source text is appended before the stray and missing checks, so the block's
                    // source keeps every paragraph even when its translation is left out.
                    sourceText.Append(paragraph.SourceEn);
                    // In a canvas of at least four lines, a single-line body paragraph of at most
                    // two words and under 12 characters that does not end a sentence is counted as
                    // missing and left out of the translation.
                    var strayFragment = !paragraph.IsTitle
                        && canvas.TotalLineCount >= 4
                        && paragraph.LineCount == 1
                        && CountWords(paragraph.SourceEn) <= 2
                        && paragraph.SourceEn.Length < 12
                        && !EndsSentence(paragraph.SourceEn);
                    if (strayFragment)
                    {
                        missingParts++;
                        continue;
                    }

                    var translation = translations[index];
                    if (string.IsNullOrWhiteSpace(translation))
                    {
                        if (!paragraph.IsTitle)
                        {
                            missingParts++;
                        }

                        continue;
                    }

                    // Mostly uppercase titles stay uppercase in translation; other text has its
                    // line breaks turned into paragraph separators.
                    var text = paragraph.IsTitle && IsMostlyUppercase(paragraph.SourceEn)
                        ? translation.Trim().ToUpperInvariant()
                        : NormalizeParagraphBreaks(translation);
                    // The first translated title is kept so a whole-page translation can be
                    // prefixed with it.
                    if (paragraph.IsTitle && firstTitle == null)
                    {
                        firstTitle = text;
                    }

                    if (!paragraph.IsTitle && previousText.Length > 0)
                    {
                        // Drops any start of this translation that repeats the end of the text
                        // appended just before it; a paragraph that is fully repeated becomes
                        // empty and is skipped below.
                        text = StripRepeatedOverlap(previousText, text);
                    }

                    if (text.Length == 0)
                    {
                        continue;
                    }

                    if (translatedText.Length > 0)
                    {
                        translatedText.Append(ParagraphSeparator);
                    }

                    translatedText.Append(text);
                    previousText = text;
                    translatedParts++;
                }

                var combined = translatedText.ToString().Trim();
                // The piecewise result is kept only with nothing missing, at least two body
                // paragraphs and a separator in the output; otherwise a whole-page translation is
                // tried when the canvas text has at least 40 characters.
                var cleanlySplit = missingParts == 0 && bodyParts >= 2 && combined.Contains(ParagraphSeparator, StringComparison.Ordinal);
                if (!cleanlySplit
                    && canvas.WholeText.Length >= 40
                    && translate(canvas.WholeText, out var wholeTranslation, out _, out var wholeMatched)
                    && !string.IsNullOrWhiteSpace(wholeTranslation))
                {
                    var realigned = SpanMatcher.RealignTranslation(wholeMatched, wholeTranslation);
                    // The whole-page result replaces the pieces when nothing was missing, when it
                    // is more than 16 characters longer, or when the pieces are empty. Example:
                    // pieces of 200 characters with one missing and a realigned text of 230
                    // characters → whole page is used.
                    var useWholePage = missingParts == 0 || realigned.Length > combined.Length + 16 || combined.Length == 0;
                    if (useWholePage)
                    {
                        // The first title is put back in front unless the realigned text already
                        // starts with it (case-insensitive).
                        combined = !string.IsNullOrWhiteSpace(firstTitle) && !realigned.StartsWith(firstTitle, StringComparison.OrdinalIgnoreCase)
                            ? firstTitle + ParagraphSeparator + realigned
                            : realigned;
                        // A whole-page result counts as at least one translated part, even when no
                        // single paragraph translated.
                        if (translatedParts == 0)
                        {
                            translatedParts = 1;
                        }
                    }
                }

                // Long source text (at least 120 characters) whose translation is under 28% of its
                // length is dropped with its title block. Example: 500 source characters need at
                // least 140 translated ones.
                if (canvas.WholeText.Length >= 120 && combined.Length < (int)(canvas.WholeText.Length * 0.28))
                {
                    continue;
                }

                if (combined.Length == 0)
                {
                    continue;
                }

                if (isPageSide)
                {
                    combined = SpanMatcher.ReflowLines(combined, true);
                }

                var renderBounds = canvas.RenderBounds;
                var eraseBounds = canvas.EraseBounds;
                var backdrop = canvas.Backdrop;
                // Single-page canvases are measured against the union of the erase rects of
                // translated body paragraphs. When the canvas is more than 18% wider than that
                // union, or has over 0.055 of extra margin on either side, it shrinks to the union
                // and takes the backdrop of the largest paragraph.
                if (canvas.ColumnRole == DocumentColumnRole.Label || canvas.ColumnRole == DocumentColumnRole.Note)
                {
                    var coveredLeft = double.MaxValue;
                    var coveredTop = double.MaxValue;
                    var coveredRight = 0d;
                    var coveredBottom = 0d;
                    var largestArea = -1d;
                    var largestBackdrop = canvas.Backdrop;
                    var coveredCount = 0;
                    for (var index = 0; index < count; index++)
                    {
                        if (index == titleIndex)
                        {
                            continue;
                        }

                        var paragraph = layout.Paragraphs[index];
                        if (paragraph.ColumnRole != canvas.ColumnRole || paragraph.IsTitle || string.IsNullOrWhiteSpace(translations[index]))
                        {
                            continue;
                        }

                        var erase = paragraph.EraseBounds;
                        if (erase.X < coveredLeft)
                        {
                            coveredLeft = erase.X;
                        }

                        if (erase.Y < coveredTop)
                        {
                            coveredTop = erase.Y;
                        }

                        if (erase.X + erase.Width > coveredRight)
                        {
                            coveredRight = erase.X + erase.Width;
                        }

                        if (erase.Y + erase.Height > coveredBottom)
                        {
                            coveredBottom = erase.Y + erase.Height;
                        }

                        var area = erase.Width * erase.Height;
                        if (area > largestArea)
                        {
                            largestArea = area;
                            largestBackdrop = paragraph.Backdrop;
                        }

                        coveredCount++;
                    }

                    if (coveredCount > 0 && coveredRight > coveredLeft && coveredBottom > coveredTop)
                    {
                        var coveredWidth = coveredRight - coveredLeft;
                        var canvasErase = canvas.EraseBounds;
                        var canvasTooWide = canvasErase.Width > coveredWidth * 1.18
                            || coveredLeft - canvasErase.X > 0.055
                            || canvasErase.X + canvasErase.Width - coveredRight > 0.055;
                        if (canvasTooWide)
                        {
                            // Horizontal padding is 6% of the covered width, kept in [0.01,
                            // 0.022]; example: covered width 0.5 gives 0.03, clamped to 0.022.
                            var padX = Math.Clamp(coveredWidth * 0.06, 0.01, 0.022);
                            var padY = 0.016;
                            var left = Math.Clamp(coveredLeft - padX, 0.004, 0.98);
                            var top = Math.Clamp(coveredTop - padY, 0.004, 0.98);
                            var right = Math.Clamp(coveredRight + padX, left + 0.05, 0.996);
                            var bottom = Math.Clamp(coveredBottom + padY, top + 0.05, 0.996);
                            if (titleBlock != null)
                            {
                                // A title block keeps its own erase rect here, so the shrunk
                                // canvas starts just below it.
                                top = Math.Max(top, titleBlock.EraseBounds.Y + titleBlock.EraseBounds.Height + 0.006);
                            }

                            eraseBounds = new NormalizedRect(left, top, Math.Max(0.05, right - left), Math.Max(0.05, bottom - top));
                            var insetX = Math.Clamp(eraseBounds.Width * 0.055, 0.008, 0.02);
                            var insetY = Math.Clamp(eraseBounds.Height * 0.04, 0.008, 0.02);
                            // The render rect is inset from the erase rect by 5.5% of its width
                            // and 4% of its height, each inset clamped to [0.008, 0.02].
                            renderBounds = new NormalizedRect(eraseBounds.X + insetX, eraseBounds.Y + insetY, Math.Max(0.03, eraseBounds.Width - insetX * 2d), Math.Max(0.03, eraseBounds.Height - insetY * 2d));
                            backdrop = largestBackdrop;
                        }
                    }
                }

                // The counter adds translated paragraphs, not blocks; a title block adds one more.
                translatedBlocks += translatedParts;
                blocks.Add(new ScreenTextBlock(
                    renderBounds,
                    eraseBounds,
                    sourceText.Length > 0 ? sourceText.ToString() : canvas.WholeText,
                    combined,
                    ScreenArBlockKind.Container,
                    ScreenArTextAlign.Left,
                    backdrop,
                    canvas.FontHeightNorm,
                    Math.Clamp(canvas.TotalLineCount + 12, 16, 56),
                    DocumentBlockSource,
                    false,
                    false,
                    null,
                    default(NormalizedQuad?)));
                // The title block is appended after its container block.
                if (titleBlock != null)
                {
                    blocks.Add(titleBlock);
                    translatedBlocks++;
                }
            }
        }
        else
        {
            // Without canvases every translated paragraph becomes its own block; titles become
            // Shape blocks and keep their uppercase style.
            for (var index = 0; index < count; index++)
            {
                var translation = translations[index];
                if (string.IsNullOrWhiteSpace(translation))
                {
                    continue;
                }

                var paragraph = layout.Paragraphs[index];
                var uppercase = paragraph.IsTitle && IsMostlyUppercase(paragraph.SourceEn);
                var text = uppercase ? translation.ToUpperInvariant() : translation;
                blocks.Add(new ScreenTextBlock(
                    paragraph.RenderBounds,
                    paragraph.EraseBounds,
                    paragraph.SourceEn,
                    text,
                    paragraph.IsTitle ? ScreenArBlockKind.Shape : ScreenArBlockKind.Container,
                    paragraph.TextAlign,
                    paragraph.Backdrop,
                    paragraph.FontHeightNorm,
                    paragraph.MaxLines,
                    DocumentBlockSource,
                    paragraph.IsTitle,
                    uppercase,
                    null,
                    default(NormalizedQuad?)));
                translatedBlocks++;
            }
        }

        // Without any translated document text the frame yields no surface, even if some corner
        // prompt could be translated.
        if (translatedBlocks == 0)
        {
            return null;
        }

        for (var index = 0; index < layout.CornerPrompts.Count; index++)
        {
            var prompt = layout.CornerPrompts[index];
            // Prompts go through ScreenTextTranslator, not through the delegate, and produce
            // one-line Text blocks.
            if (!ScreenTextTranslator.TryTranslate(prompt.SourceEn, out var promptTranslation))
            {
                continue;
            }

            var promptText = prompt.IsUppercase ? promptTranslation.ToUpperInvariant() : promptTranslation;
            blocks.Add(new ScreenTextBlock(prompt.RenderBounds, prompt.EraseBounds, prompt.SourceEn, promptText, ScreenArBlockKind.Text, prompt.TextAlign, prompt.Backdrop, prompt.FontHeightNorm, 1, PromptBlockSource, true, prompt.IsUppercase, null, default(NormalizedQuad?)));
            promptBlocks++;
        }

        // Corners in order (0,0), (1,0), (1,1), (0,1): the surface covers the whole frame, paired
        // with the identity homography.
        var fullFrame = new NormalizedQuad(0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f);
        return new ScreenSurface($"{SurfaceDebugPrefix}{epoch}", ScreenArSurfaceKind.Flat, epoch, fullFrame, width, height, Homography.Identity, null, blocks, false, 0d, 0d, true);
    }

    /// <summary>
    /// Joins the translated page text of offline document surfaces, left page first, each page top to bottom.
    /// </summary>
    public static string ComposeReadingText(IReadOnlyList<ScreenSurface> surfaces)
    {
        if (surfaces == null || surfaces.Count == 0)
        {
            return string.Empty;
        }

        var leftBlocks = new List<ScreenTextBlock>(4);
        var rightBlocks = new List<ScreenTextBlock>(4);
        for (var index = 0; index < surfaces.Count; index++)
        {
            var surface = surfaces[index];
            // Only offline document surfaces that have blocks are read.
            if (!surface.IsOfflineDocument || surface.Blocks.Count == 0)
            {
                continue;
            }

            for (var blockIndex = 0; blockIndex < surface.Blocks.Count; blockIndex++)
            {
                var block = surface.Blocks[blockIndex];
                // Only Shape and Container blocks count, so corner prompts (Text blocks) never
                // reach the reading text.
                var isDocumentBlock = block.BlockKind == ScreenArBlockKind.Shape || block.BlockKind == ScreenArBlockKind.Container;
                if (!isDocumentBlock || string.IsNullOrWhiteSpace(block.TranslatedVi))
                {
                    continue;
                }

                // Blocks starting left of 45% of the frame width are read as the left page; each
                // page is then sorted by its top edge and the left page comes first.
                if (block.Bounds.X < 0.45)
                {
                    leftBlocks.Add(block);
                }
                else
                {
                    rightBlocks.Add(block);
                }
            }
        }

        if (leftBlocks.Count == 0 && rightBlocks.Count == 0)
        {
            return string.Empty;
        }

        leftBlocks.Sort(CompareByTop);
        rightBlocks.Sort(CompareByTop);
        var builder = new StringBuilder(1024);
        AppendBlockText(builder, leftBlocks);
        AppendBlockText(builder, rightBlocks);
        return builder.ToString().Trim();
    }

    private static void AppendBlockText(StringBuilder builder, List<ScreenTextBlock> blocks)
    {
        for (var index = 0; index < blocks.Count; index++)
        {
            // Removes the marker, maps the line-break token and carriage returns to newlines, and
            // trims; blocks that end up empty are skipped.
            var text = blocks[index].TranslatedVi
                .Replace(StrippedMarker, string.Empty, StringComparison.Ordinal)
                .Replace(LineBreakToken, LineBreakReplacement, StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append('\n');
            }

            builder.Append(text);
        }
    }

    private static List<CornerPrompt> BuildCornerPrompts(List<OcrLine> promptLines, List<PixelRect> chromeRects, ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        var prompts = new List<CornerPrompt>(promptLines.Count);
        for (var index = 0; index < promptLines.Count; index++)
        {
            var line = promptLines[index];
            var text = line.Text.Trim();
            var bounds = line.Bounds;
            var padLeft = 4;
            var padRight = 4;
            // Chrome rects on the same row (vertical centres closer than the taller of the two
            // heights) pull the padding in so the erase rect stops 2 px short of them. Example: a
            // gap of 3 px on the right gives padRight 1.
            var centerY = bounds.Y + (bounds.Height >> 1);
            for (var chromeIndex = 0; chromeIndex < chromeRects.Count; chromeIndex++)
            {
                var chrome = chromeRects[chromeIndex];
                if (Math.Abs(chrome.Y + (chrome.Height >> 1) - centerY) > Math.Max(bounds.Height, chrome.Height))
                {
                    continue;
                }

                var gapRight = chrome.X - (bounds.X + bounds.Width);
                if (gapRight >= 0 && gapRight < padRight)
                {
                    padRight = Math.Max(0, gapRight - 2);
                }

                var gapLeft = bounds.X - (chrome.X + chrome.Width);
                if (gapLeft >= 0 && gapLeft < padLeft)
                {
                    padLeft = Math.Max(0, gapLeft - 2);
                }
            }

            var eraseLeft = Math.Clamp(bounds.X - padLeft, 2, width - 4);
            var eraseTop = Math.Clamp(bounds.Y - 2, 2, height - 4);
            var eraseRight = Math.Clamp(bounds.X + bounds.Width + padRight, eraseLeft + 4, width - 2);
            var eraseBottom = Math.Clamp(bounds.Y + bounds.Height + 2, eraseTop + 4, height - 2);
            var eraseRect = new PixelRect(eraseLeft, eraseTop, eraseRight - eraseLeft, eraseBottom - eraseTop);
            // Prompt backdrops are sampled right-aligned as they are, without the tinting
            // SampleBackdrop applies.
            var backdrop = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, width, height, stride, eraseRect, ScreenArTextAlign.Right);
            // Prompt font height is the OCR line height as a fraction of the frame, clamped to
            // [0.01, 0.035].
            var fontHeight = Math.Clamp((double)bounds.Height / height, 0.01, 0.035);
            prompts.Add(new CornerPrompt(text, ToNormalized(bounds, width, height), ToNormalized(eraseRect, width, height), fontHeight, ScreenArTextAlign.Right, backdrop, IsMostlyUppercase(text)));
        }

        return prompts;
    }

    /// <summary>
    /// Scans the middle third of the frame for a vertical gutter that separates two page columns.
    /// </summary>
    private static bool TrySplitColumns(List<OcrLine> lines, int width, out int divider, out List<OcrLine> leftLines, out List<OcrLine> rightLines)
    {
        divider = width >> 1;
        leftLines = new List<OcrLine>();
        rightLines = new List<OcrLine>();
        // Fewer than four lines cannot make two columns of at least two lines each.
        if (lines.Count < 4)
        {
            return false;
        }

        // Candidates step through the middle third of the frame. At 1920 px the step is 12 px,
        // from 652 to 1267, which gives 52 candidates.
        var scanStart = (int)(width * 0.34);
        var scanEnd = (int)(width * 0.66);
        var scanStep = Math.Max(4, width / 160);
        var bestDivider = -1;
        var bestBalance = 0;
        var bestStraddling = int.MaxValue;
        var bestGap = 0;
        for (var candidate = scanStart; candidate <= scanEnd; candidate += scanStep)
        {
            var leftCount = 0;
            var rightCount = 0;
            var straddling = 0;
            var leftEdge = 0;
            var rightEdge = width;
            for (var index = 0; index < lines.Count; index++)
            {
                var bounds = lines[index].Bounds;
                var right = bounds.X + bounds.Width;
                // A 6 px tolerance puts a line on the left when it ends by the candidate, on the
                // right when it starts at it, and otherwise counts it as straddling.
                if (right <= candidate + 6)
                {
                    leftCount++;
                    if (right > leftEdge)
                    {
                        leftEdge = right;
                    }
                }
                else if (bounds.X >= candidate - 6)
                {
                    rightCount++;
                    if (bounds.X < rightEdge)
                    {
                        rightEdge = bounds.X;
                    }
                }
                else
                {
                    straddling++;
                }
            }

            // A candidate needs at least two lines on each side and at most one straddling line.
            if (leftCount < 2 || rightCount < 2 || straddling > 1)
            {
                continue;
            }

            var gap = rightEdge - leftEdge;
            // The empty band between the rightmost left edge and the leftmost right edge must be
            // at least max(14, 1.2% of width), 23 px at 1920.
            if (gap < Math.Max(14, (int)(width * 0.012)))
            {
                continue;
            }

            var balance = Math.Min(leftCount, rightCount);
            // Candidates are ranked by fewer straddling lines, then by the larger smaller side,
            // then by the wider gap.
            var better = straddling < bestStraddling
                || (straddling == bestStraddling && (balance > bestBalance || (balance == bestBalance && gap > bestGap)));
            if (!better)
            {
                continue;
            }

            bestStraddling = straddling;
            bestBalance = balance;
            bestGap = gap;
            // Shift binds looser than addition, so this is the midpoint of the empty band.
            bestDivider = leftEdge + rightEdge >> 1;
        }

        if (bestDivider < 0)
        {
            return false;
        }

        divider = bestDivider;
        for (var index = 0; index < lines.Count; index++)
        {
            var bounds = lines[index].Bounds;
            var centerX = bounds.X + (bounds.Width >> 1);
            // A line goes left when its centre is left of the divider, or when it ends no more
            // than 10 px past it.
            if (centerX < divider || bounds.X + bounds.Width <= divider + 10)
            {
                leftLines.Add(lines[index]);
            }
            else
            {
                rightLines.Add(lines[index]);
            }
        }

        if (leftLines.Count < 2)
        {
            return false;
        }

        return rightLines.Count >= 2;
    }

    /// <summary>
    /// True when the left "page" holds only short labels at the left edge while the right holds prose.
    /// </summary>
    private static bool IsSparseLeftColumn(List<OcrLine> leftLines, List<OcrLine> rightLines, int width)
    {
        // Either side empty means no sparse column can be judged.
        if (leftLines.Count == 0 || rightLines.Count == 0)
        {
            return false;
        }

        var leftWords = 0;
        var leftEdge = 0;
        for (var index = 0; index < leftLines.Count; index++)
        {
            leftWords += CountWords(leftLines[index].Text);
            var bounds = leftLines[index].Bounds;
            var right = bounds.X + bounds.Width;
            if (right > leftEdge)
            {
                leftEdge = right;
            }
        }

        var rightWords = 0;
        for (var index = 0; index < rightLines.Count; index++)
        {
            rightWords += CountWords(rightLines[index].Text);
        }

        var leftAverage = (double)leftWords / leftLines.Count;
        var rightAverage = (double)rightWords / rightLines.Count;
        // The left side is sparse only when it averages at most 3.6 words per line, the right side
        // at least 6, the left text ends before 36% of the width and the right side has at least
        // 30 words in total.
        if (leftAverage > 3.6 || rightAverage < 6d)
        {
            return false;
        }

        if (leftEdge >= width * 0.36)
        {
            return false;
        }

        return rightWords >= 30;
    }

    private static void BuildGroups(List<OcrLine> columnLines, DocumentColumnRole role, int width, int height, List<TextGroup> groups)
    {
        if (columnLines.Count == 0)
        {
            return;
        }

        var sorted = new List<OcrLine>(columnLines);
        // Lines are put in reading order before fragments of one row are merged, because merging
        // only compares each line with the last merged one.
        sorted.Sort(CompareReadingOrder);
        var lines = MergeRowFragments(sorted);
        if (lines.Count == 0)
        {
            return;
        }

        var isPageColumn = role == DocumentColumnRole.Value || role == DocumentColumnRole.Total;
        // On page columns with at least three lines, lines hugging the outer frame edge are
        // dropped (right page starting beyond 84%, left page ending before 16%), provided two or
        // more lines remain.
        if (isPageColumn && lines.Count >= 3)
        {
            var inner = new List<OcrLine>(lines.Count);
            for (var index = 0; index < lines.Count; index++)
            {
                var bounds = lines[index].Bounds;
                var atOuterRightEdge = role == DocumentColumnRole.Total && bounds.X >= width * 0.84;
                var atOuterLeftEdge = role == DocumentColumnRole.Value && bounds.X + bounds.Width <= width * 0.16;
                if (!atOuterRightEdge && !atOuterLeftEdge)
                {
                    inner.Add(lines[index]);
                }
            }

            if (inner.Count >= 2)
            {
                lines = inner;
            }
        }
        else if (role == DocumentColumnRole.Label && lines.Count >= 4)
        {
            var lefts = new List<int>(lines.Count);
            var rights = new List<int>(lines.Count);
            for (var index = 0; index < lines.Count; index++)
            {
                var bounds = lines[index].Bounds;
                if (CountWords(lines[index].Text) < 3 && bounds.Width < width * 0.1)
                {
                    continue;
                }

                lefts.Add(bounds.X);
                rights.Add(bounds.X + bounds.Width);
            }

            if (lefts.Count >= 3)
            {
                lefts.Sort();
                rights.Sort();
                var bandLeft = lefts[lefts.Count / 4];
                var bandRight = rights[Math.Clamp(rights.Count * 3 / 4, 0, rights.Count - 1)];
                var bandWidth = Math.Max(100, bandRight - bandLeft);
                // Example: band 400..1400 gives width 1000, tolerance 300 and outlier margin 400.
                // A line is kept when it reaches into 100..1700 and stays within 0..1800; the band
                // is used only if three lines survive.
                var tolerance = Math.Max(48, (int)(bandWidth * 0.3));
                var outlierMargin = Math.Max(64, (int)(bandWidth * 0.4));
                var inBand = new List<OcrLine>(lines.Count);
                for (var index = 0; index < lines.Count; index++)
                {
                    var bounds = lines[index].Bounds;
                    var overlapsBand = bounds.X + bounds.Width >= bandLeft - tolerance && bounds.X <= bandRight + tolerance;
                    var sticksOut = bounds.X < bandLeft - outlierMargin || bounds.X + bounds.Width > bandRight + outlierMargin;
                    if (overlapsBand && !sticksOut)
                    {
                        inBand.Add(lines[index]);
                    }
                }

                if (inBand.Count >= 3)
                {
                    lines = inBand;
                }
            }
        }

        var heights = new List<int>(lines.Count);
        var lineLefts = new List<int>(lines.Count);
        var columnRight = 0;
        for (var index = 0; index < lines.Count; index++)
        {
            var bounds = lines[index].Bounds;
            heights.Add(Math.Max(8, bounds.Height));
            // Column left is the lower quartile of lefts of substantial lines (three or more words
            // or at least 12% of width wide), falling back to all lines, so short indented or
            // stray lines do not move it.
            if (CountWords(lines[index].Text) >= 3 || bounds.Width >= width * 0.12)
            {
                lineLefts.Add(bounds.X);
            }

            if (bounds.X + bounds.Width > columnRight)
            {
                columnRight = bounds.X + bounds.Width;
            }
        }

        heights.Sort();
        var lineHeight = heights[heights.Count >> 1];
        if (lineLefts.Count == 0)
        {
            for (var index = 0; index < lines.Count; index++)
            {
                lineLefts.Add(lines[index].Bounds.X);
            }
        }

        lineLefts.Sort();
        var columnLeft = lineLefts[Math.Clamp(lineLefts.Count / 4, 0, lineLefts.Count - 1)];
        // Shift binds looser than addition, so this is the midpoint of the column.
        var columnCenter = columnLeft + columnRight >> 1;

        if (isPageColumn && lines.Count >= 6)
        {
            var widths = new List<int>(lines.Count);
            for (var index = 0; index < lines.Count; index++)
            {
                widths.Add(lines[index].Bounds.Width);
            }

            widths.Sort();
            // A page column of six or more lines whose median width is under 11% of the frame (211
            // px at 1920) gives no groups at all.
            if (widths[widths.Count >> 1] < width * 0.11)
            {
                return;
            }
        }

        // The first line of a page column is skipped as a running header when it has no heading
        // keyword, bracket or tall height, and is short (at most 36 characters, five words). It
        // must sit in the top 28% of the frame, not end a sentence, and be followed by a gap or be
        // centred or narrow.
        var start = 0;
        if (isPageColumn && lines.Count >= 2)
        {
            var first = lines[0];
            var gapBelowFirst = lines[1].Bounds.Y - (first.Bounds.Y + first.Bounds.Height);
            var firstText = first.Text.Trim();
            var normTop = (double)first.Bounds.Y / Math.Max(1, height);
            var markedOrTall = firstText.Contains(HeadingKeywordA, StringComparison.OrdinalIgnoreCase)
                || firstText.Contains(HeadingKeywordB, StringComparison.OrdinalIgnoreCase)
                || firstText.Contains(HeadingKeywordC, StringComparison.OrdinalIgnoreCase)
                || firstText.StartsWith('[')
                || first.Bounds.Height >= lineHeight * 1.35;
            var centeredOrNarrow = IsCentered(first.Bounds.X, first.Bounds.X + first.Bounds.Width, columnLeft, columnRight)
                || first.Bounds.Width <= (columnRight - columnLeft) * 0.62;
            var runningHeader = !markedOrTall
                && normTop <= 0.28
                && firstText.Length <= 36
                && CountWords(firstText) <= 5
                && !EndsSentence(firstText)
                && (gapBelowFirst >= lineHeight * 0.65 || centeredOrNarrow);
            if (runningHeader)
            {
                start = 1;
            }
        }

        // Pitch is estimated after the header skip, so the header's gap does not affect it.
        var linePitch = EstimateLinePitch(lines, start, lineHeight);
        var current = new List<OcrLine>(12);
        var currentIsTitle = false;
        // Greedy grouping: each line either extends the current group or closes it and starts a
        // new one; the last open group is flushed after the loop.
        for (var index = start; index < lines.Count; index++)
        {
            var line = lines[index];
            if (line.Text.Trim().Length == 0)
            {
                continue;
            }

            var isTitle = IsTitleLine(line, lineHeight, columnCenter, role);
            if (current.Count == 0)
            {
                current.Add(line);
                currentIsTitle = isTitle;
                continue;
            }

            if (ContinuesParagraph(current, currentIsTitle, line, isTitle, lineHeight, linePitch, columnLeft, columnRight))
            {
                current.Add(line);
                continue;
            }

            FlushGroup(current, currentIsTitle, role, lineHeight, columnLeft, columnRight, groups);
            current.Clear();
            current.Add(line);
            currentIsTitle = isTitle;
        }

        if (current.Count > 0)
        {
            FlushGroup(current, currentIsTitle, role, lineHeight, columnLeft, columnRight, groups);
        }
    }

    /// <summary>
    /// Joins horizontally adjacent fragments that OCR split on the same text row.
    /// </summary>
    private static List<OcrLine> MergeRowFragments(List<OcrLine> sorted)
    {
        var merged = new List<OcrLine>(sorted.Count);
        for (var index = 0; index < sorted.Count; index++)
        {
            var line = sorted[index];
            if (merged.Count == 0)
            {
                merged.Add(line);
                continue;
            }

            var previous = merged[merged.Count - 1];
            var rowHeight = Math.Max(8, Math.Min(previous.Bounds.Height, line.Bounds.Height));
            var previousCenterY = previous.Bounds.Y + (previous.Bounds.Height >> 1);
            var lineCenterY = line.Bounds.Y + (line.Bounds.Height >> 1);
            var horizontalGap = line.Bounds.X - (previous.Bounds.X + previous.Bounds.Width);
            // Same row means vertical centres within 42% of the smaller height. The horizontal gap
            // may run from one row height of overlap to 2.2 row heights; for height 20 that is
            // -20..44 px.
            var sameRow = Math.Abs(lineCenterY - previousCenterY) <= rowHeight * 0.42;
            if (!sameRow || horizontalGap < -rowHeight || horizontalGap > rowHeight * 2.2)
            {
                merged.Add(line);
                continue;
            }

            var left = Math.Min(previous.Bounds.X, line.Bounds.X);
            var top = Math.Min(previous.Bounds.Y, line.Bounds.Y);
            var right = Math.Max(previous.Bounds.X + previous.Bounds.Width, line.Bounds.X + line.Bounds.Width);
            var bottom = Math.Max(previous.Bounds.Y + previous.Bounds.Height, line.Bounds.Y + line.Bounds.Height);
            var words = new List<OcrWord>(previous.Words.Count + line.Words.Count);
            words.AddRange(previous.Words);
            words.AddRange(line.Words);
            // The merged line replaces the last entry, so a third fragment on the same row can
            // join it too; the confidence is the mean of the two parts.
            merged[merged.Count - 1] = new OcrLine(
                previous.Text.Trim() + RowJoiner + line.Text.Trim(),
                new PixelRect(left, top, right - left, bottom - top),
                words,
                (previous.Confidence + line.Confidence) * 0.5,
                default(NormalizedQuad?));
        }

        return merged;
    }

    private static int EstimateLinePitch(List<OcrLine> lines, int start, int lineHeight)
    {
        var height = Math.Max(10, lineHeight);
        var maxStep = (int)Math.Ceiling(height * 2.6);
        var steps = new List<int>(Math.Max(4, lines.Count - start));
        // Steps are distances between the tops of consecutive lines; steps under 4 px (same row)
        // or above 2.6 line heights (section gaps) are ignored.
        for (var index = start; index + 1 < lines.Count; index++)
        {
            var step = lines[index + 1].Bounds.Y - lines[index].Bounds.Y;
            if (step >= 4 && step <= maxStep)
            {
                steps.Add(step);
            }
        }

        if (steps.Count == 0)
        {
            // With no usable step the pitch is 1.25 line heights, at least 10.
            return Math.Max(10, (int)Math.Round(height * 1.25));
        }

        if (steps.Count == 1)
        {
            return steps[0] <= (int)Math.Ceiling(height * 1.85)
                ? steps[0]
                : Math.Max(10, (int)Math.Round(height * 1.25));
        }

        steps.Sort();
        // The 30th percentile leans toward tight spacing; example: sorted steps [28, 30, 30, 31,
        // 60] give index 1, which is 30.
        return Math.Max(6, steps[Math.Clamp((steps.Count - 1) * 30 / 100, 0, steps.Count - 1)]);
    }

    private static bool ContinuesParagraph(List<OcrLine> current, bool currentIsTitle, OcrLine next, bool nextIsTitle, int lineHeight, int linePitch, int columnLeft, int columnRight)
    {
        var previous = current[current.Count - 1];
        var height = Math.Max(10, lineHeight);
        var pitch = Math.Max(6, linePitch);
        var step = next.Bounds.Y - previous.Bounds.Y;
        // A step under a third of the pitch means the lines overlap vertically, so they are not
        // stacked paragraph lines.
        if (step < Math.Max(4, pitch / 3))
        {
            return false;
        }

        if (currentIsTitle != nextIsTitle)
        {
            return false;
        }

        // Example: pitch 30 gives maxStep max(47, 45) = 47. Title lines may also stretch to 1.85
        // line heights.
        var maxStep = Math.Max((int)Math.Ceiling(pitch * 1.56), pitch + Math.Max(6, pitch / 2));
        if (currentIsTitle && nextIsTitle)
        {
            return step <= Math.Max(maxStep, (int)Math.Ceiling(height * 1.85));
        }

        if (step > maxStep)
        {
            return false;
        }

        // Example: pitch 30 gives softStep max(41, 40) = 41. A step above that starts a new
        // paragraph when the previous line ends a sentence or stops well short of the column right
        // edge.
        var softStep = Math.Max((int)Math.Ceiling(pitch * 1.34), pitch + Math.Max(4, pitch / 3));
        var previousText = previous.Text.Trim();
        var previousRight = previous.Bounds.X + previous.Bounds.Width;
        var previousShort = columnRight - previousRight >= Math.Max(height, pitch) * 1.4;
        if (!currentIsTitle && step > softStep && (EndsSentence(previousText) || previousShort))
        {
            return false;
        }

        var heightRatio = (double)Math.Max(previous.Bounds.Height, next.Bounds.Height)
            / Math.Max(1, Math.Min(previous.Bounds.Height, next.Bounds.Height));
        var nextNarrower = next.Bounds.Width < previous.Bounds.Width * 0.78 && next.Bounds.Height <= previous.Bounds.Height;
        var previousNarrower = previous.Bounds.Width < next.Bounds.Width * 0.78 && previous.Bounds.Height <= next.Bounds.Height;
        // Heights may differ by a factor of 1.45; the limit grows to 1.85 or 2.25 when the
        // narrower line is also the shorter one, which allows for a short last line.
        var heightRatioLimit = nextNarrower ? 2.25 : previousNarrower ? 1.85 : 1.45;
        if (heightRatio > heightRatioLimit)
        {
            return false;
        }

        // The anchor is the leftmost of the last two lines, or the column left while the group has
        // a single line.
        var anchorX = current.Count < 2
            ? columnLeft
            : Math.Min(current[current.Count - 1].Bounds.X, current[current.Count - 2].Bounds.X);
        var indent = next.Bounds.X - anchorX;
        // Example: line height 20 gives an indent window of 11..84 px.
        var minIndent = Math.Max(10, (int)(height * 0.58));
        var maxIndent = Math.Max(48, (int)(height * 4.2));
        var indented = indent >= minIndent && indent <= maxIndent;
        var anchorDrift = Math.Min(Math.Abs(next.Bounds.X - anchorX), Math.Abs(next.Bounds.X - columnLeft));
        var previousDrift = Math.Abs(next.Bounds.X - previous.Bounds.X);
        // A line that moves far from both the anchor and the previous line without being a plain
        // indent belongs to another block.
        if (anchorDrift > height * 1.85 && previousDrift > height * 1.85 && !indented)
        {
            return false;
        }

        // An indented line after a sentence end or a short line starts a new paragraph.
        if (indented && (EndsSentence(previousText) || previousShort))
        {
            return false;
        }

        return true;
    }

    private static void FlushGroup(List<OcrLine> lines, bool isTitle, DocumentColumnRole role, int lineHeight, int columnLeft, int columnRight, List<TextGroup> groups)
    {
        if (lines.Count == 0)
        {
            return;
        }

        var text = new StringBuilder(lines.Count * 48);
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = 0;
        var bottom = 0;
        var heights = new List<int>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var lineText = line.Text.Trim();
            if (lineText.Length == 0)
            {
                continue;
            }

            if (text.Length > 0)
            {
                text.Append(' ');
            }

            text.Append(lineText);
            if (line.Bounds.X < left)
            {
                left = line.Bounds.X;
            }

            if (line.Bounds.Y < top)
            {
                top = line.Bounds.Y;
            }

            if (line.Bounds.X + line.Bounds.Width > right)
            {
                right = line.Bounds.X + line.Bounds.Width;
            }

            if (line.Bounds.Y + line.Bounds.Height > bottom)
            {
                bottom = line.Bounds.Y + line.Bounds.Height;
            }

            heights.Add(Math.Max(8, line.Bounds.Height));
        }

        var joined = text.ToString().Trim();
        // Groups with under three characters of text or a degenerate rectangle are dropped.
        if (joined.Length < 3 || right <= left || bottom <= top)
        {
            return;
        }

        heights.Sort();
        var medianHeight = heights[heights.Count >> 1];
        var groupLeft = left;
        // A single indented body line (first-line indent) widens to the column left, so its erase
        // area lines up with the other paragraphs.
        var indentedSingleLine = !isTitle
            && lines.Count == 1
            && left - columnLeft >= Math.Max(10d, lineHeight * 0.55)
            && left - columnLeft <= lineHeight * 3.8
            && columnRight - right < lineHeight * 4;
        if (indentedSingleLine)
        {
            groupLeft = Math.Max(0, columnLeft);
        }

        // Only titles may be centred; everything else is left-aligned.
        var align = isTitle && IsCentered(left, right, columnLeft, columnRight) ? ScreenArTextAlign.Center : ScreenArTextAlign.Left;
        groups.Add(new TextGroup(joined, role, new PixelRect(groupLeft, top, Math.Max(8, right - groupLeft), Math.Max(8, bottom - top)), medianHeight, lines.Count, isTitle, align));
    }

    /// <summary>
    /// Finds the free vertical space above and below a group within its own column.
    /// </summary>
    private static void MeasureVerticalGaps(List<TextGroup> groups, int groupIndex, out int gapAbove, out int gapBelow)
    {
        // 48 px is used when no group of the same role overlaps horizontally above or below.
        gapAbove = 48;
        gapBelow = 48;
        var group = groups[groupIndex];
        var left = group.Bounds.X;
        var right = group.Bounds.X + group.Bounds.Width;
        var top = group.Bounds.Y;
        var bottom = group.Bounds.Y + group.Bounds.Height;
        for (var index = 0; index < groups.Count; index++)
        {
            if (index == groupIndex)
            {
                continue;
            }

            var other = groups[index];
            if (other.Role != group.Role)
            {
                continue;
            }

            var otherLeft = other.Bounds.X;
            var otherRight = other.Bounds.X + other.Bounds.Width;
            // Only groups whose horizontal spans overlap count; side-by-side groups do not limit
            // each other's padding.
            if (Math.Min(right, otherRight) - Math.Max(left, otherLeft) <= 0)
            {
                continue;
            }

            var otherBottom = other.Bounds.Y + other.Bounds.Height;
            if (otherBottom <= top)
            {
                gapAbove = Math.Min(gapAbove, top - otherBottom);
            }
            else if (other.Bounds.Y >= bottom)
            {
                gapBelow = Math.Min(gapBelow, other.Bounds.Y - bottom);
            }
        }
    }

    private static int MedianBodyLineHeight(List<TextGroup> groups)
    {
        var heights = new List<int>(groups.Count);
        for (var index = 0; index < groups.Count; index++)
        {
            if (!groups[index].IsTitle)
            {
                heights.Add(Math.Max(10, groups[index].MedianLineHeight));
            }
        }

        // When every group is a title their heights are used, and 18 px only if no height exists.
        if (heights.Count == 0)
        {
            for (var index = 0; index < groups.Count; index++)
            {
                heights.Add(Math.Max(10, groups[index].MedianLineHeight));
            }
        }

        if (heights.Count == 0)
        {
            return 18;
        }

        heights.Sort();
        return heights[heights.Count >> 1];
    }

    /// <summary>
    /// Decides from the page background and ink whether the overlay should use dark text on a light backdrop.
    /// </summary>
    private static bool PrefersDarkText(List<TextGroup> groups, ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Without pixels or groups the default is dark text.
        if (bgra.IsEmpty || width <= 0 || height <= 0 || groups.Count == 0)
        {
            return true;
        }

        // A stride of zero or less means tightly packed four-byte pixels.
        var rowStride = stride > 0 ? stride : width * 4;
        var darkInk = 0;
        var lightInk = 0;
        var lumaSum = 0d;
        var samples = 0;
        for (var index = 0; index < groups.Count; index++)
        {
            var rect = groups[index].Bounds;
            var backdrop = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, width, height, rowStride, rect, ScreenArTextAlign.Center);
            // The backdrop luma is the mean of the four sampled corners.
            var backdropLuma = (Luminance(backdrop.TopLeft) + Luminance(backdrop.TopRight) + Luminance(backdrop.BottomRight) + Luminance(backdrop.BottomLeft)) * 0.25;
            lumaSum += backdropLuma;
            samples++;
            var left = Math.Clamp(rect.X, 0, width - 1);
            var top = Math.Clamp(rect.Y, 0, height - 1);
            var right = Math.Clamp(rect.X + rect.Width - 1, left, width - 1);
            var bottom = Math.Clamp(rect.Y + rect.Height - 1, top, height - 1);
            // About 23 by 15 samples per group rectangle, at least 2 px apart.
            var stepX = Math.Max(2, (right - left) / 22);
            var stepY = Math.Max(2, (bottom - top) / 14);
            for (var y = top; y <= bottom; y += stepY)
            {
                var rowStart = y * rowStride;
                for (var x = left; x <= right; x += stepX)
                {
                    var offset = rowStart + (x << 2);
                    if (offset + 2 >= bgra.Length)
                    {
                        continue;
                    }

                    // BT.709 luma weights applied to the B, G, R byte order of the buffer.
                    var luma = 0.2126 * bgra[offset + 2] + 0.7152 * bgra[offset + 1] + 0.0722 * bgra[offset];
                    // Samples 22 levels darker than the backdrop count as dark ink, samples 32
                    // levels brighter as light ink.
                    if (luma < backdropLuma - 22d)
                    {
                        darkInk++;
                    }
                    else if (luma > backdropLuma + 32d)
                    {
                        lightInk++;
                    }
                }
            }
        }

        var averageLuma = samples > 0 ? lumaSum / samples : 140d;
        // A dark page (mean backdrop under 82) always gets light text. Otherwise at least six ink
        // samples and a lead of 25% decide; with neither, a mean of at least 102 picks dark text.
        if (averageLuma < 82d)
        {
            return false;
        }

        if (darkInk >= 6 && darkInk * 4 >= lightInk * 5)
        {
            return true;
        }

        if (lightInk >= 6 && lightInk * 4 >= darkInk * 5)
        {
            return false;
        }

        return averageLuma >= 102d;
    }

    private static BackdropSample SampleBackdrop(ReadOnlySpan<byte> bgra, int width, int height, int stride, PixelRect rect, ScreenArTextAlign align, bool darkText)
    {
        var sample = ScreenArTextAnalyzer.AnalyzeTextRegion(bgra, width, height, stride, rect, align);
        var topLeft = new RgbaColor(sample.TopLeft.R, sample.TopLeft.G, sample.TopLeft.B, 255);
        var topRight = new RgbaColor(sample.TopRight.R, sample.TopRight.G, sample.TopRight.B, 255);
        var bottomRight = new RgbaColor(sample.BottomRight.R, sample.BottomRight.G, sample.BottomRight.B, 255);
        var bottomLeft = new RgbaColor(sample.BottomLeft.R, sample.BottomLeft.G, sample.BottomLeft.B, 255);
        var topLeftLuma = Luminance(topLeft);
        var topRightLuma = Luminance(topRight);
        var bottomRightLuma = Luminance(bottomRight);
        var bottomLeftLuma = Luminance(bottomLeft);
        // For dark text, corners more than 34 luma levels below the brightest corner are pulled
        // three quarters of the way toward it, which evens out shadowed corners behind a light
        // panel.
        if (darkText)
        {
            var brightest = Math.Max(Math.Max(topLeftLuma, topRightLuma), Math.Max(bottomRightLuma, bottomLeftLuma));
            var reference = topLeftLuma >= brightest - 0.5 ? topLeft
                : topRightLuma >= brightest - 0.5 ? topRight
                : bottomRightLuma >= brightest - 0.5 ? bottomRight
                : bottomLeft;
            topLeft = BlendTowardBrightest(topLeft, topLeftLuma, brightest, reference, 34d);
            topRight = BlendTowardBrightest(topRight, topRightLuma, brightest, reference, 34d);
            bottomRight = BlendTowardBrightest(bottomRight, bottomRightLuma, brightest, reference, 34d);
            bottomLeft = BlendTowardBrightest(bottomLeft, bottomLeftLuma, brightest, reference, 34d);
        }
        else
        {
            // For light text, corners more than 28 levels above the darkest corner are pulled four
            // fifths toward it.
            var darkest = Math.Min(Math.Min(topLeftLuma, topRightLuma), Math.Min(bottomRightLuma, bottomLeftLuma));
            var reference = topLeftLuma <= darkest + 0.5 ? topLeft
                : topRightLuma <= darkest + 0.5 ? topRight
                : bottomRightLuma <= darkest + 0.5 ? bottomRight
                : bottomLeft;
            topLeft = BlendTowardDarkest(topLeft, topLeftLuma, darkest, reference, 28d);
            topRight = BlendTowardDarkest(topRight, topRightLuma, darkest, reference, 28d);
            bottomRight = BlendTowardDarkest(bottomRight, bottomRightLuma, darkest, reference, 28d);
            bottomLeft = BlendTowardDarkest(bottomLeft, bottomLeftLuma, darkest, reference, 28d);
        }

        var averageLuma = (Luminance(topLeft) + Luminance(topRight) + Luminance(bottomRight) + Luminance(bottomLeft)) * 0.25;
        // Text colour is near-black or near-white, matching the darkText decision.
        var textColor = darkText ? new RgbaColor(20, 22, 26, 255) : new RgbaColor(244, 246, 250, 255);
        return new BackdropSample(topLeft, topRight, bottomRight, bottomLeft, textColor, darkText, averageLuma);
    }

    private static RgbaColor BlendTowardBrightest(RgbaColor color, double luma, double brightest, RgbaColor reference, double tolerance = 34d)
    {
        if (brightest - luma <= tolerance)
        {
            return color;
        }

        // Integer mix: one part own colour to three parts reference. Example: R 100 with reference
        // 220 gives (100 + 660) / 4 = 190.
        var red = (byte)Math.Clamp((color.R + reference.R * 3) / 4, 0, 255);
        var green = (byte)Math.Clamp((color.G + reference.G * 3) / 4, 0, 255);
        var blue = (byte)Math.Clamp((color.B + reference.B * 3) / 4, 0, 255);
        return new RgbaColor(red, green, blue, 255);
    }

    private static RgbaColor BlendTowardDarkest(RgbaColor color, double luma, double darkest, RgbaColor reference, double tolerance = 28d)
    {
        if (luma - darkest <= tolerance)
        {
            return color;
        }

        // One part own colour to four parts reference. Example: R 200 with reference 40 gives (200
        // + 160) / 5 = 72.
        var red = (byte)Math.Clamp((color.R + reference.R * 4) / 5, 0, 255);
        var green = (byte)Math.Clamp((color.G + reference.G * 4) / 5, 0, 255);
        var blue = (byte)Math.Clamp((color.B + reference.B * 4) / 5, 0, 255);
        return new RgbaColor(red, green, blue, 255);
    }

    private static double Luminance(RgbaColor color)
    {
        return 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
    }

    private static string NormalizeParagraphBreaks(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Carriage returns become newlines, so a CR LF pair gives an empty line, which
        // RemoveEmptyEntries then drops.
        var normalized = text.Replace(LineBreakToken, LineBreakReplacement, StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (normalized.IndexOf('\n') < 0)
        {
            return normalized;
        }

        var parts = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var builder = new StringBuilder(normalized.Length + 16);
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index].Trim();
            if (part.Length == 0)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(ParagraphSeparator);
            }

            builder.Append(part);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Removes the start of <paramref name="current"/> when it repeats the end of <paramref name="previous"/>.
    /// </summary>
    internal static string StripRepeatedOverlap(string previous, string current)
    {
        if (string.IsNullOrWhiteSpace(previous) || string.IsNullOrWhiteSpace(current))
        {
            return current;
        }

        var previousText = previous.TrimEnd();
        var currentText = current.TrimStart();
        // Both texts must have at least 12 characters; shorter ones are returned trimmed and
        // unchanged.
        if (previousText.Length < 12 || currentText.Length < 12)
        {
            return currentText;
        }

        var maxOverlap = Math.Min(previousText.Length, currentText.Length);
        var overlap = 0;
        // Looks for the longest case-insensitive suffix of the previous text that is also a prefix
        // of the current one, down to 12 characters, and cuts it with any leading punctuation.
        for (var length = maxOverlap; length >= 12; length--)
        {
            if (previousText.AsSpan(previousText.Length - length).Equals(currentText.AsSpan(0, length), StringComparison.OrdinalIgnoreCase))
            {
                overlap = length;
                break;
            }
        }

        if (overlap >= 12)
        {
            return currentText.Substring(overlap).TrimStart(' ', ',', ';', ':', '-', '—', '–');
        }

        // As a fallback, when the current text starts with the previous text's last sentence (at
        // least 14 characters, shorter than the current text), that sentence is removed.
        var lastSentenceEnd = Math.Max(previousText.LastIndexOf('.'), Math.Max(previousText.LastIndexOf('!'), previousText.LastIndexOf('?')));
        var lastSentence = lastSentenceEnd >= 0 && lastSentenceEnd + 1 < previousText.Length
            ? previousText.Substring(lastSentenceEnd + 1).Trim()
            : previousText;
        if (lastSentence.Length >= 14 && lastSentence.Length < currentText.Length && currentText.StartsWith(lastSentence, StringComparison.OrdinalIgnoreCase))
        {
            return currentText.Substring(lastSentence.Length).TrimStart(' ', ',', ';', ':', '-', '—', '–');
        }

        return currentText;
    }

    private static List<PageCanvas> BuildPageCanvases(List<TextGroup> groups, ReadOnlySpan<byte> bgra, int width, int height, int stride, bool twoPage, int divider, bool darkText, double fontHeight)
    {
        var canvases = new List<PageCanvas>(2);
        if (twoPage)
        {
            BuildSpreadCanvases(groups, bgra, width, height, stride, divider, darkText, fontHeight, canvases);
            return canvases;
        }

        // Single-page groups all share one role (Label, or Note after a sparse left column), so at
        // most one canvas comes out of this loop.
        foreach (var role in new[] { DocumentColumnRole.Label, DocumentColumnRole.Note })
        {
            // A leading Label title gets its own block: the canvas is measured without groups[0]
            // and its erase top is kept 6 px below the title.
            var hasTopTitle = role == DocumentColumnRole.Label && groups.Count >= 2 && groups[0].Role == role && groups[0].IsTitle;
            var minTop = hasTopTitle ? groups[0].Bounds.Y + groups[0].Bounds.Height + 6 : 4;
            if (!TryMeasureColumn(groups, role, hasTopTitle, out var left, out var top, out var right, out var bottom, out var lineCount, out var text))
            {
                continue;
            }

            // Example at 1920x1080: padX 34 clamped to 30, padTop 19, padBottom 23.
            var padX = Math.Clamp((int)(width * 0.018), 16, 30);
            var padTop = Math.Clamp((int)(height * 0.018), 14, 24);
            var padBottom = Math.Clamp((int)(height * 0.022), 16, 28);
            var minX = role == DocumentColumnRole.Note && divider > 0 ? Math.Min(left, divider + 8) : 4;
            var maxX = width - 4;
            var eraseLeft = Math.Clamp(left - padX, minX, Math.Max(minX, width - 16));
            var eraseTop = Math.Clamp(top - padTop, minTop, Math.Max(minTop, height - 16));
            var eraseRight = Math.Clamp(right + padX, eraseLeft + 16, maxX);
            var eraseBottom = Math.Clamp(bottom + padBottom, eraseTop + 16, height - 4);
            var eraseRect = new PixelRect(eraseLeft, eraseTop, eraseRight - eraseLeft, eraseBottom - eraseTop);
            var insetX = Math.Clamp((int)(eraseRect.Width * 0.055), 14, 34);
            var insetY = Math.Clamp((int)(eraseRect.Height * 0.04), 12, 26);
            var renderRect = new PixelRect(eraseLeft + insetX, eraseTop + insetY, Math.Max(24, eraseRect.Width - insetX * 2), Math.Max(24, eraseRect.Height - insetY * 2));
            var backdrop = SampleBackdrop(bgra, width, height, stride, eraseRect, ScreenArTextAlign.Left, darkText);
            var titleBounds = hasTopTitle ? ToNormalized(groups[0].Bounds, width, height) : default(NormalizedRect);
            canvases.Add(new PageCanvas(role, ToNormalized(renderRect, width, height), ToNormalized(eraseRect, width, height), backdrop, fontHeight, lineCount, text, hasTopTitle, hasTopTitle ? 0 : -1, titleBounds));
        }

        return canvases;
    }

    /// <summary>
    /// Lays out two equally sized page canvases on both sides of the book spine.
    /// </summary>
    private static void BuildSpreadCanvases(List<TextGroup> groups, ReadOnlySpan<byte> bgra, int width, int height, int stride, int divider, bool darkText, double fontHeight, List<PageCanvas> canvases)
    {
        var hasLeft = TryMeasureColumn(groups, DocumentColumnRole.Value, false, out var leftX, out var leftTop, out var leftRight, out var leftBottom, out var leftLineCount, out var leftText);
        var hasRight = TryMeasureColumn(groups, DocumentColumnRole.Total, false, out var rightX, out var rightTop, out var rightRight, out var rightBottom, out var rightLineCount, out var rightText);
        if (!hasLeft && !hasRight)
        {
            return;
        }

        // With both pages the gutter is the midpoint of their content; otherwise it is the divider
        // when positive, else the frame centre.
        var gutterCenter = divider > 0 ? divider : hasLeft && hasRight ? leftRight + rightX >> 1 : width >> 1;
        if (hasLeft && hasRight)
        {
            gutterCenter = leftRight + rightX >> 1;
        }

        // A gutter between 44% and 56% of the width snaps to 48.5%..52%; otherwise it is only held
        // within 36%..64%.
        var spine = gutterCenter >= width * 0.44 && gutterCenter <= width * 0.56
            ? Math.Clamp(gutterCenter, (int)(width * 0.485), (int)(width * 0.52))
            : Math.Clamp(gutterCenter, (int)(width * 0.36), (int)(width * 0.64));
        var maxHalfGutter = Math.Clamp((int)(width * 0.013), 10, 26);
        var halfGutter = maxHalfGutter;
        if (hasLeft)
        {
            // The half gutter (1.3% of width, within [10, 26]) shrinks so a page edge stays about
            // 4 px clear of the text next to the spine, but never below 6 px.
            halfGutter = Math.Min(halfGutter, Math.Max(6, spine - leftRight - 4));
        }

        if (hasRight)
        {
            halfGutter = Math.Min(halfGutter, Math.Max(6, rightX - spine - 4));
        }

        halfGutter = Math.Clamp(halfGutter, 6, maxHalfGutter);
        var padX = Math.Clamp((int)(width * 0.022), 20, 42);
        var padTop = Math.Clamp((int)(height * 0.024), 16, 30);
        var padBottom = Math.Clamp((int)(height * 0.028), 18, 34);
        var leftNeeded = hasLeft ? spine - halfGutter - (leftX - padX) : 0;
        var rightNeeded = hasRight ? rightRight + padX - (spine + halfGutter) : 0;
        var available = Math.Min(spine - halfGutter - 8, width - 8 - (spine + halfGutter));
        var minPageWidth = Math.Clamp((int)(width * 0.25), 140, Math.Max(140, available));
        var maxPageWidth = Math.Clamp((int)(width * 0.295), minPageWidth, Math.Max(minPageWidth, available));
        // Both pages share one width: the larger need, clamped between 25% and 29.5% of the frame
        // (480..566 px at 1920), and never beyond the room left on the narrower side.
        var pageWidth = Math.Clamp(Math.Max(leftNeeded, rightNeeded), minPageWidth, maxPageWidth);
        var contentTop = hasLeft && hasRight ? Math.Min(leftTop, rightTop) : hasLeft ? leftTop : rightTop;
        var contentBottom = hasLeft && hasRight ? Math.Max(leftBottom, rightBottom) : hasLeft ? leftBottom : rightBottom;
        // Both pages also share the top and bottom taken from the higher and lower content of the
        // two columns.
        var pageTop = Math.Clamp(contentTop - padTop, 4, Math.Max(4, height - 48));
        var pageBottom = Math.Clamp(contentBottom + padBottom, pageTop + 32, height - 4);
        var pageHeight = Math.Max(32, pageBottom - pageTop);
        var insetX = Math.Clamp((int)(pageWidth * 0.082), 22, 46);
        var insetTop = Math.Clamp((int)(pageHeight * 0.05), 20, 38);
        var insetBottom = Math.Clamp((int)(pageHeight * 0.042), 18, 32);
        if (hasLeft)
        {
            var pageLeft = Math.Clamp(spine - halfGutter - pageWidth, 4, width - 16);
            var page = new PixelRect(pageLeft, pageTop, pageWidth, pageHeight);
            canvases.Add(BuildPageCanvas(DocumentColumnRole.Value, groups, page, insetX, insetTop, insetBottom, bgra, width, height, stride, darkText, fontHeight, leftLineCount, leftText));
        }

        if (hasRight)
        {
            var pageLeft = Math.Clamp(spine + halfGutter, 4, Math.Max(4, width - pageWidth - 4));
            var page = new PixelRect(pageLeft, pageTop, pageWidth, pageHeight);
            canvases.Add(BuildPageCanvas(DocumentColumnRole.Total, groups, page, insetX, insetTop, insetBottom, bgra, width, height, stride, darkText, fontHeight, rightLineCount, rightText));
        }
    }

    private static PageCanvas BuildPageCanvas(DocumentColumnRole role, List<TextGroup> groups, PixelRect page, int insetX, int insetTop, int insetBottom, ReadOnlySpan<byte> bgra, int width, int height, int stride, bool darkText, double fontHeight, int lineCount, string text)
    {
        var titleIndex = FindTopTitleIndex(groups, role);
        var textLeft = page.X + insetX;
        var textWidth = Math.Max(32, page.Width - insetX * 2);
        var textTop = page.Y + insetTop;
        var textHeight = Math.Max(32, page.Height - insetTop - insetBottom);
        var titleBounds = default(NormalizedRect);
        // A title band is carved from the top of the text area only when at least 120 px of text
        // height is available; the body then starts below the band plus a gap.
        if (titleIndex >= 0 && textHeight >= 120)
        {
            var titleHeight = Math.Clamp((int)(height * 0.048), 26, 56);
            var titleGap = Math.Clamp((int)(height * 0.022), 12, 26);
            titleBounds = ToNormalized(new PixelRect(textLeft, textTop, textWidth, titleHeight), width, height);
            textTop += titleHeight + titleGap;
            textHeight = Math.Max(32, textHeight - titleHeight - titleGap);
        }

        var textRect = new PixelRect(textLeft, textTop, textWidth, textHeight);
        // The backdrop is sampled over the whole page rectangle, not only the text area.
        var backdrop = SampleBackdrop(bgra, width, height, stride, page, ScreenArTextAlign.Left, darkText);
        return new PageCanvas(role, ToNormalized(textRect, width, height), ToNormalized(page, width, height), backdrop, fontHeight, lineCount, text, titleIndex >= 0, titleIndex, titleBounds);
    }

    /// <summary>
    /// Returns the index of the first group of the column when it is a title followed by body text, else -1.
    /// </summary>
    private static int FindTopTitleIndex(List<TextGroup> groups, DocumentColumnRole role)
    {
        var firstIndex = -1;
        var bodyCount = 0;
        for (var index = 0; index < groups.Count; index++)
        {
            if (groups[index].Role != role)
            {
                continue;
            }

            if (firstIndex < 0)
            {
                firstIndex = index;
            }

            if (!groups[index].IsTitle)
            {
                bodyCount++;
            }
        }

        // A column with no body group, or whose first group is not a title, has no separate top
        // title.
        if (firstIndex < 0 || bodyCount < 1)
        {
            return -1;
        }

        return groups[firstIndex].IsTitle ? firstIndex : -1;
    }

    private static bool TryMeasureColumn(List<TextGroup> groups, DocumentColumnRole role, bool skipLeadingTitle, out int left, out int top, out int right, out int bottom, out int lineCount, out string text)
    {
        left = int.MaxValue;
        top = int.MaxValue;
        right = 0;
        bottom = 0;
        lineCount = 0;
        var builder = new StringBuilder(512);
        for (var index = 0; index < groups.Count; index++)
        {
            // Skips only groups[0], whatever its role; callers pass true only when that group is a
            // title of the measured role.
            if (skipLeadingTitle && index == 0)
            {
                continue;
            }

            var group = groups[index];
            if (group.Role != role)
            {
                continue;
            }

            if (group.Bounds.X < left)
            {
                left = group.Bounds.X;
            }

            if (group.Bounds.Y < top)
            {
                top = group.Bounds.Y;
            }

            if (group.Bounds.X + group.Bounds.Width > right)
            {
                right = group.Bounds.X + group.Bounds.Width;
            }

            if (group.Bounds.Y + group.Bounds.Height > bottom)
            {
                bottom = group.Bounds.Y + group.Bounds.Height;
            }

            // Line counts and bounds include titles, but titles are left out of the joined page
            // text.
            lineCount += group.LineCount;
            if (group.IsTitle)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append('\n');
            }

            builder.Append(group.Text);
        }

        text = builder.ToString();
        if (left == int.MaxValue || right <= left)
        {
            return false;
        }

        return bottom > top;
    }

    private static bool IsTitleLine(OcrLine line, int lineHeight, int columnCenter, DocumentColumnRole role)
    {
        var text = line.Text.Trim();
        // More than 48 characters or seven words is never a title.
        if (text.Length > 48 || CountWords(text) > 7)
        {
            return false;
        }

        if (line.Bounds.Height >= lineHeight * 1.4)
        {
            return true;
        }

        // A marked line (a heading keyword, or a bracketed mostly uppercase text) needs only 1.1
        // times the median height; unmarked lines need 1.4.
        var marked = text.Contains(HeadingKeywordA, StringComparison.OrdinalIgnoreCase)
            || text.Contains(HeadingKeywordB, StringComparison.OrdinalIgnoreCase)
            || text.Contains(HeadingKeywordC, StringComparison.OrdinalIgnoreCase)
            || (text.StartsWith('[') && text.EndsWith(']') && IsMostlyUppercase(text));
        if (marked && line.Bounds.Height >= lineHeight * 1.1)
        {
            return true;
        }

        // On single pages a mostly uppercase line of six or more characters, 1.22 times the median
        // height, whose centre is within four line heights of the column centre also counts.
        if (role == DocumentColumnRole.Label
            && IsMostlyUppercase(text)
            && text.Length >= 6
            && line.Bounds.Height >= lineHeight * 1.22
            && Math.Abs(line.Bounds.X + (line.Bounds.Width >> 1) - columnCenter) <= lineHeight * 4)
        {
            return true;
        }

        return false;
    }

    private static bool IsCentered(int left, int right, int columnLeft, int columnRight)
    {
        var columnWidth = columnRight - columnLeft;
        // Columns under 60 px are too narrow to judge centring.
        if (columnWidth < 60)
        {
            return false;
        }

        var leftMargin = left - columnLeft;
        var rightMargin = columnRight - right;
        // Both margins must exceed 8% of the column and differ by at most 14%. Example: column
        // 0..1000 with text 300..700 has margins 300 and 300, so it is centred.
        if (leftMargin <= columnWidth * 0.08 || rightMargin <= columnWidth * 0.08)
        {
            return false;
        }

        return Math.Abs(leftMargin - rightMargin) <= columnWidth * 0.14;
    }

    /// <summary>
    /// Detects page numbers and stray symbols in the top and bottom margins.
    /// </summary>
    private static bool IsMarginNoise(string text, double normY)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }

        // Only lines in the top 8% or bottom 10% of the frame can be noise.
        if (normY >= 0.08 && normY <= 0.9)
        {
            return false;
        }

        var core = trimmed.Trim('[', ']', '(', ')', '-', '—', '–', '.', ' ');
        // A core of one to four digits after trimming brackets, dashes, dots and spaces, such as a
        // bracketed page number, is noise.
        if (core.Length >= 1 && core.Length <= 4 && core.All(char.IsDigit))
        {
            return true;
        }

        var letters = 0;
        var digits = 0;
        for (var index = 0; index < trimmed.Length; index++)
        {
            var character = trimmed[index];
            if (char.IsLetter(character))
            {
                letters++;
            }
            else if (char.IsDigit(character))
            {
                digits++;
            }
        }

        if (digits >= 6 && letters <= 2)
        {
            return true;
        }

        return trimmed.Length <= 2 && letters <= 1;
    }

    private static bool EndsSentence(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var last = text[text.Length - 1];
        // One closing quote or bracket is looked past, so a sentence ending inside quotes still
        // counts.
        var isCloser = last is '"' or '\'' or ')' or ']' or '’' or '”';
        if (isCloser && text.Length >= 2)
        {
            last = text[text.Length - 2];
        }

        return last is '.' or '!' or '?' or '…';
    }

    private static bool IsMostlyUppercase(string text)
    {
        var letters = 0;
        var uppercase = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (!char.IsLetter(character))
            {
                continue;
            }

            letters++;
            if (char.IsUpper(character))
            {
                uppercase++;
            }
        }

        // Fewer than three letters is never mostly uppercase; otherwise at least 85% of letters
        // must be uppercase.
        if (letters < 3)
        {
            return false;
        }

        return (double)uppercase / letters >= 0.85;
    }

    private static int CountWords(string text)
    {
        var count = 0;
        var inWord = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (char.IsLetterOrDigit(character))
            {
                if (!inWord)
                {
                    count++;
                    inWord = true;
                }
            }
            else if (character != '\'' && character != '-' && character != '’')
            {
                inWord = false;
            }
        }

        return count;
    }

    private static NormalizedRect ToNormalized(PixelRect rect, int width, int height)
    {
        return new NormalizedRect(
            Math.Clamp((double)rect.X / width, 0d, 1d),
            Math.Clamp((double)rect.Y / height, 0d, 1d),
            Math.Clamp((double)rect.Width / width, 0.001, 1d),
            Math.Clamp((double)rect.Height / height, 0.001, 1d));
    }

    internal static int CompareByTop(ScreenTextBlock left, ScreenTextBlock right)
    {
        return left.Bounds.Y.CompareTo(right.Bounds.Y);
    }

    private static int CompareReadingOrder(OcrLine left, OcrLine right)
    {
        var overlap = Math.Min(left.Bounds.X + left.Bounds.Width, right.Bounds.X + right.Bounds.Width)
            - Math.Max(left.Bounds.X, right.Bounds.X);
        var narrowerWidth = Math.Max(1, Math.Min(left.Bounds.Width, right.Bounds.Width));
        // Lines that share at least a third of the narrower width are stacked and ordered by top.
        if (overlap * 3 >= narrowerWidth)
        {
            return left.Bounds.Y.CompareTo(right.Bounds.Y);
        }

        // Otherwise tops within max(4, a third of the smaller height) mean the same row, ordered
        // left to right; anything else is ordered by top.
        var sameRow = Math.Abs(left.Bounds.Y - right.Bounds.Y) <= Math.Max(4, Math.Min(left.Bounds.Height, right.Bounds.Height) / 3);
        if (sameRow)
        {
            return left.Bounds.X.CompareTo(right.Bounds.X);
        }

        return left.Bounds.Y.CompareTo(right.Bounds.Y);
    }

    /// <summary>
    /// Paragraph candidate made by FlushGroup: joined text, column role and union bounds in pixels,
    /// with median line height, line count, title flag and alignment, read by AnalyzePage and the
    /// canvas builders.
    /// </summary>
    private readonly struct TextGroup
    {
        public TextGroup(string text, DocumentColumnRole role, PixelRect bounds, int medianLineHeight, int lineCount, bool isTitle, ScreenArTextAlign align)
        {
            Text = text;
            Role = role;
            Bounds = bounds;
            MedianLineHeight = medianLineHeight;
            LineCount = lineCount;
            IsTitle = isTitle;
            Align = align;
        }

        public string Text { get; }

        public DocumentColumnRole Role { get; }

        public PixelRect Bounds { get; }

        public int MedianLineHeight { get; }

        public int LineCount { get; }

        public bool IsTitle { get; }

        public ScreenArTextAlign Align { get; }
    }
}
