/*
 * Top-level JSON bundle that pairs a game's pronoun guide with its per-game studio config under
 * snake_case keys.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class GameRulesBundleDto
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 2;

    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = "phasmophobia";

    /// <summary>
    /// Set when the object is constructed, in round-trip "o" format.
    /// </summary>
    [JsonPropertyName("exported_utc")]
    public string ExportedUtc { get; set; } = DateTimeOffset.UtcNow.ToString("o");

    /// <summary>
    /// Starts null despite the non-nullable type, so it must be assigned or read from JSON before
    /// use.
    /// </summary>
    [JsonPropertyName("pronouns")]
    public PronounGuideDocument Pronouns { get; set; } = null!;

    [JsonPropertyName("studio")]
    public PerGameStudioConfig Studio { get; set; } = null!;
}
