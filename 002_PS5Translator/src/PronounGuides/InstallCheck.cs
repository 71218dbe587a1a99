/*
 * Immutable pair of an installed flag and an explanatory reason string, both stored unchanged.
 */
namespace PronounGuides;

public sealed class InstallCheck
{
    private readonly bool isInstalled;

    private readonly string reason;

    public bool IsInstalled => isInstalled;

    public string Reason => reason;

    public InstallCheck(bool isInstalled, string reason)
    {
        this.isInstalled = isInstalled;
        this.reason = reason;
    }
}
