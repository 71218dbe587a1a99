/*
 * One glossary term as read from JSON; keep_original (or a blank target) makes the source text its
 * own translation.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class GameGlossaryEntryDto
{
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("target")]
    public string Target { get; set; } = string.Empty;

    [JsonPropertyName("keep_original")]
    public bool KeepOriginal { get; set; }
}
