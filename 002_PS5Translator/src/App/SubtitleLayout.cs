/*
 * Lays out subtitle text. A few pure arithmetic helpers turn a font size, layout size and anchor
 * into clamped box widths, offsets and positions. WrapText rewraps caption text so each line fits
 * a pixel width, using a measuring function the caller supplies. It splits text at spaces found at
 * or after a character index, scales word widths so they add up to the measured paragraph width,
 * and then runs a dynamic program over several line counts that favours even lines and breaks
 * after punctuation. Each candidate is re-measured, and if none fits, a greedy pass places the
 * breaks; breaks only replace spaces with '\n', so the output keeps the input's length.
 */
using System.Text;

namespace App;

public static class SubtitleLayout
{
    /// <summary>
    /// Zero or negative sizes fall back to 60, and all others are held in 40..85, so 100 becomes 85
    /// and 30 becomes 40.
    /// </summary>
    public static int ClampFontSize(int requestedSize)
    {
        if (requestedSize <= 0)
        {
            return 60;
        }

        return Math.Clamp(requestedSize, 40, 85);
    }

    /// <summary>
    /// The width is the smaller of the layout width and a 16:9 frame fitted to the layout height,
    /// scaled by the clamped font size read as a percentage. For 1280x720 at size 60 the frame is
    /// 1280 wide and the box is 768. The 200 floor is applied last, so in a very narrow layout it
    /// wins over the margin.
    /// </summary>
    public static double ComputeTextBoxWidth(
        double availableWidth,
        double availableHeight,
        int fontSize,
        double margin = 20d)
    {
        double layoutWidth = Math.Max(200d, availableWidth);
        double layoutHeight = Math.Max(120d, availableHeight);
        double heightDerivedWidth = Math.Min(layoutWidth, layoutHeight * (16d / 9d));
        double scale = ClampFontSize(fontSize) / 100d;
        double resolved = heightDerivedWidth * scale;
        return Math.Max(200d, Math.Min(resolved, layoutWidth - margin));
    }

    /// <summary>
    /// Each input at or below its threshold is replaced by a default (940, 1920, 1080). The frame
    /// width is the layout height capped by a 16:9 frame of the media height. The result is the
    /// layout width divided by that frame width, held in 0.34..0.85; with all defaults, 940 / 1920
    /// gives about 0.49.
    /// </summary>
    public static double ComputeAspectScale(
        double layoutWidth,
        double layoutHeight,
        double mediaHeight)
    {
        double width = layoutWidth > 160d ? layoutWidth : 940d;
        double height = layoutHeight > 640d ? layoutHeight : 1920d;
        double media = mediaHeight > 360d ? mediaHeight : 1080d;
        double mediaFrameWidth = Math.Min(height, media * (16d / 9d));

        if (mediaFrameWidth < 640d)
        {
            mediaFrameWidth = 1920d;
        }

        double viewportWidthRatio = width / mediaFrameWidth;
        return Math.Clamp(viewportWidthRatio, 0.34d, 0.85d);
    }

    /// <summary>
    /// Example: 30 gives 30 * 1.35 + 16 = 56.5, which Math.Round's default to-even rounding turns
    /// into 56.
    /// </summary>
    public static double ComputeLineSpacing(double averageCharacterWidth)
    {
        double fontSize = Math.Clamp(averageCharacterWidth, 14d, 56d);
        double balloon = fontSize * 1.35d + 16d;
        return Math.Round(balloon);
    }

    /// <summary>
    /// The upper bound goes through Math.Max so it cannot fall below margin when the text is wider
    /// than the layout, because Math.Clamp throws if its minimum exceeds its maximum. Example:
    /// width 1000, center 0.5, pixel center 200 and text 300 give 500 + 100 - 300 = 300, which lies
    /// inside 12..688.
    /// </summary>
    public static double ComputeTopOffset(
        double layoutWidth,
        double normalizedCenterX,
        double pixelCenterX,
        double textWidth,
        double margin = 12)
    {
        double width = Math.Max(120, layoutWidth);
        double resolved = normalizedCenterX * width + pixelCenterX * 0.5d - textWidth;
        return Math.Clamp(resolved, margin, Math.Max(margin, width - textWidth - margin));
    }

