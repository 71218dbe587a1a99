/*
 * Converts and copies raw capture frames into 4-byte pixels laid out blue, green, red, alpha.
 * GetFrameByteCount and GetRowStride give the size and row pitch each layout expects. CopyFrame
 * sends a whole frame to the matching converter, and ConvertRegion does the same for a
 * sub-rectangle. The packed two-pixel path and the two-plane path share one fixed-point color
 * transform in WritePixel, which writes alpha 255; other layouts are row copies.
 */
using System;
using System.Runtime.CompilerServices;
using PS5Translator.Core.Modules.LiveSession;

namespace App.Media;

public static unsafe class PixelConverter
{
    /// <summary>
    /// Rgba and Nv12 use 2 bytes per pixel. Bgra is a full-size byte plane plus half-height chroma
    /// rows, so 1920x1080 gives 2073600 + 1920*540 = 3110400. I420 uses padded 3-byte rows, and
    /// anything else uses 4 bytes per pixel.
    /// </summary>
    public static int GetFrameByteCount(CaptureRawPixelLayout layout, int width, int height)
    {
        if (width <= 0 || height <= 0)
            return 0;
        switch (layout)
        {
            case CaptureRawPixelLayout.Rgba:
            case CaptureRawPixelLayout.Nv12:
                return width * height * 2;
            case CaptureRawPixelLayout.Bgra:
                return width * height + width * ((height + 1) / 2);
            case CaptureRawPixelLayout.I420:
                // & -4 clears the low two bits, rounding the row up to a multiple of 4: width 5
                // gives 15 + 3 = 18, then 16.
                return ((width * 3 + 3) & -4) * height;
            default:
                return width * height * 4;
        }
    }

