using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using App;
using DictionaryCatalog;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.TvPackaging;
using ScreenTranslation;
using Support;
using Xunit;

namespace PS5Translator.Tests;

public class LanServerTests
{
    // Hidden strings the server reads (the build hid them; the stand-in gives stable tokens).
    private static string SsePath => HashHelper.LookupString(5299, 120683, 7, -1982992653);
    private static string PinQueryKey => HashHelper.LookupString(5253, 120170, 3, -1050002533);
    private static string DiagnosticTextKey => HashHelper.LookupString(713, 21696, 7, -912238447);
    private static string AndroidOs => HashHelper.LookupString(3626, 94094, 7, -1443291769);
    private static string StateEvent => HashHelper.LookupString(1081, 34168, 5, -1503329567);
    private static string SamsungOs => HashHelper.LookupString(3629, 94119, 5, -2110347799);
    // The built-in page the hub serves when no page is embedded, and the status of a refused PIN.
    private static string BuiltInPage => HashHelper.LookupString(5264, 120287, 56, -1140394681);
    private static string PinRefused => HashHelper.LookupString(5293, 120599, 13, -1361870701);

    private static ClientHub StartHub(string pin = null)
    {
        var hub = new ClientHub(0, IPAddress.Loopback, pin);
        hub.Start();
        return hub;
    }

    // One raw HTTP/1.1 exchange on 127.0.0.1; returns everything the server sent before closing.
    private static async Task<string> HttpAsync(int port, string method, string target, string body = null, string header = null) =>
        Encoding.UTF8.GetString(await HttpBytesAsync(port, method, target, body, header));

    private static async Task<byte[]> HttpBytesAsync(int port, string method, string target, string body = null, string header = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var bodyBytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
        var head = $"{method} {target} HTTP/1.1\r\nHost: 127.0.0.1\r\n{(header == null ? "" : header + "\r\n")}Content-Length: {bodyBytes.Length}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bodyBytes).ToArray());
        client.Client.Shutdown(SocketShutdown.Send);
        using var ms = new MemoryStream();
        using var cts = new CancellationTokenSource(4000);
        await stream.CopyToAsync(ms, cts.Token);
        return ms.ToArray();
    }

    // The status of a response (its status line between the version and the line end) and its body
    // (the bytes after the header's closing line), as SendResponseAsync writes them.
    private static string Status(string response)
    {
        var start = HashHelper.LookupString(5354, 122028, 9, -945721095).Length;
        return response[start..response.IndexOf(HashHelper.LookupString(778, 23316, 2, -1256814443), start, StringComparison.Ordinal)];
    }

    private static byte[] Body(byte[] response)
    {
        var end = Encoding.ASCII.GetBytes(HashHelper.LookupString(805, 25353, 21, -301405375));
        return response[(response.AsSpan().IndexOf(end) + end.Length)..];
    }

    private static async Task<string> ReadUntilAsync(NetworkStream stream, StringBuilder seen, string marker)
    {
        using var cts = new CancellationTokenSource(4000);
        var buffer = new byte[4096];
        while (!seen.ToString().Contains(marker))
        {
            var n = await stream.ReadAsync(buffer, cts.Token);
            if (n == 0) break;
            seen.Append(Encoding.UTF8.GetString(buffer, 0, n));
        }
        return seen.ToString();
    }

    [Fact]
    public async Task ClientHub_OnLoopback_ServesPageStateAndAudio()
    {
        await using var hub = StartHub();
        Assert.True(hub.IsRunning);
        Assert.NotEqual(0, hub.Port);

        var page = await HttpBytesAsync(hub.Port, "GET", "/");
        Assert.Equal("200 OK", Status(Encoding.UTF8.GetString(page)));
        Assert.Equal(BuiltInPage, Encoding.UTF8.GetString(Body(page)));

        var state = await HttpAsync(hub.Port, "GET", "/state.json");
        Assert.Contains("\"app\":\"PS5 Translator\"", state);
        Assert.Contains("\"transport\":\"http\"", state);

        var mp3 = new byte[] { 0xFF, 0xFB, 0x90, 0x00, 0x80, 0x0D, 0x0A };
        var id = await hub.EnqueueAudioClip(mp3, "audio/mpeg", "xin chào", false);
        Assert.Equal(mp3, Body(await HttpBytesAsync(hub.Port, "GET", $"/stream/audio/{id}.mp3")));
        Assert.Contains("Audio clip not found", await HttpAsync(hub.Port, "GET", $"/stream/audio/{id + 99}.mp3"));

        await hub.StopAsync();
        Assert.False(hub.IsRunning);
    }

