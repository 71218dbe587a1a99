/*
 * Works out which recent scene participant a speaker is addressing, using per-scene state held in
 * sceneStates: recent participants with last-seen times, recent lines, an active confrontation
 * target and the last mentioned entity. FindAddressee picks a listener from that state by recency
 * and by the pronoun relation between speaker and candidate. TryPivotListener handles a line whose
 * gendered pronouns do not fit the speaker's voice gender, and redirects the listener to another
 * participant after a chain of vetoes. When a pivot succeeds it writes back to the scene state, so
 * later calls see the new listener and mentioned entity. The remaining helpers scan English text
 * for person nouns, neutral pronouns and non-personal or collective wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using Support;

namespace PronounGuides
{
    public sealed partial class PronounResolver
    {
        /// <summary>
        /// Returns null when the scene is unknown or has no recent participants. An unexpired
        /// confrontation target wins outright; otherwise the result is the most recently seen
        /// eligible participant, preferring one whose resolved tone is Casual.
        /// </summary>
        private string? FindAddressee(
            string sceneKey,
            string speaker,
            string protagonist,
            DateTimeOffset now)
        {
            if (!sceneStates.TryGetValue(sceneKey, out var state) || state.RecentParticipants.Count == 0)
                return null;

            // The confrontation target is only used while now is at or before its expiry, and only
            // if it is neither the speaker, the protagonist nor a silent speaker.
            if (!string.IsNullOrEmpty(state.ActiveConfrontationTarget)
                && now <= state.ActiveConfrontationUntilUtc
                && !string.Equals(state.ActiveConfrontationTarget, speaker, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(state.ActiveConfrontationTarget, protagonist, StringComparison.OrdinalIgnoreCase)
                && !IsSilentSpeaker(sceneKey, state.ActiveConfrontationTarget))
            {
                return state.ActiveConfrontationTarget;
            }

            // MinValue seeds let any real last-seen time beat the starting value. Because the
            // comparisons are strict, a tie keeps the participant met first.
            string? best = null;
            DateTimeOffset bestSeen = DateTimeOffset.MinValue;
            string? recentFallback = null;
            DateTimeOffset recentFallbackSeen = DateTimeOffset.MinValue;

            foreach (var participant in state.RecentParticipants)
            {
                // Skips the speaker, the protagonist, silent speakers and anyone last seen more
                // than 90 seconds ago; for example, a participant seen 100 seconds before now is
                // dropped.
                if (string.Equals(participant.Key, speaker, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(participant.Key, protagonist, StringComparison.OrdinalIgnoreCase)
                    || IsSilentSpeaker(sceneKey, participant.Key)
                    || now - participant.Value > TimeSpan.FromSeconds(90))
                {
                    continue;
                }

                // Participants for whom PronounsAgree holds with the speaker are never chosen
                // here, not even as the fallback.
                if (PronounsAgree(sceneKey, speaker, participant.Key))
                    continue;

                // A non-Casual participant is only kept as a fallback, so a Casual one seen
                // earlier still beats a non-Casual one seen later.
                if (ResolvePronounSet(sceneKey, speaker, participant.Key).Tone != PronounTone.Casual)
                {
                    if (participant.Value > recentFallbackSeen)
                    {
                        recentFallback = participant.Key;
                        recentFallbackSeen = participant.Value;
                    }

                    continue;
                }

                if (participant.Value > bestSeen)
                {
                    best = participant.Key;
                    bestSeen = participant.Value;
                }
            }

            // The fallback is used only when no Casual participant qualified; if neither was found
            // the result is null.
            return best ?? recentFallback;
        }

        /// <summary>
        /// Expression-bodied, so each access calls LexiconCache.GetWordSet with word set 29.
        /// </summary>
        private static HashSet<string> ExternalFemalePersonNouns => LexiconCache.GetWordSet(29);

        /// <summary>
        /// Same as above, with word set 30.
        /// </summary>
        private static HashSet<string> ExternalMalePersonNouns => LexiconCache.GetWordSet(30);

        /// <summary>
        /// Returns true and sets pivotedListener only when every check passes; any early return
        /// leaves it null and the scene state untouched.
        /// </summary>
        private bool TryPivotListener(
            string sceneKey,
            string speaker,
            string protagonist,
            VoiceGender speakerVoiceGender,
            ResolvedPronounRule speakerTone,
            string lineEn,
            DateTimeOffset now,
            out string? pivotedListener)
        {
            pivotedListener = null;

            // Only a Female or Male voice can be contrasted with a line's pronouns; any other
            // value ends the check.
            if (speakerVoiceGender is not (VoiceGender.Female or VoiceGender.Male))
                return false;

            // At least two recent participants are needed, since the speaker and the protagonist
            // are excluded when candidates are picked.
            if (!sceneStates.TryGetValue(sceneKey, out var state) || state.RecentParticipants.Count < 2)
                return false;

            if (!DetectGenderedPronouns(lineEn, out var boyInLine, out var girlInLine))
                return false;

            // A male voice needs girl pronouns without boy pronouns in the line, and a female
            // voice the reverse; a line containing both kinds never pivots.
            if (speakerVoiceGender == VoiceGender.Male && (!girlInLine || boyInLine))
                return false;
            if (speakerVoiceGender == VoiceGender.Female && (!boyInLine || girlInLine))
                return false;

            // No pivot when speaker and protagonist already agree by PronounsAgree, or when the
            // line matches the non-personal or collective word lists.
            if (PronounsAgree(sceneKey, speaker, protagonist)
                || HasNonPersonalReference(lineEn)
                || HasCollectiveReference(lineEn))
            {
                return false;
            }

            // An entity mentioned within the last 45 seconds, other than the protagonist or
            // speaker, blocks the pivot if its inferred gender is Unknown or matches the speaker's
            // voice, since the pronoun may refer to it.
            if (!string.IsNullOrEmpty(state.LastMentionedEntity)
                && now - state.LastMentionedEntityUtc <= TimeSpan.FromSeconds(45)
                && !string.Equals(state.LastMentionedEntity, protagonist, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(state.LastMentionedEntity, speaker, StringComparison.OrdinalIgnoreCase))
            {
                var res = FindCharacterProfile(sceneKey, state.LastMentionedEntity);
                var entityGender = GenderInference.GetVoiceGender(state.LastMentionedEntity, res);
                if (entityGender == VoiceGender.Unknown || entityGender == speakerVoiceGender)
                    return false;
            }

            // A person noun or named character in the current line that HasConflictingPersonNoun
            // flags also blocks the pivot.
            if (HasConflictingPersonNoun(
                sceneKey,
                speaker,
                protagonist,
                speakerVoiceGender,
                lineEn))
            {
                return false;
            }

            // If the newest stored line is this very line from this speaker, it is left out so it
            // is not checked twice. Example: five stored lines with the last one a repeat give
            // sliceEnd 4 and sliceStart 1, so indices 3, 2 and 1 are scanned, newest first.
            var prevLines = state.RecentLines.ToArray();
            var lastIsSame = prevLines.Length > 0
                && string.Equals(prevLines[^1].Speaker, speaker, StringComparison.OrdinalIgnoreCase)
                && string.Equals(prevLines[^1].SourceEn, lineEn, StringComparison.Ordinal);
            var sliceEnd = lastIsSame ? prevLines.Length - 1 : prevLines.Length;
            var sliceStart = Math.Max(0, sliceEnd - 3);
            for (var i = sliceEnd - 1; i >= sliceStart; i--)
            {
                var prev = prevLines[i];
                // Each of those earlier lines is checked for person nouns the same way as the
                // current line.
                if (HasConflictingPersonNoun(
                    sceneKey,
                    speaker,
                    protagonist,
                    speakerVoiceGender,
                    prev.SourceEn))
                {
                    return false;
                }

                // Only earlier lines spoken by the protagonist are checked for pronouns; a
                // protagonist line using the same pronoun kind as the current line blocks the
                // pivot.
                if (!string.Equals(prev.Speaker, protagonist, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!DetectGenderedPronouns(prev.SourceEn, out var prevBoyInLine, out var prevGirlInLine))
                    continue;
                if (speakerVoiceGender == VoiceGender.Male && prevGirlInLine)
                    return false;
                if (speakerVoiceGender == VoiceGender.Female && prevBoyInLine)
                    return false;
            }

            string? best = null;
            DateTimeOffset bestSeen = DateTimeOffset.MinValue;
            int bestConfrontational = -1;
            int candidateCount = 0;

            // Candidates pass the same filters as in FindAddressee. candidateCount counts those
            // whose inferred gender matches the speaker's voice or is Unknown.
            foreach (var participant in state.RecentParticipants)
            {
                if (string.Equals(participant.Key, speaker, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(participant.Key, protagonist, StringComparison.OrdinalIgnoreCase)
                    || IsSilentSpeaker(sceneKey, participant.Key)
                    || now - participant.Value > TimeSpan.FromSeconds(90))
                {
                    continue;
                }

                var participantProfile = FindCharacterProfile(sceneKey, participant.Key);
                var participantGender = GenderInference.GetVoiceGender(participant.Key, participantProfile);
                if (participantGender == speakerVoiceGender || participantGender == VoiceGender.Unknown)
                    candidateCount++;

                // Score is 2 when PronounsAgree holds, otherwise 1 for a Casual tone and 0 for any
                // other; higher scores win and ties go to the most recently seen participant.
                var hostile = PronounsAgree(sceneKey, speaker, participant.Key) ? 2 : 0;
                var tender = ResolvePronounSet(sceneKey, speaker, participant.Key).Tone == PronounTone.Casual ? 1 : 0;
                var score = hostile > 0 ? 2 : tender;

                if (best == null
                    || score > bestConfrontational
                    || (score == bestConfrontational && participant.Value > bestSeen))
                {
                    best = participant.Key;
                    bestConfrontational = score;
                    bestSeen = participant.Value;
                }
            }

            // No candidate survived the filters.
            if (string.IsNullOrEmpty(best))
                return false;

            // When some candidate shares the speaker's voice gender or has an unknown gender, the
            // pivot is refused if the speaker's own tone is Casual.
            if (candidateCount > 0
                && speakerTone.Tone == PronounTone.Casual)
            {
                return false;
            }

            // With such candidates present, the best score must be at least 1 and the line must
            // contain no neutral pronoun.
            if (candidateCount > 0
                && (bestConfrontational < 1 || ContainsNeutralPronoun(lineEn)))
            {
                return false;
            }

            // A successful pivot records the chosen listener and marks the protagonist as the
            // entity just mentioned, time-stamped now, which feeds the 45-second check on later
            // calls.
            state.LastOtherSpeaker = best;
            state.LastMentionedEntity = protagonist;
            state.LastMentionedEntityUtc = now;
            pivotedListener = best;
            return true;
        }

        /// <summary>
        /// True when a token of lineEn is in the person-noun set of the gender opposite to
        /// expectedGender, or names a character whose profile exists, has a role that is not
        /// gendered, and infers to expectedGender. Blank text returns false.
        /// </summary>
        private bool HasConflictingPersonNoun(
            string sceneKey,
            string speaker,
            string protagonist,
            VoiceGender expectedGender,
            string lineEn)
        {
            if (string.IsNullOrWhiteSpace(lineEn))
                return false;

            // Male picks the female noun set; every other value, Unknown included, picks the male
            // set.
            var matchedSet = expectedGender == VoiceGender.Male
                ? ExternalFemalePersonNouns
                : ExternalMalePersonNouns;

            // Hyphens and dashes are separators here, so a hyphenated compound is checked as
            // separate words.
            var tokens = lineEn.Split(
                new[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var rawToken in tokens)
            {
                var token = rawToken;
                // A matching suffix is cut by dropping the last two characters, so a possessive
                // such as a name followed by 's is looked up as the bare name.
                if (token.EndsWith("'s", StringComparison.OrdinalIgnoreCase)
                    || token.EndsWith(HashHelper.LookupString(3032, 79015, 4, -1613042143), StringComparison.OrdinalIgnoreCase))
                {
                    token = token[..^2];
                }

                // Tokens shorter than two characters are skipped, and the noun set is checked
                // before the capital test, so lowercase nouns still count.
                if (token.Length < 2)
                    continue;

                if (matchedSet.Contains(token))
                    return true;

                // Only capitalised tokens are looked up as character names, and the speaker and
                // protagonist themselves are ignored.
                if (!char.IsUpper(token[0]))
                    continue;

                if (string.Equals(token, speaker, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(token, protagonist, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var profile = FindCharacterProfile(sceneKey, token);
                // Tokens without a profile, or whose profile role IsGenderedRole accepts, are
                // passed over.
                if (profile == null || IsGenderedRole(profile.Role))
                    continue;

                var gender = GenderInference.GetVoiceGender(token, profile);
                if (gender == expectedGender)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits on punctuation and on both apostrophe forms, so contraction pieces become tokens,
        /// then compares each lowercased token exactly with the looked-up strings; any match
        /// returns true.
        /// </summary>
        private static bool ContainsNeutralPronoun(string segment)
        {
            var tokens = segment.Split(
                new[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')', '\'', '’' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                var clean = token.ToLowerInvariant();
                if (clean == HashHelper.LookupString(3005, 78645, 5, -1653640471)
                    || clean == HashHelper.LookupString(3006, 78650, 8, -753404937)
                    || clean == HashHelper.LookupString(3007, 78658, 10, -429116123)
                    || clean == HashHelper.LookupString(3001, 78629, 2, -2008877357)
                    || clean == HashHelper.LookupString(2039, 54265, 3, -1704510597)
                    || clean == HashHelper.LookupString(244, 5169, 4, -389267829))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lowercases the text and tests ordinal substrings, so a match may sit inside a longer
        /// word. Any gender other than Female or Male returns false.
        /// </summary>
        private static bool MentionsGender(string text, VoiceGender gender)
        {
            var lower = text.ToLowerInvariant();
            if (gender == VoiceGender.Female)
            {
                return lower.Contains(HashHelper.LookupString(3033, 79019, 10, -1324107787), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3034, 79029, 11, -726042481), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3035, 79040, 17, -39011677), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3037, 79068, 18, -308539837), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3038, 79086, 13, -833970601), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3039, 79099, 14, -1221924943), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3043, 79155, 15, -141677939), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3042, 79140, 15, -1539645451), StringComparison.Ordinal);
            }

            if (gender == VoiceGender.Male)
            {
                return lower.Contains(HashHelper.LookupString(3045, 79185, 13, -1474136415), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3036, 79057, 11, -510839751), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3040, 79113, 17, -1738844993), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3041, 79130, 10, -621401405), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3046, 79198, 18, -1980415445), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3047, 79216, 15, -425965587), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3048, 79231, 14, -838349519), StringComparison.Ordinal)
                    || lower.Contains(HashHelper.LookupString(3044, 79170, 15, -1420019329), StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// Substring test on the lowercased text, so a listed phrase anywhere in the segment
        /// counts.
        /// </summary>
        private static bool HasNonPersonalReference(string segment)
        {
            var lower = segment.ToLowerInvariant();
            return lower.Contains(HashHelper.LookupString(3054, 79287, 9, -763455341), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3049, 79245, 9, -269050619), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3050, 79254, 10, -2068526031), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3052, 79272, 8, -789276441), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3053, 79280, 7, -43547141), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3055, 79296, 13, -717090841), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3056, 79309, 9, -1518969535), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3057, 79318, 11, -792709583), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3051, 79264, 8, -1058985879), StringComparison.Ordinal);
        }

        /// <summary>
        /// Longer phrases are matched as substrings first; the shorter strings are then compared
        /// with whole tokens only, so they do not match inside other words.
        /// </summary>
        private static bool HasCollectiveReference(string segment)
        {
            var lower = segment.ToLowerInvariant();
            if (lower.Contains(HashHelper.LookupString(3072, 79470, 13, -2019733717), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3058, 79329, 9, -976668259), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3059, 79338, 5, -121449781), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3060, 79343, 17, -1842717787), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3061, 79360, 14, -1826328353), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3064, 79384, 12, -382693071), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3065, 79396, 12, -155362565), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3066, 79408, 9, -1346187033), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3067, 79417, 20, -1527655857), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3069, 79441, 15, -499317449), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3071, 79460, 10, -954662973), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3073, 79483, 16, -1892869881), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3074, 79499, 14, -1015429491), StringComparison.Ordinal)
                || lower.Contains(HashHelper.LookupString(3075, 79513, 12, -1294497489), StringComparison.Ordinal))
            {
                return true;
            }

            // This split list has no hyphen, parentheses or apostrophes, so tokens touching those
            // characters keep them and will not equal a listed word.
            var tokens = lower.Split(
                new[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '"' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                if (token == HashHelper.LookupString(3068, 79437, 4, -559007909)
                    || token == HashHelper.LookupString(3062, 79374, 4, -1665553281)
                    || token == HashHelper.LookupString(3063, 79378, 6, -160599019)
                    || token == HashHelper.LookupString(3070, 79456, 4, -1073106677))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps only letters and lowercases them, so "O'Neil" becomes "oneil"; anything under
        /// three letters is false.
        /// </summary>
        private static bool IsGenderNeutralWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return false;

            var letters = new string(word.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (letters.Length < 3)
                return false;

            var isNeutral = letters == HashHelper.LookupString(3076, 79525, 8, -744907227)
                || letters == HashHelper.LookupString(3077, 79533, 6, -882635763)
                || letters == HashHelper.LookupString(3078, 79539, 5, -296527431)
                || letters == HashHelper.LookupString(3079, 79544, 5, -870606003)
                || letters == HashHelper.LookupString(3080, 79549, 4, -1661305143)
                || letters == HashHelper.LookupString(3081, 79553, 4, -1257919157)
                || letters == HashHelper.LookupString(2070, 54372, 3, -966482641)
                || letters == HashHelper.LookupString(3082, 79557, 3, -568233579);

            // Five or more letters that LooksLikeRealWord accepts also count, so a word outside
            // the listed set can still return true.
            return isNeutral || (letters.Length >= 5 && LooksLikeRealWord(letters));
        }
    }
}
