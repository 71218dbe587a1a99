/*
 * Loads a gzip-compressed JSON catalog of bundled game knowledge from an embedded resource and
 * builds lookup indexes from it, then answers which game a speaker name, message text or slug
 * belongs to. Every public member goes through GetCatalog, which builds lazily under a lock and
 * caches only a non-empty index, so a failed or empty load is retried on the next call.
 * BuildCatalog fills slug, speaker, single-word and phrase indexes through AddToken and
 * AddTermIndex. ScoreGames sums weighted hits from those indexes, and the resolve methods pick one
 * game id from the candidate lists, preferring featured entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Pronouns;
using App;
using PronounGuides;
using Support;

namespace DictionaryCatalog
{
    public static class GameLookup
    {
        /// <summary>
        /// Separators ScoreGames uses to cut a message into candidate words. Hyphens, slashes and
        /// both apostrophes also split, so "Kratos's" yields "Kratos" and "s", and "s" is then
        /// dropped by the four-character minimum.
        /// </summary>
        private static readonly char[] TokenSplitChars = {
            ' ',
            '\t',
            '\r',
            '\n',
            ',',
            '.',
            '!',
            '?',
            ';',
            ':',
            '"',
            '(',
            ')',
            '[',
            ']',
            '{',
            '}',
            '—',
            '–',
            '-',
            '/',
            '\\',
            '\'',
            '’'
        };

        /// <summary>
        /// Serializes the build in GetCatalog so only one thread runs BuildCatalog at a time.
        /// </summary>
        private static readonly object syncRoot = new();
        /// <summary>
        /// Null until a non-empty catalog has been built; volatile so the unlocked read in
        /// GetCatalog sees a reference fully published by another thread.
        /// </summary>
        private static volatile CatalogIndex cachedCatalog;
        /// <summary>
        /// Shared placeholder returned when a build finds no games; it is never stored in
        /// cachedCatalog, so IsHydrated stays false and later calls build again.
        /// </summary>
        private static readonly CatalogIndex EmptyCatalogIndex = new CatalogIndex();

        /// <summary>
        /// Word sets are fetched from LexiconCache by numeric id on each access; the three
        /// properties here serve as exclusion lists during indexing, scoring and resolving.
        /// </summary>
        private static HashSet<string> GenericIdentificationStoplist => LexiconCache.GetWordSet(54);

        private static HashSet<string> AmbiguousAnimalTokenStoplist => LexiconCache.GetWordSet(55);

        private static HashSet<string> CommonEverydayFirstNames => LexiconCache.GetWordSet(56);

        /// <summary>
        /// When EntitlementManager raises EntitlementStateChanged, GetCatalog runs; it builds the
        /// catalog if none is cached and otherwise just returns the cached one.
        /// </summary>
        static GameLookup()
        {
            EntitlementManager.EntitlementStateChanged += delegate { GetCatalog(); };
        }

        /// <summary>
        /// True only once a non-empty catalog is cached; an empty or failed build leaves it false.
        /// </summary>
        public static bool IsHydrated => cachedCatalog != null;

        /// <summary>
        /// Double-checked lazy load: a fast unlocked read of the volatile field, then a second read
        /// under the lock so a thread that waited does not rebuild what another thread just stored.
        /// </summary>
        private static CatalogIndex GetCatalog()
        {
            CatalogIndex catalogIndex = cachedCatalog;
            if (catalogIndex != null)
            {
                return catalogIndex;
            }
            lock (syncRoot)
            {
                catalogIndex = cachedCatalog;
                if (catalogIndex == null)
                {
                    catalogIndex = BuildCatalog();
                    // An empty result is returned without being cached, so each later call re-runs
                    // BuildCatalog until it finds games.
                    if (catalogIndex.All.Count <= 0)
                    {
                        return EmptyCatalogIndex;
                    }
                    cachedCatalog = catalogIndex;
                    return catalogIndex;
                }
                return catalogIndex;
            }
        }

        /// <summary>
        /// Entries in resource order, with blank and duplicate slugs already dropped by
        /// BuildCatalog; empty when the catalog could not be loaded.
        /// </summary>
        public static IReadOnlyList<BundledGameKnowledgeEntry> AllGames => GetCatalog().All;

        /// <summary>
        /// Looks up the trimmed, lowercased name in the speaker index; one-character keys and words
        /// in the generic stoplist count as unknown even if they are indexed.
        /// </summary>
        public static bool IsKnownSpeaker(string value)
        {
            string key = NormalizeKey(value);
            if (key.Length < 2 || GenericIdentificationStoplist.Contains(key))
            {
                return false;
            }
            return GetCatalog().SpeakerToGames.ContainsKey(key);
        }

        /// <summary>
        /// True when the character ties to the game through the speaker index, either under the
        /// exact slug or under a game that IsSameCharacter links to it, or failing that through a
        /// name match against the game's own character table.
        /// </summary>
        public static bool MatchesGameContext(string gameId, string characterName)
        {
            if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(characterName))
            {
                return false;
            }
            string trimmedGameId = gameId.Trim();
            string key = NormalizeKey(characterName);
            if (key.Length < 2)
            {
                return false;
            }
            if (GetCatalog().SpeakerToGames.TryGetValue(key, out var games) && games.Any(delegate(string candidate)
            {
                return string.Equals(candidate, trimmedGameId, StringComparison.OrdinalIgnoreCase) || IsSameCharacter(trimmedGameId, candidate);
            }))
            {
                return true;
            }
            // Fallback for names that reach the game only through PronounResolver.NamesMatch and
            // not through the lowercase key lookup.
            if (!TryGetGame(trimmedGameId, out var definition))
            {
                return false;
            }
            foreach (KeyValuePair<string, PS5Translator.Core.Pronouns.PronounCharacterProfile> character in definition.Characters ?? new Dictionary<string, PS5Translator.Core.Pronouns.PronounCharacterProfile>())
            {
                // Characters whose role equals the looked-up role string are skipped, as
                // BuildCatalog also keeps them out of the speaker index; a null profile has a null
                // role and is not skipped.
                if (!string.Equals(character.Value?.Role, HashHelper.LookupString(3092, 79598, 6, -132246521), StringComparison.OrdinalIgnoreCase) && PronounResolver.NamesMatch(character.Key, characterName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed; the match ignores case because BySlug uses
        /// OrdinalIgnoreCase and its keys were lowercased at build time.
        /// </summary>
        public static bool TryGetGame(string slug, out BundledGameKnowledgeEntry definition)
        {
            BundledGameKnowledgeEntry value;
            if (!string.IsNullOrWhiteSpace(slug) && GetCatalog().BySlug.TryGetValue(slug.Trim(), out value))
            {
                definition = value;
                return true;
            }
            definition = null;
            return false;
        }

        /// <summary>
        /// Games not in the catalog fall back to SessionEraProfile.Default rather than null.
        /// </summary>
        public static SessionEraProfile GetEraProfile(string gameId)
        {
            if (!TryGetGame(gameId, out var definition))
            {
                return SessionEraProfile.Default;
            }
            return definition.ResolveEraProfile();
        }

        /// <summary>
        /// Returns null both for unknown games and for games with a blank prompt, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        public static string GetContextPrompt(string gameId)
        {
            if (!TryGetGame(gameId, out var definition) || string.IsNullOrWhiteSpace(definition.ContextPrompt))
            {
                return null;
            }
            return definition.ContextPrompt.Trim();
        }

        /// <summary>
        /// Null for unknown games; otherwise the config comes from the entry's
        /// ToDefaultStudioConfig.
        /// </summary>
        public static PerGameStudioConfig GetStudioConfig(string gameId)
        {
            if (!TryGetGame(gameId, out var definition))
            {
                return null;
            }
            return definition.ToDefaultStudioConfig();
        }

        /// <summary>
        /// Lazily yields one guide per catalog entry with a non-blank GameId, which BuildCatalog
        /// guarantees for every stored entry. The catalog is fetched when enumeration starts, not
        /// when the method is called, and the finally block disposes the enumerator even if the
        /// caller stops early.
        /// </summary>
        public static IEnumerable<(string PackSlug, PronounGuideDocument Guide)> EnumerateGuides()
        {
            IEnumerator<BundledGameKnowledgeEntry> enumerator = GetCatalog().All.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    BundledGameKnowledgeEntry current = enumerator.Current;
                    if (!string.IsNullOrWhiteSpace(current.GameId))
                    {
                        yield return (PackSlug: current.GameId, Guide: current.ToPronounGuideDocument());
                    }
                }
            }
            finally
            {
                enumerator?.Dispose();
            }
        }

        /// <summary>
        /// Sums evidence per game id from three sources: the speaker name, single message words,
        /// and whole phrases found in the message. Each hit adds a weight and a reason string made
        /// of a looked-up prefix plus the matching key. Weights fall as more games share a term, so
        /// distinctive terms dominate the total.
        /// </summary>
        public static Dictionary<string, (double Weight, List<string> Reasons)> ScoreGames(string speaker, string message)
        {
            Dictionary<string, (double, List<string>)> matches = new Dictionary<string, (double, List<string>)>(StringComparer.OrdinalIgnoreCase);
            CatalogIndex catalogIndex = GetCatalog();
            if (!string.IsNullOrWhiteSpace(speaker))
            {
                string speakerKey = NormalizeKey(speaker);
                if (speakerKey.Length >= 2 && !GenericIdentificationStoplist.Contains(speakerKey) && catalogIndex.SpeakerToGames.TryGetValue(speakerKey, out var games))
                {
                    bool isCommonName = CommonEverydayFirstNames.Contains(speakerKey);
                    // Speaker weight depends on how many games use the name: one game gives 3.5,
                    // two or three give 1.25 each, four to twelve give 1.1 each unless the name is
                    // common, and more give 0.4. A common name in one game is capped at 0.85, and
                    // a common name in five games gets 0.4.
                    double weight = ((games.Count == 1) ? 3.5 : ((games.Count <= 3) ? 1.25 : ((!isCommonName && games.Count <= 12) ? 1.1 : 0.4)));
                    if (isCommonName)
                    {
                        weight = Math.Min(weight, 0.85);
                    }
                    foreach (string gameId in games)
                    {
                        AddScore(matches, gameId, weight, HashHelper.LookupString(1273, 38680, 4, -890603797) + speakerKey);
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Tokens shorter than four characters are skipped, and so are repeats, compared
                // ignoring case through seen, so a word used twice in a message scores only once.
                string[] tokens = message.Split(TokenSplitChars, StringSplitOptions.RemoveEmptyEntries);
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string token in tokens)
                {
                    if (token.Length < 4 || !seen.Add(token))
                    {
                        continue;
                    }
                    string word = token.ToLowerInvariant();
                    if (GenericIdentificationStoplist.Contains(word) || !catalogIndex.TokenToGames.TryGetValue(word, out var games))
                    {
                        continue;
                    }
                    bool isCommonWord = CommonEverydayFirstNames.Contains(word);
                    // Word weight by game count: one game gives 1.6, two or three give 0.75, four
                    // to ten give 0.55 for a word that is not a common name, and anything else
                    // gives 0.2. A common name unique to one game is capped at 0.55 instead of
                    // 1.6.
                    double weight = ((games.Count == 1) ? 1.6 : ((games.Count <= 3) ? 0.75 : ((!isCommonWord && games.Count <= 10) ? 0.55 : 0.2)));
                    if (isCommonWord)
                    {
                        weight = Math.Min(weight, 0.55);
                    }
                    foreach (string gameId in games)
                    {
                        AddScore(matches, gameId, weight, HashHelper.LookupString(5541, 124045, 4, -747533885) + word);
                    }
                }
                // Scans every indexed phrase in turn. The message is normalized with
                // NormalizePhrase, the same way phrases were at build time, so hyphens, tabs and
                // curly quotes line up.
                if (catalogIndex.PhraseToGames.Count > 0)
                {
                    string phrase = NormalizePhrase(message);
                    // Normalized messages under five characters are skipped, which matches the
                    // five-character minimum for indexed phrases.
                    if (phrase.Length >= 5)
                    {
                        foreach (var (key, gameList) in catalogIndex.PhraseToGames)
                        {
                            if (ContainsWholePhrase(phrase, key))
                            {
                                // PhraseToGames holds only phrases shared by three games or fewer;
                                // a phrase unique to one game adds 2.5, otherwise each game gets
                                // 1.1.
                                double weight = ((gameList.Count == 1) ? 2.5 : 1.1);
                                foreach (string gameId in gameList)
                                {
                                    AddScore(matches, gameId, weight, HashHelper.LookupString(5542, 124049, 4, -1029748363) + key);
                                }
                            }
                        }
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Lowercases the text and maps tab, newline, carriage return, dashes, hyphen and
        /// underscore to a space. Curly single quotes become a straight apostrophe, and runs of
        /// spaces collapse to one and are trimmed at both ends. Example: "  Blood-Moon\t Rising "
        /// becomes "blood moon rising".
        /// </summary>
        private static string NormalizePhrase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            StringBuilder stringBuilder = new StringBuilder(value.Length);
            // Starting as true drops leading whitespace, because a space is only appended after a
            // non-space character.
            bool lastWasSpace = true;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i] switch
                {
                    '\t' => ' ', 
                    '\n' => ' ', 
                    '\r' => ' ', 
                    '—' => ' ', 
                    '–' => ' ', 
                    '-' => ' ', 
                    '_' => ' ', 
                    '‘' => '\'', 
                    '’' => '\'', 
                    var other => char.ToLowerInvariant(other), 
                };
                if (c == ' ')
                {
                    if (!lastWasSpace)
                    {
                        stringBuilder.Append(' ');
                        lastWasSpace = true;
                    }
                    continue;
                }
                stringBuilder.Append(c);
                lastWasSpace = false;
            }
            // Runs of spaces were already collapsed, so at most one trailing space remains and
            // removing one character is enough.
            if (stringBuilder.Length > 0 && stringBuilder[stringBuilder.Length - 1] == ' ')
            {
                stringBuilder.Length--;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Ordinal search that accepts a hit only when the characters on both sides are not letters
        /// or digits, or are the string ends. Example: for haystack "moonlight moon" and needle
        /// "moon", the hit at 0 fails because "l" follows it; the search resumes at 1 and finds
        /// index 10, where end 14 equals the length, so the result is true.
        /// </summary>
        private static bool ContainsWholePhrase(string haystack, string needle)
        {
            int index = 0;
            while (true)
            {
                if ((index = haystack.IndexOf(needle, index, StringComparison.Ordinal)) < 0)
                {
                    return false;
                }
                bool startsAtBoundary = index == 0 || !char.IsLetterOrDigit(haystack[index - 1]);
                int end = index + needle.Length;
                bool endsAtBoundary = end == haystack.Length || !char.IsLetterOrDigit(haystack[end]);
                if (startsAtBoundary && endsAtBoundary)
                {
                    break;
                }
                // Advancing by one rather than by the needle length lets overlapping candidates be
                // checked.
                index++;
            }
            return true;
        }

        /// <summary>
        /// Same scoring as ScoreGames with the reasons dropped; keys still ignore case.
        /// </summary>
        public static Dictionary<string, double> RankGames(string speaker, string message)
        {
            return ScoreGames(speaker, message).ToDictionary((KeyValuePair<string, (double, List<string>)> kv) => kv.Key, (KeyValuePair<string, (double, List<string>)> kv) => kv.Value.Item1, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both arguments are looked up as game slugs. They count as the same when equal ignoring
        /// case, or when both games exist and share a character name that is at least three
        /// characters, in neither stoplist, and whose role in both games differs from the looked-up
        /// role string.
        /// </summary>
        public static bool IsSameCharacter(string sourceI, string sourceJ)
        {
            if (string.IsNullOrWhiteSpace(sourceI) || string.IsNullOrWhiteSpace(sourceJ))
            {
                return false;
            }
            if (string.Equals(sourceI.Trim(), sourceJ.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!TryGetGame(sourceI, out var definition) || !TryGetGame(sourceJ, out var otherDefinition) || definition.Characters == null || otherDefinition.Characters == null)
            {
                return false;
            }
            int sharedCount = 0;
            foreach (KeyValuePair<string, PS5Translator.Core.Pronouns.PronounCharacterProfile> character in definition.Characters)
            {
                string name = character.Key;
                PS5Translator.Core.Pronouns.PronounCharacterProfile profile = character.Value;
                if (string.Equals(profile?.Role, HashHelper.LookupString(3092, 79598, 6, -132246521), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string key = NormalizeKey(name);
                // The other game's table is searched with the raw name, so the match follows that
                // dictionary's own key comparison. The counter reaches one on the first qualifying
                // name, so a single shared name is enough.
                if (key.Length >= 3 && !GenericIdentificationStoplist.Contains(key) && !CommonEverydayFirstNames.Contains(key) && otherDefinition.Characters.TryGetValue(name, out var otherProfile) && !string.Equals(otherProfile?.Role, HashHelper.LookupString(3092, 79598, 6, -132246521), StringComparison.OrdinalIgnoreCase) && (++sharedCount >= 1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the other catalog games that IsSameCharacter links to the slug, with featured ones
        /// first; the slug itself is excluded. OrderByDescending is stable, so catalog order holds
        /// within each group. Each call runs IsSameCharacter against every entry.
        /// </summary>
        public static IReadOnlyList<BundledGameKnowledgeEntry> GetSimilarGames(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug))
            {
                return Array.Empty<BundledGameKnowledgeEntry>();
            }
            string trimmedSlug = slug.Trim();
            return GetCatalog().All.Where((BundledGameKnowledgeEntry game) => !string.Equals(game.GameId, trimmedSlug, StringComparison.OrdinalIgnoreCase) && IsSameCharacter(trimmedSlug, game.GameId)).OrderByDescending((BundledGameKnowledgeEntry game) => game.IsFeatured).ToArray();
        }

        /// <summary>
        /// Games indexed under both the id key and the name key win first. When several games are
        /// shared, the first featured one is chosen, else the first in list order; for example, id
        /// games [a, b] and name games [b, c] resolve to b. Otherwise each key is tried alone, id
        /// before name.
        /// </summary>
        public static bool TryResolveGameId(string speakerId, string fallbackSpeakerName, out string gameId)
        {
            CatalogIndex catalog = GetCatalog();
            gameId = string.Empty;
            string idKey = NormalizeKey(speakerId);
            string nameKey = NormalizeKey(fallbackSpeakerName);
            // A blank input normalizes to an empty key, which AddToken never stores, so the lookup
            // leaves the list null.
            catalog.SpeakerToGames.TryGetValue(idKey, out var idGames);
            catalog.SpeakerToGames.TryGetValue(nameKey, out var nameGames);
            if (idGames != null && idGames.Count > 0 && nameGames != null && nameGames.Count > 0)
            {
                List<string> shared = idGames.Intersect(nameGames, StringComparer.OrdinalIgnoreCase).ToList();
                if (shared.Count > 1)
                {
                    gameId = shared.FirstOrDefault((string slug) => catalog.BySlug.TryGetValue(slug, out var entry) && entry.IsFeatured) ?? shared[0];
                    return true;
                }
                if (shared.Count == 1)
                {
                    gameId = shared[0];
                    return true;
                }
            }
            // Reached when only one key hit, or both hit but share no game. The stoplist and
            // common-name guards in TryResolveFromCandidates apply here, unlike in the
            // intersection path above.
            if (TryResolveFromCandidates(idKey, idGames, out gameId))
            {
                return true;
            }
            if (TryResolveFromCandidates(nameKey, nameGames, out gameId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single-name form of TryGameId resolution; one-character keys are rejected before the
        /// speaker index is read.
        /// </summary>
        public static bool TryResolveSpeakerGame(string characterName, out string resolvedGameId)
        {
            resolvedGameId = string.Empty;
            string key = NormalizeKey(characterName);
            if (key.Length < 2)
            {
                return false;
            }
            GetCatalog().SpeakerToGames.TryGetValue(key, out var value);
            return TryResolveFromCandidates(key, value, out resolvedGameId);
        }

        /// <summary>
        /// Gives no game for empty candidates, keys under two characters, or stoplisted or common
        /// names. Otherwise it picks the sole game, or the first when two or three games all link
        /// to it through IsSameCharacter, or else the first featured game, falling back to the
        /// first game.
        /// </summary>
        private static bool TryResolveFromCandidates(string key, List<string> games, out string resolvedGameId)
        {
            resolvedGameId = string.Empty;
            if (games == null || games.Count == 0 || key.Length < 2)
            {
                return false;
            }
            if (GenericIdentificationStoplist.Contains(key) || CommonEverydayFirstNames.Contains(key))
            {
                return false;
            }
            if (games.Count == 1)
            {
                resolvedGameId = games[0];
                return true;
            }
            if (games.Count <= 3 && games.Skip(1).All((string g) => IsSameCharacter(games[0], g)))
            {
                resolvedGameId = games[0];
                return true;
            }
            CatalogIndex index = GetCatalog();
            // With many candidates it still returns true, so callers get a best guess rather than
            // a failure once the guards pass.
            resolvedGameId = games.FirstOrDefault((string g) => index.BySlug.TryGetValue(g, out var value) && value.IsFeatured) ?? games[0];
            return true;
        }

        /// <summary>
        /// Trims and lowercases with the invariant culture; null or whitespace becomes empty, so
        /// callers can test Length instead of null.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim().ToLowerInvariant();
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the embedded resource named by the looked-up string, decompresses it with gzip,
        /// deserializes it ignoring property-name case, and indexes each game. An exception, a
        /// missing resource or an empty games list gives an empty CatalogIndex, which GetCatalog
        /// will not cache.
        /// </summary>
        private static CatalogIndex BuildCatalog()
        {
            try
            {
                byte[] data = ResourceCrypto.TryLoadEmbedded(typeof(GameLookup).Assembly, HashHelper.LookupString(5543, 124053, 25, -861100153));
                if (data == null || data.Length == 0)
                {
                    return new CatalogIndex();
                }
                using MemoryStream stream = new MemoryStream(data, writable: false);
                using GZipStream inputStream = new GZipStream(stream, CompressionMode.Decompress);
                BundledGameKnowledgeDocument bundledGameKnowledgeDocument = JsonSerializer.Deserialize<BundledGameKnowledgeDocument>(inputStream, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (bundledGameKnowledgeDocument?.Games == null || bundledGameKnowledgeDocument.Games.Count == 0)
                {
                    return new CatalogIndex();
                }
                List<BundledGameKnowledgeEntry> all = new List<BundledGameKnowledgeEntry>(bundledGameKnowledgeDocument.Games.Count);
                Dictionary<string, BundledGameKnowledgeEntry> bySlug = new Dictionary<string, BundledGameKnowledgeEntry>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, List<string>> speakerToGames = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, List<string>> tokenToGames = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, List<string>> phraseIndex = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (BundledGameKnowledgeEntry game in bundledGameKnowledgeDocument.Games)
                {
                    if (string.IsNullOrWhiteSpace(game.GameId))
                    {
                        continue;
                    }
                    // Slugs are trimmed, lowercased and written back onto the entry, so returned
                    // entries carry the normalized GameId. The first entry with a given slug wins
                    // and later duplicates are ignored.
                    string gameId = (game.GameId = game.GameId.Trim().ToLowerInvariant());
                    if (bySlug.ContainsKey(gameId))
                    {
                        continue;
                    }
                    bySlug[gameId] = game;
                    all.Add(game);
                    if (game.Characters != null)
                    {
                        foreach (KeyValuePair<string, PS5Translator.Core.Pronouns.PronounCharacterProfile> character in game.Characters)
                        {
                            // Characters with the looked-up role never become speakers. Only a
                            // single-word name of five or more characters, outside both stoplists,
                            // is indexed, and only as a message token.
                            if (string.Equals(character.Value?.Role, HashHelper.LookupString(3092, 79598, 6, -132246521), StringComparison.OrdinalIgnoreCase))
                            {
                                if (character.Key.Length >= 5 && !character.Key.Contains(' ') && !GenericIdentificationStoplist.Contains(character.Key) && !AmbiguousAnimalTokenStoplist.Contains(character.Key))
                                {
                                    AddToken(tokenToGames, character.Key, gameId);
                                }
                                continue;
                            }
                            // Other characters index their name as a speaker, and also as a
                            // message token when it has four or more characters and is not in the
                            // generic stoplist. Each alias is indexed as a speaker only.
                            AddToken(speakerToGames, character.Key, gameId);
                            if (character.Key.Length >= 4 && !GenericIdentificationStoplist.Contains(character.Key))
                            {
                                AddToken(tokenToGames, character.Key, gameId);
                            }
                            if (character.Value?.Aliases != null)
                            {
                                foreach (string alias in character.Value.Aliases)
                                {
                                    AddToken(speakerToGames, alias, gameId);
                                }
                            }
                        }
                    }
                    // Signature tokens and glossary source terms go through AddTermIndex, which
                    // sends single words to the token index and terms with a space or apostrophe
                    // to the phrase index.
                    if (game.SignatureTokens != null)
                    {
                        foreach (string signatureToken in game.SignatureTokens)
                        {
                            AddTermIndex(tokenToGames, phraseIndex, signatureToken, gameId);
                        }
                    }
                    if (game.CoreGlossary == null)
                    {
                        continue;
                    }
                    foreach (GameGlossaryEntryDto glossaryEntry in game.CoreGlossary)
                    {
                        // Glossary sources shorter than five characters after trimming are not
                        // indexed.
                        if (!string.IsNullOrWhiteSpace(glossaryEntry?.Source) && glossaryEntry.Source.Trim().Length >= 5)
                        {
                            AddTermIndex(tokenToGames, phraseIndex, glossaryEntry.Source, gameId);
                        }
                    }
                }
                // Keeps only phrases tied to three games or fewer, flattened into an array that
                // ScoreGames scans in order.
                var phraseToGames = phraseIndex.Where((KeyValuePair<string, List<string>> kv) => kv.Value.Count >= 1 && kv.Value.Count <= 3).Select((KeyValuePair<string, List<string>> kv) => (kv.Key, kv.Value)).ToArray();
                return new CatalogIndex
                {
                    All = all,
                    BySlug = bySlug,
                    SpeakerToGames = speakerToGames,
                    TokenToGames = tokenToGames,
                    PhraseToGames = phraseToGames
                };
            }
            catch
            {
                return new CatalogIndex();
            }
        }

        /// <summary>
        /// Bundle of the built indexes with init-only properties; defaults are empty, so a bare new
        /// CatalogIndex() can be queried without null checks, and every dictionary ignores key
        /// case.
        /// </summary>
        private sealed class CatalogIndex
        {
            public IReadOnlyList<BundledGameKnowledgeEntry> All { get; init; } = Array.Empty<BundledGameKnowledgeEntry>();


            public Dictionary<string, BundledGameKnowledgeEntry> BySlug { get; init; } = new Dictionary<string, BundledGameKnowledgeEntry>(StringComparer.OrdinalIgnoreCase);


            public Dictionary<string, List<string>> SpeakerToGames { get; init; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);


            public Dictionary<string, List<string>> TokenToGames { get; init; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);


            /// <summary>
            /// Pairs of a normalized phrase and its games, already limited to at most three games
            /// per phrase.
            /// </summary>
            public IReadOnlyList<(string Term, List<string> Games)> PhraseToGames { get; init; } = Array.Empty<(string, List<string>)>();
        }

        /// <summary>
        /// Adds weight to a game's running total and records the reason once, compared ignoring
        /// case; weights of zero or less are ignored. The tuple is a value copy, so it is written
        /// back to the dictionary after the change, while the reason list is shared by reference.
        /// </summary>
        private static void AddScore(Dictionary<string, (double, List<string>)> matches, string gameId, double weight, string reason)
        {
            if (weight <= 0.0)
            {
                return;
            }
            if (!matches.TryGetValue(gameId, out var value))
            {
                value = new ValueTuple<double, List<string>>(0.0, new List<string>(2));
            }
            value.Item1 += weight;
            if (!value.Item2.Contains(reason, StringComparer.OrdinalIgnoreCase))
            {
                value.Item2.Add(reason);
            }
            matches[gameId] = value;
        }

        /// <summary>
        /// Files gameId under the trimmed, lowercased term, creating the list on first use. Terms
        /// under two characters after trimming are dropped, and each game appears once per term,
        /// compared ignoring case.
        /// </summary>
        internal static void AddToken(Dictionary<string, List<string>> index, string term, string gameId)
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                return;
            }
            string key = term.Trim().ToLowerInvariant();
            if (key.Length < 2)
            {
                return;
            }
            if (!index.TryGetValue(key, out var value))
            {
                value = new List<string>(2);
                index[key] = value;
            }
            if (!value.Contains(gameId, StringComparer.OrdinalIgnoreCase))
            {
                value.Add(gameId);
            }
        }

        /// <summary>
        /// Routes a term after NormalizePhrase. Terms under four characters or in the generic
        /// stoplist are dropped, a term with no space or apostrophe becomes a token, and anything
        /// else becomes a phrase only if it has at least five characters. Example: "Blood-Moon"
        /// normalizes to "blood moon" and becomes a phrase, while "Skyhold" becomes the token
        /// "skyhold".
        /// </summary>
        internal static void AddTermIndex(Dictionary<string, List<string>> tokenIndex, Dictionary<string, List<string>> phraseIndex, string rawTerm, string gameId)
        {
            string term = NormalizePhrase(rawTerm);
            if (term.Length < 4 || GenericIdentificationStoplist.Contains(term))
            {
                return;
            }
            if (!term.Contains(' ') && !term.Contains('\''))
            {
                AddToken(tokenIndex, term, gameId);
                return;
            }
            if (term.Length >= 5)
            {
                AddToken(phraseIndex, term, gameId);
            }
        }
    }
}
