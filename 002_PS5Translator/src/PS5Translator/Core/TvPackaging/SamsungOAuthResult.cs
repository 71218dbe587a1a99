namespace PS5Translator.Core.TvPackaging;

/// <summary>Result of a Samsung Accounts OAuth login.</summary>
public sealed record SamsungOAuthResult(
    string AccessToken,
    string UserId,
    string Email);
