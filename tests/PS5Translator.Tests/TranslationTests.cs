using System.Net;
using System.Text;
using App;
using App.Dictionary;
using App.Providers;
using DictionaryCatalog;
using Microsoft.Data.Sqlite;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Translation;
using Xunit;

namespace PS5Translator.Tests;

public sealed class TranslationTests : IDisposable
{
    /// <summary>
    /// A fixed clock makes cooldowns and timestamps repeat the same way on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly string folder = Directory.CreateTempSubdirectory("ps5t-tr-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, which would stop the folder from
        // being deleted.
        SqliteConnection.ClearAllPools();
        // A failed cleanup must not fail the test.
        try { Directory.Delete(folder, true); } catch { }
    }

    /// <summary>
    /// A chat-completion server on 127.0.0.1 that answers each request with the next reply in the
    /// list (status, extra header, body) and records the Authorization headers it saw. A null body
    /// answers from the text received: the translations (Lines) of the known lines the user message
    /// holds, in their order, one as a string and several as a JSON array; none is a 400.
    /// </summary>
    private sealed class ChatServer : IDisposable
    {
        private readonly HttpListener listener;
        private readonly Queue<(int Status, string? RetryAfter, string Body)> replies;
        public List<string> AuthHeaders { get; } = new();
        public Dictionary<string, string> Lines { get; } = new();
        public string Endpoint { get; }

        public ChatServer(params (int Status, string? RetryAfter, string Body)[] replies)
        {
            this.replies = new Queue<(int, string?, string)>(replies);
            listener = Loopback.StartHttpListener(out int port);
            Endpoint = $"http://127.0.0.1:{port}/v1/chat/completions";
            _ = Task.Run(ServeAsync);
        }

        public static string Reply(string content) =>
            "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":" + System.Text.Json.JsonSerializer.Serialize(content) + "}}]}";

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                string received;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    received = await reader.ReadToEndAsync();
                }

                lock (AuthHeaders)
                {
                    // A missing header is recorded as empty, so the list still has one entry per
                    // request.
                    AuthHeaders.Add(context.Request.Headers["Authorization"] ?? string.Empty);
                }

                // Once the scripted replies are used up, every further request gets a 500.
                var (status, retryAfter, body) = replies.Count > 0 ? replies.Dequeue() : (500, null, "{}");
                if (body == null)
                {
                    // The last message holds the user prompt with the lines to translate.
                    string user = System.Text.Json.Nodes.JsonNode.Parse(received)!["messages"]!.AsArray().Last()!["content"]!.GetValue<string>();
                    // Matches are ordered by where they appear in the prompt, so a batch reply
                    // follows the input order.
                    var found = Lines.Where(l => user.Contains(l.Key)).OrderBy(l => user.IndexOf(l.Key)).Select(l => l.Value).ToList();
                    status = found.Count == 0 ? 400 : status;
                    // A single match is sent as plain content; several are sent as a JSON array
                    // string inside the content.
                    body = Reply(found.Count == 1 ? found[0] : System.Text.Json.JsonSerializer.Serialize(found));
                }

                context.Response.StatusCode = status;
                if (retryAfter != null)
                {
                    context.Response.AddHeader("Retry-After", retryAfter);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }

    /// <summary>
    /// The keys are registered under Groq, and the provider for that name points at the local
    /// server.
    /// </summary>
    private static TranslationService CreateService(ChatServer server, IDictionaryIndex? dictionary = null, params string[] keys)
    {
        var ledger = new RetryAwareKeyRotator(new[]
        {
            KeyValuePair.Create(TranslationProviderNames.Groq, (IReadOnlyList<string>)keys),
        });
        var provider = new ChatCompletionProvider(new HttpClient(), TranslationProviderNames.Groq, server.Endpoint, new[] { "test-model" });
        return new TranslationService(ledger, new[] { provider }, dictionary, null, clock: () => Now);
    }

    [Fact]
    public async Task TranslateAsync_SendsLineToChatProviderAndReturnsItsTranslation()
    {
        using var server = new ChatServer((200, null, null)) { Lines = { ["Open the north door now."] = "Mở cánh cửa phía bắc đi." } };
        var service = CreateService(server, null, "key-one");

        var result = await service.TranslateAsync(new TranslationRequest("Open the north door now."));

        Assert.Equal("Mở cánh cửa phía bắc đi.", result.TranslatedText);
        Assert.Equal("ai", result.SourceTier);
        Assert.Equal(TranslationProviderNames.Groq, result.ProviderName);
        Assert.Equal("test-model", result.ModelName);
        Assert.Equal(new[] { "Bearer key-one" }, server.AuthHeaders);
    }

    [Fact]
    public async Task TranslateBatchAsync_KeepsInputOrderFromOneProviderCall()
    {
        using var server = new ChatServer((200, null, null)) { Lines = { ["Continue the game"] = "Tiếp tục trò chơi", ["Start"] = "Bắt đầu" } };
        var service = CreateService(server, null, "key-one");

        // "Start" is sent first. The reply must follow that order even though the Lines table
        // lists it second.
        var results = await service.TranslateBatchAsync(new[] { "Start", "Continue the game" });

        Assert.Equal(new[] { "Bắt đầu", "Tiếp tục trò chơi" }, results.Select(r => r.TranslatedText));
        Assert.All(results, r => Assert.Equal("ai", r.SourceTier));
        // The whole batch costs a single request.
        Assert.Single(server.AuthHeaders);
    }

    [Fact]
    public async Task TranslateAsync_AuthErrorRotatesToNextKeyAndRateLimitParksTheKey()
    {
        using (var server = new ChatServer(
            (401, null, "{\"error\":\"invalid key\"}"),
            (200, null, null)) { Lines = { ["We have to leave right now."] = "Chúng ta phải đi ngay bây giờ." } })
        {
            // A 401 on the first key moves on to the next key in the same call.
            var service = CreateService(server, null, "bad-key", "good-key");

            var result = await service.TranslateAsync(new TranslationRequest("We have to leave right now."));

            Assert.Equal("Chúng ta phải đi ngay bây giờ.", result.TranslatedText);
            Assert.Equal(new[] { "Bearer bad-key", "Bearer good-key" }, server.AuthHeaders);
        }

        using (var server = new ChatServer((429, "30", "{\"error\":\"rate limit\"}")))
        {
            var service = CreateService(server, null, "only-key");

            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => service.TranslateAsync(new TranslationRequest("Where did you hide the key?")));

            Assert.Contains("retry in 30s", error.Message);
            // The Retry-After cooldown parks the only key, so the server is asked once.
            Assert.Single(server.AuthHeaders);
        }
    }

    // A keyless provider that answers a batch with its first line only.
    private sealed class ShortBatchProvider : ITranslationProvider
    {
        public string ProviderId => "short";
        public bool RequiresApiKey => false;
        public IReadOnlyList<string> DefaultModelChain => new[] { "short-model" };
        public Task<string> TranslateAsync(TranslationRequest request, string apiKey, string model, CancellationToken cancellationToken = default) => Task.FromResult("x");
        public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> lines, GameGlossary glossary, string apiKey, string model, string? tonePrefix, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<string>>(new[] { "Bắt đầu" });
    }

    [Fact]
    public async Task TranslateBatchAsync_ShortProviderReplyFallsBackToSourceInsteadOfThrowing()
    {
        // No dictionary and no keys: the provider is keyless.
        var service = new TranslationService(new RetryAwareKeyRotator(), new ITranslationProvider[] { new ShortBatchProvider() }, clock: () => Now);

        var results = await service.TranslateBatchAsync(new[] { "Start", "Continue the game" });

        Assert.Equal(2, results.Count);
        // The provider returned one line for two. The missing one keeps its source text, and the
        // result count still matches the input.
        Assert.Equal(("Continue the game", "fallback-original"), (results[1].TranslatedText, results[1].SourceTier));
    }

    [Fact]
    public void FuzzyLookup_DigitEndingAWordMustMatchTheEntryNumber()
    {
        // A number glued to the end of a word still has to equal the entry's number.
        Assert.False(PS5Translator.Core.Caching.FuzzyLookupIndex.NumbersCompatible("Open door2", ["3"], 0.95));
        Assert.True(PS5Translator.Core.Caching.FuzzyLookupIndex.NumbersCompatible("Open door2", ["2"], 0.95));
    }

    [Fact]
    public void SqliteDictionaryWriter_BuildsPackFromEntries()
    {
        string path = Path.Combine(folder, "testgame.db");
        // The first two entries are expected to collapse to one key. The entry with an empty En is
        // dropped, leaving 3 entries, 2 unique keys and 1 duplicate.
        var entries = new[]
        {
            new DictionaryEntry { En = "Open the door.", Vi = "Mở cửa ra." },
            new DictionaryEntry { En = "open the door", Vi = "Hãy mở cửa." },
            new DictionaryEntry { En = "Close the gate.", Vi = "Đóng cổng lại." },
            new DictionaryEntry { En = "", Vi = "bỏ qua" },
        };

        var result = SqliteDictionaryWriter.BuildFromEntries(entries, path, "testgame");

        Assert.Equal(Path.GetFullPath(path), result.OutputPath);
        Assert.Equal(3, result.EntryCount);
        Assert.Equal(2, result.UniqueKeyCount);
        Assert.Equal(1, result.DuplicateKeyCount);
        Assert.True(SqliteHelper.IsSqliteFile(path));
    }

    [Fact]
    public void TryLookupDictionary_FindsLineInSqliteDictionary()
    {
        string path = Path.Combine(folder, "testgame.db");
        CreateReaderDictionary(path, "testgame", ("Open the north door.", "Mở cửa phía bắc."));
        using var dictionary = new SqliteDictionary(path, archiveCacheDirectory: folder);
        using var server = new ChatServer();
        var service = CreateService(server, dictionary, "unused-key");

        // A dictionary hit never reaches the provider; the server sees no request.
        bool found = service.TryLookupDictionary("Open the north door.", "testgame", out var translation, out _, out _);

        Assert.True(found);
        Assert.Equal("Mở cửa phía bắc.", translation);
        Assert.Empty(server.AuthHeaders);
    }

    [Fact]
    public async Task TranslateAsync_AnswersDictionaryHitWithoutProviderRequest()
    {
        string path = Path.Combine(folder, "testgame.db");
        CreateReaderDictionary(path, "testgame", ("Open the north door.", "Mở cửa phía bắc."));
        using var dictionary = new PS5Translator.Core.Caching.CompositeDictionary();
        dictionary.OpenSqlite(path, folder);
        // The server would answer with different text, so the expected result shows the dictionary
        // answer won.
        using var server = new ChatServer((200, null, null)) { Lines = { ["Open the north door."] = "Hãy mở cửa bắc." } };
        var service = CreateService(server, dictionary, "unused-key");

        var result = await service.TranslateAsync(new TranslationRequest("Open the north door.", "testgame"));

        Assert.Equal(("Mở cửa phía bắc.", "dictionary"), (result.TranslatedText, result.SourceTier));
        Assert.Empty(server.AuthHeaders);
    }

    [Fact]
    public void DictionaryFile_LoadReport_CountsValidLinesAndReportsBadOnes()
    {
        string path = Path.Combine(folder, "glossary.jsonl");
        File.WriteAllLines(path, new[]
        {
            "{\"en\":\"Save\",\"vi\":\"Lưu\"}",
            "{\"en\":\"Save\",\"vi\":\"Ghi\"}",
            "{\"en\":\"Load\",",
            "",
            "{\"en\":\"Quit\"}",
        });

        var report = DictionaryFile.LoadReport(path);

        Assert.False(report.IsValid);
        Assert.Equal((4, 2, 1), (report.TotalNonEmptyLines, report.ValidEntries, report.AmbiguousExactKeys));
        Assert.Equal(new[] { 3, 5 }, report.Errors.Select(e => e.LineNumber));
        Assert.Equal("Missing required field 'vi'.", report.Errors[1].Message);
    }

    [Fact]
    public void CompositeDictionary_LooksUpLoadedGlossary_FoundAmbiguousOrNotFound()
    {
        string path = Path.Combine(folder, "glossary.jsonl");
        File.WriteAllLines(path, new[]
        {
            "{\"en\":\"Open the gate.\",\"vi\":\"Mở cổng.\"}",
            "{\"en\":\"Save\",\"vi\":\"Lưu\"}",
            "{\"en\":\"Save\",\"vi\":\"Ghi\"}",
        });
        using var dictionary = new PS5Translator.Core.Caching.CompositeDictionary();

        Assert.Equal(3, dictionary.MemoryMatchCount(path));

        // Lowercase and without the final period, the key still finds "Open the gate.".
        var found = dictionary.Lookup("open the gate");
        Assert.Equal((DictionaryLookupStatus.Found, "Mở cổng."), (found.Status, found.Translation));
        Assert.Equal(DictionaryLookupStatus.Ambiguous, dictionary.Lookup("Save").Status);
        Assert.Equal(DictionaryLookupStatus.NotFound, dictionary.Lookup("Close the window.").Status);
    }

    [Fact]
    public void SealedPackNeedsEntitlement()
    {
        string path = Path.Combine(folder, "sealed.hpak");
        byte[] meta = Encoding.UTF8.GetBytes("{\"v\":2,\"pack_tier\":0,\"game_id\":\"sealed\"}");
        using (var stream = File.Create(path))
        {
            stream.Write("HPAK1\0\0\0"u8);
            stream.Write(BitConverter.GetBytes(meta.Length));
            stream.Write(meta);
            stream.Write(new byte[8 + 32]);
        }

        // The metadata can be read without any entitlement; only opening the pack as a dictionary
        // is refused.
        Assert.Equal("sealed", HpakFile.ReadMetadata(path)?.GameId);
        Assert.Throws<UnauthorizedAccessException>(() => new SqliteDictionary(path, archiveCacheDirectory: folder));
    }

    [Fact]
    public void GameSessionTracker_IdentifiesConfirmedGame()
    {
        var tracker = new GameSessionTracker();

        Assert.True(tracker.TryConfirmManualGame("Test Quest Saga", out var slug, out var title));
        // With null input, identity falls back to the manually confirmed game.
        var identity = tracker.ResolveGameIdentity(null);

        Assert.Equal(slug, identity.Slug);
        Assert.Equal(title, identity.Title);
    }

    [Fact]
    public async Task PresenceManager_SignInDetectsRunningGameAndSwitchesToIt()
    {
        // Replies are served in arrival order whatever the path, so the sign-in profile must come
        // first and the presence second.
        using var server = new ChatServer(
            (200, null, "{\"onlineId\":\"tester\",\"accountId\":\"1\",\"accountIdBase64\":\"AQ==\"}"),
            (200, null, "{\"availability\":\"availableToPlay\",\"onlineStatus\":\"online\",\"platform\":\"PS5\",\"npTitleId\":\"PPSA01234_00\",\"titleName\":\"Test Quest Saga\",\"format\":\"PS5\",\"immersionType\":\"\",\"gameStatus\":\"\"}"));
        using var http = new HttpClient();
        var tracker = new GameSessionTracker();
        using var manager = new PresenceManager(new PsnAuthClient(null!, http, http, () => Now) { Endpoint = new Uri(server.Endpoint) }, tracker, () => Now, true);
        PendingPresenceChange? detected = null;
        manager.GameDetected += change => detected = change;

        var result = await manager.UpdateFromAccountAsync("npsso-token");

        Assert.Equal(PS5Translator.Core.Modules.Catalog.PsnPresenceApplyAction.Update, result.Action);
        Assert.Same(result, detected);
        Assert.Equal("Test Quest Saga", result.ResolvedTitle);
        Assert.Equal(result.ResolvedSlug, tracker.ResolveGameIdentity(null).Slug);
        Assert.Equal("tester", manager.GetSnapshot().OnlineId);
    }

    [Fact]
    public async Task DeltaSyncClient_DownloadsManifestPackAndAttachesItAsDelta()
    {
        string source = Path.Combine(folder, "source.db");
        CreateReaderDictionary(source, "testgame", ("Hold the line!", "Giữ vững phòng tuyến!"));
        // Ensures no pooled connection still holds the source file when its bytes are read.
        SqliteConnection.ClearAllPools();
        byte[] pack = File.ReadAllBytes(source);
        // The hash and size come from the real pack bytes, so verification after download passes.
        string manifest = System.Text.Json.JsonSerializer.Serialize(new
        {
            version = 1,
            packs = new[] { new { game_id = "testgame", title = "Test Game", file = "testgame.delta.db", sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pack)), size_bytes = pack.LongLength, entry_count = 1 } },
        });
        using var server = new FileServer(("/delta/manifest.json", Encoding.UTF8.GetBytes(manifest)), ("/delta/testgame.delta.db", pack));
        using var dictionary = new PS5Translator.Core.Caching.CompositeDictionary();
        var client = new App.Media.DeltaSyncClient(new HttpClient(), server.BaseAddress + "delta/manifest.json", null, () => Now);

        var result = await client.SyncAsync(dictionary, force: true, dictionaryFolder: Path.Combine(folder, "dicts"));

        Assert.True(result.Success, result.Message);
        Assert.Equal((1, 1), (result.AttachedPackCount, result.DownloadedPackCount));
        Assert.Equal(1, dictionary.DeltaDictionaryCount);
        // Downloaded delta packs land in a "delta" subfolder of the dictionary folder.
        Assert.True(File.Exists(Path.Combine(folder, "dicts", "delta", "testgame.delta.db")));
    }

    [Fact]
    public async Task RemoteDictionaryService_FetchesCatalogAndInstallsPack()
    {
        byte[] pack = Encoding.UTF8.GetBytes("pack bytes");
        string sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pack));
        // The url is relative to the catalog address, and size_bytes 10 matches the length of
        // "pack bytes".
        string catalog = "{\"packs\":[{\"game_id\":\"testgame\",\"title\":\"Test Game\",\"file\":\"testgame.db\",\"url\":\"packs/testgame.db\",\"version\":\"2\",\"size_bytes\":10,\"sha256\":\"" + sha + "\"}]}";
        using var server = new FileServer(("/store/catalog.json", Encoding.UTF8.GetBytes(catalog)), ("/store/packs/testgame.db", pack));
        using var http = new HttpClient();

        var fetched = await RemoteDictionaryService.FetchCatalogAsync(http, server.BaseAddress + "store/catalog.json");
        var record = await RemoteDictionaryService.DownloadPackAsync(http, fetched.Packs.Single(), folder);
        var comparison = RemoteDictionaryService.ComparePacks(fetched.Packs, null, RemoteDictionaryService.LoadInstalledPacks(folder)).Single();

        Assert.True(fetched.Success, fetched.Message);
        Assert.Equal(pack, File.ReadAllBytes(record.FilePath));
        Assert.Equal(DictionaryPackAvailabilityStatus.Unavailable, comparison.Status);
    }

    [Fact]
    public async Task DeltaSyncClient_RejectsPackWithWrongHashAndKeepsNoFile()
    {
        // A hash of "00" never matches the downloaded bytes.
        string manifest = "{\"packs\":[{\"game_id\":\"testgame\",\"file\":\"testgame.delta.db\",\"sha256\":\"00\"}]}";
        using var server = new FileServer(("/manifest.json", Encoding.UTF8.GetBytes(manifest)), ("/testgame.delta.db", new byte[] { 1, 2, 3 }));
        using var dictionary = new PS5Translator.Core.Caching.CompositeDictionary();
        var client = new App.Media.DeltaSyncClient(new HttpClient(), server.BaseAddress + "manifest.json", folder, () => Now);

        var result = await client.SyncAsync(dictionary, force: true);

        Assert.False(result.Success);
        Assert.Equal(0, result.AttachedPackCount);
        // The pattern also catches any partial or temporary file left from the download.
        Assert.Empty(Directory.GetFiles(folder, "testgame.delta.db*"));
    }

    /// <summary>Serves fixed files on 127.0.0.1 by path; anything else is a 404.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener;
        private readonly Dictionary<string, byte[]> files;
        public string BaseAddress { get; }

        public FileServer(params (string Path, byte[] Body)[] files)
        {
            this.files = files.ToDictionary(f => f.Path, f => f.Body);
            listener = Loopback.StartHttpListener(out int port);
            BaseAddress = $"http://127.0.0.1:{port}/";
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                // Only the path is matched; the query string is ignored.
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }

    /// <summary>
    /// A dictionary database in the layout SqliteDictionary reads (plain, unkeyed rows).
    /// </summary>
    private static void CreateReaderDictionary(string path, string gameId, params (string En, string Vi)[] rows)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using (var schema = connection.CreateCommand())
        {
            schema.CommandText = """
                CREATE TABLE translations (row_id INTEGER PRIMARY KEY, en_norm TEXT NOT NULL, en TEXT NOT NULL, vi TEXT NOT NULL,
                                           distinct_count INTEGER, numbers_csv TEXT, negations_csv TEXT);
                CREATE VIRTUAL TABLE translations_fts USING fts5(en_norm);
                CREATE TABLE dictionary_metadata (key TEXT PRIMARY KEY, value TEXT);
                """;
            schema.ExecuteNonQuery();
        }

        long rowId = 1;
        foreach (var (en, vi) in rows)
        {
            using var insert = connection.CreateCommand();
            // The FTS rowid must equal the translations row_id so full-text hits join back to
            // their row.
            insert.CommandText = """
                INSERT INTO translations (row_id, en_norm, en, vi, distinct_count) VALUES ($id, $norm, $en, $vi, 1);
                INSERT INTO translations_fts (rowid, en_norm) VALUES ($id, $norm);
                """;
            insert.Parameters.AddWithValue("$id", rowId++);
            // Keys are stored in the same normalised form the reader looks up.
            insert.Parameters.AddWithValue("$norm", PS5Translator.Core.Caching.FuzzyLookupIndex.NormalizeKey(en));
            insert.Parameters.AddWithValue("$en", en);
            insert.Parameters.AddWithValue("$vi", vi);
            insert.ExecuteNonQuery();
        }

        using var meta = connection.CreateCommand();
        // The game id ties the pack to "testgame", the id that lookups pass.
        meta.CommandText = "INSERT INTO dictionary_metadata (key, value) VALUES ('dictionary_game_id', $game);";
        meta.Parameters.AddWithValue("$game", gameId);
        meta.ExecuteNonQuery();
    }

    [Fact]
    public void PromptHistoryListsEnglishUnderEnAndVietnameseUnderVi()
    {
        var request = new TranslationRequest("Where now?", RecentHistory: new[] { new ConversationTurn("Open the door.", "Mở cửa ra.") });

        string prompt = PromptComposer.BuildTranslationPrompt(request);

        // Each history turn is written as an EN line followed by its VI line.
        Assert.Contains("EN: Open the door." + Environment.NewLine + "VI: Mở cửa ra.", prompt);
    }
}
