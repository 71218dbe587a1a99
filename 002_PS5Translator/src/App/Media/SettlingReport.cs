/*
 * Immutable result reporting whether a new settled candidate exists, the candidate region itself,
 * and settled and moving tile counts.
 */
namespace App.Media;

public readonly struct SettlingReport
{
    public SettlingReport(
        bool hasNewSettledCandidate,
        RegionStabilityInfo candidate,
        int settledTileCount,
        int movingTileCount)
    {
        HasNewSettledCandidate = hasNewSettledCandidate;
        // Stored regardless of hasNewSettledCandidate, so callers should check that flag before
        // using Candidate.
        Candidate = candidate;
        SettledTileCount = settledTileCount;
        MovingTileCount = movingTileCount;
    }

    public bool HasNewSettledCandidate { get; }

    public RegionStabilityInfo Candidate { get; }

    public int SettledTileCount { get; }

    public int MovingTileCount { get; }
}
