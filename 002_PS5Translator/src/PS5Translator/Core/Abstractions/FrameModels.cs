using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PS5Translator.Core.Abstractions;

/// <summary>A rectangle in pixels of a frame.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>A rectangle in fractions (0..1) of a frame's width and height.</summary>
public readonly record struct NormalizedRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;
}

public readonly record struct RgbaColor(byte R, byte G, byte B, byte A);

/// <summary>One captured BGRA frame; PreCroppedRoi is set when the pixels are already a crop of a FullFrameWidth x FullFrameHeight frame.</summary>
public sealed record FrameSnapshot(
    byte[] BgraPixels,
    int Width,
    int Height,
    int Stride,
    ulong SequenceId,
    DateTimeOffset CapturedAtUtc,
    PixelRect? PreCroppedRoi,
    int FullFrameWidth,
    int FullFrameHeight);

public sealed record OcrResult(string FullText, IReadOnlyList<OcrLine> Lines, double AverageConfidence, string EngineName)
{
    public static OcrResult Empty(string engineName) => new(string.Empty, Array.Empty<OcrLine>(), 0d, engineName);
}

/// <summary>A running picture source (Remote Play session, capture card, window) that hands out frames.</summary>
public interface IFrameSource
{
    string SourceName { get; }

    bool IsRunning { get; }

    Task StartAsync(CancellationToken ct = default);

    ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, CancellationToken ct = default);

    ValueTask<FrameSnapshot?> CaptureFrameAsync(ulong frameId, NormalizedRect region, CancellationToken ct = default);
}
