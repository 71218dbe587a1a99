/*
 * Outcome of an API key check, with masked key and message.
 */
namespace PS5Translator.Core.Translation;

public sealed record ApiKeyValidationResult(bool IsValid, string MaskedKey, string Message, string? DetectedOtherProvider = null);
