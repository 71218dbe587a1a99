/*
 * Builds the natural-language hint text that steers pronoun rewriting for a line of dialogue, and
 * decides when a game should get a cast lookup. BuildDialogueLine is the central builder: it
 * combines speaker and listener profile descriptors, the resolved pronoun rule, cues found in the
 * source line and scene context, and calls BuildPronounPhrase when gendered pronouns are detected.
 * BuildPronounPhrase reads the per-game sceneStates and character profiles to choose a likely
 * referent, and falls back to FindRoleCharacter. ResolveSceneLine replays the last speaker pair
 * from scene state. TryResolveCastName checks several shared sets and maps, then reserves the game
 * id in reservedNames.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Returns null when rewriting is off or there is nothing to say. Otherwise it returns one of
    /// two shapes: a short note when there is no listener, or a full speaker-to-listener prompt. A
    /// null now is replaced by clock() only where a pronoun phrase is actually built.
    /// </summary>
    private string? BuildDialogueLine(
        string gameId,
        string speaker,
        string listener,
        ResolvedPronounRule rule,
        string? sourceLine = null,
        string? sceneContext = null,
        DateTimeOffset? now = null)
    {
        if (!EnablePronounRewrite)
        {
            return null;
        }

        // The speaker descriptor is computed before branching because both shapes use it. It is an
        // empty string when gender, age and role all give nothing, so appending it adds no text.
        var speakerProfile = FindCharacterProfile(gameId, speaker);
        var speakerGender = GenderInference.GetVoiceGender(speaker, speakerProfile);
        var speakerAge = GenderInference.GetAgeCategory(speaker, speakerProfile);
        var speakerDescriptor = BuildVoiceDescriptor(speakerGender, speakerAge, speakerProfile?.Role);

        // Handles the case with no listener. The note starts empty, each later piece is separated
        // by a single space only when something precedes it, and an empty result becomes null
        // rather than "".
        if (string.IsNullOrWhiteSpace(listener))
        {
            var note = new StringBuilder(220);
            // A known Self pronoun writes speaker, descriptor, pronoun and tone. Without one, only
            // the descriptor is written, and only when it is non-empty and rule.Source does not
            // equal one specific looked-up value.
            if (!string.IsNullOrWhiteSpace(rule.Self))
            {
                note.Append(HashHelper.LookupString(2860, 73880, 11, -641059057))
                    .Append(speaker)
                    .Append(speakerDescriptor)
                    .Append(HashHelper.LookupString(2868, 74113, 37, -1087613813))
                    .Append(rule.Self)
                    .Append(HashHelper.LookupString(2869, 74150, 9, -859301069))
                    .Append(DescribeTone(rule.Tone))
                    .Append(HashHelper.LookupString(421, 8455, 2, -1482183951));
            }
            else if (!string.IsNullOrEmpty(speakerDescriptor)
                && !string.Equals(rule.Source, HashHelper.LookupString(1438, 40935, 20, -810704151), StringComparison.Ordinal))
            {
                note.Append(HashHelper.LookupString(2860, 73880, 11, -641059057))
                    .Append(speaker)
                    .Append(speakerDescriptor)
                    .Append(HashHelper.LookupString(2861, 73891, 64, -694882611));
            }

            // The gendered-cue phrase is added when there is no scene context or rule.Source
            // equals a second looked-up value, and only if DetectGenderedPronouns reports a cue.
            // Passing null for listener makes BuildPronounPhrase use its first, fixed addressee
            // text.
            if ((string.IsNullOrWhiteSpace(sceneContext)
                    || string.Equals(rule.Source, HashHelper.LookupString(2803, 73063, 19, -1135863787), StringComparison.Ordinal))
                && !string.IsNullOrWhiteSpace(sourceLine)
                && DetectGenderedPronouns(sourceLine, out var feminineCue, out var masculineCue))
            {
                if (note.Length > 0)
                {
                    note.Append(' ');
                }
                note.Append(BuildPronounPhrase(gameId, null, null, feminineCue, masculineCue, now ?? clock()));
            }

            // Scene context is appended last, so in this branch it can follow the cue phrase.
            if (!string.IsNullOrWhiteSpace(sceneContext))
            {
                if (note.Length > 0)
                {
                    note.Append(' ');
                }
                note.Append(sceneContext);
            }

            if (note.Length <= 0)
            {
                return null;
            }
            return note.ToString();
        }

        // Handles the case with a listener. The prompt is assembled in a fixed order: both parties
        // with their descriptors, then pronouns, tone, line-specific hints, a presence instruction
        // and finally context or a cue phrase.
        var listenerProfile = FindCharacterProfile(gameId, listener);
        var listenerGender = GenderInference.GetVoiceGender(listener, listenerProfile);
        var listenerAge = GenderInference.GetAgeCategory(listener, listenerProfile);
        var listenerDescriptor = BuildVoiceDescriptor(listenerGender, listenerAge, listenerProfile?.Role);

        var prompt = new StringBuilder(260);
        prompt.Append(HashHelper.LookupString(2862, 73955, 9, -486484309))
            .Append(speaker)
            .Append(HashHelper.LookupString(906, 29204, 1, -1627099735))
            .Append(speakerDescriptor)
            .Append(HashHelper.LookupString(2863, 73964, 16, -721704091))
            .Append(listener)
            .Append(HashHelper.LookupString(906, 29204, 1, -1627099735))
            .Append(listenerDescriptor)
            .Append(HashHelper.LookupString(329, 7222, 1, -1745418583));

        if (!string.IsNullOrWhiteSpace(rule.Self))
        {
            prompt.Append(HashHelper.LookupString(2871, 74167, 22, -305277549))
                .Append(rule.Self)
                .Append(HashHelper.LookupString(906, 29204, 1, -1627099735));
        }

        // SelfPlural is skipped when it equals one looked-up value under a case-insensitive
        // comparison, as well as when it is blank.
        if (!string.IsNullOrWhiteSpace(rule.SelfPlural)
            && !string.Equals(rule.SelfPlural, HashHelper.LookupString(2694, 71687, 11, -708017581), StringComparison.OrdinalIgnoreCase))
        {
            prompt.Append(HashHelper.LookupString(2875, 74483, 24, -1330091693))
                .Append(rule.SelfPlural)
                .Append(HashHelper.LookupString(906, 29204, 1, -1627099735));
        }

        if (!string.IsNullOrWhiteSpace(rule.Other))
        {
            // The comma is written only when the Self part was written, so the Other part is
            // joined to it.
            if (!string.IsNullOrWhiteSpace(rule.Self))
            {
                prompt.Append(',');
            }
            prompt.Append(HashHelper.LookupString(2876, 74507, 21, -973750401))
                .Append(rule.Other)
                .Append(HashHelper.LookupString(906, 29204, 1, -1627099735));
        }

        // With neither pronoun known, a tone phrase appears only for a non-Neutral tone. With
        // either pronoun known, a tone phrase is always appended, and Neutral then uses
        // DescribeTone's default text.
        if (string.IsNullOrWhiteSpace(rule.Self) && string.IsNullOrWhiteSpace(rule.Other))
        {
            if (rule.Tone != PronounTone.Neutral)
            {
                prompt.Append(HashHelper.LookupString(2874, 74467, 16, -2085499079))
                    .Append(DescribeTone(rule.Tone))
                    .Append(HashHelper.LookupString(329, 7222, 1, -1745418583));
            }
        }
        else
        {
            prompt.Append(HashHelper.LookupString(2870, 74159, 8, -496959797))
                .Append(DescribeTone(rule.Tone))
                .Append(HashHelper.LookupString(421, 8455, 2, -1482183951));
        }

        // The archaic-word hint is added only when the rule has no Other pronoun.
        if (!string.IsNullOrWhiteSpace(sourceLine) && string.IsNullOrWhiteSpace(rule.Other) && HasArchaicPronounWord(sourceLine))
        {
            prompt.Append(HashHelper.LookupString(2858, 73591, 101, -706188791));
        }

        if (PronounRewriter.IsPluralFormContext(rule))
        {
            prompt.Append(HashHelper.LookupString(2859, 73692, 188, -898164893));
        }

        // The question hint needs both a question and an Other pronoun. A null Self falls back to
        // the speaker's name, but an empty or whitespace Self is used as it stands.
        if (!string.IsNullOrWhiteSpace(sourceLine) && !string.IsNullOrWhiteSpace(rule.Other) && PronounRewriter.IsQuestion(sourceLine))
        {
            prompt.Append(HashHelper.LookupString(2864, 73980, 105, -1122534121))
                .Append(listener)
                .Append(HashHelper.LookupString(2865, 74085, 4, -347846905))
                .Append(rule.Other)
                .Append(HashHelper.LookupString(2866, 74089, 22, -638998461))
                .Append(rule.Self ?? speaker)
                .Append(HashHelper.LookupString(2867, 74111, 2, -911241595));
        }

        // A blank source line counts as already containing a pronoun, so exactly one of the two
        // closing instructions is always appended.
        var pronounAlreadyPresent = string.IsNullOrWhiteSpace(sourceLine) || ContainsPronoun(sourceLine);
        prompt.Append(pronounAlreadyPresent
            ? HashHelper.LookupString(2873, 74436, 31, -702047083)
            : HashHelper.LookupString(2872, 74189, 247, -63273831));

        // Here scene context and the cue phrase exclude each other, with context taking priority.
        // In the no-listener branch both can appear.
        if (!string.IsNullOrWhiteSpace(sceneContext))
        {
            prompt.Append(' ');
            prompt.Append(sceneContext);
        }
        else if (!string.IsNullOrWhiteSpace(sourceLine) && DetectGenderedPronouns(sourceLine, out var feminineCue, out var masculineCue))
        {
            prompt.Append(' ');
            prompt.Append(BuildPronounPhrase(gameId, listener, rule.Other, feminineCue, masculineCue, now ?? clock()));
        }

        return prompt.ToString();
    }

    /// <summary>
    /// Builds an addressee clause from three cases: no listener, a listener without a pronoun, or a
    /// listener with one. It then picks one explanation in priority order and returns it with the
    /// addressee appended: the masculine-only path, a recent entity, a recent animal, the role
    /// character, and finally a fixed default.
    /// </summary>
    private string BuildPronounPhrase(
        string gameId,
        string? listener,
        string? listenerOtherPronoun,
        bool feminineCue,
        bool masculineCue,
        DateTimeOffset now)
    {
        string addressee;
        if (string.IsNullOrWhiteSpace(listener))
        {
            addressee = HashHelper.LookupString(2877, 74528, 1, -192479425);
        }
        else if (string.IsNullOrWhiteSpace(listenerOtherPronoun))
        {
            addressee = HashHelper.LookupString(2878, 74529, 75, -844209419) + listener + HashHelper.LookupString(2867, 74111, 2, -911241595);
        }
        else
        {
            addressee = HashHelper.LookupString(2879, 74604, 75, -13316727)
                + listener
                + HashHelper.LookupString(2865, 74085, 4, -347846905)
                + listenerOtherPronoun
                + HashHelper.LookupString(2880, 74679, 3, -321360351);
        }

        // Only a masculine cue without a feminine one reaches this block, and every path inside it
        // returns.
        if (masculineCue && !feminineCue)
        {
            // The last mentioned entity qualifies if it is not the listener and was mentioned at
            // most 45 seconds ago. For example, a mention 40 s earlier qualifies and one 50 s
            // earlier does not.
            if (sceneStates.TryGetValue(gameId, out var state)
                && !string.IsNullOrEmpty(state.LastMentionedEntity)
                && (string.IsNullOrWhiteSpace(listener) || !string.Equals(state.LastMentionedEntity, listener, StringComparison.OrdinalIgnoreCase))
                && now - state.LastMentionedEntityUtc <= TimeSpan.FromSeconds(45))
            {
                var entity = state.LastMentionedEntity;
                var profile = FindCharacterProfile(gameId, entity);
                // Below, the "Female text" means the string BuildVoiceDescriptor writes for
                // VoiceGender.Female, and the "Male text" the one it writes for VoiceGender.Male.
                // A neutral role is checked before the age-based form.
                if (profile != null
                    && IsNeutralRole(profile.Role)
                    && string.Equals(profile.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase))
                {
                    return HashHelper.LookupString(2881, 74682, 83, -688135553) + entity + HashHelper.LookupString(2882, 74765, 24, -519597639) + addressee;
                }
                if (profile != null
                    && string.Equals(profile.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase))
                {
                    var form = profile.Age == HashHelper.LookupString(1153, 35948, 5, -1850710395)
                        ? HashHelper.LookupString(2884, 74799, 21, -11494975)
                        : HashHelper.LookupString(2883, 74789, 10, -1946358459);
                    return HashHelper.LookupString(2885, 74820, 63, -2036503419)
                        + entity
                        + HashHelper.LookupString(2886, 74883, 10, -1767361855)
                        + form
                        + HashHelper.LookupString(2887, 74893, 52, -1595535617)
                        + addressee;
                }
            }
            // Used when no recent entity with a Female-text profile matched.
            return HashHelper.LookupString(2888, 74945, 308, -291151607) + addressee;
        }

        // Reached for a feminine-only cue, both cues, or no cue. Without scene state the method
        // skips to the role-character fallback.
        if (sceneStates.TryGetValue(gameId, out var scene))
        {
            if (!string.IsNullOrEmpty(scene.LastMentionedEntity)
                && (string.IsNullOrWhiteSpace(listener) || !string.Equals(scene.LastMentionedEntity, listener, StringComparison.OrdinalIgnoreCase))
                && now - scene.LastMentionedEntityUtc <= TimeSpan.FromSeconds(45))
            {
                var entity = scene.LastMentionedEntity;
                var profile = FindCharacterProfile(gameId, entity);
                bool plausibleReferent;
                // Worked cases: no profile gives true. No cue with a profile gives false, because
                // masculineCue is false. A feminine-only cue with Female-text gender gives false,
                // and with any other gender gives true through the else branch. Both cues give
                // true whatever the gender, through one branch or the other.
                if (profile != null
                    && (!feminineCue || string.Equals(profile.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase)))
                {
                    plausibleReferent = masculineCue
                        && !string.Equals(profile.Gender, HashHelper.LookupString(1291, 38895, 4, -34105443), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    plausibleReferent = true;
                }

                if (plausibleReferent)
                {
                    // Checks are ordered: neutral role, then one specific looked-up role, then
                    // Male or Female text. A profile matching none of these falls through to the
                    // animal check.
                    if (profile != null && IsNeutralRole(profile.Role))
                    {
                        return HashHelper.LookupString(2889, 75253, 84, -1719490871) + entity + HashHelper.LookupString(2890, 75337, 83, -2002827215) + addressee;
                    }
                    if (profile != null
                        && string.Equals(profile.Role, HashHelper.LookupString(2810, 73190, 15, -1065022019), StringComparison.OrdinalIgnoreCase))
                    {
                        return HashHelper.LookupString(2891, 75420, 48, -1148168465) + entity + HashHelper.LookupString(2892, 75468, 136, -1301630573) + addressee;
                    }
                    if (profile != null
                        && (profile.Gender == HashHelper.LookupString(1291, 38895, 4, -34105443)
                            || profile.Gender == HashHelper.LookupString(1307, 38958, 6, -1219989539)))
                    {
                        // The form is chosen by gender first, then age. Female text has two age
                        // outcomes and Male text has three.
                        var form = profile.Gender == HashHelper.LookupString(1307, 38958, 6, -1219989539)
                            ? profile.Age == HashHelper.LookupString(1153, 35948, 5, -1850710395)
                                ? HashHelper.LookupString(2884, 74799, 21, -11494975)
                                : HashHelper.LookupString(2883, 74789, 10, -1946358459)
                            : profile.Age == HashHelper.LookupString(1153, 35948, 5, -1850710395)
                                ? HashHelper.LookupString(2895, 75651, 24, -965050505)
                                : profile.Age == HashHelper.LookupString(1158, 36163, 5, -1835426683)
                                    ? HashHelper.LookupString(2894, 75626, 25, -445075527)
                                    : HashHelper.LookupString(2893, 75604, 22, -346679545);
                        return HashHelper.LookupString(2896, 75675, 41, -1306859903)
                            + entity
                            + HashHelper.LookupString(703, 21401, 3, -207879783)
                            + profile.Gender
                            + HashHelper.LookupString(812, 25486, 2, -458036807)
                            + profile.Age
                            + HashHelper.LookupString(2897, 75716, 12, -753626363)
                            + form
                            + HashHelper.LookupString(2898, 75728, 47, -1969537863)
                            + addressee;
                    }
                }
            }

            // An animal counts for 10 minutes. It is skipped only when there is a feminine cue and
            // its profile gender is the Female text, so a missing animal profile does not block
            // it.
            if (!string.IsNullOrEmpty(scene.LastSceneAnimalName) && now - scene.LastSceneAnimalUtc <= TimeSpan.FromMinutes(10))
            {
                var animal = FindCharacterProfile(gameId, scene.LastSceneAnimalName);
                if (!feminineCue
                    || !string.Equals(animal?.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase))
                {
                    return HashHelper.LookupString(2899, 75775, 106, -1203360527)
                        + scene.LastSceneAnimalName
                        + HashHelper.LookupString(2900, 75881, 72, -1706493163)
                        + scene.LastSceneAnimalName
                        + HashHelper.LookupString(2901, 75953, 163, -156833219)
                        + addressee;
                }
            }
        }

        // Final fallbacks, also reached when no scene state exists for the game.
        var roleCharacter = FindRoleCharacter(gameId);
        if (!string.IsNullOrEmpty(roleCharacter))
        {
            return HashHelper.LookupString(2902, 76116, 135, -395519087) + roleCharacter + HashHelper.LookupString(2903, 76251, 137, -443810353) + addressee;
        }
        return HashHelper.LookupString(2904, 76388, 253, -421619) + addressee;
    }

    /// <summary>
    /// Returns the key of the first character with a neutral role. Built-in guideDocuments are
    /// searched before documentsByGameId, and within each the result follows the enumeration order
    /// of Characters.
    /// </summary>
    private string? FindRoleCharacter(string gameId)
    {
        if (guideDocuments.TryGetValue(gameId, out var builtIn))
        {
            foreach (var entry in builtIn.Characters)
            {
                if (IsNeutralRole(entry.Value.Role))
                {
                    return entry.Key;
                }
            }
        }
        if (documentsByGameId.TryGetValue(gameId, out var local))
        {
            foreach (var entry in local.Characters)
            {
                if (IsNeutralRole(entry.Value.Role))
                {
                    return entry.Key;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds a prompt for the last speaker pair only if the scene has a last speaker, at least
    /// one recent line, and activity no more than 12 seconds old. No source line or context is
    /// passed, so only the party and pronoun parts appear. A blank LastOtherSpeaker makes it take
    /// the no-listener note.
    /// </summary>
    private string? ResolveSceneLine(string gameId, DateTimeOffset now)
    {
        if (!EnablePronounRewrite || !sceneStates.TryGetValue(gameId, out var state))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(state.LastSpeaker))
        {
            return null;
        }
        if (state.RecentLines.Count == 0 || now - state.LastActivityUtc > TimeSpan.FromSeconds(12))
        {
            return null;
        }
        var rule = ResolvePronounSet(gameId, state.LastSpeaker, state.LastOtherSpeaker);
        return BuildDialogueLine(gameId, state.LastSpeaker, state.LastOtherSpeaker, rule);
    }

    /// <summary>
    /// Joins the gender text, age and trimmed role, in that order, with a looked-up separator, and
    /// wraps them in looked-up opening and closing text. For example, Male with a blank age and
    /// role " guard " yields the wrapper around the Male text and "guard".
    /// </summary>
    private static string BuildVoiceDescriptor(VoiceGender gender, string? ageCategory, string? role)
    {
        var genderText = gender switch
        {
            VoiceGender.Female => HashHelper.LookupString(1307, 38958, 6, -1219989539),
            VoiceGender.Male => HashHelper.LookupString(1291, 38895, 4, -34105443),
            _ => string.Empty
        };
        // The age is dropped when it is blank or equals one looked-up value, ignoring case.
        var ageText = !string.IsNullOrWhiteSpace(ageCategory)
            && !ageCategory.Equals(HashHelper.LookupString(1163, 36349, 5, -814648393), StringComparison.OrdinalIgnoreCase)
            ? ageCategory
            : string.Empty;
        var roleText = !string.IsNullOrWhiteSpace(role) ? role.Trim() : string.Empty;
        if (genderText.Length == 0 && ageText.Length == 0 && roleText.Length == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>(3);
        if (genderText.Length > 0)
        {
            parts.Add(genderText);
        }
        if (ageText.Length > 0)
        {
            parts.Add(ageText);
        }
        if (roleText.Length > 0)
        {
            parts.Add(roleText);
        }
        return HashHelper.LookupString(407, 8259, 2, -1491579713)
            + string.Join(HashHelper.LookupString(812, 25486, 2, -458036807), parts)
            + HashHelper.LookupString(700, 21359, 1, -1195987909);
    }

    /// <summary>
    /// Formal, Casual and Intimate each have their own text. Neutral and any other value share the
    /// default.
    /// </summary>
    private static string DescribeTone(PronounTone tone) => tone switch
    {
        PronounTone.Formal => HashHelper.LookupString(2905, 76641, 13, -866269585),
        PronounTone.Casual => HashHelper.LookupString(2906, 76654, 14, -1373958057),
        PronounTone.Intimate => HashHelper.LookupString(2907, 76668, 13, -392746007),
        _ => HashHelper.LookupString(2774, 72498, 7, -1097351837)
    };

    /// <summary>
    /// Returns true only when every gate passes. castName stays empty on every false path. A
    /// success reserves the game id, so later calls return false while the id stays in
    /// reservedNames.
    /// </summary>
    private bool TryResolveCastName(string gameId, string? gameTitle, DateTimeOffset now, out string castName)
    {
        castName = string.Empty;
        // All three feature flags must be on.
        if (!EnableAiLearning || !EnableGameCastPreWarm || !EnablePronounRewrite)
        {
            return false;
        }
        if (KnownGameCatalog.IsIgnoredTitle(gameId))
        {
            return false;
        }
        // Skips games that have a built-in guide, are already reserved, or are in activeIds.
        if (guideDocuments.ContainsKey(gameId) || reservedNames.Contains(gameId) || activeIds.Contains(gameId))
        {
            return false;
        }
        // fileStamps holds retry-after times. A call strictly before that time is refused; at or
        // after it, the checks continue.
        if (fileStamps.TryGetValue(gameId, out var retryAfter) && now < retryAfter)
        {
            return false;
        }
        // Local data counts as sufficient once it has 6 or more characters or 6 or more pairs.
        if (documentsByGameId.TryGetValue(gameId, out var document)
            && (document.Characters.Count >= 6 || document.Pairs.Count >= 6))
        {
            return false;
        }

        // The title comes from the caller's trimmed title, then the catalog, then the id with
        // underscores turned into spaces, so "my_game" becomes "my game".
        var title = !string.IsNullOrWhiteSpace(gameTitle) ? gameTitle.Trim() : KnownGameCatalog.ResolveTitle(gameId);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = gameId.Replace('_', ' ').Trim();
        }
        // A title shorter than 2 characters is rejected before any reservation is made.
        if (title.Length < 2)
        {
            return false;
        }

        // The reservation happens only at this point, after all checks have passed.
        reservedNames.Add(gameId);
        castName = title;
        return true;
    }
}
