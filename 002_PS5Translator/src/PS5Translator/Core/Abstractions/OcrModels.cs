/*
 * Defines OCR result records: words and lines carry text, pixel bounds, a confidence and an
 * optional quad whose four corners are fractions of the frame size. NormalizedQuad builds these
 * quads from pixel rectangles or corners, checks that they are finite and non-degenerate, and
 * derives a text angle and an axis-aligned rectangle from them.
 */
using System;
using System.Collections.Generic;

namespace PS5Translator.Core.Abstractions;

public readonly record struct NormalizedQuad(
    float X0,
    float Y0,
    float X1,
    float Y1,
    float X2,
    float Y2,
    float X3,
    float Y3)
{
    /// <summary>
    /// Sums the absolute areas of triangles 0-1-2 and 0-2-3, doubled, so a quad whose corners are
    /// all collinear or coincide fails the threshold.
    /// </summary>
    public bool IsValid =>
        float.IsFinite(X0) && float.IsFinite(Y0) &&
        float.IsFinite(X1) && float.IsFinite(Y1) &&
        float.IsFinite(X2) && float.IsFinite(Y2) &&
        float.IsFinite(X3) && float.IsFinite(Y3) &&
        MathF.Abs((X1 - X0) * (Y2 - Y0) - (Y1 - Y0) * (X2 - X0)) +
        MathF.Abs((X2 - X0) * (Y3 - Y0) - (Y2 - Y0) * (X3 - X0)) > 1e-7f;

    /// <summary>
    /// Averages the top edge (corner 0 to 1) and bottom edge (corner 3 to 2); for top (0,0)-(1,0)
    /// and bottom (0,1)-(1,1), dx=1 and dy=0, giving 0 degrees.
    /// </summary>
    public double BaselineAngleDegrees()
    {
        double topDx = X1 - X0;
        double topDy = Y1 - Y0;
        double bottomDx = X2 - X3;
        double bottomDy = Y2 - Y3;
        double dx = (topDx + bottomDx) * 0.5;
        double dy = (topDy + bottomDy) * 0.5;
        return Math.Abs(dx) < 1e-7 && Math.Abs(dy) < 1e-7
            ? 0.0
            : Math.Atan2(dy, dx) * 180.0 / Math.PI;
    }

    public NormalizedRect ToBoundingRect()
    {
        float left = Math.Clamp(MathF.Min(MathF.Min(X0, X1), MathF.Min(X2, X3)), 0f, 1f);
        float top = Math.Clamp(MathF.Min(MathF.Min(Y0, Y1), MathF.Min(Y2, Y3)), 0f, 1f);
        // Using left and top as lower clamp bounds keeps width and height non-negative.
        float right = Math.Clamp(MathF.Max(MathF.Max(X0, X1), MathF.Max(X2, X3)), left, 1f);
        float bottom = Math.Clamp(MathF.Max(MathF.Max(Y0, Y1), MathF.Max(Y2, Y3)), top, 1f);
        return new NormalizedRect(left, top, Math.Max(0.0, right - left), Math.Max(0.0, bottom - top));
    }

    public static NormalizedQuad FromPixelRect(PixelRect rect, int frameWidth, int frameHeight)
    {
        // Math.Max(1, …) avoids division by zero for a zero or negative frame size.
        float scaleX = 1f / Math.Max(1, frameWidth);
        float scaleY = 1f / Math.Max(1, frameHeight);
        float left = Math.Clamp(rect.X * scaleX, 0f, 1f);
        float top = Math.Clamp(rect.Y * scaleY, 0f, 1f);
        float right = Math.Clamp((rect.X + rect.Width) * scaleX, left, 1f);
        float bottom = Math.Clamp((rect.Y + rect.Height) * scaleY, top, 1f);
        // Corners run top-left, top-right, bottom-right, bottom-left; X=100, Width=200 in a
        // 400-wide frame gives left 0.25, right 0.75.
        return new NormalizedQuad(left, top, right, top, right, bottom, left, bottom);
    }

    public static NormalizedQuad FromPixelCorners(
        float x0,
        float y0,
        float x1,
        float y1,
        float x2,
        float y2,
        float x3,
        float y3,
        int frameWidth,
        int frameHeight)
    {
        float scaleX = 1f / Math.Max(1, frameWidth);
        float scaleY = 1f / Math.Max(1, frameHeight);
        // Each coordinate is clamped on its own, so corners outside the frame are pulled onto its
        // edge.
        return new NormalizedQuad(
            Math.Clamp(x0 * scaleX, 0f, 1f),
            Math.Clamp(y0 * scaleY, 0f, 1f),
            Math.Clamp(x1 * scaleX, 0f, 1f),
            Math.Clamp(y1 * scaleY, 0f, 1f),
            Math.Clamp(x2 * scaleX, 0f, 1f),
            Math.Clamp(y2 * scaleY, 0f, 1f),
            Math.Clamp(x3 * scaleX, 0f, 1f),
            Math.Clamp(y3 * scaleY, 0f, 1f));
    }
}

public sealed record OcrWord(
    string Text,
    PixelRect Bounds,
    double Confidence = 1.0,
    NormalizedQuad? Quad = null);

public sealed record OcrLine(
    string Text,
    PixelRect Bounds,
    IReadOnlyList<OcrWord> Words,
    double Confidence = 1.0,
    NormalizedQuad? Quad = null);
