/*
 * Immutable data types carry one screen-translation pass. A ScreenSnapshot holds ScreenSurface
 * objects. Each surface holds ScreenTextBlock items with source and translated text, layout hints
 * and a BackdropSample of colours. Each surface also stores a Homography as HomographyToScreen,
 * which can project single points, invert itself or export a 4×4 matrix. No type has setters: the
 * With* methods rebuild the object with one value swapped, so every change makes a new instance
 * and keeps the old one untouched.
 */
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;

namespace ScreenTranslation;

/// <summary>
/// Colours sampled at four corners, plus a foreground colour, a light-surface flag and a luma
/// value. All are stored exactly as passed, with no checks or derivation.
/// </summary>
public readonly struct BackdropSample
{
    public BackdropSample(
        RgbaColor topLeft,
        RgbaColor topRight,
        RgbaColor bottomRight,
        RgbaColor bottomLeft,
        RgbaColor foreground,
        bool isLightSurface,
        double backgroundLuma)
    {
        TopLeft = topLeft;
        TopRight = topRight;
        BottomRight = bottomRight;
        BottomLeft = bottomLeft;
        Foreground = foreground;
        IsLightSurface = isLightSurface;
        BackgroundLuma = backgroundLuma;
    }

    public RgbaColor TopLeft { get; }
    public RgbaColor TopRight { get; }
    public RgbaColor BottomRight { get; }
    public RgbaColor BottomLeft { get; }
    public RgbaColor Foreground { get; }
    public bool IsLightSurface { get; }
    public double BackgroundLuma { get; }

    /// <summary>
    /// Takes the rounded mean of the four corner colours, channel by channel. Adding 2 before
    /// shifting right by 2 rounds half up, so R values 10, 11, 11, 11 sum to 43, then 45 &gt;&gt; 2
    /// gives 11 rather than the truncated 10. For channels in 0–255 the largest sum is 1022, which
    /// shifts to 255, so the byte cast keeps the value.
    /// </summary>
    public RgbaColor AverageBackground => new(
        (byte)((TopLeft.R + TopRight.R + BottomRight.R + BottomLeft.R + 2) >> 2),
        (byte)((TopLeft.G + TopRight.G + BottomRight.G + BottomLeft.G + 2) >> 2),
        (byte)((TopLeft.B + TopRight.B + BottomRight.B + BottomLeft.B + 2) >> 2),
        (byte)((TopLeft.A + TopRight.A + BottomRight.A + BottomLeft.A + 2) >> 2));
}

