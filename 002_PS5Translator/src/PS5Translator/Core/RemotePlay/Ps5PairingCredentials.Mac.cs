using System.Text;

namespace PS5Translator.Core.RemotePlay;

public sealed partial record Ps5PairingCredentials
{
    /// <summary>
    /// Keeps only the hex digits, uppercased, so "aa:bb:cc:dd:ee:ff" and "AABBCCDDEEFF" compare
    /// equal. Anything that does not leave exactly 12 hex digits (a MAC) gives an empty string.
    /// </summary>
    public static string NormalizeMacHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var hex = new StringBuilder(12);
        foreach (var ch in value)
        {
            if (char.IsAsciiHexDigit(ch)) hex.Append(char.ToUpperInvariant(ch));
            else if (ch is not (':' or '-' or '.' or ' ')) return string.Empty;
        }
        return hex.Length == 12 ? hex.ToString() : string.Empty;
    }
}
