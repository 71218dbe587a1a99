/*
 * Five tones; unset fields of this type default to Neutral.
 */
namespace PS5Translator.Windows.Modules.StudioAndPresets;

public enum StudioModuleStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
