namespace ScreenTranslation;

/// <summary>
/// Texts GlossaryResolver.BuildStatusText returns for the studio summary: a title, the resource
/// key of the status dot's brush, the one-line summary and the three count texts.
/// </summary>
public sealed record StatusTexts(
    string TitleText,
    string DotResourceKey,
    string BadgeSummaryText,
    string PairText,
    string CharacterText,
    string GlossaryText);

/// <summary>
/// What GlossaryResolver.CreateTextInfo found for a prompt text: whether there is text, the id of
/// the preset it matches (null when none), whether it is custom text matching no preset, and the
/// hint to show.
/// </summary>
public sealed record PresetMatchResult(
    bool HasText,
    string? MatchedPresetId,
    bool IsCustomUnmatched,
    string DescriptionText);
