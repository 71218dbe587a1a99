/*
 * Immutable record that System.Text.Json writes and reads under the short keys x, y, w, h, lineH
 * and edges.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer
{
	public sealed record SubtitleNormBoxDto(
		[property: JsonPropertyName("x")] double X,
		[property: JsonPropertyName("y")] double Y,
		[property: JsonPropertyName("w")] double W,
		[property: JsonPropertyName("h")] double H,
		[property: JsonPropertyName("lineH")] double LineH,
		[property: JsonPropertyName("edges")] int Edges);
}
