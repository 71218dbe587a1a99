/*
 * Maps one JSON pair rule of pronoun settings and derives a tone and a first-person plural from
 * it. ResolveSelfPlural falls back to ResolveTone, so an explicit tone string outranks the Formal
 * flag in both results.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class PronounPairRule
{
    [JsonPropertyName("self")]
    public string? Self { get; set; }

    [JsonPropertyName("other")]
    public string? Other { get; set; }

    [JsonPropertyName("self_plural")]
    public string? SelfPlural { get; set; }

    [JsonPropertyName("tone")]
    public string? Tone { get; set; }

    [JsonPropertyName("formal")]
    public bool? Formal { get; set; }

    [JsonPropertyName("updated_utc")]
    public string? UpdatedUtc { get; set; }

    public PronounTone ResolveTone()
    {
        // A non-blank Tone decides on its own: it is trimmed and lowercased, and any unlisted
        // value gives Neutral even when Formal is true.
        if (!string.IsNullOrWhiteSpace(Tone))
        {
            return Tone.Trim().ToLowerInvariant() switch
            {
                "formal" or "tone_key_3" or "tone_key_6" => PronounTone.Formal,
                "tone_key_2" or "intimate" or "tone_key_8" => PronounTone.Casual,
                "tone_key_4" or "tone_key_5" or "tone_key_9" or "tone_key_10" => PronounTone.Intimate,
                _ => PronounTone.Neutral,
            };
        }

        if (Formal == true)
            return PronounTone.Formal;

        if (string.Equals(Self, "나", StringComparison.OrdinalIgnoreCase))
            return PronounTone.Intimate;

        return PronounTone.Neutral;
    }

    public string? ResolveSelfPlural()
    {
        if (string.IsNullOrWhiteSpace(Self))
            return null;

        var key = Self.Trim().ToLowerInvariant();
        // Fixed Self values take priority over SelfPlural; for example, Self " 저 " gives "저희", and
        // "i" gives null whatever SelfPlural holds.
        if (key == "나")
            return "우리";
        if (key == "저")
            return "저희";
        if (key is "you" or "tú" or "tu" or "plural_key_5" or "plural_key_6")
            return "우리";
        if (key is "i")
            return null;

        if (!string.IsNullOrWhiteSpace(SelfPlural))
            return SelfPlural.Trim();

        // Fallback example: Self "me", no SelfPlural, blank Tone and Formal true resolve to
        // Formal, so the result is "저희".
        return ResolveTone() == PronounTone.Formal ? "저희" : "우리";
    }
}
