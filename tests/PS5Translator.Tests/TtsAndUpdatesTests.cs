using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using App;
using App.Media;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Security;
using PS5Translator.Core.Updates;
using Synthesis;
using Xunit;

namespace PS5Translator.Tests;

public sealed class TtsAndUpdatesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("ps5t-h8-").FullName;

    public void Dispose()
    {
        // Cleanup is best effort; a file still held open must not fail a test that already passed.
        try { Directory.Delete(root, recursive: true); } catch { }
    }

    /// <summary>A tiny HTTP/1.1 server on 127.0.0.1 (port picked by the system); one request per connection.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads the actual port back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly Func<string, string, (int Status, string Body)> handler;
        public readonly List<string> Requests = new();

        public LoopbackServer(Func<string, string, (int Status, string Body)> handler)
        {
            this.handler = handler;
            listener.Start();
            // The accept loop runs in the background for the server's lifetime; Dispose stops the
            // listener, which ends it.
            _ = Task.Run(AcceptLoop);
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                // Once the listener is stopped, the pending accept throws, and returning ends the
                // loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                // Each connection is served on its own task, so Serve can run concurrently with
                // others.
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new List<byte>();
                var chunk = new byte[4096];
                int headerEnd;
                // Reads until the blank line that ends the headers; the header block may arrive
                // over several reads.
                while ((headerEnd = IndexOfHeaderEnd(buffer)) < 0)
                {
                    int n = await stream.ReadAsync(chunk);
                    // If the peer closes before the headers are complete, nothing is answered.
                    if (n == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, n).ToArray());
                }
                var head = Encoding.ASCII.GetString(buffer.GetRange(0, headerEnd).ToArray());
                var lines = head.Split("\r\n");
                // Without a Content-Length header, FirstOrDefault gives 0 and no body is read. A
                // value that is not an integer makes int.Parse throw.
                var length = lines.Select(l => l.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Select(p => int.Parse(p[1].Trim())).FirstOrDefault();
                // The body starts 4 bytes past headerEnd, after the CRLF CRLF. For example,
                // headerEnd 100 and length 20 mean reading until 124 bytes are buffered.
                while (buffer.Count < headerEnd + 4 + length)
                {
                    int n = await stream.ReadAsync(chunk);
                    // On an early close the body is whatever arrived; Math.Max below keeps the
                    // range from going negative.
                    if (n == 0) break;
                    buffer.AddRange(chunk.AsSpan(0, n).ToArray());
                }
                var body = Encoding.UTF8.GetString(buffer.GetRange(headerEnd + 4, Math.Max(0, buffer.Count - headerEnd - 4)).ToArray());
                var requestLine = lines[0].Split(' ');
                // Requests is shared across concurrent Serve tasks, so every add takes the lock.
                // Entries look like "POST /unlock".
                lock (Requests) Requests.Add(requestLine[0] + " " + requestLine[1]);
                var (status, responseBody) = handler(requestLine[1], body);
                var payload = Encoding.UTF8.GetBytes(responseBody);
                // Content-Length is the UTF-8 byte count, not the string length. Connection: close
                // matches one request per connection.
                var header = $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
                await stream.WriteAsync(payload);
            }
        }

        private static int IndexOfHeaderEnd(List<byte> b)
        {
            // i + 3 < Count keeps all four compared bytes in range. The return value is the index
            // of the first CR.
            for (int i = 0; i + 3 < b.Count; i++)
                if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
            return -1;
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>An installed Turbo model and one voice, as files in a temp folder.</summary>
    private sealed class TempTurboInstall : ITurboEngine
    {
        public TempTurboInstall(string dir, bool withModel)
        {
            TurboDirectory = dir;
            TurboVoicesDirectory = Path.Combine(dir, "voices");
            Directory.CreateDirectory(TurboVoicesDirectory);
            // Without the model, turbo.gguf is never created, which is the missing-model case.
            if (withModel) File.WriteAllBytes(TurboGgufPath, new byte[16]);
            // Voice "mai" exists with both files. Any other name has no .codes file.
            File.WriteAllBytes(Path.Combine(TurboVoicesDirectory, "mai.codes"), new byte[8]);
            File.WriteAllBytes(Path.Combine(TurboVoicesDirectory, "mai.emb"), new byte[8]);
        }

        public string TurboDirectory { get; }
        public string TurboGgufPath => Path.Combine(TurboDirectory, "turbo.gguf");
        public string TurboVoicesDirectory { get; }
        public string SharedSeaG2pPath => Path.Combine(TurboDirectory, "g2p.dict");
        public bool IsTurboInstalled => true;
        public void Initialize() { }
        public string GetBackendName() => "cpu";
        public VoiceAssetPaths LoadVoice(string voiceName)
        {
            var codes = Path.Combine(TurboVoicesDirectory, voiceName + ".codes");
            // Only the .codes file decides whether a voice exists; an unknown voice gives null.
            return File.Exists(codes) ? new VoiceAssetPaths(codes, Path.Combine(TurboVoicesDirectory, voiceName + ".emb")) : null;
        }
        public void SetUseGpu(bool useGpu) { }
    }

    private sealed class MemorySecretStore : ITranslationClient
    {
        public readonly Dictionary<string, string> Values = new();
        public Task Convert(string source, string target, CancellationToken cancellationToken = default) { Values[source] = target; return Task.CompletedTask; }
        /// <summary>
        /// Unknown keys read back as null.
        /// </summary>
        public Task<string> Translate(string text, CancellationToken cancellationToken = default) => Task.FromResult(Values.TryGetValue(text, out var v) ? v : null);
        public Task Prepare(string text, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private static RuntimeOptions Profile(bool trimmer = true) => new("cpu", 2, 4, false, trimmer, "tts");

    // ---- Speak text with the local Turbo engine ----

    [Fact]
    public async Task TurboSpeechEngine_Synthesize_ReturnsWavFromRuntime()
    {
        using var engine = new TurboSpeechEngine(new TempTurboInstall(root, withModel: true), () => Profile());
        Assert.True(engine.IsReady);

        byte[] wav = await engine.Synthesize("xin chao ban", "mai", 1.0, applyFilter: true, CancellationToken.None);

        Assert.NotNull(wav);
        Assert.True(engine.IsLoaded);
        Assert.True(AudioProcessor.TryReadWav(wav, out var samples, out var rate));
        Assert.Equal(24000, rate); // the filter halves 48 kHz
        Assert.InRange(samples.Length, 12000, 24000); // ~10 letters of 60 ms plus trimmed pauses
    }

    [Fact]
    public async Task TurboSpeechEngine_FailsWithoutVoiceOrModel()
    {
        var diagnostics = new List<string>();
        using var noModel = new TurboSpeechEngine(new TempTurboInstall(root, withModel: false), () => Profile());
        noModel.OnDiagnostic += diagnostics.Add;

        var missingModel = await noModel.SynthesizeStreaming("xin chao", "mai", 1.0, (_, _) => { }, CancellationToken.None);
        Assert.False(missingModel.Ok);
        Assert.Contains(diagnostics, d => d.StartsWith("[tts] custom TurboVoice unavailable", StringComparison.Ordinal));

        using var engine = new TurboSpeechEngine(new TempTurboInstall(Path.Combine(root, "b"), withModel: true), () => Profile());
        Assert.False((await engine.SynthesizeStreaming("xin chao", "unknown-voice", 1.0, (_, _) => { }, CancellationToken.None)).Ok);
        // Whitespace-only text gives null instead of audio.
        Assert.Null(await engine.Synthesize("   ", "mai", 1.0, false, CancellationToken.None));
    }

    [Fact]
    public void AlertTracker_AlertsOnceWhenSynthesisLagsAudio()
    {
        var tracker = new AlertTracker();
        const string text = "a sentence long enough to count";
        Assert.False(tracker.EvaluateReading(text, 1.9, 2.0).ShouldAlertUser);
        Assert.False(tracker.EvaluateReading(text, 1.9, 2.0).ShouldAlertUser);
        Assert.True(tracker.EvaluateReading(text, 1.9, 2.0).ShouldAlertUser); // third slow reading
        Assert.False(tracker.EvaluateReading(text, 1.9, 2.0).ShouldAlertUser); // already raised

        tracker.DismissForSession();
        // The dismissal holds after Reset: four slow readings, one more than the three that
        // alerted above, stay silent.
        tracker.Reset();
        for (int i = 0; i < 4; i++) Assert.False(tracker.EvaluateReading(text, 1.9, 2.0).ShouldAlertUser);
    }

    [Fact]
    public void ChannelPlanner_And_ManifestRules()
    {
        // 22050 Hz mono into a 48 kHz stereo target needs both a resample and a channel
        // conversion.
        var up = ChannelPlanner.PlanChannels(22050, 1, 48000, 2);
        Assert.True(up.NeedsResample);
        Assert.Equal(48000, up.TargetSampleRate);
        Assert.Equal(PS5Translator.Core.Tts.TtsChannelConversionMode.Stereo, up.ConversionMode);
        Assert.Equal(PS5Translator.Core.Tts.TtsChannelConversionMode.LeftOnly, ChannelPlanner.PlanChannels(48000, 2, 48000, 1).ConversionMode);

        Assert.True(ManifestParser.IsAllowedUrl("https://models.example.org/turbo.gguf"));
        Assert.False(ManifestParser.IsAllowedUrl("http://models.example.org/turbo.gguf"));
        // A loopback host is refused even over https.
        Assert.False(ManifestParser.IsAllowedUrl("https://127.0.0.1/turbo.gguf"));
        Assert.True(ManifestParser.IsSha256Hex(new string('A', 64)));
        // Right length, but 'g' is not a hex digit.
        Assert.False(ManifestParser.IsSha256Hex(new string('g', 64)));
    }

    // ---- Licence unlock by key or lease ----

    [Fact]
    public async Task LicenseUnlockClient_ServerRefusal_LeavesLocked()
    {
        using var server = new LoopbackServer((path, body) => path == "/unlock" ? (401, "{}") : (404, "{}"));
        using var http = new HttpClient();
        // The short per-endpoint timeout keeps the test bounded if an endpoint hangs.
        var client = new LicenseUnlockClient(http, new[] { server.Url("/unlock") }, server.Url("/endpoints"), endpointRequestTimeout: TimeSpan.FromSeconds(3));

        var result = await client.UnlockByKeyAsync("KEY-1234", "1.2.0");

        Assert.False(result.Success);
        Assert.Null(result.Lease);
        Assert.Equal(server.Url("/unlock"), result.Source); // a definitive refusal names the endpoint
        Assert.Contains("POST /unlock", server.Requests);
        Assert.False(EntitlementManager.GetEntitlementStatus(null).IsUnlocked);
    }

    [Fact]
    public async Task LicenseUnlockClient_RefusesUnsignedLeaseAndUnsignedManifest()
    {
        var store = new MemorySecretStore();
        const string unsignedLease = "{\"v\":2,\"tier\":\"pro\",\"hwid\":\"x\",\"exp\":99999999999,\"sig_b64\":\"AAAA\"}";
        // Every other path, including /endpoints, gets a manifest whose signature does not verify
        // either.
        using var server = new LoopbackServer((path, body) => path == "/unlock" ? (200, unsignedLease) : (200, "{\"v\":1,\"endpoints\":[\"https://a\"],\"sig_b64\":\"AAAA\"}"));
        using var http = new HttpClient();
        // The list starts with a blank entry; the client still reaches the server URL after it.
        var client = new LicenseUnlockClient(http, new[] { " ", server.Url("/unlock") }, server.Url("/endpoints"), endpointRequestTimeout: TimeSpan.FromSeconds(3));

        // The stored key is read from the secret store; a 200 with a lease that does not verify is no unlock.
        store.Values[Support.HashHelper.LookupString(2183, 55679, 24, -2028829011)] = "KEY-1234";
        var result = await client.UnlockWithRequestAsync(store, "1.2.0", bypassLease: true);

        Assert.False(result.Success);
        Assert.Null(result.Lease);
        Assert.Contains("GET /endpoints", server.Requests); // every endpoint failed, so the manifest was asked for
        // A manifest that fails verification yields an empty list, not null.
        Assert.False(client.TryParseEndpointManifest("{\"v\":1,\"endpoints\":[\"https://a\"],\"sig_b64\":\"AAAA\"}", out var endpoints));
        Assert.Empty(endpoints);
        Assert.Null(EntitlementManager.GetCurrentLease(null));
    }

    // ---- App update: check, download, verify ----

    private static string ReleasesJson(string baseUrl, string version, bool draftNewer = false) =>
        "[" + (draftNewer ? "{\"tag_name\":\"v99.0.0\",\"draft\":true,\"assets\":[]}," : "") +
        "{\"tag_name\":\"v" + version + "\",\"name\":\"Release " + version + "\",\"body\":\"Fixes\",\"html_url\":\"" + baseUrl + "/page\",\"published_at\":\"2026-01-02T00:00:00Z\",\"assets\":[" +
        "{\"name\":\"PS5Translator-win-x64.zip\",\"browser_download_url\":\"" + baseUrl + "/dl/app.zip\",\"size\":1000}," +
        "{\"name\":\"PS5Translator-win-x64.zip.sha256\",\"browser_download_url\":\"" + baseUrl + "/dl/app.zip.sha256\",\"size\":64}]}]";

    [Fact]
    public async Task GitHubUpdater_ChecksDownloadsAndVerifiesRelease()
    {
        // 1000 ASCII letters, matching the asset size of 1000. The server sends bodies as UTF-8
        // strings, and ASCII makes that round trip byte for byte.
        byte[] package = Enumerable.Range(0, 1000).Select(i => (byte)('a' + i % 26)).ToArray();
        // Lowercase hex, served below in "hash  filename" form.
        string sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        LoopbackServer server = null;
        // The handler refers to server for absolute URLs; it only runs once a request arrives,
        // after the assignment.
        server = new LoopbackServer((path, _) => path switch
        {
            "/releases" => (200, ReleasesJson(server.Url(""), "2.5.0", draftNewer: true)),
            "/dl/app.zip.sha256" => (200, sha + "  PS5Translator-win-x64.zip\n"),
            "/dl/app.zip" => (200, Encoding.ASCII.GetString(package)),
            _ => (404, "{}"),
        });
        // The discard variable only ties the server's disposal to the end of the test.
        using var _ = server;
        using var http = new HttpClient();
        // GitHubUpdater keeps static state. It is cleared and pointed at this server so results
        // from other tests cannot leak in.
        GitHubUpdater.ClearCache();
        GitHubUpdater.ReleasesApiUrl = server.Url("/releases");

        var check = await GitHubUpdater.CheckForUpdateAsync(http, "2.4.1");

        Assert.True(check.Success, check.Message);
        Assert.True(check.HasUpdate);
        Assert.Equal("2.5.0", check.Release.Version); // the draft v99 is skipped
        Assert.Equal(sha, check.Release.ExpectedSha256);

        var progress = new List<FileDownloadProgress>();
        var dest = Path.Combine(root, "update", "app.zip");
        await GitHubUpdater.DownloadFileAsync(http, check.Release.PreferredAsset.DownloadUrl, dest, check.Release.ExpectedSha256, new SyncProgress(progress));

        Assert.Equal(package, File.ReadAllBytes(dest));
        // The final progress report must reach 100 percent.
        Assert.Equal(100, progress[^1].Percent);
    }

    [Fact]
    public async Task GitHubUpdater_RejectsHashMismatchAndServerErrors()
    {
        // Every path except the download answers 500, including the releases check below.
        using var server = new LoopbackServer((path, _) => path == "/dl/app.zip" ? (200, "not the package") : (500, "{}"));
        using var http = new HttpClient();
        var dest = Path.Combine(root, "bad", "app.zip");

        // The served body does not hash to the expected value, so the download must fail with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            GitHubUpdater.DownloadFileAsync(http, server.Url("/dl/app.zip"), dest, new string('0', 64)));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dest))); // no file, no temp left

        GitHubUpdater.ClearCache();
        GitHubUpdater.ReleasesApiUrl = server.Url("/releases");
        var check = await GitHubUpdater.CheckForUpdateAsync(http, "1.0.0");
        Assert.False(check.Success);
        Assert.False(check.HasUpdate);
        Assert.Contains("HTTP 500", check.Message);
    }

    private sealed class SyncProgress : IProgress<FileDownloadProgress>
    {
        private readonly List<FileDownloadProgress> list;
        public SyncProgress(List<FileDownloadProgress> list) => this.list = list;
        public void Report(FileDownloadProgress value) => list.Add(value);
    }

    // ---- Release showcase and campaigns ----

    private const string FeedJson = "{\"revision\":\"7\",\"campaigns\":[" +
        "{\"id\":\"spring\",\"hubMinVersion\":\"1.0.0\",\"platforms\":[\"win\"],\"updatedAt\":10,\"videos\":[{\"kind\":\"short\",\"url\":\"https://cdn.example/a.mp4\"}]}," +
        "{\"id\":\"summer\",\"hubMinVersion\":\"1.2.0\",\"updatedAt\":20,\"videos\":[{\"kind\":\"short\",\"url\":\"https://cdn.example/b.mp4\"}]}," +
        "{\"id\":\"future\",\"hubMinVersion\":\"9.0.0\",\"videos\":[{\"kind\":\"short\",\"url\":\"https://cdn.example/c.mp4\"}]}]}";

    [Fact]
    public async Task ShowcaseFeed_FetchFindAndDismiss()
    {
        // Only an exact match on the query prefix is answered. At 319 FetchAsync is given "Win64",
        // so it must send client=windows.
        using var server = new LoopbackServer((path, _) => path.StartsWith("/api/release-showcase?client=windows&version=1.5.0", StringComparison.Ordinal) ? (200, FeedJson) : (404, "{}"));
        using var http = new HttpClient();
        var cache = Path.Combine(root, "showcase.json");

        var feed = await new ShowcaseFeedClient(http, server.Url("/")).FetchAsync("Win64", "1.5.0", cache);

        Assert.Equal("7", feed.Revision);
        Assert.Equal(3, feed.Campaigns.Count);
        var dismissed = new List<string>();
        var active = RemotePlayUtilities.FindApplicableCampaign(feed.Campaigns, "windows", "1.5.0", dismissed);
        Assert.Equal("summer", active.Id); // highest applicable min version; "future" needs 9.0.0

        // Dismissed ids persist through MergeRecentItems; the next call must then skip "summer".
        dismissed = RemotePlayUtilities.MergeRecentItems(dismissed, active.Id, addItem: true);
        Assert.Equal("spring", RemotePlayUtilities.FindApplicableCampaign(feed.Campaigns, "windows", "1.5.0", dismissed).Id);
        // " SPRING " still dismisses "spring", so ids match after trimming and regardless of case.
        dismissed = RemotePlayUtilities.MergeRecentItems(dismissed, " SPRING ", addItem: true);
        Assert.Null(RemotePlayUtilities.FindApplicableCampaign(feed.Campaigns, "windows", "1.5.0", dismissed));
    }

    [Fact]
    public async Task ShowcaseFeed_FallsBackToCacheWhenServerFails()
    {
        var cache = Path.Combine(root, "showcase.json");
        File.WriteAllText(cache, FeedJson);
        using var server = new LoopbackServer((_, _) => (503, "{}"));
        using var http = new HttpClient();

        var feed = await new ShowcaseFeedClient(http, server.Url("")).FetchAsync("windows", "1.5.0", cache);
        Assert.Equal("7", feed.Revision);
        // With the server failing and no cache file, the shared ShowcaseFeed.Empty instance is
        // returned, not null.
        Assert.Same(ShowcaseFeed.Empty, await new ShowcaseFeedClient(http, server.Url("")).FetchAsync("windows", "1.5.0", Path.Combine(root, "none.json")));
    }

    // ---- Theme packs ----

    private static byte[] ThemeZip(string manifest, params (string Name, byte[] Bytes)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The manifest sits at the zip root as theme.json; other entries follow.
            using (var w = new StreamWriter(zip.CreateEntry("theme.json").Open())) w.Write(manifest);
            foreach (var (name, bytes) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes);
        }
        return ms.ToArray();
    }

    [Fact]
    public void ThemePackCatalog_InstallListAndLoad()
    {
        var catalog = new ThemePackCatalog(typeof(ThemePackCatalog).Assembly, Path.Combine(root, "themes"));
        Assert.Empty(catalog.GetSummaries()); // no sealed registry data ships

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // The manifest id "Neon Night" becomes "neon_night". Only assets/bg.png is kept, keyed as
        // "bg.png"; notes.txt is dropped.
        var summary = catalog.InstallPack(ThemeZip(
            "{\"id\":\"Neon Night\",\"name\":\"Neon Night\",\"surface\":\"light\",\"visual\":{\"backdrop\":{\"asset\":\"bg.png\"}}}",
            ("assets/bg.png", png), ("notes.txt", new byte[] { 1 })));

        Assert.Equal("neon_night", summary.Id);
        Assert.True(summary.IsExternal);
        Assert.Equal(Path.Combine(root, "themes", "neon_night.scheme.json"), summary.ExternalFilePath);
        Assert.Equal("neon_night", Assert.Single(catalog.GetSummaries()).Id);

        // Lookup normalizes too, so "Neon-Night" finds "neon_night".
        var pack = catalog.LoadPack("Neon-Night");
        Assert.Equal("bg.png", pack.BackdropAsset);
        Assert.Equal(png, pack.Assets["bg.png"]);
        Assert.False(pack.Assets.ContainsKey("notes.txt"));
        // "default" is not an installed pack and gives null.
        Assert.Null(catalog.LoadPack("default"));
    }

    [Fact]
    public void ThemePackCatalog_RejectsUnsafeOrInvalidPacks()
    {
        var dir = Path.Combine(root, "themes");
        var catalog = new ThemePackCatalog(typeof(ThemePackCatalog).Assembly, dir);
        const string manifest = "{\"id\":\"evil\",\"name\":\"Evil theme\"}";

        // An entry path that climbs out with "../" rejects the whole pack.
        Assert.Throws<InvalidOperationException>(() => catalog.InstallPack(ThemeZip(manifest, ("../escape.png", new byte[64]))));
        Assert.Throws<InvalidOperationException>(() => catalog.InstallPack(ThemeZip(
            "{\"id\":\"motion\",\"name\":\"Motion\",\"reduceMotion\":{\"backdropAnimationFallback\":{\"steps\":[[\"fade\"],[\"off\"]]}}}")));
        // A pack may not claim the id "default".
        Assert.Throws<InvalidOperationException>(() => catalog.InstallPack(ThemeZip("{\"id\":\"default\",\"name\":\"No id\",\"pad\":\"................\"}")));
        Assert.False(Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any()); // nothing written
        // Trimmed, lowercased, and each run of spaces or hyphens becomes one underscore.
        Assert.Equal("my_cool_theme", ThemePackCatalog.NormalizePackId(" My-Cool  Theme "));
    }
}
