namespace App;

/// <summary>
/// Reads a translation stored as plain text in an unkeyed dictionary.
/// </summary>
public static class CanaryScanner
{
    /// <summary>
    /// A plain row is returned as stored, minus zero-width characters (U+200B..U+200D, U+2060,
    /// U+FEFF) that copying tools leave behind, and trimmed. The watermark seed and row id are
    /// only used by keyed packs, so a plain row reads the same everywhere.
    /// </summary>
    public static string ResolveCanaryLine(string storedText, ulong watermarkSeed, long rowId)
    {
        if (string.IsNullOrEmpty(storedText))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(storedText.Length);
        foreach (char c in storedText)
        {
            if (c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')
            {
                continue;
            }

            builder.Append(c);
        }

        return builder.ToString().Trim();
    }
}
