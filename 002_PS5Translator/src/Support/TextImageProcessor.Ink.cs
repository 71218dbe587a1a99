using System;
using System.Collections.Generic;
using PS5Translator.Core.Abstractions;

namespace Support;

public static partial class TextImageProcessor
{
    /// <summary>
    /// Where the OCR lines sit on a dark backing band: Item1 when the band under the lines is dark
    /// (luma at most 96) and the text at least 48 brighter; Item2 when that band also spans 60% of
    /// the image width or more.
    /// </summary>
    public static (bool, bool) AnalyzeTextBands(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        IReadOnlyList<OcrLine> lines)
    {
        var rowStride = stride > 0 ? stride : width * 4;
        if (width <= 0 || height <= 0 || lines == null || lines.Count == 0 || pixels.Length < height * rowStride)
            return (false, false);

        var ink = AnalyzeLineInk(pixels, width, height, rowStride, lines);
        if (!ink.Item1)
            return (false, false);

        var onBand = ink.Item3 <= 96 && ink.Item4 - ink.Item3 >= 48;
        var union = UnionOf(lines, width, height);
        return (onBand, onBand && union.Width >= width * 0.6);
    }

    /// <summary>
    /// Ink of all OCR lines together (their union box): (measured, text chroma, background luma,
    /// text luma). Unmeasurable gives (false, 0, 255, 255).
    /// </summary>
    private static (bool, int, int, int) AnalyzeLineInk(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        IReadOnlyList<OcrLine> lines)
    {
        if (lines == null || lines.Count == 0)
            return (false, 0, 255, 255);

        var union = UnionOf(lines, width, height);
        return MeasureInk(pixels, width, height, stride, union);
    }

    /// <summary>
    /// Ink of one region: (measured, mean chroma of its text pixels, mean luma of its background).
    /// A coloured speaker name has a high chroma; white body text stays near 0.
    /// </summary>
    private static (bool, int, int) MeasureRegionInk(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect region)
    {
        var ink = MeasureInk(pixels, width, height, stride, region);
        return (ink.Item1, ink.Item2, ink.Item3);
    }

    // Pixels brighter than the midpoint of the region's luma range are text; the rest background.
    private static (bool, int, int, int) MeasureInk(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect region)
    {
        var left = Math.Max(0, region.X);
        var top = Math.Max(0, region.Y);
        var right = Math.Min(width, region.X + region.Width);
        var bottom = Math.Min(height, region.Y + region.Height);
        if (right - left < 1 || bottom - top < 1)
            return (false, 0, 255, 255);

        var minLuma = 255;
        var maxLuma = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var o = y * stride + x * 4;
                var luma = (77 * pixels[o + 2] + 150 * pixels[o + 1] + 29 * pixels[o]) >> 8;
                minLuma = Math.Min(minLuma, luma);
                maxLuma = Math.Max(maxLuma, luma);
            }
        }

        // Without 40 levels of contrast there is no text to tell from its background.
        if (maxLuma - minLuma < 40)
            return (false, 0, minLuma, maxLuma);

        var threshold = (minLuma + maxLuma) / 2;
        long chromaSum = 0, textLumaSum = 0, backgroundLumaSum = 0;
        var textCount = 0;
        var backgroundCount = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var o = y * stride + x * 4;
                var blue = pixels[o];
                var green = pixels[o + 1];
                var red = pixels[o + 2];
                var luma = (77 * red + 150 * green + 29 * blue) >> 8;
                if (luma > threshold)
                {
                    chromaSum += Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
                    textLumaSum += luma;
                    textCount++;
                }
                else
                {
                    backgroundLumaSum += luma;
                    backgroundCount++;
                }
            }
        }

        if (textCount == 0 || backgroundCount == 0)
            return (false, 0, minLuma, maxLuma);

        return (true, (int)(chromaSum / textCount), (int)(backgroundLumaSum / backgroundCount), (int)(textLumaSum / textCount));
    }

    private static PixelRect UnionOf(IReadOnlyList<OcrLine> lines, int width, int height)
    {
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = int.MinValue;
        var bottom = int.MinValue;
        foreach (var line in lines)
        {
            var b = line.Bounds;
            if (b.Width <= 0 || b.Height <= 0)
                continue;
            left = Math.Min(left, b.X);
            top = Math.Min(top, b.Y);
            right = Math.Max(right, b.X + b.Width);
            bottom = Math.Max(bottom, b.Y + b.Height);
        }

        if (left == int.MaxValue)
            return default;

        left = Math.Clamp(left, 0, width);
        top = Math.Clamp(top, 0, height);
        right = Math.Clamp(right, 0, width);
        bottom = Math.Clamp(bottom, 0, height);
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
