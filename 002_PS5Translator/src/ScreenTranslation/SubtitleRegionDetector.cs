using PS5Translator.Core.Abstractions;

namespace ScreenTranslation;

/// <summary>
/// Finds a screen (a bright, nearly rectangular area such as a phone or monitor, or a sheet of
/// paper) in a BGRA frame and gives its four corners as a normalized quad (0 top-left, 1
/// top-right, 2 bottom-right, 3 bottom-left). Also warps the quad to an upright buffer and
/// fingerprints its content (60 cells of 64-bit average hashes) so callers can tell when it moves
/// or changes.
/// </summary>
public sealed class SubtitleRegionDetector
{
    public const int SignatureCells = 60;
    private const int SignatureColumns = 10;
    private const int SignatureRows = 6;
    private const int GridWidth = 96;

    private float[] luma = Array.Empty<float>();
    private byte[] mask = Array.Empty<byte>();
    private int[] queue = Array.Empty<int>();

    /// <summary>
    /// Downsamples the frame to a grid about 96 cells wide, marks cells clearly brighter than the
    /// frame's mean, and takes the largest connected bright area. It is a screen when it covers 6%
    /// to 95% of the frame and fills at least 72% of the quad spanned by its extreme corners.
    /// </summary>
    public DetectionResult Detect(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        if (!TryBuildGrid(pixels, width, height, stride, out var gw, out var gh, out var mean))
            return default;

        var threshold = Math.Max(mean + 30f, 110f);
        var component = LargestComponent(gw, gh, threshold, out var count, out var lumaSum);
        if (component < 0)
            return default;

        var areaRatio = (double)count / (gw * gh);
        if (areaRatio < 0.06 || areaRatio > 0.95)
            return default;

        // Extreme corners of the component: top-left has the least x+y, bottom-right the most,
        // top-right the most x-y and bottom-left the least.
        int tl = -1, tr = -1, br = -1, bl = -1;
        for (var i = 0; i < gw * gh; i++)
        {
            if (mask[i] != 2) continue;
            var x = i % gw;
            var y = i / gw;
            if (tl < 0 || x + y < tl % gw + tl / gw) tl = i;
            if (br < 0 || x + y > br % gw + br / gw) br = i;
            if (tr < 0 || x - y > tr % gw - tr / gw) tr = i;
            if (bl < 0 || x - y < bl % gw - bl / gw) bl = i;
        }

        var quad = new NormalizedQuad(
            (float)(tl % gw) / gw, (float)(tl / gw) / gh,
            (float)(tr % gw + 1) / gw, (float)(tr / gw) / gh,
            (float)(br % gw + 1) / gw, (float)(br / gw + 1) / gh,
            (float)(bl % gw) / gw, (float)(bl / gw + 1) / gh);
        if (!quad.IsValid)
            return default;

        var quadArea = QuadArea(quad) * gw * gh;
        var fillRatio = quadArea <= 0 ? 0 : Math.Min(1d, count / quadArea);
        var topWidth = Distance(quad.X0 * width, quad.Y0 * height, quad.X1 * width, quad.Y1 * height);
        var bottomWidth = Distance(quad.X3 * width, quad.Y3 * height, quad.X2 * width, quad.Y2 * height);
        var leftHeight = Distance(quad.X0 * width, quad.Y0 * height, quad.X3 * width, quad.Y3 * height);
        var rightHeight = Distance(quad.X1 * width, quad.Y1 * height, quad.X2 * width, quad.Y2 * height);
        var aspect = (topWidth + bottomWidth) / Math.Max(1d, leftHeight + rightHeight);
        var meanLuma = lumaSum / count;
        return new DetectionResult(fillRatio >= 0.72, quad, areaRatio, aspect, fillRatio, meanLuma);
    }

