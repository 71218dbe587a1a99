/*
 * Immutable state snapshot that System.Text.Json writes under the short names set on each
 * parameter. IsTvMode is its only parameter with a default, so callers may omit it and it is
 * written as false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer;

public sealed record SseStateDto(
	[property: JsonPropertyName("running")] bool Running,
	[property: JsonPropertyName("analyzing")] bool Analyzing,
	[property: JsonPropertyName("profile")] string Profile,
	[property: JsonPropertyName("profileID")] string ProfileId,
	[property: JsonPropertyName("names")] bool Names,
	[property: JsonPropertyName("speakers")] IReadOnlyList<string> Speakers,
	[property: JsonPropertyName("ps5")] string Ps5,
	[property: JsonPropertyName("ps5ok")] bool Ps5Ok,
	[property: JsonPropertyName("tv")] TvDisplaySettingsDto Tv,
	[property: JsonPropertyName("isTvMode")] bool IsTvMode = false);
