/*
 * Immutable record pairing a menu region's normalized and pixel bounds with its source text,
 * translation, colors and tier.
 */
using PS5Translator.Core.Abstractions;

namespace PS5Translator.Core.Pipeline;

public sealed record MenuOverlayBox(
    NormalizedRect NormalizedBounds,
    PixelRect PixelBounds,
    string SourceEn,
    string TranslatedVi,
    RgbaColor BackgroundColor,
    RgbaColor ForegroundColor,
    string SourceTier);
