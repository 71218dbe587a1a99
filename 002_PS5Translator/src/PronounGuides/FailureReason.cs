/*
 * Immutable holder for one reason string, stored exactly as given.
 */
namespace PronounGuides;

public sealed class FailureReason
{
    private readonly string reason;

    public string Reason => reason;

    public FailureReason(string reason)
    {
        this.reason = reason;
    }
}
