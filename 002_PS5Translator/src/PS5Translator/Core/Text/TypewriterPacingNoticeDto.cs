/*
 * JSON shape of a typewriter pacing notice, with active and visible flags plus a title and
 * description.
 */
namespace PS5Translator.Core.Text;

using System.Text.Json.Serialization;

public sealed record TypewriterPacingNoticeDto(
	[property: JsonPropertyName("active")] bool Active,
	[property: JsonPropertyName("visible")] bool Visible,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("description")] string Description);
