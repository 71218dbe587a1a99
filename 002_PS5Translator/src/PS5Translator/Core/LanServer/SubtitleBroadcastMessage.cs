/*
 * Defines the JSON shapes of subtitle messages sent to LAN displays, mapping every property to a
 * short lowercase JSON name. SubtitleOverlayBoxDto describes one overlay box with a Vietnamese
 * text and optional colours. The two static factories on SubtitleBroadcastMessage fix the type
 * string. Subtitle fills all text fields and replaces a null boxes list with an empty one.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer;

/// <summary>Một hộp overlay chuẩn hoá (0..1).</summary>
public sealed record SubtitleOverlayBoxDto(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("w")] double W,
    [property: JsonPropertyName("h")] double H,
    [property: JsonPropertyName("vi")] string Vi,
    [property: JsonPropertyName("bg")] string? Bg = null,
    [property: JsonPropertyName("fg")] string? Fg = null);

/// <summary>Gói WebSocket gửi xuống LAN display (type: subtitle | subtitle.clear).</summary>
public sealed record SubtitleBroadcastMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("seq")] ulong Seq,
    [property: JsonPropertyName("speaker")] string? Speaker,
    [property: JsonPropertyName("en")] string? En,
    [property: JsonPropertyName("vi")] string? Vi,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("boxes")] IReadOnlyList<SubtitleOverlayBoxDto>? Boxes = null,
    [property: JsonPropertyName("box")] SubtitleNormBoxDto? Box = null,
    [property: JsonPropertyName("skipped")] bool Skipped = false)
{
    /// <summary>
    /// Type is fixed to "subtitle" here and "subtitle.clear" in Clear, the only two values these factories
    /// produce.
    /// </summary>
    public static SubtitleBroadcastMessage Subtitle(
        ulong seq,
        string speaker,
        string en,
        string vi,
        string source,
        IReadOnlyList<SubtitleOverlayBoxDto>? boxes = null,
        SubtitleNormBoxDto? box = null,
        bool skipped = false) =>
        new("subtitle", seq, speaker, en, vi, source, boxes ?? Array.Empty<SubtitleOverlayBoxDto>(), box, skipped);

    /// <summary>
    /// A clear message carries only its type and sequence number. Speaker, both texts and source
    /// are null, box is null and skipped is false. Boxes is an empty list rather than null, so
    /// "boxes" is serialized as an empty array.
    /// </summary>
    public static SubtitleBroadcastMessage Clear(ulong seq = 0) =>
        new("subtitle.clear", seq, null, null, null, null, Array.Empty<SubtitleOverlayBoxDto>());
}
