/*
 * Immutable snapshot holding a surface stability status, two change counts, a per-block mutation
 * mask and an optional dirty scan region; the constructor only assigns fields.
 */
namespace App.Media;

public readonly struct ScreenStabilitySnapshot
{
    public PS5Translator.Core.Modules.ScreenAr.SurfaceStabilityStatus Status { get; }

    public int TextChangedCount { get; }

    public int HighlightFlippedCount { get; }

    /// <summary>
    /// Only the array reference is stored, so anyone still holding that array can change its
    /// elements after construction.
    /// </summary>
    public bool[] MutatedBlockMask { get; }

    public PS5Translator.Core.Abstractions.NormalizedRect DirtyScanRegion { get; }

    public ScreenStabilitySnapshot(
        PS5Translator.Core.Modules.ScreenAr.SurfaceStabilityStatus status,
        int textChangedCount,
        int highlightFlippedCount,
        bool[] mutatedBlockMask,
        PS5Translator.Core.Abstractions.NormalizedRect dirtyScanRegion = default)
    {
        Status = status;
        TextChangedCount = textChangedCount;
        HighlightFlippedCount = highlightFlippedCount;
        MutatedBlockMask = mutatedBlockMask;
        DirtyScanRegion = dirtyScanRegion;
    }
}
