/*
 * Six engine modes; Standard is 0 and thus the default.
 */
using PS5Translator.Core.Translation;

namespace PS5Translator.Windows.Services;

public enum TtsEngineMode
{
    Standard,
    Neural,
    Hybrid,
    Cloud,
    Local,
    Offline,
}
