namespace DictionaryCatalog;

public static partial class DictionaryCatalogLoader
{
    /// <summary>
    /// Loose form of a game id for matching catalog entries: letters and digits only, lowercased,
    /// so "god_of_war", "God-of-War" and "God of War" all give "godofwar".
    /// </summary>
    private static string NormalizeDictId(string? gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId))
            return string.Empty;

        var chars = new List<char>(gameId.Length);
        foreach (char c in gameId)
        {
            if (char.IsLetterOrDigit(c))
                chars.Add(char.ToLowerInvariant(c));
        }

        return new string(chars.ToArray());
    }
}
