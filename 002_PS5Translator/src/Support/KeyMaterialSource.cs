using App;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Vision;
using Support;

namespace PronounGuides;

/// <summary>
/// Pixel measurements behind the OCR cache fingerprint and the text colour / mask helpers of
/// TextImageProcessor. Frames are BGRA, rowStride bytes per row.
/// </summary>
public static partial class KeyMaterialSource
{
    // A text stroke pixel is bright and nearly neutral, with a pixel at least InkContrast darker
    // two pixels to its left or above (so a flat bright area is not ink).
    private const int InkLuma = 190;
    private const int InkSpread = 48;
    private const int InkContrast = 60;
    private const int GridColumns = 48;
    private const int GridRows = 12;
    private const double MinimumInkRatio = 0.0004;

    /// <summary>
    /// Fingerprint of a frame: a 128-bit FNV-1a hash of the ink counts on a 48 x 12 grid
    /// (quantised, so identical text gives the same hash) and the share of ink pixels.
    /// </summary>
    public static bool TryBuildProfile(ReadOnlySpan<byte> bgra, int width, int height, int rowStride, out ImageSignature signature)
    {
        signature = ImageSignature.Create(0, width, height);
        if (width <= 1 || height <= 1 || rowStride < width * 4 || bgra.Length < (height - 1) * rowStride + width * 4)
        {
            return false;
        }

        var cells = new int[GridColumns * GridRows];
        var inkCount = 0;
        for (var y = 0; y < height; y++)
        {
            var row = y * rowStride;
            var cellRow = Math.Min(GridRows - 1, y * GridRows / height);
            for (var x = 0; x < width; x++)
            {
                var luma = Luma(bgra, row + x * 4);
                if (luma < InkLuma || Spread(bgra, row + x * 4) > InkSpread)
                {
                    continue;
                }

                var darkerLeft = x >= 2 && luma - Luma(bgra, row + (x - 2) * 4) >= InkContrast;
                var darkerAbove = y >= 2 && luma - Luma(bgra, row - 2 * rowStride + x * 4) >= InkContrast;
                var darkerRight = x + 2 < width && luma - Luma(bgra, row + (x + 2) * 4) >= InkContrast;
                if (!darkerLeft && !darkerAbove && !darkerRight)
                {
                    continue;
                }

                inkCount++;
                cells[cellRow * GridColumns + Math.Min(GridColumns - 1, x * GridColumns / width)]++;
            }
        }

        var inkRatio = (double)inkCount / ((double)width * height);
        var cellArea = Math.Max(1d, (double)width * height / cells.Length);
        UInt128 hash = new UInt128(0x6C62272E07BB0142UL, 0x62B821756295C58DUL);
        UInt128 prime = new UInt128(0x0000000001000000UL, 0x000000000000013BUL);
        foreach (var count in cells)
        {
            // Four levels per cell: none, trace, some, dense.
            var share = count / cellArea;
            var level = count == 0 ? 0 : share < 0.02 ? 1 : share < 0.08 ? 2 : 3;
            hash = (hash ^ (UInt128)level) * prime;
        }

        hash = (hash ^ (UInt128)(uint)width) * prime;
        hash = (hash ^ (UInt128)(uint)height) * prime;
        signature = new ImageSignature(hash, inkRatio >= MinimumInkRatio, inkRatio, width, height);
        return true;
    }

    /// <summary>
    /// Splits the region's pixels at their mean luma; the smaller class is the text. Returns the
    /// average colour of each class and their luma difference (the text contrast that
    /// SmartOcrFilterOptions.MinContrastThreshold is compared with).
    /// </summary>
    public static bool TryMeasureText(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect region,
        out RgbaColor background,
        out RgbaColor foreground,
        out int textContrast)
    {
        background = default;
        foreground = default;
        textContrast = 0;
        var rowStride = stride > 0 ? stride : width * 4;
        var left = Math.Max(0, region.X);
        var top = Math.Max(0, region.Y);
        var right = Math.Min(width, region.X + region.Width);
        var bottom = Math.Min(height, region.Y + region.Height);
        if (right - left < 2 || bottom - top < 2 || pixels.Length < (bottom - 1) * rowStride + right * 4)
        {
            return false;
        }

        long lumaSum = 0;
        var minLuma = 255;
        var maxLuma = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var luma = Luma(pixels, y * rowStride + x * 4);
                lumaSum += luma;
                minLuma = Math.Min(minLuma, luma);
                maxLuma = Math.Max(maxLuma, luma);
            }
        }

        // Without contrast there is no text to measure.
        if (maxLuma - minLuma < 40)
        {
            return false;
        }

        var total = (right - left) * (bottom - top);
        var threshold = (int)(lumaSum / total);
        long brightB = 0, brightG = 0, brightR = 0, darkB = 0, darkG = 0, darkR = 0;
        var brightCount = 0;
        var darkCount = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var offset = y * rowStride + x * 4;
                if (Luma(pixels, offset) > threshold)
                {
                    brightB += pixels[offset]; brightG += pixels[offset + 1]; brightR += pixels[offset + 2];
                    brightCount++;
                }
                else
                {
                    darkB += pixels[offset]; darkG += pixels[offset + 1]; darkR += pixels[offset + 2];
                    darkCount++;
                }
            }
        }

        if (brightCount == 0 || darkCount == 0)
        {
            return false;
        }

        var brightIsText = brightCount <= darkCount;
        var bright = new RgbaColor((byte)(brightR / brightCount), (byte)(brightG / brightCount), (byte)(brightB / brightCount), 255);
        var dark = new RgbaColor((byte)(darkR / darkCount), (byte)(darkG / darkCount), (byte)(darkB / darkCount), 255);
        foreground = brightIsText ? bright : dark;
        background = brightIsText ? dark : bright;

        textContrast = Math.Abs(((77 * bright.R + 150 * bright.G + 29 * bright.B) >> 8) - ((77 * dark.R + 150 * dark.G + 29 * dark.B) >> 8));
        return textContrast > 0;
    }

    /// <summary>The black-on-white mask of bright text strokes (TextImageProcessor.ThresholdTextMask).</summary>
    public static bool TryBuildTextMask(ReadOnlySpan<byte> pixels, int width, int height, int stride, int radius, out BgraImage mask)
    {
        mask = null!;
        var rowStride = stride > 0 ? stride : width * 4;
        if (width <= 0 || height <= 0 || radius < 0 || pixels.Length < (height - 1) * rowStride + width * 4)
        {
            return false;
        }

        mask = TextImageProcessor.ThresholdTextMask(pixels, width, height, stride, radius);
        return true;
    }

    private static int Luma(ReadOnlySpan<byte> pixels, int offset)
        => (77 * pixels[offset + 2] + 150 * pixels[offset + 1] + 29 * pixels[offset]) >> 8;

    private static int Spread(ReadOnlySpan<byte> pixels, int offset)
    {
        var blue = pixels[offset];
        var green = pixels[offset + 1];
        var red = pixels[offset + 2];
        return Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
    }
}
