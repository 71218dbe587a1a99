/*
 * Immutable records for a game-identification prompt: its reason, an optional previous title,
 * candidate games with confidence and online-pack flags, and a creation timestamp.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace PS5Translator.Core.Dictionary;

public sealed record GameCandidateDto(string Slug, string Title, double Confidence, bool HasOnlinePack);

public sealed record GameIdentificationPromptDto(
    string Reason,
    string? PreviousTitle,
    IReadOnlyList<GameCandidateDto> Candidates,
    DateTimeOffset CreatedUtc);