    /// <summary>
    /// Returns a fraction of the layout height, not pixels, kept in 0.04..0.985. Example: height
    /// 1080, anchor 900, offset 0 and box 100 give 850 / 1080, about 0.79.
    /// </summary>
    public static double ComputeVerticalPosition(
        double layoutHeight,
        double anchor,
        double boxHeight,
        double offset)
    {
        double height = Math.Max(120, layoutHeight);
        return Math.Clamp((anchor + offset - boxHeight * 0.5d) / height, 0.04d, 0.985d);
    }

    /// <summary>
    /// The character count is not a line length: it is the index from which spaces may become
    /// breaks, so text before that index is never split.
    /// </summary>
    public static string WrapText(string text, int maxCharsPerLine, double maxPixelWidth, Func<string, double> measure)
    {
        ArgumentNullException.ThrowIfNull(measure);
        // An unusable width returns the input unchanged, including null, before the text is
        // checked.
        if (maxPixelWidth <= 0 || double.IsNaN(maxPixelWidth) || double.IsInfinity(maxPixelWidth))
        {
            return text;
        }

        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Clamping keeps the index within the text, and a negative count becomes 0.
        int capacity = Math.Clamp(maxCharsPerLine, 0, text.Length);

        // Text that already contains newlines keeps them, and each of its lines is balanced on its
        // own.
        return text.IndexOf('\n') >= 0
            ? BalanceExistingLines(text, capacity, maxPixelWidth, measure)
            : BalanceSingleParagraph(text, capacity, maxPixelWidth, measure);
    }

    /// <summary>
    /// Splits on '\n', balances each line and rejoins them with the same separators. The character
    /// index counts across the whole text: with an overall index of 10, a line starting at 4 may
    /// break from its own index 6, and lines starting at or past 10 get 0.
    /// </summary>
    private static string BalanceExistingLines(string text, int maxCharsPerLine, double maxPixelWidth, Func<string, double> measure)
    {
        StringBuilder result = new(text.Length);
        int lineIndex = 0;
        while (lineIndex <= text.Length)
        {
            int lineEnd = text.IndexOf('\n', lineIndex);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }

            // The '\r' is cut off before balancing so it is not measured, and it is appended back
            // afterwards.
            bool hasCarriageReturn = lineEnd > lineIndex && text[lineEnd - 1] == '\r';
            int contentEnd = hasCarriageReturn ? lineEnd - 1 : lineEnd;
            string line = text[lineIndex..contentEnd];
            int characterLimit = lineIndex < maxCharsPerLine
                ? Math.Min(line.Length, maxCharsPerLine - lineIndex)
                : 0;
            string balanced = BalanceSingleParagraph(line, characterLimit, maxPixelWidth, measure);
            result.Append(balanced);
            if (hasCarriageReturn)
            {
                result.Append('\r');
            }

            // The last line has no '\n' after it, and returning here avoids adding one; a text
            // ending in '\n' goes round once more with an empty line.
            if (lineEnd == text.Length)
            {
                return result.ToString();
            }

            result.Append('\n');
            lineIndex = lineEnd + 1;
        }

