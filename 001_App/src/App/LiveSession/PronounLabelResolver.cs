using DictionaryCatalog;

namespace App.Composition;

/// <summary>
/// Game-id checks and labels shared by the live session, the catalog and the studio. The default
/// id (the one used when no game is known) and blank ids count as unknown.
/// </summary>
public static class PronounLabelResolver
{
    public static readonly string DefaultGameId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);

    public static bool IsDefaultGame(string? gameId)
    {
        return gameId != null && string.Equals(gameId.Trim(), DefaultGameId, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUnknown(string? gameId)
    {
        return string.IsNullOrWhiteSpace(gameId) || IsDefaultGame(gameId);
    }

    /// <summary>Unknown, or a shell/utility title that has no per-game profile.</summary>
    public static bool IsGenericGame(string? gameId)
    {
        return IsUnknown(gameId) || KnownGameCatalog.IsIgnoredTitle(gameId);
    }

    /// <summary>The catalogue title of a game id; null when the id is unknown or not in the catalogue.</summary>
    public static string? GetDisplayName(string? gameId)
    {
        return IsUnknown(gameId) ? null : KnownGameCatalog.ResolveTitle(gameId);
    }
}