    public static int GetRowStride(CaptureRawPixelLayout layout, int width)
    {
        switch (layout)
        {
            case CaptureRawPixelLayout.Rgba:
            case CaptureRawPixelLayout.Nv12:
                return width * 2;
            case CaptureRawPixelLayout.Bgra:
                return width;
            case CaptureRawPixelLayout.I420:
                return (width * 3 + 3) & -4;
            default:
                return width * 4;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ConvertYuyvToBgra(byte* src, int srcStride, byte* dst, int dstStride, int width, int height, bool uyvy)
    {
        // Each pair is four source bytes for two pixels sharing one U and V; width is halved
        // rounding down.
        int pairs = width >> 1;
        for (int row = 0; row < height; row++)
        {
            byte* source = src + (long)row * srcStride;
            byte* target = dst + (long)row * dstStride;
            for (int pair = 0; pair < pairs; pair++)
            {
                int luma0, u, luma1, v;
                if (!uyvy)
                {
                    luma0 = source[0];
                    u = source[1];
                    luma1 = source[2];
                    v = source[3];
                }
                else
                {
                    u = source[0];
                    luma0 = source[1];
                    v = source[2];
                    luma1 = source[3];
                }
                source += 4;

                // Chroma is centred on zero, and the coefficients are scaled by 256 to match the
                // >> 8 in WritePixel; u = v = 128 adds nothing and yields gray.
                u -= 128;
                v -= 128;
                int red = 459 * v;
                int green = -(55 * u + 136 * v);
                int blue = 541 * u;
                WritePixel(target, luma0, blue, green, red);
                WritePixel(target + 4, luma1, blue, green, red);
                target += 8;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ConvertNv12ToBgra(byte* src, int srcStride, byte* dst, int dstStride, int width, int height)
    {
        // The chroma plane begins right after height luma rows with the same stride; row >> 1
        // makes rows 2k and 2k+1 share chroma row k.
        byte* chromaPlane = src + (long)srcStride * height;
        int pairs = width >> 1;
        for (int row = 0; row < height; row++)
        {
            byte* luma = src + (long)row * srcStride;
            byte* chroma = chromaPlane + (long)(row >> 1) * srcStride;
            byte* target = dst + (long)row * dstStride;
            for (int pair = 0; pair < pairs; pair++)
            {
                int luma0 = luma[0];
                int luma1 = luma[1];
                int u = chroma[0] - 128;
                int v = chroma[1] - 128;
                luma += 2;
                chroma += 2;

                int red = 459 * v;
                int green = -(55 * u + 136 * v);
                int blue = 541 * u;
                WritePixel(target, luma0, blue, green, red);
                WritePixel(target + 4, luma1, blue, green, red);
                target += 8;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void CopyBgr24ToBgra32(byte* src, byte* dst, int dstStride, int width, int height, bool flipVertical)
    {
        // Source rows are padded to 4 bytes whatever the caller's stride, matching GetRowStride
        // for I420.
        int srcStride = (width * 3 + 3) & -4;
        for (int row = 0; row < height; row++)
        {
            // flipVertical reads source rows bottom-up, so the last stored row becomes the first
            // output row.
            int sourceRow = flipVertical ? height - 1 - row : row;
            byte* source = src + (long)sourceRow * srcStride;
            byte* target = dst + (long)row * dstStride;
            for (int x = 0; x < width; x++)
            {
                target[0] = source[0];
                target[1] = source[1];
                target[2] = source[2];
                target[3] = 255;
                source += 3;
                target += 4;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void CopyBgra32Rows(byte* src, byte* dst, int dstStride, int width, int height, bool flipVertical)
    {
        long rowBytes = width * 4L;
        for (int row = 0; row < height; row++)
        {
            int sourceRow = flipVertical ? height - 1 - row : row;
            // Source rows are tightly packed at width * 4 bytes; MemoryCopy throws if rowBytes
            // exceeds dstStride.
            byte* source = src + sourceRow * rowBytes;
            byte* target = dst + (long)row * dstStride;
            System.Buffer.MemoryCopy(source, target, dstStride, rowBytes);
            // Alpha is rewritten to 255 after the copy, so source alpha never reaches dst.
            for (int x = 0; x < width; x++)
                target[x * 4 + 3] = 255;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void CopyFrame(CaptureRawPixelLayout layout, byte* src, int srcStride, byte* dst, int dstStride, int width, int height)
    {
        // Rgba and Nv12 go through the packed path with opposite byte orders, Bgra through the
        // two-plane path, and I420 through the 24-bit copy.
        switch (layout)
        {
            case CaptureRawPixelLayout.Rgba:
                ConvertYuyvToBgra(src, srcStride, dst, dstStride, width, height, false);
                return;
            case CaptureRawPixelLayout.Nv12:
                ConvertYuyvToBgra(src, srcStride, dst, dstStride, width, height, true);
                return;
            case CaptureRawPixelLayout.Bgra:
                ConvertNv12ToBgra(src, srcStride, dst, dstStride, width, height);
                return;
            case CaptureRawPixelLayout.I420:
                CopyBgr24ToBgra32(src, dst, dstStride, width, height, false);
                return;
            default:
            {
                long rowBytes = width * 4L;
                // When both buffers are tightly packed the frame is one contiguous block and one
                // copy suffices; otherwise rows are copied one by one.
                if (srcStride == rowBytes && dstStride == rowBytes)
                {
                    long total = rowBytes * height;
                    System.Buffer.MemoryCopy(src, dst, total, total);
                    return;
                }
                for (int y = 0; y < height; y++)
                    System.Buffer.MemoryCopy(src + (long)y * srcStride, dst + (long)y * dstStride, dstStride, rowBytes);
                return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ConvertRegion(CaptureRawPixelLayout layout, byte* src, int srcStride, int srcWidth, int srcHeight, int x, int y, int width, int height, byte* dst, int dstStride)
    {
        // Only sizes are checked; the caller must keep x to x+width and y to y+height inside the
        // source, since offsets are not clamped.
        if (width <= 0 || height <= 0 || srcWidth <= 0 || srcHeight <= 0)
            return;

        if (layout is CaptureRawPixelLayout.Rgba or CaptureRawPixelLayout.Nv12)
        {
            bool uyvy = layout == CaptureRawPixelLayout.Nv12;
            for (int row = 0; row < height; row++)
            {
                byte* source = src + (long)(y + row) * srcStride;
                byte* target = dst + (long)row * dstStride;
                for (int column = 0; column < width; column++)
                {
                    int px = x + column;
                    // Pixel px sits in pair px >> 1, at byte offset 4 times that; for px = 5 the
                    // pair starts at byte 8, and an odd px takes the second luma.
                    byte* pair = source + ((long)(px >> 1) << 2);
                    int luma, u, v;
                    if (!uyvy)
                    {
                        luma = (px & 1) == 0 ? pair[0] : pair[2];
                        u = pair[1];
                        v = pair[3];
                    }
                    else
                    {
                        u = pair[0];
                        luma = (px & 1) == 0 ? pair[1] : pair[3];
                        v = pair[2];
                    }
                    u -= 128;
                    v -= 128;
                    WritePixel(target, luma, 541 * u, -(55 * u + 136 * v), 459 * v);
                    target += 4;
                }
            }
            return;
        }

        if (layout == CaptureRawPixelLayout.Bgra)
        {
            byte* chromaPlane = src + (long)srcStride * srcHeight;
            for (int row = 0; row < height; row++)
            {
                int sourceRow = y + row;
                byte* luma = src + (long)sourceRow * srcStride;
                byte* chroma = chromaPlane + (long)(sourceRow >> 1) * srcStride;
                byte* target = dst + (long)row * dstStride;
                for (int column = 0; column < width; column++)
                {
                    int px = x + column;
                    // U and V are interleaved per two columns, so px is rounded down to even: px =
                    // 7 reads U at 6 and V at 7.
                    int chromaX = px >> 1 << 1;
                    int u = chroma[chromaX] - 128;
                    int v = chroma[chromaX + 1] - 128;
                    WritePixel(target, luma[px], 541 * u, -(55 * u + 136 * v), 459 * v);
                    target += 4;
                }
            }
            return;
        }

        // Remaining layouts are copied as 4-byte pixels starting x * 4 bytes into each source row.
        long rowBytes = width * 4L;
        long offset = x * 4L;
        for (int row = 0; row < height; row++)
            System.Buffer.MemoryCopy(src + (long)(y + row) * srcStride + offset, dst + (long)row * dstStride, dstStride, rowBytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void WritePixel(byte* target, int luma, int blue, int green, int red)
    {
        // Luma below 16 clamps to 0 before scaling; luma 235 gives 219 * 298 = 65262, and with
        // zero chroma (65262 + 128) >> 8 = 255.
        int scaled = (luma - 16) * 298;
        if (scaled < 0)
            scaled = 0;
        // Addition binds tighter than >>, so the whole sum including the 128 rounding term is
        // shifted; negative sums stay negative and clamp to 0.
        target[0] = ClampToByte(scaled + blue + 128 >> 8);
        target[1] = ClampToByte(scaled + green + 128 >> 8);
        target[2] = ClampToByte(scaled + red + 128 >> 8);
        target[3] = 255;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static byte ClampToByte(int value)
    {
        return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
    }
}