        return result.ToString();
    }

    private static string BalanceSingleParagraph(string text, int maxCharsPerLine, double maxPixelWidth, Func<string, double> measure)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Text that already fits is returned as is.
        double width = measure(text);
        if (width <= maxPixelWidth)
        {
            return text;
        }

        // Space width is the difference a trailing space makes, floored at 2 so a measure that
        // ignores spaces still leaves gaps.
        double spaceWidth = Math.Max(2d, measure("Ag ") - measure("Ag"));
        List<int> positions = FindWordBreaks(text, maxCharsPerLine);
        // When no space follows the index but one sits just before it, that space is used, so a
        // word starting exactly at the index can still move to a new line.
        if (positions.Count == 0 && maxCharsPerLine > 1 && maxCharsPerLine < text.Length && text[maxCharsPerLine] != ' ' && text[maxCharsPerLine - 1] == ' ')
        {
            positions.Add(maxCharsPerLine - 1);
        }

        // With no usable space the text is returned even though it overflows.
        if (positions.Count == 0)
        {
            return text;
        }

        // Each break consumes its space. The first word runs from 0 to the first break and can
        // itself hold spaces that lie before the character index.
        int wordCount = positions.Count + 1;
        int[] wordStarts = new int[wordCount];
        int[] wordLengths = new int[wordCount];
        string[] words = new string[wordCount];
        int start = 0;
        for (int index = 0; index < positions.Count; index++)
        {
            int position = positions[index];
            wordStarts[index] = start;
            wordLengths[index] = position - start;
            words[index] = text.Substring(start, wordLengths[index]);
            start = position + 1;
        }

        wordStarts[wordCount - 1] = start;
        wordLengths[wordCount - 1] = text.Length - start;
        words[wordCount - 1] = text.Substring(start, wordLengths[wordCount - 1]);

        double[] wordWidths = new double[wordCount];
        double measuredWidth = 0d;
        for (int index = 0; index < wordCount; index++)
        {
            // Widths are floored at 1 so empty or zero-width pieces still count.
            wordWidths[index] = Math.Max(1d, measure(words[index]));
            measuredWidth += wordWidths[index];
        }

        measuredWidth += positions.Count * spaceWidth;
        // Rescaling makes the pieces plus spaces add up to the width measured for the whole text,
        // which can differ from the sum of separate measurements. prefix[k] then holds the scaled
        // width of the first k words.
        double scale = measuredWidth > 1d ? width / measuredWidth : 1d;
        spaceWidth *= scale;
        double[] prefix = new double[wordCount + 1];
        for (int index = 0; index < wordCount; index++)
        {
            wordWidths[index] *= scale;
            prefix[index + 1] = prefix[index] + wordWidths[index];
        }

        // penalties[i] belongs to a break after word i. The values are zero or negative, so
        // punctuation lowers the cost of breaking there.
        double[] penalties = new double[wordCount - 1];
        for (int index = 0; index < wordCount - 1; index++)
        {
            penalties[index] = Punctuation(words[index], words[index + 1]);
        }

        // Tries line counts from the fewest the width allows (at least 2) up to two more or 5, but
        // never more lines than words. Example: text 900 wide in 400 starts at 3 lines and tries
        // up to 5 when there are five or more words. With fewer words than the starting count, no
        // candidate is tried.
        int lineCount = Math.Max(2, (int)Math.Ceiling(width / maxPixelWidth));
        int maxLineCount = Math.Min(wordCount, Math.Max(lineCount + 2, 5));
        // The second pass aims at 98% of the width, leaving room for differences between summed
        // and measured widths; candidates are still checked against the full width.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            double targetWidth = attempt == 0 ? maxPixelWidth : maxPixelWidth * 0.98d;
            for (int candidateLineCount = lineCount; candidateLineCount <= maxLineCount; candidateLineCount++)
            {
                int[]? breaks = FindEvenBreaks(wordCount, candidateLineCount, targetWidth, width, spaceWidth, prefix, penalties);
                if (breaks is null)
                {
                    continue;
                }

                string balanced = InsertBreaks(text, positions, breaks);
                if (BreaksFitWidth(balanced, maxPixelWidth, measure))
                {
                    return balanced;
                }
            }
        }

        // When no balanced layout passes the check, breaks are placed greedily.
        return ForceFitBreaks(text, positions, wordStarts, maxPixelWidth, measure);
    }

    /// <summary>
    /// Collects each space at or after the index that is followed by a non-space, so a run of
    /// spaces yields one break at its last space and a trailing space yields none. The index is
    /// floored at 1, so a break never lands at position 0.
    /// </summary>
    private static List<int> FindWordBreaks(string text, int maxCharsPerLine)
    {
        List<int> positions = new(capacity: 24);
        int limit = Math.Max(1, maxCharsPerLine);

        for (int i = limit; i < text.Length; i++)
        {
            bool wordBoundary = text[i] == ' ' && i + 1 < text.Length && text[i + 1] != ' ';
            if (wordBoundary)
            {
                positions.Add(i);
            }
        }

        return positions;
    }

    private static int[]? FindEvenBreaks(
        int wordCount,
        int lineCount,
        double maxPixelWidth,
        double totalWidth,
        double spaceWidth,
        double[] prefix,
        double[] penalties)
    {
        double targetWidth = totalWidth / lineCount;
        // With fewer than five words there is no minimum. Example: a share of 300 and a line of
        // 240 cost (-60 / 300)² = 0.04, so a -0.2 punctuation bonus outweighs that deviation.
        double minLineWidth = wordCount >= 5 ? Math.Min(maxPixelWidth * 0.23d, targetWidth * 0.38d) : 0d;

        double[,] cost = new double[lineCount, wordCount];
        int[,] previous = new int[lineCount, wordCount];
        for (int line = 0; line < lineCount; line++)
        {
            for (int index = 0; index < wordCount; index++)
            {
                cost[line, index] = double.PositiveInfinity;
                previous[line, index] = -1;
            }
        }

        // The first line must leave at least one word for each later line. Width only grows as
        // words are added, so the loop stops at the first overflow, except that a single word
        // alone may overflow.
        for (int first = 0; first <= wordCount - lineCount; first++)
        {
            double firstWidth = MeasureSegment(0, first, spaceWidth, prefix);
            bool overflowingSingleWordLine = first == 0 && firstWidth > maxPixelWidth;
            if (firstWidth > maxPixelWidth && !overflowingSingleWordLine)
            {
                break;
            }

            double difference = (firstWidth - targetWidth) / Math.Max(1d, targetWidth);
            double first_cost = difference * difference;
            if (firstWidth < minLineWidth)
            {
                first_cost += 0.75d;
            }

            if (first < wordCount - 1)
            {
                first_cost += penalties[first];
            }

            cost[0, first] = first_cost;
        }

        for (int line = 1; line < lineCount; line++)
        {
            int lowest = line;
            int highest = wordCount - (lineCount - line);
            // Line number line ends no earlier than word line and leaves one word for each
            // remaining line.
            for (int lineEnd = lowest; lineEnd <= highest; lineEnd++)
            {
                // The last line must end at the last word.
                if (line == lineCount - 1 && lineEnd != wordCount - 1)
                {
                    continue;
                }

                double bestCost = double.PositiveInfinity;
                int bestPrevious = -1;
                // Walking the previous end leftward adds words to the start of this line, so width
                // grows and the loop can stop at the first overflow. Predecessors with infinite
                // cost cannot be reached and are skipped.
                for (int previousLineEnd = lineEnd - 1; previousLineEnd >= line - 1; previousLineEnd--)
                {
                    double width = MeasureSegment(previousLineEnd + 1, lineEnd, spaceWidth, prefix);
                    bool overflowingSingleWordLine = previousLineEnd + 1 == lineEnd && width > maxPixelWidth;
                    if (width > maxPixelWidth && !overflowingSingleWordLine)
                    {
                        break;
                    }

                    double previousCost = cost[line - 1, previousLineEnd];
                    if (double.IsPositiveInfinity(previousCost))
                    {
                        continue;
                    }

                    double difference = (width - targetWidth) / Math.Max(1d, targetWidth);
                    double lineCost = difference * difference;
                    if (width < minLineWidth)
                    {
                        lineCost += 0.75d;
                    }

                    if (lineEnd < wordCount - 1)
                    {
                        lineCost += penalties[lineEnd];
                    }

                    double totalCost = previousCost + lineCost;
                    if (totalCost < bestCost)
                    {
                        bestCost = totalCost;
                        bestPrevious = previousLineEnd;
                    }
                }

                cost[line, lineEnd] = bestCost;
                previous[line, lineEnd] = bestPrevious;
            }
        }

        // Infinite cost at the last word means no layout with this line count stays within the
        // width.
        if (double.IsPositiveInfinity(cost[lineCount - 1, wordCount - 1]))
        {
            return null;
        }

        // Traces back from the last word, where each previous entry is the last word of the line
        // before.
        int[] breaks = new int[lineCount - 1];
        int lastLineEnd = wordCount - 1;
        for (int line = lineCount - 1; line >= 1; line--)
        {
            int previousLineEnd = previous[line, lastLineEnd];
            if (previousLineEnd < 0)
            {
                return null;
            }

            breaks[line - 1] = previousLineEnd;
            lastLineEnd = previousLineEnd;
        }

        return breaks;
    }

    /// <summary>
    /// Example: with prefix 0, 10, 30, 45 and a space width of 4, words 1..2 measure 45 - 10 + 4 =
    /// 39.
    /// </summary>
    private static double MeasureSegment(int firstCandidate, int lastCandidate, double spaceWidth, double[] prefix)
    {
        double letters = prefix[lastCandidate + 1] - prefix[firstCandidate];
        int spaceCount = lastCandidate - firstCandidate;
        return letters + spaceCount * spaceWidth;
    }

    /// <summary>
    /// Breaks hold word indexes, and positions maps each to the space after that word, which
    /// becomes '\n'.
    /// </summary>
    private static string InsertBreaks(string text, List<int> positions, int[] breaks)
    {
        char[] characters = text.ToCharArray();
        for (int index = 0; index < breaks.Length; index++)
        {
            characters[positions[breaks[index]]] = '\n';
        }

        return new string(characters);
    }

    /// <summary>
    /// A line may exceed the width by 0.5. A line with no space is accepted even when wider,
    /// because it cannot be split at a space.
    /// </summary>
    private static bool BreaksFitWidth(string text, double maxPixelWidth, Func<string, double> measure)
    {
        int lineStart = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i != text.Length && text[i] != '\n')
            {
                continue;
            }

            string line = text[lineStart..i];
            if (measure(line) > maxPixelWidth + 0.5 && line.IndexOf(' ') >= 0)
            {
                return false;
            }

            lineStart = i + 1;
        }

        return true;
    }

    /// <summary>
    /// Measures the current line plus the next word; if that is too wide, the space before the word
    /// becomes '\n' and the next line starts at that word. A word too wide by itself stays alone on
    /// its line, past the width.
    /// </summary>
    private static string ForceFitBreaks(string text, List<int> positions, int[] wordStarts, double maxPixelWidth, Func<string, double> measure)
    {
        char[] characters = text.ToCharArray();
        int current = 0;
        for (int index = 0; index < positions.Count; index++)
        {
            int end = index + 1 < positions.Count ? positions[index + 1] : text.Length;
            string candidate = text[current..end];
            if (measure(candidate) <= maxPixelWidth)
            {
                continue;
            }

            int position = positions[index];
            // A newline is placed only where the space lies after the start of the current line.
            if (position > current)
            {
                characters[position] = '\n';
                current = wordStarts[index + 1];
            }
        }

        return new string(characters);
    }

    /// <summary>
    /// Scores a break between lineText and nextWord; the result is zero or negative and is added to
    /// the line cost, so a lower score favours the break. Example: "done." before "Then" gives
    /// -0.2.
    /// </summary>
    private static double Punctuation(string lineText, string nextWord)
    {
        if (string.IsNullOrEmpty(lineText))
        {
            return 0;
        }

        double penalty = 0;
        // A next word that opens with a hyphen or dash earns -0.18, which can combine with the
        // end-of-word bonus below.
        if (nextWord.Length > 0 && nextWord[0] is '-' or '–' or '—')
        {
            penalty -= 0.18d;
        }

        // Closing quotes and brackets are skipped, so a period followed by a quote still counts as
        // a sentence end.
        int end = lineText.Length - 1;
        while (end >= 0 && lineText[end] is '"' or '\'' or ')' or ']' or '’' or '”')
        {
            end--;
        }

        if (end >= 0)
        {
            char character = lineText[end];
            if (character is '.' or '!' or '?' or '…')
            {
                // Words found in the abbreviation set, compared ignoring case, get no sentence-end
                // bonus.
                if (!Abbreviations.Contains(lineText))
                {
                    penalty -= 0.2d;
                }
            }
            else if (character is ',' or ';' or ':' or '–' or '—')
            {
                penalty -= 0.12d;
            }
        }

        // Checked only when no other rule applied: the next word, with its outer punctuation
        // removed, must be longer than one character and be in the set.
        if (penalty == 0 && nextWord.Length > 1)
        {
            string trimmed = Trim(nextWord);
            if (trimmed.Length > 1 && TrailingPunctuation.Contains(trimmed))
            {
                penalty -= 0.03d;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Strips leading punctuation and opening curly quotes and trailing punctuation and closing
    /// curly quotes; a word made only of such characters becomes empty.
    /// </summary>
    private static string Trim(string text)
    {
        int start = 0;
        while (start < text.Length && (char.IsPunctuation(text[start]) || text[start] is '‘' or '“'))
        {
            start++;
        }

        int end = text.Length - 1;
        while (end >= start && (char.IsPunctuation(text[end]) || text[end] is '’' or '”'))
        {
            end--;
        }

        return end >= start ? text[start..(end + 1)] : string.Empty;
    }

    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are compared ordinally, ignoring case, against the trimmed next word.
    /// </summary>
    private static readonly HashSet<string> TrailingPunctuation = new(StringComparer.OrdinalIgnoreCase)
    {
        "!",
        ".",
        "?",
        ",",
        "…",
        ":",
        ";",
        "–",
        "、",
        "。",
        "。",
        "？",
        "！",
        "—",
        "'s",
        " sec",
        " sq",
        " oz",
        " gm",
        " km",
        " ft",
        " in.",
        " lb",
        " min",
        " mg",
        " µC",
        " ml",
        " nm",
        " cm",
        " kb",
        " in",
        " kbps",
        " mbps",
        " s."
    };
}
