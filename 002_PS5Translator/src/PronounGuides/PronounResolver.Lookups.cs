/*
 * Decides whether a speaker is silent, whether a string looks like a person's name, and whether
 * two names refer to the same speaker, using case, space, suffix and edit-distance tests. Profiles
 * and pair rules are searched in the game's guide document first, then the default game's
 * document; profile lookups then fall back to built-in roles and finally to the override
 * documents. The remaining helpers combine tones, build order-independent pair keys, normalize
 * game ids, migrate old guide schemas, copy or clone guide documents and track pending save tasks
 * under a lock.
 */
using App;
using PS5Translator.Core.Pronouns;
using System.Text;
using System.Text.Json;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Animals in NonConversationalAnimals are always silent; otherwise the entity is silent only
    /// when its profile has a role accepted by IsGenderedRole, unless the scene state has upgraded
    /// it to verbal.
    /// </summary>
    private bool IsSilentSpeaker(string gameId, string translationEntity)
    {
        if (NonConversationalAnimals.Contains(translationEntity))
        {
            return true;
        }
        // A successful translation lookup swaps in the scene name, so the scene state and the
        // profiles are keyed by that name rather than the translated one.
        string entityKey = TryLookupTranslation(gameId, translationEntity, out var sceneName)
            ? sceneName
            : translationEntity;
        // This check comes before the profile lookup, so a verbal upgrade wins over a gendered
        // role.
        if (sceneStates.TryGetValue(gameId, out var state) && state.VerbalUpgradedEntities.Contains(entityKey))
        {
            return false;
        }
        var profile = FindCharacterProfile(gameId, entityKey);
        return profile != null && IsGenderedRole(profile.Role);
    }

    /// <summary>
    /// Heuristic name test: rejects blank, over-long, animal and symbol-bearing strings, and lets
    /// known roles or characters bypass most of the shape rules.
    /// </summary>
    private bool IsPersonName(string gameId, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 28)
        {
            return false;
        }

        if (NonConversationalAnimals.Contains(name.Trim()))
        {
            return false;
        }

        // Two-letter or one-letter names pass only when they are a known role or character.
        if (name.Length < 3 && !IsKnownRoleOrCharacter(gameId, name))
        {
            return false;
        }

        // Only letters, spaces, apostrophes, hyphens and periods are allowed, so "O'Neil" passes
        // the loop but "Ann3" is rejected.
        int letterCount = 0;
        foreach (char character in name)
        {
            if (char.IsLetter(character))
            {
                letterCount++;
            }
            else if (character is not (' ' or '\'' or '-' or '.'))
            {
                return false;
            }
        }

        if (letterCount < 2)
        {
            return false;
        }

        // A lowercase start is accepted only for a known role or character.
        if (!char.IsUpper(name[0]))
        {
            return IsKnownRoleOrCharacter(gameId, name);
        }

        int firstSpace = name.IndexOf(' ');
        // A single leading letter followed by a space, as in "A man", is never a name.
        if (firstSpace == 1)
        {
            return false;
        }

        // For unknown multi-word names the last word must be capitalized, and each middle word
        // must be capitalized or listed in LowercaseNameParticles.
        if (firstSpace > 1 && !IsKnownRoleOrCharacter(gameId, name))
        {
            string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2)
            {
                string lastWord = words[words.Length - 1];
                if (lastWord.Length == 0 || !char.IsUpper(lastWord[0]))
                {
                    return false;
                }

                for (int i = 1; i < words.Length - 1; i++)
                {
                    string word = words[i];
                    if (word.Length > 0 && !char.IsUpper(word[0]) && !LowercaseNameParticles.Contains(word))
                    {
                        return false;
                    }
                }
            }
        }

        // Unknown names must also reach a SpeakerParser score of at least 6.
        if (!IsKnownRoleOrCharacter(gameId, name) && SpeakerParser.ScoreSpeakerName(name) < 6)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries progressively looser tests and returns at the first that passes: exact text ignoring
    /// case, then the same with spaces removed, suffix variants, a prefix test, then edit-distance
    /// tests.
    /// </summary>
    internal static bool NamesMatch(string selectedEntity, string speaker)
    {
        if (string.Equals(selectedEntity, speaker, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Removing spaces lets "Mary Ann" match "MaryAnn".
        string normalizedSelected = selectedEntity.Contains(' ') ? selectedEntity.Replace(" ", string.Empty) : selectedEntity;
        string normalizedSpeaker = speaker.Contains(' ') ? speaker.Replace(" ", string.Empty) : speaker;
        if (string.Equals(normalizedSelected, normalizedSpeaker, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IsSuffixVariant(normalizedSelected, normalizedSpeaker) || IsSuffixVariant(normalizedSpeaker, normalizedSelected))
        {
            return true;
        }

        int shorterLength = Math.Min(normalizedSelected.Length, normalizedSpeaker.Length);
        int longerLength = Math.Max(normalizedSelected.Length, normalizedSpeaker.Length);
        // Names shorter than 3 characters never get the fuzzy tests.
        if (shorterLength < 3)
        {
            return false;
        }

        // Compares the shorter name with the same-length prefix of the longer one: "Alex" against
        // "Alexa" gives lengths 4 and 5, prefix "alex", distance 0, so they match.
        if (longerLength >= 5 && shorterLength < longerLength && longerLength - shorterLength <= 4)
        {
            string shorter = normalizedSelected.Length <= normalizedSpeaker.Length ? normalizedSelected.ToLowerInvariant() : normalizedSpeaker.ToLowerInvariant();
            string longer = normalizedSelected.Length <= normalizedSpeaker.Length ? normalizedSpeaker.ToLowerInvariant() : normalizedSelected.ToLowerInvariant();
            if (LevenshteinDistance(shorter, longer[..shorter.Length]) <= 1)
            {
                return true;
            }
        }

        // Beyond this point length differences of more than 2 are rejected outright.
        if (longerLength - shorterLength > 2)
        {
            return false;
        }

        string left = normalizedSelected.ToLowerInvariant();
        string right = normalizedSpeaker.ToLowerInvariant();
        int distance = LevenshteinDistance(left, right);
        if (distance <= 1 && longerLength - shorterLength <= 1)
        {
            return true;
        }

        // The quote-normalized retry runs only when normalization actually changed one of the
        // strings.
        string normalizedLeft = SpeakerParser.NormalizeQuotes(left);
        string normalizedRight = SpeakerParser.NormalizeQuotes(right);
        if ((normalizedLeft != left || normalizedRight != right) &&
            Math.Abs(normalizedLeft.Length - normalizedRight.Length) <= 1 &&
            LevenshteinDistance(normalizedLeft, normalizedRight) <= 1)
        {
            return true;
        }

        // For longer names up to 3 edits are allowed if similarity is at least 0.5: "Stephen" and
        // "Steven" have distance 2 and similarity 1 - 2/7 ≈ 0.71, so the trigram or subsequence
        // test decides.
        if (shorterLength >= 5 && distance <= 3 && 1.0 - (double)distance / longerLength >= 0.50 &&
            (SpeakerParser.SharesTrigram(left, right) ||
             SpeakerParser.LongestCommonSubsequenceLength(left, right) >= 4))
        {
            return true;
        }

        // Last resort: names of 6 or more characters that differ by exactly 2 edits but share
        // first and last letters.
        return shorterLength >= 6 && distance == 2 && left[0] == right[0] && left[^1] == right[^1];
    }

    /// <summary>
    /// True when the longer string is exactly one character longer, starts uppercase and ends with
    /// the lowercase-initial abbreviation, for example "ami" against "Nami".
    /// </summary>
    private static bool IsSuffixVariant(string abbreviation, string longer)
    {
        if (abbreviation.Length < 2 || longer.Length != abbreviation.Length + 1)
        {
            return false;
        }

        return char.IsUpper(longer[0]) &&
               char.IsLower(abbreviation[0]) &&
               longer.EndsWith(abbreviation, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Standard two-row edit distance; rows of up to 65 ints live on the stack and larger ones are
    /// heap-allocated.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        int leftLength = left.Length;
        int rightLength = right.Length;
        Span<int> previous = rightLength <= 64 ? stackalloc int[rightLength + 1] : new int[rightLength + 1];
        Span<int> current = rightLength <= 64 ? stackalloc int[rightLength + 1] : new int[rightLength + 1];
        for (int j = 0; j <= rightLength; j++)
        {
            previous[j] = j;
        }

        for (int i = 1; i <= leftLength; i++)
        {
            current[0] = i;
            for (int j = 1; j <= rightLength; j++)
            {
                int replacement = left[i - 1] == right[j - 1] ? 0 : 1;
                int deletion = previous[j] + 1;
                int insertion = current[j - 1] + 1;
                int substitution = previous[j - 1] + replacement;
                current[j] = Math.Min(Math.Min(deletion, insertion), substitution);
            }

            // Copying the finished row into previous means previous holds the last row after the
            // loop; an empty left string returns the right length.
            current.CopyTo(previous);
        }

        return previous[rightLength];
    }

    /// <summary>
    /// The game's own guide wins over the default guide for the same compact key.
    /// </summary>
    private bool TryGetPairRule(string gameId, string compactKey, out PronounPairRule? rule)
    {
        if (guideDocuments.TryGetValue(gameId, out var document) && document.Pairs.TryGetValue(compactKey, out rule))
        {
            return true;
        }
        if (guideDocuments.TryGetValue(DEFAULT_GAME_ID, out var defaultDocument) && defaultDocument.Pairs.TryGetValue(compactKey, out rule))
        {
            return true;
        }
        rule = null;
        return false;
    }

    /// <summary>
    /// Only the override documents are consulted here, with no fallback to the default game.
    /// </summary>
    private bool TryGetOverridePairRule(string gameId, string key, out PronounPairRule? rule)
    {
        if (documentsByGameId.TryGetValue(gameId, out var document) && document.Pairs.TryGetValue(key, out rule))
        {
            return true;
        }
        rule = null;
        return false;
    }

    /// <summary>
    /// Search order is game characters, game roles, default characters, default roles, built-in
    /// roles, then override characters, so an override entry is used only when no earlier source
    /// has the name.
    /// </summary>
    private PronounCharacterProfile? FindCharacterProfile(string gameId, string character)
    {
        if (guideDocuments.TryGetValue(gameId, out var document))
        {
            if (document.Characters.TryGetValue(character, out var gameProfile))
            {
                return gameProfile;
            }
            if (document.Roles.TryGetValue(character, out var gameRole))
            {
                return gameRole;
            }
        }
        if (guideDocuments.TryGetValue(DEFAULT_GAME_ID, out var defaultDocument))
        {
            if (defaultDocument.Characters.TryGetValue(character, out var sharedProfile))
            {
                return sharedProfile;
            }
            if (defaultDocument.Roles.TryGetValue(character, out var sharedRole))
            {
                return sharedRole;
            }
        }
        if (BuiltInRoles.TryGetValue(character, out var builtIn))
        {
            return builtIn;
        }
        return documentsByGameId.TryGetValue(gameId, out var overrideDocument) && overrideDocument.Characters.TryGetValue(character, out var overrideProfile)
            ? overrideProfile
            : null;
    }

    /// <summary>
    /// Intimate needs both sides, Formal needs either side, Casual needs both; anything else is
    /// Neutral, so Casual with Intimate gives Neutral and Intimate with Formal gives Formal.
    /// </summary>
    private static PronounTone CombineTones(PronounCharacterProfile? speaker, PronounCharacterProfile? listener)
    {
        var speakerTone = ParseTone(speaker?.DefaultTone);
        var listenerTone = ParseTone(listener?.DefaultTone);
        if (speakerTone == PronounTone.Intimate && listenerTone == PronounTone.Intimate)
        {
            return PronounTone.Intimate;
        }
        if (speakerTone == PronounTone.Formal || listenerTone == PronounTone.Formal)
        {
            return PronounTone.Formal;
        }
        if (speakerTone == PronounTone.Casual && listenerTone == PronounTone.Casual)
        {
            return PronounTone.Casual;
        }
        return PronounTone.Neutral;
    }

    /// <summary>
    /// Harsh words map to Intimate; null, blank or unknown values map to Neutral.
    /// </summary>
    private static PronounTone ParseTone(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "aggressive" or "crude" or "harsh" or "rude" => PronounTone.Intimate,
            "casual" or "informal" => PronounTone.Casual,
            "polite" or "respectful" or "special" => PronounTone.Formal,
            _ => PronounTone.Neutral
        };
    }

    /// <summary>
    /// Blank self or other terms become null and the rest are trimmed; source records where the
    /// rule came from.
    /// </summary>
    private static ResolvedPronounRule BuildResolvedPair(PronounPairRule rule, string source)
    {
        return new ResolvedPronounRule(
            string.IsNullOrWhiteSpace(rule.Self) ? null : rule.Self.Trim(),
            string.IsNullOrWhiteSpace(rule.Other) ? null : rule.Other.Trim(),
            rule.ResolveSelfPlural(),
            rule.ResolveTone(),
            source);
    }

    /// <summary>
    /// Orders the two names case-insensitively so both directions share one key: speaker "Bob" and
    /// listener "alice" in game g give "g/alice/Bob".
    /// </summary>
    private static string BuildPairKey(string gameId, string speaker, string listener)
    {
        return string.Compare(speaker, listener, StringComparison.OrdinalIgnoreCase) > 0
            ? $"{gameId}/{listener}/{speaker}"
            : $"{gameId}/{speaker}/{listener}";
    }

    private static string NormalizeGameId(string? gameId)
    {
        return string.IsNullOrWhiteSpace(gameId) ? DEFAULT_GAME_ID : gameId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// "foo.guide.json" yields "foo.guide" without its extension and then "foo"; a file named just
    /// ".guide" or lacking the suffix maps to the default game.
    /// </summary>
    private static string GameIdFromPath(string filePath)
    {
        string fileName = Path.GetFileNameWithoutExtension(filePath);
        if (fileName.EndsWith(".guide", StringComparison.OrdinalIgnoreCase) && fileName.Length > ".guide".Length)
        {
            return fileName[..^".guide".Length].ToLowerInvariant();
        }
        return DEFAULT_GAME_ID;
    }

    /// <summary>
    /// Characters other than letters, digits, hyphens and underscores become underscores, so "my
    /// game!" gives "my_game_"; empty input gives the default game id.
    /// </summary>
    private static string ToIdentifierSlug(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (char character in value)
        {
            builder.Append(char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_');
        }
        return builder.Length == 0 ? DEFAULT_GAME_ID : builder.ToString();
    }

    private static HashSet<string> LegacyExclusivePlurals => LexiconCache.GetWordSet(31);

    /// <summary>
    /// Mutates the document in place: for formal pairs whose self plural is in the legacy set it
    /// clears that plural, then stamps version 2; returns false and changes nothing for version 2
    /// or later.
    /// </summary>
    private static bool MigrateToSchemaV2(PronounGuideDocument document)
    {
        if (document.SchemaVersion >= 2)
        {
            return false;
        }
        foreach (var pair in document.Pairs.Values)
        {
            if (pair.ResolveTone() == PronounTone.Formal &&
                !string.IsNullOrWhiteSpace(pair.SelfPlural) &&
                LegacyExclusivePlurals.Contains(pair.SelfPlural.Trim()))
            {
                pair.SelfPlural = null;
            }
        }
        document.SchemaVersion = 2;
        return true;
    }

    /// <summary>
    /// Builds a new document under the given game id with every key trimmed; keys that become equal
    /// after trimming keep the later entry.
    /// </summary>
    private static PronounGuideDocument CopyWithGameId(string gameId, PronounGuideDocument source)
    {
        var document = new PronounGuideDocument { SchemaVersion = source.SchemaVersion, GameId = gameId };
        foreach (var (key, value) in source.Characters)
        {
            document.Characters[key.Trim()] = value;
        }
        foreach (var (key, value) in source.Roles)
        {
            document.Roles[key.Trim()] = value;
        }
        foreach (var (key, value) in source.Pairs)
        {
            document.Pairs[key.Trim()] = value;
        }
        return document;
    }

    /// <summary>
    /// Deep copy by JSON round trip; a null result falls back to an empty document with the
    /// source's game id.
    /// </summary>
    private static PronounGuideDocument CloneGuide(PronounGuideDocument source)
    {
        return JsonSerializer.Deserialize<PronounGuideDocument>(JsonSerializer.Serialize(source, jsonOptions), jsonOptions) ?? new PronounGuideDocument { GameId = source.GameId };
    }

    /// <summary>
    /// Completed tasks are pruned under the lock before adding, so the list holds only unfinished
    /// saves plus the new one.
    /// </summary>
    private void TrackTask(Task save)
    {
        lock (syncLock)
        {
            pendingTasks.RemoveAll(task => task.IsCompleted);
            pendingTasks.Add(save);
        }
    }

    private static bool IsNeutralRole(string? value)
    {
        return value != null &&
               (value.Equals("bully", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("delinquent", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("goon", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("highclassfortunateson", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("highclasshero", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same list as IsNeutralRole plus "nerd".
    /// </summary>
    private static bool IsGenderedRole(string? value)
    {
        return value != null &&
               (value.Equals("bully", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("delinquent", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("goon", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("highclassfortunateson", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("nerd", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("highclasshero", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Profiles checked 3 or more times never count as speaking; otherwise only the nerd and
    /// highclasshero roles do.
    /// </summary>
    private static bool HasSpeakingRole(PronounCharacterProfile? profile)
    {
        if (profile == null || profile.EntityCheckCount >= 3)
        {
            return false;
        }
        return string.Equals(profile.Role, "nerd", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(profile.Role, "highclasshero", StringComparison.OrdinalIgnoreCase);
    }
}
