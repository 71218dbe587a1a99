/*
 * Estimates the background and text colours of a rectangular text region in a frame with 4 bytes
 * per pixel, read as B, G, R and then a fourth byte. It also tests for colourful pixels beside a
 * region and resamples a frame through a homography. AnalyzeTextRegion works in four steps: it
 * takes per-channel median colours at the four corners of the region padded by 2 pixels, averages
 * the corners on the aligned side into a background, and decides between dark and light text from
 * Rec. 709 luma and a count of strokes. It then picks the text colour with SampleTextColor and
 * swaps in fixed near-black or near-white when contrast is too low. HasTextContrast and
 * WarpBilinear stand apart from that path.
 */
using System;
using System.Linq;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;

namespace ScreenTranslation;

public static class ScreenArTextAnalyzer
{
    /// <summary>
    /// Per-thread 96-byte scratch that SampleCornerColor splits into three 32-byte channel arrays;
    /// because it is ThreadStatic, each thread allocates its own on first use, so concurrent calls
    /// do not overwrite each other's samples.
    /// </summary>
    [ThreadStatic] private static byte[] sampleBuffer;

    public static BackdropSample AnalyzeTextRegion(ReadOnlySpan<byte> pixels, int width, int height, int stride, PixelRect region,
        ScreenArTextAlign align = ScreenArTextAlign.Left)
    {
        // A zero or negative size, or an empty buffer, yields the fixed fallback sample instead of
        // a measurement.
        if (width <= 0 || height <= 0 || pixels.IsEmpty)
        {
            return CreateDefaultSample();
        }

        // A stride of zero or less is treated as tightly packed rows of width*4 bytes.
        int rowStride = stride > 0 ? stride : width*4;
        int left = Math.Clamp(region.X, 0, width - 1);
        int top = Math.Clamp(region.Y, 0, height - 1);
        // Right and bottom are clamped to at least left and top, so a region off the frame
        // collapses to one column or row instead of inverting; for example X=90, Width=20 in a
        // 100-wide frame gives left 90 and right 99.
        int right = Math.Clamp(region.X + region.Width - 1, left, width - 1);
        int bottom = Math.Clamp(region.Y + region.Height - 1, top, height - 1);
        // The box is padded by 2 pixels, kept inside the frame, so the corners sample background
        // just outside the text.
        int outerLeft = Math.Max(0, left - 2);
        int outerTop = Math.Max(0, top - 2);
        int outerRight = Math.Min(width - 1, right + 2);
        int outerBottom = Math.Min(height - 1, bottom + 2);
        // The shift binds looser than the addition, so this is (outerLeft+outerRight)/2; the
        // midpoints split the padded box into four quadrants, one per corner sample.
        int midX = outerLeft + outerRight >> 1;
        int midY = outerTop + outerBottom >> 1;
        // The flags choose which outer row and which outer column of the quadrant are sampled, so
        // each corner reads its own two outer edges.
        RgbaColor topLeft = SampleCornerColor(pixels, rowStride, outerLeft, outerTop, midX, midY, true, true);
        RgbaColor topRight = SampleCornerColor(pixels, rowStride, midX, outerTop, outerRight, midY, true, false);
        RgbaColor bottomRight = SampleCornerColor(pixels, rowStride, midX, midY, outerRight, outerBottom, false, false);
        RgbaColor bottomLeft = SampleCornerColor(pixels, rowStride, outerLeft, midY, midX, outerBottom, false, true);
        double bgR;
        double bgG;
        double bgB;
        // Left alignment uses only the left corners, Right only the right corners, and any other
        // value averages all four.
        if (align == ScreenArTextAlign.Left)
        {
            bgR = (topLeft.R + bottomLeft.R)*0.5;
            bgG = (topLeft.G + bottomLeft.G)*0.5;
            bgB = (topLeft.B + bottomLeft.B)*0.5;
        }
        else
        {
            if (align == ScreenArTextAlign.Right)
            {
                bgR = (topRight.R + bottomRight.R)*0.5;
                bgG = (topRight.G + bottomRight.G)*0.5;
                bgB = (topRight.B + bottomRight.B)*0.5;
            }
            else
            {
                bgR = (topLeft.R + topRight.R + bottomRight.R + bottomLeft.R)*0.25;
                bgG = (topLeft.G + topRight.G + bottomRight.G + bottomLeft.G)*0.25;
                bgB = (topLeft.B + topRight.B + bottomRight.B + bottomLeft.B)*0.25;
            }
        }

        double bgLuma = 0.2126*bgR + 0.7152*bgG + 0.0722*bgB;
        // A background luma above 136 counts as light, so dark text is assumed; the stroke test
        // below can only switch this to dark, never back.
        bool darkText = bgLuma > 136;
        int scanLeft = left;
        int scanRight = right;
        // Luma of the left and right corner averages; a gap of at least 42 on a region at least 40
        // pixels wide narrows the scan to the aligned side, 45% of the width with a minimum of 16,
        // e.g. left 100, right 300 gives scanRight 100+90=190.
        double leftLuma = 0.2126*((topLeft.R + bottomLeft.R)*0.5) + 0.7152*((topLeft.G + bottomLeft.G)*0.5) + 0.0722*((topLeft.B + bottomLeft.B)*0.5);
        double rightLuma = 0.2126*((topRight.R + bottomRight.R)*0.5) + 0.7152*((topRight.G + bottomRight.G)*0.5) + 0.0722*((topRight.B + bottomRight.B)*0.5);
        if (Math.Abs(leftLuma - rightLuma) >= 42 && right - left >= 40)
        {
            if (align == ScreenArTextAlign.Left)
            {
                scanRight = left + Math.Max(16, (right - left)*45/100);
            }
            else
            {
                if (align == ScreenArTextAlign.Right)
                {
                    scanLeft = right - Math.Max(16, (right - left)*45/100);
                }
            }
        }

        double bgMax = Math.Max(bgR, Math.Max(bgG, bgB));
        // Mid-luma backgrounds are ambiguous by luma alone, so pixels inside the region are
        // counted; brightSaturated wins because midTone requires it to be false.
        bool brightSaturated = bgLuma >= 95 && bgLuma <= 150 && bgMax >= 165;
        bool midTone = !brightSaturated && bgLuma >= 78 && bgLuma <= 136;
        if (brightSaturated || midTone)
        {
            int darkCount = 0;
            int brightCount = 0;
            // Mid-tone uses 20% of background luma, at least 16 (bgLuma 100 gives 20); bright
            // saturated uses a fixed 28.
            double darkThreshold = midTone ? Math.Max(16.0, bgLuma*0.2) : 28;
            // The steps give roughly 29 columns by 25 rows whatever the region size.
            int stepX = Math.Max(1, (scanRight - scanLeft)/28);
            int stepY = Math.Max(1, (bottom - top)/24);
            for (int y = top; y <= bottom; y += stepY)
            {
                int rowOffset = y*rowStride;
                for (int x = scanLeft; x <= scanRight; x += stepX)
                {
                    int offset = rowOffset + (x << 2);
                    // Only offset+2 is bounds-checked because the fourth byte is never read;
                    // pixels past the buffer end are skipped.
                    if (offset + 2 < pixels.Length)
                    {
                        double luma = 0.2126*pixels[offset + 2] + 0.7152*pixels[offset + 1] + 0.0722*pixels[offset];
                        if (luma < bgLuma - darkThreshold)
                        {
                            darkCount++;
                        }
                        else
                        {
                            if (luma > bgLuma + 36)
                            {
                                brightCount++;
                            }
                        }
                    }
                }
            }

            // Saturated needs at least 4 dark samples and no fewer than bright ones; mid-tone
            // needs at least 6 dark samples with bright ones at most an eighth of them.
            bool hasDarkStrokes = brightSaturated
                ? darkCount >= brightCount && darkCount >= 4
                : darkCount >= 6 && brightCount*8 <= darkCount;
            if (hasDarkStrokes)
            {
                darkText = true;
            }
        }

        RgbaColor textColor = SampleTextColor(pixels, rowStride, scanLeft, top, scanRight, bottom, bgR, bgG, bgB, bgLuma, darkText);
        double textLuma = 0.2126*textColor.R + 0.7152*textColor.G + 0.0722*textColor.B;
        // Colourful text has a channel spread of at least 40 on an even background and is allowed
        // a smaller margin, e.g. dark text with bgLuma 180 and textLuma 100 (gap 80) is kept if
        // colourful (needs 65) but replaced if plain (needs 115).
        bool colorfulText = Math.Max(textColor.R, Math.Max(textColor.G, textColor.B)) - Math.Min(textColor.R, Math.Min(textColor.G, textColor.B)) >= 40 && Math.Abs(leftLuma - rightLuma) < 35;
        if (darkText)
        {
            if (bgLuma - textLuma < (colorfulText ? 65 : 115))
            {
                textColor = new RgbaColor(34, 36, 42, 255);
            }
        }
        else
        {
            if (textLuma - bgLuma < (colorfulText ? 75 : 105))
            {
                textColor = new RgbaColor(248, 250, 255, 255);
            }
        }

        return new BackdropSample(topLeft, topRight, bottomRight, bottomLeft, textColor, darkText, bgLuma);
    }

