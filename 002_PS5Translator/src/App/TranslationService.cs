/*
 * Translates game text through a layered pipeline. It tries a local dictionary lookup first, then
 * stored translation memory keyed by a scope key, then AI providers in list order, and writes
 * accepted AI output back to memory and to a per-scope conversation history. Providers that need
 * no API key are skipped for a timed backoff after a failure. Keyed providers draw leases from the
 * shared key rotator, which gets cooldowns or model blocks depending on the kind of error. The
 * single-line, batch and dialogue-batch entry points share the same game-context resolution,
 * scope-key construction and memory fallback chains. One lock guards conversation history, the
 * remembered active game, pronoun session identity and the community source queues, while a
 * semaphore lets only one single-prompt call (the callback handed to the pronoun resolver) reach
 * providers at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Dictionary;
using App.Providers;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Translation;

namespace App;

/// <summary>
/// End-to-end translation pipeline:
/// local dictionary → translation memory → AI (multi-provider, key-rotating) → memory.
/// </summary>
public sealed class TranslationService
{
    /// <summary>
    /// Scope key and game id used when no game is known. It is also the last memory scope tried in
    /// the fallback chains, and the model name passed to a keyless provider whose model chain is
    /// empty.
    /// </summary>
    private const string DefaultScopeKey = "default";
    private const string UnknownGameId = "unknown";
    /// <summary>
    /// Joins a game id to a style-instruction hash in BuildScopeKey. GetConversationHistoryFallback
    /// splits on it to reach the history stored under the bare game id.
    /// </summary>
    private const string EraKeySeparator = "~~~";
    private const string SpeakerSeparator = ": ";
    private const string ModelSeparator = ":";
    /// <summary>
    /// Separates the kind flag from the normalised text in the dialogue-batch de-duplication key,
    /// giving keys such as "M|hello" for message lines and "U|hello" for interface lines.
    /// </summary>
    private const string ChunkKeySeparator = "|";
    private const string UserConfirmedSource = "user_confirmed";
    private const string CatalogMatchSource = "catalog_match";
    private const string ProcessTitleSource = "process_title";
    private const string ContentIdSource = "content_id";
    private const string KnownGameSource = "known_game";
    private const string VisibleTitleIdSource = "visible_title_id";
    private const string DictionaryLabel = "dictionary";
    private const string MemoryLabel = "sticky-memory";
    private const string GlossaryLabel = "glossary";
    private const string AiLabel = "ai";
    private const string FallbackLabel = "fallback-original";
    private const string OriginalProvider = "original";
    private const string MockProviderId = "mock";
    private const string AutoProviderPreference = "auto";
    private const string NoDictionaryReason = "no-dictionary";
    private const string RepetitiveOutputReason = "repetitive-output";
    private const string GuideOnlyRuleSource = "static-guide";
    /// <summary>
    /// Prefix for message-style lines in the JSON payload built by BuildPendingChunkPayload;
    /// interface lines get the prefix below instead, so each entry tells the model which kind of
    /// text it is.
    /// </summary>
    private const string DiegeticChunkPrefix = "[MSG] ";
    private const string InterfaceChunkPrefix = "[UI] ";
    /// <summary>
    /// Together with UnattributedMaxAge, this bounds the buffer of lines captured while the game
    /// was unidentified: at most 12 entries, none older than five minutes at the time of pruning or
    /// flushing.
    /// </summary>
    private const int UnattributedMaxCount = 12;
    /// <summary>
    /// Cap on rows waiting in pendingCommunityAdditions; when a batch pushes the list past this,
    /// the oldest rows are removed so the newest 2000 remain.
    /// </summary>
    private const int MaxPendingCommunityRows = 2000;
    /// <summary>
    /// Number of unique pending lines sent per dialogue-batch request; for example, 30 unique
    /// misses go out as chunks of 14, 14 and 2.
    /// </summary>
    private const int BatchChunkSize = 14;

    private static readonly TimeSpan UnattributedMaxAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The dictionary, memory store and pronoun resolver are optional; when one is null, the stages
    /// that use it are skipped rather than failing.
    /// </summary>
    private readonly IDictionaryIndex? localDictionary;
    private readonly TranslationMemoryStore? providerMemory;
    private readonly PronounResolver? pronounResolver;
    /// <summary>
    /// Shared by every keyed provider: it hands out key/model leases, takes cooldowns and blocks,
    /// and receives rate-limit headers through OnProviderResponse.
    /// </summary>
    private readonly RetryAwareKeyRotator keyLedger;
    private readonly List<ITranslationProvider> aiProviders;
    /// <summary>
    /// Injectable clock; every backoff deadline, cooldown, capture time and the 60-second
    /// active-game window is measured against it.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Maximum turns kept per history queue, clamped to 4..16 in the constructor.
    /// </summary>
    private readonly int contextSize;
    /// <summary>
    /// Per-call timeout for single-line calls in TranslateAsync; batchCallTimeout is used by both
    /// batch paths, and TranslateSingleCoreAsync uses its own fixed 9 s and 6 s limits.
    /// </summary>
    private readonly TimeSpan providerCallTimeout;
    private readonly TimeSpan batchCallTimeout;

    /// <summary>
    /// Count of TranslateAsync calls currently inside their provider loop. The dialogue batch waits
    /// up to 600 ms and single-prompt calls wait up to 1.5 s while it is above zero, so a live line
    /// translation reaches providers first.
    /// </summary>
    private int translationInProgress;
    /// <summary>
    /// Last game id set from an explicit source game id, and when it was set;
    /// ResolveEffectiveGameId reuses it for placeholder ids for 60 seconds. Both are read and
    /// written under conversationLock.
    /// </summary>
    private string? activeGameId;
    private DateTimeOffset lastGameIdUtc;
    private GameSessionTracker? gameIdentifier;

    /// <summary>
    /// Receives human-readable failure and timeout messages; callers that raise it pass messages
    /// through SecretRedactor first.
    /// </summary>
    public event Action<string>? OnDiagnosticLog;

    /// <summary>
    /// Consulted only when the request or caller supplies no glossary of its own.
    /// </summary>
    public Func<string, GameGlossary>? GlossaryResolver { get; set; }

    /// <summary>
    /// When false, RecordCommunitySourceTranslation and FlushUnattributedSources return at once and
    /// nothing is buffered or saved.
    /// </summary>
    public bool EnableCommunitySourceHarvesting { get; set; }

    /// <summary>
    /// Supplies the current game id, title and id source. ResolveGameContext uses it to replace an
    /// ignored or placeholder id and to pick the title and source label.
    /// </summary>
    public Func<(string GameId, string Title, string Source)>? ActiveGameContextResolver { get; set; }

    public GameSessionTracker? GameIdentifier
    {
        // Setting a new tracker moves both event subscriptions from the old tracker to the new
        // one, so only the current tracker can trigger community row moves.
        get => gameIdentifier;
        set
        {
            // Assigning the same instance again returns here, so the handlers are never subscribed
            // twice to one tracker.
            if (ReferenceEquals(gameIdentifier, value))
            {
                return;
            }

            if (gameIdentifier != null)
            {
                gameIdentifier.OnAutoGameRejected -= OnAutoGameRejected;
                gameIdentifier.OnSessionGameReattributed -= OnSessionGameReattributed;
            }

            gameIdentifier = value;
            if (gameIdentifier != null)
            {
                gameIdentifier.OnAutoGameRejected += OnAutoGameRejected;
                gameIdentifier.OnSessionGameReattributed += OnSessionGameReattributed;
            }
        }
    }

    /// <summary>
    /// When the tracker reattributes a session to a different game, the community rows captured
    /// under the old id are confirmed or migrated under the new one.
    /// </summary>
    private void OnSessionGameReattributed(string oldGameId, string newGameId, string newGameTitle, string idSource, DateTimeOffset after)
        => MoveCommunityGame(oldGameId, newGameId, newGameTitle, idSource, after);

    /// <summary>
    /// When an auto-detected game is rejected, rows saved for it after the given time are pulled
    /// back from the store into the pending queue, so they can be reassigned later.
    /// </summary>
    private void OnAutoGameRejected(string gameId, DateTimeOffset after)
        => EnqueueCommunityRows(gameId, after);

    /// <summary>
    /// Guards conversationByGame, unattributedSources, pendingCommunityAdditions, activeGameId,
    /// lastGameIdUtc and pronounSessionGameId; store calls made with buffered data run after the
    /// lock is released.
    /// </summary>
    private readonly object conversationLock = new();
    /// <summary>
    /// Keyed by either a scope key (game id plus style hash) or a bare game id, compared
    /// case-insensitively; each queue holds at most contextSize turns.
    /// </summary>
    private readonly Dictionary<string, Queue<ConversationTurn>> conversationByGame =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<UnattributedSourceMiss> unattributedSources = new(UnattributedMaxCount);
    private readonly List<CommunitySourceQueueRow> pendingCommunityAdditions = new();
    /// <summary>
    /// Used only for providers that need no API key: it maps a provider id to the time before which
    /// the provider is skipped. Keyed providers are throttled through keyLedger instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> providerBackoffUntil =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one TranslateSingleCoreAsync call use the providers at a time.
    /// </summary>
    private readonly SemaphoreSlim providerOrchestrationLock = new(1, 1);
    private readonly SessionPronounTracker sessionPronouns = new();
    /// <summary>
    /// Session key the pronoun tracker currently belongs to; when ResolveSessionPronouns sees a
    /// different key, the tracker is reset.
    /// </summary>
    private string pronounSessionGameId = DefaultScopeKey;

    /// <summary>
    /// The provider sequence is copied to a list once, so the try order stays fixed for the life of
    /// the service. Chat-completion providers get OnProviderResponse as an observer, which lets the
    /// key ledger see rate-limit headers from every response. Timeouts default to 8 s per line and
    /// 20 s per batch.
    /// </summary>
    public TranslationService(
        RetryAwareKeyRotator keyLedger,
        IEnumerable<ITranslationProvider> providers,
        IDictionaryIndex? localDictionary = null,
        TranslationMemoryStore? providerMemory = null,
        int contextSize = 10,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? providerCallTimeout = null,
        TimeSpan? batchCallTimeout = null,
        PronounResolver? pronounResolver = null)
    {
        this.keyLedger = keyLedger;
        now = clock ?? (() => DateTimeOffset.UtcNow);
        aiProviders = providers.ToList();
        foreach (var provider in aiProviders)
        {
            if (provider is ChatCompletionProvider chat)
            {
                chat.SetResponseObserver(OnProviderResponse);
            }
        }
        this.localDictionary = localDictionary;
        this.providerMemory = providerMemory;
        this.pronounResolver = pronounResolver;
        // For example, a requested context size of 2 becomes 4 and 40 becomes 16.
        this.contextSize = Math.Clamp(contextSize, 4, 16);
        this.providerCallTimeout = providerCallTimeout ?? TimeSpan.FromSeconds(8);
        this.batchCallTimeout = batchCallTimeout ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Tries, in order: the local dictionary, translation memory, then every provider in list
    /// order. It returns the first accepted output. If every provider fails but one gave a
    /// repetitive-output answer, that answer is returned. Otherwise it throws
    /// InvalidOperationException carrying every redacted failure. Caller cancellation propagates;
    /// provider timeouts do not.
    /// </summary>
    public async Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken = default, Action<string>? onPartialTranslated = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var (resolvedGameId, gameTitle, contextSource) = ResolveGameContext(request.GameId, null);
        if (localDictionary != null)
        {
            // LookupDictionary searches all games of a composite dictionary, preferring the
            // resolved one, so a hit can come from another game; its SourceGameId then becomes the
            // scope game.
            var dictionaryHit = LookupDictionary(request.SourceText, resolvedGameId);
            if (dictionaryHit.Status == DictionaryLookupStatus.Found && !string.IsNullOrWhiteSpace(dictionaryHit.Translation))
            {
                // With a real SourceGameId, ResolveEffectiveGameId also records it as the active
                // game, so placeholder ids in the next 60 seconds resolve to it.
                string scopeGameId = ResolveEffectiveGameId(resolvedGameId, dictionaryHit.SourceGameId);
                // The pronoun resolver may rewrite the dictionary text for this game; it is given
                // TranslateSingleCoreAsync in case it needs its own model prompt.
                string dictionaryOutput = pronounResolver != null
                    ? pronounResolver.RewriteLine(scopeGameId, request.SourceText, dictionaryHit.Translation, TranslateSingleCoreAsync, gameTitle)
                    : dictionaryHit.Translation;
                var hitGlossary = request.Glossary ?? GlossaryResolver?.Invoke(scopeGameId);
                string hitScopeKey = BuildScopeKey(scopeGameId, hitGlossary?.StyleInstruction);
                // Called on a dictionary hit too, so the pronoun session follows every line even
                // when no model is used; the resolution it returns is not needed here.
                ResolveSessionPronouns(scopeGameId, gameTitle, hitGlossary?.StyleInstruction, request.SourceText, null, null);
                stopwatch.Stop();
                // The line goes into history under both the style-hashed key and the bare game id
                // when they differ, so later lookups by either key see it.
                AppendHistory(hitScopeKey, request.SourceText, dictionaryOutput);
                if (!string.Equals(hitScopeKey, scopeGameId, StringComparison.OrdinalIgnoreCase))
                {
                    AppendHistory(scopeGameId, request.SourceText, dictionaryOutput);
                }

                return new TranslationResult(
                    dictionaryOutput,
                    DictionaryLabel,
                    $"local-dictionary({dictionaryHit.Method})",
                    null,
                    stopwatch.Elapsed.TotalMilliseconds,
                    true,
                    null);
            }
        }

        // From here on the dictionary missed or was absent, and the resolved id from
        // ResolveGameContext is used without the dictionary's source game.
        string effectiveGameId = resolvedGameId;
        var glossary = request.Glossary ?? GlossaryResolver?.Invoke(effectiveGameId);
        // Title precedence is the request title, then the resolved context title, then the
        // glossary's title. A glossary without a title gets a copy that carries the chosen one,
        // and the caller's glossary is left unchanged.
        string? effectiveTitle = !string.IsNullOrWhiteSpace(request.GameTitle)
            ? request.GameTitle
            : !string.IsNullOrWhiteSpace(gameTitle) ? gameTitle : glossary?.GameTitle;
        if (!string.IsNullOrWhiteSpace(effectiveTitle) && glossary != null && string.IsNullOrWhiteSpace(glossary.GameTitle))
        {
            glossary = glossary with { GameTitle = effectiveTitle };
        }

        // Scope key for memory and history: the game id alone, or the game id plus a hash of the
        // glossary's style instruction.
        string scopeKey = BuildScopeKey(effectiveGameId, glossary?.StyleInstruction);
        // A fallback to the default scope is set only when the caller passed an ignored id but
        // context resolution produced a real game. For example, a request for "default" resolved
        // to "game-a" still reaches memory and history stored under "default".
        string? fallbackScopeKey = !effectiveGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase) && KnownGameCatalog.IsIgnoredTitle(request.GameId)
            ? BuildScopeKey(DefaultScopeKey, glossary?.StyleInstruction)
            : null;
        // History supplied in the request wins; otherwise GetConversationHistoryFallback walks the
        // scope key, the fallback key and their unhashed forms.
        var history = request.RecentHistory ?? GetConversationHistoryFallback(scopeKey, fallbackScopeKey);
        // Community harvesting is side work; any exception from it is swallowed so the translation
        // still proceeds.
        try
        {
            RecordCommunitySourceTranslation(effectiveGameId, effectiveTitle, contextSource, request.SourceText, history);
        }
        catch
        {
        }

        // Lines the store classes as short titles are neither read from nor written to memory in
        // this method.
        bool memoryEligible = !TranslationMemoryStore.IsShortTitle(scopeKey, request.SourceText);
        // The rewrite is resolved before the memory lookup so that a memory hit and fresh model
        // output both get the same pronoun rewrite.
        ResolvedLine? rewrite = pronounResolver?.ResolveRewrite(effectiveGameId, request.SourceText, effectiveTitle, TranslateSingleCoreAsync);
        // On a memory hit, the session pronouns are still advanced and history is appended, so the
        // next line sees this one as its previous turn.
        if (memoryEligible && providerMemory != null && TryGetProviderMemory(scopeKey, fallbackScopeKey, request.SourceText, out var memory) && memory != null)
        {
            string memoryOutput = rewrite.HasValue && pronounResolver != null
                ? pronounResolver.ApplyRewrite(request.SourceText, memory.TargetText, rewrite.Value)
                : memory.TargetText;
            ResolveSessionPronouns(effectiveGameId, effectiveTitle, glossary?.StyleInstruction, request.SourceText, rewrite?.PromptHint, history);
            stopwatch.Stop();
            AppendHistory(scopeKey, request.SourceText, memoryOutput);
            return new TranslationResult(memoryOutput, MemoryLabel, memory.Provider, null, stopwatch.Elapsed.TotalMilliseconds, true, null);
        }

        // Guidance passed in the request is used as is and the session tracker is not consulted.
        // Otherwise the tracker resolves this line, with the rewrite's hint taking precedence over
        // the request's scene hint.
        PronounResolution guidance = request.EraGuidance
            ?? ResolveSessionPronouns(effectiveGameId, effectiveTitle, glossary?.StyleInstruction, request.SourceText, rewrite?.PromptHint ?? request.ScenePronounHint, history);
        // A copy of the request carrying the resolved id, title, history, glossary and pronoun
        // guidance; this copy is what every provider receives.
        var providerRequest = request with
        {
            GameId = effectiveGameId,
            GameTitle = effectiveTitle,
            RecentHistory = history,
            Glossary = glossary,
            ScenePronounHint = rewrite?.PromptHint ?? request.ScenePronounHint,
            EraGuidance = guidance
        };

        // failures collects one message per failed attempt for the final exception.
        // fallbackCandidate keeps the first answer salvaged from a repetitive-output rejection.
        var failures = new List<string>();
        TranslationResult? fallbackCandidate = null;
        var providerStopwatch = Stopwatch.StartNew();
        // Incremented before any provider call and decremented in the finally block, so the
        // counter returns to its old value even when the loop throws.
        Interlocked.Increment(ref translationInProgress);
        try
        {
            foreach (var provider in aiProviders)
            {
                // Keyless providers get exactly one call per request, using the first model in
                // their chain, and are skipped while their backoff deadline has not passed.
                if (!provider.RequiresApiKey)
                {
                    if (providerBackoffUntil.TryGetValue(provider.ProviderId, out var backoffUntil) && now() < backoffUntil)
                    {
                        continue;
                    }

                    string model = provider.DefaultModelChain.FirstOrDefault() ?? DefaultScopeKey;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(providerCallTimeout);
                        // With a partial-output callback the streaming call is used, so the
                        // callback can receive partial text before validation; the final text is
                        // still validated below.
                        string output = onPartialTranslated != null
                            ? await provider.TranslateStreamingAsync(providerRequest, string.Empty, model, onPartialTranslated, cts.Token)
                            : await provider.TranslateAsync(providerRequest, string.Empty, model, cts.Token);
                        // Output from the mock provider is labelled as a fallback rather than as
                        // AI output.
                        string label = provider.ProviderId == MockProviderId ? FallbackLabel : AiLabel;
                        // TryValidate either yields cleaned text or a reject reason. Only cleaned
                        // text is rewritten, stored and returned.
                        if (OutputSanitizer.TryValidate(request.SourceText, output, out var cleaned, out var rejectReason))
                        {
                            if (rewrite.HasValue && pronounResolver != null)
                            {
                                cleaned = pronounResolver.ApplyRewrite(request.SourceText, cleaned, rewrite.Value);
                            }
                            providerStopwatch.Stop();
                            stopwatch.Stop();
                            // A rewrite whose rule came from the static guide marks the output as
                            // guide-driven; such output, and any mock output, is kept out of
                            // memory.
                            bool guideOnly = string.Equals(rewrite?.Rule.Source, GuideOnlyRuleSource, StringComparison.Ordinal);
                            if (memoryEligible && !guideOnly && provider.ProviderId != MockProviderId)
                            {
                                try
                                {
                                    // A storage failure is swallowed so the accepted translation
                                    // is still returned.
                                    providerMemory?.StoreRecord(scopeKey, request.SourceText, cleaned, provider.ProviderId, now());
                                }
                                catch
                                {
                                }
                            }
                            AppendHistory(scopeKey, request.SourceText, cleaned);
                            return new TranslationResult(cleaned, label, provider.ProviderId, model, providerStopwatch.Elapsed.TotalMilliseconds, false, null);
                        }

                        // Blank output, or a rejection with no reason, falls through silently to
                        // the next provider. A reason is logged, and only the "repetitive-output"
                        // reason keeps the extracted answer as a last-resort candidate.
                        if (!string.IsNullOrWhiteSpace(output) && rejectReason != null)
                        {
                            if (string.Equals(rejectReason, RepetitiveOutputReason, StringComparison.Ordinal) && fallbackCandidate == null)
                            {
                                string answer = OutputSanitizer.ExtractAnswer(output);
                                if (rewrite.HasValue && pronounResolver != null)
                                {
                                    answer = pronounResolver.ApplyRewrite(request.SourceText, answer, rewrite.Value);
                                }
                                fallbackCandidate = new TranslationResult(answer, label, provider.ProviderId, model, providerStopwatch.Elapsed.TotalMilliseconds, false, null);
                            }

                            string rejectMessage = $"Translation rejected from {provider.ProviderId}/{model} ({rejectReason}).";
                            failures.Add(rejectMessage);
                            OnDiagnosticLog?.Invoke(rejectMessage);
                        }
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        string timeoutMessage = $"Translation timed out after {providerCallTimeout.TotalSeconds:F0}s on {provider.ProviderId}.";
                        failures.Add(timeoutMessage);
                        OnDiagnosticLog?.Invoke(timeoutMessage);
                        providerBackoffUntil[provider.ProviderId] = now().AddSeconds(30);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Other failures are redacted before they are logged, and every provider
                        // except the mock is skipped for 60 seconds.
                        string error = SecretRedactor.RedactSecrets(ex.Message);
                        failures.Add($"{provider.ProviderId}{SpeakerSeparator}{error}");
                        OnDiagnosticLog?.Invoke($"Provider {provider.ProviderId} failed, trying next provider: {error}");
                        if (provider.ProviderId != MockProviderId)
                        {
                            providerBackoffUntil[provider.ProviderId] = now().AddSeconds(60);
                        }
                    }

                    // Keyless providers never reach the lease loop below.
                    continue;
                }

                int attempts = 0;
                // Attempt budget is keys times models, clamped to 16..64. For example, 3 keys and
                // 2 models give 6, raised to 16; 10 keys and 8 models give 80, cut to 64. The loop
                // also ends as soon as the ledger has no lease to give.
                int maxAttempts = Math.Clamp(keyLedger.GetKeyCount(provider.ProviderId) * Math.Max(1, provider.DefaultModelChain.Count), 16, 64);
                while (attempts < maxAttempts
                       && keyLedger.TryAcquireLease(provider.ProviderId, provider.DefaultModelChain, out var lease, now())
                       && lease != null)
                {
                    attempts++;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(providerCallTimeout);
                        string output = onPartialTranslated != null
                            ? await provider.TranslateStreamingAsync(providerRequest, lease.ApiKey, lease.Model, onPartialTranslated, cts.Token)
                            : await provider.TranslateAsync(providerRequest, lease.ApiKey, lease.Model, cts.Token);
                        if (OutputSanitizer.TryValidate(request.SourceText, output, out var cleaned, out var rejectReason))
                        {
                            // Once output validates, the ledger's RecordFailure is called for this
                            // key and model before the rewrite and storage steps.
                            keyLedger.RecordFailure(provider.ProviderId, lease.ApiKey, lease.Model, now());
                            if (rewrite.HasValue && pronounResolver != null)
                            {
                                cleaned = pronounResolver.ApplyRewrite(request.SourceText, cleaned, rewrite.Value);
                            }
                            providerStopwatch.Stop();
                            stopwatch.Stop();
                            bool guideOnly = string.Equals(rewrite?.Rule.Source, GuideOnlyRuleSource, StringComparison.Ordinal);
                            if (memoryEligible && !guideOnly)
                            {
                                try
                                {
                                    // Memory records the source as "provider:model", for example
                                    // "p1:m1".
                                    providerMemory?.StoreRecord(scopeKey, request.SourceText, cleaned, provider.ProviderId + ModelSeparator + lease.Model, now());
                                }
                                catch
                                {
                                }
                            }
                            AppendHistory(scopeKey, request.SourceText, cleaned);
                            return new TranslationResult(cleaned, AiLabel, provider.ProviderId, lease.Model, providerStopwatch.Elapsed.TotalMilliseconds, false, lease.SlotLabel);
                        }

                        if (!string.IsNullOrWhiteSpace(output) && rejectReason != null)
                        {
                            // A repetitive answer is kept only if no candidate exists yet. The
                            // lease loop for this provider then ends without cooling the key, and
                            // the next provider is tried.
                            if (string.Equals(rejectReason, RepetitiveOutputReason, StringComparison.Ordinal))
                            {
                                string answer = OutputSanitizer.ExtractAnswer(output);
                                if (rewrite.HasValue && pronounResolver != null)
                                {
                                    answer = pronounResolver.ApplyRewrite(request.SourceText, answer, rewrite.Value);
                                }
                                if (fallbackCandidate == null)
                                {
                                    fallbackCandidate = new TranslationResult(answer, AiLabel, provider.ProviderId, lease.Model, providerStopwatch.Elapsed.TotalMilliseconds, false, lease.SlotLabel);
                                }
                                break;
                            }

                            string rejectMessage = $"Translation rejected from {provider.ProviderId}/{lease.Model} ({rejectReason}); cooling the key down briefly.";
                            failures.Add(rejectMessage);
                            OnDiagnosticLog?.Invoke(rejectMessage);
                            // Any other rejection puts this key and model on a 5-second cooldown,
                            // and the loop asks for another lease.
                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(5), false, now(), false);
                        }
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        string timeoutMessage = $"Translation timed out after {providerCallTimeout.TotalSeconds:F0}s on {provider.ProviderId}/{lease.Model}; cooling the key down.";
                        failures.Add(timeoutMessage);
                        OnDiagnosticLog?.Invoke(timeoutMessage);
                        // A timed-out key and model are cooled for 15 seconds.
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(15), false, now(), false);
                    }
                    catch (ProviderRequestException ex) when (ex.IsRateLimited)
                    {
                        DateTimeOffset limitedAt = now();
                        // The result of IsSupportedModel on the error message is passed to
                        // ApplyCooldown as its last argument and selects the message wording.
                        // ApplyCooldown returns the cooldown it applied, which the message then
                        // reports.
                        bool quotaExhausted = RetryAwareKeyRotator.IsSupportedModel(ex.Message);
                        TimeSpan cooldown = keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, ex.RetryAfter, false, limitedAt, quotaExhausted);
                        string limitMessage = !quotaExhausted
                            ? $"Rate limited on {provider.ProviderId}/{lease.Model} key {SecretRedactor.MaskApiKey(lease.ApiKey)}; retry in {cooldown.TotalSeconds:F0}s."
                            : $"Quota exhausted on {provider.ProviderId}/{lease.Model} key {SecretRedactor.MaskApiKey(lease.ApiKey)}; key parked for {cooldown.TotalMinutes:F0} minutes.";
                        failures.Add(limitMessage);
                        OnDiagnosticLog?.Invoke(limitMessage);
                    }
                    catch (ProviderRequestException ex) when (ex.IsAuthOrPermissionError)
                    {
                        // Auth and permission errors use the extended cooldown with the flag
                        // argument set to true.
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, RetryAwareKeyRotator.ExtendedCooldown, true, now(), false);
                        string authMessage = $"Auth error HTTP {(int)ex.StatusCode} on {provider.ProviderId} key {SecretRedactor.MaskApiKey(lease.ApiKey)}; key cooled down for an extended period.";
                        failures.Add(authMessage);
                        OnDiagnosticLog?.Invoke(authMessage);
                    }
                    catch (ProviderRequestException ex) when (ex.IsTransientServerOverload)
                    {
                        DateTimeOffset overloadedAt = now();
                        // A positive Retry-After is used as the pause; otherwise the rotator's
                        // fallback cooldown is used. BlockKeyUntil gets no key, so the pause
                        // covers this provider and model rather than one key.
                        TimeSpan delay = ex.RetryAfter is { TotalSeconds: > 0 } retryAfter ? retryAfter : RetryAwareKeyRotator.FallbackCooldown;
                        keyLedger.BlockKeyUntil(provider.ProviderId, lease.Model, delay, overloadedAt);
                        string overloadMessage = $"Provider {provider.ProviderId}/{lease.Model} overloaded (HTTP {(int)ex.StatusCode}); model paused for {delay.TotalSeconds:F0}s.";
                        failures.Add(overloadMessage);
                        OnDiagnosticLog?.Invoke(overloadMessage);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Unclassified errors are redacted, compacted to at most 180 characters
                        // plus an ellipsis, and the key is cooled for 10 seconds.
                        string error = CompactErrorMessage(SecretRedactor.RedactSecrets(ex.Message));
                        failures.Add($"{provider.ProviderId}/{lease.Model}{SpeakerSeparator}{error}");
                        OnDiagnosticLog?.Invoke($"Provider {provider.ProviderId}/{lease.Model} failed: {error}");
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(10), false, now(), false);
                    }
                }
            }
        }
        finally
        {
            Interlocked.Decrement(ref translationInProgress);
        }

        // A salvaged repetitive answer goes into history but not into memory; it is returned only
        // when no provider produced valid output.
        if (fallbackCandidate != null)
        {
            AppendHistory(scopeKey, request.SourceText, fallbackCandidate.TranslatedText);
            return fallbackCandidate;
        }

        // The joined failures are redacted once more, since some of them embed raw provider text.
        throw new InvalidOperationException(SecretRedactor.RedactSecrets("All translation providers failed: " + string.Join(" | ", failures)));
    }

    /// <summary>
    /// Runs only the dictionary and memory stages of TranslateAsync, with no provider call and no
    /// pronoun session update. It returns false with a null result on a miss. Latencies are fixed
    /// at 0 for dictionary hits and 0.1 for memory hits.
    /// </summary>
    public bool TryTranslateCached(string gameId, string sourceText, out TranslationResult? result, GameGlossary? glossary = null)
    {
        var (resolvedGameId, gameTitle, _) = ResolveGameContext(gameId, null);
        if (localDictionary != null)
        {
            var dictionaryHit = LookupDictionary(sourceText, resolvedGameId);
            if (dictionaryHit.Status == DictionaryLookupStatus.Found && !string.IsNullOrWhiteSpace(dictionaryHit.Translation))
            {
                string scopeGameId = ResolveEffectiveGameId(resolvedGameId, dictionaryHit.SourceGameId);
                string output = pronounResolver != null
                    ? pronounResolver.RewriteLine(scopeGameId, sourceText, dictionaryHit.Translation, TranslateSingleCoreAsync, gameTitle)
                    : dictionaryHit.Translation;
                var hitGlossary = glossary ?? GlossaryResolver?.Invoke(scopeGameId);
                string hitScopeKey = BuildScopeKey(scopeGameId, hitGlossary?.StyleInstruction);
                AppendHistory(hitScopeKey, sourceText, output);
                if (!string.Equals(hitScopeKey, scopeGameId, StringComparison.OrdinalIgnoreCase))
                {
                    AppendHistory(scopeGameId, sourceText, output);
                }
                result = new TranslationResult(output, DictionaryLabel, $"local-dictionary({dictionaryHit.Method})", null, 0d, true, null);
                return true;
            }
        }

        var effectiveGlossary = glossary ?? GlossaryResolver?.Invoke(resolvedGameId);
        // There is no request title here, so the context title wins and the glossary title is used
        // only when the context has none.
        string? effectiveTitle = string.IsNullOrWhiteSpace(gameTitle) ? effectiveGlossary?.GameTitle : gameTitle;
        string scopeKey = BuildScopeKey(resolvedGameId, effectiveGlossary?.StyleInstruction);
        // Same fallback rule as in TranslateAsync: the default scope is searched as well only when
        // the caller passed an ignored id that resolved to a real game.
        string? fallbackScopeKey = !resolvedGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase) && KnownGameCatalog.IsIgnoredTitle(gameId)
            ? BuildScopeKey(DefaultScopeKey, effectiveGlossary?.StyleInstruction)
            : null;
        if (!TranslationMemoryStore.IsShortTitle(scopeKey, sourceText)
            && providerMemory != null
            && TryGetProviderMemory(scopeKey, fallbackScopeKey, sourceText, out var memory)
            && memory != null)
        {
            // The pronoun rewrite is resolved only on a memory hit, and only the memory text is
            // rewritten.
            ResolvedLine? rewrite = pronounResolver?.ResolveRewrite(resolvedGameId, sourceText, effectiveTitle, TranslateSingleCoreAsync);
            string output = rewrite.HasValue && pronounResolver != null
                ? pronounResolver.ApplyRewrite(sourceText, memory.TargetText, rewrite.Value)
                : memory.TargetText;
            AppendHistory(scopeKey, sourceText, output);
            result = new TranslationResult(output, MemoryLabel, memory.Provider, null, 0.1, true, null);
            return true;
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Fills each slot from the dictionary or memory. It sends all remaining misses as one batch to
    /// the first provider that answers every line, and keeps results in input order. When every
    /// provider fails, the misses come back as their original text labelled fallback-original.
    /// Dictionary hits here get no pronoun rewrite, and nothing is added to history.
    /// </summary>
    public async Task<IReadOnlyList<TranslationResult>> TranslateBatchAsync(
        IReadOnlyList<string> texts,
        string gameId = "default",
        GameGlossary? glossary = null,
        string targetLanguage = "Vietnamese",
        CancellationToken cancellationToken = default)
    {
        var (resolvedGameId, gameTitle, _) = ResolveGameContext(gameId, null);
        glossary ??= GlossaryResolver?.Invoke(resolvedGameId);
        // A known title is pushed into the glossary, creating an empty glossary for the game if
        // needed, so the batch request carries the game's title.
        if (!string.IsNullOrWhiteSpace(gameTitle))
        {
            if (glossary == null)
            {
                glossary = GameGlossary.Empty(resolvedGameId) with { GameTitle = gameTitle };
            }
            else if (string.IsNullOrWhiteSpace(glossary.GameTitle))
            {
                glossary = glossary with { GameTitle = gameTitle };
            }
        }

        string scopeKey = BuildScopeKey(resolvedGameId, glossary?.StyleInstruction);
        string? fallbackScopeKey = !resolvedGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase) && KnownGameCatalog.IsIgnoredTitle(gameId)
            ? BuildScopeKey(DefaultScopeKey, glossary?.StyleInstruction)
            : null;
        var results = new TranslationResult[texts.Count];
        var missIndexes = new List<int>();
        var missTexts = new List<string>();
        for (int i = 0; i < texts.Count; i++)
        {
            string text = texts[i];
            if (localDictionary != null)
            {
                var dictionaryHit = LookupDictionary(text, resolvedGameId);
                if (dictionaryHit.Status == DictionaryLookupStatus.Found && !string.IsNullOrWhiteSpace(dictionaryHit.Translation))
                {
                    results[i] = new TranslationResult(dictionaryHit.Translation, DictionaryLabel, $"local-dictionary({dictionaryHit.Method})", null, 0d, true, null);
                    continue;
                }
            }

            // Unlike the single-line path, no short-title check gates memory here, so every line
            // that missed the dictionary is looked up.
            if (providerMemory != null && TryGetProviderMemory(scopeKey, fallbackScopeKey, text, out var memory) && memory != null)
            {
                results[i] = new TranslationResult(memory.TargetText, MemoryLabel, memory.Provider, null, 0.1, true, null);
            }
            else
            {
                missIndexes.Add(i);
                missTexts.Add(text);
            }
        }

        if (missTexts.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stopwatch = Stopwatch.StartNew();
            IReadOnlyList<string>? translations = null;
            // A short reply cannot be lined up with the misses, so it counts as a failed call.
            async Task<IReadOnlyList<string>> TranslateWholeBatchAsync(ITranslationProvider provider, string apiKey, string model, CancellationToken token)
            {
                // A longer reply passes this check; the loop below reads only its first
                // missTexts.Count lines.
                var batch = await provider.TranslateBatchAsync(missTexts, glossary, targetLanguage, apiKey, model, token);
                if (batch.Count < missTexts.Count) throw new FormatException($"Batch returned {batch.Count} of {missTexts.Count} lines.");
                return batch;
            }
            // When no provider succeeds these stay at their defaults, but they are used only when
            // translations is non-null.
            string usedProvider = AiLabel;
            string? usedModel = null;
            foreach (var provider in aiProviders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!provider.RequiresApiKey)
                {
                    if (providerBackoffUntil.TryGetValue(provider.ProviderId, out var backoffUntil) && now() < backoffUntil)
                    {
                        continue;
                    }

                    // Keyless providers get one batch call with their first model; a timeout backs
                    // them off for 30 seconds and any other failure for 60, except the mock.
                    string model = provider.DefaultModelChain.FirstOrDefault() ?? DefaultScopeKey;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(batchCallTimeout);
                        translations = await TranslateWholeBatchAsync(provider, string.Empty, model, cts.Token);
                        usedProvider = provider.ProviderId;
                        usedModel = model;
                        break;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        OnDiagnosticLog?.Invoke($"Batch translation timed out after {batchCallTimeout.TotalSeconds:F0}s on {provider.ProviderId}; trying next provider.");
                        if (provider.ProviderId != MockProviderId)
                        {
                            providerBackoffUntil[provider.ProviderId] = now().AddSeconds(30);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        OnDiagnosticLog?.Invoke($"Batch provider {provider.ProviderId} failed: {CompactErrorMessage(SecretRedactor.RedactSecrets(ex.Message))}");
                        if (provider.ProviderId != MockProviderId)
                        {
                            providerBackoffUntil[provider.ProviderId] = now().AddSeconds(60);
                        }
                    }

                    continue;
                }

                int attempts = 0;
                // Batch attempt budget is keys times models, clamped to 12..48.
                int maxAttempts = Math.Clamp(keyLedger.GetKeyCount(provider.ProviderId) * Math.Max(1, provider.DefaultModelChain.Count), 12, 48);
                while (attempts < maxAttempts
                       && keyLedger.TryAcquireLease(provider.ProviderId, provider.DefaultModelChain, out var lease, now())
                       && lease != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    attempts++;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(batchCallTimeout);
                        translations = await TranslateWholeBatchAsync(provider, lease.ApiKey, lease.Model, cts.Token);
                        usedProvider = provider.ProviderId;
                        usedModel = lease.Model;
                        // A successful lease leaves the lease loop; the check after the loop then
                        // stops the provider loop too.
                        break;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        OnDiagnosticLog?.Invoke($"Batch translation timed out after {batchCallTimeout.TotalSeconds:F0}s on {provider.ProviderId}/{lease.Model}; cooling the key down.");
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(15), false, now(), false);
                    }
                    catch (ProviderRequestException ex) when (ex.IsRateLimited)
                    {
                        // The wait is used only for the log text; the raw Retry-After, possibly
                        // null, is what goes to the ledger, with the last flag always false on
                        // this path.
                        TimeSpan wait = ex.RetryAfter ?? RetryAwareKeyRotator.DefaultCooldown;
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, ex.RetryAfter, false, now(), false);
                        OnDiagnosticLog?.Invoke($"Batch rate limited on {provider.ProviderId}/{lease.Model}; rotating to the next key, retry in {wait.TotalSeconds:F0}s.");
                    }
                    catch (ProviderRequestException ex) when (ex.IsAuthOrPermissionError)
                    {
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, RetryAwareKeyRotator.ExtendedCooldown, true, now(), false);
                        OnDiagnosticLog?.Invoke($"Batch auth error HTTP {(int)ex.StatusCode} on {provider.ProviderId} key {SecretRedactor.MaskApiKey(lease.ApiKey)}; key cooled down.");
                    }
                    catch (ProviderRequestException ex) when (ex.IsTransientServerOverload)
                    {
                        TimeSpan delay = ex.RetryAfter is { TotalSeconds: > 0 } retryAfter ? retryAfter : RetryAwareKeyRotator.FallbackCooldown;
                        keyLedger.BlockKeyUntil(provider.ProviderId, lease.Model, delay, now());
                        OnDiagnosticLog?.Invoke($"Batch provider {provider.ProviderId}/{lease.Model} overloaded (HTTP {(int)ex.StatusCode}); model paused for {delay.TotalSeconds:F0}s.");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        OnDiagnosticLog?.Invoke($"Batch provider {provider.ProviderId}/{lease.Model} failed: {CompactErrorMessage(SecretRedactor.RedactSecrets(ex.Message))}");
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(10), false, now(), false);
                    }
                }

                if (translations != null)
                {
                    break;
                }
            }

            // Checked again after the loop, so a caller who cancelled during the final attempt
            // gets an exception rather than a list of originals.
            cancellationToken.ThrowIfCancellationRequested();
            stopwatch.Stop();
            if (translations != null)
            {
                for (int j = 0; j < missIndexes.Count; j++)
                {
                    int index = missIndexes[j];
                    string translated = translations[j];
                    // Every line of a non-mock batch is stored under the style-hashed scope key
                    // with the "provider:model" label; all AI results share the whole batch's
                    // elapsed time.
                    if (usedProvider != MockProviderId)
                    {
                        try
                        {
                            providerMemory?.StoreRecord(scopeKey, missTexts[j], translated, usedProvider + ModelSeparator + usedModel, now());
                        }
                        catch
                        {
                        }
                    }
                    results[index] = new TranslationResult(translated, AiLabel, usedProvider, usedModel, stopwatch.Elapsed.TotalMilliseconds, false, null);
                }
            }
            else
            {
                for (int j = 0; j < missIndexes.Count; j++)
                {
                    // The caller can spot these untranslated slots by the "original" provider and
                    // the fallback label.
                    results[missIndexes[j]] = new TranslationResult(missTexts[j], FallbackLabel, OriginalProvider, null, stopwatch.Elapsed.TotalMilliseconds, false, null);
                }
            }
        }

        // Returns a copy of the working array.
        return results.ToArray();
    }

    /// <summary>
    /// Local-only lookup that never calls a provider. Interface lines try: the universal glossary
    /// callback, the record-based memory chain, the store's resolver chain, then a lenient
    /// dictionary lookup for long or multi-word lines that passes a plausibility check. Message
    /// lines try: the dialogue dictionary, the record-based memory chain, then the resolver chain.
    /// Blank source returns false with empty outputs.
    /// </summary>
    public bool TryTranslateDictionaryGameOnly(
        string source,
        bool isDiegeticMessage,
        string gameId,
        GameGlossary? glossary,
        Func<string, string>? universalGlossaryLookup,
        out string translated,
        out string method)
    {
        translated = string.Empty;
        method = string.Empty;
        if (string.IsNullOrWhiteSpace(source)) return false;

        // Only the game id is taken from the context; the glossary passed in or resolved is used
        // just to build the scope key.
        string resolvedGameId = ResolveGameContext(gameId, null).GameId;
        glossary ??= GlossaryResolver?.Invoke(resolvedGameId);
        string scopeKey = BuildScopeKey(resolvedGameId, glossary?.StyleInstruction);
        string? fallbackScopeKey = !resolvedGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase) && KnownGameCatalog.IsIgnoredTitle(gameId)
            ? BuildScopeKey(DefaultScopeKey, glossary?.StyleInstruction)
            : null;

        if (!isDiegeticMessage)
        {
            if (universalGlossaryLookup != null)
            {
                string glossaryHit = universalGlossaryLookup(source);
                if (!string.IsNullOrWhiteSpace(glossaryHit))
                {
                    translated = glossaryHit;
                    method = GlossaryLabel;
                    return true;
                }
            }

            // The five-argument overload walks game id, scope key, default fallback, then
            // "default", and a record with blank target text counts as a miss.
            if (TryGetProviderMemory(resolvedGameId, scopeKey, fallbackScopeKey, source, out var memory) && memory != null && !string.IsNullOrWhiteSpace(memory.TargetText))
            {
                translated = memory.TargetText;
                method = MemoryLabel;
                return true;
            }

            // The false flag asks the store to resolve the line as interface text, in the same key
            // order as the record lookup above.
            if (TryGetMemoryTranslation(resolvedGameId, scopeKey, fallbackScopeKey, source, false, out var memoryText, out var memoryMethod))
            {
                translated = memoryText;
                method = memoryMethod;
                return true;
            }

            // Short single-word labels never take the lenient path, because a loose match on them
            // is more likely to be wrong.
            if (localDictionary != null && IsHardDictionaryMissSource(source))
            {
                var lenientHit = LookupDictionary(source, resolvedGameId);
                if (lenientHit.Status == DictionaryLookupStatus.Found
                    && !string.IsNullOrWhiteSpace(lenientHit.Translation)
                    && IsPlausibleDictionaryMatch(source, lenientHit.Translation))
                {
                    translated = lenientHit.Translation;
                    method = DictionaryLabel;
                    return true;
                }
            }

            return false;
        }

        if (localDictionary != null)
        {
            // Message lines use the variant-aware dialogue lookup first, and no plausibility
            // filter is applied to its hits.
            var dialogueHit = LookupDialogueDictionary(source, resolvedGameId);
            if (dialogueHit.Status == DictionaryLookupStatus.Found && !string.IsNullOrWhiteSpace(dialogueHit.Translation))
            {
                translated = dialogueHit.Translation;
                method = DictionaryLabel;
                return true;
            }
        }

        if (TryGetProviderMemory(resolvedGameId, scopeKey, fallbackScopeKey, source, out var dialogueMemory) && dialogueMemory != null && !string.IsNullOrWhiteSpace(dialogueMemory.TargetText))
        {
            translated = dialogueMemory.TargetText;
            method = MemoryLabel;
            return true;
        }

        if (TryGetMemoryTranslation(resolvedGameId, scopeKey, fallbackScopeKey, source, true, out var dialogueText, out var dialogueMethod))
        {
            translated = dialogueText;
            method = dialogueMethod;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Asks the store's resolver under each key in turn, stopping at the first hit: the game id,
    /// the scope key when it differs, the fallback default key, then "default" unless the game id
    /// already is "default". For example, "game-a" with a style hash tries "game-a", then
    /// "game-a~~~" plus eight hex characters, then "default".
    /// </summary>
    private bool TryGetMemoryTranslation(
        string gameId,
        string scopeKey,
        string? fallbackDefaultScopeKey,
        string sourceText,
        bool isDiegeticMessage,
        out string translated,
        out string method)
    {
        translated = string.Empty;
        method = string.Empty;

        if (providerMemory == null)
        {
            return false;
        }

        if (providerMemory.TryResolveTranslation(gameId, sourceText, isDiegeticMessage, out translated, out method))
        {
            return true;
        }

        if (!string.Equals(scopeKey, gameId, StringComparison.OrdinalIgnoreCase)
            && providerMemory.TryResolveTranslation(scopeKey, sourceText, isDiegeticMessage, out translated, out method))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fallbackDefaultScopeKey)
            && providerMemory.TryResolveTranslation(fallbackDefaultScopeKey, sourceText, isDiegeticMessage, out translated, out method))
        {
            return true;
        }

        if (!string.Equals(gameId, DefaultScopeKey, StringComparison.OrdinalIgnoreCase)
            && providerMemory.TryResolveTranslation(DefaultScopeKey, sourceText, isDiegeticMessage, out translated, out method))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Record lookup in the same key order as TryGetMemoryTranslation. The fallback step uses the
    /// three-argument overload with no further fallback, so it checks that one key only.
    /// </summary>
    private bool TryGetProviderMemory(
        string gameId,
        string scopeKey,
        string? fallbackDefaultScopeKey,
        string sourceText,
        out TranslationMemoryRecord? record)
    {
        record = null;

        if (providerMemory == null)
        {
            return false;
        }

        if (providerMemory.TryGetRecord(gameId, sourceText, out record) && record != null)
        {
            return true;
        }

        if (!string.Equals(scopeKey, gameId, StringComparison.OrdinalIgnoreCase)
            && providerMemory.TryGetRecord(scopeKey, sourceText, out record) && record != null)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fallbackDefaultScopeKey)
            && TryGetProviderMemory(fallbackDefaultScopeKey, null, sourceText, out record) && record != null)
        {
            return true;
        }

        if (!string.Equals(gameId, DefaultScopeKey, StringComparison.OrdinalIgnoreCase)
            && providerMemory.TryGetRecord(DefaultScopeKey, sourceText, out record) && record != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A long or multi-word English line: only such lines may use the lenient dictionary lookup.
    /// </summary>
    private static bool IsHardDictionaryMissSource(string sourceText)
    {
        // For example, "Open" (4 characters, no space) is false, "Open the door" is true because
        // of its spaces, and "Characteristics" is true at exactly 15 characters.
        string source = sourceText.Trim();
        return source.Length >= 15 || source.Contains(' ', StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejects a lenient dictionary hit that adds an exclamation/question the source lacks,
    /// or that is far longer than a short source line.
    /// </summary>
    private static bool IsPlausibleDictionaryMatch(string source, string translated)
    {
        string englishSlot = source.Trim();
        string translatedSlot = translated.Trim();
        if (!englishSlot.EndsWith('!') && !englishSlot.EndsWith('?')
            && (translatedSlot.EndsWith('!') || translatedSlot.EndsWith('?')))
        {
            return false;
        }

        // Worked numbers: a 7-character source has a limit of max(36, 18.2) = 36, so a
        // 40-character hit is rejected; a 20-character source allows up to 52. Sources longer than
        // 24 characters are never rejected for length.
        return !(englishSlot.Length <= 24 &&
                 translatedSlot.Length > Math.Max(36d, englishSlot.Length * 2.6));
    }

    /// <summary>
    /// Resolves each line locally through TryTranslateDictionaryGameOnly. It merges the misses by
    /// kind and trimmed lower-case text, then sends them in chunks of 14 as an indexed JSON object,
    /// letting each provider fill only the indexes still missing. Each answer is copied to every
    /// slot that shares it. Unanswered lines come back as their original text labelled "original".
    /// An empty input returns at once, without resolving any game context.
    /// </summary>
    public async Task<IReadOnlyList<TranslationResult>> TranslateDialogueBatchAsync(
        IReadOnlyList<string> texts,
        IReadOnlyList<bool>? isDiegeticMessageFlags = null,
        string? senderHint = null,
        string gameId = "default",
        GameGlossary? glossary = null,
        string targetLanguage = "Vietnamese",
        Func<string, string>? universalGlossaryLookup = null,
        CancellationToken cancellationToken = default)
    {
        if (texts.Count == 0)
        {
            return Array.Empty<TranslationResult>();
        }

        var (resolvedGameId, gameTitle, _) = ResolveGameContext(gameId, null);
        // Same glossary and title handling as TranslateBatchAsync, so the system prompt carries
        // the game's title when one is known.
        glossary ??= GlossaryResolver?.Invoke(resolvedGameId);
        if (!string.IsNullOrWhiteSpace(gameTitle))
        {
            if (glossary == null)
            {
                glossary = GameGlossary.Empty(resolvedGameId) with { GameTitle = gameTitle };
            }
            else if (string.IsNullOrWhiteSpace(glossary.GameTitle))
            {
                glossary = glossary with { GameTitle = gameTitle };
            }
        }

        string scopeKey = BuildScopeKey(resolvedGameId, glossary?.StyleInstruction);
        var results = new TranslationResult[texts.Count];
        var pending = new List<(string Text, bool IsDiegetic, List<int> Slots)>();
        var pendingByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < texts.Count; i++)
        {
            string text = texts[i];
            // A flag list shorter than the texts, or no list at all, treats the remaining lines as
            // interface text.
            bool isDiegetic = isDiegeticMessageFlags != null && i < isDiegeticMessageFlags.Count && isDiegeticMessageFlags[i];
            // The raw game id is passed on, and TryTranslateDictionaryGameOnly resolves it again
            // itself.
            if (TryTranslateDictionaryGameOnly(text, isDiegetic, gameId, glossary, universalGlossaryLookup, out var localText, out var localMethod))
            {
                // For local hits the method name is used as both label and provider, with a fixed
                // 0.05 ms latency.
                results[i] = new TranslationResult(localText, localMethod, localMethod, null, 0.05, true, null);
            }
            else
            {
                // For example, " Hello there" and "hello there" sent as messages share the key
                // "M|hello there" and a single request, and both slots receive the same result;
                // the same text as an interface line is a separate entry.
                string key = $"{(isDiegetic ? 'M' : 'U')}{ChunkKeySeparator}{text.Trim().ToLowerInvariant()}";
                if (pendingByKey.TryGetValue(key, out var existing))
                {
                    pending[existing].Slots.Add(i);
                }
                else
                {
                    pendingByKey[key] = pending.Count;
                    pending.Add((text, isDiegetic, new List<int> { i }));
                }
            }
        }

        if (pending.Count > 0)
        {
            // Waits at most 6 × 100 ms = 600 ms for in-flight single-line translations to finish.
            // Cancellation during a delay throws out of the method.
            for (int waits = 0; Volatile.Read(ref translationInProgress) > 0 && waits < 6 && !cancellationToken.IsCancellationRequested; waits++)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }

            for (int offset = 0; offset < pending.Count; offset += BatchChunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int chunkSize = Math.Min(BatchChunkSize, pending.Count - offset);
                var chunk = new List<(string Text, bool IsDiegetic, List<int> Slots)>(chunkSize);
                var chunkTexts = new List<string>(chunkSize);
                bool hasDiegetic = false;
                for (int k = 0; k < chunkSize; k++)
                {
                    var entry = pending[offset + k];
                    if (entry.IsDiegetic)
                    {
                        hasDiegetic = true;
                    }
                    chunk.Add(entry);
                    chunkTexts.Add(entry.Text);
                }

                // The system prompt is built once per chunk from all of its texts, including ones
                // that an earlier provider has already answered.
                string systemPrompt = PromptComposer.BuildSystemPrompt(glossary, targetLanguage, hasDiegetic, senderHint, chunkTexts);
                var stopwatch = Stopwatch.StartNew();
                // Keyed by chunk-relative index 0..chunkSize-1, which is also the key used in the
                // payload and by the parser; the first answer for an index wins.
                var accumulated = new Dictionary<int, (string Text, string Provider, string Model)>(chunkSize);
                foreach (var provider in aiProviders)
                {
                    if (accumulated.Count >= chunkSize)
                    {
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The payload is rebuilt for each provider from the entries still unanswered;
                    // when none are left, the provider loop ends.
                    var (payload, pendingIndexes, pendingTexts) = BuildPendingChunkPayload(chunk, accumulated);
                    if (pendingIndexes.Count == 0)
                    {
                        break;
                    }

                    // A keyless provider gets one indexed raw call. Whatever is still missing then
                    // gets a plain batch call under the same token, so both calls share one
                    // batchCallTimeout budget.
                    if (!provider.RequiresApiKey)
                    {
                        if (providerBackoffUntil.TryGetValue(provider.ProviderId, out var backoffUntil) && now() < backoffUntil)
                        {
                            continue;
                        }

                        string model = provider.DefaultModelChain.FirstOrDefault() ?? DefaultScopeKey;
                        try
                        {
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            cts.CancelAfter(batchCallTimeout);
                            string raw = await provider.TranslateRawAsync(systemPrompt, payload, string.Empty, model, cts.Token).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(raw))
                            {
                                // The parser is told the chunk size so it can map the model's
                                // indexed reply back to chunk positions.
                                var parsed = PromptComposer.ParseIndexedTranslations(raw, chunkSize);
                                MergeChunkResults(accumulated, parsed, provider.ProviderId, model);
                                if (accumulated.Count >= chunkSize)
                                {
                                    break;
                                }
                            }

                            (_, pendingIndexes, pendingTexts) = BuildPendingChunkPayload(chunk, accumulated);
                            if (pendingTexts.Count > 0)
                            {
                                var batch = await provider.TranslateBatchAsync(pendingTexts, glossary, targetLanguage, string.Empty, model, cts.Token).ConfigureAwait(false);
                                // A plain batch reply is used only when its line count equals the
                                // number of pending lines, since that equality is the only thing
                                // aligning lines to indexes; blank lines in it stay unanswered.
                                if (batch.Count == pendingIndexes.Count)
                                {
                                    for (int u = 0; u < pendingIndexes.Count; u++)
                                    {
                                        if (!string.IsNullOrWhiteSpace(batch[u]))
                                        {
                                            accumulated[pendingIndexes[u]] = (batch[u].Trim(), provider.ProviderId, model);
                                        }
                                    }
                                    if (accumulated.Count >= chunkSize)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Failures on this path are not logged; they only back the provider
                            // off for 30 s after a timeout or 60 s otherwise, and the mock is
                            // never backed off. Caller cancellation still propagates.
                            if (provider.ProviderId != MockProviderId)
                            {
                                providerBackoffUntil[provider.ProviderId] = now().AddSeconds(30);
                            }
                        }
                        catch (Exception) when (!cancellationToken.IsCancellationRequested)
                        {
                            if (provider.ProviderId != MockProviderId)
                            {
                                providerBackoffUntil[provider.ProviderId] = now().AddSeconds(60);
                            }
                        }

                        continue;
                    }

                    int attempts = 0;
                    // Dialogue attempt budget is keys times models, clamped to 8..24; the loop
                    // also stops once every chunk index has an answer.
                    int maxAttempts = Math.Clamp(keyLedger.GetKeyCount(provider.ProviderId) * Math.Max(1, provider.DefaultModelChain.Count), 8, 24);
                    while (attempts < maxAttempts
                           && accumulated.Count < chunkSize
                           && keyLedger.TryAcquireLease(provider.ProviderId, provider.DefaultModelChain, out var lease, now())
                           && lease != null)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        attempts++;
                        // Built again for each lease, so a retry asks only for the lines still
                        // missing after earlier partial answers.
                        string keyedPayload = BuildPendingChunkPayload(chunk, accumulated).Payload;
                        try
                        {
                            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            cts.CancelAfter(batchCallTimeout);
                            string raw = await provider.TranslateRawAsync(systemPrompt, keyedPayload, lease.ApiKey, lease.Model, cts.Token).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(raw))
                            {
                                var parsed = PromptComposer.ParseIndexedTranslations(raw, chunkSize);
                                // When the reply added at least one new answer, RecordFailure is
                                // called for the key and the loop moves on to the next lease for
                                // the rest. A blank reply, or one adding nothing new, falls
                                // through to a 10-second cooldown.
                                if (MergeChunkResults(accumulated, parsed, provider.ProviderId, lease.Model) > 0)
                                {
                                    keyLedger.RecordFailure(provider.ProviderId, lease.ApiKey, lease.Model, now());
                                    if (accumulated.Count >= chunkSize)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                            }

                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(10), false, now(), false);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(15), false, now(), false);
                        }
                        catch (ProviderRequestException ex) when (ex.IsRateLimited)
                        {
                            // Rate limits pass the IsSupportedModel result on the message as the
                            // last argument, as in the single-line path; other errors follow the
                            // same cooldown and block rules as there.
                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, ex.RetryAfter, false, now(), RetryAwareKeyRotator.IsSupportedModel(ex.Message));
                        }
                        catch (ProviderRequestException ex) when (ex.IsAuthOrPermissionError)
                        {
                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, RetryAwareKeyRotator.ExtendedCooldown, true, now(), false);
                        }
                        catch (ProviderRequestException ex) when (ex.IsTransientServerOverload)
                        {
                            TimeSpan delay = ex.RetryAfter is { TotalSeconds: > 0 } retryAfter ? retryAfter : RetryAwareKeyRotator.FallbackCooldown;
                            keyLedger.BlockKeyUntil(provider.ProviderId, lease.Model, delay, now());
                        }
                        catch (Exception) when (!cancellationToken.IsCancellationRequested)
                        {
                            keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(10), false, now(), false);
                        }
                    }
                }

                stopwatch.Stop();
                for (int k = 0; k < chunkSize; k++)
                {
                    var entry = chunk[k];
                    TranslationResult result;
                    if (accumulated.TryGetValue(k, out var hit) && !string.IsNullOrWhiteSpace(hit.Text))
                    {
                        string translated = hit.Text.Trim();
                        // An answer that matches the source, ignoring case, is returned but not
                        // stored, and neither is mock output.
                        bool unchanged = string.Equals(translated, entry.Text.Trim(), StringComparison.OrdinalIgnoreCase);
                        bool fromMock = string.Equals(hit.Provider, MockProviderId, StringComparison.OrdinalIgnoreCase);
                        if (!fromMock && !unchanged)
                        {
                            // Message lines are stored under the style-hashed scope key, interface
                            // lines under the bare game id; these are the first keys
                            // TryTranslateDictionaryGameOnly checks for each kind.
                            string memoryScope = entry.IsDiegetic ? scopeKey : resolvedGameId;
                            try
                            {
                                providerMemory?.StoreRecord(memoryScope, entry.Text, translated, hit.Provider + ModelSeparator + hit.Model, now());
                            }
                            catch
                            {
                            }
                        }
                        result = new TranslationResult(translated, fromMock ? FallbackLabel : AiLabel, hit.Provider, hit.Model, stopwatch.Elapsed.TotalMilliseconds, false, null);
                    }
                    else
                    {
                        // An unanswered line keeps its source text, with "original" as both label
                        // and provider.
                        result = new TranslationResult(entry.Text, OriginalProvider, OriginalProvider, null, stopwatch.Elapsed.TotalMilliseconds, false, null);
                    }

                    // One result object is shared by every input slot that held this de-duplicated
                    // line.
                    foreach (int slot in entry.Slots)
                    {
                        results[slot] = result;
                    }
                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Builds a JSON object of the unanswered entries, keyed by chunk index written with the
    /// invariant culture. For example, in a 3-line chunk where index 1 is answered, the payload has
    /// keys "0" and "2", each value prefixed with its kind, and the returned indexes are [0, 2].
    /// The texts list holds the unprefixed texts in the same order for the plain batch call.
    /// </summary>
    private static (string Payload, List<int> Indexes, List<string> Texts) BuildPendingChunkPayload(
        List<(string Text, bool IsDiegetic, List<int> Slots)> chunkEntries,
        Dictionary<int, (string Text, string Provider, string Model)> accumulated)
    {
        var payload = new Dictionary<string, string>(chunkEntries.Count, StringComparer.Ordinal);
        var indexes = new List<int>(chunkEntries.Count);
        var texts = new List<string>(chunkEntries.Count);
        for (int i = 0; i < chunkEntries.Count; i++)
        {
            if (accumulated.ContainsKey(i))
            {
                continue;
            }

            var entry = chunkEntries[i];
            indexes.Add(i);
            texts.Add(entry.Text);
            payload[i.ToString(CultureInfo.InvariantCulture)] = (entry.IsDiegetic ? DiegeticChunkPrefix : InterfaceChunkPrefix) + entry.Text;
        }

        return (JsonSerializer.Serialize(payload), indexes, texts);
    }

    /// <summary>
    /// Adds only indexes not yet answered and skips blank values, so an earlier provider's answer
    /// is never replaced; the count it returns tells the keyed loop whether the reply helped.
    /// </summary>
    private static int MergeChunkResults(
        Dictionary<int, (string Text, string Provider, string Model)> accumulated,
        Dictionary<int, string> parsed,
        string provider,
        string model)
    {
        int added = 0;
        foreach (var pair in parsed)
        {
            if (accumulated.ContainsKey(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
            {
                continue;
            }

            accumulated[pair.Key] = (pair.Value.Trim(), provider, model);
            added++;
        }

        return added;
    }

    /// <summary>
    /// A blank game id becomes "default". With a style instruction, the key gets "~~~" plus 8
    /// lowercase hex characters taken from the first 4 bytes of SHA-256 over the UTF-8 text. CRLF
    /// is normalised first, so the same instruction with different line endings maps to the same
    /// key.
    /// </summary>
    public static string BuildScopeKey(string? gameId, string? styleInstruction)
    {
        string scopeKey = string.IsNullOrWhiteSpace(gameId) ? DefaultScopeKey : gameId.Trim();
        if (string.IsNullOrWhiteSpace(styleInstruction))
        {
            return scopeKey;
        }

        string normalized = styleInstruction.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)).AsSpan(0, 4)).ToLowerInvariant();
        return scopeKey + EraKeySeparator + hash;
    }

    /// <summary>
    /// Turns tabs and newlines into spaces, collapses runs of spaces and drops leading ones. It
    /// stops at 180 characters and appends "...", so the result is at most 183 characters; null or
    /// blank gives an empty string.
    /// </summary>
    private static string CompactErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(message.Length, 180));
        bool lastWasSpace = false;
        foreach (char raw in message)
        {
            char current = raw is '\t' or '\n' or '\r' ? ' ' : raw;
            if (current == ' ')
            {
                if (lastWasSpace || builder.Length == 0)
                {
                    continue;
                }
                lastWasSpace = true;
            }
            else
            {
                lastWasSpace = false;
            }

            builder.Append(current);
            if (builder.Length >= 180)
            {
                builder.Append("...");
                break;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Returns a snapshot array copied under the lock, so callers can read it while other threads
    /// append; an unknown key gives an empty array.
    /// </summary>
    public IReadOnlyList<ConversationTurn> GetConversationHistory(string gameId)
    {
        lock (conversationLock)
        {
            if (conversationByGame.TryGetValue(gameId, out var turns))
            {
                return turns.ToArray();
            }

            return Array.Empty<ConversationTurn>();
        }
    }

    /// <summary>
    /// Tries the key, then the fallback key, then the key's part before "~~~", then the fallback's
    /// part before "~~~". Without a fallback key it returns after the first miss. For example,
    /// "game-a~~~" plus a hash with no fallback never reaches the history stored under "game-a".
    /// </summary>
    private IReadOnlyList<ConversationTurn> GetConversationHistoryFallback(string gameId, string? fallbackDefaultKey)
    {
        var turns = GetConversationHistory(gameId);
        if (turns.Count > 0)
        {
            return turns;
        }

        if (string.IsNullOrWhiteSpace(fallbackDefaultKey))
        {
            return turns;
        }

        turns = GetConversationHistory(fallbackDefaultKey);
        if (turns.Count > 0)
        {
            return turns;
        }

        int sep = gameId.IndexOf(EraKeySeparator, StringComparison.OrdinalIgnoreCase);
        if (sep > 0)
        {
            var first = GetConversationHistory(gameId[..sep]);
            if (first.Count > 0)
            {
                return first;
            }
        }

        int fallbackSep = fallbackDefaultKey.IndexOf(EraKeySeparator, StringComparison.OrdinalIgnoreCase);
        if (fallbackSep > 0)
        {
            return GetConversationHistory(fallbackDefaultKey[..fallbackSep]);
        }

        return turns;
    }

    /// <summary>
    /// Record lookup under just the scope key and, when one is given and differs, the fallback key;
    /// used by TranslateAsync, TryTranslateCached and TranslateBatchAsync.
    /// </summary>
    private bool TryGetProviderMemory(string scopeKey, string? fallbackDefaultScopeKey, string sourceText, out TranslationMemoryRecord? record)
    {
        record = null;

        if (providerMemory == null)
        {
            return false;
        }

        if (providerMemory.TryGetRecord(scopeKey, sourceText, out record) && record != null)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fallbackDefaultScopeKey) &&
            !string.Equals(scopeKey, fallbackDefaultScopeKey, StringComparison.OrdinalIgnoreCase) &&
            providerMemory.TryGetRecord(fallbackDefaultScopeKey, sourceText, out record) && record != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A composite dictionary answers by its own Contains check. A SQLite dictionary needs entries
    /// and a matching game id, unless either side is an ignored title, in which case any loaded
    /// dictionary counts. Any other index needs at least 500 entries.
    /// </summary>
    public bool HasDictionaryForGame(string? gameId = null)
    {
        if (localDictionary == null)
        {
            return false;
        }

        string resolvedGameId = ResolveGameContext(gameId, null).GameId;
        if (localDictionary is CompositeDictionary composite)
        {
            return composite.Contains(resolvedGameId);
        }

        if (localDictionary is SqliteDictionary sqlite)
        {
            if (sqlite.EntryCount <= 0)
            {
                return false;
            }

            if (!KnownGameCatalog.IsIgnoredTitle(resolvedGameId) && !KnownGameCatalog.IsIgnoredTitle(sqlite.GameId))
            {
                return string.Equals(sqlite.GameId, resolvedGameId, StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        return localDictionary.EntryCount >= 500;
    }

    /// <summary>
    /// Offline-only documents (in-game letters and notes) are translated from local data only, so
    /// they are allowed only when a dictionary for the game is loaded.
    /// </summary>
    public bool AllowsOfflineDocuments(string? gameId = null) => HasDictionaryForGame(gameId);

    /// <summary>
    /// Gated by HasDictionaryForGame, then uses each index type's own lookup: first-match for a
    /// composite, normalised lookup for SQLite, plain lookup otherwise. Besides the translation and
    /// method, it reports the English entry that matched.
    /// </summary>
    public bool TryLookupDictionary(string sourceText, string gameId, out string translation, out string method, out string? matchedEn)
    {
        translation = string.Empty;
        method = string.Empty;
        matchedEn = null;

        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return false;
        }

        if (!HasDictionaryForGame(gameId))
        {
            return false;
        }

        string resolvedGameId = ResolveGameContext(gameId, null).GameId;
        var index = localDictionary;
        DictionaryLookupResult result;
        if (index is CompositeDictionary composite)
        {
            result = composite.LookupFirstMatch(sourceText, resolvedGameId);
        }
        else if (index is SqliteDictionary sqlite)
        {
            result = sqlite.LookupNormalized(sourceText);
        }
        else if (index != null)
        {
            result = index.Lookup(sourceText);
        }
        else
        {
            result = DictionaryLookupResult.MissResult(NoDictionaryReason);
        }

        if (result.Status != DictionaryLookupStatus.Found || string.IsNullOrWhiteSpace(result.Translation))
        {
            return false;
        }

        translation = result.Translation;
        method = result.Method;
        matchedEn = result.MatchedEn;
        return true;
    }

    /// <summary>
    /// Dialogue lookup with the variant-aware calls: a composite retries through its SQLite index,
    /// and a SQLite dictionary tries text variants.
    /// </summary>
    private DictionaryLookupResult LookupDialogueDictionary(string sourceText, string preferredGameId)
    {
        if (localDictionary == null)
        {
            return DictionaryLookupResult.MissResult(NoDictionaryReason);
        }

        if (localDictionary is CompositeDictionary composite)
        {
            return composite.LookupWithSqliteRetry(sourceText, preferredGameId);
        }

        if (localDictionary is SqliteDictionary sqlite)
        {
            return sqlite.LookupWithVariants(sourceText);
        }

        return localDictionary.Lookup(sourceText);
    }

    /// <summary>
    /// For a composite it searches across all games while preferring the given one; the hit's
    /// SourceGameId records which game answered.
    /// </summary>
    private DictionaryLookupResult LookupDictionary(string sourceText, string preferredGameId)
    {
        if (localDictionary == null)
        {
            return DictionaryLookupResult.MissResult(NoDictionaryReason);
        }

        if (localDictionary is CompositeDictionary composite)
        {
            return composite.LookupAll(sourceText, preferredGameId);
        }

        return localDictionary.Lookup(sourceText);
    }

    /// <summary>
    /// Returns the game id, title and id-source label. An id that is still an ignored title after
    /// ResolveEffectiveGameId is replaced by the active context's real id. The title comes from the
    /// active context, else the catalog.
    /// </summary>
    private (string GameId, string? Title, string Source) ResolveGameContext(string? gameId, string? sourceGameId)
    {
        string resolvedGameId = ResolveEffectiveGameId(gameId, sourceGameId);
        (string GameId, string? Title, string? Source) active = ActiveGameContextResolver?.Invoke() ?? (DefaultScopeKey, null, DefaultScopeKey);
        bool dictionaryBound;
        // The label is "dictionary" unless sourceGameId is an ignored title and the loaded
        // dictionary is not bound to a real game; in that case it falls back to the active
        // context's source, then "user_confirmed" for a real id, then "default".
        if (KnownGameCatalog.IsIgnoredTitle(sourceGameId))
        {
            if (localDictionary is CompositeDictionary composite && !KnownGameCatalog.IsIgnoredTitle(composite.PrimarySqliteGameId))
            {
                dictionaryBound = true;
            }
            else
            {
                dictionaryBound = localDictionary is SqliteDictionary sqlite && !KnownGameCatalog.IsIgnoredTitle(sqlite.GameId);
            }
        }
        else
        {
            dictionaryBound = true;
        }

        if (KnownGameCatalog.IsIgnoredTitle(resolvedGameId) && !KnownGameCatalog.IsIgnoredTitle(active.GameId))
        {
            resolvedGameId = active.GameId.Trim();
        }

        string? title = !string.IsNullOrWhiteSpace(active.Title) ? active.Title : KnownGameCatalog.ResolveTitle(resolvedGameId);
        string source = dictionaryBound
            ? DictionaryLabel
            : !string.IsNullOrWhiteSpace(active.Source)
                ? active.Source
                : !KnownGameCatalog.IsIgnoredTitle(resolvedGameId) ? UserConfirmedSource : DefaultScopeKey;
        return (resolvedGameId, title, source);
    }

    /// <summary>
    /// Only these seven labels count as strong enough to attribute harvested lines to a game; any
    /// other value, null included, is not.
    /// </summary>
    private static bool IsStrongIdSource(string? idSource) =>
        idSource is DictionaryLabel
            or CatalogMatchSource
            or UserConfirmedSource
            or ProcessTitleSource
            or ContentIdSource
            or KnownGameSource
            or VisibleTitleIdSource;

    /// <summary>
    /// No-op unless harvesting is enabled and memory exists. For an ignored-title game, the line is
    /// buffered with the previous line's English source. For a strongly identified game, the buffer
    /// is flushed to that game and the line is saved. A real game with a weak source records
    /// nothing.
    /// </summary>
    private void RecordCommunitySourceTranslation(string gameId, string? effectiveGameTitle, string idSource, string sourceText, IReadOnlyList<ConversationTurn> priorHistory)
    {
        if (!EnableCommunitySourceHarvesting || providerMemory == null)
        {
            return;
        }

        var captured = now();
        string? prevEn = priorHistory.Count > 0 ? priorHistory[priorHistory.Count - 1].SourceEn : null;
        if (KnownGameCatalog.IsIgnoredTitle(gameId))
        {
            lock (conversationLock)
            {
                // Entries are enqueued in capture order, so pruning from the front stops at the
                // first entry young enough to keep; the second loop then trims to 11 so the new
                // entry makes 12.
                while (unattributedSources.Count > 0
                    && captured - unattributedSources.Peek().CapturedUtc > UnattributedMaxAge)
                {
                    unattributedSources.Dequeue();
                }
                while (unattributedSources.Count >= UnattributedMaxCount)
                {
                    unattributedSources.Dequeue();
                }

                unattributedSources.Enqueue(new UnattributedSourceMiss(sourceText, prevEn, captured));
            }
            return;
        }

        if (!IsStrongIdSource(idSource))
        {
            return;
        }

        FlushUnattributedSources(gameId, effectiveGameTitle, idSource);
        providerMemory.SaveCorrection(gameId, sourceText, effectiveGameTitle, idSource, prevEn, captured);
    }

    /// <summary>
    /// Drains the whole buffer under the lock, drops entries older than five minutes and saves the
    /// rest outside the lock. Returns how many saves the store reported as successful. Expired
    /// entries are discarded even though they are not saved.
    /// </summary>
    public int FlushUnattributedSources(string gameId, string? gameTitle = null, string idSource = "user_confirmed")
    {
        if (!EnableCommunitySourceHarvesting || providerMemory == null || KnownGameCatalog.IsIgnoredTitle(gameId) || !IsStrongIdSource(idSource))
        {
            return 0;
        }

        List<UnattributedSourceMiss> pending;
        var now0 = now();
        lock (conversationLock)
        {
            if (unattributedSources.Count == 0)
            {
                return 0;
            }

            pending = new List<UnattributedSourceMiss>(unattributedSources.Count);
            while (unattributedSources.Count > 0)
            {
                var miss = unattributedSources.Dequeue();
                if (now0 - miss.CapturedUtc <= UnattributedMaxAge)
                {
                    pending.Add(miss);
                }
            }
        }

        int confirmedCount = 0;
        foreach (var miss in pending)
        {
            if (providerMemory.SaveCorrection(gameId, miss.SourceText, gameTitle, idSource, miss.PrevSource, miss.CapturedUtc))
            {
                confirmedCount++;
            }
        }
        return confirmedCount;
    }

    /// <summary>
    /// With a weak id source, the old game's rows are queued back and the store migrates the game
    /// id; the count returned is only the migration's second value. With a strong source, buffered
    /// lines are flushed, pending rows are saved with speaker prefixes (for example "Guard: Halt"),
    /// and the migration runs; the saved rows add to the first count.
    /// </summary>
    public (int ConfirmedCount, int ProviderTranslationCount) MoveCommunityGame(string? oldGameId, string gameId, string? newGameTitle, string? idSource, DateTimeOffset after)
    {
        if (providerMemory == null || KnownGameCatalog.IsIgnoredTitle(gameId))
        {
            return (0, 0);
        }

        if (!IsStrongIdSource(idSource))
        {
            if (!string.IsNullOrWhiteSpace(oldGameId) && !KnownGameCatalog.IsIgnoredTitle(oldGameId))
            {
                EnqueueCommunityRows(oldGameId, after);
            }

            int moved = providerMemory.MigrateGameId(oldGameId, gameId, newGameTitle, idSource, after).Item2;
            return (0, moved);
        }

        // Non-null here, because the strong-source check rejects null.
        FlushUnattributedSources(gameId, newGameTitle, idSource!);

        List<CommunitySourceQueueRow>? pending = null;
        lock (conversationLock)
        {
            if (pendingCommunityAdditions.Count > 0)
            {
                // The pending rows are copied and cleared under the lock, and then saved outside
                // it.
                pending = new List<CommunitySourceQueueRow>(pendingCommunityAdditions);
                pendingCommunityAdditions.Clear();
            }
        }

        int confirmedCount = 0;
        if (pending != null)
        {
            foreach (var row in pending)
            {
                var effectiveSource = !string.IsNullOrWhiteSpace(row.Speaker)
                    ? $"{row.Speaker}{SpeakerSeparator}{row.SourceText}"
                    : row.SourceText;
                var prevEn = !string.IsNullOrWhiteSpace(row.PrevSource)
                    ? (!string.IsNullOrWhiteSpace(row.PrevSpeaker)
                        ? $"{row.PrevSpeaker}{SpeakerSeparator}{row.PrevSource}"
                        : row.PrevSource)
                    : null;

                if (providerMemory.SaveCorrection(gameId, effectiveSource, newGameTitle, idSource, prevEn, row.CapturedUtc))
                {
                    confirmedCount++;
                }
            }
        }

        var (migratedCount, providerTranslationCount) = providerMemory.MigrateGameId(oldGameId, gameId, newGameTitle, idSource, after);
        return (migratedCount + confirmedCount, providerTranslationCount);
    }

    /// <summary>
    /// Takes rows from the store for the game captured after the given time and appends them to the
    /// pending list, keeping only the newest 2000; for example, 1990 pending plus 30 new leaves
    /// 2000 after the first 20 are removed. Returns the number of rows taken, including any
    /// trimmed.
    /// </summary>
    public int EnqueueCommunityRows(string gameId, DateTimeOffset after)
    {
        if (providerMemory == null || KnownGameCatalog.IsIgnoredTitle(gameId))
        {
            return 0;
        }

        var rows = providerMemory.DequeueSourceRows(gameId, after);
        if (rows.Count == 0)
        {
            return 0;
        }

        lock (conversationLock)
        {
            pendingCommunityAdditions.AddRange(rows);
            if (pendingCommunityAdditions.Count > MaxPendingCommunityRows)
            {
                pendingCommunityAdditions.RemoveRange(0, pendingCommunityAdditions.Count - MaxPendingCommunityRows);
            }
        }
        return rows.Count;
    }

    /// <summary>
    /// Clears the remembered game, the pronoun session identity and both community queues, and
    /// resets the pronoun tracker. Conversation history, provider backoffs and key cooldowns are
    /// not touched.
    /// </summary>
    public void ResetState()
    {
        lock (conversationLock)
        {
            activeGameId = null;
            lastGameIdUtc = DateTimeOffset.MinValue;
            pronounSessionGameId = DefaultScopeKey;
            unattributedSources.Clear();
            pendingCommunityAdditions.Clear();
        }
        sessionPronouns.Reset();
    }

    /// <summary>
    /// The session key is the lower-cased game id, or "default" for ignored titles; a change of key
    /// resets the tracker before this line is resolved. The tracker gets the last history turn,
    /// plus a game-profile signal when one of at least 0.65 confidence exists. A re-probe result
    /// opens the tracker's provisional window.
    /// </summary>
    private PronounResolution ResolveSessionPronouns(
        string effectiveGameId,
        string? gameTitle,
        string? styleInstruction,
        string sourceText,
        string? promptHint,
        IReadOnlyList<ConversationTurn>? history)
    {
        string sessionKey = KnownGameCatalog.IsIgnoredTitle(effectiveGameId) ? DefaultScopeKey : effectiveGameId.Trim().ToLowerInvariant();
        lock (conversationLock)
        {
            if (!string.Equals(pronounSessionGameId, sessionKey, StringComparison.OrdinalIgnoreCase))
            {
                pronounSessionGameId = sessionKey;
                sessionPronouns.Reset();
            }
        }

        (string, string)[]? lastTurn = null;
        if (history != null && history.Count > 0)
        {
            var turn = history[history.Count - 1];
            lastTurn = new[] { (turn.SourceEn, turn.TargetVi) };
        }

        if (GameIdentifier != null)
        {
            var (profile, signal, confidence) = GameIdentifier.GetSessionProfile();
            if (profile != default && confidence >= 0.65)
            {
                sessionPronouns.RecordSignal(profile, signal, confidence);
            }
        }

        var resolution = sessionPronouns.ResolveTurn(effectiveGameId, gameTitle, styleInstruction, sourceText, promptHint, lastTurn);
        if (resolution.ReprobeTriggered)
        {
            GameIdentifier?.BeginProvisionalWindow();
        }

        return resolution;
    }

    /// <summary>
    /// Appends a turn and drops the oldest while the queue exceeds contextSize; with a size of 10,
    /// the eleventh turn removes the first.
    /// </summary>
    private void AppendHistory(string gameId, string sourceText, string vietnamese)
    {
        lock (conversationLock)
        {
            if (!conversationByGame.TryGetValue(gameId, out var turns))
            {
                turns = new Queue<ConversationTurn>(contextSize);
                conversationByGame[gameId] = turns;
            }

            turns.Enqueue(new ConversationTurn(sourceText, vietnamese));
            while (turns.Count > contextSize)
            {
                turns.Dequeue();
            }
        }
    }

    /// <summary>
    /// Order of choice: a real sourceGameId, which is also remembered; then the remembered id if
    /// set within 60 seconds, used for placeholder ids and, when a pronoun resolver exists, for ids
    /// without a loaded static guide; then, for placeholders only, the composite's primary game or
    /// the SQLite dictionary's game; finally the trimmed id. For example, "unknown" 30 s after
    /// "game-a" was remembered gives "game-a", and 90 s after gives the dictionary's game or
    /// "unknown".
    /// </summary>
    private string ResolveEffectiveGameId(string? gameId, string? sourceGameId)
    {
        DateTimeOffset current = now();
        if (!string.IsNullOrWhiteSpace(sourceGameId) && !sourceGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase))
        {
            lock (conversationLock)
            {
                activeGameId = sourceGameId.Trim();
                lastGameIdUtc = current;
            }
            return sourceGameId.Trim();
        }

        string normalized = string.IsNullOrWhiteSpace(gameId) ? DefaultScopeKey : gameId.Trim();
        bool isPlaceholder = normalized.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(UnknownGameId, StringComparison.OrdinalIgnoreCase);
        if (isPlaceholder || (pronounResolver != null && !pronounResolver.IsStaticGuideLoaded(normalized)))
        {
            string? remembered;
            DateTimeOffset rememberedAt;
            lock (conversationLock)
            {
                remembered = activeGameId;
                rememberedAt = lastGameIdUtc;
            }
            if (!string.IsNullOrWhiteSpace(remembered) && current - rememberedAt <= TimeSpan.FromSeconds(60))
            {
                return remembered;
            }
        }

        if (isPlaceholder && localDictionary is CompositeDictionary composite)
        {
            string primaryGameId = composite.PrimarySqliteGameId;
            if (!string.IsNullOrWhiteSpace(primaryGameId) && !primaryGameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase))
            {
                return primaryGameId;
            }
        }

        if (isPlaceholder
            && localDictionary is SqliteDictionary sqlite
            && !string.IsNullOrWhiteSpace(sqlite.GameId)
            && !sqlite.GameId.Equals(DefaultScopeKey, StringComparison.OrdinalIgnoreCase))
        {
            return sqlite.GameId;
        }

        return normalized;
    }

    /// <summary>
    /// Lets the pronoun resolver learn from a line under the resolved game id; without a resolver,
    /// or for a blank line, it does nothing.
    /// </summary>
    public void RecordGameTitle(string? gameId, string line)
    {
        if (pronounResolver == null || string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        string resolvedGameId = ResolveGameContext(gameId, null).GameId;
        pronounResolver.LearnLine(resolvedGameId, line);
    }

    /// <summary>
    /// Public entry to the same single-prompt path that is handed to the pronoun resolver.
    /// </summary>
    public Task<string?> TranslateSingleAsync(string instructions, string text, CancellationToken cancellationToken = default)
    {
        return TranslateSingleCoreAsync(instructions, text, cancellationToken);
    }

    /// <summary>
    /// Waits up to 15 × 100 ms for in-flight line translations and returns null if cancelled during
    /// that wait. It then takes the semaphore and tries providers in GetOrderedProviders order,
    /// skipping the mock, and returns the first non-blank output. It returns null when nothing
    /// answers; a failure is logged only if some provider was actually tried.
    /// </summary>
    private async Task<string?> TranslateSingleCoreAsync(string instructions, string text, CancellationToken cancellationToken)
    {
        for (int waits = 0; Volatile.Read(ref translationInProgress) > 0 && waits < 15 && !cancellationToken.IsCancellationRequested; waits++)
        {
            try
            {
                await Task.Delay(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        // Set only after WaitAsync succeeds, so a cancelled wait never releases a semaphore slot
        // it does not hold.
        bool entered = false;
        try
        {
            await providerOrchestrationLock.WaitAsync(cancellationToken);
            entered = true;
            var providers = GetOrderedProviders();
            string? lastFailure = null;
            bool attempted = false;
            foreach (var provider in providers)
            {
                if (provider.ProviderId.Equals(MockProviderId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!provider.RequiresApiKey)
                {
                    if (providerBackoffUntil.TryGetValue(provider.ProviderId, out var backoffUntil) && now() < backoffUntil)
                    {
                        continue;
                    }

                    // This path uses the last model of a keyless provider's chain with a 9-second
                    // limit; failures back the provider off for 60 seconds.
                    string model = provider.DefaultModelChain.LastOrDefault() ?? DefaultScopeKey;
                    attempted = true;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(TimeSpan.FromSeconds(9));
                        string output = await provider.TranslateRawAsync(instructions, text, string.Empty, model, cts.Token);
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            return output;
                        }
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        lastFailure = $"{provider.ProviderId}/{model}{SpeakerSeparator}{CompactErrorMessage(SecretRedactor.RedactSecrets(ex.Message))}";
                        providerBackoffUntil[provider.ProviderId] = now().AddSeconds(60);
                    }

                    continue;
                }

                int keyCount = keyLedger.GetKeyCount(provider.ProviderId);
                if (keyCount <= 0)
                {
                    continue;
                }

                // Whether this is the first configured provider is passed to the ledger's ordered
                // lease call.
                bool isPrimary = aiProviders.Count > 0 && ReferenceEquals(provider, aiProviders[0]);
                int attempts = 0;
                int timeouts = 0;
                // Budget is keys × max(2, models + 1), clamped to 4..18. For example, 1 key and 1
                // model give 2, raised to 4; 5 keys and 3 models give 20, cut to 18. Two timeouts
                // end this provider's turn early.
                int maxAttempts = Math.Clamp(keyCount * Math.Max(2, provider.DefaultModelChain.Count + 1), 4, 18);
                while (attempts < maxAttempts
                       && timeouts < 2
                       && keyLedger.TryAcquireLeaseWithOrdering(provider.ProviderId, provider.DefaultModelChain, out var lease, now(), isPrimary)
                       && lease != null)
                {
                    attempts++;
                    attempted = true;
                    try
                    {
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(TimeSpan.FromSeconds(6));
                        string output = await provider.TranslateRawAsync(instructions, text, lease.ApiKey, lease.Model, cts.Token);
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            keyLedger.RecordFailure(provider.ProviderId, lease.ApiKey, lease.Model, now());
                            return output;
                        }

                        // A blank reply cools the key for 15 seconds, and timeouts cool it for 25.
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(15), false, now(), false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        timeouts++;
                        lastFailure = $"{provider.ProviderId}/{lease.Model} timed out";
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(25), false, now(), false);
                    }
                    catch (ProviderRequestException ex) when (ex.IsRateLimited)
                    {
                        lastFailure = $"{provider.ProviderId}/{lease.Model} rate limited";
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, ex.RetryAfter, false, now(), RetryAwareKeyRotator.IsSupportedModel(ex.Message));
                    }
                    catch (ProviderRequestException ex) when (ex.IsAuthOrPermissionError)
                    {
                        lastFailure = $"{provider.ProviderId} HTTP {(int)ex.StatusCode}";
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, RetryAwareKeyRotator.ExtendedCooldown, true, now(), false);
                    }
                    catch (ProviderRequestException ex) when (ex.IsTransientServerOverload)
                    {
                        lastFailure = $"{provider.ProviderId}/{lease.Model} HTTP {(int)ex.StatusCode} overloaded";
                        TimeSpan delay = ex.RetryAfter is { TotalSeconds: > 0 } retryAfter ? retryAfter : RetryAwareKeyRotator.FallbackCooldown;
                        keyLedger.BlockKeyUntil(provider.ProviderId, lease.Model, delay, now());
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        lastFailure = $"{provider.ProviderId}/{lease.Model}{SpeakerSeparator}{CompactErrorMessage(SecretRedactor.RedactSecrets(ex.Message))}";
                        keyLedger.ApplyCooldown(provider.ProviderId, lease.ApiKey, lease.Model, TimeSpan.FromSeconds(30), false, now(), false);
                    }
                }
            }

            if (attempted && !string.IsNullOrWhiteSpace(lastFailure))
            {
                OnDiagnosticLog?.Invoke($"Single translation failed on every provider (last: {lastFailure}).");
            }

            return null;
        }
        finally
        {
            if (entered)
            {
                providerOrchestrationLock.Release();
            }
        }
    }

    /// <summary>
    /// Drops the mock and returns the rest in preferred order. A named preference from the pronoun
    /// resolver goes first; otherwise providers with keys are ordered as below. Keyless and
    /// keyless-by-count providers follow in their configured order.
    /// </summary>
    private IReadOnlyList<ITranslationProvider> GetOrderedProviders()
    {
        string preferred = (pronounResolver?.SidecarProviderPreference ?? AutoProviderPreference).Trim().ToLowerInvariant();
        var candidates = aiProviders
            .Where(p => !p.ProviderId.Equals(MockProviderId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count <= 1)
        {
            return candidates;
        }

        if (!string.IsNullOrEmpty(preferred) && preferred != AutoProviderPreference)
        {
            var match = candidates.FirstOrDefault(p => p.ProviderId.Equals(preferred, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                var preferredFirst = new List<ITranslationProvider>(candidates.Count) { match };
                preferredFirst.AddRange(candidates.Where(p => !ReferenceEquals(p, match)));
                return preferredFirst;
            }
        }

        var keyed = candidates
            .Where(p => p.RequiresApiKey && keyLedger.GetKeyCount(p.ProviderId) > 0)
            .ToList();
        if (keyed.Count >= 2)
        {
            var ordered = new List<ITranslationProvider>(candidates.Count);
            bool primaryKeyedFirst = aiProviders.Count > 0
                && aiProviders[0].RequiresApiKey
                && ReferenceEquals(aiProviders[0], keyed[0]);
            // When the first keyed provider is not the first configured provider, keyed providers
            // are sorted by key count, most first; the sort is stable, so ties keep the configured
            // order.
            if (!primaryKeyedFirst)
            {
                ordered.AddRange(keyed.OrderByDescending(p => keyLedger.GetKeyCount(p.ProviderId)));
            }
            else
            {
                int firstKeys = keyLedger.GetKeyCount(keyed[0].ProviderId);
                int secondKeys = keyLedger.GetKeyCount(keyed[1].ProviderId);
                // For example, a primary with 2 or more models and 6 keys against a second with 2
                // keys stays first, since 6 ≥ 2 × 3; with 5 keys it moves behind the other keyed
                // providers.
                if (keyed[0].DefaultModelChain.Count >= 2 && firstKeys >= secondKeys * 3)
                {
                    ordered.AddRange(keyed);
                }
                else
                {
                    ordered.AddRange(keyed.Skip(1));
                    ordered.Add(keyed[0]);
                }
            }

            foreach (var provider in candidates)
            {
                if (!ordered.Contains(provider))
                {
                    ordered.Add(provider);
                }
            }
            return ordered;
        }

        if (keyed.Count == 1)
        {
            // With exactly one keyed provider, it goes first, followed by every other candidate in
            // configured order.
            var single = new List<ITranslationProvider>(candidates.Count) { keyed[0] };
            foreach (var provider in candidates)
            {
                if (!single.Contains(provider))
                {
                    single.Add(provider);
                }
            }
            return single;
        }

        return candidates;
    }

    /// <summary>
    /// Passes the response headers to the ledger so it can update limits for this key and model.
    /// </summary>
    private void OnProviderResponse(string providerId, string apiKey, string model, HttpResponseHeaders headers)
    {
        keyLedger.ApplyRateLimitHeaders(providerId, apiKey, model, headers, now());
    }

    /// <summary>
    /// Line captured while no game was identified, with the previous line's English source and
    /// capture time; FlushUnattributedSources saves it under a game once one is known.
    /// </summary>
    private sealed record UnattributedSourceMiss(
        string SourceText,
        string? PrevSource,
        DateTimeOffset CapturedUtc);
}
