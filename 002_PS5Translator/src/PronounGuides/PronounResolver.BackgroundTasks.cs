/*
 * Classifies a named entity in the background and records the result in the per-game pronoun
 * guide. It also lets callers wait for the queued background tasks. ClassifyEntityAsync builds a
 * prompt from the game title, the entity name and up to six recent lines, then sends it through an
 * InferenceRunner with a 15-second token. It parses the reply and, under syncLock, updates the
 * game's document, scene state and retry times. The document is cloned while still locked, and the
 * clone is then cached and the handlers are raised outside the lock. The finally block always
 * clears the entity's key from dirtyIds, even on early return or failure.
 */
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using Support;
using System.Text;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// The caller treats a null or whitespace reply the same as an unparseable one.
    /// </summary>
    public delegate Task<string?> InferenceRunner(string systemPrompt, string userMessage, CancellationToken ct);

    /// <summary>
    /// Ждёт завершения фоновых задач (с необязательным тайм-аутом).
    /// </summary>
    public async Task WaitForPendingTasksAsync(TimeSpan? timeout)
    {
        // C# does not allow await inside a lock statement, so the task list is copied under the
        // lock and awaited afterwards. Completed tasks are pruned during the copy so the list does
        // not grow.
        Task[] pending;
        lock (syncLock) {
            pendingTasks.RemoveAll(task => task.IsCompleted);
            pending = pendingTasks.ToArray();
        }

        if (pending.Length == 0)
            return;

        var all = Task.WhenAll(pending);
        // With a timeout, WhenAny returns once the delay ends without cancelling the tasks, and it
        // does not rethrow their exceptions. Without a timeout, awaiting WhenAll rethrows a fault
        // from any task.
        if (timeout.HasValue)
            await Task.WhenAny(all, Task.Delay(timeout.Value));
        else
            await all;
    }

    /// <summary>
    /// Определяет через модель природу сущности (животное, человек, не персонаж) и обновляет справочник игры.
    /// </summary>
    private async Task ClassifyEntityAsync(string entityName, string gameId, string? gameTitle, List<RecentLine> lines, InferenceRunner runner)
    {
        // This one key indexes lastLoadTimes, excludedNamePairs and dirtyIds for the game and
        // entity pair.
        var key = string.Concat(gameId, HashHelper.LookupString(424, 8504, 1, -139237547), entityName);

        // The inner catch sets a 25-second retry time. The outer finally runs on every path,
        // including the early return below.
        try {
            try {
                var prompt = new StringBuilder();
                // A non-empty title found here also counts as confirmation in the animal branch.
                var title = !string.IsNullOrWhiteSpace(gameTitle) ? gameTitle : KnownGameCatalog.ResolveTitle(gameId);
                if (!string.IsNullOrWhiteSpace(title))
                    prompt.AppendLine($"{HashHelper.LookupString(2911, 76693, 12, -12243705)}{title}");

                prompt.AppendLine($"{HashHelper.LookupString(3144, 80307, 20, -1057176705)}{entityName}");
                prompt.AppendLine(HashHelper.LookupString(2914, 76724, 24, -1518124319));

                foreach (var line in lines.TakeLast(6))
                    prompt.AppendLine($"{line.Speaker}{HashHelper.LookupString(553, 13129, 2, -2058544921)}{line.SourceEn}");

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                var response = await runner(EntityNatureSystemPrompt, prompt.ToString(), cts.Token);
                // A blank or unparseable reply writes nothing to the guide and only stores a time
                // 20 seconds ahead for this key.
                if (string.IsNullOrWhiteSpace(response) || !TryParseEntityNature(response, out var nature)) {
                    lock (syncLock)
                        lastLoadTimes[key] = clock() + TimeSpan.FromSeconds(20);
                    return;
                }

                PronounGuideDocument? updated = null;
                string? logMessage = null;

                // All changes to the document and the scene are made under one lock, and the clone
                // is taken before the lock is released.
                lock (syncLock) {
                    var now = clock();
                    if (!documentsByGameId.TryGetValue(gameId, out var document)) {
                        document = new PronounGuideDocument { GameId = gameId };
                        documentsByGameId[gameId] = document;
                    }

                    document.Characters.TryGetValue(entityName, out var existing);
                    // The count rises on each classification, so the first check gives 1 and the
                    // second gives 2.
                    var checkCount = (existing?.EntityCheckCount ?? 0) + 1;

                    var animalType = HashHelper.LookupString(3092, 79598, 6, -132246521);
                    var personType = HashHelper.LookupString(3109, 79788, 6, -88656271);

                    // An entity that appears as a speaker in the scene's recent lines (compared
                    // case-insensitively) is turned from animal into person.
                    if (sceneStates.TryGetValue(gameId, out var scene)
                        && scene.RecentLines.Any(line => string.Equals(line.Speaker, entityName, StringComparison.OrdinalIgnoreCase))
                        && nature.EntityType == animalType) {
                        nature = nature with { EntityType = personType };
                    }

                    if (nature.EntityType == animalType) {
                        // For example, a first check with no title and a non-matching confidence
                        // gives checkCount 1. That makes the entry unconfirmed, so it gets the
                        // provisional role and a 25-second retry.
                        var confirmed = string.Equals(nature.Confidence, HashHelper.LookupString(3145, 80327, 4, -411548055), StringComparison.OrdinalIgnoreCase)
                            || !string.IsNullOrWhiteSpace(title)
                            || checkCount >= 2;
                        var role = confirmed ? animalType : HashHelper.LookupString(3093, 79604, 16, -1245886603);
                        var gender = nature.Gender;
                        // Only the two recognised gender values are taken from the reply. Any
                        // other value keeps the previous profile's gender, or falls back to the
                        // default.
                        var knownGender = gender == HashHelper.LookupString(1291, 38895, 4, -34105443)
                            || gender == HashHelper.LookupString(1307, 38958, 6, -1219989539);

                        // The profile is replaced as a whole, and the tone is fixed rather than
                        // taken from the reply.
                        document.Characters[entityName] = new PronounCharacterProfile {
                            Gender = knownGender ? nature.Gender : existing?.Gender ?? HashHelper.LookupString(1536, 44851, 7, -1612515339),
                            Age = nature.Age,
                            DefaultTone = HashHelper.LookupString(2781, 72543, 8, -1602944937),
                            Role = role,
                            EntityCheckCount = checkCount,
                        };

                        if (sceneStates.TryGetValue(gameId, out var animalScene)) {
                            animalScene.LastSceneAnimalName = entityName;
                            animalScene.LastSceneAnimalUtc = now;
                        }

                        if (!confirmed)
                            lastLoadTimes[key] = now + TimeSpan.FromSeconds(25);

                        updated = CloneGuide(document);
                        logMessage = $"{HashHelper.LookupString(3146, 80331, 24, -700716313)}{entityName}{HashHelper.LookupString(3147, 80355, 26, -1155762855)}{NormalizeRole(role)}{HashHelper.LookupString(421, 8455, 2, -1482183951)}";
                    } else if (nature.EntityType == personType) {
                        // A gendered role is dropped, and a blank role is stored as null.
                        var role = nature.Role;
                        if (IsGenderedRole(role))
                            role = null;

                        document.Characters[entityName] = new PronounCharacterProfile {
                            Gender = nature.Gender,
                            Age = nature.Age,
                            DefaultTone = nature.DefaultTone,
                            Role = string.IsNullOrWhiteSpace(role) ? null : role,
                            EntityCheckCount = checkCount,
                        };

                        // Pet and last-animal markers that name this entity are cleared now that
                        // it is classified as a person.
                        if (sceneStates.TryGetValue(gameId, out var personScene)) {
                            if (string.Equals(personScene.ActivePetName, entityName, StringComparison.OrdinalIgnoreCase)) {
                                personScene.ActivePetSpeaker = null;
                                personScene.ActivePetName = null;
                            }
                            if (string.Equals(personScene.LastSceneAnimalName, entityName, StringComparison.OrdinalIgnoreCase))
                                personScene.LastSceneAnimalName = null;
                        }

                        updated = CloneGuide(document);
                        logMessage = $"{HashHelper.LookupString(3148, 80381, 35, -1054135531)}{entityName}{HashHelper.LookupString(3149, 80416, 19, -1577653825)}{BuildPronounKey(nature.Gender, nature.Age)}{HashHelper.LookupString(421, 8455, 2, -1482183951)}";
                    } else if (nature.EntityType == HashHelper.LookupString(3118, 79845, 13, -1557603005)) {
                        // A removal happens only when the existing profile has a gendered role. No
                        // log message is set here, so only the guide-updated handler fires.
                        excludedNamePairs.Add(key);
                        if (existing != null && IsGenderedRole(existing.Role)) {
                            document.Characters.Remove(entityName);
                            updated = CloneGuide(document);
                        }
                    } else {
                        // The profile is changed in place with no clone, so the cache is not
                        // refreshed. A 15-second retry time is stored.
                        if (existing != null)
                            existing.EntityCheckCount = checkCount;
                        lastLoadTimes[key] = now + TimeSpan.FromSeconds(15);
                    }
                }

                // Caching and the handlers run outside the lock.
                if (updated != null) {
                    CacheGuide(gameId, updated);
                    if (logMessage != null)
                        diagnosticLogHandler?.Invoke(logMessage);
                    guideUpdatedHandler?.Invoke(gameId);
                }
            } catch (Exception ex) {
                // Any exception, including a cancellation raised through the token, gets a
                // 25-second retry time.
                lock (syncLock)
                    lastLoadTimes[key] = clock() + TimeSpan.FromSeconds(25);
                diagnosticLogHandler?.Invoke(string.Concat(HashHelper.LookupString(3150, 80435, 32, -1285934301), entityName, HashHelper.LookupString(645, 19620, 3, -153071035), ex.Message));
            }
        } finally {
            lock (syncLock)
                dirtyIds.Remove(key);
        }
    }
}
