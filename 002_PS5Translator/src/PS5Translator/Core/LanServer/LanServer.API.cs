using System.Text.Json.Serialization;

#nullable enable
namespace PS5Translator.Core.LanServer
{
    /// <summary>
    /// DTO inmutable de una entrada de log de traducción para transporte SSE.
    /// </summary>
    public sealed record SseLogEntryDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("at")] long At,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("translated")] string Translated,
        [property: JsonPropertyName("skipped")] bool Skipped);

    /// <summary>
    /// DTO inmutable de un evento de audio sintetizado para transporte SSE.
    /// </summary>
    public sealed record SseAudioEventDto(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("mime")] string Mime,
        [property: JsonPropertyName("flush")] bool Flush,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("lane")] string Lane = "__single__");

    /// <summary>
    /// DTO inmutable de una región de texto detectada en pantalla y su traducción.
    /// </summary>
    public sealed record ScreenAnalysisItemDto(
        [property: JsonPropertyName("x")] double X,
        [property: JsonPropertyName("y")] double Y,
        [property: JsonPropertyName("w")] double W,
        [property: JsonPropertyName("h")] double H,
        [property: JsonPropertyName("lines")] int Lines,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("target")] string Target,
        [property: JsonPropertyName("bg")] string? Bg = null,
        [property: JsonPropertyName("fg")] string? Fg = null);
}
