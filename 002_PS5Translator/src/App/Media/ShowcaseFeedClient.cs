/*
 * Fetches the release showcase feed over HTTP and turns its JSON into ShowcaseFeed,
 * ShowcaseCampaign and ShowcaseVideo objects. FetchAsync builds a GET URL from the base address, a
 * client name and a version, and waits at most four seconds. On success it parses the body and
 * writes the raw JSON to a cache file. A non-success status or any exception falls back to
 * LoadFromCache, which reparses the last saved JSON. ParseFeed never throws: malformed input gives
 * ShowcaseFeed.Empty, and bad campaigns or videos are skipped one by one rather than failing the
 * whole feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace App.Media
{
    public sealed class ShowcaseFeedClient
    {
        /// <summary>
        /// Supplied by the caller and never disposed by this class.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly string baseUrl;

        public ShowcaseFeedClient(HttpClient httpClient, string controlBaseUrl = null)
        {
            this.httpClient = httpClient;
            // Trailing slashes are trimmed so that appending "/api/release-showcase" later
            // produces exactly one slash between the base and the path.
            baseUrl = string.IsNullOrWhiteSpace(controlBaseUrl)
                ? "https://qualato.store"
                : controlBaseUrl.Trim().TrimEnd('/');
        }

        public string ControlBaseUrl => baseUrl;

        public async Task<ShowcaseFeed> FetchAsync(string platform, string appVersion, string cacheFilePath, CancellationToken cancellationToken = default)
        {
            string normalizedPlatform = RemotePlayUtilities.NormalizePlatform(platform);
            // An empty normalized platform falls back to the fixed client name, so the query
            // always carries a client value.
            string client = string.IsNullOrEmpty(normalizedPlatform) ? "PS5-Translator" : normalizedPlatform;
            string version = string.IsNullOrWhiteSpace(appVersion) ? "0.0.0" : appVersion.Trim();
            // Both query values are escaped; for example, version "1.2 beta" is sent as
            // "1.2%20beta".
            string requestUrl = baseUrl + "/api/release-showcase" +
                                "?client=" + Uri.EscapeDataString(client) +
                                "&version=" + Uri.EscapeDataString(version);

            // Every exception in this block is swallowed by the empty catch, including timeouts
            // and cancellation of the caller's token, so the method returns the cached feed
            // instead of throwing.
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Because the source is linked, the request stops on the caller's cancellation or
                // on the four-second limit, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(4));

                using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                // Asks HTTP caches along the way to revalidate rather than return a stored copy.
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");

                using HttpResponseMessage response = await httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
                    .ConfigureAwait(false);
                // A non-success status skips the block and reaches the same cache fallback as an
                // exception.
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content
                        .ReadAsStringAsync(timeout.Token)
                        .ConfigureAwait(false);
                    ShowcaseFeed feed = ParseFeed(json);
                    // The raw text is saved even when ParseFeed returned Empty for it, so the next
                    // cache read gives the same result.
                    SaveCache(cacheFilePath, json);
                    return feed;
                }
            }
            catch
            {
            }

            // Failback: ultimo snapshot cached.
            return LoadFromCache(cacheFilePath);
        }

        /// <summary>
        /// Returns Empty for a blank path, a missing file or any read or parse failure.
        /// FetchedAtUnix on the result is the time of this call, not the age of the file.
        /// </summary>
        public static ShowcaseFeed LoadFromCache(string cacheFilePath)
        {
            if (string.IsNullOrWhiteSpace(cacheFilePath)) return ShowcaseFeed.Empty;
            try
            {
                if (!File.Exists(cacheFilePath)) return ShowcaseFeed.Empty;
                return ParseFeed(File.ReadAllText(cacheFilePath));
            }
            catch
            {
                return ShowcaseFeed.Empty;
            }
        }

        /// <summary>
        /// Campaigns come from the first source present, in this order: a "campaigns" array, else a
        /// "showcase" array, else a single "release" object. If none is present the feed keeps its
        /// revision and has no campaigns. A blank string, a non-object root or any exception gives
        /// Empty, and revision defaults to "0".
        /// </summary>
        public static ShowcaseFeed ParseFeed(string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson)) return ShowcaseFeed.Empty;
            try
            {
                using JsonDocument document = JsonDocument.Parse(rawJson);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return ShowcaseFeed.Empty;

                string revision = ReadString(root, "revision", "0");
                var campaigns = new List<ShowcaseCampaign>();
                if (root.TryGetProperty("campaigns", out JsonElement campaignArray) && campaignArray.ValueKind == JsonValueKind.Array)
                {
                    ParseCampaignArray(campaignArray, campaigns);
                }
                else if (root.TryGetProperty("showcase", out JsonElement showcaseArray) && showcaseArray.ValueKind == JsonValueKind.Array)
                {
                    ParseCampaignArray(showcaseArray, campaigns);
                }
                else if (root.TryGetProperty("release", out JsonElement release) && release.ValueKind == JsonValueKind.Object)
                {
                    // Backward-compat: costruisce una singola campagna
                    // dall'oggetto release.
                    ShowcaseCampaign campaign = ParseCampaign(release);
                    if (campaign != null) campaigns.Add(campaign);
                }

                // The time is stamped at parse, not read from the JSON.
                return new ShowcaseFeed(
                    revision,
                    campaigns,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
            catch
            {
                return ShowcaseFeed.Empty;
            }
        }

        /// <summary>
        /// Entries that are not objects, and entries ParseCampaign rejects, are skipped; the rest
        /// keep their array order.
        /// </summary>
        private static void ParseCampaignArray(JsonElement array, List<ShowcaseCampaign> target)
        {
            foreach (JsonElement item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                ShowcaseCampaign campaign = ParseCampaign(item);
                if (campaign == null) continue;
                target.Add(campaign);
            }
        }

        private static ShowcaseCampaign ParseCampaign(JsonElement element)
        {
            string id = ReadString(element, "id", string.Empty);
            // A campaign with no non-blank string id is rejected, and both callers then drop it.
            if (string.IsNullOrWhiteSpace(id)) return null;

            // A missing or non-boolean enabled value counts as true.
            bool enabled = ReadBool(element, "enabled", true);
            string minVersion = ReadString(element, "hubMinVersion", "0.0.0");
            string maxVersion = ReadString(element, "hubMaxVersion", string.Empty);

            var platforms = new List<string>();
            if (element.TryGetProperty("platforms", out JsonElement platformArray) && platformArray.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement platformItem in platformArray.EnumerateArray())
                {
                    if (platformItem.ValueKind != JsonValueKind.String) continue;
                    // Uses the same normalization as the platform sent in FetchAsync; entries that
                    // normalize to empty are left out.
                    string platform = RemotePlayUtilities.NormalizePlatform(platformItem.GetString());
                    if (!string.IsNullOrEmpty(platform)) platforms.Add(platform);
                }
            }

            var videos = new List<ShowcaseVideo>();
            if (element.TryGetProperty("videos", out JsonElement videoArray) && videoArray.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement videoItem in videoArray.EnumerateArray())
                {
                    if (videoItem.ValueKind != JsonValueKind.Object) continue;
                    // The index is the number of videos accepted so far, not the raw array
                    // position. For example, if the first entry is rejected, the next accepted one
                    // gets default id "video-1".
                    ShowcaseVideo video = ParseVideo(videoItem, videos.Count);
                    if (video == null) continue;
                    videos.Add(video);
                }
            }

            return new ShowcaseCampaign(
                id,
                enabled,
                minVersion,
                maxVersion,
                platforms,
                ReadString(element, "badge", "New release " + minVersion),
                ReadString(element, "title", "PS5 Recovery Tools press release video"),
                ReadString(element, "subtitle", string.Empty),
                ReadLong(element, "updatedAt", 0L),
                videos);
        }

        /// <summary>
        /// Returns null when the entry has no usable source, and ParseCampaign then skips it.
        /// </summary>
        private static ShowcaseVideo ParseVideo(JsonElement element, int index)
        {
            // Only kind "youtube" (in any letter case) maps to Demo; any other value, or a missing
            // kind, maps to Intro.
            string kindRaw = ReadString(element, "kind", "short");
            PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind kind =
                string.Equals(kindRaw, "youtube", StringComparison.OrdinalIgnoreCase)
                    ? PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind.Demo
                    : PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind.Intro;

            string url = ReadString(element, "url", string.Empty);
            string r2Key = ReadString(element, "r2Key", string.Empty);
            string youtubeId = ReadString(element, "youtubeId", string.Empty);

            if (kind == PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind.Demo)
            {
                // Per YouTube la sorgente è l'ID; ricompone l'URL canonico se
                // mancante.
                youtubeId = RemotePlayUtilities.ExtractContentId(string.IsNullOrEmpty(youtubeId) ? url : youtubeId);
                if (string.IsNullOrEmpty(youtubeId)) return null;
                if (string.IsNullOrEmpty(url))
                    url = "https://www.youtube.com/watch?v=" + youtubeId;
            }
            else
            {
                // Short: l'URL deve essere http(s); r2Key opzionale.
                if (string.IsNullOrEmpty(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            // Defaults number from 1, so index 0 gives id "video-1".
            string id = ReadString(element, "id", "video-" + (index + 1));
            string title = ReadString(element, "title", "PS5 Recovery Tools production trailer" + (index + 1));
            string reviewNote = ReadString(element, "reviewNote", string.Empty);
            int format = ReadInt(element, "format", 0);
            long sizeBytes = ReadLong(element, "sizeBytes", 0L);
            bool ctaEnabled = ReadBool(element, "ctaEnabled", false);
            string ctaLabel = ReadString(element, "ctaLabel", string.Empty);
            string ctaAction = ReadString(element, "ctaAction", string.Empty);
            return new ShowcaseVideo(id, kind, title, reviewNote, url, r2Key, youtubeId, format, sizeBytes, ctaEnabled, ctaLabel, ctaAction);
        }

        /// <summary>
        /// Creates the parent folder if it is needed and overwrites the file. A blank path skips
        /// the write, and IO errors are ignored so the returned feed is unaffected.
        /// </summary>
        private static void SaveCache(string cacheFilePath, string json)
        {
            if (string.IsNullOrWhiteSpace(cacheFilePath)) return;
            try
            {
                string directory = Path.GetDirectoryName(cacheFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(cacheFilePath, json);
            }
            catch
            {
                // Cache best-effort.
            }
        }

        /// <summary>
        /// Only string-typed properties are read, and the value is trimmed. A string of only spaces
        /// gives "" rather than the fallback, while a number or JSON null gives the fallback.
        /// </summary>
        private static string ReadString(JsonElement element, string name, string fallback)
        {
            return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? (value.GetString() ?? string.Empty).Trim()
                : fallback;
        }

        /// <summary>
        /// Only JSON true and false are accepted; a string "true" or a number 1 gives the fallback.
        /// </summary>
        private static bool ReadBool(JsonElement element, string name, bool fallback)
        {
            if (element.TryGetProperty(name, out JsonElement value))
            {
                if (value.ValueKind == JsonValueKind.True) return true;
                if (value.ValueKind == JsonValueKind.False) return false;
            }
            return fallback;
        }

        /// <summary>
        /// Falls back for a missing value, a non-number, a fraction or an out-of-range value; for
        /// example, 3.5 or 3000000000 both give the fallback.
        /// </summary>
        private static int ReadInt(JsonElement element, string name, int fallback)
        {
            return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result)
                ? result
                : fallback;
        }

        /// <summary>
        /// Same rules as ReadInt but over the Int64 range, so a fraction such as 1.5 still gives
        /// the fallback.
        /// </summary>
        private static long ReadLong(JsonElement element, string name, long fallback)
        {
            return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
                ? result
                : fallback;
        }
    }
}
