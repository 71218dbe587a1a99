/*
 * Finds a vertical column of OCR lines that looks like a dialogue bubble, fits a possibly skewed
 * quadrilateral around it, and builds a projective mapping from a rectangle onto that
 * quadrilateral. BuildTextRegion is the main path: it picks candidate lines with SelectColumnLines
 * and rejects layouts through IsMultiColumn, IsMenuLike and, for level text, IsBubbleBackground.
 * It then fits the outline with BuildQuad and solves the mapping through
 * TryComputeHomographyCoarse, SolveHomography, FillRows and SolveLinear. FindBestShift is a
 * separate entry point that estimates how far a region moved between two frames by comparing
 * sampled luma. No state is shared; each call works only on its arguments.
 */
using System;
using System.Collections.Generic;
using App.Media;
using PS5Translator.Core.Abstractions;
using Support;

namespace ScreenTranslation;

/// <summary>
/// Locates a column of dialogue lines in OCR output and estimates the bubble outline around it.
/// </summary>
public static class BubbleLayout
{
    /// <summary>Maps a <paramref name="width"/> × <paramref name="height"/> rectangle onto the given quad.</summary>
    public static bool TryComputeHomographyCoarse(
        double width, double height,
        double x0, double y0,
        double x1, double y1,
        double x2, double y2,
        double x3, double y3,
        out Homography homography)
        => SolveHomography(
            0d, 0d, width, 0d, width, height, 0d, height,
            x0, y0, x1, y1, x2, y2, x3, y3,
            out homography);

    /// <summary>Solves the eight-parameter projective transform between two sets of four corners.</summary>
    public static bool SolveHomography(
        double sx0, double sy0,
        double sx1, double sy1,
        double sx2, double sy2,
        double sx3, double sy3,
        double dx0, double dy0,
        double dx1, double dy1,
        double dx2, double dy2,
        double dx3, double dy3,
        out Homography homography)
    {
        // Eight unknowns h0..h7 with two equations per corner pair; each row holds eight
        // coefficients plus the right-hand side in column 8.
        var system = new double[8, 9];
        // Source corner k must pair with destination corner k, so reordering pairs yields a
        // different, mirrored or rotated, transform.
        FillRows(system, 0, sx0, sy0, dx0, dy0);
        FillRows(system, 2, sx1, sy1, dx1, dy1);
        FillRows(system, 4, sx2, sy2, dx2, dy2);
        FillRows(system, 6, sx3, sy3, dx3, dy3);

        // SolveLinear fails when the matrix is near singular, for example when two corners
        // coincide or three are collinear.
        if (!SolveLinear(system, out double[] h))
        {
            // The out value is still assigned on failure so callers always get a defined matrix;
            // the false return is what signals the problem.
            homography = Homography.Identity;
            return false;
        }

        // The last matrix entry is fixed at 1, which is what reduces the 3×3 matrix to the eight
        // unknowns solved above.
        homography = new Homography(h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1d);
        return true;
    }

