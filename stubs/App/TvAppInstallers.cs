// STAND-IN. Replaces the TV-side installers that TvInstallerWindow drives: TizenPackagingService
// (Samsung, over the TV's sdb port, signing with the core's TizenPackageSigner/PackagingHelpers),
// LocalServerClient (LG webOS, pushing a package file) and PrivateKeyStore (Google TV, over adb).
// No TV can be had here, so each one logs what it would do and fails with a clear message; the
// window shows it ("Chyba: ...") and counts the install as not done. Nothing is sent anywhere.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace App.Composition;

public sealed class TizenPackagingService
{
    private readonly HttpClient _httpClient;

    public TizenPackagingService(HttpClient httpClient) => _httpClient = httpClient;

    public Task ConnectAsync(string tvIp, Action<string> log, CancellationToken cancellationToken, int lanPort)
    {
        cancellationToken.ThrowIfCancellationRequested();
        log($"Samsung Tizen {tvIp}: LAN port {lanPort}.");
        throw new InvalidOperationException("Tizen TV installer is not available in this build.");
    }
}

public sealed class LocalServerClient
{
    private readonly HttpClient _httpClient;

    public LocalServerClient(HttpClient httpClient) => _httpClient = httpClient;

    public Task StreamLinesAsync(string tvIp, string packagePath, Action<string> log, CancellationToken cancellationToken, int lanPort)
    {
        cancellationToken.ThrowIfCancellationRequested();
        log($"LG webOS {tvIp}: package '{packagePath}', LAN port {lanPort}.");
        throw new InvalidOperationException("webOS TV installer is not available in this build.");
    }
}

public sealed class PrivateKeyStore
{
    public Task RunAsync(string tvIp, Action<string> log, CancellationToken cancellationToken, int lanPort)
    {
        cancellationToken.ThrowIfCancellationRequested();
        log($"Google TV {tvIp}: LAN port {lanPort}.");
        throw new InvalidOperationException("Google TV installer is not available in this build.");
    }
}
