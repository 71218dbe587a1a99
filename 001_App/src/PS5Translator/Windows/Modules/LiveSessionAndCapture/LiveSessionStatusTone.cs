/*
 * Five status tones, from Neutral (value 0, the default) to Error.
 */
namespace PS5Translator.Windows.Modules.LiveSessionAndCapture;

public enum LiveSessionStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
