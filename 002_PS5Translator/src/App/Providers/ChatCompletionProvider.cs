/*
 * Sends translation requests to chat-completion HTTP endpoints and returns the model's reply text.
 * Each public translate method builds a system prompt and user payload, then goes through either
 * the buffered SendRequestAsync path or the streaming path inside TranslateStreamingAsync. Both
 * paths build their JSON with BuildChatRequestBody and add a Bearer header when a key is given. On
 * a non-success status they throw ProviderRequestException carrying the parsed retry delay. On
 * success they pass the response headers to the one optional observer.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PronounGuides;
using PS5Translator.Core.Translation;

namespace App.Providers;

public sealed class ChatCompletionProvider : ITranslationProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _endpoint;
    /// <summary>
    /// Holds at most one callback; it runs only after a successful response and gets the provider
    /// id, key, model and headers.
    /// </summary>
    private Action<string, string, string, HttpResponseHeaders>? _rateLimitObserver;
    private readonly string _providerId;
    private readonly bool _requiresApiKey;

    public string ProviderId => _providerId;
    public bool RequiresApiKey => _requiresApiKey;

    public IReadOnlyList<string> DefaultModelChain { get; }

    /// <summary>
    /// Assigning replaces any earlier observer rather than adding to it; until it is set, responses
    /// are not reported.
    /// </summary>
    public void SetResponseObserver(Action<string, string, string, HttpResponseHeaders> observer)
    {
        _rateLimitObserver = observer;
    }

    public ChatCompletionProvider(HttpClient httpClient, string providerId, string endpoint, IReadOnlyList<string> defaultChain, bool requiresApiKey = true)
    {
        _httpClient = httpClient;
        _providerId = providerId;
        _endpoint = endpoint;
        DefaultModelChain = defaultChain;
        _requiresApiKey = requiresApiKey;
    }

    /// <summary>
    /// Builds a provider with the TranslationProviderNames.Groq id, so BuildChatRequestBody applies
    /// that id's reasoning options.
    /// </summary>
    public static ChatCompletionProvider CreateOpenAi(HttpClient httpClient)
    {
        return new ChatCompletionProvider(
            httpClient,
            TranslationProviderNames.Groq,
            "https://api.groq.com/openai/v1/chat/completions",
            new[] { "llama-3.1-8b-instant", "llama-3.3-70b-versatile", "auto" });
    }

    /// <summary>
    /// Builds a provider with the TranslationProviderNames.OpenAI id, so BuildChatRequestBody adds
    /// the mode-option object to every request.
    /// </summary>
    public static ChatCompletionProvider CreateAzureOpenAi(HttpClient httpClient)
    {
        return new ChatCompletionProvider(
            httpClient,
            TranslationProviderNames.OpenAI,
            "https://api.openai.com/v1/chat/completions",
            new[] { "gpt-4o-mini", "gpt-4.1-mini", "auto" });
    }

    /// <summary>
    /// Its provider id matches neither special branch in BuildChatRequestBody, so requests carry
    /// only the common fields.
    /// </summary>
    public static ChatCompletionProvider CreateOpenAiCompatible(HttpClient httpClient, string endpoint = "https://api.openai.com/v1/chat/completions")
    {
        return new ChatCompletionProvider(
            httpClient,
            TranslationProviderNames.CustomOpenAiCompatible,
            endpoint,
            new[] { "custom" });
    }

    /// <summary>
    /// The only factory that sets requiresApiKey to false; the single given model becomes the whole
    /// default chain.
    /// </summary>
    public static ChatCompletionProvider CreateOllama(HttpClient httpClient, string endpoint = "http://localhost:11434/v1/chat/completions", string model = "qwen2.5:7b")
    {
        return new ChatCompletionProvider(
            httpClient,
            TranslationProviderNames.LocalOpenAiCompatible,
            endpoint,
            new[] { model },
            requiresApiKey: false);
    }

    public async Task<string> TranslateAsync(TranslationRequest request, string apiKey, string model, CancellationToken cancellationToken = default)
    {
        var systemPrompt = PromptComposer.BuildTranslationPrompt(request);
        // Uses SendRequestAsync's default limit of 256 completion tokens and
        // jsonIndividualResponse false.
        return await SendRequestAsync(
            systemPrompt,
            request.SourceText,
            apiKey,
            model,
            cancellationToken);
    }

    public async Task<string> TranslateStreamingAsync(
        TranslationRequest request,
        string apiKey,
        string model,
        Action<string> onPartialText,
        CancellationToken cancellationToken = default)
    {
        // Without a callback, streaming gives no benefit, so the call falls back to the buffered
        // path.
        if (onPartialText is null)
        {
            return await TranslateAsync(request, apiKey, model, cancellationToken);
        }

        var systemPrompt = PromptComposer.BuildTranslationPrompt(request);
        var requestBody = BuildChatRequestBody(systemPrompt, request.SourceText, model, stream: true);

        using var httpRequest = HttpClientFactory.CreateRequest(HttpMethod.Post, _endpoint);
        httpRequest.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        // ResponseHeadersRead returns once the headers arrive, so the body can be read line by
        // line as events come in.
        using var response = await _httpClient
            .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        DateHeaderSink.TryApplyObservedTime(response.Headers.Date, null);

        // The error body is read in full so it can go into the exception message and be passed to
        // the retry-after parser with the headers.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var statusCode = response.StatusCode;
            var retryAfter = RetryAwareKeyRotator.ParseRetryAfterHeaders(response.Headers, body, null);
            throw new ProviderRequestException(
                $"{ProviderId} failed {(int)statusCode} ({model}): {body}",
                statusCode,
                retryAfter);
        }

        // Runs after the status check, so failed requests never reach the observer.
        _rateLimitObserver?.Invoke(ProviderId, apiKey, model, response.Headers);

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var accumulated = new StringBuilder();
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            // Only server-sent event lines starting with "data:" carry chunks; blank separators
            // and other fields are skipped.
            if (!line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Drops the five-character "data:" prefix; for example "data: [DONE]" yields "[DONE]",
            // which ends the loop.
            var payload = line[5..].Trim();
            // An empty data line also stops reading, so any later chunks are ignored.
            if (payload.Length == 0 || payload == "[DONE]")
            {
                break;
            }

            try
            {
                // Each chunk is parsed on its own; a chunk without choices, delta or content is
                // skipped without ending the stream.
                using var chunk = JsonDocument.Parse(payload);
                var root = chunk.RootElement;
                if (!root.TryGetProperty("choices", out var choices) ||
                    choices.ValueKind != JsonValueKind.Array ||
                    choices.GetArrayLength() == 0)
                {
                    continue;
                }

                var delta = choices[0];
                if (!delta.TryGetProperty("delta", out var deltaElement) ||
                    !deltaElement.TryGetProperty("content", out var contentElement))
                {
                    continue;
                }

                var piece = contentElement.GetString();
                if (string.IsNullOrEmpty(piece))
                {
                    continue;
                }

                // The callback always gets the full text so far, trimmed, not just the new piece;
                // for example pieces "Hel" and "lo " give "Hel" and then "Hello".
                accumulated.Append(piece);
                var partial = accumulated.ToString().Trim();
                if (partial.Length > 0)
                {
                    onPartialText(partial);
                }
            }
            catch
            {
                continue;
            }
        }

        // Returns the trimmed sum of all pieces; if no content arrived, this is an empty string.
        return accumulated.ToString().Trim();
    }

    public async Task<IReadOnlyList<string>> TranslateBatchAsync(
        IReadOnlyList<string> texts,
        GameGlossary glossary,
        string glossaryDigest,
        string apiKey,
        string model,
        CancellationToken cancellationToken = default)
    {
        // The whole batch goes as one JSON string array in the user message, and the reply is
        // parsed back against the input count.
        var systemPrompt = PromptComposer.BuildGlossarySection(glossary, glossaryDigest, texts);
        var payload = JsonSerializer.Serialize(texts);
        // Allows 120 tokens per text, held between 1024 and 4096; for example 5 texts give 600,
        // raised to 1024, 20 give 2400, and 50 give 6000, cut to 4096.
        var maxCompletionTokens = Math.Clamp(texts.Count * 120, 1024, 4096);
        var content = await SendRequestAsync(systemPrompt, payload, apiKey, model, cancellationToken, maxCompletionTokens, jsonIndividualResponse: false);
        return PromptComposer.ParseStringArray(content, texts.Count);
    }

    /// <summary>
    /// Returns 768 only when the provider id is Groq (case-insensitive) and the model name contains
    /// "qwen"; every other pair gets 1400.
    /// </summary>
    internal static int ResolveMaxTokens(string providerId, string model)
    {
        if (providerId.Equals(TranslationProviderNames.Groq, StringComparison.OrdinalIgnoreCase)
            && model.Contains("qwen", StringComparison.OrdinalIgnoreCase))
        {
            return 768;
        }

        return 1400;
    }

    public async Task<string> TranslateRawAsync(
        string systemPrompt,
        string userPayload,
        string apiKey,
        string model,
        CancellationToken cancellationToken = default)
    {
        // The caller gives the prompt and payload as is; the token limit comes from
        // ResolveMaxTokens, and jsonIndividualResponse true selects the other option set in
        // BuildChatRequestBody.
        var individualMaxTokens = ResolveMaxTokens(ProviderId, model);
        return await SendRequestAsync(
            systemPrompt,
            userPayload,
            apiKey,
            model,
            cancellationToken,
            individualMaxTokens,
            jsonIndividualResponse: true);
    }

    /// <summary>
    /// The one non-streaming request path; TranslateAsync, TranslateBatchAsync and
    /// TranslateRawAsync differ only in the token limit and JSON flag they pass.
    /// </summary>
    private async Task<string> SendRequestAsync(
        string systemPrompt,
        string userPayload,
        string apiKey,
        string model,
        CancellationToken cancellationToken,
        int maxCompletionTokens = 256,
        bool jsonIndividualResponse = false)
    {
        var requestBody = BuildChatRequestBody(systemPrompt, userPayload, model, stream: false, maxCompletionTokens, jsonIndividualResponse);

        using var request = HttpClientFactory.CreateRequest(HttpMethod.Post, _endpoint);
        request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

        // A blank or whitespace key sends no Authorization header, which is how keyless endpoints
        // are called.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);

        DateHeaderSink.TryApplyObservedTime(response.Headers.Date, null);

        // The body is read before the status check so that failures can include it in the
        // exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var statusCode = response.StatusCode;
            var retryAfter = RetryAwareKeyRotator.ParseRetryAfterHeaders(response.Headers, body, null);
            throw new ProviderRequestException(
                $"{ProviderId} failed {(int)statusCode} ({model}): {body}",
                statusCode,
                retryAfter);
        }

        _rateLimitObserver?.Invoke(ProviderId, apiKey, model, response.Headers);

        // Expects choices[0].message.content; if the property is missing or choices is empty, an
        // exception is thrown instead of an empty result being returned.
        using var document = JsonDocument.Parse(body);
        var contentElement = document.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content");
        // A JSON null content becomes an empty string; the text is trimmed before it is returned.
        return (contentElement.GetString() ?? string.Empty).Trim();
    }

    private string BuildChatRequestBody(
        string systemPrompt,
        string userPayload,
        string model,
        bool stream,
        int maxCompletionTokens = 256,
        bool jsonIndividualResponse = false)
    {
        // Temperature is fixed at 0.15 for every provider; max_tokens takes the caller's limit, or
        // 256 on the streaming path.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userPayload }
            },
            ["temperature"] = 0.15,
            ["max_tokens"] = maxCompletionTokens
        };

        // Only the streaming path sets this; leaving it out keeps the response as one JSON
        // document.
        if (stream)
        {
            body["stream"] = true;
        }

        // Provider-specific keys are added only for the Groq and OpenAI ids; the custom and local
        // providers send just the common fields.
        if (ProviderId.Equals(TranslationProviderNames.Groq, StringComparison.OrdinalIgnoreCase))
        {
            // For qwen models the JSON flag decides the settings: false sets reasoning_effort to
            // "none", true sets a different reasoning_effort and one more key.
            if (!jsonIndividualResponse && model.Contains("qwen", StringComparison.OrdinalIgnoreCase))
            {
                body["reasoning_effort"] = "none";
            }
            else if (model.Contains("qwen", StringComparison.OrdinalIgnoreCase))
            {
                body["reasoning_effort"] = "effort-level-1";
                body["reasoning-option"] = "reasoning-option-value";
            }
            else if (model.Contains("model-family-2", StringComparison.OrdinalIgnoreCase))
            {
                body["reasoning_effort"] = "effort-level-1";
            }
        }
        else if (ProviderId.Equals(TranslationProviderNames.OpenAI, StringComparison.OrdinalIgnoreCase))
        {
            // Every request under this id gets a mode-option object, and its type value depends on
            // jsonIndividualResponse.
            if (!jsonIndividualResponse)
            {
                body["mode-option"] = new Dictionary<string, string> { ["type"] = "mode-value-1" };
            }
            else
            {
                body["mode-option"] = new Dictionary<string, string> { ["type"] = "mode-value-2" };
            }

            // Added in addition to mode-option, only when the model name contains the substring,
            // case-insensitive.
            if (model.Contains("model-family-2", StringComparison.OrdinalIgnoreCase))
            {
                body["reasoning_effort"] = "effort-level-2";
            }
        }

        return JsonSerializer.Serialize(body);
    }
}