    [Fact]
    public async Task ClientHub_SendsSubtitleAndClearOverSse()
    {
        await using var hub = StartHub();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, hub.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET {SsePath} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));

        // The hub registers the session before it queues the opening state event.
        var seen = new StringBuilder();
        await ReadUntilAsync(stream, seen, $"event: {StateEvent}\n");
        Assert.Equal(1, hub.SseClientCount);

        await hub.BroadcastSubtitle(SubtitleBroadcastMessage.Subtitle(1, "Ann", "Hello", "Xin chao", "google"));
        var text = await ReadUntilAsync(stream, seen, "Ann: Xin chao");
        Assert.Contains("event: subtitle\ndata: ", text);
        Assert.Contains("\"source\":\"Hello\"", text);

        // The Clear factory's type is the one the hub handles as a clear.
        await hub.BroadcastSubtitle(SubtitleBroadcastMessage.Clear());
        Assert.Contains("event: subtitle.clear\n", await ReadUntilAsync(stream, seen, "event: subtitle.clear"));
    }

    [Fact]
    public async Task ClientHub_PinGate_RefusesMissingOrWrongPin()
    {
        await using var hub = StartHub("4321");

        var missing = await HttpAsync(hub.Port, "GET", "/state.json");
        var wrong = await HttpAsync(hub.Port, "GET", $"/state.json?{PinQueryKey}=1111");
        var right = await HttpAsync(hub.Port, "GET", $"/state.json?{PinQueryKey}=4321");

        Assert.Equal((PinRefused, PinRefused, "200 OK"), (Status(missing), Status(wrong), Status(right)));
        Assert.EndsWith("Invalid or missing PIN.", wrong);
        Assert.Contains("\"app\":\"PS5 Translator\"", right);
        // The PIN is also taken from its header, on a request without a query.
        var header = await HttpAsync(hub.Port, "GET", "/state.json", header: $"{HashHelper.LookupString(5254, 120173, 16, -601460573)}: 4321");
        Assert.Equal("200 OK", Status(header));
    }

    [Fact]
    public async Task ClientHub_Routes_LogsAnalysesAndTvDiagnostics()
    {
        await using var hub = StartHub();
        hub.AppendLogEntry("first", "một");
        hub.AppendLogEntry("second", "hai");
        var logs = await HttpAsync(hub.Port, "GET", "/logs/recent-10.json?count=1");
        Assert.Contains("\"source\":\"second\"", logs);
        Assert.DoesNotContain("\"source\":\"first\"", logs);

        var first = hub.PublishScreenAnalysis("menu a", 1920, 1080, Array.Empty<ScreenAnalysisItemDto>(), new byte[] { 0xFF, 0xD8, 1 }, null);
        var second = hub.PublishScreenAnalysis("menu b", 1920, 1080, Array.Empty<ScreenAnalysisItemDto>(), null, null);
        var feed = await HttpAsync(hub.Port, "GET", "/screen/analysis/feed");
        // Newest first.
        Assert.True(feed.IndexOf($"\"id\":{second}", StringComparison.Ordinal) < feed.IndexOf($"\"id\":{first}", StringComparison.Ordinal));
        Assert.Contains("image/jpeg", await HttpAsync(hub.Port, "GET", $"/screen/analysis/image/{first}.jpg?size=thumb"));
        Assert.Contains("Screenshot not found", await HttpAsync(hub.Port, "GET", $"/screen/analysis/image/{second}.jpg"));

        var diagnostic = new TaskCompletionSource<string>();
        hub.OnTvDiagnostic = msg => diagnostic.TrySetResult(msg);
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { [DiagnosticTextKey] = "tv says hi" });
        Assert.Contains("{\"ok\":true}", await HttpAsync(hub.Port, "POST", "/api/tv-diagnostic", body));
        Assert.Equal("tv says hi", await diagnostic.Task.WaitAsync(TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task TvSettingsStore_LayoutPortAndUrls()
    {
        var store = new TvSettingsStore();
        var global = store.GetOrCreateLayoutProfile(null, null);
        Assert.Equal("__global__", global.GameId);
        Assert.Equal(70, global.SubY);
        global.SubY = 120;
        // A new game's profile starts from the global one and is stored.
        var game = store.GetOrCreateLayoutProfile("  GAME-1 ", null);
        Assert.Equal("GAME-1", game.GameId);
        Assert.Equal(120, game.SubY);
        Assert.Same(game, store.GetOrCreateLayoutProfile("game-1", null));

        var tv = TvSettingsStore.BuildDisplaySettings(game, 1, 5, 80, 1, 2, 0, 0, 2, 12.5, 50, true, 300, true);
        Assert.Equal(("google", "serif", 75, true, 120, 3, 0.8, 12, 45, true),
            (tv.SubMode, tv.SubBg, tv.SubWidth, tv.ShowPrev, tv.SubY, tv.ScrollLines, tv.BgOpacity, tv.HistoryScaleStep, tv.HistoryFadeStep, tv.HideSubtitles));

        Assert.Equal(9000, TvSettingsStore.ParsePort("9000"));
        Assert.Equal(8787, TvSettingsStore.ParsePort("70000"));
        Assert.Equal(8787, TvSettingsStore.ParsePort("abc"));

        await using var hub = new ClientHub(0, IPAddress.Loopback);
        hub.Start();
        var url = TvSettingsStore.BuildBrowserUrl(hub);
        Assert.StartsWith("http://", url);
        Assert.EndsWith(":" + hub.Port, url);
    }

    // The secret store the saved TVs live in (set, get, remove by key), kept in memory. The store
    // saves in the background; Saved completes on the first write.
    private sealed class MemorySecrets : ITranslationClient
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _values = new();
        private readonly TaskCompletionSource _saved = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Saved => _saved.Task;
        public Task Convert(string source, string target, CancellationToken cancellationToken = default) { _values[source] = target; _saved.TrySetResult(); return Task.CompletedTask; }
        public Task<string> Translate(string text, CancellationToken cancellationToken = default) => Task.FromResult(_values.TryGetValue(text, out var v) ? v : null);
        public Task Prepare(string text, CancellationToken cancellationToken = default) { _values.TryRemove(text, out _); return Task.CompletedTask; }
    }

    [Fact]
    public async Task TvPairingService_SavesConnectedTvAndReportsItUnreachable()
    {
        var secrets = new MemorySecrets();
        var vault = new SavedTvStore(secrets);
        var service = new TvPairingService(new HttpClient(), vault);

        // An Android TV's companion page connected from 127.0.0.1: it is saved once, and a second
        // connection updates the same record.
        var info = new ConnectedTvDeviceInfo("127.0.0.1", AndroidOs, "1.0.0", DateTimeOffset.UtcNow, HdmiPort: 2);
        var tv = await service.ResolveDeviceAsync(info);
        Assert.Equal(tv.Id, (await service.ResolveDeviceAsync(info)).Id);
        Assert.Single(vault.GetSavedTvs());
        Assert.Equal(("127.0.0.1", 2), (tv.LastIp, tv.HdmiPort));
        tv = vault.GetDefault();
        // Saved TVs outlive the store: a new one reads them back from the secret store.
        await secrets.Saved.WaitAsync(TimeSpan.FromSeconds(4));
        Assert.Equal(tv.Id, new SavedTvStore(secrets).GetDefault()?.Id);

        var result = await service.ConnectTvAsync(tv.Id, 0);
        Assert.False(result.Succeeded);
        Assert.Same(tv, result.Device);
    }

    [Fact]
    public async Task TvPairingService_UnknownTvAndNoSession()
    {
        var vault = new SavedTvStore(new MemorySecrets());
        var service = new TvPairingService(new HttpClient(), vault);
        Assert.Null(await service.ProbeDeviceAsync(string.Empty));
        var missing = await service.ConnectTvAsync("no-such-tv", 8787);
        Assert.False(missing.Succeeded);
        Assert.Null(missing.Device);

        var tv = await service.ResolveDeviceAsync(new ConnectedTvDeviceInfo("127.0.0.1", AndroidOs, "1.0.0", DateTimeOffset.UtcNow));
        // With a TV saved, a blank input still returns it, but a new address is probed: no TV
        // answers at this one.
        Assert.Same(tv, await service.ProbeDeviceAsync(string.Empty));
        Assert.Null(await service.ProbeDeviceAsync("tv.invalid"));
        // The pairing tunnel does not open: no session is kept, so a code cannot be sent.
        Assert.False((await service.RestoreSessionAsync(tv.Id)).Item1);
        Assert.True((await service.RenewCertificateAsync("1234", 8787)).NeedsAndroidPinPairing);
    }

    [Fact]
    public async Task TvPairingService_ScanFindsSamsungTvOnConfiguredHost()
    {
        // A Samsung TV answers its device description on its REST port (8001, fixed by the code).
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8001/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                var json = context.Request.Url!.AbsolutePath == "/api/v2/" ? "{\"device\":{\"name\":\"Living Room TV\",\"wifiMac\":\"a4-30-7a-01-02-03\",\"id\":\"uuid:tv-1\"}}" : "{}";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                context.Response.Close();
            }
        });
        var service = new TvPairingService(new HttpClient(), new SavedTvStore(new MemorySecrets()));

        // The scan probes only the configured hosts and lists one TV per address.
        DeviceDiscovery.ScanHosts = new[] { "127.0.0.1", " 127.0.0.1 " };
        try
        {
            var tv = Assert.Single(await service.ScanDevicesAsync());
            Assert.Equal(("127.0.0.1", SamsungOs, "Living Room TV", "A4:30:7A:01:02:03", "uuid:tv-1"), (tv.Ip, tv.Platform, tv.FriendlyName, tv.MacAddress, tv.HardwareUid));
        }
        finally
        {
            DeviceDiscovery.ScanHosts = null;
        }
    }

    [Fact]
    public async Task MagicPacket_SendsWakeBurstToConfiguredTarget()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        MagicPacket.WakeTargets = new[] { (IPEndPoint)receiver.Client.LocalEndPoint };
        try
        {
            Assert.False(await MagicPacket.SendAsync("00:00:00:00:00:00", "127.0.0.1"));
            Assert.True(await MagicPacket.SendAsync("aa-bb-cc-dd-ee-0f", "127.0.0.1"));
        }
        finally
        {
            MagicPacket.WakeTargets = null;
        }

        var packet = (await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(2))).Buffer;
        Assert.Equal(102, packet.Length);
        Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F }, packet.Skip(96).ToArray());
    }

    private static X509Certificate2 MakeCert(string name)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    [Fact]
    public void TizenPackageSigner_SignsCompanionWidgetForDevice()
    {
        using var author = MakeCert("author");
        using var distributor = MakeCert("distributor");
        var bundle = new TizenCertificateBundle(author, new[] { author }, distributor, new[] { distributor });
        var device = PackagingHelpers.ParseCapabilities("platform_version:6.5\nsdk_toolpath:/opt/usr/apps/tmp");

        var package = TizenPackageSigner.SignForDevice(device, 42, bundle, new[] { "companion-pc" });

        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        // Author signature, distributor signature, then the widget files in path order.
        Assert.Equal(4, names.Count);
        Assert.Equal(new[] { "config.xml", "index.html" }, names.Skip(2));
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("version=\"1.0.42\"", Read("config.xml"));
        Assert.Contains("http://companion-pc:8787", Read("index.html"));
        Assert.Contains(Convert.ToBase64String(author.RawData)[..60], Read(names[0]).Replace("\n", ""));

        // A certificate without its private key cannot sign.
        using var publicOnly = X509CertificateLoader.LoadCertificate(author.RawData);
        var unsigned = bundle with { AuthorCert = publicOnly };
        Assert.Throws<InvalidOperationException>(() => TizenPackageSigner.SignForDevice(device, 42, unsigned));
    }

    // Signs one file with the default algorithm and returns the author signature's text.
    private static string SignOneFile(X509Certificate2 author, byte[] file)
    {
        using var distributor = MakeCert("distributor");
        var package = TizenPackageSigner.BuildSignedArchive(new Dictionary<string, byte[]> { ["config.xml"] = file }, author, new[] { author }, distributor, new[] { distributor });
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        return new StreamReader(zip.Entries[0].Open()).ReadToEnd();
    }

    [Fact]
    public void TizenPackageSigner_DefaultDigestsAreSha256()
    {
        using var author = MakeCert("author");
        var file = Encoding.UTF8.GetBytes("<widget/>");
        Assert.Contains(Convert.ToBase64String(SHA256.HashData(file)), SignOneFile(author, file));
    }

    [Fact]
    public void TizenPackageSigner_DefaultSignatureIsSha256()
    {
        using var author = MakeCert("author");
        var sig = SignOneFile(author, Encoding.UTF8.GetBytes("<widget/>"));
        // The signed info runs from its opening to its closing hidden string; the value follows it.
        string close = HashHelper.LookupString(945, 30114, 13, -448674381), valueOpen = HashHelper.LookupString(960, 30624, 16, -1480664599);
        int start = sig.IndexOf(HashHelper.LookupString(944, 30095, 19, -1826642333)), end = sig.IndexOf(close) + close.Length;
        int valueStart = sig.IndexOf(valueOpen) + valueOpen.Length;
        var value = Convert.FromBase64String(sig[valueStart..sig.IndexOf(HashHelper.LookupString(961, 30640, 17, -758374357))]);
        using var rsa = author.GetRSAPublicKey();
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(sig[start..end]), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void TvSettingsStore_DisplaySettingsWithoutProfileUseDefaults()
    {
        var tv = TvSettingsStore.BuildDisplaySettings(null, 0, 0, 65, 0, 0, 0, 0, 0, 10, 20, false, 0);
        Assert.Equal((70, 0.74), (tv.SubY, tv.FontScale));
    }
}
