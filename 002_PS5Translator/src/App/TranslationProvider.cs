/*
 * Defines the contract each translation backend implements and builds the HttpClient instances
 * such backends use. Providers translate either a single request or a batch of lines. Streaming
 * and raw-prompt calls have default bodies that a provider may override. HttpClientFactory creates
 * short-timeout clients that prefer HTTP/2 for API calls. It also shares one lazily created client
 * with no timeout for large downloads.
 */
using System.Net;
using DictionaryCatalog;
using PS5Translator.Core.Translation;

namespace App;

public interface ITranslationProvider
{
    string ProviderId { get; }
    bool RequiresApiKey { get; }
    IReadOnlyList<string> DefaultModelChain { get; }

    Task<string> TranslateAsync(
        TranslationRequest request,
        string apiKey,
        string model,
        CancellationToken cancellationToken = default);

    // Returns one translation per input line, aligned by index.
    Task<IReadOnlyList<string>> TranslateBatchAsync(
        IReadOnlyList<string> lines,
        GameGlossary glossary,
        string apiKey,
        string model,
        string? tonePrefix,
        CancellationToken cancellationToken = default);

    // The default implementation ignores onPartialText and falls back to TranslateAsync.
    public Task<string> TranslateStreamingAsync(
        TranslationRequest request,
        string apiKey,
        string model,
        Action<string> onPartialText,
        CancellationToken cancellationToken = default)
    {
        return TranslateAsync(request, apiKey, model, cancellationToken);
    }

    /// <summary>
    /// The default body returns null rather than throwing, so callers must treat null as "no raw
    /// result" from this provider.
    /// </summary>
    public Task<string?> TranslateRawAsync(
        string systemPrompt,
        string userPrompt,
        string apiKey,
        string model,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }
}

public static class HttpClientFactory
{
    private const string Http2UrlPrefix = "";

    /// <summary>
    /// Lazy defers building the download client until first use. In its default thread-safe mode it
    /// builds the client at most once across threads.
    /// </summary>
    private static readonly Lazy<HttpClient> largeDownloadClient = new(CreateDownloadClient);

    public static HttpClient LargeDownloadClient => largeDownloadClient.Value;

    public static HttpClient CreateClient()
    {
        // Keep-alive pings every 25 s, with a 5 s timeout, detect dead HTTP/2 connections during
        // idle gaps. Pooled connections are replaced after 10 minutes, so they pick up DNS
        // changes. The client owns and disposes this handler.
        var client = new HttpClient(new SocketsHttpHandler
        {
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
            KeepAlivePingDelay = TimeSpan.FromSeconds(25),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(3),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(3.5),
            ConnectCallback = SocketConnector.ConnectStreamAsync,
            EnableMultipleHttp2Connections = true,
            AutomaticDecompression = DecompressionMethods.All,
        }, true);

        // Prefer HTTP/2 so concurrent requests multiplex over pooled connections.
        client.DefaultRequestVersion = System.Net.HttpVersion.Version20;
        // RequestVersionOrLower lets a request fall back to HTTP/1.1 when the server or connection
        // does not offer HTTP/2.
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // A request running longer than 120 s is cancelled with a timeout exception.
        client.Timeout = TimeSpan.FromSeconds(120);
        return client;
    }

    public static HttpClient CreateDownloadClient()
    {
        // This client sends no keep-alive pings and does no decompression, so downloaded bytes
        // arrive exactly as sent. Its connect timeout is longer, at 10 s.
        var client = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(3),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = SocketConnector.ConnectStreamAsync,
            AutomaticDecompression = DecompressionMethods.None,
        }, true);

        client.DefaultRequestVersion = System.Net.HttpVersion.Version20;
        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // There is no overall timeout, so a download ends only when it finishes or when the caller
        // cancels it.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    public static HttpRequestMessage CreateRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // URLs that start with the prefix, compared case-insensitively, get HTTP/2 set on the
        // message itself. Other messages keep HttpRequestMessage's own default version rather than
        // the client's defaults.
        if (url.StartsWith(Http2UrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            request.Version = System.Net.HttpVersion.Version20;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        }

        return request;
    }
}
