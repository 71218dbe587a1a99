/*
 * Sizing helpers for video output: fit a frame inside a box at the source aspect ratio, scale a
 * size to even pixel dimensions, and decide whether an update prompt may be shown.
 */
using System;

namespace App.Media;

public static class FrameGeometry
{
    public static (double Width, double Height) FitAspectRatio(double width, double height, int sourceWidth, int sourceHeight)
    {
        // Letterbox fit. A non-positive source dimension falls back to 1920 or 1080. Example: a
        // 1000x500 box with 1920x1080 source has ratio 2.0, which is at least 1.777, so the result
        // is height 500 and width about 888.9.
        if (width <= 0d || height <= 0d) return (0d, 0d);
        double aspect = (sourceWidth > 0 ? sourceWidth : 1920d) / (sourceHeight > 0 ? sourceHeight : 1080d);
        if (width / height >= aspect)
        {
            double fittedHeight = height;
            double fittedWidth = fittedHeight * aspect;
            return (Math.Min(width, fittedWidth), fittedHeight);
        }

        // Box narrower than the source ratio: the width is kept and the height shrinks. For
        // example, 800x800 becomes (800, 450).
        return (width, Math.Min(height, width / aspect));
    }

    public static (int Width, int Height) ScaleToEvenSize(double width, double height, double scaleX, double scaleY)
    {
        // Scale factors outside the open range 0.25 to 8 are treated as 1.
        double sx = scaleX > 0.25 && scaleX < 8d ? scaleX : 1d;
        double sy = scaleY > 0.25 && scaleY < 8d ? scaleY : 1d;
        int scaledWidth = (int)Math.Round(width * sx);
        int scaledHeight = (int)Math.Round(height * sy);
        if (scaledWidth < 16 || scaledHeight < 16) return (0, 0);
        // Odd sizes above 16 drop by one to become even. For example, 1001x563 becomes 1000x562.
        if ((scaledWidth & 1) != 0 && scaledWidth > 16) scaledWidth--;
        if ((scaledHeight & 1) != 0 && scaledHeight > 16) scaledHeight--;
        return (scaledWidth, scaledHeight);
    }

    public static bool CanPromptForUpdate(bool gateEnabled, bool ready, bool blocked)
    {
        // With the gate off the prompt is always allowed, whatever the other flags say.
        if (!gateEnabled) return true;
        return ready && !blocked;
    }
}
