/*
 * Immutable record of one stored translation for a game, with its provider and update time.
 */
using Microsoft.Data.Sqlite;

namespace PS5Translator.Core.Translation;

public sealed record TranslationMemoryRecord(
    string GameId,
    string SourceText,
    string TargetText,
    string Provider,
    DateTimeOffset UpdatedUtc);