/// <summary>
/// Homography <c>H</c> as 3×3 matrix mapping a source point to a target point.
/// <code>
/// [ H00 H01 H02 ]   [ x ]   [ u ]
/// [ H10 H11 H12 ] * [ y ] = [ v ]
/// [ H20 H21 H22 ]   [ 1 ]   [ w ]
/// </code>
/// Final coordinate is <c>(u/w, v/w)</c>.
/// </summary>
public readonly struct Homography
{
    /// <summary>
    /// The arguments are in row-major order, matching the matrix in the summary: the first three
    /// fill the top row.
    /// </summary>
    public Homography(
        double h00, double h01, double h02,
        double h10, double h11, double h12,
        double h20, double h21, double h22)
    {
        H00 = h00; H01 = h01; H02 = h02;
        H10 = h10; H11 = h11; H12 = h12;
        H20 = h20; H21 = h21; H22 = h22;
    }

    public double H00 { get; }
    public double H01 { get; }
    public double H02 { get; }
    public double H10 { get; }
    public double H11 { get; }
    public double H12 { get; }
    public double H20 { get; }
    public double H21 { get; }
    public double H22 { get; }

    public static Homography Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>
    /// Applies the matrix to (x, y, 1) and divides by w. With Identity, (0.5, 0.25) gives w = 1 and
    /// returns (0.5, 0.25). When w is within 1e-12 of zero, it returns (0, 0) instead of dividing.
    /// </summary>
    public (double U, double V) Project(double x, double y)
    {
        var w = H20 * x + H21 * y + H22;
        if (Math.Abs(w) < 1e-12) return (0, 0);
        var inv = 1.0 / w;
        return (
            (H00 * x + H01 * y + H02) * inv,
            (H10 * x + H11 * y + H12) * inv);
    }

    public bool TryInvert(out Homography inverse)
    {
        // 3x3 inverse via cofactors of the determinant.
        var det =
            H00 * (H11 * H22 - H12 * H21) -
            H01 * (H10 * H22 - H12 * H20) +
            H02 * (H10 * H21 - H11 * H20);

        // A NaN, infinite or near-zero determinant returns false. The out value is then Identity,
        // so callers must check the result before using it.
        if (double.IsFinite(det) == false || Math.Abs(det) < 1e-14)
        {
            inverse = Identity;
            return false;
        }

        var invDet = 1.0 / det;
        // These are the cofactors, placed in transposed order (the adjugate), so a, b and c form
        // the inverse's top row. Multiplying them by invDet below gives the true inverse.
        var a = H11 * H22 - H12 * H21;
        var b = -(H01 * H22 - H02 * H21);
        var c = H01 * H12 - H02 * H11;
        var d = -(H10 * H22 - H12 * H20);
        var e = H00 * H22 - H02 * H20;
        var f = -(H00 * H12 - H02 * H10);
        var g = H10 * H21 - H11 * H20;
        var h = -(H00 * H21 - H01 * H20);
        var i = H00 * H11 - H01 * H10;

        a *= invDet; b *= invDet; c *= invDet;
        d *= invDet; e *= invDet; f *= invDet;
        g *= invDet; h *= invDet; i *= invDet;

        // Normalize so the bottom-right entry is 1.
        if (Math.Abs(i) > 1e-12)
        {
            // Scaling every entry by one factor leaves the projected (u/w, v/w) unchanged, so this
            // only fixes the scale. Example: diag(2, 2, 1) has det 4, and a = e = 0.5 with i = 1,
            // so the result is diag(0.5, 0.5, 1). If i is within 1e-12 of zero, the unnormalized
            // inverse is returned.
            var scale = 1.0 / i;
            a *= scale; b *= scale; c *= scale;
            d *= scale; e *= scale; f *= scale;
            g *= scale; h *= scale;
            i = 1.0;
        }

        inverse = new Homography(
            a, b, c,
            d, e, f,
            g, h, i);
        return true;
    }

    /// <summary>
    /// 4×4 column-major matrix mapping the z = 0 plane through this homography,
    /// scaled so that <c>H22</c> becomes 1.
    /// </summary>
    public double[] ToMatrix4x4()
    {
        // The array is read column by column, so the rows are (H00, H01, 0, H02), (H10, H11, 0,
        // H12), (0, 0, 1, 0) and (H20, H21, 0, 1). This maps (x, y, 0, 1) to (u, v, 0, w) and
        // leaves z untouched. When H22 is within 1e-12 of zero the entries stay unscaled, yet the
        // last entry is still written as 1.
        var w = Math.Abs(H22) > 1e-12 ? 1.0 / H22 : 1.0;
        return new double[]
        {
            H00 * w,  H10 * w, 0, H20 * w,
            H01 * w,  H11 * w, 0, H21 * w,
            0,        0,       1, 0,
            H02 * w,  H12 * w, 0, 1
        };
    }
}

/// <summary>
/// One recognised piece of text: where it sits, the area to erase, its source and translated
/// strings, the sampled backdrop, and hints for font height, line count, style and alignment.
/// </summary>
public sealed class ScreenTextBlock
{
    public ScreenTextBlock(
        NormalizedRect bounds,
        NormalizedRect eraseBounds,
        string sourceEn,
        string translatedVi,
        ScreenArBlockKind blockKind,
        ScreenArTextAlign textAlign,
        BackdropSample backdrop,
        double fontHeightNorm,
        int maxLines,
        string sourceTier,
        bool isBold,
        bool isUppercase,
        string? trailingEmoji = null,
        NormalizedQuad? screenQuad = null)
    {
        Bounds = bounds;
        EraseBounds = eraseBounds;
        SourceEn = sourceEn;
        TranslatedVi = translatedVi;
        BlockKind = blockKind;
        TextAlign = textAlign;
        Backdrop = backdrop;
        FontHeightNorm = fontHeightNorm;
        MaxLines = maxLines;
        SourceTier = sourceTier;
        IsBold = isBold;
        IsUppercase = isUppercase;
        TrailingEmoji = trailingEmoji;
        ScreenQuad = screenQuad;
    }

