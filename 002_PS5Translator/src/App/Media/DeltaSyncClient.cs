using System.Net.Http.Json;
using System.Text.Json;
using App.Dictionary;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Updates;

namespace App.Media;

/// <summary>
/// Client of the delta dictionary service (manifest of downloadable delta packs, see
/// DeltaManifestDto). The service is outside the program: its address is a setting
/// (ManifestUrl) and stays unset until the caller gives one. It also uploads the community
/// source lines queued in the translation memory (SourceUploadUrl, unset likewise).
/// </summary>
public sealed class DeltaSyncClient
{
    /// <summary>An unforced sync runs at most once in this interval.</summary>
    public static readonly TimeSpan SyncThrottle = TimeSpan.FromHours(6);

    /// <summary>An unforced upload runs at most once in this interval.</summary>
    public static readonly TimeSpan UploadThrottle = TimeSpan.FromMinutes(30);

    private readonly HttpClient httpClient;
    private readonly Func<DateTimeOffset> clock;
    private readonly SemaphoreSlim syncGate = new(1, 1);
    private DateTimeOffset? lastSyncUtc;
    private DateTimeOffset? lastUploadUtc;

    public DeltaSyncClient(HttpClient httpClient, string? manifestUrl, string? storageDirectory, Func<DateTimeOffset>? clock)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        ManifestUrl = manifestUrl;
        StorageDirectory = storageDirectory;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Address of the delta manifest; null means delta sync is off.</summary>
    public string? ManifestUrl { get; set; }

    /// <summary>Where downloaded delta packs are kept; null means a "delta" folder inside the
    /// dictionary folder the caller passes.</summary>
    public string? StorageDirectory { get; set; }

    /// <summary>Address the queued community source lines are POSTed to; null means uploads are off.</summary>
    public string? SourceUploadUrl { get; set; }

    /// <summary>
    /// Reads the manifest, downloads the packs that are missing or changed (checked against the
    /// manifest's size and SHA-256), and attaches every pack present to dictionary as a delta. A
    /// pack that fails to download is skipped and named in the message; the others still attach.
    /// gameId limits the sync to that game's packs (null: all). Without force, a sync within
    /// SyncThrottle of the last successful one is skipped. Overlapping calls wait for each other.
    /// </summary>
    public async Task<DeltaSyncResult> SyncAsync(
        CompositeDictionary dictionary,
        string? gameId = null,
        IProgress<FileDownloadProgress>? progress = null,
        bool force = false,
        CancellationToken cancellationToken = default,
        string? dictionaryFolder = null)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        if (string.IsNullOrWhiteSpace(ManifestUrl) || !Uri.TryCreate(ManifestUrl, UriKind.Absolute, out Uri? manifestUri))
        {
            return new DeltaSyncResult(false, false, 0, 0, 0, "Delta dictionary sync is not configured.");
        }

