/*
 * Holds one lexicon's collections together as a single reference, so LexiconCache can swap
 * everything at once by replacing one snapshot. The constructor stores each argument as given, and
 * each property returns that same instance. The fields are readonly, but the arrays, sets and
 * dictionaries they point to can still be changed by any holder. IsHydrated is true for a snapshot
 * built from the resource and false for the seed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Pronouns;

namespace App
{
    /// <summary>
    /// Each getter in LexiconCache reads Current once and indexes into the arrays of this single
    /// snapshot.
    /// </summary>
    internal sealed class LexiconSnapshot
    {
        private readonly bool _hydrated;
        private readonly double[] _weights;
        private readonly string[] _prompts;
        private readonly HashSet<string>[] _eraLexicons;
        private readonly Regex[] _pronounRegexes;
        private readonly HashSet<string>[] _wordSets;
        private readonly Dictionary<string, HashSet<string>>[] _wordSetMaps;
        private readonly Dictionary<string, string>[] _stringMaps;
        private readonly Dictionary<string, PronounCharacterProfile> _builtInRoles;
        private readonly KnownGameEntry[] _knownGameSeeds;

        public LexiconSnapshot(
            bool hydrated,
            double[] weights,
            string[] prompts,
            HashSet<string>[] eraLexicons,
            Regex[] pronounRegexes,
            HashSet<string>[] wordSets,
            Dictionary<string, HashSet<string>>[] wordSetMaps,
            Dictionary<string, string>[] stringMaps,
            Dictionary<string, PronounCharacterProfile> builtInRoles,
            KnownGameEntry[] knownGameSeeds)
        {
            // No null checks or copies are made, so callers must pass non-null collections;
            // LexiconCache passes empty arrays in their place.
            _hydrated = hydrated;
            _weights = weights;
            _prompts = prompts;
            _eraLexicons = eraLexicons;
            _pronounRegexes = pronounRegexes;
            _wordSets = wordSets;
            _wordSetMaps = wordSetMaps;
            _stringMaps = stringMaps;
            _builtInRoles = builtInRoles;
            _knownGameSeeds = knownGameSeeds;
        }

        /// <summary>
        /// Lets callers tell the seed's empty defaults apart from real data without testing each
        /// collection.
        /// </summary>
        public bool IsHydrated => _hydrated;
        public double[] Weights => _weights;
        public string[] Prompts => _prompts;
        public HashSet<string>[] EraLexicons => _eraLexicons;
        public Regex[] PronounRegexes => _pronounRegexes;
        public HashSet<string>[] WordSets => _wordSets;
        public Dictionary<string, HashSet<string>>[] WordSetMaps => _wordSetMaps;
        public Dictionary<string, string>[] StringMaps => _stringMaps;
        public Dictionary<string, PronounCharacterProfile> BuiltInRoles => _builtInRoles;
        public KnownGameEntry[] KnownGameSeeds => _knownGameSeeds;
    }
}
