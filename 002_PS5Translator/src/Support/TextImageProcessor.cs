/*
 * Turns captured 4-byte-per-pixel frames (blue, green, red, alpha order, as the channel indexing
 * shows) into images better suited to text recognition, and compares two masks. Cropping feeds the
 * bilinear 2x upscale when a crop is short. Contrast normalisation builds per-channel tone tables
 * from a sampled histogram, then runs the same unsharp mask as the plain sharpen path, and falls
 * back to that path when the statistics reject stretching. Two of the mask builders compute
 * integer luma with weights 77/150/29 and mark bright neutral strokes as dark pixels on white. The
 * stroke comparers sample a sparse grid of stroke pixels in two equally sized images, and the two
 * thread-static buffers are the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Vision;
using PronounGuides;

namespace Support;

/// <summary>
/// Pixel-level helpers that prepare captured BGRA frames for text recognition.
/// </summary>
public static partial class TextImageProcessor
{
    /// <summary>
    /// Per-thread 768-entry histogram of three 256-slot channel blocks, reused by NormalizeContrast
    /// so concurrent threads never share counts; it is cleared at the start of each call.
    /// </summary>
    [ThreadStatic]
    static int[]? histogramBuffer;

    /// <summary>
    /// Per-thread 768-entry tone lookup with blue at 0, green at 256 and red at 512. Every
    /// NormalizeContrast call that reaches the stretch stage rebuilds it fully before CopyMapped
    /// and the mapped sharpen read it.
    /// </summary>
    [ThreadStatic]
    static byte[]? lookupBuffer;

    /// <summary>
    /// Fallback text that ParseLabelValue returns for blank input or for a prefix followed by
    /// nothing; HashHelper resolves it on each access.
    /// </summary>
    static string DefaultLabelValue => HashHelper.LookupString(312, 6958, 5, -1024963601);

    /// <summary>
    /// Copies the rectangle into a new tightly packed buffer (stride width*4), dropping any padding
    /// in the source stride. The origin is clamped into the image, and the size is clamped to at
    /// least one pixel and at most what remains to the right and below, so a region hanging off the
    /// frame is trimmed: width 100 with region X 90 and width 30 gives a 10-pixel-wide crop.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BgraImage CropRegion(ReadOnlySpan<byte> pixels, int width, int height, int stride, PixelRect region)
    {
        var x = Math.Clamp(region.X, 0, Math.Max(0, width - 1));
        var y = Math.Clamp(region.Y, 0, Math.Max(0, height - 1));
        var cropWidth = Math.Clamp(region.Width, 1, width - x);
        var cropHeight = Math.Clamp(region.Height, 1, height - y);
        var cropStride = cropWidth * 4;
        var output = new byte[cropStride * cropHeight];
        for (var row = 0; row < cropHeight; row++)
        {
            // Each source row is addressed with the caller's stride, but only cropWidth*4 bytes
            // are taken from it.
            var sourceOffset = (y + row) * stride + x * 4;
            pixels.Slice(sourceOffset, cropStride).CopyTo(output.AsSpan(row * cropStride, cropStride));
        }

        return new BgraImage(output, cropWidth, cropHeight, cropStride);
    }

    /// <summary>
    /// Bilinear 2x upscale (weights 3:1 / 1:3 between neighbouring source pixels).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BgraImage DoubleSize(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        var outWidth = width * 2;
        var outHeight = height * 2;
        var outStride = outWidth * 4;
        var output = new byte[outStride * outHeight];
        for (var y = 0; y < outHeight; y++)
        {
            // Maps each output row to the pair of source rows straddling it; the arithmetic shift
            // makes (0-1)>>1 equal -1, which the clamp folds to row 0. Output row 1 blends source
            // rows 0 and 1 at 3:1, row 2 blends them at 1:3, and row 3 blends rows 1 and 2 at 3:1.
            // For the last output row both rows clamp to the last source row.
            var sourceY = (y - 1) >> 1;
            var topRow = Math.Clamp(sourceY, 0, height - 1) * stride;
            var bottomRow = Math.Clamp(sourceY + 1, 0, height - 1) * stride;
            // Row 0 takes the top row at full weight 4, odd rows weight the top row 3 and even
            // rows weight it 1, so the two weights always sum to 4.
            var topWeight = y == 0 ? 4 : (y & 1) != 0 ? 3 : 1;
            var bottomWeight = 4 - topWeight;
            var outRow = y * outStride;
            for (var x = 0; x < outWidth; x++)
            {
                var sourceX = (x - 1) >> 1;
                var left = Math.Clamp(sourceX, 0, width - 1) << 2;
                var right = Math.Clamp(sourceX + 1, 0, width - 1) << 2;
                var leftWeight = x == 0 ? 4 : (x & 1) != 0 ? 3 : 1;
                var rightWeight = 4 - leftWeight;
                // The four products sum to 16, so adding 8 and shifting by 4 divides with
                // rounding: left 100 and right 200 at leftWeight 3, in a row weighted 4, give
                // (1200 + 800 + 8) >> 4 = 125.
                var topLeftWeight = leftWeight * topWeight;
                var topRightWeight = rightWeight * topWeight;
                var bottomLeftWeight = leftWeight * bottomWeight;
                var bottomRightWeight = rightWeight * bottomWeight;
                var topLeft = topRow + left;
                var topRight = topRow + right;
                var bottomLeft = bottomRow + left;
                var bottomRight = bottomRow + right;
                var target = outRow + (x << 2);
                for (var c = 0; c < 4; c++)
                {
                    // All four channels, alpha included, are interpolated the same way.
                    output[target + c] = (byte)((pixels[topLeft + c] * topLeftWeight
                        + pixels[topRight + c] * topRightWeight
                        + pixels[bottomLeft + c] * bottomLeftWeight
                        + pixels[bottomRight + c] * bottomRightWeight
                        + 8) >> 4);
                }
            }
        }

        return new BgraImage(output, outWidth, outHeight, outStride);
    }

    /// <summary>
    /// Crops, then doubles the crop with DoubleSize only when it is shorter than minHeight. A
    /// 40-pixel crop becomes 80 pixels high, while a 64-pixel crop is returned as cropped, so a
    /// doubled result is at most 2*(minHeight-1) high.
    /// </summary>
    public static BgraImage CropWithMinHeight(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect region,
        int minHeight = 64)
    {
        var crop = CropRegion(pixels, width, height, stride, region);
        if (crop.Height < minHeight)
            return DoubleSize(crop.Pixels, crop.Width, crop.Height, crop.Stride);

        return crop;
    }

    /// <summary>
    /// Returns the text plus two flags. Blank input gives the default value with both flags false.
    /// Text starting, case-insensitively, with the first stored prefix gives what follows the first
    /// ten characters with both flags true. The second stored prefix drops seven characters and
    /// sets only the first flag, and anything else comes back trimmed with both flags false.
    /// </summary>
    public static (string, bool, bool) ParseLabelValue(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (DefaultLabelValue, false, false);

        var trimmed = text.Trim();
        if (trimmed.StartsWith(HashHelper.LookupString(313, 6963, 10, -1481544939), StringComparison.OrdinalIgnoreCase))
        {
            // The remainder is trimmed again, and if nothing is left the default value is used
            // instead.
            var value = trimmed.Substring(10, trimmed.Length - 10).Trim();
            return (value.Length == 0 ? DefaultLabelValue : value, true, true);
        }

        if (trimmed.StartsWith(HashHelper.LookupString(314, 6973, 7, -902892051), StringComparison.OrdinalIgnoreCase))
        {
            var value = trimmed.Substring(7, trimmed.Length - 7).Trim();
            return (value.Length == 0 ? DefaultLabelValue : value, true, false);
        }

        return (trimmed, false, false);
    }

    /// <summary>
    /// Allocates a packed output (stride width*4) and fills it through SharpenToBuffer with the
    /// same amount. A non-positive size or empty input yields an empty 0x0 image rather than an
    /// exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BgraImage SharpenToImage(ReadOnlySpan<byte> pixels, int width, int height, int stride, float amount = 0.55f)
    {
        var outStride = Math.Max(0, width) * 4;
        if (width <= 0 || height <= 0 || pixels.IsEmpty)
            return new BgraImage(Array.Empty<byte>(), 0, 0, 0);

        var output = new byte[outStride * height];
        SharpenToBuffer(pixels, width, height, stride, output, amount);
        return new BgraImage(output, width, height, outStride);
    }

    /// <summary>
    /// Unsharp mask against a 3x3 Gaussian blur; border pixels are copied unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void SharpenToBuffer(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        Span<byte> destination,
        float amount = 0.55f)
    {
        if (width <= 0 || height <= 0)
            return;

        // A non-positive stride is read as packed rows of width*4 bytes; most methods here use the
        // same fallback.
        var sourceStride = stride > 0 ? stride : width * 4;
        var rowBytes = width * 4;
        // The last row needs only rowBytes, not a full stride, so a buffer ending right after the
        // last pixel passes. When the check fails the method returns silently and leaves
        // destination as it was.
        if (pixels.Length < (height - 1) * sourceStride + rowBytes || destination.Length < rowBytes * height)
            return;

        // Images under 3 pixels in either direction have no interior for the 3x3 kernel, and an
        // amount of 0.01 or less would change almost nothing, so rows are copied as they are.
        if (width < 3 || height < 3 || amount <= 0.01f)
        {
            for (var y = 0; y < height; y++)
                pixels.Slice(y * sourceStride, rowBytes).CopyTo(destination.Slice(y * rowBytes, rowBytes));
            return;
        }

        // Fixed-point gain in 1/256 steps, clamped to 16..384 (0.0625..1.5); the default 0.55
        // gives 141.
        var gain = Math.Clamp((int)Math.Round((double)(amount * 256f)), 16, 384);
        // The top and bottom rows, and below them the first and last pixel of each row, are copied
        // unchanged because the kernel needs a neighbour on every side.
        pixels.Slice(0, rowBytes).CopyTo(destination.Slice(0, rowBytes));
        pixels.Slice((height - 1) * sourceStride, rowBytes).CopyTo(destination.Slice((height - 1) * rowBytes, rowBytes));
        for (var y = 1; y < height - 1; y++)
        {
            var above = (y - 1) * sourceStride;
            var current = y * sourceStride;
            var below = (y + 1) * sourceStride;
            var outRow = y * rowBytes;
            pixels.Slice(current, 4).CopyTo(destination.Slice(outRow, 4));
            pixels.Slice(current + (width - 1) * 4, 4).CopyTo(destination.Slice(outRow + (width - 1) * 4, 4));
            for (var x = 1; x < width - 1; x++)
            {
                var offset = x << 2;
                var center = current + offset;
                var up = above + offset;
                var down = below + offset;
                var target = outRow + offset;
                for (var c = 0; c < 3; c++)
                {
                    var value = pixels[center + c];
                    // Kernel 1-2-1 / 2-4-2 / 1-2-1 with weights summing to 16, so +8 and >>4 give
                    // a rounded average.
                    var blurred = ((value << 2)
                        + ((pixels[up + c] + pixels[down + c] + pixels[center - 4 + c] + pixels[center + 4 + c]) << 1)
                        + pixels[up - 4 + c] + pixels[up + 4 + c] + pixels[down - 4 + c] + pixels[down + 4 + c]
                        + 8) >> 4;
                    // Adds the scaled difference from the blur: value 200, blur 180 and gain 141
                    // give 200 + (20*141 >> 8) = 211, and the next line clamps the result to
                    // 0..255. Only blue, green and red are sharpened.
                    var sharpened = value + (((value - blurred) * gain) >> 8);
                    destination[target + c] = (byte)(sharpened < 0 ? 0 : sharpened > 255 ? 255 : sharpened);
                }

                // Alpha is copied from the centre pixel untouched.
                destination[target + 3] = pixels[center + 3];
            }
        }
    }

    /// <summary>
    /// Stretches dim captures per channel (sampled from the central 80% of the frame) before sharpening.
    /// Falls back to plain sharpening when the frame is too dark, too small or already bright.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void NormalizeContrast(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        Span<byte> destination,
        float amount = 0.55f)
    {
        if (width <= 0 || height <= 0)
            return;

        var sourceStride = stride > 0 ? stride : width * 4;
        var rowBytes = width * 4;
        if (pixels.Length < (height - 1) * sourceStride + rowBytes || destination.Length < rowBytes * height)
            return;

        // The histogram stores blue, green and red counts in consecutive 256-slot blocks, the
        // layout that FindPercentileLevels and the lookup table also use.
        var histogram = histogramBuffer ??= new int[768];
        Array.Clear(histogram, 0, histogram.Length);
        // The sampling window skips a tenth of the width and height at each edge: width 100
        // samples columns 10..89.
        var left = Math.Max(0, width / 10);
        var right = Math.Min(width, width - width / 10);
        var top = Math.Max(0, height / 10);
        var bottom = Math.Min(height, height - height / 10);
        var samples = 0;
        // Every third row and column is sampled, so a 100x100 frame yields 27*27 = 729 samples.
        for (var y = top; y < bottom; y += 3)
        {
            var row = y * sourceStride;
            for (var x = left; x < right; x += 3)
            {
                var offset = row + (x << 2);
                histogram[pixels[offset]]++;
                histogram[256 + pixels[offset + 1]]++;
                histogram[512 + pixels[offset + 2]]++;
                samples++;
            }
        }

        // Fewer than 16 samples are too few for percentiles, so the frame is only sharpened.
        if (samples < 16)
        {
            SharpenToBuffer(pixels, width, height, stride, destination, amount);
            return;
        }

        // Median and 90th-percentile targets, shared by all three channels: 729 samples give 364
        // and 656.
        var medianCount = Math.Max(1, samples >> 1);
        var highCount = Math.Max(1, samples * 90 / 100);
        FindPercentileLevels(histogram, 0, medianCount, highCount, out var blueMedian, out var blueHigh);
        FindPercentileLevels(histogram, 256, medianCount, highCount, out var greenMedian, out var greenHigh);
        FindPercentileLevels(histogram, 512, medianCount, highCount, out var redMedian, out var redHigh);
        var maxMedian = Math.Max(redMedian, Math.Max(greenMedian, blueMedian));
        var maxHigh = Math.Max(redHigh, Math.Max(greenHigh, blueHigh));
        var minHigh = Math.Min(redHigh, Math.Min(greenHigh, blueHigh));
        // Stretching requires a channel median of at least 80, a channel 90th percentile of at
        // least 95, and the brightest median at least 60% of the brightest high level. It also
        // requires some channel high below 222, or channel highs that differ by 16 or more.
        var brightEnough = maxMedian >= 80 && maxHigh >= 95 && maxMedian * 100 >= maxHigh * 60;
        var roomToStretch = minHigh < 222 || maxHigh - minHigh >= 16;
        if (!brightEnough || !roomToStretch)
        {
            SharpenToBuffer(pixels, width, height, stride, destination, amount);
            return;
        }

        // Each channel is scaled so its 90th-percentile level lands near 242, with the divisor
        // held at 48 or more and the gain clamped to 1..3.2: a high level of 121 gives gain 2.0,
        // and a high of 230 gives about 1.05.
        var blueGain = Math.Clamp(242d / Math.Max(48, blueHigh), 1d, 3.2);
        var greenGain = Math.Clamp(242d / Math.Max(48, greenHigh), 1d, 3.2);
        var redGain = Math.Clamp(242d / Math.Max(48, redHigh), 1d, 3.2);
        // The table layout matches the histogram, with blue, green and red blocks of 256.
        var lookup = lookupBuffer ??= new byte[768];
        for (var level = 0; level < 256; level++)
        {
            lookup[level] = ToneMap(level, blueGain);
            lookup[256 + level] = ToneMap(level, greenGain);
            lookup[512 + level] = ToneMap(level, redGain);
        }

        // Same tiny-image and negligible-amount rule as SharpenToBuffer, but the pixels still pass
        // through the tone tables.
        if (width < 3 || height < 3 || amount <= 0.01f)
        {
            for (var y = 0; y < height; y++)
            {
                var sourceRow = y * sourceStride;
                var outRow = y * rowBytes;
                for (var x = 0; x < width; x++)
                    CopyMapped(pixels, sourceRow + (x << 2), destination, outRow + (x << 2), lookup);
            }

            return;
        }

        // From here the code mirrors SharpenToBuffer, except that every tap, border pixels
        // included, is first mapped through its channel's table, so the blur and the difference
        // are computed on stretched values.
        var gain = Math.Clamp((int)Math.Round((double)(amount * 256f)), 16, 384);
        var lastSourceRow = (height - 1) * sourceStride;
        var lastRow = (height - 1) * rowBytes;
        for (var x = 0; x < width; x++)
        {
            var offset = x << 2;
            CopyMapped(pixels, offset, destination, offset, lookup);
            CopyMapped(pixels, lastSourceRow + offset, destination, lastRow + offset, lookup);
        }

        for (var y = 1; y < height - 1; y++)
        {
            var above = (y - 1) * sourceStride;
            var current = y * sourceStride;
            var below = (y + 1) * sourceStride;
            var outRow = y * rowBytes;
            CopyMapped(pixels, current, destination, outRow, lookup);
            CopyMapped(pixels, current + ((width - 1) << 2), destination, outRow + ((width - 1) << 2), lookup);
            for (var x = 1; x < width - 1; x++)
            {
                var offset = x << 2;
                var center = current + offset;
                var up = above + offset;
                var down = below + offset;
                var target = outRow + offset;
                for (var c = 0; c < 3; c++)
                {
                    // c is 0, 1 or 2, so c << 8 selects the blue, green or red block of the table.
                    var table = c << 8;
                    var value = lookup[table + pixels[center + c]];
                    var blurred = ((value << 2)
                        + ((lookup[table + pixels[up + c]]
                            + lookup[table + pixels[down + c]]
                            + lookup[table + pixels[center - 4 + c]]
                            + lookup[table + pixels[center + 4 + c]]) << 1)
                        + lookup[table + pixels[up - 4 + c]]
                        + lookup[table + pixels[up + 4 + c]]
                        + lookup[table + pixels[down - 4 + c]]
                        + lookup[table + pixels[down + 4 + c]]
                        + 8) >> 4;
                    var sharpened = value + (((value - blurred) * gain) >> 8);
                    destination[target + c] = (byte)(sharpened < 0 ? 0 : sharpened > 255 ? 255 : sharpened);
                }

                // Alpha bypasses the tables and comes straight from the source.
                destination[target + 3] = pixels[center + 3];
            }
        }

        // Scales a level by the channel gain, caps it at white, then applies a 1.15 power curve
        // that pulls mid tones below a straight stretch: with gain 2, level 60 maps to 107 instead
        // of 120, and level 121 maps to 240.
        static byte ToneMap(int level, double channelGain)
        {
            var normalized = Math.Clamp(level * channelGain / 255d, 0d, 1d);
            return (byte)Math.Clamp((int)Math.Round(Math.Pow(normalized, 1.15) * 255d), 0, 255);
        }
    }

    /// <summary>
    /// Maps one pixel's three colour bytes through their channel blocks and copies alpha as is.
    /// </summary>
    static void CopyMapped(ReadOnlySpan<byte> pixels, int source, Span<byte> destination, int target, byte[] lookup)
    {
        destination[target] = lookup[pixels[source]];
        destination[target + 1] = lookup[256 + pixels[source + 1]];
        destination[target + 2] = lookup[512 + pixels[source + 2]];
        destination[target + 3] = pixels[source + 3];
    }

    /// <summary>
    /// Walks the cumulative counts of one channel block, records the first level whose running
    /// count reaches lowCount, and returns at the first level that reaches highCount. Both outputs
    /// start at 255 and keep that value if the block sums to less than the targets. With the counts
    /// NormalizeContrast passes, lowCount never exceeds highCount, so the low level is set by the
    /// time the loop returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static void FindPercentileLevels(
        int[] histogram,
        int offset,
        int lowCount,
        int highCount,
        out int lowLevel,
        out int highLevel)
    {
        lowLevel = 255;
        highLevel = 255;
        var cumulative = 0;
        var lowFound = false;
        for (var level = 0; level < 256; level++)
        {
            cumulative += histogram[offset + level];
            if (!lowFound && cumulative >= lowCount)
            {
                lowLevel = level;
                lowFound = true;
            }

            if (cumulative >= highCount)
            {
                highLevel = level;
                return;
            }
        }
    }

    /// <summary>
    /// Returns the background and foreground colours that KeyMaterialSource.TryMeasureText reports,
    /// in that order. When that call reports failure, a fixed pair of constants is returned
    /// instead.
    /// </summary>
    public static (RgbaColor, RgbaColor) DetectTextColors(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect region)
    {
        if (KeyMaterialSource.TryMeasureText(pixels, width, height, stride, region, out var background, out var foreground, out _))
            return (background, foreground);

        return (new RgbaColor(14, 18, 26, 235), new RgbaColor(255, 255, 255, 255));
    }

    /// <summary>
    /// Returns the mask that KeyMaterialSource.TryBuildTextMask produces. Unlike the other helpers
    /// here it has no fallback and throws InvalidOperationException when that call reports failure.
    /// </summary>
    public static BgraImage RequireTextMask(ReadOnlySpan<byte> pixels, int width, int height, int stride, int radius = 5)
    {
        if (KeyMaterialSource.TryBuildTextMask(pixels, width, height, stride, radius, out var mask))
            return mask;

        throw new InvalidOperationException(HashHelper.LookupString(315, 6980, 41, -1902850387));
    }

    /// <summary>
    /// Marks bright, nearly neutral pixels as text (black on white) when a darker neighbourhood
    /// within <paramref name="radius"/> confirms they sit on a background.
    /// </summary>
    public static BgraImage ThresholdTextMask(ReadOnlySpan<byte> pixels, int width, int height, int stride, int radius = 4)
    {
        var sourceStride = stride > 0 ? stride : width * 4;
        var count = width * height;
        // Two per-pixel planes at source size: luma, and a 0/1 flag for pixels bright and neutral
        // enough to be text candidates.
        var luma = new byte[count];
        var bright = new byte[count];
        for (var y = 0; y < height; y++)
        {
            var sourceRow = y * sourceStride;
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var offset = sourceRow + x * 4;
                var blue = pixels[offset];
                var green = pixels[offset + 1];
                var red = pixels[offset + 2];
                var max = Math.Max(red, Math.Max(green, blue));
                var min = Math.Min(red, Math.Min(green, blue));
                // Integer luma whose weights sum to 256, close to the 0.299/0.587/0.114 weights of
                // ITU-R BT.601; pure white gives (256*255)>>8 = 255.
                var value = (byte)((77 * red + 150 * green + 29 * blue) >> 8);
                luma[row + x] = value;
                // A candidate needs its brightest channel at 216 or more, luma at 210 or more and
                // a channel spread of at most 30, so saturated colours are excluded even when
                // bright.
                if (max >= 216 && value >= 210 && max - min <= 30)
                    bright[row + x] = 1;
            }
        }

        // First pass of a separable minimum filter: each entry is the darkest luma within radius
        // pixels on the same row, clipped at the edges. Taking the minimum of these over radius
        // rows above and below gives the darkest luma in the (2*radius+1) square around each
        // pixel.
        var rowMinimum = new byte[count];
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var from = Math.Max(0, x - radius);
                var to = Math.Min(width - 1, x + radius);
                byte min = 255;
                for (var i = from; i <= to; i++)
                {
                    var value = luma[row + i];
                    if (value < min)
                        min = value;
                }

                rowMinimum[row + x] = min;
            }
        }

        var outStride = width * 4;
        var output = new byte[outStride * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            var outRow = y * outStride;
            // The vertical window bounds depend only on y, so they are computed once per row.
            var from = Math.Max(0, y - radius);
            var to = Math.Min(height - 1, y + radius);
            for (var x = 0; x < width; x++)
            {
                var isText = false;
                // Only candidates pay for the vertical minimum; all other pixels stay background.
                if (bright[row + x] != 0)
                {
                    byte localMin = 255;
                    for (var i = from; i <= to; i++)
                    {
                        var value = rowMinimum[i * width + x];
                        if (value < localMin)
                            localMin = value;
                    }

                    // A candidate counts as text when its square holds a pixel at 150 or darker,
                    // or when it is at least 24 brighter than the darkest pixel there: luma 230
                    // with a neighbourhood minimum of 200 passes by 30.
                    if (localMin <= 150 || luma[row + x] - localMin >= 24)
                        isText = true;
                }

                var target = outRow + x * 4;
                // The output is inverted: text becomes black and everything else white, all
                // opaque.
                var shade = isText ? (byte)0 : (byte)255;
                output[target] = shade;
                output[target + 1] = shade;
                output[target + 2] = shade;
                output[target + 3] = 255;
            }
        }

        return new BgraImage(output, width, height, outStride);
    }

    /// <summary>
    /// Returns the text height that KeyMaterialSource.TryMeasureText reports. It returns 0 for an
    /// empty image, an empty region or a failed measurement, so a caller cannot tell these cases
    /// apart by value.
    /// </summary>
    public static int MeasureTextHeight(ReadOnlySpan<byte> pixels, int width, int height, int stride, PixelRect region)
    {
        if (width <= 0 || height <= 0)
            return 0;

        if (region.Width <= 0 || region.Height <= 0)
            return 0;

        if (KeyMaterialSource.TryMeasureText(pixels, width, height, stride, region, out _, out _, out var textHeight))
            return textHeight;

        return 0;
    }

    /// <summary>
    /// Compares two masks of identical size by sampling stroke pixels on a grid of every other row
    /// from 2 and every other column from 3, which leaves a margin. Probes that still fall outside
    /// the buffer read as bright in LumaAt. Different sizes, or anything under 8 pixels in either
    /// direction, count as not similar.
    /// </summary>
    public static bool ArePatternsSimilar(BgraImage previous, BgraImage current)
    {
        if (previous.Width != current.Width || previous.Height != current.Height)
            return false;

        if (previous.Width < 8 || previous.Height < 8)
            return false;

        var width = previous.Width;
        var height = previous.Height;
        var previousStride = previous.Stride > 0 ? previous.Stride : width * 4;
        var currentStride = current.Stride > 0 ? current.Stride : width * 4;
        ReadOnlySpan<byte> previousPixels = previous.Pixels;
        ReadOnlySpan<byte> currentPixels = current.Pixels;
        var previousCount = 0;
        var currentCount = 0;
        var shared = 0;
        for (var y = 2; y < height - 2; y += 2)
        {
            var previousRow = y * previousStride;
            var currentRow = y * currentStride;
            for (var x = 3; x < width - 3; x += 2)
            {
                var inPrevious = IsStrokePixel(previousPixels, previousStride, previousRow, x);
                var inCurrent = IsStrokePixel(currentPixels, currentStride, currentRow, x);
                if (inPrevious)
                    previousCount++;
                if (inCurrent)
                    currentCount++;
                if (inPrevious && inCurrent)
                    shared++;
            }
        }

        // When either image has fewer than 6 strokes, two blank images are similar, and otherwise
        // only counts within 6 of each other are.
        if (previousCount < 6 || currentCount < 6)
        {
            if (previousCount == 0 && currentCount == 0)
                return true;

            return Math.Abs(previousCount - currentCount) <= 6;
        }

        // Rejects growth beyond 18% plus 6, so previous 100 allows at most 124 current strokes.
        // Shrinking is not capped here; the overlap test below judges it.
        if (currentCount > previousCount * 1.18 + 6d)
            return false;

        // The share of common strokes is taken against the smaller count: previous 100, current
        // 110 and shared 60 give 0.6, which passes the 0.48 limit.
        return (double)shared / Math.Min(previousCount, currentCount) >= 0.48;
    }

    /// <summary>
    /// Uses the same grid sampling as ArePatternsSimilar, also tracks the rightmost sampled stroke
    /// column of each image, and leaves the decision to ClassifyStrokeCounts. The counts are reset
    /// first, so a size mismatch or an image under 8 pixels returns Unchanged with both counts 0.
    /// </summary>
    public static TypewriterStrokeStepKind ClassifyStrokeStep(
        BgraImage previous,
        BgraImage current,
        out int previousCount,
        out int currentCount)
    {
        previousCount = 0;
        currentCount = 0;
        if (previous.Width != current.Width || previous.Height != current.Height)
            return TypewriterStrokeStepKind.Unchanged;

        if (previous.Width < 8 || previous.Height < 8)
            return TypewriterStrokeStepKind.Unchanged;

        var width = previous.Width;
        var height = previous.Height;
        var previousStride = previous.Stride > 0 ? previous.Stride : width * 4;
        var currentStride = current.Stride > 0 ? current.Stride : width * 4;
        ReadOnlySpan<byte> previousPixels = previous.Pixels;
        ReadOnlySpan<byte> currentPixels = current.Pixels;
        var shared = 0;
        var previousMaxX = 0;
        var currentMaxX = 0;
        for (var y = 2; y < height - 2; y += 2)
        {
            var previousRow = y * previousStride;
            var currentRow = y * currentStride;
            for (var x = 3; x < width - 3; x += 2)
            {
                var inPrevious = IsStrokePixel(previousPixels, previousStride, previousRow, x);
                var inCurrent = IsStrokePixel(currentPixels, currentStride, currentRow, x);
                if (inPrevious)
                {
                    previousCount++;
                    if (x > previousMaxX)
                        previousMaxX = x;
                }

                if (inCurrent)
                {
                    currentCount++;
                    if (x > currentMaxX)
                        currentMaxX = x;
                }

                if (inPrevious && inCurrent)
                    shared++;
            }
        }

        return ClassifyStrokeCounts(previousCount, currentCount, shared, previousMaxX, currentMaxX);
    }

    /// <summary>
    /// The rules are tried in order, so their positions matter. With 200 previous strokes the
    /// tolerance is max(5, 12) = 12. Current 205 with 160 shared (overlap 0.8) is Unchanged,
    /// current 100 is NewLine because it is under 110, and current 240 with 170 shared (0.85) is
    /// Advance. Current 230 with 150 shared (0.75) falls through to the position test: it is Wrap
    /// unless the rightmost stroke moved at least 4 columns right.
    /// </summary>
    static TypewriterStrokeStepKind ClassifyStrokeCounts(
        int previousCount,
        int currentCount,
        int shared,
        int previousMaxX,
        int currentMaxX)
    {
        // Too few strokes before to judge anything.
        if (previousCount < 5)
            return TypewriterStrokeStepKind.Unchanged;

        // A drop to almost nothing after a mask with 10 or more strokes reads as a new line;
        // smaller masks remain Unchanged.
        if (currentCount < 5)
            return previousCount >= 10 ? TypewriterStrokeStepKind.NewLine : TypewriterStrokeStepKind.Unchanged;

        var overlapRatio = (double)shared / previousCount;
        var delta = currentCount - previousCount;
        // The count tolerance is 6% of the previous count, never below 5.
        var tolerance = Math.Max(5, (int)(previousCount * 0.06));
        if (Math.Abs(delta) <= tolerance && overlapRatio >= 0.76)
            return TypewriterStrokeStepKind.Unchanged;

        if (overlapRatio < 0.56 || currentCount < (int)(previousCount * 0.55))
            return TypewriterStrokeStepKind.NewLine;

        if (delta > tolerance && overlapRatio >= 0.78 && delta >= 10)
            return TypewriterStrokeStepKind.Advance;

        return currentMaxX < previousMaxX + 4
            ? TypewriterStrokeStepKind.Wrap
            : TypewriterStrokeStepKind.Advance;
    }

    /// <summary>
    /// A bright, nearly neutral pixel with darker pixels on both sides, horizontally or vertically.
    /// </summary>
    static bool IsStrokePixel(ReadOnlySpan<byte> pixels, int stride, int rowOffset, int x)
    {
        var offset = rowOffset + x * 4;
        // Pixels whose colour bytes would run past the buffer are not strokes.
        if (offset + 2 >= pixels.Length)
            return false;

        var blue = pixels[offset];
        var green = pixels[offset + 1];
        var red = pixels[offset + 2];
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        // Rejects pixels whose brightest channel is below 175 or whose channel spread exceeds 85,
        // before luma is computed.
        if (max < 175 || max - min > 85)
            return false;

        var luma = (77 * red + 150 * green + 29 * blue) >> 8;
        if (luma < 175)
            return false;

        // A neighbour counts as dark when it is at least 42 below the pixel, so luma 200 needs 158
        // or less. Each side is probed 3 and 4 pixels away, and either probe suffices.
        var threshold = luma - 42;
        var darkLeft = LumaAt(pixels, rowOffset + (x - 3) * 4) <= threshold
            || LumaAt(pixels, rowOffset + (x - 4) * 4) <= threshold;
        var darkRight = LumaAt(pixels, rowOffset + (x + 3) * 4) <= threshold
            || LumaAt(pixels, rowOffset + (x + 4) * 4) <= threshold;
        // A horizontal dark pair is enough; the vertical test runs only when the horizontal one
        // fails.
        if (darkLeft && darkRight)
            return true;

        // Vertical probes step by whole strides. Positions above the first row or past the end
        // give negative or overlong offsets, which LumaAt reports as 255; that is never dark,
        // since the threshold is at most 213.
        var darkAbove = LumaAt(pixels, rowOffset - 3 * stride + x * 4) <= threshold
            || LumaAt(pixels, rowOffset - 4 * stride + x * 4) <= threshold;
        var darkBelow = LumaAt(pixels, rowOffset + 3 * stride + x * 4) <= threshold
            || LumaAt(pixels, rowOffset + 4 * stride + x * 4) <= threshold;
        return darkAbove && darkBelow;
    }

    /// <summary>
    /// The unsigned comparison turns a negative offset into a huge value, so negative and overlong
    /// offsets both take the 255 path with a single test.
    /// </summary>
    static int LumaAt(ReadOnlySpan<byte> pixels, int offset)
    {
        if ((uint)(offset + 2) >= (uint)pixels.Length)
            return 255;

        return (77 * pixels[offset + 2] + 150 * pixels[offset + 1] + 29 * pixels[offset]) >> 8;
    }

    /// <summary>
    /// Upscales the frame 2x and marks bright, neutral pixels that stand out from a morphological
    /// background estimate as dark text on a white mask.
    /// </summary>
    public static BgraImage ApplyLocalContrastMask(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        // Non-positive sizes are raised to 1, so the filters and the upscale always have at least
        // one pixel.
        var sourceWidth = Math.Max(1, width);
        var sourceHeight = Math.Max(1, height);
        var sourceStride = stride > 0 ? stride : sourceWidth * 4;
        var count = sourceWidth * sourceHeight;
        var luma = new byte[count];
        for (var y = 0; y < sourceHeight; y++)
        {
            var sourceRow = y * sourceStride;
            var row = y * sourceWidth;
            for (var x = 0; x < sourceWidth; x++)
            {
                var offset = sourceRow + (x << 2);
                luma[row + x] = (byte)((77 * pixels[offset + 2] + 150 * pixels[offset + 1] + 29 * pixels[offset]) >> 8);
            }
        }

        // The filter radius grows with width: 760 or less gives 4, 1140 gives 6, and 1520 or wider
        // gives 8.
        var radius = Math.Clamp(sourceWidth / 190, 4, 8);
        var scratch = new byte[count];
        var eroded = new byte[count];
        var background = new byte[count];
        // A minimum then a maximum, each run as a row pass and a column pass over a (2*radius+1)
        // square, forms a grey-level opening. It removes bright details narrower than the window,
        // such as light strokes, and leaves the surrounding level as the background estimate;
        // scratch carries each intermediate row pass.
        FilterRows(luma, scratch, sourceWidth, sourceHeight, radius, takeMaximum: false);
        FilterColumns(scratch, eroded, sourceWidth, sourceHeight, radius, takeMaximum: false);
        FilterRows(eroded, scratch, sourceWidth, sourceHeight, radius, takeMaximum: true);
        FilterColumns(scratch, background, sourceWidth, sourceHeight, radius, takeMaximum: true);

        // The mask is built at double resolution from DoubleSize's output, while the background
        // and edge tests read the source-resolution arrays.
        var doubled = DoubleSize(pixels, sourceWidth, sourceHeight, sourceStride);
        var outWidth = doubled.Width;
        var outHeight = doubled.Height;
        var outStride = doubled.Stride;
        var doubledPixels = doubled.Pixels;
        var doubledLuma = new byte[outWidth * outHeight];
        for (var y = 0; y < outHeight; y++)
        {
            var pixelRow = y * outStride;
            var lumaRow = y * outWidth;
            for (var x = 0; x < outWidth; x++)
            {
                var offset = pixelRow + (x << 2);
                doubledLuma[lumaRow + x] = (byte)((77 * doubledPixels[offset + 2] + 150 * doubledPixels[offset + 1] + 29 * doubledPixels[offset]) >> 8);
            }
        }

        var output = new byte[outStride * outHeight];
        // The output starts white and opaque, and only text pixels are overwritten below.
        Array.Fill(output, (byte)255);
        for (var y = 0; y < outHeight; y++)
        {
            // Same row and weight selection as DoubleSize, used here to upsample the background
            // estimate so it lines up with the doubled pixels.
            var sourceY = (y - 1) >> 1;
            var topRow = Math.Clamp(sourceY, 0, sourceHeight - 1) * sourceWidth;
            var bottomRow = Math.Clamp(sourceY + 1, 0, sourceHeight - 1) * sourceWidth;
            var topWeight = y == 0 ? 4 : (y & 1) != 0 ? 3 : 1;
            var bottomWeight = 4 - topWeight;
            // Nearest source row for the edge probes, which look radius source pixels away in each
            // direction.
            var nearestY = Math.Min(sourceHeight - 1, y >> 1);
            var nearestRow = nearestY * sourceWidth;
            var aboveRow = Math.Max(0, nearestY - radius) * sourceWidth;
            var belowRow = Math.Min(sourceHeight - 1, nearestY + radius) * sourceWidth;
            var pixelRow = y * outStride;
            var lumaRow = y * outWidth;
            // A 9x9 window in doubled coordinates, clipped at the image edges, used for the local
            // minimum below.
            var windowTop = Math.Max(0, y - 4);
            var windowBottom = Math.Min(outHeight - 1, y + 4);
            for (var x = 0; x < outWidth; x++)
            {
                var value = doubledLuma[lumaRow + x];
                // Cheap rejections come first: a pixel needs luma 184 or more and a channel spread
                // of 36 or less.
                if (value < 184)
                    continue;

                var offset = pixelRow + (x << 2);
                var blue = doubledPixels[offset];
                var green = doubledPixels[offset + 1];
                var red = doubledPixels[offset + 2];
                var max = Math.Max(red, Math.Max(green, blue));
                var min = Math.Min(red, Math.Min(green, blue));
                if (max - min > 36)
                    continue;

                var sourceX = (x - 1) >> 1;
                var leftColumn = Math.Clamp(sourceX, 0, sourceWidth - 1);
                var rightColumn = Math.Clamp(sourceX + 1, 0, sourceWidth - 1);
                var leftWeight = x == 0 ? 4 : (x & 1) != 0 ? 3 : 1;
                var rightWeight = 4 - leftWeight;
                // Bilinear background at this output pixel, with the same 16-part weights and
                // rounding as DoubleSize.
                var localBackground = (background[topRow + leftColumn] * leftWeight * topWeight
                    + background[topRow + rightColumn] * rightWeight * topWeight
                    + background[bottomRow + leftColumn] * leftWeight * bottomWeight
                    + background[bottomRow + rightColumn] * rightWeight * bottomWeight
                    + 8) >> 4;
                var contrast = value - localBackground;
                // The pixel must be at least 12 brighter than the interpolated background.
                if (contrast < 12)
                    continue;

                var nearestX = Math.Min(sourceWidth - 1, x >> 1);
                var leftX = Math.Max(0, nearestX - radius);
                var rightX = Math.Min(sourceWidth - 1, nearestX + radius);
                // Edge test: the source luma radius pixels away on both sides, horizontally or
                // vertically, must be at least 10 darker than this pixel.
                var horizontalEdge = value - luma[nearestRow + leftX] >= 10 && value - luma[nearestRow + rightX] >= 10;
                var verticalEdge = value - luma[aboveRow + nearestX] >= 10 && value - luma[belowRow + nearestX] >= 10;
                if (!horizontalEdge && !verticalEdge)
                    continue;

                var windowLeft = Math.Max(0, x - 4);
                var windowRight = Math.Min(outWidth - 1, x + 4);
                byte windowMin = 255;
                for (var wy = windowTop; wy <= windowBottom; wy++)
                {
                    var windowRow = wy * outWidth;
                    for (var wx = windowLeft; wx <= windowRight; wx++)
                    {
                        var sample = doubledLuma[windowRow + wx];
                        if (sample < windowMin)
                            windowMin = sample;
                    }
                }

                // A pixel qualifies in one of two ways. On a dark background (160 or less) it
                // needs contrast of 38 and a pixel of 145 or less in the window. On any background
                // it can instead be very bright (218 or more) with contrast of 13 and a window
                // range of 34.
                var range = value - windowMin;
                var isText = (localBackground <= 160 && contrast >= 38 && windowMin <= 145)
                    || (value >= 218 && contrast >= 13 && range >= 34);
                if (!isText)
                    continue;

                // Darkness grows with contrast and is floored at 45. Background 120 with value 200
                // gives max(320, 80), clamped to 255, so the pixel is black. Background 205 with
                // value 225 and window minimum 180 gives max(160, 135) = 160, so the shade is 95.
                var strength = Math.Clamp(
                    localBackground <= 160
                        ? Math.Max(contrast * 4, (value - 180) * 4)
                        : Math.Max(contrast * 8, range * 3),
                    45,
                    255);
                var shade = (byte)(255 - strength);
                output[offset] = shade;
                output[offset + 1] = shade;
                output[offset + 2] = shade;
                output[offset + 3] = 255;
            }
        }

        return new BgraImage(output, outWidth, outHeight, outStride);
    }

    /// <summary>
    /// Sliding minimum or maximum along each row over x-radius..x+radius, clipped at the ends. The
    /// start value, 255 for a minimum and 0 for a maximum, is replaced by any real sample; source
    /// and target must be different arrays.
    /// </summary>
    static void FilterRows(byte[] source, byte[] target, int width, int height, int radius, bool takeMaximum)
    {
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var from = Math.Max(0, x - radius);
                var to = Math.Min(width - 1, x + radius);
                var result = takeMaximum ? (byte)0 : (byte)255;
                for (var i = from; i <= to; i++)
                {
                    var value = source[row + i];
                    if (takeMaximum ? value > result : value < result)
                        result = value;
                }

                target[row + x] = result;
            }
        }
    }

    /// <summary>
    /// Column counterpart of FilterRows, with the vertical bounds computed once per row. Source and
    /// target must be different arrays, since each output reads neighbouring inputs.
    /// </summary>
    static void FilterColumns(byte[] source, byte[] target, int width, int height, int radius, bool takeMaximum)
    {
        for (var y = 0; y < height; y++)
        {
            var from = Math.Max(0, y - radius);
            var to = Math.Min(height - 1, y + radius);
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var result = takeMaximum ? (byte)0 : (byte)255;
                for (var i = from; i <= to; i++)
                {
                    var value = source[i * width + x];
                    if (takeMaximum ? value > result : value < result)
                        result = value;
                }

                target[row + x] = result;
            }
        }
    }

    /// <summary>
    /// Combines up to four frames by keeping the darkest pixel; pixels that flicker strongly
    /// between frames are dimmed further.
    /// </summary>
    public static BgraImage MergeDarkestPixels(IReadOnlyList<BgraImage> frames)
    {
        // A null or empty list throws ArgumentException, with the message and parameter name
        // supplied by HashHelper.
        if (frames == null || frames.Count == 0)
            throw new ArgumentException(
                HashHelper.LookupString(316, 7021, 31, -1272991609),
                HashHelper.LookupString(317, 7052, 6, -198353377));

        // A single frame is returned directly without building a new image.
        if (frames.Count == 1)
            return frames[0];

        // At most four frames are combined, and later ones are ignored. Every frame is read at the
        // first frame's width and height, so each must be at least that large.
        var frameCount = Math.Min(frames.Count, 4);
        var width = frames[0].Width;
        var height = frames[0].Height;
        var outStride = width * 4;
        var output = new byte[outStride * height];
        var framePixels = new byte[frameCount][];
        var frameStrides = new int[frameCount];
        for (var i = 0; i < frameCount; i++)
        {
            framePixels[i] = frames[i].Pixels;
            frameStrides[i] = frames[i].Stride > 0 ? frames[i].Stride : outStride;
        }

        for (var y = 0; y < height; y++)
        {
            var outRow = y * outStride;
            for (var x = 0; x < width; x++)
            {
                var column = x * 4;
                var first = framePixels[0];
                var firstOffset = y * frameStrides[0] + column;
                var blue = first[firstOffset];
                var green = first[firstOffset + 1];
                var red = first[firstOffset + 2];
                // The first frame seeds both extremes. Ties keep the earlier frame's colour,
                // because only a strictly darker luma replaces it.
                var darkest = (77 * red + 150 * green + 29 * blue) >> 8;
                var brightest = darkest;
                for (var i = 1; i < frameCount; i++)
                {
                    var frame = framePixels[i];
                    var offset = y * frameStrides[i] + column;
                    var frameBlue = frame[offset];
                    var frameGreen = frame[offset + 1];
                    var frameRed = frame[offset + 2];
                    var frameLuma = (77 * frameRed + 150 * frameGreen + 29 * frameBlue) >> 8;
                    if (frameLuma < darkest)
                    {
                        darkest = frameLuma;
                        blue = frameBlue;
                        green = frameGreen;
                        red = frameRed;
                    }

                    if (frameLuma > brightest)
                        brightest = frameLuma;
                }

                var spread = brightest - darkest;
                var target = outRow + column;
                // Steady pixels (spread 26 or less) and pixels still bright in every frame
                // (darkest 168 or more) keep the darkest colour as is.
                if (spread <= 26 || darkest >= 168)
                {
                    output[target] = blue;
                    output[target + 1] = green;
                    output[target + 2] = red;
                    output[target + 3] = 255;
                }
                else
                {
                    // Otherwise the colour is scaled down linearly with the spread. Spread 66
                    // gives 256 - 40*200/80 = 156, about 61%, and spreads of 106 or more hit the
                    // floor of 56, about 22%.
                    var scale = Math.Clamp(256 - (spread - 26) * 200 / 80, 56, 256);
                    output[target] = (byte)((blue * scale) >> 8);
                    output[target + 1] = (byte)((green * scale) >> 8);
                    output[target + 2] = (byte)((red * scale) >> 8);
                    output[target + 3] = 255;
                }
            }
        }

        return new BgraImage(output, width, height, outStride);
    }

    /// <summary>
    /// Returns a verdict plus, for each of the two regions, the second and third items of its ink
    /// measurement. Invalid geometry, an empty region or a buffer shorter than height*stride yields
    /// false, zeros and 255s. A failed line analysis returns its third item for both regions, and a
    /// failed region measurement returns both regions' partial results.
    /// </summary>
    public static (bool, int, int, int, int) EvaluateRegionPair(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        PixelRect first,
        PixelRect second,
        IReadOnlyList<OcrLine> allLines)
    {
        if (width <= 0 || height <= 0 || stride < width * 4 || pixels.Length < height * stride || first.IsEmpty || second.IsEmpty)
            return (false, 0, 0, 255, 255);

        var lineInk = AnalyzeLineInk(pixels, width, height, stride, allLines);
        if (!lineInk.Item1)
            return (false, 0, 0, lineInk.Item3, lineInk.Item3);

        var firstInk = MeasureRegionInk(pixels, width, height, stride, first);
        var secondInk = MeasureRegionInk(pixels, width, height, stride, second);
        if (!firstInk.Item1 || !secondInk.Item1)
            return (false, firstInk.Item2, secondInk.Item2, firstInk.Item3, secondInk.Item3);

        // The larger of the two third items is tested, so both regions must meet the limit: at
        // most 96, or at most 125 when the line analysis' fourth item exceeds it by 48 or more.
        var darkest = Math.Max(firstInk.Item3, secondInk.Item3);
        var darkEnough = darkest <= 96 || (darkest <= 125 && lineInk.Item4 - darkest >= 48);
        // The first region's second item must be 28 or more and the second's 26 or less, at least
        // 18 apart: 40 and 20 pass, while 30 and 20 do not.
        var contrasting = firstInk.Item2 >= 28 && secondInk.Item2 <= 26 && firstInk.Item2 - secondInk.Item2 >= 18;
        return (darkEnough & contrasting, firstInk.Item2, secondInk.Item2, firstInk.Item3, secondInk.Item3);
    }

    /// <summary>
    /// Returns the first level whose running count reaches ceil(total*fraction), clamped to
    /// 1..total, so total 200 with fraction 0.9 targets 180. A non-positive total gives 0, and 255
    /// is returned if the histogram sums to less than the target.
    /// </summary>
    static int FindHistogramPercentile(ReadOnlySpan<int> histogram, int total, double fraction)
    {
        if (total <= 0)
            return 0;

        var target = Math.Clamp((int)Math.Ceiling(total * fraction), 1, total);
        var cumulative = 0;
        for (var level = 0; level < 256; level++)
        {
            cumulative += histogram[level];
            if (cumulative >= target)
                return level;
        }

        return 255;
    }

    /// <summary>
    /// Outcome of ClassifyStrokeCounts. ClassifyStrokeStep also returns Unchanged for images it
    /// cannot compare.
    /// </summary>
    public enum TypewriterStrokeStepKind
    {
        Unchanged = 0,
        Advance = 1,
        /// <summary>
        /// Returned by the last rule when the rightmost stroke has not moved at least 4 columns to
        /// the right.
        /// </summary>
        Wrap = 2,
        NewLine = 3,
    }
}
