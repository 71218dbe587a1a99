/*
 * Status tones ordered Neutral to Error; Neutral is the zero default.
 */
namespace PS5Translator.Windows.Modules.Ps5Bridge;

public enum Ps5ModuleStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
