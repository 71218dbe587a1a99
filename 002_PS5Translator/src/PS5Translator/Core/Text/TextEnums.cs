/*
 * Subtitle text enums for source cover style, layout mode, layout probe signals and pacing mode;
 * each defaults to its zero member.
 */
namespace PS5Translator.Core.Text;

public enum SourceCoverStyle
{
    None = 0,
    Blur = 1,
}

public enum SubtitleLayoutMode
{
    Bottom = 0,
    Top = 1,
    Split = 2,
    Floating = 3,
}

public enum SubtitleLayoutProbeSignal
{
    None = 0,
    Overflow = 1,
    Collision = 2,
    Clipped = 3,
    Fits = 4,
}

public enum SubtitlePacingMode
{
    Fixed = 0,
    Adaptive = 1,
    Manual = 2,
}
