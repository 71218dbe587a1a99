/*
 * Declares an immutable record that serializes with System.Text.Json under the short lowercase
 * keys set by each JsonPropertyName attribute.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where the serializer
/// reads it, rather than on the constructor parameter.
/// </summary>
public sealed record ScreenAnalysisRecordDto(
    [property: JsonPropertyName("id")]     int Id,
    [property: JsonPropertyName("at")]     long At,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("width")]  int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("image")]  bool Image,
    [property: JsonPropertyName("items")]  IReadOnlyList<ScreenAnalysisItemDto> Items);
