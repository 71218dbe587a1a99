/*
 * Five tones; declaration order gives them values zero to four.
 */
namespace PS5Translator.Windows.Modules.TtsAndVoice;

public enum TtsModuleStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
