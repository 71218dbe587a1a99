/*
 * Defines the JSON shape of dictionary entries pairing an en text with a vi text, with
 * System.Text.Json attributes mapping each property to a snake_case key. It also defines the
 * immutable record that lookups return, with factory methods for the miss and ambiguous cases.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// En, Vi and EnNorm default to empty strings, so a record missing those keys deserializes without
/// nulls; every other field is nullable and stays null when its key is absent.
/// </summary>
public sealed class DictionaryEntry
{
    [JsonPropertyName("en")]
    public string En { get; set; } = string.Empty;

    [JsonPropertyName("vi")]
    public string Vi { get; set; } = string.Empty;

    [JsonPropertyName("en_norm")]
    public string EnNorm { get; set; } = string.Empty;

    [JsonPropertyName("game_id")]
    public string? GameId { get; set; }

    [JsonPropertyName("title_id")]
    public string? TitleId { get; set; }

    [JsonPropertyName("text_id")]
    public string? TextId { get; set; }

    [JsonPropertyName("fmg")]
    public string? Fmg { get; set; }

    [JsonPropertyName("en_source")]
    public string? EnSource { get; set; }

    [JsonPropertyName("vi_source")]
    public string? ViSource { get; set; }

    [JsonPropertyName("match_method")]
    public string? MatchMethod { get; set; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }

    [JsonPropertyName("extraction_status")]
    public string? ExtractionStatus { get; set; }

    [JsonPropertyName("line")]
    public int? Line { get; set; }
}

/// <summary>
/// Score is a non-nullable double, so a miss reports 0 rather than no value.
/// </summary>
public sealed record DictionaryLookupResult(
    DictionaryLookupStatus Status,
    string? Translation,
    string? MatchedEn,
    double Score,
    string Method,
    string? Reason = null,
    string? SourceGameId = null)
{
    /// <summary>
    /// Leaves Translation and MatchedEn null, sets Score to 0 and Method to "miss"; the reason is
    /// optional.
    /// </summary>
    public static DictionaryLookupResult MissResult(string? reason = null)
        => new(DictionaryLookupStatus.NotFound, null, null, 0, "miss", reason);

    /// <summary>
    /// Keeps the matched en text and its score but leaves Translation null, sets Method to
    /// "ambiguous", and requires a reason.
    /// </summary>
    public static DictionaryLookupResult AmbiguousResult(string matchedEn, double score, string reason)
        => new(DictionaryLookupStatus.Ambiguous, null, matchedEn, score, "ambiguous", reason);
}