    /// <summary>
    /// Paper check: the bright, low-colour area of the frame, its bounds, how much of the frame it
    /// covers, how many of its rows carry dark text, and whether a darker gutter splits it into two
    /// pages.
    /// </summary>
    internal SpreadDetectionResult AnalyzeFrame(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        if (!TryBuildGrid(pixels, width, height, stride, out var gw, out var gh, out var mean))
            return default;

        var component = LargestComponent(gw, gh, Math.Max(mean + 15f, 150f), out var count, out var lumaSum);
        if (component < 0)
            return default;

        int minX = gw, minY = gh, maxX = -1, maxY = -1;
        for (var i = 0; i < gw * gh; i++)
        {
            if (mask[i] != 2) continue;
            minX = Math.Min(minX, i % gw); maxX = Math.Max(maxX, i % gw);
            minY = Math.Min(minY, i / gw); maxY = Math.Max(maxY, i / gw);
        }

        var coverage = (double)count / (gw * gh);
        var meanLuma = lumaSum / count;
        // Rows inside the paper with several clearly darker cells hold text.
        var textRows = 0;
        for (var y = minY; y <= maxY; y++)
        {
            var dark = 0;
            for (var x = minX; x <= maxX; x++)
            {
                if (luma[y * gw + x] < meanLuma - 40) dark++;
            }
            if (dark >= 2) textRows++;
        }

        // A two-page spread has a column near the middle darker than the paper on most rows.
        var spread = false;
        var mid = (minX + maxX) / 2;
        for (var x = Math.Max(minX + 1, mid - 2); x <= Math.Min(maxX - 1, mid + 2) && !spread; x++)
        {
            var darkRows = 0;
            for (var y = minY; y <= maxY; y++)
            {
                if (luma[y * gw + x] < meanLuma - 25) darkRows++;
            }
            spread = maxY > minY && darkRows >= (maxY - minY + 1) * 0.6;
        }

        var region = new NormalizedRect((double)minX / gw, (double)minY / gh, (double)(maxX - minX + 1) / gw, (double)(maxY - minY + 1) / gh);
        var detected = coverage >= 0.2 && textRows >= 2;
        return new SpreadDetectionResult(detected, detected && spread, region, coverage, meanLuma, textRows);
    }

