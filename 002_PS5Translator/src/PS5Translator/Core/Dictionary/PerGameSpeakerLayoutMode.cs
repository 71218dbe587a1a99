namespace PS5Translator.Core.Pronouns;

/// <summary>
/// Values of PerGameStudioConfig.SpeakerLayoutMode, which is stored as a number in the studio
/// JSON (the studio's layout box saves its selected index).
/// </summary>
public static class PerGameSpeakerLayoutMode
{
    /// <summary>The default: where speaker names sit is worked out from the subtitle context.</summary>
    public const int ContextDriven = 0;
}
