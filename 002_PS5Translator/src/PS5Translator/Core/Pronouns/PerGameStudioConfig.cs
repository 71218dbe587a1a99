/*
 * Per-game studio settings read from JSON; ToGameGlossary turns them into a GameGlossary with
 * trimmed terms, a fallback game id and an optional style instruction.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Pronouns;

public sealed class PerGameStudioConfig
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = "phasmophobia";

    [JsonPropertyName("style_instruction")]
    public string StyleInstruction { get; set; } = string.Empty;

    [JsonPropertyName("has_speaker_names")]
    public bool HasSpeakerNames { get; set; } = true;

    [JsonPropertyName("speaker_layout_mode")]
    public int SpeakerLayoutMode { get; set; }

    [JsonPropertyName("glossary")]
    public List<GameGlossaryEntryDto> Glossary { get; set; } = new();

    public PS5Translator.Core.Translation.GameGlossary ToGameGlossary()
    {
        // Keys compare case-insensitively, so "Ghost" and "ghost" share one slot and the later
        // list entry overwrites the earlier one.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Glossary != null)
        {
            foreach (var g in Glossary)
            {
                // Terms with a blank source are dropped rather than mapped.
                if (string.IsNullOrWhiteSpace(g.Source))
                    continue;
                var src = g.Source.Trim();
                // Example: source " EMF " with keep_original true or an empty target yields the
                // entry EMF -> EMF.
                var tgt = g.KeepOriginal || string.IsNullOrWhiteSpace(g.Target)
                    ? src
                    : g.Target.Trim();
                map[src] = tgt;
            }
        }

        // A blank GameId falls back to "phasmophobia", and a blank style instruction is passed as
        // null instead of an empty string.
        return new PS5Translator.Core.Translation.GameGlossary(
            string.IsNullOrWhiteSpace(GameId) ? "phasmophobia" : GameId.Trim(),
            string.IsNullOrWhiteSpace(StyleInstruction) ? null : StyleInstruction.Trim(),
            map,
            null);
    }
}
