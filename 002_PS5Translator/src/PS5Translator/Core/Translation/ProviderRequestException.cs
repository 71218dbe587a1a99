/*
 * Carries the HTTP status and optional retry delay of a failed provider call. Its checks sort the
 * status into rate limiting, auth or permission failure, or transient server overload, so callers
 * can retry, back off or stop.
 */
using System.Net;
using App;

namespace PS5Translator.Core.Translation;

public sealed class ProviderRequestException : Exception
{
    /// <summary>
    /// The message passes through SecretRedactor.RedactSecrets before reaching the base class, so
    /// Message holds only the redacted text.
    /// </summary>
    public ProviderRequestException(string message, HttpStatusCode statusCode, TimeSpan? retryAfter = null, Exception? innerException = null)
        : base(SecretRedactor.RedactSecrets(message), innerException)
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }
    public TimeSpan? RetryAfter { get; }
    public bool IsRateLimited => StatusCode is HttpStatusCode.TooManyRequests;
    public bool IsAuthOrPermissionError => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    // Transient server-side overloads: 500, 502, 503 and 504.
    public bool IsTransientServerOverload => StatusCode is HttpStatusCode.InternalServerError
        or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
}
