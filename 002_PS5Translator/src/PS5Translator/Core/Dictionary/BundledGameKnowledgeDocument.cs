/*
 * Describes the JSON layout of bundled per-game knowledge: a document holding a list of game
 * entries, each carrying identification data, a context prompt, a core glossary and pronoun
 * profiles. After deserialization, each entry can be turned into two working objects. One is a
 * pronoun guide built from its character, role and pair maps. The other is a default studio config
 * whose style prompt comes from the era preset and whose glossary is copied from the core
 * glossary.
 */
using System.Text.Json.Serialization;
using PronounGuides;
using PS5Translator.Core.Pronouns;

namespace PS5Translator.Core.Dictionary;

public sealed class BundledGameKnowledgeDocument
{
    /// <summary>
    /// Stays 3 when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 3;

    [JsonPropertyName("generated_utc")]
    public string? GeneratedUtc { get; set; }

    /// <summary>
    /// Read as stored; nothing here keeps it in step with Games.Count.
    /// </summary>
    [JsonPropertyName("game_count")]
    public int GameCount { get; set; }

    [JsonPropertyName("games")]
    public List<BundledGameKnowledgeEntry> Games { get; set; } = new();
}

public sealed class BundledGameKnowledgeEntry
{
    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("is_featured")]
    public bool IsFeatured { get; set; }

    /// <summary>
    /// An absent value falls back to "Modern"; an unrecognised one resolves to Default in
    /// ResolveEraProfile.
    /// </summary>
    [JsonPropertyName("era_profile")]
    public string EraProfile { get; set; } = "Modern";

    [JsonPropertyName("aliases")]
    public List<string> Aliases { get; set; } = new();

    [JsonPropertyName("process_names")]
    public List<string> ProcessNames { get; set; } = new();

    [JsonPropertyName("signature_tokens")]
    public List<string> SignatureTokens { get; set; } = new();

    [JsonPropertyName("context_prompt")]
    public string ContextPrompt { get; set; } = string.Empty;

    [JsonPropertyName("core_glossary")]
    public List<GameGlossaryEntryDto> CoreGlossary { get; set; } = new();

    /// <summary>
    /// The case-insensitive comparer belongs to these default instances; a dictionary assigned
    /// through the setter keeps its own comparer.
    /// </summary>
    [JsonPropertyName("characters")]
    public Dictionary<string, PronounCharacterProfile> Characters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("roles")]
    public Dictionary<string, PronounCharacterProfile> Roles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("pairs")]
    public Dictionary<string, PronounPairRule> Pairs { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public SessionEraProfile ResolveEraProfile()
    {
        // The match is exact after trimming, so " Retro " gives Retro, while "retro" or null gives
        // Default.
        var normalized = EraProfile?.Trim();
        return normalized switch
        {
            "Classic" => SessionEraProfile.Classic,
            "Retro" => SessionEraProfile.Retro,
            "Futuristic" => SessionEraProfile.Futuristic,
            "Minimal" => SessionEraProfile.Minimal,
            "Modern" => SessionEraProfile.Modern,
            "Custom" => SessionEraProfile.Custom,
            _ => SessionEraProfile.Default
        };
    }

    public PronounGuideDocument ToPronounGuideDocument()
    {
        // The entry's dictionaries are passed by reference, so changes made through the guide show
        // in the entry; a null map is replaced with a new empty case-insensitive one.
        return new PronounGuideDocument
        {
            SchemaVersion = 2,
            GameId = GameId,
            Characters = Characters ?? new Dictionary<string, PronounCharacterProfile>(StringComparer.OrdinalIgnoreCase),
            Roles = Roles ?? new Dictionary<string, PronounCharacterProfile>(StringComparer.OrdinalIgnoreCase),
            Pairs = Pairs ?? new Dictionary<string, PronounPairRule>(StringComparer.OrdinalIgnoreCase)
        };
    }

    public PerGameStudioConfig ToDefaultStudioConfig()
    {
        var preset = PresetCatalog.PresetForEra(ResolveEraProfile());
        return new PerGameStudioConfig
        {
            SchemaVersion = 1,
            GameId = GameId,
            StyleInstruction = preset.Prompt,
            HasSpeakerNames = true,
            SpeakerLayoutMode = PerGameSpeakerLayoutMode.ContextDriven,
            Glossary = CoreGlossary is { Count: > 0 }
                ? CoreGlossary.Select(d => new GameGlossaryEntryDto
                {
                    Source = d.Source,
                    Target = d.Target,
                    KeepOriginal = d.KeepOriginal
                }).ToList()
                : new List<GameGlossaryEntryDto>()
        };
    }
}
