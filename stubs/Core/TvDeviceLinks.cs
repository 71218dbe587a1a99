// STAND-IN. Replaces the links that talk to a TV itself: the Samsung remote-control WebSocket and
// app launch (TvConnector), LG webOS pairing and launch (PairingClient), ADB over TCP to an Android
// TV (ConsoleLink), and the Android TV remote-pairing TLS tunnel (TunnelClient, PairingConnection).
// No TV can be had here, so each member only answers "no TV link" (nothing is sent anywhere); the
// project's own logic around them (saved TVs, discovery, wake, launch URLs) runs unchanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenTranslation;

public static class TvConnector
{
    private const string NoLink = "No Samsung TV link in this build (stand-in).";

    /// <summary>Stand-in: no remote-control token is issued.</summary>
    public static Task<string?> ConnectWebSocketAsync(string ip, int timeoutMs, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>Stand-in: the companion app is not launched.</summary>
    public static Task<AuthResult> LaunchAsync(HttpClient http, string ip, string samsungToken, string? sdbKeyDir, string launchUrl,
        int hdmiPort, bool allowPrompt, bool remember, CancellationToken ct) =>
        Task.FromResult(new AuthResult(false, "stand-in", string.Empty, false, false, NoLink));
}

public static class PairingClient
{
    private const string NoLink = "No LG webOS TV link in this build (stand-in).";

    /// <summary>Stand-in: no client key is issued.</summary>
    public static Task<string?> ConnectAndReceiveAsync(string ip, int timeoutMs, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>Stand-in: nothing is paired or launched.</summary>
    public static Task<PronounGuides.PairingResult> PairAsync(HttpClient http, string ip, string clientKey, string? sshPem, string launchUrl,
        int hdmiPort, bool allowPrompt, bool renewDevMode, bool remember, CancellationToken ct) =>
        Task.FromResult(new PronounGuides.PairingResult(false, "stand-in", string.Empty, string.Empty, false, false, false, NoLink));
}

public static class ConsoleLink
{
    /// <summary>Stand-in: no device name or MAC.</summary>
    public static Task<(string? Name, string? RawMac)> QueryDeviceInfoAsync(string ip, int port, RSA adbKey, CancellationToken ct) =>
        Task.FromResult<(string?, string?)>((null, null));

    /// <summary>Stand-in: the launch intent is not sent.</summary>
    public static Task<(bool, string)> TryPingAsync(string ip, int port, RSA adbKey, string launchUrl, IReadOnlyList<string> seedUrls,
        int hdmiPort, bool bringToFront, bool installIfMissing, CancellationToken ct) =>
        Task.FromResult((false, "No ADB link in this build (stand-in)."));
}

public static class TunnelClient
{
    /// <summary>Stand-in: the query the launch intent carries (launch URL, seed URLs, HDMI input).</summary>
    public static string BuildQueryString(string launchUrl, IReadOnlyList<string> seedUrls, int hdmiPort, bool autoStart)
    {
        var parts = new List<string> { "url=" + Uri.EscapeDataString(launchUrl ?? string.Empty) };
        parts.AddRange((seedUrls ?? Array.Empty<string>()).Select(u => "seed=" + Uri.EscapeDataString(u)));
        parts.Add("hdmi=" + hdmiPort);
        parts.Add("auto=" + (autoStart ? "1" : "0"));
        return string.Join("&", parts);
    }

    /// <summary>Stand-in: the tunnel does not connect and pairing would not help.</summary>
    public static Task<(bool Connected, bool NeedsPairing, string Message)> TryConnectAsync(string ip, string certPem, string keyPem, string query, CancellationToken ct) =>
        Task.FromResult((false, false, "No Android TV remote link in this build (stand-in)."));

    /// <summary>Stand-in: a pairing session cannot be opened.</summary>
    public static Task<PairingConnection> ConnectAsync(string ip, string clientName, CancellationToken ct) =>
        Task.FromException<PairingConnection>(new InvalidOperationException("No Android TV remote link in this build (stand-in)."));
}

/// <summary>Stand-in for an open Android TV pairing session.</summary>
public sealed class PairingConnection : IAsyncDisposable
{
    public Task<(bool Succeeded, CertificatePair? Certificates, string Message)> PairAsync(string pairingCode, CancellationToken ct) =>
        Task.FromResult<(bool, CertificatePair?, string)>((false, null, "No Android TV remote link in this build (stand-in)."));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
