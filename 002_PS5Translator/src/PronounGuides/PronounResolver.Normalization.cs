/*
 * Cleans up Vietnamese pronoun pairs, gender labels and tone settings from pronoun guide
 * documents. It also loads, migrates and rewrites the guide JSON files for each game, and tracks
 * per-file dialogue scene state to guess whom each speaker is addressing. LoadOrUpdateGuide reads
 * a learned local file and then a user guide file, each at most once per key. It normalizes their
 * contents and writes a file back only when something changed. ProcessSpeakerLine is called once
 * per dialogue line. It resets the scene after inactivity, records participants, resolves an
 * addressee and keeps a short queue of recent lines. The id sets and documentsByGameId are changed
 * under syncLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Returns true when either string differs ordinally from its input, so trimming or lowercasing
    /// alone counts as a change. A whitespace-only input becomes null and reports true, while null
    /// in and null out reports false. The steps run in order: normalize, swap reversed roles, fix a
    /// second-person-only self, fix a first-person-only other, then break an identical pair.
    /// </summary>
    internal static bool NormalizePronounPair(ref string? a, ref string? b)
    {
        // The raw inputs are kept only for the change test at the end.
        string? a0 = a;
        string? b0 = b;

        a = NormalizeVietnamesePronoun(a);
        b = NormalizeVietnamesePronoun(b);

        // A pair stored the wrong way round, with a listener-only word as self and a speaker-only
        // word as other, is swapped before the single-side fixes run.
        if (a != null && b != null && SecondPersonOnlyPronouns.Contains(a) && FirstPersonOnlyPronouns.Contains(b))
        {
            (a, b) = (b, a);
        }

        // A self that is still second-person-only is rewritten. Two specific self/other
        // combinations keep the matching looked-up value, and every other case falls back to one
        // fixed default.
        if (a != null && SecondPersonOnlyPronouns.Contains(a))
        {
            a = b == HashHelper.LookupString(2655, 71465, 2, -1491194597) && string.Equals(a, HashHelper.LookupString(2662, 71491, 3, -1561010807), StringComparison.OrdinalIgnoreCase)
                ? HashHelper.LookupString(2662, 71491, 3, -1561010807)
                : b == HashHelper.LookupString(2662, 71491, 3, -1561010807) && string.Equals(a, HashHelper.LookupString(2655, 71465, 2, -1491194597), StringComparison.OrdinalIgnoreCase)
                    ? HashHelper.LookupString(2655, 71465, 2, -1491194597)
                    : HashHelper.LookupString(2693, 71683, 4, -1287436113);
        }

        // An other that is first-person-only depends on self. Two specific self values each pick a
        // replacement, and any other self, including null, clears the other to null.
        if (b != null && FirstPersonOnlyPronouns.Contains(b))
        {
            b = a == HashHelper.LookupString(2685, 71646, 4, -539076257)
                ? HashHelper.LookupString(2687, 71652, 7, -571369293)
                : a == HashHelper.LookupString(2688, 71659, 5, -77059831)
                    ? HashHelper.LookupString(2685, 71646, 4, -539076257)
                    : null;
        }

        // When self and other match ignoring case, two specific values get a distinct counterpart.
        // Any other duplicate drops the other side to null, so a pair never ends with both sides
        // equal.
        if (a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            b = string.Equals(a, HashHelper.LookupString(2655, 71465, 2, -1491194597), StringComparison.OrdinalIgnoreCase)
                ? HashHelper.LookupString(2687, 71652, 7, -571369293)
                : string.Equals(a, HashHelper.LookupString(2662, 71491, 3, -1561010807), StringComparison.OrdinalIgnoreCase)
                    ? HashHelper.LookupString(2685, 71646, 4, -539076257)
                    : null;
        }

        // Ordinal comparison makes this sensitive to case, so a value that only changed case still
        // counts as a change.
        return !string.Equals(a0, a, StringComparison.Ordinal) || !string.Equals(b0, b, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rewrites pair rules in place and touches only the rules whose pair changed. The returned
    /// flag tells the caller whether the document must be saved.
    /// </summary>
    private static bool NormalizePairRules(PronounGuideDocument document)
    {
        bool changed = false;
        foreach (PronounPairRule rule in document.Pairs.Values)
        {
            string? a = rule.Self;
            string? b = rule.Other;
            if (NormalizePronounPair(ref a, ref b))
            {
                rule.Self = a;
                rule.Other = b;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Blank input gives null. Otherwise the value is trimmed and lowercased, a few aliases are
    /// mapped to canonical forms, and the result is kept only if AllowedVietnamesePronouns contains
    /// it. Unknown words also give null.
    /// </summary>
    private static string? NormalizeVietnamesePronoun(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string normalized = raw.Trim().ToLowerInvariant();
        string? candidate =
            normalized == HashHelper.LookupString(2752, 72013, 4, -682558407) ? HashHelper.LookupString(2663, 71494, 4, -868079243)
            : normalized == HashHelper.LookupString(2923, 76822, 3, -210182239) || normalized == HashHelper.LookupString(2924, 76825, 1, -1629708021) ? HashHelper.LookupString(2658, 71476, 3, -1467538747)
            : normalized == HashHelper.LookupString(2925, 76826, 2, -1747492603) || normalized == HashHelper.LookupString(2926, 76828, 4, -1986058613) ? HashHelper.LookupString(2663, 71494, 4, -868079243)
            : normalized;

        return candidate != null && AllowedVietnamesePronouns.Contains(candidate)
            ? candidate
            : null;
    }

    /// <summary>
    /// Always returns one of three labels. Each of the first two accepts two spellings after trim
    /// and lowercase, and null or anything else yields the third.
    /// </summary>
    private static string NormalizeGenderLabel(string? raw)
    {
        string? normalized = raw?.Trim().ToLowerInvariant();
        if (normalized == HashHelper.LookupString(1291, 38895, 4, -34105443) || normalized == HashHelper.LookupString(138, 3496, 1, -1134099225))
        {
            return HashHelper.LookupString(1291, 38895, 4, -34105443);
        }

        if (normalized == HashHelper.LookupString(1307, 38958, 6, -1219989539) || normalized == HashHelper.LookupString(2927, 76832, 1, -1582225671))
        {
            return HashHelper.LookupString(1307, 38958, 6, -1219989539);
        }

        return HashHelper.LookupString(1536, 44851, 7, -1612515339);
    }

    /// <summary>
    /// A non-blank tone always wins over preferFormal. An unrecognized tone gets the default value,
    /// not the formal one, even when preferFormal is true. With a blank tone, a null preferFormal
    /// counts as false; for example, a tone of " " with preferFormal true returns the formal value.
    /// </summary>
    private static string ToneToSubjectPronoun(string? rawTone, bool? preferFormal)
    {
        if (!string.IsNullOrWhiteSpace(rawTone))
        {
            string tone = rawTone.Trim().ToLowerInvariant();
            if (tone == HashHelper.LookupString(2775, 72505, 6, -406026719) || tone == HashHelper.LookupString(2777, 72517, 6, -2107864937) || tone == HashHelper.LookupString(2780, 72535, 8, -265387253))
            {
                return HashHelper.LookupString(2775, 72505, 6, -406026719);
            }

            if (tone == HashHelper.LookupString(2776, 72511, 6, -699612373) || tone == HashHelper.LookupString(2781, 72543, 8, -1602944937) || tone == HashHelper.LookupString(2782, 72551, 5, -1809930693))
            {
                return HashHelper.LookupString(2781, 72543, 8, -1602944937);
            }

            if (tone == HashHelper.LookupString(2778, 72523, 6, -152244037) || tone == HashHelper.LookupString(2779, 72529, 6, -2078510301) || tone == HashHelper.LookupString(2783, 72556, 5, -1726263031) || tone == HashHelper.LookupString(2784, 72561, 5, -1597437479))
            {
                return HashHelper.LookupString(2778, 72523, 6, -152244037);
            }

            return HashHelper.LookupString(2774, 72498, 7, -1097351837);
        }

        return preferFormal.GetValueOrDefault() ? HashHelper.LookupString(2775, 72505, 6, -406026719) : HashHelper.LookupString(2774, 72498, 7, -1097351837);
    }

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string; a JSON null or a number
    /// both give null.
    /// </summary>
    private static string? ReadStringProperty(JsonElement element, string property)
    {
        return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only JSON true or false literals count; a string such as "true" gives null.
    /// </summary>
    private static bool? ReadNullableBool(JsonElement element, string property)
    {
        return (element.TryGetProperty(property, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? value.GetBoolean()
            : null;
    }

    /// <summary>
    /// Runs in two stages. The learned local file is read only the first time its key enters
    /// protectedIds, and the key is added even if the file is missing, so a later call never
    /// retries it. The user guide is read only the first time its key enters ignoredGuideIds, and
    /// its overlay then replaces any earlier entry in documentsByGameId.
    /// </summary>
    private void LoadOrUpdateGuide(string filePath)
    {
        string? localFilePath = GetLearnedFilePath(filePath);
        bool firstLocalLoad = false;
        if (localFilePath != null)
        {
            lock (syncLock)
            {
                // The set's Add reports whether the key was new, and that result gates the single
                // local load.
                firstLocalLoad = protectedIds.Add(filePath);
            }
        }

        if (firstLocalLoad && localFilePath != null && File.Exists(localFilePath))
        {
            try
            {
                string json = File.ReadAllText(localFilePath, Encoding.UTF8);
                PronounGuideDocument? document = JsonSerializer.Deserialize<PronounGuideDocument>(json, jsonOptions);
                if (document != null)
                {
                    // Only schema migration runs on the local file; pair normalization is applied
                    // to the user file alone.
                    bool localCorrected = MigrateToSchemaV2(document);
                    CacheGuide(filePath, document);
                    if (localCorrected)
                    {
                        // The local file is rewritten only when migration changed it.
                        // CopyWithGameId is used so the saved copy carries this key.
                        SaveGuideAtomically(localFilePath, CopyWithGameId(filePath, document));
                    }
                }
            }
            catch (Exception ex)
            {
                // A read, parse or save failure is logged with the file name and message. Loading
                // then moves on to the user file.
                diagnosticLogHandler?.Invoke(HashHelper.LookupString(2806, 73116, 48, -1044880133) + Path.GetFileName(localFilePath) + HashHelper.LookupString(645, 19620, 3, -153071035) + ex.Message);
            }
        }

        string? userFilePath = GetGuideFilePath(filePath);
        if (userFilePath == null)
        {
            return;
        }

        lock (syncLock)
        {
            // The key is marked before the existence check, so a user file that appears later is
            // not picked up by this method.
            if (!ignoredGuideIds.Add(filePath))
            {
                return;
            }
        }

        if (!File.Exists(userFilePath))
        {
            return;
        }

        try
        {
            PronounGuideDocument? userDocument = JsonSerializer.Deserialize<PronounGuideDocument>(File.ReadAllText(userFilePath, Encoding.UTF8), jsonOptions);
            if (userDocument == null)
            {
                return;
            }

            // The non-short-circuit | makes both calls run. With ||, a true migration result would
            // skip pair normalization.
            bool anyPairCorrected = MigrateToSchemaV2(userDocument) | NormalizePairRules(userDocument);
            PronounGuideDocument overlay = CopyWithGameId(filePath, userDocument);
            lock (syncLock)
            {
                // The overlay is published under the lock, and any save happens after the lock is
                // released.
                documentsByGameId[filePath] = overlay;
            }

            if (anyPairCorrected)
            {
                SaveGuideAtomically(userFilePath, overlay);
            }
        }
        catch (Exception ex)
        {
            diagnosticLogHandler?.Invoke(HashHelper.LookupString(2928, 76833, 48, -494068475) + Path.GetFileName(userFilePath) + HashHelper.LookupString(645, 19620, 3, -153071035) + ex.Message);
        }
    }

    /// <summary>
    /// Builds a copy of the local document, drops every character marked EditedByUser, and
    /// overwrites the user guide file with what remains. Failures are logged, not thrown.
    /// </summary>
    private void PruneCharacters(string filePath, PronounGuideDocument localDocument)
    {
        string? userFilePath = GetGuideFilePath(filePath);
        if (userFilePath == null)
        {
            return;
        }

        try
        {
            PronounGuideDocument userDocument = CopyWithGameId(filePath, localDocument);
            // Names are copied into an array first because removing entries from the dictionary
            // while enumerating it would throw.
            var names = userDocument.Characters
                .Where(pair => pair.Value.EditedByUser)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (string name in names)
            {
                userDocument.Characters.Remove(name);
            }

            SaveGuideAtomically(userFilePath, userDocument);
        }
        catch (Exception ex)
        {
            diagnosticLogHandler?.Invoke(HashHelper.LookupString(2929, 76881, 32, -231794735) + Path.GetFileName(userFilePath) + HashHelper.LookupString(645, 19620, 3, -153071035) + ex.Message);
        }
    }

    /// <summary>
    /// Serializes the document first, creates the directory if needed, and writes to a uniquely
    /// named temp file beside the target. The target is replaced only once the full content has
    /// been written. Exceptions propagate to callers, which log them.
    /// </summary>
    private static void SaveGuideAtomically(string path, PronounGuideDocument document)
    {
        string json = JsonSerializer.Serialize(document, jsonOptions);
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string tempPath = path + HashHelper.LookupString(329, 7222, 1, -1745418583) + Guid.NewGuid().ToString(HashHelper.LookupString(431, 8696, 1, -1348806665)) + HashHelper.LookupString(1765, 51747, 4, -1491722955);
        File.WriteAllText(tempPath, json, Encoding.UTF8);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Returns the presumed listener, or null for a skipped line or an unpaired turn. The out
    /// snapshot is a separate list, so callers can read it without touching the queue.
    /// </summary>
    private string? ProcessSpeakerLine(string filePath, string speaker, string sourceEn, DateTimeOffset nowUtc, out List<RecentLine> recentLinesSnapshot)
    {
        // Scene state is created lazily per file key and lives until replaced.
        if (!sceneStates.TryGetValue(filePath, out SceneState? state))
        {
            state = new SceneState();
            sceneStates[filePath] = state;
        }

        bool sceneReset = false;
        // A reset needs both earlier lines and a gap longer than activityWindow. For example, if
        // the window were 30 seconds and the last line came 45 seconds ago, the scene resets; with
        // an empty queue it never resets.
        if (state.RecentLines.Count > 0 && nowUtc - state.LastActivityUtc > activityWindow)
        {
            sceneReset = true;
            state.PreResetSpeakers.Clear();
            // Before the clear, everyone who spoke or was addressed is remembered, so that a
            // newcomer after the reset can be paired with them.
            foreach (var rec in state.RecentLines)
            {
                if (!string.IsNullOrWhiteSpace(rec.Speaker))
                {
                    state.PreResetSpeakers.Add(rec.Speaker);
                }
            }

            if (!string.IsNullOrWhiteSpace(state.LastEffectiveListener))
            {
                state.PreResetSpeakers.Add(state.LastEffectiveListener!);
            }

            state.RecentLines.Clear();
            state.LastSpeaker = null;
            state.LastOtherSpeaker = null;
            state.LastEffectiveListener = null;
            state.UnpairedEntrySpeaker = null;
            state.UnpairedCandidatePool.Clear();
            state.ActivePetSpeaker = null;
            state.ActivePetName = null;
            state.PostMountOmitSpeaker = null;
            state.ActiveConfrontationTarget = null;
            state.LastMentionedEntity = null;
            ResetPendingIntro(state);
            state.VerbalUpgradedEntities.Clear();
        }

        // A skipped line still records a named, non-silent speaker. If the line is a
        // gender-neutral word aimed at a different last speaker whose pronouns disagree, it opens
        // a 25-second confrontation window. The line is not queued, and LastSpeaker and
        // LastActivityUtc stay unchanged.
        if (ShouldSkipLine(speaker, sourceEn))
        {
            if (IsPersonName(filePath, speaker) && !IsSilentSpeaker(filePath, speaker))
            {
                RecordParticipant(state, speaker, nowUtc);
                if (IsGenderNeutralWord(sourceEn) &&
                    !string.IsNullOrEmpty(state.LastSpeaker) &&
                    !string.Equals(state.LastSpeaker, speaker, StringComparison.OrdinalIgnoreCase) &&
                    !PronounsAgree(filePath, speaker, state.LastSpeaker))
                {
                    state.ActiveConfrontationTarget = speaker;
                    state.ActiveConfrontationUntilUtc = nowUtc + TimeSpan.FromSeconds(25);
                }
            }

            recentLinesSnapshot = state.RecentLines.ToList();
            return null;
        }

        ClearStaleScene(filePath, speaker, state);

        if (!string.IsNullOrEmpty(state.ActivePetSpeaker) && !string.Equals(state.ActivePetSpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            state.ActivePetSpeaker = null;
            state.ActivePetName = null;
        }

        if (!string.IsNullOrEmpty(state.PostMountOmitSpeaker) && !string.Equals(state.PostMountOmitSpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            state.PostMountOmitSpeaker = null;
        }

        // A default timestamp means no earlier line, and MaxValue makes the 8-second gap test
        // pass.
        TimeSpan gapSinceLastLine = state.LastActivityUtc == default ? TimeSpan.MaxValue : (nowUtc - state.LastActivityUtc);
        bool isConsecutive = !string.IsNullOrEmpty(state.LastSpeaker) && string.Equals(state.LastSpeaker, speaker, StringComparison.OrdinalIgnoreCase);

        RecentLine? pendingCandidateRec = null;
        List<string>? pendingCandidatePool = null;
        // Walks the queue oldest first and collects distinct speakers in order of first
        // appearance; pendingCandidateRec ends on the newest line. This happens only without a
        // reset, when the speaker changed and at least two lines are queued.
        if (!sceneReset && !isConsecutive && state.RecentLines.Count >= 2)
        {
            var seenSpeakerOrder = new List<string>(4);
            bool consecutiveSelfPairPresent = false;
            foreach (var rec in state.RecentLines)
            {
                pendingCandidateRec = rec;
                if (string.Equals(rec.Speaker, speaker, StringComparison.OrdinalIgnoreCase))
                {
                    consecutiveSelfPairPresent = true;
                }

                bool alreadySeen = false;
                for (int i = 0; i < seenSpeakerOrder.Count; i++)
                {
                    if (string.Equals(seenSpeakerOrder[i], rec.Speaker, StringComparison.OrdinalIgnoreCase))
                    {
                        alreadySeen = true;
                        break;
                    }
                }

                if (!alreadySeen)
                {
                    seenSpeakerOrder.Add(rec.Speaker);
                }
            }

            // The pool is kept only if the current speaker is absent from recent lines, at least
            // two others spoke and at least 8 seconds passed. For example, with recent speakers A,
            // B, A, a current speaker C and a 10-second gap, the pool is [A, B].
            if (!consecutiveSelfPairPresent && seenSpeakerOrder.Count >= 2 && gapSinceLastLine >= TimeSpan.FromSeconds(8))
            {
                pendingCandidatePool = seenSpeakerOrder;
            }
        }

        // A newcomer right after a reset inherits the pre-reset speakers as candidates. Otherwise,
        // a different speaker ends any earlier unpaired state.
        if (sceneReset && state.PreResetSpeakers.Count > 0 && !state.PreResetSpeakers.Contains(speaker))
        {
            state.UnpairedEntrySpeaker = speaker;
            state.UnpairedCandidatePool.Clear();
            foreach (string candidate in state.PreResetSpeakers)
            {
                state.UnpairedCandidatePool.Add(candidate);
            }
        }
        else if (!string.IsNullOrEmpty(state.UnpairedEntrySpeaker) &&
                 !string.Equals(state.UnpairedEntrySpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            state.UnpairedEntrySpeaker = null;
            state.UnpairedCandidatePool.Clear();
        }

        // The per-turn vocative flag is cleared before addressee resolution can set it again.
        state.LastActivityUtc = nowUtc;
        state.CurrentTurnHasExplicitVocative = false;
        RecordParticipant(state, speaker, nowUtc);

        // The previous distinct speaker becomes the listener; consecutive lines by the same
        // speaker keep the earlier listener.
        if (!string.IsNullOrEmpty(state.LastSpeaker) && !string.Equals(state.LastSpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            state.LastOtherSpeaker = state.LastSpeaker;
        }

        state.LastSpeaker = speaker;

        // An explicit addressee overrides the inferred listener and clears the unpaired and pet
        // state. If the two parties' pronouns disagree and the line makes a non-personal or
        // collective reference, a 25-second confrontation window opens.
        if (TryResolveAddressee(filePath, speaker, sourceEn, state, out string? addressee) &&
            !string.IsNullOrEmpty(addressee))
        {
            state.CurrentTurnHasExplicitVocative = true;
            state.LastOtherSpeaker = addressee;
            state.UnpairedEntrySpeaker = null;
            state.UnpairedCandidatePool.Clear();
            state.ActivePetSpeaker = null;
            state.ActivePetName = null;
            RecordParticipant(state, addressee, nowUtc);

            if (!PronounsAgree(filePath, speaker, addressee))
            {
                if (HasNonPersonalReference(sourceEn) || HasCollectiveReference(sourceEn))
                {
                    state.ActiveConfrontationTarget = addressee;
                    state.ActiveConfrontationUntilUtc = nowUtc + TimeSpan.FromSeconds(25);
                }
            }
        }

        // A matched intro ends the unpaired state. UpdatePendingIntro still runs either way, using
        // the current listener.
        bool introMatched = TryMatchPendingIntro(filePath, speaker, sourceEn, state, nowUtc);
        if (introMatched)
        {
            state.UnpairedEntrySpeaker = null;
            state.UnpairedCandidatePool.Clear();
        }

        UpdatePendingIntro(filePath, speaker, state.LastOtherSpeaker, sourceEn, state, nowUtc);

        // The candidate pool applies only with no vocative, no intro match and no live
        // confrontation, and only when the newest earlier line has no neutral pronoun. If
        // RecordContext accepts the pool, the listener is cleared, so this line returns null and
        // the speaker is marked unpaired with that pool.
        if (pendingCandidatePool != null &&
            !state.CurrentTurnHasExplicitVocative &&
            !introMatched &&
            (string.IsNullOrEmpty(state.ActiveConfrontationTarget) || nowUtc > state.ActiveConfrontationUntilUtc))
        {
            if (pendingCandidateRec is null || !ContainsNeutralPronoun(pendingCandidateRec.SourceEn))
            {
                if (this.RecordContext(filePath, speaker, pendingCandidatePool))
                {
                    state.LastOtherSpeaker = null;
                    state.UnpairedEntrySpeaker = speaker;
                    state.UnpairedCandidatePool.Clear();
                    state.UnpairedCandidatePool.AddRange(pendingCandidatePool);
                }
            }
        }

        // The result is read before this line is queued, so it reflects the listener as resolved
        // for this turn.
        string? result = state.LastOtherSpeaker;

        state.RecentLines.Enqueue(new RecentLine(speaker, sourceEn, nowUtc));
        // The queue is capped at eight lines by dropping the oldest ones.
        while (state.RecentLines.Count > 8)
        {
            state.RecentLines.Dequeue();
        }

        recentLinesSnapshot = state.RecentLines.ToList();
        return result;
    }

    /// <summary>
    /// Sets the intro deadline to the earliest possible value and clears both parties, their
    /// verification flags and the scene-activity flag.
    /// </summary>
    private static void ResetPendingIntro(SceneState state)
    {
        state.PendingIntroUntilUtc = DateTimeOffset.MinValue;
        state.PendingIntroIntroducer = null;
        state.PendingIntroPartyA = null;
        state.PendingIntroPartyAVerified = false;
        state.PendingIntroPartyB = null;
        state.PendingIntroPartyBVerified = false;
        state.PendingIntroPartyBWasActiveInScene = false;
    }
}
