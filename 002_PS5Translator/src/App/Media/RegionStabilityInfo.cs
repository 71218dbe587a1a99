/*
 * Immutable value that pairs a normalized rectangle with a full-screen-menu flag and two tile
 * counts; the constructor copies each argument unchanged and performs no validation or range
 * checks.
 */
using PS5Translator.Core.Abstractions;

namespace App.Media;

public readonly struct RegionStabilityInfo
{
    public RegionStabilityInfo(
        NormalizedRect bounds,
        bool isFullScreenMenu,
        int stableTileCount,
        int highEdgeTileCount)
    {
        Bounds = bounds;
        IsFullScreenMenu = isFullScreenMenu;
        StableTileCount = stableTileCount;
        HighEdgeTileCount = highEdgeTileCount;
    }

    public NormalizedRect Bounds { get; }

    public bool IsFullScreenMenu { get; }

    public int StableTileCount { get; }

    public int HighEdgeTileCount { get; }
}
