/*
 * Runs background inference that asks the runner for pronoun data and merges the answers into the
 * per-game learned guide. ExtractGuideAsync handles one speaker and listener pair seen in recent
 * lines, and LearnCastAsync fills in a whole cast for a game. Both mutate documentsByGameId under
 * syncLock, clone a snapshot, call CacheGuide on it outside the lock and raise
 * guideUpdatedHandler. An empty, unparsable, cancelled or failed inference stores a retry time in
 * lastSeenTimes or fileStamps. A finally block removes the request from dirtyKeys or activeIds
 * whatever the outcome.
 */
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Learns the forward and reverse pronoun context between speaker and listener. It stores only
    /// what the loaded guide in guideDocuments lacks, so a learned entry never shadows a character
    /// or pair that guide already defines.
    /// </summary>
    private async Task ExtractGuideAsync(
        string gameId,
        string speaker,
        string listener,
        List<RecentLine> lines,
        InferenceRunner runner,
        string text)
    {
        // The same key stamps the retry time in lastSeenTimes and is removed from dirtyKeys in the
        // finally block.
        var requestKey = BuildPairKey(gameId, speaker, listener);
        try
        {
            try
            {
                var prompt = BuildPromptContext(gameId, text, speaker, listener, lines);
                // If the runner honours this token, a call longer than 26 seconds ends in
                // OperationCanceledException, which the first catch turns into a retry time.
                using var inferenceCts = new CancellationTokenSource(TimeSpan.FromSeconds(26));
                var aiResponse = await runner(AiInferenceSystemPrompt, prompt, inferenceCts.Token);

                if (string.IsNullOrWhiteSpace(aiResponse) || !TryParsePronounContext(aiResponse, out var context))
                {
                    lock (syncLock)
                    {
                        // Stores a future time rather than the moment seen: with clock() at
                        // 12:00:00 and a 30 second reloadDelay, 12:00:30 is written.
                        lastSeenTimes[requestKey] = clock() + reloadDelay;
                    }

                    diagnosticLogHandler?.Invoke($"[Guide] Pair inference returned no usable result for {speaker}->{listener}; retry in {reloadDelay.TotalSeconds:F0}s.");
                    return;
                }

                // The resolved context replaces the parsed one, so everything below uses its
                // genders, ages and pairs.
                context = ResolvePronounContext(speaker, listener, lines, context);

                // If the loaded guide knows neither character but GameLookup maps the pair to a
                // game, the answer is filed under that game. Skipped when the id is "unknown" or
                // no guide is loaded for it.
                if (!string.Equals(gameId, "unknown", StringComparison.OrdinalIgnoreCase)
                    && guideDocuments.TryGetValue(gameId, out var loadedGuide)
                    && !loadedGuide.Characters.ContainsKey(speaker)
                    && !loadedGuide.Characters.ContainsKey(listener)
                    && GameLookup.TryResolveGameId(speaker, listener, out var matchedGameId))
                {
                    var normalizedGameId = NormalizeGameId(matchedGameId);
                    // Switches only to a different id that IsSameCharacter does not equate with
                    // the current one. LoadOrUpdateGuide then runs before the merge reads
                    // guideDocuments for the new id.
                    if (!string.Equals(gameId, normalizedGameId, StringComparison.OrdinalIgnoreCase)
                        && !GameLookup.IsSameCharacter(gameId, normalizedGameId))
                    {
                        gameId = normalizedGameId;
                        LoadOrUpdateGuide(gameId);
                    }
                }

                var updatedUtc = clock().UtcDateTime.ToString("O");
                PronounGuideDocument? snapshot = null;
                lock (syncLock)
                {
                    // existingGuide stays null when no guide is loaded for the game, and the null
                    // checks below then let every answer through.
                    guideDocuments.TryGetValue(gameId, out var existingGuide);
                    if (!documentsByGameId.TryGetValue(gameId, out var learnedGuide))
                    {
                        learnedGuide = new PronounGuideDocument { GameId = gameId };
                        documentsByGameId[gameId] = learnedGuide;
                    }

                    var genderLabel = context.SpeakerGender;
                    // Only the exact, case-sensitive labels "masculine" and "feminine" create a
                    // profile; null or any other label leaves the character out. A profile learned
                    // earlier is overwritten on each run. The speaker's default tone comes from
                    // the forward pair and the listener's from the reverse pair, falling back to
                    // "plain".
                    var hasSpeakerGender = genderLabel == "masculine" || genderLabel == "feminine";
                    if (hasSpeakerGender && (existingGuide == null || !existingGuide.Characters.ContainsKey(speaker)))
                    {
                        learnedGuide.Characters[speaker] = new PronounCharacterProfile
                        {
                            Gender = context.SpeakerGender,
                            Age = context.SpeakerAge,
                            DefaultTone = context.Forward?.Tone ?? "plain",
                        };
                    }

                    genderLabel = context.ListenerGender;
                    var hasListenerGender = genderLabel == "masculine" || genderLabel == "feminine";
                    if (hasListenerGender && (existingGuide == null || !existingGuide.Characters.ContainsKey(listener)))
                    {
                        learnedGuide.Characters[listener] = new PronounCharacterProfile
                        {
                            Gender = context.ListenerGender,
                            Age = context.ListenerAge,
                            DefaultTone = context.Reverse?.Tone ?? "plain",
                        };
                    }

                    // Pair keys are "from", separator, "to" (the separator ResolvePronounSet looks
                    // up with), so the forward and reverse answers land under opposite keys. Both
                    // get the same ISO 8601 round-trip timestamp.
                    var pairSeparator = Support.HashHelper.LookupString(2792, 72638, 2, -626296275);
                    if (context.Forward != null
                        && (existingGuide == null || !existingGuide.Pairs.ContainsKey(speaker + pairSeparator + listener)))
                    {
                        // The parsed Forward object itself is stamped and stored in the learned
                        // guide.
                        context.Forward.UpdatedUtc = updatedUtc;
                        learnedGuide.Pairs[speaker + pairSeparator + listener] = context.Forward;
                    }

                    if (context.Reverse != null
                        && (existingGuide == null || !existingGuide.Pairs.ContainsKey(listener + pairSeparator + speaker)))
                    {
                        context.Reverse.UpdatedUtc = updatedUtc;
                        learnedGuide.Pairs[listener + pairSeparator + speaker] = context.Reverse;
                    }

                    // The clone is taken while the lock is held, and CacheGuide gets that clone
                    // after the lock is released.
                    snapshot = CloneGuide(learnedGuide);
                }

                if (snapshot != null)
                {
                    CacheGuide(gameId, snapshot);
                }

                // With Self "A" and Other and Tone null, the summary reads "A/-, plain"; with no
                // forward answer it reads "none".
                var summary = context.Forward == null
                    ? "none"
                    : $"{context.Forward.Self ?? "-"}/{context.Forward.Other ?? "-"}, {context.Forward.Tone ?? "plain"}";

                diagnosticLogHandler?.Invoke($"[Guide] Pair guide learned for {gameId}: {speaker}->{listener}: {summary}.");
                guideUpdatedHandler?.Invoke(gameId);
            }
            catch (OperationCanceledException)
            {
                // A cancelled call is not logged as a failure, but it backs off for the same
                // reloadDelay.
                lock (syncLock)
                {
                    lastSeenTimes[requestKey] = clock() + reloadDelay;
                }

                diagnosticLogHandler?.Invoke($"[Guide] Pair inference timed out for {speaker}->{listener}; retry in {reloadDelay.TotalSeconds:F0}s.");
            }
            catch (Exception ex)
            {
                lock (syncLock)
                {
                    lastSeenTimes[requestKey] = clock() + reloadDelay;
                }

                diagnosticLogHandler?.Invoke($"[Guide] Pair inference failed for {speaker}->{listener}: {ex.Message}");
            }
        }
        finally
        {
            lock (syncLock)
            {
                // Runs after success, an early return and both catches alike.
                dirtyKeys.Remove(requestKey);
            }
        }
    }

    /// <summary>
    /// Asks for a game's whole cast and pair table. New entries are compared only with the learned
    /// guide, not guideDocuments, and an existing learned entry is never replaced.
    /// </summary>
    private async Task LearnCastAsync(string contextGameId, string gameId, InferenceRunner runner)
    {
        try
        {
            try
            {
                var prompt = $"Game context: {contextGameId}. Game id: {gameId}.";
                using var prewarmCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // A timeout is caught below like any other failure, so it also sets the backoff.
                var aiResponse = await runner(GameCastPreWarmSystemPrompt, prompt, prewarmCts.Token);

                // An empty or unparsable reply sets the retry time in fileStamps and returns
                // without a log message, unlike the exception path below.
                if (string.IsNullOrWhiteSpace(aiResponse) || !TryParseGuideDocument(gameId, aiResponse, out var parsedGuide))
                {
                    lock (syncLock)
                    {
                        fileStamps[gameId] = clock() + reloadDelay;
                    }

                    return;
                }

                var updatedUtc = clock().UtcDateTime.ToString("O");
                var addedCharacters = 0;
                var addedPairs = 0;
                PronounGuideDocument? snapshot = null;
                lock (syncLock)
                {
                    // gameId joins reservedNames on every parsed reply, even when nothing new is
                    // added.
                    reservedNames.Add(gameId);
                    if (!documentsByGameId.TryGetValue(gameId, out var learnedGuide))
                    {
                        learnedGuide = new PronounGuideDocument { GameId = gameId };
                        documentsByGameId[gameId] = learnedGuide;
                    }

                    foreach (var character in parsedGuide.Characters)
                    {
                        if (!learnedGuide.Characters.ContainsKey(character.Key))
                        {
                            learnedGuide.Characters[character.Key] = character.Value;
                            addedCharacters++;
                        }
                    }

                    // Pair keys are taken from the parsed guide as they stand, and only newly
                    // added pairs receive the timestamp.
                    foreach (var pair in parsedGuide.Pairs)
                    {
                        if (!learnedGuide.Pairs.ContainsKey(pair.Key))
                        {
                            pair.Value.UpdatedUtc = updatedUtc;
                            learnedGuide.Pairs[pair.Key] = pair.Value;
                            addedPairs++;
                        }
                    }

                    // If the reply holds, say, five characters and three pairs that are all
                    // already learned, nothing is cloned, cached, logged or announced.
                    if (addedCharacters > 0 || addedPairs > 0)
                    {
                        snapshot = CloneGuide(learnedGuide);
                    }
                }

                if (snapshot != null)
                {
                    CacheGuide(gameId, snapshot);
                    diagnosticLogHandler?.Invoke($"[Guide] Cast pre-warm for {contextGameId}: {addedCharacters} characters, {addedPairs} pairs added.");
                    guideUpdatedHandler?.Invoke(gameId);
                }
            }
            catch (Exception ex)
            {
                // This catch also takes the timeout from the 20 second token, so a timeout sets
                // the same retry time as any other failure.
                lock (syncLock)
                {
                    fileStamps[gameId] = clock() + reloadDelay;
                }

                diagnosticLogHandler?.Invoke("[Guide] Cast pre-warm failed for " + contextGameId + ": " + ex.Message);
            }
        }
        finally
        {
            lock (syncLock)
            {
                // Removes the game from activeIds on every outcome.
                activeIds.Remove(gameId);
            }
        }
    }
}
