/*
 * Holds the outcome of one authentication attempt as read-only values, set once through the
 * constructor and never changed afterward.
 */
namespace ScreenTranslation;

public sealed class AuthResult
{
    public bool Succeeded { get; }
    public string ChannelUsed { get; }
    public string IssuedToken { get; }
    public bool WaitingUserAllow { get; }
    public bool BrowserFallbackUsed { get; }
    public string Message { get; }

    /// <summary>
    /// Stores each argument as given, without checks, so null strings pass through unchanged.
    /// </summary>
    public AuthResult(bool succeeded, string channelUsed, string issuedToken, bool waitingUserAllow,
                      bool browserFallbackUsed, string message)
    {
        Succeeded = succeeded;
        ChannelUsed = channelUsed;
        IssuedToken = issuedToken;
        WaitingUserAllow = waitingUserAllow;
        BrowserFallbackUsed = browserFallbackUsed;
        Message = message;
    }
}
