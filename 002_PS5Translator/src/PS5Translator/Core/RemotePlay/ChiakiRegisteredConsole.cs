using System;

namespace PS5Translator.Core.RemotePlay;

/// <summary>
/// A console that has been successfully registered via the Chiaki protocol.
/// </summary>
/// <param name="IsPs5">TRUE for PS5, FALSE for PS4.</param>
public sealed record ChiakiRegisteredConsole(
    string HostName,
    string HostIp,
    bool IsPs5,
    string ServerMacHex,
    byte[] RegistKey,
    byte[] MorningKey,
    string ConsolePin,
    string Source)
{
    /// <summary>
    /// Builds a <see cref="Ps5PairingCredentials"/> bundle from this console, using
    /// <paramref name="fallbackHostIp"/> when no host address is known.
    /// </summary>
    public Ps5PairingCredentials ToPairingCredentials(string fallbackHostIp = null)
    {
        // A blank or whitespace-only HostIp counts as missing; with no fallback either, the
        // address becomes an empty string, never null.
        var hostIp = !string.IsNullOrWhiteSpace(HostIp) ? HostIp : (fallbackHostIp ?? string.Empty);
        // A PIN of "0000" is passed on as null, like a blank one. The account id is always empty,
        // and a null key makes Convert.ToBase64String throw.
        return new Ps5PairingCredentials(
            HostIp: hostIp,
            HostName: string.IsNullOrWhiteSpace(HostName) ? (IsPs5 ? "PS5" : "PS4") : HostName,
            PsnAccountIdBase64: string.Empty,
            RegistKeyBase64: Convert.ToBase64String(RegistKey),
            MorningKeyBase64: Convert.ToBase64String(MorningKey),
            IsPs5: IsPs5,
            ConsolePin: string.IsNullOrWhiteSpace(ConsolePin) || ConsolePin == "0000" ? null : ConsolePin,
            ServerMacHex: ServerMacHex,
            Source: Source);
    }
}
