/*
 * Immutable subtitle event record serialized with System.Text.Json. BuildMarkedText builds the
 * Marked value by appending one private-use character chosen by the translation's source tier.
 */
using System;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer;

public sealed record SseSubtitleDto(
	[property: JsonPropertyName("source")] string Source,
	[property: JsonPropertyName("translated")] string Translated,
	[property: JsonPropertyName("marked")] string Marked,
	[property: JsonPropertyName("first")] bool First,
	[property: JsonPropertyName("at")] long At,
	[property: JsonPropertyName("gone")] bool Gone,
	[property: JsonPropertyName("box")] SubtitleNormBoxDto Box = null)
{
	public static string BuildMarkedText(
		string translated, string sourceTier)
	{
		// Empty or null input returns an empty string with no tag.
		if (string.IsNullOrEmpty(translated))
			return string.Empty;
		// A case-insensitive match on "google" gets U+E000; any other tier, null included, gets
		// U+E001.
		char tag = string.Equals(
			sourceTier, "google", StringComparison.OrdinalIgnoreCase)
			? '\uE000'
			: '\uE001';
		return string.Concat(translated, tag);
	}
}