    /// <summary>Builds the text region for the best dialogue column, or the default value when none fits.</summary>
    public static ScreenDetection BuildTextRegion(IReadOnlyList<OcrLine> lines, ReadOnlySpan<byte> frame, int width, int height, int stride)
    {
        // SelectColumnLines also needs at least four lines, so fewer can never produce a column;
        // frames under 64 pixels on either side are rejected outright.
        if (lines.Count < 4 || width < 64 || height < 64)
            return default;

        // The returned indices are sorted top to bottom by Bounds.Y, which the gap checks and
        // title search rely on.
        List<int> indices = SelectColumnLines(lines, width, height);
        if (indices.Count < 4)
            return default;

        // Rejects layouts where other text sits beside the column or where the lines look like a
        // menu or list.
        if (IsMultiColumn(lines, indices, width, height) || IsMenuLike(lines, indices, width, height))
            return default;

        // Min starts at 1 and max at 0 so the first rectangle in the normalized 0..1 space always
        // replaces them.
        double minX = 1d;
        double maxX = 0d;
        double minY = 1d;
        double maxY = 0d;
        double angleSum = 0d;
        int angleCount = 0;
        foreach (int index in indices)
        {
            OcrLine line = lines[index];
            // Lines without an OCR quad fall back to a quad built from their axis-aligned pixel
            // bounds; such lines count toward the extent but not toward the angle.
            NormalizedQuad lineQuad = line.Quad ?? NormalizedQuad.FromPixelRect(line.Bounds, width, height);
            NormalizedRect rect = lineQuad.ToBoundingRect();
            if (rect.X < minX) minX = rect.X;
            if (rect.X + rect.Width > maxX) maxX = rect.X + rect.Width;
            if (rect.Y < minY) minY = rect.Y;
            if (rect.Y + rect.Height > maxY) maxY = rect.Y + rect.Height;
            if (line.Quad.HasValue)
            {
                // Only real quads contribute, because quads built from pixel rectangles are level
                // and would pull the average toward zero.
                angleSum += lineQuad.BaselineAngleDegrees();
                angleCount++;
            }
        }

        double regionWidth = maxX - minX;
        double regionHeight = maxY - minY;
        // The region must span 9% to 42% of frame width; for example, lines from x 0.30 to 0.55
        // give 0.25 and pass.
        if (regionWidth < 0.09 || regionWidth > 0.42)
            return default;
        // Height must be at least 22% of the frame and at least 1.1 times the width in normalized
        // units; for a width of 0.25 the height must reach 0.275. Math.Max guards the division.
        if (regionHeight < 0.22 || regionHeight / Math.Max(0.01, regionWidth) < 1.1)
            return default;

        // Mean baseline angle in degrees over lines that have quads, or zero when none do.
        double angle = angleCount > 0 ? angleSum / angleCount : 0d;
        // Tilted text (mean angle at least 0.9°) is accepted without a background check; level
        // text must sit on flat bright or dark pixels.
        if (Math.Abs(angle) < 0.9 && !IsBubbleBackground(frame, width, height, stride, minX, minY, regionWidth, regionHeight))
            return default;

        NormalizedQuad quad = BuildQuad(lines, indices, width, height, angle);
        if (!quad.IsValid)
            return default;

        // Edge lengths are measured in pixels by scaling normalized deltas by frame size, so a
        // non-square frame keeps true proportions. The top edge runs from corner 0 to 1, the
        // bottom from 3 to 2, the left from 0 to 3 and the right from 1 to 2.
        double topLength = Length((quad.X1 - quad.X0) * width, (quad.Y1 - quad.Y0) * height);
        double bottomLength = Length((quad.X2 - quad.X3) * width, (quad.Y2 - quad.Y3) * height);
        double leftLength = Length((quad.X3 - quad.X0) * width, (quad.Y3 - quad.Y0) * height);
        double rightLength = Length((quad.X2 - quad.X1) * width, (quad.Y2 - quad.Y1) * height);
        // Bubble size is the mean of opposite edges, clamped to 160–1200 px wide and 200–1400 px
        // tall; for example, top 300 and bottom 320 give a width of 310.
        double bubbleWidth = Math.Clamp((topLength + bottomLength) * 0.5, 160d, 1200d);
        double bubbleHeight = Math.Clamp((leftLength + rightLength) * 0.5, 200d, 1400d);

        // The title search looks only at the first three lines of the sorted column.
        string? title = DetectTitle(lines, indices, minX, maxX, minY, regionHeight);

        // The mapping sends the rectangle (0,0)–(bubbleWidth,bubbleHeight) to the normalized quad,
        // so its output is in 0..1 frame units, not pixels.
        if (!TryComputeHomographyCoarse(
                bubbleWidth, bubbleHeight,
                quad.X0, quad.Y0, quad.X1, quad.Y1, quad.X2, quad.Y2, quad.X3, quad.Y3,
                out Homography homography))
            return default;

        // The indices are returned so callers know which OCR lines belong to the bubble.
        return new ScreenDetection(true, quad, bubbleWidth, bubbleHeight, homography, title, indices);
    }

    /// <summary>
    /// Finds the shift (normalized to the frame size) that best aligns the region of
    /// <paramref name="previous"/> with <paramref name="current"/>; (0, 0) when no clear improvement.
    /// </summary>
    public static (double, double) FindBestShift(
        ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current,
        int width, int height, int stride,
        NormalizedQuad region, int radius = 5)
    {
        // Without both frames there is nothing to compare, so no motion is reported.
        if (previous.IsEmpty || current.IsEmpty)
            return (0d, 0d);
        if (width < 64 || height < 64)
            return (0d, 0d);

        // A stride of zero or less falls back to tightly packed rows of 4 bytes per pixel.
        int rowStride = stride > 0 ? stride : width * 4;
        NormalizedRect rect = region.ToBoundingRect();
        // The window is clamped so that samples shifted by up to ±radius stay inside the frame.
        // For width 1920 and radius 5, left lies in 6..1907 and right lies in left+8..1913.
        // Math.Max keeps the clamp range valid on small frames.
        int left = Math.Clamp((int)Math.Round(rect.X * width), radius + 1, Math.Max(radius + 1, width - radius - 8));
        int right = Math.Clamp((int)Math.Round((rect.X + rect.Width) * width), left + 8, width - radius - 2);
        int top = Math.Clamp((int)Math.Round(rect.Y * height), radius + 1, Math.Max(radius + 1, height - radius - 8));
        int bottom = Math.Clamp((int)Math.Round((rect.Y + rect.Height) * height), top + 8, height - radius - 2);
        // Sampling uses about ten points per axis, at least 4 px apart, to keep each of the many
        // comparisons cheap.
        int stepX = Math.Max(4, (right - left) / 10);
        int stepY = Math.Max(4, (bottom - top) / 10);

        // The baseline is the difference at zero shift; a candidate must beat it to be chosen.
        long baseline = SumLumaDifference(previous, current, rowStride, left, top, right, bottom, stepX, stepY, 0, 0);
        long best = baseline;
        int bestDx = 0;
        int bestDy = 0;

        // The coarse pass steps by 2 from -radius; for radius 5 this gives -5, -3, -1, 1, 3, 5 per
        // axis, or 36 candidates. The (0,0) skip only matters when the radius is even.
        for (int dy = -radius; dy <= radius; dy += 2)
        {
            for (int dx = -radius; dx <= radius; dx += 2)
            {
                if (dx == 0 && dy == 0)
                    continue;
                long diff = SumLumaDifference(previous, current, rowStride, left, top, right, bottom, stepX, stepY, dx, dy);
                if (diff < best)
                {
                    best = diff;
                    bestDx = dx;
                    bestDy = dy;
                }
            }
        }

        // The refine pass tests the 3×3 neighbourhood of the coarse winner, clipped to ±radius,
        // and so covers the offsets the coarse step skipped. If no coarse candidate won, it
        // searches around zero.
        int coarseDx = bestDx;
        int coarseDy = bestDy;
        for (int dy = Math.Max(-radius, coarseDy - 1); dy <= Math.Min(radius, coarseDy + 1); dy++)
        {
            for (int dx = Math.Max(-radius, coarseDx - 1); dx <= Math.Min(radius, coarseDx + 1); dx++)
            {
                long diff = SumLumaDifference(previous, current, rowStride, left, top, right, bottom, stepX, stepY, dx, dy);
                if (diff < best)
                {
                    best = diff;
                    bestDx = dx;
                    bestDy = dy;
                }
            }
        }

        // The unshifted alignment was best, so no movement is reported.
        if (bestDx == 0 && bestDy == 0)
            return (0d, 0d);
        // The best candidate must be at least 12% below the baseline; for a baseline of 1000 it
        // must be under 880, otherwise the shift is treated as noise.
        if (best * 100L >= baseline * 88L)
            return (0d, 0d);

        // A sample at previous (col,row) is matched with current (col+dx,row+dy), so a positive dx
        // or dy means the content moved right or down. The pixel offsets are returned as fractions
        // of the frame size.
        return ((double)bestDx / width, (double)bestDy / height);
    }

