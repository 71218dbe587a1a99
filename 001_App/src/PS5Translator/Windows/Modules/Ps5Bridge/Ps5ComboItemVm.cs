using System.Windows;
using System.Windows.Controls;
using System.Security.Principal;
using PS5Translator.Core.RemotePlay;

namespace PS5Translator.Windows.Modules.Ps5Bridge;

/// <summary>Represents a select row used to identify an existing PS5 pairing.</summary>
public sealed record Ps5ComboItemVm(
    string DisplayLabel,
    DiscoveredPsConsole? Console,
    Ps5PairingCredentials? SavedCredentials = null,
    string? ShortHeaderLabelOverride = null)
{
    /// <summary>
    /// Gets the LAN IP address of the console, preferring the discovered address over the saved one.
    /// </summary>
    public string? HostIp =>
        string.IsNullOrWhiteSpace(Console?.HostAddr) ? SavedCredentials?.HostIp?.Trim() : Console.HostAddr.Trim();

    /// <summary>
    /// Gets whether <see langword="this" /> entry has neither a console nor saved credentials.
    /// </summary>
    public bool IsPlaceholder => Console is null && SavedCredentials is null;

    /// <summary>
    /// Gets the short header label, falling back to <see cref="DisplayLabel" />.
    /// </summary>
    public string ShortHeaderLabel => string.IsNullOrWhiteSpace(ShortHeaderLabelOverride) ? DisplayLabel : ShortHeaderLabelOverride;

    /// <inheritdoc />
    public override string ToString() => DisplayLabel;
}