    public NormalizedRect Bounds { get; }
    public NormalizedRect EraseBounds { get; }
    public string SourceEn { get; }
    public string TranslatedVi { get; }
    public ScreenArBlockKind BlockKind { get; }
    public ScreenArTextAlign TextAlign { get; }
    public BackdropSample Backdrop { get; }
    public double FontHeightNorm { get; }
    public int MaxLines { get; }
    public string SourceTier { get; }
    public bool IsBold { get; }
    public bool IsUppercase { get; }
    public string? TrailingEmoji { get; }
    /// <summary>
    /// Optional per-block quadrilateral in normalized surface space.
    /// </summary>
    public NormalizedQuad? ScreenQuad { get; }

    /// <summary>
    /// Each With* method copies every other property as is and replaces only the named one.
    /// Argument order must match the constructor, since several parameters share a type.
    /// </summary>
    public ScreenTextBlock WithTranslation(string translatedVi, string sourceTier)
        => new(Bounds, EraseBounds, SourceEn, translatedVi, BlockKind, TextAlign, Backdrop, FontHeightNorm, MaxLines, sourceTier, IsBold, IsUppercase, TrailingEmoji, ScreenQuad);

    public ScreenTextBlock WithBackdrop(BackdropSample sample)
        => new(Bounds, EraseBounds, SourceEn, TranslatedVi, BlockKind, TextAlign, sample, FontHeightNorm, MaxLines, SourceTier, IsBold, IsUppercase, TrailingEmoji, ScreenQuad);

    public ScreenTextBlock WithFontHeight(double fontHeightNorm)
        => new(Bounds, EraseBounds, SourceEn, TranslatedVi, BlockKind, TextAlign, Backdrop, fontHeightNorm, MaxLines, SourceTier, IsBold, IsUppercase, TrailingEmoji, ScreenQuad);

    /// <summary>
    /// The checks run in order. Blank translations are rejected first. Any trailing emoji then
    /// accepts the block. After that, the "echo" tier and translations equal to the source are both
    /// rejected.
    /// </summary>
    public bool HasRenderableText()
    {
        if (string.IsNullOrWhiteSpace(TranslatedVi)) return false;
        // A block carrying a trailing emoji bypasses the no-op checks below, since its
        // source and target text may be identical.
        if (string.IsNullOrEmpty(TrailingEmoji) == false) return true;
        if (string.Equals(SourceTier, "echo", StringComparison.Ordinal)) return false;
        var viTrimmed = TranslatedVi.AsSpan().Trim();
        var enTrimmed = SourceEn.AsSpan().Trim();
        // Both strings are trimmed and compared without regard to case, so "Start " against
        // "start" counts as untranslated and is not drawn.
        if (viTrimmed.Equals(enTrimmed, StringComparison.OrdinalIgnoreCase)) return false;
        if (viTrimmed.Length == 0) return false;
        return true;
    }
}

/// <summary>
/// One detected region of the screen: its id, kind, epoch, quad, canonical size, homography, sender
/// hint, blocks, menu flag, sway offsets and offline flag.
/// </summary>
public sealed class ScreenSurface
{
    public ScreenSurface(
        string surfaceId,
        ScreenArSurfaceKind kind,
        long epochId,
        NormalizedQuad planeQuad,
        double canonicalWidth,
        double canonicalHeight,
        Homography homographyToScreen,
        string senderHint,
        IReadOnlyList<ScreenTextBlock> blocks,
        bool isFullScreenMenu,
        double swayOffsetXNorm = 0,
        double swayOffsetYNorm = 0,
        bool isOfflineDocument = false)
    {
        SurfaceId = surfaceId;
        Kind = kind;
        EpochId = epochId;
        PlaneQuad = planeQuad;
        CanonicalWidth = canonicalWidth;
        CanonicalHeight = canonicalHeight;
        HomographyToScreen = homographyToScreen;
        SenderHint = senderHint;
        Blocks = blocks;
        IsFullScreenMenu = isFullScreenMenu;
        SwayOffsetXNorm = swayOffsetXNorm;
        SwayOffsetYNorm = swayOffsetYNorm;
        IsOfflineDocument = isOfflineDocument;
    }

