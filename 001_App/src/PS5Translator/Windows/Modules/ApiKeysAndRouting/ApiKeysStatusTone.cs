/*
 * Tone passed with each message through ApiKeysViewContext.ShowStatus.
 */
namespace PS5Translator.Windows.Modules.ApiKeysAndRouting;

public enum ApiKeysStatusTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
}
