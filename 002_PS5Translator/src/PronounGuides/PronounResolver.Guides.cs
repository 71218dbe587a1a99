/*
 * Builds per-game pronoun guide snapshots and picks the pronoun rule for a speaker and listener.
 * GetGuideSnapshot merges three sources under syncLock: the working guides in guideDocuments, the
 * compiled guides in compiledGuides, and the override documents in documentsByGameId. Working
 * entries always win over override entries. SaveGuide, RemoveGuide and ResetGuide change guide
 * files on disk and the shared dictionaries and sets that the snapshot reads. ResolvePronounSet
 * checks pair rules first, then falls back to character tones, the era check in TryResolveEra, and
 * the branches of BuildEraResult. Every public method normalizes the game id before touching any
 * state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Each read calls LexiconCache.GetWordSet with a fixed index, so these properties hold no
    /// state of their own in this class.
    /// </summary>
    private static HashSet<string> DeferentialTitleTokens => LexiconCache.GetWordSet(66);

    private static HashSet<string> UnmistakableMaleTitlePrefixes => LexiconCache.GetWordSet(67);

    private static HashSet<string> NonCharacterIntroStopWords => LexiconCache.GetWordSet(68);

    /// <summary>
    /// TryResolveEra tests each entry as a case-insensitive substring of the game id, and any hit
    /// turns era resolution off.
    /// </summary>
    private static HashSet<string> JrpgArchaicExcludeSlugs => LexiconCache.GetWordSet(69);

    public GameGuide GetGuideSnapshot(string gameId)
    {
        var normalizedGameId = NormalizeGameId(gameId);
        // Loading happens before the lock is taken, so the reads below see the guide as it stands
        // after this refresh.
        LoadOrUpdateGuide(normalizedGameId);
        var hasGuide = false;
        var isCustomGame = false;
        CharacterInfo[] characterRows;
        SpeechPairContext[] pairRows;

        lock (syncLock)
        {
            // hasGuide reflects only the compiled guide. A game with only a working or override
            // document still reports no guide.
            compiledGuides.TryGetValue(normalizedGameId, out var durableDocument);
            hasGuide = durableDocument != null;
            isCustomGame = customGames.Contains(normalizedGameId);

            var characterMap = new Dictionary<string, CharacterInfo>(StringComparer.OrdinalIgnoreCase);
            var pairMap = new Dictionary<string, SpeechPairContext>(StringComparer.OrdinalIgnoreCase);
            if (guideDocuments.TryGetValue(normalizedGameId, out var workingDocument))
            {
                foreach (var entry in workingDocument.Characters)
                {
                    // Rows start with the origin used for compiled content. They switch to the
                    // other origin when there is no compiled guide, or when a custom game's row
                    // differs from its compiled counterpart.
                    var origin = HashHelper.LookupString(2809, 73184, 6, -2099254213);
                    if (!hasGuide)
                    {
                        origin = HashHelper.LookupString(748, 22511, 4, -1733976893);
                    }
                    else if (isCustomGame)
                    {
                        // Null fields get the same defaults used to build the row, so null against
                        // "unknown" counts as unchanged. A key missing from the compiled guide
                        // counts as changed. Voice ids compare case-insensitively, with null
                        // treated as empty.
                        var unchanged = durableDocument!.Characters.TryGetValue(entry.Key, out var durableProfile)
                            && string.Equals(durableProfile.Gender ?? "unknown", entry.Value.Gender ?? "unknown", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(durableProfile.Age ?? "unknown", entry.Value.Age ?? "unknown", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(durableProfile.DefaultTone ?? "neutral", entry.Value.DefaultTone ?? "neutral", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(durableProfile.VoiceId ?? string.Empty, entry.Value.VoiceId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                        origin = unchanged
                            ? HashHelper.LookupString(2809, 73184, 6, -2099254213)
                            : HashHelper.LookupString(748, 22511, 4, -1733976893);
                    }

                    // Aliases go into a new list, so adding to or removing from the snapshot's
                    // list leaves the working document's list alone.
                    characterMap[entry.Key] = new CharacterInfo(
                        entry.Key,
                        entry.Value.Gender ?? "unknown",
                        entry.Value.Age ?? "unknown",
                        entry.Value.DefaultTone ?? "neutral",
                        entry.Value.Role,
                        entry.Value.Aliases == null ? new List<string>() : new List<string>(entry.Value.Aliases),
                        origin,
                        entry.Value.VoiceId);
                }

                foreach (var entry in workingDocument.Pairs)
                {
                    // Pair keys that TrySplitPair rejects are dropped from the snapshot entirely,
                    // not shown with blank names.
                    if (!TrySplitPair(entry.Key, out var speaker, out var listener))
                    {
                        continue;
                    }

                    var origin = HashHelper.LookupString(2809, 73184, 6, -2099254213);
                    if (!hasGuide)
                    {
                        origin = HashHelper.LookupString(748, 22511, 4, -1733976893);
                    }
                    else if (isCustomGame)
                    {
                        // Pronouns compare trimmed and case-insensitively, and tones compare after
                        // ResolveTone. A pair whose raw Tone strings differ but resolve to the
                        // same tone still counts as unchanged.
                        var unchanged = durableDocument!.Pairs.TryGetValue(entry.Key, out var durableRule)
                            && string.Equals((durableRule.Self ?? string.Empty).Trim(), (entry.Value.Self ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                            && string.Equals((durableRule.Other ?? string.Empty).Trim(), (entry.Value.Other ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                            && string.Equals((durableRule.ResolveSelfPlural() ?? string.Empty).Trim(), (entry.Value.ResolveSelfPlural() ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                            && durableRule.ResolveTone() == entry.Value.ResolveTone();
                        origin = unchanged
                            ? HashHelper.LookupString(2809, 73184, 6, -2099254213)
                            : HashHelper.LookupString(748, 22511, 4, -1733976893);
                    }

                    // The row keeps the raw Tone string with a "neutral" default rather than the
                    // resolved tone used in the comparison above.
                    pairMap[entry.Key] = new SpeechPairContext(
                        speaker,
                        listener,
                        entry.Value.Self,
                        entry.Value.Other,
                        entry.Value.ResolveSelfPlural(),
                        entry.Value.Tone ?? "neutral",
                        origin);
                }
            }

            // Override entries only fill gaps. A key already taken by a working entry is skipped,
            // and override characters whose Role equals one looked-up role are never added.
            if (documentsByGameId.TryGetValue(normalizedGameId, out var overrideDocument))
            {
                foreach (var entry in overrideDocument.Characters)
                {
                    if (!characterMap.ContainsKey(entry.Key) &&
                        !string.Equals(entry.Value.Role, HashHelper.LookupString(2810, 73190, 15, -1065022019), StringComparison.OrdinalIgnoreCase))
                    {
                        characterMap[entry.Key] = new CharacterInfo(
                            entry.Key,
                            entry.Value.Gender ?? "unknown",
                            entry.Value.Age ?? "unknown",
                            entry.Value.DefaultTone ?? "neutral",
                            entry.Value.Role,
                            entry.Value.Aliases == null ? new List<string>() : new List<string>(entry.Value.Aliases),
                            HashHelper.LookupString(2811, 73205, 7, -978956877),
                            entry.Value.VoiceId);
                    }
                }

                foreach (var entry in overrideDocument.Pairs)
                {
                    // The containment check runs first, so TrySplitPair only runs for keys the
                    // working guide lacks.
                    if (!pairMap.ContainsKey(entry.Key) &&
                        TrySplitPair(entry.Key, out var speaker, out var listener))
                    {
                        pairMap[entry.Key] = new SpeechPairContext(
                            speaker,
                            listener,
                            entry.Value.Self,
                            entry.Value.Other,
                            entry.Value.ResolveSelfPlural(),
                            entry.Value.Tone ?? "neutral",
                            HashHelper.LookupString(2811, 73205, 7, -978956877));
                    }
                }
            }

            // Sorting is case-insensitive: characters by name, pairs by speaker then listener.
            // Callers such as GetCharacterNames get a stable order.
            characterRows = characterMap.Values
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            pairRows = pairMap.Values
                .OrderBy(row => row.Speaker, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Listener, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // Rows are copied into arrays while the lock is held, so the returned snapshot does not
        // change with later edits to the dictionaries.
        return new GameGuide(normalizedGameId, hasGuide, isCustomGame, characterRows, pairRows);
    }

    /// <summary>
    /// Builds a full snapshot, so the names include override-only characters and come in the
    /// snapshot's case-insensitive sorted order.
    /// </summary>
    public IReadOnlyList<string> GetCharacterNames(string gameId)
    {
        var summary = GetGuideSnapshot(gameId);
        return summary.Characters
            .Select(row => row.Name)
            .ToArray();
    }

    public void SaveGuide(string gameId, PronounGuideDocument document)
    {
        var normalizedGameId = NormalizeGameId(gameId);
        var normalizedDocument = CopyWithGameId(normalizedGameId, document);
        // The schema version is raised to at least 2. An incoming 1 becomes 2, and 3 stays 3.
        normalizedDocument.SchemaVersion = Math.Max(2, normalizedDocument.SchemaVersion);

        lock (syncLock)
        {
            // Roles come from the compiled guide only when the incoming document has none. Any
            // roles it does have are kept as they are.
            if (normalizedDocument.Roles.Count == 0 &&
                compiledGuides.TryGetValue(normalizedGameId, out var existingBase))
            {
                foreach (var role in existingBase.Roles)
                {
                    normalizedDocument.Roles[role.Key] = role.Value;
                }
            }
        }

        // With no learned path the guide is still cached in memory but never written to disk.
        var learnedPath = GetLearnedFilePath(normalizedGameId);
        if (!string.IsNullOrEmpty(learnedPath))
        {
            SaveGuideAtomically(learnedPath, normalizedDocument);
        }

        // CacheGuide also marks the game as custom, so GetGuideSnapshot then compares rows against
        // the compiled guide to pick their origin.
        CacheGuide(normalizedGameId, normalizedDocument);

        lock (syncLock)
        {
            // The override is replaced with an empty document and the id is marked ignored. This
            // stops the override file's entries from filling gaps in the snapshot before that file
            // is deleted below.
            documentsByGameId[normalizedGameId] = new PronounGuideDocument { GameId = normalizedGameId };
            ignoredGuideIds.Add(normalizedGameId);
            protectedIds.Add(normalizedGameId);
        }

        var guidePath = GetGuideFilePath(normalizedGameId);
        // A failed delete is swallowed. The empty in-memory override set above stays in place
        // either way.
        if (!string.IsNullOrEmpty(guidePath) && File.Exists(guidePath))
        {
            try
            {
                File.Delete(guidePath);
            }
            catch
            {
                // Ignore delete failures from stale file locks or missing files.
            }
        }
    }

    /// <summary>
    /// Deletes the learned and guide files, then clears the game's in-memory state. It returns true
    /// only when a compiled guide exists to restore as the working guide.
    /// </summary>
    public bool RemoveGuide(string gameId)
    {
        var normalizedGameId = NormalizeGameId(gameId);
        var learnedPath = GetLearnedFilePath(normalizedGameId);
        if (!string.IsNullOrEmpty(learnedPath) && File.Exists(learnedPath))
        {
            try
            {
                File.Delete(learnedPath);
            }
            catch
            {
                // Ignore delete failures from stale file locks or missing files.
            }
        }
        var guidePath = GetGuideFilePath(normalizedGameId);
        if (!string.IsNullOrEmpty(guidePath) && File.Exists(guidePath))
        {
            try
            {
                File.Delete(guidePath);
            }
            catch
            {
                // Ignore delete failures from stale file locks or missing files.
            }
        }
        lock (syncLock)
        {
            customGames.Remove(normalizedGameId);
            guideDocuments.Remove(normalizedGameId);
            documentsByGameId.Remove(normalizedGameId);
            aliasTable.Remove(normalizedGameId);
            ignoredGuideIds.Remove(normalizedGameId);
            // The id is added to protectedIds here even though the game is being removed, unlike
            // the other sets cleared above.
            protectedIds.Add(normalizedGameId);

            if (!compiledGuides.TryGetValue(normalizedGameId, out var compiledDocument))
            {
                return false;
            }

            // The compiled guide is cloned so later edits to the working guide cannot change it.
            // The alias table is rebuilt from that clone.
            var restoredDocument = CloneGuide(compiledDocument);
            guideDocuments[normalizedGameId] = restoredDocument;
            aliasTable[normalizedGameId] = BuildCharacterAliases(restoredDocument);
            return true;
        }
    }

    /// <summary>
    /// Clears only the override layer, both in memory and its file. The working guide, the learned
    /// file and the custom flag stay as they are.
    /// </summary>
    public void ResetGuide(string gameId)
    {
        var normalizedGameId = NormalizeGameId(gameId);
        lock (syncLock)
        {
            documentsByGameId[normalizedGameId] = new PronounGuideDocument { GameId = normalizedGameId };
            ignoredGuideIds.Add(normalizedGameId);
        }

        var guidePath = GetGuideFilePath(normalizedGameId);
        if (!string.IsNullOrEmpty(guidePath) && File.Exists(guidePath))
        {
            try
            {
                File.Delete(guidePath);
            }
            catch
            {
                // Ignore delete failures from stale file locks or missing files.
            }
        }
    }

    /// <summary>
    /// The copy and alias table are built outside the lock. Only the dictionary and set updates run
    /// while syncLock is held.
    /// </summary>
    private void CacheGuide(string gameId, PronounGuideDocument document)
    {
        var modelDocument = CopyWithGameId(gameId, document);
        var modelAliases = BuildCharacterAliases(modelDocument);
        lock (syncLock)
        {
            guideDocuments[gameId] = modelDocument;
            aliasTable[gameId] = modelAliases;
            protectedIds.Add(gameId);
            customGames.Add(gameId);
        }
    }

    /// <summary>
    /// Adds lowercased file-name stems, with the suffix removed, to the shared set. With suffix
    /// "X", stem "AbcX" adds "abc". A stem equal to just "X" is ignored because it must be longer
    /// than the suffix.
    /// </summary>
    private static void CollectFileStems(string directory, string searchPattern, string suffix, HashSet<string> stems)
    {
        foreach (var file in Directory.EnumerateFiles(directory, searchPattern))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && stem.Length > suffix.Length)
            {
                stems.Add(stem.Substring(0, stem.Length - suffix.Length).ToLowerInvariant());
            }
        }
    }

    /// <summary>
    /// Splits a pair key at the first ordinal match of the separator and trims both sides. The code
    /// steps over two characters after the match, so it expects a two-character separator.
    /// </summary>
    private static bool TrySplitPair(string pairKey, out string speaker, out string listener)
    {
        speaker = string.Empty;
        listener = string.Empty;
        var separatorIndex = pairKey.IndexOf(HashHelper.LookupString(2792, 72638, 2, -626296275), StringComparison.Ordinal);
        // A missing separator (-1), one at index 0, or one with nothing after it all fail. For a
        // 5-character key with the separator at index 2, the speaker is characters 0–1 and the
        // listener is character 4.
        if (separatorIndex <= 0 || separatorIndex + 2 >= pairKey.Length)
        {
            return false;
        }

        speaker = pairKey.Substring(0, separatorIndex).Trim();
        listener = pairKey.Substring(separatorIndex + 2).Trim();
        // A side that is only whitespace trims to empty and also fails.
        if (speaker.Length <= 0)
        {
            return false;
        }

        return listener.Length > 0;
    }

    /// <summary>
    /// Order of precedence: working-guide pair rule, override pair rule, formal tone, era rule,
    /// intimate tone, and finally a rule with no pronouns that carries the combined tone.
    /// </summary>
    private ResolvedPronounRule ResolvePronounSet(string gameId, string speaker, string listener)
    {
        // Without a listener no pair key is built, so both pair lookups are skipped and only
        // profiles decide the result.
        var pairKey = string.IsNullOrEmpty(listener)
            ? null
            : speaker + HashHelper.LookupString(2792, 72638, 2, -626296275) + listener;
        if (pairKey != null)
        {
            if (TryGetPairRule(gameId, pairKey, out var pairRule) && pairRule != null)
            {
                // Each pair source passes its own tag string into BuildResolvedPair, so callers
                // can tell which layer produced the rule.
                return ApplyPairRule(gameId, listener, BuildResolvedPair(pairRule, HashHelper.LookupString(2812, 73212, 11, -159419135)));
            }

            if (TryGetOverridePairRule(gameId, pairKey, out var overrideRule) && overrideRule != null)
            {
                return ApplyPairRule(gameId, listener, BuildResolvedPair(overrideRule, HashHelper.LookupString(2813, 73223, 12, -1607456037)));
            }
        }

        var speakerProfile = FindCharacterProfile(gameId, speaker);
        var listenerProfile = string.IsNullOrEmpty(listener) ? null : FindCharacterProfile(gameId, listener);
        var hasEra = TryResolveEra(gameId, out var era);
        // A built-in role on either side turns off the era path and lets formal tone apply even
        // when an era resolves.
        var involvesBuiltInRole = BuiltInRoles.ContainsKey(speaker) ||
            (!string.IsNullOrEmpty(listener) && BuiltInRoles.ContainsKey(listener));
        var tone = CombineTones(speakerProfile, listenerProfile);

        // Formal tone applies when no era resolves or a built-in role is involved. The
        // other-person pronoun comes from the listener's gender, then from three listener roles,
        // and otherwise stays null.
        if (tone == PronounTone.Formal && (!hasEra || involvesBuiltInRole))
        {
            // Gender is lowercased before comparison, while the role checks below are exact,
            // case-sensitive matches.
            var listenerGender = listenerProfile?.Gender?.ToLowerInvariant();
            string? otherPronoun = null;
            if (listenerGender == HashHelper.LookupString(1307, 38958, 6, -1219989539))
            {
                otherPronoun = HashHelper.LookupString(2665, 71501, 3, -1322882709);
            }
            else if (listenerGender == HashHelper.LookupString(1291, 38895, 4, -34105443))
            {
                otherPronoun = HashHelper.LookupString(2689, 71664, 3, -803665455);
            }

            if (otherPronoun == null)
            {
                var listenerRole = listenerProfile?.Role;
                if (listenerRole == HashHelper.LookupString(2814, 73235, 6, -13223839) ||
                    listenerRole == HashHelper.LookupString(2815, 73241, 8, -1418552171) ||
                    listenerRole == HashHelper.LookupString(2780, 72535, 8, -265387253))
                {
                    otherPronoun = HashHelper.LookupString(2689, 71664, 3, -803665455);
                }
            }

            return new ResolvedPronounRule(
                HashHelper.LookupString(2693, 71683, 4, -1287436113),
                otherPronoun,
                HashHelper.LookupString(2694, 71687, 11, -708017581),
                PronounTone.Formal,
                HashHelper.LookupString(2816, 73249, 11, -1565335455));
        }

        // Reached only when tone is not formal or an era applies without built-in roles. In that
        // case the era logic decides even if the tone is intimate.
        if (hasEra && !involvesBuiltInRole)
        {
            return BuildEraResult(era, speaker, speakerProfile, listener, listenerProfile);
        }

        if (tone == PronounTone.Intimate)
        {
            return new ResolvedPronounRule(
                HashHelper.LookupString(2662, 71491, 3, -1561010807),
                HashHelper.LookupString(2685, 71646, 4, -539076257),
                HashHelper.LookupString(2698, 71726, 9, -1565006299),
                PronounTone.Intimate,
                HashHelper.LookupString(2817, 73260, 14, -1478333191));
        }

        // Leaves all pronouns null but keeps the tone from CombineTones, which may be neutral or
        // whatever that method returns.
        return new ResolvedPronounRule(null, null, null, tone, HashHelper.LookupString(2818, 73274, 12, -204365415));
    }

    /// <summary>
    /// Each pattern accessor fetches a regex from LexiconCache by a fixed index, from 30 to 35.
    /// </summary>
    private static Regex PrimaryPattern() => LexiconCache.GetPronounRegex(30);

    private static Regex SecondaryPattern() => LexiconCache.GetPronounRegex(31);

    private static Regex TertiaryPattern() => LexiconCache.GetPronounRegex(32);

    private static Regex QuaternaryPattern() => LexiconCache.GetPronounRegex(33);

    private static Regex QuinaryPattern() => LexiconCache.GetPronounRegex(34);

    private static Regex SenaryPattern() => LexiconCache.GetPronounRegex(35);

    /// <summary>
    /// Returns true when the game should use the era-style rules. The era is set to Default on
    /// every early false return.
    /// </summary>
    private bool TryResolveEra(string gameId, out SessionEraProfile era)
    {
        era = SessionEraProfile.Default;
        // Blank ids and one specific looked-up id never resolve an era.
        if (string.IsNullOrWhiteSpace(gameId) ||
            string.Equals(gameId, HashHelper.LookupString(1265, 38624, 7, -430157085), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var slug in JrpgArchaicExcludeSlugs)
        {
            if (gameId.Contains(slug, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // GameLookup is tried first, and PresetCatalog parses the id only when the lookup gives
        // Default.
        era = GameLookup.GetEraProfile(gameId);
        if (era == SessionEraProfile.Default)
        {
            era = PresetCatalog.ParseEraProfile(gameId, null);
        }

        // Modern and Futuristic games always qualify. Any other era except Classic never does.
        if (era is SessionEraProfile.Modern or SessionEraProfile.Futuristic)
        {
            return true;
        }

        if (era != SessionEraProfile.Classic)
        {
            return false;
        }

        // A Classic game with no working guide, or one with no pairs, qualifies by default.
        if (!guideDocuments.TryGetValue(gameId, out var document) || document.Pairs.Count <= 0)
        {
            return true;
        }

        // Classic games with pair rules are judged by their Self pronouns. Only trimmed,
        // lowercased Self values matching the listed strings are counted, and the rest are
        // ignored.
        var eraStyleCount = 0;
        var standardCount = 0;
        foreach (var rule in document.Pairs.Values)
        {
            var self = rule.Self?.Trim().ToLowerInvariant();
            if (self == HashHelper.LookupString(2655, 71465, 2, -1491194597))
            {
                eraStyleCount++;
            }
            else if (self == HashHelper.LookupString(2693, 71683, 4, -1287436113) ||
                     self == HashHelper.LookupString(2819, 73286, 4, -921832231) ||
                     self == HashHelper.LookupString(2654, 71460, 5, -676518345))
            {
                standardCount++;
            }
        }

        // Era-style forms must outnumber standard forms more than two to one. For example, 5
        // against 2 gives 5 > 4, which is true, while 4 against 2 gives 4 > 4, which is false. If
        // pairs exist but none match, 0 > 0 is false.
        return eraStyleCount > standardCount * 2;
    }

    /// <summary>
    /// Checks run in order and the first match returns: gendered or excluded roles, the speaker's
    /// title or feminine profile, a missing listener, the listener's deferential title, the
    /// listener's male title, a younger-female case in Futuristic games, and finally the default
    /// era rule.
    /// </summary>
    private static ResolvedPronounRule BuildEraResult(
        SessionEraProfile era,
        string speaker,
        PronounCharacterProfile speakerProfile,
        string listener,
        PronounCharacterProfile listenerProfile)
    {
        var excludedRole = HashHelper.LookupString(2810, 73190, 15, -1065022019);
        // A gendered or excluded role on either side gives a rule with no pronouns, so the era
        // forms are never applied to those characters.
        if (IsGenderedRole(speakerProfile?.Role) ||
            IsGenderedRole(listenerProfile?.Role) ||
            string.Equals(speakerProfile?.Role, excludedRole, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(listenerProfile?.Role, excludedRole, StringComparison.OrdinalIgnoreCase))
        {
            return new ResolvedPronounRule(null, null, null, PronounTone.Neutral, HashHelper.LookupString(2818, 73274, 12, -204365415));
        }

        if (HasMaleTitle(speaker, speakerProfile) || MatchesFeminineProfile(speaker, speakerProfile))
        {
            return new ResolvedPronounRule(null, null, null, PronounTone.Neutral, HashHelper.LookupString(2820, 73290, 21, -1673300077));
        }

        // Without a listener only the self and plural forms are filled, and the other-person
        // pronoun stays null.
        if (string.IsNullOrWhiteSpace(listener))
        {
            return new ResolvedPronounRule(
                HashHelper.LookupString(2655, 71465, 2, -1491194597),
                null,
                HashHelper.LookupString(2698, 71726, 9, -1565006299),
                PronounTone.Neutral,
                HashHelper.LookupString(2821, 73311, 16, -1679660671));
        }

        if (HasDeferentialTitle(listener, listenerProfile))
        {
            return new ResolvedPronounRule(null, null, null, PronounTone.Neutral, HashHelper.LookupString(2822, 73327, 20, -606537433));
        }

        // A male-titled listener gets the era self form but no other-person pronoun.
        if (HasMaleTitle(listener, listenerProfile))
        {
            return new ResolvedPronounRule(
                HashHelper.LookupString(2655, 71465, 2, -1491194597),
                null,
                HashHelper.LookupString(2698, 71726, 9, -1565006299),
                PronounTone.Neutral,
                HashHelper.LookupString(2823, 73347, 20, -1296796381));
        }

        // Applies only to Futuristic games. Gender matches case-insensitively here, while the six
        // role comparisons below are exact and case-sensitive.
        var addressesYoungerFemale = era == SessionEraProfile.Futuristic &&
            string.Equals(listenerProfile?.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase);
        if (addressesYoungerFemale)
        {
            var listenerRole = listenerProfile?.Role;
            addressesYoungerFemale =
                listenerRole == HashHelper.LookupString(2824, 73367, 4, -1861101125) ||
                listenerRole == HashHelper.LookupString(2825, 73371, 8, -1466274835) ||
                listenerRole == HashHelper.LookupString(2826, 73379, 6, -442798861) ||
                listenerRole == HashHelper.LookupString(2827, 73385, 9, -1033090025) ||
                listenerRole == HashHelper.LookupString(2828, 73394, 6, -935703779) ||
                listenerRole == HashHelper.LookupString(2829, 73400, 13, -873397631);
        }

        if (addressesYoungerFemale)
        {
            return new ResolvedPronounRule(
                HashHelper.LookupString(2655, 71465, 2, -1491194597),
                HashHelper.LookupString(2665, 71501, 3, -1322882709),
                HashHelper.LookupString(2698, 71726, 9, -1565006299),
                PronounTone.Neutral,
                HashHelper.LookupString(2830, 73413, 16, -594697165));
        }

        // The default era rule fills all three forms, using a different other-person pronoun from
        // the younger-female branch.
        return new ResolvedPronounRule(
            HashHelper.LookupString(2655, 71465, 2, -1491194597),
            HashHelper.LookupString(2687, 71652, 7, -571369293),
            HashHelper.LookupString(2698, 71726, 9, -1565006299),
            PronounTone.Neutral,
            HashHelper.LookupString(2831, 73429, 16, -1474641957));
    }

    /// <summary>
    /// A blank name is always false. A matching profile age returns true whatever the name says.
    /// Otherwise four looked-up words are tested against the name through ContainsWholeWord.
    /// </summary>
    private static bool HasMaleTitle(string name, PronounCharacterProfile profile)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (string.Equals(profile?.Age, HashHelper.LookupString(1158, 36163, 5, -1835426683), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (ContainsWholeWord(name, HashHelper.LookupString(2832, 73445, 5, -1455903095)) ||
            ContainsWholeWord(name, HashHelper.LookupString(2833, 73450, 3, -383871147)) ||
            ContainsWholeWord(name, HashHelper.LookupString(2834, 73453, 4, -967520811)))
        {
            return true;
        }

        return ContainsWholeWord(name, HashHelper.LookupString(2835, 73457, 3, -1445561385));
    }
}
