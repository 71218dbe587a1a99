/*
 * Declares three exception types that carry PSN failure cases to callers, and a JSON-mapped class
 * holding a refresh token with its account identity and timestamps. The exceptions add only their
 * own data: the account that clashed, or an optional retry delay in seconds. JsonPropertyName pins
 * the serialized field names, so renaming a C# property does not change the stored JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Support;
using PronounGuides;

namespace PS5Translator.Core.RemotePlay;

public sealed class PsnAuthExpiredException : Exception
{
    public PsnAuthExpiredException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

public sealed class PsnSameAsRemotePlayAccountException : Exception
{
    private readonly PsnAccountInfo _account;

    public PsnSameAsRemotePlayAccountException(PsnAccountInfo account, string message) : base(message)
    {
        _account = account;
    }

    public PsnAccountInfo Account => _account;
}

public sealed class PsnRateLimitedException : Exception
{
    /// <summary>
    /// Null when no delay was supplied, so callers must check for a value before waiting on it.
    /// </summary>
    private readonly int? _retryAfterSeconds;

    public PsnRateLimitedException(string message, int? retryAfterSeconds = null) : base(message)
    {
        _retryAfterSeconds = retryAfterSeconds;
    }

    public int? RetryAfterSeconds => _retryAfterSeconds;
}

public sealed class PsnPresenceVaultPayload
{
    /// <summary>
    /// String properties start as empty strings, so a newly constructed payload holds no nulls
    /// until something assigns one.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("accountId")]
    public string AccountId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("onlineId")]
    public string OnlineId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("savedAtUtc")]
    public DateTimeOffset SavedAtUtc { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("refreshExpiresAtUtc")]
    public DateTimeOffset RefreshExpiresAtUtc { get; set; }
}
