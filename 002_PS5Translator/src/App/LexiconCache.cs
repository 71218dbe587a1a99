/*
 * Loads a JSON lexicon from an embedded resource, which may be sealed, into one LexiconSnapshot
 * and hands out its parts by index. The first read of Current runs Activate, which reads the bytes
 * through ResourceCrypto, parses every section and stores the result in _current under a lock. An
 * entitlement state change also calls Activate, but that only has an effect while nothing has been
 * stored yet. If the resource is missing or empty, or parsing throws, the seed snapshot is
 * returned but not stored, so later reads try the load again. Out-of-range indexes get shared
 * empty fallbacks instead of an exception.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Pronouns;
using PronounGuides;
using Support;

namespace App
{
    internal static class LexiconCache
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Volatile so the unlocked reads in Current and Activate see a snapshot that another
        /// thread built completely; it stays null until a load succeeds.
        /// </summary>
        private static volatile LexiconSnapshot? _current;
        /// <summary>
        /// Shared empty fallbacks handed to every caller whose index is out of range; each miss
        /// gets the same instance.
        /// </summary>
        private static readonly HashSet<string> _emptySet = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-sensitive fallback used for the word-set indexes that IsOrdinalWordSetParent marks.
        /// </summary>
        private static readonly HashSet<string> _emptyOrdinalSet = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, HashSet<string>> _emptyWordSetMap = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _emptyStringMap = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, PronounCharacterProfile> _emptyRoles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Must come after the empty fields above: static initializers run in textual order, and
        /// CreateSeed reads _emptyRoles, which would still be null if this line moved up.
        /// </summary>
        private static readonly LexiconSnapshot _seed = CreateSeed();
        /// <summary>
        /// Uses the same pattern that Activate substitutes for a null regex entry.
        /// </summary>
        private static readonly Regex _emptyRegex = new(HashHelper.LookupString(2149, 55040, 7, -554187965), RegexOptions.CultureInvariant);
        /// <summary>
        /// Case-insensitive property names apply when deserializing the roles and known-game
        /// sections.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The static field initializers run before this body, so _seed already exists by the time
        /// the handler can fire.
        /// </summary>
        static LexiconCache() =>
            EntitlementManager.EntitlementStateChanged += () => Activate();

        /// <summary>
        /// On a failed load this returns the unstored seed, so each access retries the embedded
        /// load until one succeeds.
        /// </summary>
        public static LexiconSnapshot Current => _current ?? Activate();

        public static double[] Weights => Current.Weights;

        public static Dictionary<string, PronounCharacterProfile> BuiltInRoles => Current.BuiltInRoles;

        public static KnownGameEntry[] KnownGameSeeds => Current.KnownGameSeeds;

        public static string GetPrompt(int slot)
        {
            var prompts = Current.Prompts;
            // The unsigned cast folds the negative check into one compare: -1 becomes 4294967295,
            // which is past any length, so it yields the empty string.
            return (uint)slot < (uint)prompts.Length ? prompts[slot] : string.Empty;
        }

        public static HashSet<string> GetEraLexicon(int era)
        {
            var eras = Current.EraLexicons;
            return (uint)era < (uint)eras.Length ? eras[era] : _emptySet;
        }

        public static Regex GetPronounRegex(int index)
        {
            var regexes = Current.PronounRegexes;
            return (uint)index < (uint)regexes.Length ? regexes[index] : _emptyRegex;
        }

        /// <summary>
        /// The fallback's comparer follows the same index rule used when the sets are built, so a
        /// miss at index 15 returns the case-sensitive empty set.
        /// </summary>
        public static HashSet<string> GetWordSet(int index)
        {
            var sets = Current.WordSets;
            if ((uint)index < (uint)sets.Length) return sets[index];
            return IsOrdinalWordSetParent(index) ? _emptyOrdinalSet : _emptySet;
        }

        public static Dictionary<string, HashSet<string>> GetWordSetMap(int index)
        {
            var maps = Current.WordSetMaps;
            return (uint)index < (uint)maps.Length ? maps[index] : _emptyWordSetMap;
        }

        public static Dictionary<string, string> GetStringMap(int index)
        {
            var maps = Current.StringMaps;
            return (uint)index < (uint)maps.Length ? maps[index] : _emptyStringMap;
        }

        /// <summary>
        /// Indexes 15, 58 and 59 compare words case-sensitively, both in Activate and in the
        /// GetWordSet fallback; the two uses must stay in step.
        /// </summary>
        private static bool IsOrdinalWordSetParent(int index) =>
            index == 15 || (index >= 58 && index <= 59);

        /// <summary>
        /// Double-checked locking: a fast unlocked read, then a second read inside the lock so only
        /// one thread parses and publishes.
        /// </summary>
        private static LexiconSnapshot Activate()
        {
            var current = _current;
            if (current is not null) return current;

            lock (Gate)
            {
                current = _current;
                if (current is not null) return current;

                byte[]? raw = ResourceCrypto.TryLoadEmbedded(typeof(LexiconCache).Assembly, HashHelper.LookupString(2150, 55047, 26, -171152095));
                // Returning the seed without assigning _current leaves the cache unloaded, so a
                // later call tries again.
                if (raw is null || raw.Length == 0) return _seed;

                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;

                    // GetProperty throws when a key is absent, which makes weights, prompts, eras
                    // and regexes required; the catch turns that into the seed. The later sections
                    // use TryGetProperty and are optional.
                    var weightsEl = root.GetProperty(HashHelper.LookupString(1979, 53977, 1, -2039867979));
                    var weights = new double[weightsEl.GetArrayLength()];
                    int wi = 0;
                    foreach (var w in weightsEl.EnumerateArray())
                        weights[wi++] = w.GetDouble();

                    var promptsEl = root.GetProperty(HashHelper.LookupString(2151, 55073, 1, -902999413));
                    var prompts = new string[promptsEl.GetArrayLength()];
                    int pi = 0;
                    foreach (var pr in promptsEl.EnumerateArray())
                        prompts[pi++] = pr.GetString() ?? string.Empty;

                    var erasEl = root.GetProperty(HashHelper.LookupString(2152, 55074, 1, -1228481455));
                    var eras = new HashSet<string>[erasEl.GetArrayLength()];
                    int ei = 0;
                    foreach (var era in erasEl.EnumerateArray())
                    {
                        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var jw in era.EnumerateArray())
                        {
                            var wordPr = jw.GetString();
                            // Null or empty words are dropped rather than added to the set.
                            if (!string.IsNullOrEmpty(wordPr))
                                set.Add(wordPr);
                        }
                        eras[ei++] = set;
                    }

                    var regexesEl = root.GetProperty(HashHelper.LookupString(2153, 55075, 1, -1371453823));
                    var regexes = new Regex[regexesEl.GetArrayLength()];
                    int ri = 0;
                    foreach (var re in regexesEl.EnumerateArray())
                    {
                        var patternPr = re.GetString() ?? HashHelper.LookupString(2149, 55040, 7, -554187965);
                        RegexOptions opts = RegexOptions.CultureInvariant;
                        // Only positions 11, 12, 15, 24, 25 and 32 to 35 keep case; all others get
                        // IgnoreCase. For example, index 13 gets Singleline plus IgnoreCase, while
                        // index 33 keeps only CultureInvariant. An invalid pattern throws and
                        // sends the whole load to the seed.
                        bool keepCase = ri is 11 or 12 or 15 or 24 or 25 or (>= 32 and <= 35);
                        if (ri == 13)
                            opts |= RegexOptions.Singleline;
                        if (!keepCase)
                            opts |= RegexOptions.IgnoreCase;
                        regexes[ri++] = new Regex(patternPr, opts);
                    }

                    var sets = Array.Empty<HashSet<string>>();
                    if (root.TryGetProperty(HashHelper.LookupString(2154, 55076, 2, -614314195), out var setsEl))
                    {
                        sets = new HashSet<string>[setsEl.GetArrayLength()];
                        int si = 0;
                        foreach (var set in setsEl.EnumerateArray())
                        {
                            // The comparer depends on the array position, so reordering the JSON
                            // sets changes how their words match.
                            var entry = new HashSet<string>(
                                IsOrdinalWordSetParent(si) ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
                            foreach (var jw in set.EnumerateArray())
                            {
                                var wordPr = jw.GetString();
                                if (!string.IsNullOrEmpty(wordPr)) entry.Add(wordPr);
                            }
                            sets[si++] = entry;
                        }
                    }

                    var mapSets = Array.Empty<Dictionary<string, HashSet<string>>>();
                    if (root.TryGetProperty(HashHelper.LookupString(2155, 55078, 2, -902534941), out var mapSetsEl))
                    {
                        mapSets = new Dictionary<string, HashSet<string>>[mapSetsEl.GetArrayLength()];
                        int si = 0;
                        foreach (var map in mapSetsEl.EnumerateArray())
                        {
                            var entry = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                            foreach (var prop in map.EnumerateObject())
                            {
                                var inner = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (var jw in prop.Value.EnumerateArray())
                                {
                                    var wordPr = jw.GetString();
                                    if (!string.IsNullOrEmpty(wordPr)) inner.Add(wordPr);
                                }
                                // The indexer overwrites, so a property name repeated in one
                                // object keeps its last value.
                                entry[prop.Name] = inner;
                            }
                            mapSets[si++] = entry;
                        }
                    }

                    var stringMaps = Array.Empty<Dictionary<string, string>>();
                    if (root.TryGetProperty(HashHelper.LookupString(2156, 55080, 2, -1231941045), out var stringMapEl))
                    {
                        stringMaps = new Dictionary<string, string>[stringMapEl.GetArrayLength()];
                        int si = 0;
                        foreach (var map in stringMapEl.EnumerateArray())
                        {
                            var entry = new Dictionary<string, string>(
                                si == 1 ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
                            foreach (var prop in map.EnumerateObject())
                                entry[prop.Name] = prop.Value.GetString() ?? string.Empty;
                            stringMaps[si++] = entry;
                        }
                    }

                    var roles = new Dictionary<string, PronounCharacterProfile>(StringComparer.OrdinalIgnoreCase);
                    if (root.TryGetProperty(HashHelper.LookupString(2157, 55082, 5, -441014239), out var rolesEl))
                    {
                        // A JSON null here yields a null dict and leaves roles empty.
                        var dict = JsonSerializer.Deserialize<Dictionary<string, PronounCharacterProfile>>(
                            rolesEl.GetRawText(), _jsonOptions);
                        if (dict is not null)
                        {
                            // Copying into the case-insensitive dictionary means keys that differ
                            // only in case collapse into one, with the last copied winning.
                            foreach (var kv in dict) roles[kv.Key] = kv.Value;
                        }
                    }

                    var known = Array.Empty<KnownGameEntry>();
                    if (root.TryGetProperty(HashHelper.LookupString(2158, 55087, 5, -1791054141), out var knownEl))
                    {
                        var parsed = JsonSerializer.Deserialize<KnownGameEntry[]>(knownEl.GetRawText(), _jsonOptions);
                        // A JSON null section becomes an empty array rather than null.
                        known = parsed ?? Array.Empty<KnownGameEntry>();
                    }

                    // Assigned inside the lock, so this store is the single point where a loaded
                    // snapshot becomes visible.
                    return _current = new LexiconSnapshot(true, weights, prompts, eras, regexes, sets, mapSets, stringMaps, roles, known);
                }
                catch
                {
                    // Any parse or format error falls back to the seed without caching it.
                    return _seed;
                }
            }
        }

        /// <summary>
        /// The seed is marked not hydrated, and every part except Weights is empty.
        /// </summary>
        private static LexiconSnapshot CreateSeed() => new(
            hydrated: false,
            weights: EmptyWeights(),
            prompts: Array.Empty<string>(),
            eraLexicons: Array.Empty<HashSet<string>>(),
            pronounRegexes: Array.Empty<Regex>(),
            wordSets: Array.Empty<HashSet<string>>(),
            wordSetMaps: Array.Empty<Dictionary<string, HashSet<string>>>(),
            stringMaps: Array.Empty<Dictionary<string, string>>(),
            builtInRoles: _emptyRoles,
            knownGameSeeds: Array.Empty<KnownGameEntry>());

        private static double[] EmptyWeights()
        {
            // 48 entries, each set to 1.0, so Weights is never empty before a load. A loaded
            // snapshot's length comes from the JSON instead.
            var weights = new double[48];
            for (int i = 0; i < weights.Length; i++) weights[i] = 1.0;
            return weights;
        }
    }
}