    // ── Column selection ──────────────────────────────────────────────────────

    private static List<int> SelectColumnLines(IReadOnlyList<OcrLine> lines, int width, int height)
    {
        // Each line is tried as an anchor for a column window, and every run of four or more lines
        // inside it is scored. The highest-scoring run is returned, or an empty list if none
        // qualifies.
        var best = new List<int>();
        double bestScore = 0d;

        for (int anchor = 0; anchor < lines.Count; anchor++)
        {
            PixelRect anchorBounds = lines[anchor].Bounds;
            double anchorLeft = (double)anchorBounds.X / width;
            // Lines wider than 34% of the frame cannot anchor a column.
            if ((double)(anchorBounds.X + anchorBounds.Width) / width - anchorLeft > 0.34)
                continue;

            // The window runs from 4% left of the anchor's left edge to 30% right of it; an anchor
            // at 0.40 gives 0.36..0.70.
            double columnLeft = Math.Max(0d, anchorLeft - 0.04);
            double columnRight = Math.Min(1d, anchorLeft + 0.3);

            var column = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                PixelRect bounds = lines[i].Bounds;
                // Lines whose top edge falls in the top 4% or below 94% of the frame are excluded.
                double top = (double)bounds.Y / height;
                if (top < 0.04 || top > 0.94)
                    continue;
                // Lines tilted more than 32° are excluded; lines without a quad count as level.
                if (lines[i].Quad is NormalizedQuad lineQuad && Math.Abs(lineQuad.BaselineAngleDegrees()) > 32d)
                    continue;

                double left = (double)bounds.X / width;
                double right = (double)(bounds.X + bounds.Width) / width;
                // The whole line must fit inside the window, not just overlap it.
                if (right - left <= 0.34 && left >= columnLeft && right <= columnRight)
                    column.Add(i);
            }

            if (column.Count < 4)
                continue;

            // Sorting by top edge lets consecutive gaps be measured below and keeps the output
            // ordered top to bottom.
            column.Sort((a, b) => lines[a].Bounds.Y.CompareTo(lines[b].Bounds.Y));

            int start = 0;
            // A vertical gap over 42% of frame height splits the column into separate runs that
            // are scored independently.
            double maxGap = height * 0.42;
            // The loop runs up to end == Count so that the last run is closed and scored as well.
            for (int end = 1; end <= column.Count; end++)
            {
                bool split = end == column.Count;
                if (!split)
                {
                    PixelRect previous = lines[column[end - 1]].Bounds;
                    PixelRect next = lines[column[end]].Bounds;
                    if (next.Y - (previous.Y + previous.Height) > maxGap)
                        split = true;
                }

                if (!split)
                    continue;

                int count = end - start;
                if (count >= 4)
                {
                    int chars = 0;
                    for (int k = start; k < end; k++)
                        chars += lines[column[k]].Text.Length;

                    PixelRect last = lines[column[end - 1]].Bounds;
                    PixelRect first = lines[column[start]].Bounds;
                    double span = (double)(last.Y + last.Height - first.Y) / height;
                    // The score is 12 per line, plus 0.4 per character up to 300 characters (at
                    // most 120), plus 25 when the run spans 25%–85% of frame height. For example,
                    // 6 lines with 180 characters spanning 0.4 score 72 + 72 + 25 = 169.
                    double score = count * 12d + Math.Min(300d, chars) * 0.4 + (span >= 0.25 && span <= 0.85 ? 25d : 0d);
                    // The strict comparison means a tie keeps the earlier run, so the same column
                    // found from a later anchor does not replace it.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        // GetRange returns a new list, so building later columns does not change
                        // the stored best.
                        best = column.GetRange(start, count);
                    }
                }

                start = end;
            }
        }

        return best;
    }

    // ── Quad fitting ──────────────────────────────────────────────────────────

    private static NormalizedQuad BuildQuad(IReadOnlyList<OcrLine> lines, List<int> indices, int width, int height, double angleDegrees)
    {
        // The left edge is fitted as x = slope·y + intercept, with x as a function of y because
        // the edges are near vertical.
        var leftPoints = new List<(double X, double Y)>(indices.Count * 2);
        double maxLineWidth = 0d;
        double minY = 1d;
        double maxY = 0d;

        foreach (int index in indices)
        {
            NormalizedQuad q = lines[index].Quad ?? NormalizedQuad.FromPixelRect(lines[index].Bounds, width, height);
            // Line width is taken from the longer of the quad's top and bottom edges.
            double lineWidth = Math.Max(q.X1 - q.X0, q.X2 - q.X3);
            if (lineWidth > maxLineWidth)
                maxLineWidth = lineWidth;
            minY = Math.Min(minY, Math.Min(Math.Min(q.Y0, q.Y1), Math.Min(q.Y2, q.Y3)));
            maxY = Math.Max(maxY, Math.Max(Math.Max(q.Y0, q.Y1), Math.Max(q.Y2, q.Y3)));
        }

        // The aspect ratio converts a pixel-space slope into normalized units. For 1920×1080 at
        // 5°, -tan(5°)·0.5625 gives an expected slope of about -0.049. The angle is clamped to
        // ±20° first.
        double aspect = (double)height / Math.Max(1, width);
        double expectedSlope = -Math.Tan(Math.Clamp(angleDegrees, -20d, 20d) * (Math.PI / 180d)) * aspect;

        foreach (int index in indices)
        {
            NormalizedQuad q = lines[index].Quad ?? NormalizedQuad.FromPixelRect(lines[index].Bounds, width, height);
            // Only lines at least 55% as wide as the widest line contribute left corners, so short
            // lines do not steer the fitted edge.
            if (Math.Max(q.X1 - q.X0, q.X2 - q.X3) >= maxLineWidth * 0.55)
            {
                leftPoints.Add((q.X0, q.Y0));
                leftPoints.Add((q.X3, q.Y3));
            }
        }

        double leftSlope = expectedSlope;
        // At least two qualifying lines, giving four corner points, are needed before the fitted
        // slope is used.
        if (leftPoints.Count >= 4)
        {
            // A fitted slope within 0.08 of the expected one is used as is. Otherwise it is moved
            // toward the fit by at most 0.05: expected -0.049 and fitted 0.1 give 0.001.
            double fitted = FitLine(leftPoints, 0d, false, false).Slope;
            if (Math.Abs(fitted - expectedSlope) <= 0.08)
                leftSlope = fitted;
            else
                leftSlope = expectedSlope + Math.Clamp(fitted - expectedSlope, -0.05, 0.05);
        }

        // The right edge reuses the left slope, so the two sides stay parallel.
        double rightSlope = leftSlope;
        double leftIntercept = double.MaxValue;
        double rightIntercept = double.MinValue;
        foreach (int index in indices)
        {
            NormalizedQuad q = lines[index].Quad ?? NormalizedQuad.FromPixelRect(lines[index].Bounds, width, height);
            // The left intercept is the minimum over all left corners and the right intercept the
            // maximum over all right corners, so both edges enclose every line under the chosen
            // slope.
            leftIntercept = Math.Min(leftIntercept, q.X0 - leftSlope * q.Y0);
            leftIntercept = Math.Min(leftIntercept, q.X3 - leftSlope * q.Y3);
            rightIntercept = Math.Max(rightIntercept, q.X1 - rightSlope * q.Y1);
            rightIntercept = Math.Max(rightIntercept, q.X2 - rightSlope * q.Y2);
        }

        // Crossed edges fall back to vertical sides at the pixel-bound extremes of the lines.
        if (leftIntercept > rightIntercept)
        {
            leftIntercept = MinLeft(lines, indices, width);
            rightIntercept = MaxRight(lines, indices, width);
            leftSlope = 0d;
            rightSlope = 0d;
        }

        // Vertical padding is 3.5% of the text height, clamped to 0.01..0.026; horizontal padding
        // is 6.5% of the widest line, clamped to 0.008..0.02.
        double padY = Math.Clamp((maxY - minY) * 0.035, 0.01, 0.026);
        double padX = Math.Clamp(maxLineWidth * 0.065, 0.008, 0.02);
        double top = Math.Clamp(minY - padY, 0d, 0.96);
        // The lower clamp bounds keep at least 0.05 between top and bottom and between the left
        // and right corners on each edge, so the quad cannot collapse.
        double bottom = Math.Clamp(maxY + padY, top + 0.05, 1d);
        double x0 = Math.Clamp(leftSlope * top + leftIntercept - padX, 0d, 0.95);
        double x1 = Math.Clamp(rightSlope * top + rightIntercept + padX, x0 + 0.05, 1d);
        double x2 = Math.Clamp(rightSlope * bottom + rightIntercept + padX, 0.05, 1d);
        double x3 = Math.Clamp(leftSlope * bottom + leftIntercept - padX, 0d, x2 - 0.05);

        double topAngleSum = 0d;
        double bottomAngleSum = 0d;
        int topCount = 0;
        int bottomCount = 0;
        // A floor of 0.05 avoids dividing by a tiny text span.
        double span = Math.Max(0.05, maxY - minY);
        foreach (int index in indices)
        {
            if (lines[index].Quad is not NormalizedQuad q)
                continue;
            double angle = q.BaselineAngleDegrees();
            // Lines tilted beyond 22° are left out of the edge angles.
            if (Math.Abs(angle) > 22d)
                continue;

            // The line's centre (the mean of corners 0 and 2) is measured as a fraction of the
            // text span. Lines in the top 42% set the top edge angle and lines in the bottom 42%
            // set the bottom; lines in the middle band set neither.
            double relative = ((q.Y0 + q.Y2) * 0.5 - minY) / span;
            if (relative <= 0.42)
            {
                topAngleSum += angle;
                topCount++;
            }
            if (relative >= 0.58)
            {
                bottomAngleSum += angle;
                bottomCount++;
            }
        }

        // An edge with no contributing lines uses the overall mean angle.
        double topAngle = topCount > 0 ? topAngleSum / topCount : angleDegrees;
        double bottomAngle = bottomCount > 0 ? bottomAngleSum / bottomCount : angleDegrees;
        double topTan = Math.Tan(Math.Clamp(topAngle, -18d, 18d) * (Math.PI / 180d));
        double bottomTan = Math.Tan(Math.Clamp(bottomAngle, -18d, 18d) * (Math.PI / 180d));
        // Each horizontal edge is rotated about its midpoint by raising one end and lowering the
        // other by half its width times the tangent. For a width of 0.2 at 5° the shift is about
        // 0.0087.
        double topShift = (x1 - x0) * topTan * 0.5;
        double bottomShift = (x2 - x3) * bottomTan * 0.5;

        // Corners are ordered top-left, top-right, bottom-right, bottom-left, matching the
        // rectangle corners that TryComputeHomographyCoarse maps to them.
        return new NormalizedQuad(
            (float)x0,
            (float)Math.Clamp(top - topShift, 0d, 1d),
            (float)x1,
            (float)Math.Clamp(top + topShift, 0d, 1d),
            (float)x2,
            (float)Math.Clamp(bottom + bottomShift, 0d, 1d),
            (float)x3,
            (float)Math.Clamp(bottom - bottomShift, 0d, 1d));
    }

    /// <summary>Robust x = slope·y + intercept fit using median pairwise slopes.</summary>
    private static (double Slope, double Intercept) FitLine(List<(double X, double Y)> points, double fallbackIntercept, bool useMinimum = false, bool useMaximum = false)
    {
        // With fewer than two points no slope can be formed, so a vertical line at the fallback
        // intercept is returned.
        if (points.Count < 2)
            return (0d, fallbackIntercept);

        var slopes = new List<double>();
        for (int i = 0; i < points.Count; i++)
        {
            for (int j = i + 1; j < points.Count; j++)
            {
                double dy = points[j].Y - points[i].Y;
                // Pairs less than 0.03 apart vertically are skipped because their slope would be
                // unstable.
                if (Math.Abs(dy) < 0.03)
                    continue;
                double slope = (points[j].X - points[i].X) / dy;
                // Slopes above 0.35 in magnitude are discarded as outliers.
                if (Math.Abs(slope) <= 0.35)
                    slopes.Add(slope);
            }
        }

        double bestSlope = 0d;
        if (slopes.Count > 0)
        {
            slopes.Sort();
            // This takes the upper median: with four sorted slopes it picks index 2.
            bestSlope = slopes[slopes.Count >> 1];
        }

        // Each point's intercept is computed under the chosen slope. The median is returned by
        // default, or the minimum or maximum when a flag is set.
        var intercepts = new List<double>(points.Count);
        foreach (var point in points)
            intercepts.Add(point.X - bestSlope * point.Y);
        intercepts.Sort();

        // useMinimum wins if both flags are set.
        if (useMinimum)
            return (bestSlope, intercepts[0]);
        if (useMaximum)
            return (bestSlope, intercepts[intercepts.Count - 1]);
        return (bestSlope, intercepts[intercepts.Count >> 1]);
    }

    // ── Layout rejection ──────────────────────────────────────────────────────

    private static bool IsMultiColumn(IReadOnlyList<OcrLine> lines, List<int> indices, int width, int height)
    {
        // Two signs are checked: selected lines that have an unselected line beside them on the
        // same row, and a widely spaced column inside a broad spread of text.
        var selected = new HashSet<int>(indices);
        int sideBySide = 0;
        int outside = 0;
        double minLeft = 1d;
        double maxRight = 0d;

        for (int i = 0; i < lines.Count; i++)
        {
            PixelRect bounds = lines[i].Bounds;
            double left = (double)bounds.X / width;
            double right = (double)(bounds.X + bounds.Width) / width;
            if (left < minLeft) minLeft = left;
            if (right > maxRight) maxRight = right;
            // The horizontal extent covers every OCR line, and outside counts the lines not in the
            // column.
            if (!selected.Contains(i))
                outside++;
        }

        foreach (int index in indices)
        {
            PixelRect bounds = lines[index].Bounds;
            int middle = bounds.Y + (bounds.Height >> 1);
            for (int j = 0; j < lines.Count; j++)
            {
                if (selected.Contains(j))
                    continue;
                PixelRect other = lines[j].Bounds;
                // Lines share a row when their centres differ by at most 85% of the taller height
                // and the other line starts more than 16 px right of the selected line's right
                // edge. Each selected line counts at most once because of the break.
                if (Math.Abs(other.Y + (other.Height >> 1) - middle) <= Math.Max(bounds.Height, other.Height) * 0.85
                    && other.X > bounds.X + bounds.Width + 16)
                {
                    sideBySide++;
                    break;
                }
            }
        }

        // Two or more selected lines with a neighbour on their row mark the layout as
        // multi-column.
        if (sideBySide >= 2)
            return true;

        double angleSum = 0d;
        int angleCount = 0;
        for (int k = 0; k < indices.Count; k++)
        {
            if (lines[indices[k]].Quad is NormalizedQuad quad)
            {
                angleSum += Math.Abs(quad.BaselineAngleDegrees());
                angleCount++;
            }
        }

        // This second test applies only to a non-tilted column (mean |angle| below 3.5° over at
        // least three quads), with at least 8 other lines and all text spanning at least 62% of
        // the width.
        if (!(angleCount >= 3 && angleSum / angleCount >= 3.5) && outside >= 8 && maxRight - minLeft >= 0.62)
        {
            var gaps = new List<double>(indices.Count);
            for (int k = 1; k < indices.Count; k++)
            {
                PixelRect previous = lines[indices[k - 1]].Bounds;
                PixelRect next = lines[indices[k]].Bounds;
                int lineHeight = Math.Max(10, previous.Height);
                // The gap is measured in units of the previous line's height (at least 10 px);
                // overlaps beyond -0.2 line heights are ignored.
                double gap = (double)(next.Y - (previous.Y + previous.Height)) / lineHeight;
                if (gap >= -0.2)
                    gaps.Add(gap);
            }

            if (gaps.Count >= 3)
            {
                gaps.Sort();
                // A median gap of at least 1.15 line heights counts as multi-column.
                if (gaps[gaps.Count >> 1] >= 1.15)
                    return true;
            }
        }

        return false;
    }

    private static bool IsMenuLike(IReadOnlyList<OcrLine> lines, List<int> indices, int width, int height)
    {
        // The header test counts short labels (2–20 trimmed characters) in the top 18% of the
        // frame, over all OCR lines.
        int headerCount = 0;
        double headerLeft = 1d;
        double headerRight = 0d;
        for (int i = 0; i < lines.Count; i++)
        {
            PixelRect bounds = lines[i].Bounds;
            if (bounds.Y >= height * 0.18)
                continue;
            int length = lines[i].Text.Trim().Length;
            if (length < 2 || length > 20)
                continue;

            double left = (double)bounds.X / width;
            if (left < headerLeft)
                headerLeft = left;
            double right = (double)(bounds.X + bounds.Width) / width;
            if (right > headerRight)
                headerRight = right;
            headerCount++;
        }

        // Four or more such labels spanning at least 34% of the width are treated as a menu header
        // row.
        if (headerCount >= 4 && headerRight - headerLeft >= 0.34)
            return true;

        int upperCaseLines = 0;
        int translatableLines = 0;
        int letterTotal = 0;
        int lowerTotal = 0;
        int keywordLines = 0;
        for (int i = 0; i < indices.Count; i++)
        {
            string text = lines[indices[i]].Text.Trim();
            // A line counts as a keyword line when it contains or equals one of the strings from
            // HashHelper.LookupString; matching ignores case.
            if (text.Contains(HashHelper.LookupString(3802, 99260, 3, -545902999), StringComparison.OrdinalIgnoreCase)
                || text.Contains(HashHelper.LookupString(3804, 99276, 3, -923439459), StringComparison.OrdinalIgnoreCase)
                || text.Equals(HashHelper.LookupString(3805, 99279, 6, -110049101), StringComparison.OrdinalIgnoreCase)
                || text.Contains(HashHelper.LookupString(3803, 99263, 13, -1283854485), StringComparison.OrdinalIgnoreCase))
                keywordLines++;

            // Counts lines that ScreenTextTranslator.TryTranslate accepts.
            if (ScreenTextTranslator.TryTranslate(text, out _))
                translatableLines++;

            int letters = 0;
            int upper = 0;
            int lower = 0;
            foreach (char c in text)
            {
                if (!char.IsLetter(c))
                    continue;
                letters++;
                if (char.IsUpper(c))
                    upper++;
                else
                    lower++;
            }

            // A line is uppercase when it has at least 2 letters and at least 80% of them are
            // uppercase (upper·5 ≥ letters·4). Letters without case fail char.IsUpper and are
            // counted as lower.
            if (letters >= 2 && upper * 5 >= letters * 4)
                upperCaseLines++;

            // The first column line is left out of the letter totals.
            if (i >= 1)
            {
                letterTotal += letters;
                lowerTotal += lower;
            }
        }

        // Any one test rejects the column. The tests are: two keyword lines in a column of at most
        // 6; 45% uppercase lines; 35% translatable lines; or under 45% lowercase among at least 12
        // letters. For example, 3 translatable lines out of 8 give 300 ≥ 280 and reject.
        if (keywordLines >= 2 && indices.Count <= 6)
            return true;
        if (upperCaseLines * 100 >= indices.Count * 45)
            return true;
        if (translatableLines * 100 >= indices.Count * 35)
            return true;
        if (letterTotal >= 12 && lowerTotal * 100 < letterTotal * 45)
            return true;

        double angleSum = 0d;
        int angleCount = 0;
        foreach (int index in indices)
        {
            if (lines[index].Quad is NormalizedQuad quad)
            {
                angleSum += Math.Abs(quad.BaselineAngleDegrees());
                angleCount++;
            }
        }

        // Uses the same tilt rule as IsMultiColumn.
        bool tilted = angleCount >= 3 && angleSum / angleCount >= 3.5;
        if (indices.Count >= 4 && !tilted)
        {
            var gaps = new List<double>(indices.Count - 1);
            for (int k = 1; k < indices.Count; k++)
            {
                PixelRect previous = lines[indices[k - 1]].Bounds;
                PixelRect next = lines[indices[k]].Bounds;
                // Here the gap is measured against the smaller of the two heights, which is
                // stricter than in IsMultiColumn.
                int lineHeight = Math.Max(10, Math.Min(previous.Height, next.Height));
                double gap = (double)(next.Y - (previous.Y + previous.Height)) / lineHeight;
                if (gap >= -0.2)
                    gaps.Add(gap);
            }

            if (gaps.Count >= 3)
            {
                gaps.Sort();
                // Index Count/4 is the lower quartile; if even the tighter gaps reach 0.95 line
                // heights, the lines are spaced like a list. With 4 gaps this reads index 1.
                if (gaps[gaps.Count / 4] >= 0.95)
                    return true;
            }
        }

        return false;
    }

    private static string? DetectTitle(IReadOnlyList<OcrLine> lines, List<int> indices, double minX, double maxX, double minY, double regionHeight)
    {
        // Checks up to the first three lines top to bottom; the first that passes every test
        // becomes the title.
        for (int i = 0; i < Math.Min(3, indices.Count); i++)
        {
            string text = lines[indices[i]].Text.Trim();
            // A title must be 2–28 characters, at most three words and contain no period, and it
            // must not equal any of the strings fetched from HashHelper.LookupString.
            if (text.Length < 2 || text.Length > 28)
                continue;
            if (text.Equals(HashHelper.LookupString(3808, 99302, 11, -263163907), StringComparison.OrdinalIgnoreCase))
                continue;
            if (text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
                continue;
            if (text.Contains('.', StringComparison.Ordinal))
                continue;
            if (text.Equals(HashHelper.LookupString(3806, 99285, 8, -1351342949), StringComparison.OrdinalIgnoreCase))
                continue;
            if (text.Equals(HashHelper.LookupString(3807, 99293, 9, -1732190059), StringComparison.OrdinalIgnoreCase))
                continue;

            // Leading angle brackets, arrows and spaces are stripped, and at least 2 characters
            // must remain.
            string title = text.TrimStart('<', '‹', '←', ' ');
            if (title.Length >= 2)
                return title;
        }

        return null;
    }

    /// <summary>True when the sampled region is mostly flat white or flat black, as a dialogue bubble is.</summary>
    private static bool IsBubbleBackground(ReadOnlySpan<byte> frame, int width, int height, int stride, double x, double y, double regionWidth, double regionHeight)
    {
        if (frame.IsEmpty)
            return false;

        int rowStride = stride > 0 ? stride : width * 4;
        // The region is converted to pixels and clamped inside the frame, with right and bottom at
        // least one pixel past left and top.
        int left = Math.Clamp((int)(x * width), 0, width - 1);
        int right = Math.Clamp((int)((x + regionWidth) * width), left + 1, width - 1);
        int top = Math.Clamp((int)(y * height), 0, height - 1);
        int bottom = Math.Clamp((int)((y + regionHeight) * height), top + 1, height - 1);
        // This gives a grid of roughly 19 rows by 15 columns, with steps of at least 4 px.
        int stepY = Math.Max(4, (bottom - top) / 18);
        int stepX = Math.Max(4, (right - left) / 14);

        int bright = 0;
        int dark = 0;
        int total = 0;
        for (int row = top; row <= bottom; row += stepY)
        {
            int rowOffset = row * rowStride;
            for (int col = left; col <= right; col += stepX)
            {
                // Pixels are 4 bytes each, and the first three bytes are read as blue, green and
                // red.
                int offset = rowOffset + (col << 2);
                // Samples that would fall past the buffer are skipped and not counted in total.
                if (offset + 2 >= frame.Length)
                    continue;

                int b = frame[offset];
                int g = frame[offset + 1];
                int r = frame[offset + 2];
                // The integer weights 77, 150 and 29 sum to 256, so the shift by 8 gives roughly
                // 0.30R + 0.59G + 0.11B.
                int luma = (77 * r + 150 * g + 29 * b) >> 8;
                // Only near-grey pixels, with a channel spread of at most 38, can count as bright
                // (luma ≥ 195) or dark (≤ 52); coloured samples count only toward total.
                if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 38)
                {
                    if (luma >= 195)
                        bright++;
                    else if (luma <= 52)
                        dark++;
                }
                total++;
            }
        }

        if (total <= 0)
            return false;
        // Bright needs at least 42% of samples and dark at least 55%; with 200 samples, 84 bright
        // ones suffice.
        if ((double)bright / total >= 0.42)
            return true;
        return (double)dark / total >= 0.55;
    }

    // ── Frame comparison ──────────────────────────────────────────────────────

    private static long SumLumaDifference(
        ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current, int stride,
        int left, int top, int right, int bottom,
        int stepX, int stepY, int dx, int dy)
    {
        // Sums absolute luma differences between previous at (col,row) and current at
        // (col+dx,row+dy) over the sampled grid; a lower sum means a better alignment.
        long sum = 0L;
        for (int row = top; row <= bottom; row += stepY)
        {
            int previousRow = row * stride;
            int currentRow = (row + dy) * stride;
            for (int col = left; col <= right; col += stepX)
            {
                int a = previousRow + (col << 2);
                int b = currentRow + ((col + dx) << 2);
                // Samples past the end of either buffer add nothing to the sum.
                if (a + 2 < previous.Length && b + 2 < current.Length)
                {
                    int lumaA = (77 * previous[a + 2] + 150 * previous[a + 1] + 29 * previous[a]) >> 8;
                    int lumaB = (77 * current[b + 2] + 150 * current[b + 1] + 29 * current[b]) >> 8;
                    sum += Math.Abs(lumaA - lumaB);
                }
            }
        }
        return sum;
    }

    // ── Linear algebra ────────────────────────────────────────────────────────

    private static void FillRows(double[,] system, int row, double x, double y, double u, double v)
    {
        // Multiplying u = (h0x + h1y + h2)/(h6x + h7y + 1) out gives h0x + h1y + h2 - h6xu - h7yu
        // = u, which is this row.
        system[row, 0] = x;
        system[row, 1] = y;
        system[row, 2] = 1d;
        system[row, 3] = 0d;
        system[row, 4] = 0d;
        system[row, 5] = 0d;
        system[row, 6] = -x * u;
        system[row, 7] = -y * u;
        system[row, 8] = u;

        // The second row is the same equation for v, using h3..h5 in the numerator.
        int next = row + 1;
        system[next, 0] = 0d;
        system[next, 1] = 0d;
        system[next, 2] = 0d;
        system[next, 3] = x;
        system[next, 4] = y;
        system[next, 5] = 1d;
        system[next, 6] = -x * v;
        system[next, 7] = -y * v;
        system[next, 8] = v;
    }

    /// <summary>Gauss-Jordan elimination with partial pivoting on an 8×9 augmented matrix.</summary>
    private static bool SolveLinear(double[,] system, out double[] solution)
    {
        solution = new double[8];
        for (int col = 0; col < 8; col++)
        {
            // Partial pivoting picks the row at or below the diagonal with the largest magnitude
            // in this column, which limits rounding error.
            int pivot = col;
            double pivotAbs = Math.Abs(system[col, col]);
            for (int row = col + 1; row < 8; row++)
            {
                double value = Math.Abs(system[row, col]);
                if (value > pivotAbs)
                {
                    pivotAbs = value;
                    pivot = row;
                }
            }

            // A pivot under 1e-12 is treated as singular, and no solution is returned.
            if (pivotAbs < 1e-12)
                return false;

            if (pivot != col)
            {
                // The swap starts at col because the entries to its left are already zero in both
                // rows.
                for (int k = col; k <= 8; k++)
                {
                    double swap = system[col, k];
                    system[col, k] = system[pivot, k];
                    system[pivot, k] = swap;
                }
            }

            // The pivot row is divided through so the pivot becomes 1.
            double divisor = system[col, col];
            for (int k = col; k <= 8; k++)
                system[col, k] /= divisor;

            // Elimination clears this column in every other row, above and below, which leaves the
            // identity on the left and the solution in column 8.
            for (int row = 0; row < 8; row++)
            {
                if (row == col)
                    continue;
                double factor = system[row, col];
                if (Math.Abs(factor) < 1e-15)
                    continue;
                for (int k = col; k <= 8; k++)
                    system[row, k] -= factor * system[col, k];
            }
        }

        for (int i = 0; i < 8; i++)
        {
            // Any NaN or infinite result rejects the whole solution.
            if (!double.IsFinite(system[i, 8]))
                return false;
            solution[i] = system[i, 8];
        }
        return true;
    }

    // ── Small helpers ─────────────────────────────────────────────────────────

    private static double MinLeft(IReadOnlyList<OcrLine> lines, List<int> indices, int width)
    {
        // With an empty index list this returns 1, and MaxRight returns 0; both read pixel bounds,
        // not quads.
        double min = 1d;
        foreach (int index in indices)
        {
            double left = (double)lines[index].Bounds.X / width;
            if (left < min)
                min = left;
        }
        return min;
    }

    private static double MaxRight(IReadOnlyList<OcrLine> lines, List<int> indices, int width)
    {
        double max = 0d;
        foreach (int index in indices)
        {
            PixelRect bounds = lines[index].Bounds;
            double right = (double)(bounds.X + bounds.Width) / width;
            if (right > max)
                max = right;
        }
        return max;
    }

    /// <summary>
    /// Euclidean length of the vector (x, y).
    /// </summary>
    private static double Length(double x, double y)
        => Math.Sqrt(x * x + y * y);
}
