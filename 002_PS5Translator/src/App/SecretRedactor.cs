/*
 * Scrubs text before it is shown or logged. RedactSecrets applies ten regular expressions in a
 * fixed order, each to the previous result, and replaces key-like tokens, bearer, query and header
 * secrets, named runtime components and user-folder names with placeholders. The two mask methods
 * instead keep a few characters at each end of one value.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace App;

public static partial class SecretRedactor
{
    [GeneratedRegex(@"AIza[0-9A-Za-z_\-]{16,}", RegexOptions.CultureInvariant)]
    private static partial Regex GoogleApiKeyRegex();

    [GeneratedRegex(@"gsk_[0-9A-Za-z_\-]{12,}", RegexOptions.CultureInvariant)]
    private static partial Regex GroqApiKeyRegex();

    [GeneratedRegex(@"sk-[0-9A-Za-z_\-]{12,}", RegexOptions.CultureInvariant)]
    private static partial Regex SkApiKeyRegex();

    [GeneratedRegex(@"(?i)(Bearer\s+)[0-9A-Za-z._\-]{8,}", RegexOptions.CultureInvariant)]
    private static partial Regex BearerTokenRegex();

    [GeneratedRegex(@"(?i)([?&](?:key|api_key|token|st|sessionToken|access_token|refresh_token|code|auth)=)[^&\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex QuerySecretRegex();

    [GeneratedRegex(@"(?i)(hs_st=)[0-9A-Fa-f]{12,}", RegexOptions.CultureInvariant)]
    private static partial Regex SessionTokenRegex();

    [GeneratedRegex(@"(?i)((?:X-Hermes-Hwid|X-Api-Key)\s*[:=]\s*)[^\s,;""']+", RegexOptions.CultureInvariant)]
    private static partial Regex SecretHeaderRegex();

    [GeneratedRegex(@"(?i)\b(?:lib)?(?:ps5_rp_bridge|sea_g2p(?:_rs)?)(?:\.(?:dll|dylib|so|a|bin))?\b|\b(?:oneocr|onnxruntime)\.dll\b|\bvieneu_may\.exe\b", RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeComponentRegex();

    [GeneratedRegex(@"(?i)([A-Z]:\\Users\\)[^\\/\r\n""'<>|]+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsUserPathRegex();

    [GeneratedRegex(@"(/Users/)[^/\r\n""'<>|\s]+", RegexOptions.CultureInvariant)]
    private static partial Regex UnixUserPathRegex();

    public static string RedactSecrets(string input)
    {
        // Null and empty input both return an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var output = GoogleApiKeyRegex().Replace(input, "<REDACTED_API_KEY>");
        output = GroqApiKeyRegex().Replace(output, "<REDACTED_API_KEY>");
        output = SkApiKeyRegex().Replace(output, "<REDACTED_API_KEY>");
        // From here on, $1 keeps the captured prefix, such as the parameter name or "Bearer ", and
        // only the value after it is replaced.
        output = BearerTokenRegex().Replace(output, "$1<REDACTED>");
        // The value runs until &, whitespace or a quote, so "?key=abc&x=1" becomes
        // "?key=<REDACTED>&x=1".
        output = QuerySecretRegex().Replace(output, "$1<REDACTED>");
        output = SessionTokenRegex().Replace(output, "$1<REDACTED>");
        output = SecretHeaderRegex().Replace(output, "$1<REDACTED>");
        output = RuntimeComponentRegex().Replace(output, "<REDACTED_RUNTIME_COMPONENT>");
        // Only the folder directly under Users is replaced: "C:\Users\name\file" becomes
        // "C:\Users\<USER>\file".
        output = WindowsUserPathRegex().Replace(output, "$1<USER>");
        output = UnixUserPathRegex().Replace(output, "$1<USER>");
        return output;
    }

    public static string MaskIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return "<none>";
        string trimmed = identifier.Trim();
        if (trimmed.Length <= 6) return "<none>";
        return trimmed[..3] + "<none>" + trimmed[^3..];
    }

    public static string MaskApiKey(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return "<not configured>";
        string trimmed = apiKey.Trim();
        // Keys of eight characters or fewer are hidden entirely. Longer keys keep four characters
        // at each end.
        if (trimmed.Length <= 8) return "<none>";
        return trimmed[..4] + "<none>" + trimmed[^4..];
    }
}
