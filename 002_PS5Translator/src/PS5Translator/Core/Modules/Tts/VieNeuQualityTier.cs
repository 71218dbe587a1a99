/*
 * Two VieNeu quality tiers; Standard is zero and so is the default.
 */
namespace PS5Translator.Core.Modules.Tts;

public enum VieNeuQualityTier
{
    Standard = 0,
    High = 1,
}
