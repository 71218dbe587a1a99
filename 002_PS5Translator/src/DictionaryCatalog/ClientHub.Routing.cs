/*
 * Dispatches each parsed HTTP request to one handler, chosen by path and, for some routes, by
 * method, and writes a single response to the network stream. Routes are tested in order and the
 * first match returns, so anything unmatched falls through to a plain-text 404. Shared data
 * (current state, audio clips, log entries, stored analyses) is read or copied under syncLock
 * before any await, so the lock is never held while writing. POST routes hand work to optional
 * hooks and reply with small JSON objects.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace DictionaryCatalog;

public sealed partial class ClientHub : IAsyncDisposable
{
    /// <summary>
    /// Paths are compared ignoring case, except "/", which must match exactly. Only the image route
    /// and the POST routes check the method; the page, status, state, audio, log and feed routes
    /// answer any method.
    /// </summary>
    private async Task RouteRequestAsync(
        NetworkStream stream,
        HttpRequestData request,
        string requestId,
        CancellationToken cancellation)
    {
        if (request.Path == "/" || request.Path.Equals("/stream/page", StringComparison.OrdinalIgnoreCase))
        {
            await SendResponseAsync(stream, "200 OK", "text/html; charset=utf-8", pageBytes, requestId, cancellation, "no-store");
            return;
        }

        if (request.Path.Equals("/stream/rows10.json", StringComparison.OrdinalIgnoreCase))
        {
            // The body is built by interpolation rather than serialization, which is fine because
            // all three values are integers and need no escaping.
            var body = $"{{\"lastTenRows\":{ConnectedClientCount},\"sseClients\":{SseClientCount},\"audioClients\":{AudioClientCount}}}";
            await SendTextResponseAsync(stream, "200 OK", body, requestId, cancellation);
            return;
        }

        if (request.Path.Equals("/state.json", StringComparison.OrdinalIgnoreCase))
        {
            string profile;
            // The profile is copied inside the lock so that serialization and the network write
            // happen without holding it.
            lock (syncLock) profile = currentState.Profile;
            // macOS is tested before iOS, and any platform not matched is reported as Linux.
            var platform = OperatingSystem.IsMacOS() ? "macOS"
                : OperatingSystem.IsIOS() ? "iOS"
                : OperatingSystem.IsWindows() ? "Windows"
                : "Linux";

            var state = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["app"] = "PS5 Translator",
                ["machineName"] = Environment.MachineName,
                ["platform"] = platform,
                ["translationProfile"] = profile,
                ["mode"] = "local",
                ["transport"] = "http"
            }, jsonOptions);
            await SendTextResponseAsync(stream, "200 OK", state, requestId, cancellation);
            return;
        }

        if (request.Path.StartsWith("/stream/audio/", StringComparison.OrdinalIgnoreCase))
        {
            // Any extension is dropped before parsing. For example, "/stream/audio/42.mp3" becomes
            // "42", while "/stream/audio/abc" fails to parse and ends in the 404 below.
            var idStr = request.Path["/stream/audio/".Length..];
            var dot = idStr.IndexOf('.');
            if (dot >= 0) idStr = idStr[..dot];
            if (long.TryParse(idStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var audioId))
            {
                StoredAudioClip? audioClip;
                // The lookup happens under the lock, but the clip's bytes are sent after it is
                // released.
                lock (syncLock) audioClips.TryGetValue(audioId, out audioClip);
                if (audioClip != null)
                {
                    await SendResponseAsync(stream, "200 OK", audioClip.MimeType, audioClip.Data, requestId, cancellation, "no-store");
                    return;
                }
            }
            await SendResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Audio clip not found"u8.ToArray(), requestId, cancellation, "no-store");
            return;
        }

        if (request.Path.Equals("/logs/recent-10.json", StringComparison.OrdinalIgnoreCase))
        {
            // "count=50" gives 50, "count=0" is clamped to 1, and "count=1000" is clamped to 300.
            // A missing or non-numeric count gives 300.
            var n = ParseQueryString(request.Query).TryGetValue("count", out var tail) && int.TryParse(tail, out var v) ? Math.Clamp(v, 1, 300) : 300;
            PS5Translator.Core.LanServer.SseLogEntryDto[] snap;
            // TakeLast keeps the oldest-to-newest order of the last n entries. ToArray builds the
            // snapshot while the lock is still held.
            lock (syncLock) snap = logEntries.TakeLast(n).ToArray();
            await SendTextResponseAsync(stream, "200 OK", JsonSerializer.Serialize(snap, jsonOptions), requestId, cancellation);
            return;
        }

        if (request.Path.Equals("/screen/analysis/feed", StringComparison.OrdinalIgnoreCase))
        {
            PS5Translator.Core.LanServer.ScreenAnalysisRecordDto[] feedSnap;
            lock (syncLock)
            {
                // Records are sent newest first by Id, and the array is built inside the lock so
                // later changes to storedAnalyses do not affect it.
                feedSnap = storedAnalyses.Values
                    .Select(r => r.Record)
                    .OrderByDescending(r => r.Id)
                    .ToArray();
            }
            await SendTextResponseAsync(stream, "200 OK", JsonSerializer.Serialize(feedSnap, jsonOptions), requestId, cancellation);
            return;
        }

        if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            request.Path.StartsWith("/screen/analysis/image/", StringComparison.OrdinalIgnoreCase))
        {
            var idStr = request.Path["/screen/analysis/image/".Length..];
            var dot = idStr.IndexOf('.');
            if (dot >= 0) idStr = idStr[..dot];
            if (int.TryParse(idStr, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var imgIdx))
            {
                StoredAnalysis? rec;
                lock (syncLock) storedAnalyses.TryGetValue(imgIdx, out rec);
                // "size=thumb" selects ThumbJpeg and falls back to FullJpeg when there is no
                // thumbnail. Any other value selects FullJpeg. A missing record gives null here.
                var jpeg = ParseQueryString(request.Query).TryGetValue("size", out var sizeParam) && sizeParam == "thumb"
                    ? rec?.ThumbJpeg ?? rec?.FullJpeg
                    : rec?.FullJpeg;
                // A null or empty image is treated the same as an unknown id and ends in the 404.
                if (jpeg != null && jpeg.Length > 0)
                {
                    // Unlike the other responses, images may be cached for 60 seconds.
                    await SendResponseAsync(stream, "200 OK", "image/jpeg", jpeg, requestId, cancellation, "public, max-age=60");
                    return;
                }
            }
            await SendResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Screenshot not found"u8.ToArray(), requestId, cancellation, "no-store");
            return;
        }

        // nameof(HttpMethod.Post) is "Post", so the case-insensitive comparison accepts "POST".
        if (request.Method.Equals(nameof(HttpMethod.Post), StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/api/remote-toggle", StringComparison.OrdinalIgnoreCase))
        {
            bool ok;
            string msg;
            // With no handler attached, the reply is still 200 OK but carries ok=false and the
            // fallback message.
            if (OnRemoteToggleRequested is not null)
                (ok, msg) = await OnRemoteToggleRequested();
            else
                (ok, msg) = (false, "未設定");
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = ok,
                ["message"] = msg
            }, jsonOptions);
            await SendTextResponseAsync(stream, "200 OK", json, requestId, cancellation);
            return;
        }

        if (request.Method.Equals(nameof(HttpMethod.Post), StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/api/remote-analyze", StringComparison.OrdinalIgnoreCase))
        {
            bool ok;
            int vo;
            string msg;
            // Only this hook receives the cancellation token. Its second value is reported under
            // "visibleOverlazCount".
            if (OnRemoteAnalyzeRequested is not null)
                (ok, vo, msg) = await OnRemoteAnalyzeRequested(cancellation);
            else
                (ok, vo, msg) = (false, 0, "未設定");
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = ok,
                ["visibleOverlazCount"] = vo,
                ["message"] = msg
            }, jsonOptions);
            await SendTextResponseAsync(stream, "200 OK", json, requestId, cancellation);
            return;
        }

        if (request.Method.Equals(nameof(HttpMethod.Post), StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/api/tv-layout", StringComparison.OrdinalIgnoreCase))
        {
            // The parsed layout goes to the hook only if one is attached, and the reply is ok=true
            // either way.
            var (region, offset, scale, autoDetected) = ParseAndLogRequest(request.Query, request.Body);
            OnRemoteTvLayoutUpdated?.Invoke(region, offset, scale, autoDetected);
            await SendTextResponseAsync(stream, "200 OK", "{\"ok\":true}", requestId, cancellation);
            return;
        }

        if (request.Method.Equals(nameof(HttpMethod.Post), StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/api/tv-diagnostic", StringComparison.OrdinalIgnoreCase))
        {
            // Only the Text part of the parsed request is used, and a null text skips the hook.
            var msg = ParseAndLogRequest(request.Query, request.Body).Text;
            if (msg is not null)
                OnTvDiagnostic?.Invoke(msg);
            await SendTextResponseAsync(stream, "200 OK", "{\"ok\":true}", requestId, cancellation);
            return;
        }

        if (request.Method.Equals(nameof(HttpMethod.Post), StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/api/tv-close-shot", StringComparison.OrdinalIgnoreCase))
        {
            // A missing or non-numeric shotId becomes 0, and 0 is still passed to both the hook
            // and NotifyAnalysisStored.
            var shotId = ParseQueryString(request.Query).TryGetValue("shotId", out var s) && int.TryParse(s, out var id) ? id : 0;
            OnRemoteShotClosed?.Invoke(shotId);
            NotifyAnalysisStored(shotId);
            await SendTextResponseAsync(stream, "200 OK", "{\"ok\":true}", requestId, cancellation);
            return;
        }

        // Any path or method combination not matched above ends here.
        await SendResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Not Found"u8.ToArray(), requestId, cancellation, "no-store");
    }
}
