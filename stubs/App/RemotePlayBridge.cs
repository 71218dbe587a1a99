// STAND-IN for the native Remote Play bridge's runtime check and PIN registration (the parts of
// RemotePlayDiscovery that the connection page calls into the remote_play_video_bridge library).
// No console and no native library can be had here, so, like the core's stand-in session
// (stubs/Core/ConsoleDiscovery.cs), the runtime always reports itself available and a registration
// with a well-formed host, account id and 8-digit PIN "succeeds" without sending anything: its
// keys are derived from those inputs and are only good for the stand-in session.
using System;
using System.Security.Cryptography;
using System.Text;
using App.Media;
using PS5Translator.Core.RemotePlay;

namespace App.LiveSession;

public static partial class RemotePlayDiscovery
{
    /// <summary>Always true: the managed stand-in bridge is part of the program.</summary>
    public static bool IsRuntimeAvailable(out string error)
    {
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Registers (pairs) the console at host for the PSN account (Base64 of its 8-byte id) with the
    /// console's PIN. Status 0 with credentials on success; 1 for a blank host, 2 for a malformed
    /// account id.
    /// </summary>
    public static PairingResult Register(string host, string accountIdBase64, uint pin)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return new PairingResult(1, null!, "No console address.");
        }

        byte[] account;
        try
        {
            account = Convert.FromBase64String(accountIdBase64?.Trim() ?? string.Empty);
        }
        catch (FormatException)
        {
            account = Array.Empty<byte>();
        }

        if (account.Length != 8)
        {
            return new PairingResult(2, null!, "The PSN account id must be the Base64 of 8 bytes.");
        }

        byte[] seed = SHA256.HashData(Encoding.UTF8.GetBytes(host.Trim().ToLowerInvariant() + "|" + accountIdBase64!.Trim() + "|" + pin.ToString("D8")));
        // As the console hands it back: 16 bytes, the credential's ASCII hex text then zeros (the
        // wake code reads that text).
        byte[] registKey = new byte[16];
        Encoding.ASCII.GetBytes(Convert.ToHexString(seed, 0, 4), registKey);
        byte[] morningKey = seed.AsSpan(16, 16).ToArray();
        morningKey[0] |= 1;
        Ps5PairingCredentials credentials = new Ps5PairingCredentials(host.Trim(), "PS5", accountIdBase64.Trim(), Convert.ToBase64String(registKey), Convert.ToBase64String(morningKey));
        return new PairingResult(0, credentials, string.Empty);
    }
}
