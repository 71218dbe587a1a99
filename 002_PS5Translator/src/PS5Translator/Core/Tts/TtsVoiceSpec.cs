/*
 * Describes one built-in text-to-speech voice as an immutable record and maps its quality badge to
 * a star string and a text key. Optional fields default to no pitch change (0 Hz offset, factor
 * 1.0), enabled, and any age group.
 */
namespace PS5Translator.Core.Tts;

/// <summary>Built-in voice spec.</summary>
public sealed record TtsVoiceSpec(
    string Id,
    string DisplayName,
    VoiceGender Gender,
    TtsEngineKind EngineKind,
    string NativeVoiceName,
    int PitchHzOffset = 0,
    double PitchFactor = 1.0,
    string AccentBadge = "",
    VoiceQualityBadge QualityBadge = VoiceQualityBadge.None,
    string TargetAgeGroup = "any",
    string QualityNote = "",
    bool DefaultDisabled = false)
{
    /// <summary>
    /// Basic shows zero filled stars and Premium five; None or any unlisted badge gives an empty
    /// string.
    /// </summary>
    public string QualitySymbol => QualityBadge switch
    {
        VoiceQualityBadge.Basic => "☆☆☆☆☆",
        VoiceQualityBadge.Good => "★★★☆☆",
        VoiceQualityBadge.Great => "★★★★☆",
        VoiceQualityBadge.Premium => "★★★★★",
        _ => ""
    };

    /// <summary>
    /// Unlisted badges, including None, fall through to an empty key.
    /// </summary>
    public string QualityKindKey => QualityBadge switch
    {
        VoiceQualityBadge.Basic => "lowQuality",
        VoiceQualityBadge.Good => "normal",
        VoiceQualityBadge.Great => "recommendedLocal",
        VoiceQualityBadge.Premium => "recommendedNeural",
        _ => ""
    };
}
