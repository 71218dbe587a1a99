/*
 * Maps the JSON pronoun guide for one game: characters, roles and speaker pairs, each in a table
 * with case-insensitive keys. When JSON omits a field, the defaults give schema version 2, game id
 * "__global__" and empty tables.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class PronounGuideDocument
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 2;

    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = "__global__";

    [JsonPropertyName("characters")]
    public Dictionary<string, PronounCharacterProfile> Characters { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("roles")]
    public Dictionary<string, PronounCharacterProfile> Roles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("pairs")]
    public Dictionary<string, PronounPairRule> Pairs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
