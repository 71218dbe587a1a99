using System;

namespace PS5Translator.Core.Translation;

/// <summary>
/// Backlog fuente acotado por juego (FIFO esperado por <c>GameId</c> en la raíz comunitaria).
/// </summary>
public sealed record CommunitySourceQueueRow(
    string GameId,
    string SourceNorm,
    string SourceText,
    string Speaker,
    string PrevSpeaker,
    string PrevSource,
    string GameTitle,
    string IdSource,
    long Seq,
    DateTimeOffset CapturedUtc);
