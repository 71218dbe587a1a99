/*
 * Immutable records that carry one translation job: the source text, a language pair defaulting to
 * English to Vietnamese, an optional per-game glossary and style instruction, recent translated
 * turns, and pronoun hints.
 */
using PronounGuides;
using System.Collections.Generic;

namespace PS5Translator.Core.Translation
{
    public sealed record GameGlossary(
        string GameId,
        string? StyleInstruction,
        IReadOnlyDictionary<string, string> Terms,
        string? GameTitle = null)
    {
        /// <summary>
        /// The empty glossary compares term keys ordinally and case-insensitively, so "Sword" and
        /// "sword" count as one key.
        /// </summary>
        public static GameGlossary Empty(string gameId = "default") =>
            new(gameId, null, new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase), null);
    }

    public sealed record ConversationTurn(string SourceEn, string TargetVi);

    public sealed record TranslationRequest(
        string SourceText,
        string GameId = "default",
        string SourceLanguage = "English",
        string TargetLanguage = "Vietnamese",
        GameGlossary? Glossary = null,
        IReadOnlyList<ConversationTurn>? RecentHistory = null,
        string? GameTitle = null,
        string? ScenePronounHint = null,
        PronounResolution? EraGuidance = null);
}
