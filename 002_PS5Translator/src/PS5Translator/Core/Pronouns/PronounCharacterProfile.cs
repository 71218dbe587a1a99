/*
 * A JSON model for one character's profile in a pronoun guide. Gender and age default to "Unknown"
 * and tone to "Neutral" when their keys are missing, while role and aliases stay null. Voice id is
 * left out of the output when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class PronounCharacterProfile
{
    [JsonPropertyName("gender")]
    public string Gender { get; set; } = "Unknown";

    [JsonPropertyName("age")]
    public string Age { get; set; } = "Unknown";

    [JsonPropertyName("default_tone")]
    public string DefaultTone { get; set; } = "Neutral";

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("aliases")]
    public List<string>? Aliases { get; set; }

    [JsonPropertyName("voice_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VoiceId { get; set; }

    /// <summary>
    /// Left out of the output while zero, so profiles that have never been checked carry no
    /// entity_check_count key.
    /// </summary>
    [JsonPropertyName("entity_check_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int EntityCheckCount { get; set; }

    /// <summary>
    /// Set when the user edited the entry by hand. Omitted from output when false.
    /// </summary>
    [JsonPropertyName("edited_by_user")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EditedByUser { get; set; }
}