    /// <summary>
    /// Averages the samples that differ from the background in the expected direction, both in luma
    /// and in summed absolute RGB distance, over a grid of about 29 by 15; with fewer than 4 hits
    /// it returns a fixed colour.
    /// </summary>
    private static RgbaColor SampleTextColor(ReadOnlySpan<byte> pixels, int stride, int x0, int y0, int x1, int y1, double bgR,
        double bgG, double bgB, double bgLuma, bool darkText)
    {
        long sumR = 0L;
        long sumG = 0L;
        long sumB = 0L;
        int count = 0;
        int stepX = Math.Max(1, (x1 - x0)/28);
        int stepY = Math.Max(1, (y1 - y0)/14);
        for (int y = y0; y <= y1; y += stepY)
        {
            int rowOffset = y*stride;
            for (int x = x0; x <= x1; x += stepX)
            {
                int offset = rowOffset + (x << 2);
                if (offset + 2 < pixels.Length)
                {
                    int b = pixels[offset];
                    int g = pixels[offset + 1];
                    int r = pixels[offset + 2];
                    double luma = 0.2126*r + 0.7152*g + 0.0722*b;
                    double distance = Math.Abs(r - bgR) + Math.Abs(g - bgG) + Math.Abs(b - bgB);
                    bool isTextPixel;
                    if (darkText)
                    {
                        isTextPixel = luma < bgLuma - 32 && distance > 72;
                    }
                    else
                    {
                        isTextPixel = luma > bgLuma + 50 && distance > 100;
                    }

                    if (isTextPixel)
                    {
                        sumR += r;
                        sumG += g;
                        sumB += b;
                        count++;
                    }
                }
            }
        }

        if (count < 4)
        {
            if (darkText)
            {
                return new RgbaColor(42, 44, 48, 255);
            }

            return new RgbaColor(246, 248, 252, 255);
        }

        // Each sum divided by its count is at most 255, so the byte casts cannot wrap.
        byte red = (byte)(sumR/count);
        byte green = (byte)(sumG/count);
        byte blue = (byte)(sumB/count);
        double textLuma = 0.2126*red + 0.7152*green + 0.0722*blue;
        int chroma = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue));
        if (darkText)
        {
            // Dark text that is far enough below the background is darkened, to 0.9 of its value
            // when chromatic or 0.82 otherwise; light text at least 82 above is raised by 22 per
            // channel, capped at 255; any other average is replaced by the fixed colours.
            if (bgLuma - textLuma >= 42 || (chroma >= 28 && bgLuma - textLuma >= 32))
            {
                double scale = chroma >= 28 ? 0.9 : 0.82;
                return new RgbaColor((byte)(red*scale), (byte)(green*scale), (byte)(blue*scale), 255);
            }
        }

        if (!darkText && textLuma - bgLuma >= 82)
        {
            return new RgbaColor((byte)Math.Min(255, red + 22), (byte)Math.Min(255, green + 22), (byte)Math.Min(255, blue + 22), 255);
        }

        if (darkText)
        {
            return new RgbaColor(42, 44, 48, 255);
        }

        return new RgbaColor(246, 248, 252, 255);
    }

    /// <summary>
    /// Scans a strip that starts 1 pixel past the region's right edge and reaches 2 pixels above
    /// and below it, e.g. X=10, W=50, H=20 gives columns 61 to 87; it returns true when at least 12
    /// pixels have a channel spread of 55 or more with no channel at 245 or above. It returns false
    /// when disabled or when the input is empty.
    /// </summary>
    public static bool HasTextContrast(ReadOnlySpan<byte> pixels, int width, int height, int stride, PixelRect region, bool enabled)
    {
        if (enabled && width > 0)
        {
            if (!pixels.IsEmpty && height > 0)
            {
                int rowStride = stride > 0 ? stride : width*4;
                int left = Math.Clamp(region.X + region.Width + 1, 0, width - 1);
                int right = Math.Clamp(left + Math.Max(14, region.Height + 6), left, width - 1);
                int top = Math.Clamp(region.Y - 2, 0, height - 1);
                int bottom = Math.Clamp(region.Y + region.Height + 2, top, height - 1);
                int colorfulCount = 0;
                for (int y = top; y <= bottom; y++)
                {
                    int rowOffset = y*rowStride;
                    for (int x = left; x <= right; x++)
                    {
                        int offset = rowOffset + (x << 2);
                        if (offset + 2 < pixels.Length)
                        {
                            int b = pixels[offset];
                            int g = pixels[offset + 1];
                            int r = pixels[offset + 2];
                            int max = Math.Max(r, Math.Max(g, b));
                            int min = Math.Min(r, Math.Min(g, b));
                            if (max - min >= 55 && max < 245)
                            {
                                colorfulCount++;
                            }
                        }
                    }
                }

                return colorfulCount >= 12;
            }

            return false;
        }

        return false;
    }

    /// <summary>
    /// Maps each destination pixel centre through the homography into source coordinates, takes a
    /// bilinear blend of all four bytes, and fades the result near the source border; the
    /// destination is cleared first, so skipped pixels stay zero, but an early return on a size of
    /// 1 or less leaves it untouched.
    /// </summary>
    public static void WarpBilinear(ReadOnlySpan<byte> source, int sourceWidth, int sourceHeight, int sourceStride, Span<byte> destination,
        int destinationWidth, int destinationHeight, int destinationStride, Homography homography)
    {
        if (sourceWidth <= 1 || sourceHeight <= 1 || destinationWidth <= 1 || destinationHeight <= 1)
        {
            return;
        }

        destination.Clear();
        double h00 = homography.H00;
        double h01 = homography.H01;
        double h02 = homography.H02;
        double h10 = homography.H10;
        double h11 = homography.H11;
        double h12 = homography.H12;
        double h20 = homography.H20;
        double h21 = homography.H21;
        double h22 = homography.H22;
        // Keeping the maximum just below width-1 keeps ix+1 inside the source for the right and
        // lower neighbours.
        double maxX = sourceWidth - 1.001;
        double maxY = sourceHeight - 1.001;
        for (int y = 0; y < destinationHeight; y++)
        {
            // Terms that depend only on the row are computed once per row.
            double cy = y + 0.5;
            double partialX = h01*cy + h02;
            double partialY = h11*cy + h12;
            double partialW = h21*cy + h22;
            int rowOffset = y*destinationStride;
            for (int x = 0; x < destinationWidth; x++)
            {
                double cx = x + 0.5;
                double w = h20*cx + partialW;
                // A homogeneous w near zero has no finite source point, so the pixel is left
                // cleared.
                if (Math.Abs(w) < 1e-10)
                {
                    continue;
                }

                double invW = 1.0/w;
                double srcX = (h00*cx + partialX)*invW;
                double srcY = (h10*cx + partialY)*invW;
                // Points more than about one pixel outside the source are skipped.
                if (srcX < -1 || srcX > sourceWidth)
                {
                    continue;
                }

                if (srcY < -1 || srcY > sourceHeight)
                {
                    continue;
                }

                double edge = Math.Min(Math.Min(srcX, sourceWidth - 1 - srcX), Math.Min(srcY, sourceHeight - 1 - srcY));
                // Alpha ramps with distance to the nearest border: edge -1 gives 0, edge 0 gives
                // 0.4, and 1.5 or more gives 1; it scales all four bytes, including the fourth.
                double alpha = edge >= 1.5 ? 1.0 : Math.Clamp((edge + 1)/2.5, 0.0, 1.0);
                if (alpha <= 0.005)
                {
                    continue;
                }

                double clampedX = Math.Clamp(srcX, 0.0, maxX);
                double clampedY = Math.Clamp(srcY, 0.0, maxY);
                int ix = (int)clampedX;
                int iy = (int)clampedY;
                double fx = clampedX - ix;
                double fy = clampedY - iy;
                double invFx = 1.0 - fx;
                double invFy = 1.0 - fy;
                double w00 = invFx*invFy;
                double w10 = fx*invFy;
                double w01 = invFx*fy;
                double w11 = fx*fy;
                int row0 = iy*sourceStride;
                int row1 = (iy + 1)*sourceStride;
                int p00 = row0 + (ix << 2);
                // The shift binds looser than the addition, so this is (ix+1)*4.
                int p10 = row0 + (ix + 1 << 2);
                int p01 = row1 + (ix << 2);
                int p11 = row1 + (ix + 1 << 2);
                double c0 = source[p00]*w00 + source[p10]*w10 + source[p01]*w01 + source[p11]*w11;
                double c1 = source[p00 + 1]*w00 + source[p10 + 1]*w10 + source[p01 + 1]*w01 + source[p11 + 1]*w11;
                double c2 = source[p00 + 2]*w00 + source[p10 + 2]*w10 + source[p01 + 2]*w01 + source[p11 + 2]*w11;
                double c3 = source[p00 + 3]*w00 + source[p10 + 3]*w10 + source[p01 + 3]*w01 + source[p11 + 3]*w11;
                int target = rowOffset + (x << 2);
                destination[target] = (byte)Math.Clamp(c0*alpha, 0.0, 255.0);
                destination[target + 1] = (byte)Math.Clamp(c1*alpha, 0.0, 255.0);
                destination[target + 2] = (byte)Math.Clamp(c2*alpha, 0.0, 255.0);
                destination[target + 3] = (byte)Math.Clamp(c3*alpha, 0.0, 255.0);
            }
        }
    }

    /// <summary>
    /// Collects up to 16 samples along the chosen row and then fills up to 32 along the chosen
    /// column, stepping about a tenth of each span. Each channel is sorted on its own, so the
    /// median colour may mix values from different pixels; with no samples it returns a dark
    /// translucent colour.
    /// </summary>
    private static RgbaColor SampleCornerColor(ReadOnlySpan<byte> pixels, int stride, int x0, int y0, int x1, int y1, bool useTop,
        bool useLeft)
    {
        byte[] buffer = sampleBuffer ?? (sampleBuffer = new byte[96]);
        var reds = buffer.AsSpan(0, 32);
        var greens = buffer.AsSpan(32, 32);
        var blues = buffer.AsSpan(64, 32);
        int count = 0;
        int row = useTop ? y0 : y1;
        int column = useLeft ? x0 : x1;
        int stepX = Math.Max(1, (x1 - x0)/10);
        int stepY = Math.Max(1, (y1 - y0)/10);
        for (int x = x0; x <= x1 && count < 16; x += stepX)
        {
            int offset = row*stride + (x << 2);
            if (offset + 2 < pixels.Length)
            {
                reds[count] = pixels[offset + 2];
                greens[count] = pixels[offset + 1];
                blues[count] = pixels[offset];
                count++;
            }
        }

        for (int y = y0; y <= y1 && count < 32; y += stepY)
        {
            int offset = y*stride + (column << 2);
            if (offset + 2 < pixels.Length)
            {
                reds[count] = pixels[offset + 2];
                greens[count] = pixels[offset + 1];
                blues[count] = pixels[offset];
                count++;
            }
        }

        if (count == 0)
        {
            return new RgbaColor(16, 20, 28, 245);
        }

        reds.Slice(0, count).Sort();
        greens.Slice(0, count).Sort();
        blues.Slice(0, count).Sort();
        // For an even count this picks the upper of the two middle values.
        int median = count >> 1;
        return new RgbaColor(reds[median], greens[median], blues[median], 255);
    }

    /// <summary>
    /// The fallback gives four identical dark translucent corners, near-white text, the dark-text
    /// flag set to false and a background luma of 20.
    /// </summary>
    private static BackdropSample CreateDefaultSample()
    {
        RgbaColor backdrop = new RgbaColor(16, 20, 28, 244);
        RgbaColor text = new RgbaColor(248, 250, 255, 255);
        return new BackdropSample(backdrop, backdrop, backdrop, backdrop, text, false, 20.0);
    }
}