        string? folder = StorageDirectory ?? (dictionaryFolder == null ? null : Path.Combine(dictionaryFolder, "delta"));
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new DeltaSyncResult(false, false, 0, 0, 0, "No folder for delta dictionaries.");
        }

        await syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = clock();
            if (!force && lastSyncUtc.HasValue && now - lastSyncUtc.Value < SyncThrottle)
            {
                return new DeltaSyncResult(true, true, dictionary.DeltaDictionaryCount, 0, dictionary.DeltaEntryCount, "Delta dictionaries were synced recently.");
            }

            DeltaManifestDto? manifest;
            try
            {
                manifest = await httpClient.GetFromJsonAsync<DeltaManifestDto>(manifestUri, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                return new DeltaSyncResult(false, false, dictionary.DeltaDictionaryCount, 0, dictionary.DeltaEntryCount, "Could not read the delta manifest: " + ex.Message);
            }

            var packs = (manifest?.Packs ?? new List<DeltaPackEntryDto>())
                .Where(p => p != null && RemoteDictionaryService.IsPlainFileName(p.FileName))
                .Where(p => string.IsNullOrWhiteSpace(gameId) || string.Equals(p.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            Directory.CreateDirectory(folder);

            // Downloads go to ".part" files first, so a failed download leaves the attached packs
            // and their files as they were.
            var staged = new List<(string Part, string Target)>();
            var failed = new List<string>();
            int downloaded = 0;
            foreach (var pack in packs)
            {
                string target = Path.Combine(folder, pack.FileName);
                try
                {
                    if (!RemoteDictionaryService.FileMatches(target, pack.SizeBytes, pack.Sha256))
                    {
                        string part = await RemoteDictionaryService.DownloadVerifiedAsync(httpClient, new Uri(manifestUri, pack.FileName), target, pack.SizeBytes, pack.Sha256, progress, pack.Title ?? pack.GameId, cancellationToken).ConfigureAwait(false);
                        staged.Add((part, target));
                        downloaded++;
                    }

                    if (RemoteDictionaryService.IsPlainFileName(pack.PronounsFile))
                    {
                        string pronounsTarget = Path.Combine(folder, pack.PronounsFile);
                        if (!RemoteDictionaryService.FileMatches(pronounsTarget, 0, pack.PronounsSha256))
                        {
                            string part = await RemoteDictionaryService.DownloadVerifiedAsync(httpClient, new Uri(manifestUri, pack.PronounsFile), pronounsTarget, 0, pack.PronounsSha256, null, pack.Title ?? pack.GameId, cancellationToken).ConfigureAwait(false);
                            staged.Add((part, pronounsTarget));
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    failed.Add(pack.Title ?? pack.GameId);
                }
            }

            // The delta packs are detached (and their pooled handles released) before files are
            // replaced, then every manifest pack on disk is attached again.
            dictionary.ClearDelta();
            SqliteDictionary.ClearConnectionPools();
            foreach (var (part, target) in staged)
            {
                File.Move(part, target, true);
            }

            int attached = 0;
            foreach (var pack in packs)
            {
                string path = Path.Combine(folder, pack.FileName);
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    dictionary.OpenDelta(path);
                    attached++;
                }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    failed.Add(pack.Title ?? pack.GameId);
                }
            }

            if (failed.Count == 0)
            {
                lastSyncUtc = now;
            }

            int entries = dictionary.DeltaEntryCount;
            string message = $"{attached} delta dictionaries ({entries:N0} entries), {downloaded} downloaded.";
            if (failed.Count > 0)
            {
                message += " Failed: " + string.Join(", ", failed.Distinct()) + ".";
            }

            return new DeltaSyncResult(failed.Count == 0, false, attached, downloaded, entries, message);
        }
        finally
        {
            syncGate.Release();
        }
    }

    /// <summary>
    /// POSTs the community source lines queued in store, one request per game, and dequeues a
    /// game's lines once its request succeeded. gameId limits the upload to one game (null: all);
    /// a game with fewer than minLines queued lines waits. Without force, an upload within
    /// UploadThrottle of the last one is skipped.
    /// </summary>
    public async Task<SourceBatchUploadResult> UploadSourcesAsync(
        TranslationMemoryStore store,
        string? gameId = null,
        int minLines = 1,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (string.IsNullOrWhiteSpace(SourceUploadUrl) || !Uri.TryCreate(SourceUploadUrl, UriKind.Absolute, out Uri? uploadUri))
        {
            return new SourceBatchUploadResult(0, 0, "Community source upload is not configured.");
        }

        DateTimeOffset now = clock();
        if (!force && lastUploadUtc.HasValue && now - lastUploadUtc.Value < UploadThrottle)
        {
            return new SourceBatchUploadResult(0, 0, "Community sources were uploaded recently.");
        }

        lastUploadUtc = now;
        var byGame = store.GetQueueRows(gameId, 2000)
            .GroupBy(r => r.GameId, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= Math.Max(1, minLines))
            .ToList();
        int games = 0;
        int lines = 0;
        var failed = new List<string>();
        foreach (var game in byGame)
        {
            var rows = game.ToList();
            var payload = new
            {
                game_id = game.Key,
                game_title = rows[0].GameTitle,
                lines = rows.Select(r => new
                {
                    source = r.SourceText,
                    source_norm = r.SourceNorm,
                    speaker = r.Speaker,
                    prev_speaker = r.PrevSpeaker,
                    prev_source = r.PrevSource,
                    id_source = r.IdSource,
                    captured_utc = r.CapturedUtc,
                }),
            };
            try
            {
                using var response = await httpClient.PostAsJsonAsync(uploadUri, payload, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                failed.Add(game.Key);
                continue;
            }

            store.DequeueSourceRows(game.Key, clock());
            games++;
            lines += rows.Count;
        }

        string message = $"{lines} lines from {games} games uploaded.";
        if (failed.Count > 0)
        {
            message += " Failed: " + string.Join(", ", failed) + ".";
        }

        return new SourceBatchUploadResult(games, lines, message);
    }
}
