namespace PS5Translator.Core.LiveAudio;

/// <summary>
/// Model-name markers for Gemini Live sessions.
/// </summary>
public static class GeminiLiveModelNames
{
    /// <summary>
    /// Native-audio models carry this part in their name; GeminiLiveClient gives them the
    /// transcriber setup instead of the translator one.
    /// </summary>
    public const string NativeAudioDefault = "native-audio";
}
