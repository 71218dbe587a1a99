/*
 * Decides whether a dialogue line is spoken to an animal companion rather than to the listener,
 * and builds an instruction note for the translator when it is. TryResolvePetSpeaker reads and
 * updates the per-game SceneState: an active-pet record (speaker, name, expiry) and a short
 * post-mount window in which the speaker label may be dropped. Its branches run in a fixed
 * priority: clear on a family vocative, open the window, address the pet, consume the window,
 * accept a recently seen vocative, then extend an active pet. The static helpers are lowercase or
 * token matchers over looked-up word lists, and BuildPromptNote assembles the returned note.
 */
using System;
using System.Collections.Generic;
using App;
using PS5Translator.Core;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    private static HashSet<string> GenericHumanAddressNouns
    {
        get
        {
            return LexiconCache.GetWordSet(26);
        }
    }

    /// <summary>
    /// Used by IsPlainStatement to reject a line by its first token; whether that match ignores
    /// case depends on the comparer the cached set was built with.
    /// </summary>
    private static HashSet<string> HumanConversationalGreetingLeads
    {
        get
        {
            return LexiconCache.GetWordSet(27);
        }
    }

    /// <summary>
    /// Returns true when the line should carry a pet-related prompt note. petName may still be null
    /// on success, and omitSpeaker is set only by the post-window branch. Each success path writes
    /// SceneState fields, so calling it twice for the same line can change the outcome.
    /// </summary>
    private bool TryResolvePetSpeaker(string gameId, string speaker, string defaultListener, string text, DateTimeOffset nowUtc, out string petName, out string promptNote, out bool omitSpeaker)
    {
        petName = null;
        promptNote = null;
        omitSpeaker = false;
        // This method never creates a SceneState, so a game with no recorded scene gets no pet
        // handling at all.
        if (string.IsNullOrWhiteSpace(text) || !sceneStates.TryGetValue(gameId, out SceneState state))
        {
            return false;
        }

        // A family-style address means a human is being spoken to, so the pet and the omit window
        // are dropped. Only the speaker and name fields are nulled; the expiry times stay, but
        // they do nothing because every check first matches the speaker.
        if (ContainsFamilyVocative(text) || state.CurrentTurnHasExplicitVocative)
        {
            state.ActivePetSpeaker = null;
            state.ActivePetName = null;
            state.PostMountOmitSpeaker = null;
            return false;
        }

        bool omitWindowHit = false;
        bool hasPronoun = ContainsPronoun(text) || DetectGenderedPronouns(text, out _, out _) || ContainsSecondPersonPronoun(text);
        // A pending window is used at most once. Once expired it is discarded; inside it, the
        // first line with any pronoun consumes it and sets omitWindowHit. A line with no pronoun
        // leaves it open.
        if (string.Equals(state.PostMountOmitSpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            if (nowUtc > state.PostMountOmitUntilUtc)
            {
                state.PostMountOmitSpeaker = null;
                state.PostMountOmitUntilUtc = DateTimeOffset.MinValue;
            }
            else if (hasPronoun)
            {
                omitWindowHit = true;
                state.PostMountOmitSpeaker = null;
                state.PostMountOmitUntilUtc = DateTimeOffset.MinValue;
            }
        }

        ResolvedPronounRule pronouns = ResolvePronounSet(gameId, speaker, defaultListener);
        PronounCharacterProfile listenerProfile = string.IsNullOrWhiteSpace(defaultListener) ? null : FindCharacterProfile(gameId, defaultListener);
        VoiceGender listenerGender = string.IsNullOrWhiteSpace(defaultListener) ? VoiceGender.Unknown : GenderInference.GetVoiceGender(defaultListener, listenerProfile);
        // The three tiers exclude each other: a line holding both a pet keyword and a strong term
        // counts only as keyword, and a weak term is tested only when neither matched.
        // AnalyzeNameSuffix runs independently of all three.
        bool hasPetKeyword = ContainsPetKeyword(text);
        bool hasStrongPetTerm = !hasPetKeyword && ContainsStrongPetTerm(text);
        bool hasWeakPetTerm = !hasPetKeyword && !hasStrongPetTerm && ContainsWeakPetTerm(text);
        bool hasPetTerm = AnalyzeNameSuffix(text, out bool isFeminineTerm, out bool isPluralTerm);
        // The expiry check is inclusive, so a line stamped exactly at ActivePetUntilUtc still
        // counts as active.
        bool petActive = string.Equals(state.ActivePetSpeaker, speaker, StringComparison.OrdinalIgnoreCase) && nowUtc <= state.ActivePetUntilUtc;

        bool otherIsElder = !string.IsNullOrWhiteSpace(pronouns.Other) && ElderOrSuperiorPronouns.Contains(pronouns.Other);
        // A plural term never fits. An elder or superior pronoun for the other party accepts
        // either gender; otherwise a feminine term needs a female listener and any other term a
        // male one, so an Unknown listener gender fits nothing.
        bool termFitsListener = !isPluralTerm
            && (otherIsElder || (isFeminineTerm ? listenerGender == VoiceGender.Female : listenerGender == VoiceGender.Male));

        string vocative = ExtractLeadingVocative(gameId, speaker, defaultListener, text, state);
        string namedPet = ExtractSpeakerName(gameId, speaker, text);
        string candidateName = namedPet ?? vocative;
        bool addressingListener = IsAddressingListener(gameId, speaker, defaultListener, state);
        bool isQuestionLike = hasPetKeyword || ContainsPronoun(text) || text.Contains('?');
        // A bare vocative counts as a known name only if it has already appeared in recent lines;
        // a name from ExtractSpeakerName counts at once.
        bool hasKnownName = !string.IsNullOrEmpty(namedPet) || (!string.IsNullOrEmpty(vocative) && AppearsInRecentLines(vocative, state));
        bool hasMultipleNames = string.IsNullOrEmpty(namedPet) && HasMultipleNameCandidates(gameId, speaker, defaultListener, text, state);

        // The window opens only when no pet is active and the line has no pet keyword, pronoun or
        // '?'. Example: a strong term with an empty defaultListener and no '?' qualifies, opens a
        // 16-second window and returns true; the active-pet fields are left untouched.
        bool startsOmitWindow = !petActive && !isQuestionLike
            && (hasKnownName
                || hasMultipleNames
                || (hasStrongPetTerm && (termFitsListener || string.IsNullOrWhiteSpace(defaultListener) || !string.IsNullOrEmpty(namedPet)))
                || (!hasPetTerm && hasWeakPetTerm));
        if (startsOmitWindow)
        {
            state.PostMountOmitSpeaker = speaker;
            state.PostMountOmitUntilUtc = nowUtc + TimeSpan.FromSeconds(16d);
            petName = namedPet;
            promptNote = HashHelper.LookupString(2957, 77104, 107, -18867291);
            return true;
        }

        // Strong terms are left out of the single-term clause, so a strong term that failed the
        // window test above falls through to the later branches. A plural term counts only while a
        // pet is already active.
        bool addressesPet = hasPetKeyword
            || (!string.IsNullOrEmpty(namedPet) && isQuestionLike)
            || (hasPetTerm && !isPluralTerm && !hasStrongPetTerm
                && (termFitsListener || string.IsNullOrWhiteSpace(defaultListener) || !string.IsNullOrEmpty(candidateName) || petActive))
            || (hasPetTerm && isPluralTerm && petActive);
        if (addressesPet)
        {
            state.ActivePetSpeaker = speaker;
            // With no new name the previous ActivePetName is kept, so an unnamed follow-up line
            // still reports the earlier name.
            if (!string.IsNullOrEmpty(candidateName))
            {
                state.ActivePetName = candidateName;
            }

            // This branch grants 22 seconds; the vocative and continuation branches below grant
            // 18.
            state.ActivePetUntilUtc = nowUtc + TimeSpan.FromSeconds(22d);
            petName = state.ActivePetName;
            if (!string.IsNullOrEmpty(petName))
            {
                state.LastSceneAnimalName = petName;
                state.LastSceneAnimalUtc = nowUtc;
                RegisterCharacter(gameId, petName, isFeminineTerm);
            }

            promptNote = BuildPromptNote(speaker, defaultListener, pronouns.Other, petName, isPluralTerm, addressingListener);
            return true;
        }

        // omitWindowHit was set only when hasPronoun held, and this test excludes gendered and
        // second-person pronouns on the same text. That leaves only ContainsPronoun as the source
        // of the hit, alongside a standalone second-person token.
        if (omitWindowHit
            && !ContainsNeutralPronoun(text)
            && !ContainsThirdPersonPronoun(text)
            && !PronounRewriter.IsQuestion(text)
            && !DetectGenderedPronouns(text, out _, out _)
            && !ContainsSecondPersonPronoun(text)
            && ContainsSecondPersonWord(text))
        {
            omitSpeaker = true;
            promptNote = HashHelper.LookupString(2958, 77211, 246, -1078420001);
            return true;
        }

        // Reached only when none of the tests above applied. The vocative is registered as
        // non-feminine because no term analysis backs it here.
        if (!string.IsNullOrEmpty(vocative) && AppearsInRecentLines(vocative, state))
        {
            state.ActivePetSpeaker = speaker;
            state.ActivePetName = vocative;
            state.ActivePetUntilUtc = nowUtc + TimeSpan.FromSeconds(18d);
            state.LastSceneAnimalName = vocative;
            state.LastSceneAnimalUtc = nowUtc;
            RegisterCharacter(gameId, vocative, false);
            petName = vocative;
            promptNote = BuildPromptNote(speaker, defaultListener, pronouns.Other, petName, false, addressingListener);
            return true;
        }

        // A continuation with no pet cue of its own: the pet stays current for 18 more seconds and
        // the stored name, if any, is reused.
        if (petActive)
        {
            state.ActivePetUntilUtc = nowUtc + TimeSpan.FromSeconds(18d);
            petName = state.ActivePetName;
            if (!string.IsNullOrEmpty(petName))
            {
                state.LastSceneAnimalName = petName;
                state.LastSceneAnimalUtc = nowUtc;
            }

            promptNote = BuildPromptNote(speaker, defaultListener, pronouns.Other, petName, false, addressingListener);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Concatenates looked-up fragments with the speaker, listener, pronoun and pet label. The
    /// label appears three times, so a change to its wording alters several sentences of the note.
    /// </summary>
    private static string BuildPromptNote(string speaker, string listener, string otherPronoun, string petName, bool isPlural, bool addressingListener)
    {
        // A named pet wraps the name in two fragments; otherwise the plural or singular generic
        // label is chosen.
        string petLabel = !string.IsNullOrWhiteSpace(petName)
            ? HashHelper.LookupString(2961, 77497, 18, -1723539475) + petName + HashHelper.LookupString(906, 29204, 1, -1627099735)
            : isPlural
                ? HashHelper.LookupString(2960, 77480, 17, -2070242557)
                : HashHelper.LookupString(2959, 77457, 23, -864171375);

        string listenerNote;
        // A blank listener or pronoun gets a fixed fallback sentence instead of the one naming
        // both.
        if (string.IsNullOrWhiteSpace(listener) || string.IsNullOrWhiteSpace(otherPronoun))
        {
            listenerNote = HashHelper.LookupString(2962, 77515, 74, -1534060785);
        }
        else
        {
            listenerNote = HashHelper.LookupString(2963, 77589, 15, -1659233321)
                + petLabel
                + HashHelper.LookupString(2964, 77604, 5, -866989973)
                + otherPronoun
                + HashHelper.LookupString(2865, 74085, 4, -347846905)
                + listener
                + HashHelper.LookupString(2880, 74679, 3, -321360351);
        }

        string addressNote = addressingListener
            ? HashHelper.LookupString(2966, 77866, 328, -828714083)
            : HashHelper.LookupString(2965, 77609, 257, -910634557);

        return HashHelper.LookupString(2967, 78194, 20, -508601723)
            + speaker
            + HashHelper.LookupString(2968, 78214, 32, -1093164571)
            + petLabel
            + HashHelper.LookupString(2969, 78246, 36, -1722140123)
            + addressNote
            + HashHelper.LookupString(2970, 78282, 9, -454081115)
            + petLabel
            + HashHelper.LookupString(2971, 78291, 8, -1878552539)
            + (string.IsNullOrWhiteSpace(petName)
                ? string.Empty
                : HashHelper.LookupString(2972, 78299, 3, -902601317) + petName + HashHelper.LookupString(2973, 78302, 2, -422382647))
            + HashHelper.LookupString(2974, 78304, 4, -617737421)
            + (isPlural
                ? HashHelper.LookupString(2976, 78330, 27, -178457653)
                : HashHelper.LookupString(2975, 78308, 22, -2011758455))
            + HashHelper.LookupString(2977, 78357, 16, -392422601)
            + petLabel
            + HashHelper.LookupString(2978, 78373, 82, -409736531)
            + listenerNote;
    }

    private static bool ContainsPetKeyword(string text)
    {
        // Matching is on substrings of the lowercased text, so a listed string also hits inside
        // longer words.
        string lower = text.ToLowerInvariant();
        return lower.Contains(HashHelper.LookupString(2979, 78455, 8, -674712343), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2980, 78463, 7, -435005735), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2982, 78485, 14, -563762353), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2983, 78499, 8, -199321919), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2984, 78507, 9, -988094939), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2981, 78470, 15, -1472512489), StringComparison.Ordinal);
    }

    private static bool ContainsStrongPetTerm(string text)
    {
        string lower = text.ToLowerInvariant();
        return lower.Contains(HashHelper.LookupString(2986, 78526, 9, -283881101), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2985, 78516, 10, -232466013), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2987, 78535, 12, -1124042093), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2988, 78547, 11, -903873825), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2989, 78558, 9, -202767721), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2991, 78576, 10, -1467343065), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2992, 78586, 9, -1865640425), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2993, 78595, 8, -275685879), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2990, 78567, 9, -883373021), StringComparison.Ordinal);
    }

    private static bool ContainsWeakPetTerm(string text)
    {
        string lower = text.ToLowerInvariant();
        return lower.Contains(HashHelper.LookupString(2994, 78603, 4, -1947969573), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2996, 78612, 5, -1449290517), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2997, 78617, 7, -360358687), StringComparison.Ordinal)
            || lower.Contains(HashHelper.LookupString(2995, 78607, 5, -1249776627), StringComparison.Ordinal);
    }

    /// <summary>
    /// Detects a short exclamation listing two or more distinct plausible names. Example: "Alpha,
    /// Bravo!" splits into "Alpha" and " Bravo", both trimmed and kept if plausible, giving 2 and
    /// true; "Alpha, Alpha!" gives one entry in the case-insensitive set and false.
    /// </summary>
    private bool HasMultipleNameCandidates(string gameId, string speaker, string defaultListener, string rawText, SceneState state)
    {
        if (!IsPlainStatement(rawText))
        {
            return false;
        }

        // Only '!' and ',' separate candidates, so names joined by spaces or "and" stay in one
        // part and are then rejected for containing a space.
        string[] parts = rawText.Split(new char[] { '!', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        HashSet<string> candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in parts)
        {
            string candidate = TrimToAlphanumeric(part.Trim());
            int length = candidate.Length;
            // Candidates of 3 to 18 characters pass; "Al" (2) is skipped.
            bool badLength = length < 3 || length > 18;
            if (badLength || candidate.Contains(' '))
            {
                continue;
            }

            // Apostrophes can survive the edge trimming inside a token, and such possessive or
            // contracted forms are not treated as names.
            if (candidate.Contains('\'') || candidate.Contains('’'))
            {
                continue;
            }

            if (IsPlausibleVocative(gameId, speaker, defaultListener, candidate, state))
            {
                candidates.Add(candidate);
            }
        }

        return candidates.Count >= 2;
    }

    /// <summary>
    /// True only for a non-blank line with no '?' that splits into 2 to 6 tokens, does not open
    /// with a listed greeting, and holds no blocking word.
    /// </summary>
    private static bool IsPlainStatement(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Contains('?'))
        {
            return false;
        }

        // Apostrophes are separators here, so a contraction splits into pieces and each piece is
        // checked against the blocking list.
        string[] words = text.Split(new char[]
        {
            ' ', ',', '.', '!', ';', ':', '—', '–', '"', '(',
            ')', '\'', '’'
        }, StringSplitOptions.RemoveEmptyEntries);
        int count = words.Length;
        if (count < 2 || count > 6)
        {
            return false;
        }

        if (HumanConversationalGreetingLeads.Contains(words[0]))
        {
            return false;
        }

        // The set is rebuilt on every call. Seven of its entries are the same lookups that
        // ContainsSecondPersonWord matches, so a line holding any of those words is never a plain
        // statement.
        HashSet<string> blockingWords = new HashSet<string>(StringComparer.Ordinal)
        {
            HashHelper.LookupString(2998, 78624, 1, -698002101),
            HashHelper.LookupString(1718, 51204, 9, -1315386165),
            HashHelper.LookupString(3006, 78650, 8, -753404937),
            HashHelper.LookupString(2999, 78625, 2, -2135962395),
            HashHelper.LookupString(1712, 51174, 2, -835612597),
            HashHelper.LookupString(1711, 51172, 2, -1185719537),
            HashHelper.LookupString(3000, 78627, 2, -1584631719),
            HashHelper.LookupString(1967, 53940, 2, -1742321203),
            HashHelper.LookupString(1713, 51176, 2, -1801328207),
            HashHelper.LookupString(3001, 78629, 2, -2008877357),
            HashHelper.LookupString(2040, 54268, 2, -222525201),
            HashHelper.LookupString(3002, 78631, 4, -2135321033),
            HashHelper.LookupString(1704, 51138, 4, -656437949),
            HashHelper.LookupString(1701, 51126, 4, -50717115),
            HashHelper.LookupString(3003, 78635, 4, -627176867),
            HashHelper.LookupString(244, 5169, 4, -389267829),
            HashHelper.LookupString(1702, 51130, 4, -794243765),
            HashHelper.LookupString(1703, 51134, 4, -885387333),
            HashHelper.LookupString(2119, 54579, 4, -1889392077),
            HashHelper.LookupString(3004, 78639, 6, -1857446963),
            HashHelper.LookupString(1716, 51188, 6, -1609953209),
            HashHelper.LookupString(1927, 53720, 3, -962860013),
            HashHelper.LookupString(1696, 51111, 3, -1248295905),
            HashHelper.LookupString(2039, 54265, 3, -1704510597),
            HashHelper.LookupString(1697, 51114, 3, -1137754137),
            HashHelper.LookupString(245, 5173, 3, -1603982579),
            HashHelper.LookupString(1695, 51108, 3, -89639439),
            HashHelper.LookupString(246, 5176, 3, -2063992251),
            HashHelper.LookupString(3005, 78645, 5, -1653640471),
            HashHelper.LookupString(1714, 51178, 5, -2093762903),
            HashHelper.LookupString(3007, 78658, 10, -429116123),
            HashHelper.LookupString(1717, 51194, 10, -806946533),
            HashHelper.LookupString(1710, 51165, 7, -974101635),
            HashHelper.LookupString(1709, 51158, 7, -1142082879)
        };

        foreach (string word in words)
        {
            // Tokens are lowercased before the ordinal lookup, so the entries must be stored
            // lowercase to match.
            if (blockingWords.Contains(word.ToLowerInvariant()))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ContainsSecondPersonWord(string text)
    {
        // Unlike IsPlainStatement, this split also breaks on '?' and '-'. It matches whole tokens
        // ignoring case, so a listed word inside a longer word does not count.
        string[] words = text.Split(new char[]
        {
            ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-',
            '"', '(', ')', '\'', '’'
        }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string word in words)
        {
            if (word.Equals(HashHelper.LookupString(2998, 78624, 1, -698002101), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(3002, 78631, 4, -2135321033), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(3004, 78639, 6, -1857446963), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(3000, 78627, 2, -1584631719), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(1967, 53940, 2, -1742321203), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(1927, 53720, 3, -962860013), StringComparison.OrdinalIgnoreCase)
                || word.Equals(HashHelper.LookupString(2999, 78625, 2, -2135962395), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true on the first listed term found anywhere in the text, checked in array order, so
    /// when two terms occur the earlier entry decides the flags. A term is plural when it ends in
    /// 's' and feminine when it contains the looked-up marker.
    /// </summary>
    private static bool AnalyzeNameSuffix(string text, out bool isFeminine, out bool isPlural)
    {
        isFeminine = false;
        isPlural = false;
        string lower = text.Trim().ToLowerInvariant();
        ReadOnlySpan<string> petTerms =
        [
            HashHelper.LookupString(3011, 78687, 6, -399775331),
            HashHelper.LookupString(3013, 78700, 7, -563714701),
            HashHelper.LookupString(3017, 78725, 6, -858189783),
            HashHelper.LookupString(3008, 78668, 6, -1643473353),
            HashHelper.LookupString(3009, 78674, 6, -1165750723),
            HashHelper.LookupString(3010, 78680, 7, -427355849),
            HashHelper.LookupString(3014, 78707, 7, -1945245099),
            HashHelper.LookupString(3012, 78693, 7, -2064371943)
        ];

        foreach (string term in petTerms)
        {
            if (lower.Contains(term, StringComparison.Ordinal))
            {
                isFeminine = term.Contains(HashHelper.LookupString(209, 4695, 4, -1461637615), StringComparison.Ordinal);
                isPlural = term.EndsWith('s');
                return true;
            }
        }

        // These two tests compare the end of the whole trimmed line, so trailing punctuation after
        // the word defeats them. The first sets feminine and the second leaves both flags false.
        if (lower.EndsWith(HashHelper.LookupString(3015, 78714, 5, -1423395405), StringComparison.Ordinal))
        {
            isFeminine = true;
            return true;
        }

        if (lower.EndsWith(HashHelper.LookupString(3016, 78719, 6, -1836866983), StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static bool ContainsFamilyVocative(string text)
    {
        // Apostrophes and parentheses are not separators here, so a possessive form stays one
        // token and must match the set as written. Case handling follows the set's own comparer.
        string[] words = text.Split(new char[]
        {
            ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-',
            '"'
        }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string word in words)
        {
            if (HumanFamilyVocatives.Contains(word))
            {
                return true;
            }
        }

        return false;
    }
}