    public string SurfaceId { get; }
    public ScreenArSurfaceKind Kind { get; }
    public long EpochId { get; }
    public NormalizedQuad PlaneQuad { get; }
    public double CanonicalWidth { get; }
    public double CanonicalHeight { get; }
    public Homography HomographyToScreen { get; }
    public string SenderHint { get; }
    public IReadOnlyList<ScreenTextBlock> Blocks { get; }
    public bool IsFullScreenMenu { get; }

    /// <summary>
    /// Global UI sway offset in normalized coordinates (relative to baseline = 0.0).
    /// </summary>
    public double SwayOffsetXNorm { get; }
    public double SwayOffsetYNorm { get; }

    public bool IsOfflineDocument { get; }

    /// <summary>
    /// Only the sway offsets change. The blocks list reference, the homography and the epoch carry
    /// over.
    /// </summary>
    public ScreenSurface WithSway(double swayXNorm, double swayYNorm) =>
        new(
            SurfaceId,
            Kind,
            EpochId,
            PlaneQuad,
            CanonicalWidth,
            CanonicalHeight,
            HomographyToScreen,
            SenderHint,
            Blocks,
            IsFullScreenMenu,
            swayXNorm,
            swayYNorm,
            IsOfflineDocument);

    /// <summary>
    /// Keeps the given list reference as is, so changing that list later shows through both
    /// surfaces.
    /// </summary>
    public ScreenSurface WithBlocks(IReadOnlyList<ScreenTextBlock> blocks) =>
        new(
            SurfaceId,
            Kind,
            EpochId,
            PlaneQuad,
            CanonicalWidth,
            CanonicalHeight,
            HomographyToScreen,
            SenderHint,
            blocks,
            IsFullScreenMenu,
            SwayOffsetXNorm,
            SwayOffsetYNorm,
            IsOfflineDocument);

    /// <summary>
    /// Changes only the epoch. The blocks list, quad and homography are shared with the source
    /// surface.
    /// </summary>
    public ScreenSurface WithEpoch(long epochId) =>
        new(
            SurfaceId,
            Kind,
            epochId,
            PlaneQuad,
            CanonicalWidth,
            CanonicalHeight,
            HomographyToScreen,
            SenderHint,
            Blocks,
            IsFullScreenMenu,
            SwayOffsetXNorm,
            SwayOffsetYNorm,
            IsOfflineDocument);
}

/// <summary>
/// Groups the surfaces of one epoch with a flag for whether any of them is a full-screen menu. The
/// flag is passed in, not computed from Surfaces.
/// </summary>
public sealed class ScreenSnapshot
{
    public ScreenSnapshot(long epochId, IReadOnlyList<ScreenSurface> surfaces, bool hasFullScreenMenu)
    {
        EpochId = epochId;
        Surfaces = surfaces;
        HasFullScreenMenu = hasFullScreenMenu;
    }

    public long EpochId { get; }
    public IReadOnlyList<ScreenSurface> Surfaces { get; }
    public bool HasFullScreenMenu { get; }
}

/// <summary>
/// Holds an on/off state for the overlay, along with a label naming where the change came from.
/// </summary>
public sealed class OverlayToggle
{
    public OverlayToggle(bool enabled, string source)
    {
        Enabled = enabled;
        Source = source;
    }

    public bool Enabled { get; }
    public string Source { get; }
}

/// <summary>
/// A summary line, or a single translation with its tier, provider, text pair and latency. Every
/// field except the flag, the message and the latency may be null.
/// </summary>
public sealed class TranslationRecord
{
    public TranslationRecord(
        bool isSystemSummary,
        string summaryMessage,
        string? sourceTier,
        string? providerLabel,
        string? sourceEn,
        string? translatedVi,
        double latencyMs,
        string? senderHint = null)
    {
        IsSystemSummary = isSystemSummary;
        SummaryMessage = summaryMessage;
        SourceTier = sourceTier;
        ProviderLabel = providerLabel;
        SourceEn = sourceEn;
        TranslatedVi = translatedVi;
        LatencyMs = latencyMs;
        SenderHint = senderHint;
    }

    public bool IsSystemSummary { get; }
    public string SummaryMessage { get; }
    public string? SourceTier { get; }
    public string? ProviderLabel { get; }
    public string? SourceEn { get; }
    public string? TranslatedVi { get; }
    public double LatencyMs { get; }
    public string? SenderHint { get; }
}
