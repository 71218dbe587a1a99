/*
 * Immutable outcome of one translation: the text, the provider and model that produced it, the
 * latency, and whether it came from cache.
 */
namespace PS5Translator.Core.Translation;

public sealed record TranslationResult(
    string TranslatedText,
    string SourceTier,
    string ProviderName,
    string ModelName,
    double LatencyMs,
    bool FromCache,
    string? KeySlotLabel = null);
