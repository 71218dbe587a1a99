/*
 * Status tones; casting an integer outside zero to four gives an unnamed value.
 */
namespace PS5Translator.Windows.Modules.TvAndLanCompanion;

public enum TvModuleStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