    /// <summary>
    /// Warps the quad to an upright targetWidth x targetHeight BGRA buffer (packed rows), bilinear.
    /// The homography maps buffer pixels to normalized frame coordinates.
    /// </summary>
    public static bool WarpFrameToBuffer(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        NormalizedQuad quad,
        int targetWidth,
        int targetHeight,
        ref byte[] buffer,
        out Homography homography)
    {
        homography = Homography.Identity;
        var rowStride = stride > 0 ? stride : width * 4;
        if (width <= 1 || height <= 1 || targetWidth <= 0 || targetHeight <= 0 || !quad.IsValid ||
            pixels.Length < (height - 1) * rowStride + width * 4)
            return false;

        if (!TrySolveHomography(quad, targetWidth, targetHeight, out homography))
            return false;

        var needed = targetWidth * targetHeight * 4;
        if (buffer == null || buffer.Length < needed)
            buffer = new byte[needed];

        for (var v = 0; v < targetHeight; v++)
        {
            for (var u = 0; u < targetWidth; u++)
            {
                var (nx, ny) = homography.Project(u + 0.5, v + 0.5);
                var sx = Math.Clamp(nx * width - 0.5, 0, width - 1);
                var sy = Math.Clamp(ny * height - 0.5, 0, height - 1);
                var x0 = (int)sx;
                var y0 = (int)sy;
                var x1 = Math.Min(width - 1, x0 + 1);
                var y1 = Math.Min(height - 1, y0 + 1);
                var fx = sx - x0;
                var fy = sy - y0;
                var target = (v * targetWidth + u) * 4;
                for (var c = 0; c < 4; c++)
                {
                    var top = pixels[y0 * rowStride + x0 * 4 + c] * (1 - fx) + pixels[y0 * rowStride + x1 * 4 + c] * fx;
                    var bottom = pixels[y1 * rowStride + x0 * 4 + c] * (1 - fx) + pixels[y1 * rowStride + x1 * 4 + c] * fx;
                    buffer[target + c] = (byte)Math.Clamp((int)Math.Round(top * (1 - fy) + bottom * fy), 0, 255);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Fingerprints the quad's content: it is warped to 80 x 48 and each of 10 x 6 cells gets a
    /// 64-bit average hash (8 x 8 lumas against their mean). featureCount is the number of cells
    /// with texture. The two insets (fractions of the quad, 0 for none) shrink the sampled area.
    /// </summary>
    public static bool TryComputeSignature(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        NormalizedQuad quad,
        ulong[] hashes,
        out int featureCount,
        double insetX,
        double insetY)
    {
        featureCount = 0;
        if (hashes == null || hashes.Length < SignatureCells)
            return false;

        var sampled = Inset(quad, Math.Clamp(insetX, 0, 0.45), Math.Clamp(insetY, 0, 0.45));
        const int cellSize = 8;
        var warpWidth = SignatureColumns * cellSize;
        var warpHeight = SignatureRows * cellSize;
        var warped = Array.Empty<byte>();
        if (!WarpFrameToBuffer(pixels, width, height, stride, sampled, warpWidth, warpHeight, ref warped, out _))
            return false;

        Span<int> cell = stackalloc int[cellSize * cellSize];
        for (var row = 0; row < SignatureRows; row++)
        {
            for (var column = 0; column < SignatureColumns; column++)
            {
                var sum = 0;
                int min = 255, max = 0;
                for (var y = 0; y < cellSize; y++)
                {
                    for (var x = 0; x < cellSize; x++)
                    {
                        var o = ((row * cellSize + y) * warpWidth + column * cellSize + x) * 4;
                        var value = (77 * warped[o + 2] + 150 * warped[o + 1] + 29 * warped[o]) >> 8;
                        cell[y * cellSize + x] = value;
                        sum += value;
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                    }
                }

                var mean = sum / (cellSize * cellSize);
                ulong hash = 0;
                for (var i = 0; i < cell.Length; i++)
                {
                    if (cell[i] > mean) hash |= 1UL << i;
                }

                hashes[row * SignatureColumns + column] = hash;
                if (max - min >= 24) featureCount++;
            }
        }

        return true;
    }

    /// <summary>Mean share of differing bits over the 60 cell hashes (0 same, 1 opposite).</summary>
    public static double ComputeSignatureDistance(ulong[] first, ulong[] second)
    {
        if (first == null || second == null)
            return 1d;

        var cells = Math.Min(SignatureCells, Math.Min(first.Length, second.Length));
        if (cells == 0)
            return 1d;

        long bits = 0;
        for (var i = 0; i < cells; i++)
            bits += System.Numerics.BitOperations.PopCount(first[i] ^ second[i]);
        return bits / (64d * cells);
    }

    /// <summary>
    /// How much the content changed: the quad is fingerprinted into current and compared with the
    /// baseline as the share of cells whose hash differs in more than 12 of 64 bits. When the quad
    /// moved from the reference, the fingerprint is also taken at the reference quad and the lower
    /// score kept, so a small shift of the detection does not read as new content. Scores stop
    /// early once the limit is passed.
    /// </summary>
    public static double ComputeMatchScore(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        NormalizedQuad quad,
        NormalizedQuad referenceQuad,
        ulong[] baseline,
        ulong[] current,
        double limit)
    {
        if (!TryComputeSignature(pixels, width, height, stride, quad, current, out _, 0d, 0d))
            return 1d;

        var score = ChangedCellShare(baseline, current);
        if (score < limit || !referenceQuad.IsValid || referenceQuad == quad)
            return score;

        var atReference = new ulong[SignatureCells];
        if (!TryComputeSignature(pixels, width, height, stride, referenceQuad, atReference, out _, 0d, 0d))
            return score;

        return Math.Min(score, ChangedCellShare(baseline, atReference));
    }

    /// <summary>Largest distance, in frame pixels, between matching corners of the two quads.</summary>
    public static double ComputeScaledQuadDistance(NormalizedQuad first, NormalizedQuad second, int width, int height)
    {
        var d0 = Distance(first.X0 * width, first.Y0 * height, second.X0 * width, second.Y0 * height);
        var d1 = Distance(first.X1 * width, first.Y1 * height, second.X1 * width, second.Y1 * height);
        var d2 = Distance(first.X2 * width, first.Y2 * height, second.X2 * width, second.Y2 * height);
        var d3 = Distance(first.X3 * width, first.Y3 * height, second.X3 * width, second.Y3 * height);
        return Math.Max(Math.Max(d0, d1), Math.Max(d2, d3));
    }

    /// <summary>Corner-by-corner mean of the quads; default for none.</summary>
    public static NormalizedQuad AverageQuads(ReadOnlySpan<NormalizedQuad> quads)
    {
        if (quads.Length == 0)
            return default;

        double x0 = 0, y0 = 0, x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0;
        foreach (var q in quads)
        {
            x0 += q.X0; y0 += q.Y0; x1 += q.X1; y1 += q.Y1;
            x2 += q.X2; y2 += q.Y2; x3 += q.X3; y3 += q.Y3;
        }

        var n = quads.Length;
        return new NormalizedQuad(
            (float)(x0 / n), (float)(y0 / n), (float)(x1 / n), (float)(y1 / n),
            (float)(x2 / n), (float)(y2 / n), (float)(x3 / n), (float)(y3 / n));
    }

    private static double ChangedCellShare(ulong[] baseline, ulong[] current)
    {
        if (baseline == null || current == null)
            return 1d;

        var cells = Math.Min(SignatureCells, Math.Min(baseline.Length, current.Length));
        var changed = 0;
        for (var i = 0; i < cells; i++)
        {
            if (System.Numerics.BitOperations.PopCount(baseline[i] ^ current[i]) > 12) changed++;
        }

        return cells == 0 ? 1d : (double)changed / cells;
    }

    private bool TryBuildGrid(ReadOnlySpan<byte> pixels, int width, int height, int stride, out int gw, out int gh, out float mean)
    {
        gw = 0;
        gh = 0;
        mean = 0;
        var rowStride = stride > 0 ? stride : width * 4;
        if (width < 16 || height < 16 || pixels.Length < (height - 1) * rowStride + width * 4)
            return false;

        var step = Math.Max(1, width / GridWidth);
        gw = width / step;
        gh = height / step;
        if (luma.Length < gw * gh)
        {
            luma = new float[gw * gh];
            mask = new byte[gw * gh];
            queue = new int[gw * gh];
        }

        double total = 0;
        for (var gy = 0; gy < gh; gy++)
        {
            for (var gx = 0; gx < gw; gx++)
            {
                var sum = 0;
                for (var y = gy * step; y < (gy + 1) * step; y++)
                {
                    for (var x = gx * step; x < (gx + 1) * step; x++)
                    {
                        var o = y * rowStride + x * 4;
                        sum += (77 * pixels[o + 2] + 150 * pixels[o + 1] + 29 * pixels[o]) >> 8;
                    }
                }

                var value = (float)sum / (step * step);
                luma[gy * gw + gx] = value;
                total += value;
            }
        }

        mean = (float)(total / (gw * gh));
        return true;
    }

    // Marks cells at or above the threshold with 1, then flood-fills each 4-connected area; the
    // largest is marked 2. Returns its first cell, or -1 when there is none.
    private int LargestComponent(int gw, int gh, float threshold, out int bestCount, out double bestLuma)
    {
        var cells = gw * gh;
        for (var i = 0; i < cells; i++)
            mask[i] = luma[i] >= threshold ? (byte)1 : (byte)0;

        bestCount = 0;
        bestLuma = 0;
        var best = -1;
        byte label = 3;
        var labels = new byte[cells];
        var labelOf = new List<int>();
        for (var start = 0; start < cells; start++)
        {
            if (mask[start] != 1) continue;
            var head = 0;
            var tail = 0;
            queue[tail++] = start;
            mask[start] = label;
            var count = 0;
            double sum = 0;
            while (head < tail)
            {
                var i = queue[head++];
                count++;
                sum += luma[i];
                var x = i % gw;
                var y = i / gw;
                if (x > 0 && mask[i - 1] == 1) { mask[i - 1] = label; queue[tail++] = i - 1; }
                if (x < gw - 1 && mask[i + 1] == 1) { mask[i + 1] = label; queue[tail++] = i + 1; }
                if (y > 0 && mask[i - gw] == 1) { mask[i - gw] = label; queue[tail++] = i - gw; }
                if (y < gh - 1 && mask[i + gw] == 1) { mask[i + gw] = label; queue[tail++] = i + gw; }
            }

            if (count > bestCount)
            {
                bestCount = count;
                bestLuma = sum;
                best = start;
            }

            label = label == 255 ? (byte)3 : (byte)(label + 1);
        }

        if (best < 0)
            return -1;

        var bestLabel = mask[best];
        // Labels can repeat after 253 areas, so the winner is re-filled from its first cell.
        for (var i = 0; i < cells; i++)
            labels[i] = 0;
        var h = 0;
        var t = 0;
        queue[t++] = best;
        labels[best] = 1;
        while (h < t)
        {
            var i = queue[h++];
            var x = i % gw;
            var y = i / gw;
            if (x > 0 && labels[i - 1] == 0 && mask[i - 1] == bestLabel) { labels[i - 1] = 1; queue[t++] = i - 1; }
            if (x < gw - 1 && labels[i + 1] == 0 && mask[i + 1] == bestLabel) { labels[i + 1] = 1; queue[t++] = i + 1; }
            if (y > 0 && labels[i - gw] == 0 && mask[i - gw] == bestLabel) { labels[i - gw] = 1; queue[t++] = i - gw; }
            if (y < gh - 1 && labels[i + gw] == 0 && mask[i + gw] == bestLabel) { labels[i + gw] = 1; queue[t++] = i + gw; }
        }

        bestCount = t;
        for (var i = 0; i < cells; i++)
            mask[i] = labels[i] == 1 ? (byte)2 : (byte)0;
        return best;
    }

    // Solves the 8 unknowns of the homography taking (0,0), (w,0), (w,h), (0,h) of the buffer to
    // the quad's corners 0..3.
    private static bool TrySolveHomography(NormalizedQuad quad, int targetWidth, int targetHeight, out Homography homography)
    {
        homography = Homography.Identity;
        double[] us = [0, targetWidth, targetWidth, 0];
        double[] vs = [0, 0, targetHeight, targetHeight];
        double[] xs = [quad.X0, quad.X1, quad.X2, quad.X3];
        double[] ys = [quad.Y0, quad.Y1, quad.Y2, quad.Y3];
        var a = new double[8, 9];
        for (var i = 0; i < 4; i++)
        {
            a[2 * i, 0] = us[i]; a[2 * i, 1] = vs[i]; a[2 * i, 2] = 1;
            a[2 * i, 6] = -us[i] * xs[i]; a[2 * i, 7] = -vs[i] * xs[i]; a[2 * i, 8] = xs[i];
            a[2 * i + 1, 3] = us[i]; a[2 * i + 1, 4] = vs[i]; a[2 * i + 1, 5] = 1;
            a[2 * i + 1, 6] = -us[i] * ys[i]; a[2 * i + 1, 7] = -vs[i] * ys[i]; a[2 * i + 1, 8] = ys[i];
        }

        for (var column = 0; column < 8; column++)
        {
            var pivot = column;
            for (var row = column + 1; row < 8; row++)
            {
                if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column])) pivot = row;
            }

            if (Math.Abs(a[pivot, column]) < 1e-12)
                return false;

            if (pivot != column)
            {
                for (var k = 0; k < 9; k++) (a[pivot, k], a[column, k]) = (a[column, k], a[pivot, k]);
            }

            for (var row = 0; row < 8; row++)
            {
                if (row == column) continue;
                var factor = a[row, column] / a[column, column];
                if (factor == 0) continue;
                for (var k = column; k < 9; k++) a[row, k] -= factor * a[column, k];
            }
        }

        var h = new double[8];
        for (var i = 0; i < 8; i++)
            h[i] = a[i, 8] / a[i, i];
        if (h.Any(value => !double.IsFinite(value)))
            return false;

        homography = new Homography(h[0], h[1], h[2], h[3], h[4], h[5], h[6], h[7], 1);
        return true;
    }

    private static NormalizedQuad Inset(NormalizedQuad quad, double insetX, double insetY)
    {
        if (insetX <= 0 && insetY <= 0)
            return quad;

        (float, float) Lerp(float ax, float ay, float bx, float by, double t) => ((float)(ax + (bx - ax) * t), (float)(ay + (by - ay) * t));
        var (tx0, ty0) = Lerp(quad.X0, quad.Y0, quad.X2, quad.Y2, Math.Max(insetX, insetY) * 0.5);
        var (tx2, ty2) = Lerp(quad.X2, quad.Y2, quad.X0, quad.Y0, Math.Max(insetX, insetY) * 0.5);
        var (tx1, ty1) = Lerp(quad.X1, quad.Y1, quad.X3, quad.Y3, Math.Max(insetX, insetY) * 0.5);
        var (tx3, ty3) = Lerp(quad.X3, quad.Y3, quad.X1, quad.Y1, Math.Max(insetX, insetY) * 0.5);
        return new NormalizedQuad(tx0, ty0, tx1, ty1, tx2, ty2, tx3, ty3);
    }

    private static double QuadArea(NormalizedQuad q)
        => Math.Abs(
            (q.X0 * q.Y1 - q.X1 * q.Y0) +
            (q.X1 * q.Y2 - q.X2 * q.Y1) +
            (q.X2 * q.Y3 - q.X3 * q.Y2) +
            (q.X3 * q.Y0 - q.X0 * q.Y3)) * 0.5;

    private static double Distance(double ax, double ay, double bx, double by)
    {
        var dx = ax - bx;
        var dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
