/*
 * Works out which named characters a game's dialogue line refers to or is spoken by, and keeps
 * per-game scene state and learned character profiles in step with that. ResolveNameMention and
 * ExtractSpeakerName pull candidate names out of text and map them to stored spellings through
 * ResolveCharacterName; RegisterCharacter adds default profiles to the learned documents in
 * documentsByGameId. ClearStaleScene undoes scene links for a name, and NeedsContextRefresh with
 * RecordContext decide whether a name's recent dialogue context has changed, using keys built from
 * the game id, a looked-up string and the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Drops the name from the last-scene and active-pet slots when it matches case-insensitively,
    /// then records it in VerbalUpgradedEntities. A learned profile with a gendered role has its
    /// role cleared, and characters are pruned only when that role differed from the default role
    /// RegisterCharacter assigns.
    /// </summary>
    private void ClearStaleScene(string gameId, string name, SceneState state)
    {
        if (string.Equals(state.LastSceneAnimalName, name, StringComparison.OrdinalIgnoreCase))
        {
            state.LastSceneAnimalName = null;
        }

        if (string.Equals(state.ActivePetName, name, StringComparison.OrdinalIgnoreCase))
        {
            state.ActivePetSpeaker = null;
            state.ActivePetName = null;
        }

        state.VerbalUpgradedEntities.Add(name);

        if (!documentsByGameId.TryGetValue(gameId, out var document) ||
            !document.Characters.TryGetValue(name, out var profile) ||
            !IsGenderedRole(profile.Role))
        {
            return;
        }

        var hadOtherRole = !string.Equals(profile.Role, HashHelper.LookupString(2810, 73190, 15, -1065022019), StringComparison.OrdinalIgnoreCase);
        profile.Role = null;
        if (hadOtherRole)
        {
            // The guide is cloned after the role is set to null, so what PruneCharacters receives
            // already has the cleared role.
            PruneCharacters(gameId, CloneGuide(document));
        }
    }

    /// <summary>
    /// Does nothing when a profile is already found or the game/name pair is excluded, so existing
    /// profiles are never overwritten here. Otherwise it creates the game's learned document on
    /// first use and adds a profile with fixed default values; only Gender depends on isFemale.
    /// </summary>
    private void RegisterCharacter(string gameId, string name, bool isFemale)
    {
        if (FindCharacterProfile(gameId, name) != null)
        {
            return;
        }

        if (excludedNamePairs.Contains(gameId + HashHelper.LookupString(424, 8504, 1, -139237547) + name))
        {
            return;
        }

        if (!documentsByGameId.TryGetValue(gameId, out var document))
        {
            document = new PronounGuideDocument
            {
                GameId = gameId,
            };
            documentsByGameId[gameId] = document;
        }

        document.Characters[name] = new PronounCharacterProfile
        {
            Gender = isFemale ? HashHelper.LookupString(1307, 38958, 6, -1219989539) : HashHelper.LookupString(1536, 44851, 7, -1612515339),
            Age = HashHelper.LookupString(1163, 36349, 5, -814648393),
            DefaultTone = HashHelper.LookupString(2781, 72543, 8, -1602944937),
            Role = HashHelper.LookupString(2810, 73190, 15, -1065022019),
        };
    }

    /// <summary>
    /// Tries two positions in the trimmed text: a leading vocative before the first '?', '!', ','
    /// or '.', then a trailing one after the last comma. Example: "Mira, come here." has its first
    /// stop at index 4, giving head "Mira"; "Come here, Mira." has its last comma at 9 in a
    /// 16-character string, and 16 - 9 = 7 is within the 22 limit.
    /// </summary>
    private string? ExtractSpeakerName(string gameId, string excludedName, string text)
    {
        var trimmed = text.Trim();
        var firstStop = trimmed.IndexOfAny(new[] { '?', '!', ',', '.' });
        // A stop at index 0 or 1 leaves too short a head, and one past 20 makes the head unlikely
        // to be a single name.
        if (firstStop >= 2 && firstStop <= 20)
        {
            var head = TrimToAlphanumeric(trimmed.Substring(0, firstStop));
            if (head.Length >= 2 && !string.Equals(head, excludedName, StringComparison.OrdinalIgnoreCase) && IsSilentSpeaker(gameId, head))
            {
                return ResolveCharacterName(gameId, head);
            }
        }

        var lastComma = trimmed.LastIndexOf(',');
        if (lastComma >= 0 && trimmed.Length - lastComma <= 22 && lastComma + 1 < trimmed.Length)
        {
            var tail = TrimToAlphanumeric(trimmed.Substring(lastComma + 1));
            if (tail.Length >= 2 && !string.Equals(tail, excludedName, StringComparison.OrdinalIgnoreCase) && IsSilentSpeaker(gameId, tail))
            {
                return ResolveCharacterName(gameId, tail);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the stored spelling of a name, found case-insensitively, preferring the guide
    /// documents over learned documents; with no match the input is returned unchanged.
    /// </summary>
    private string ResolveCharacterName(string gameId, string name)
    {
        if (guideDocuments.TryGetValue(gameId, out var guide))
        {
            var guideName = guide.Characters.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            if (guideName != null)
            {
                return guideName;
            }
        }

        if (documentsByGameId.TryGetValue(gameId, out var learned))
        {
            var learnedName = learned.Characters.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            if (learnedName != null)
            {
                return learnedName;
            }
        }

        return name;
    }

    private static HashSet<string> LocativePrepositions
    {
        get
        {
            return LexiconCache.GetWordSet(32);
        }
    }

    /// <summary>
    /// Returns at the first word accepted as a name, so later words are never examined. Scanning
    /// starts at the second word, and any word after one ending in sentence punctuation, a quote or
    /// a colon is skipped, so sentence-initial capitals are not read as names.
    /// </summary>
    private string? ResolveNameMention(string gameId, string excludedName, string listener, string text, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(text) || !sceneStates.TryGetValue(gameId, out var state))
        {
            return null;
        }

        var words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 1; index < words.Length; index++)
        {
            var previous = words[index - 1];
            if (previous.Length > 0 && previous[previous.Length - 1] is '!' or '"' or '.' or ':' or '?' or '\u2026')
            {
                continue;
            }

            var previousWord = TrimToAlphanumeric(previous);
            var candidate = TrimToAlphanumeric(words[index]);
            if (candidate.EndsWith(HashHelper.LookupString(3031, 79013, 2, -544191859), StringComparison.OrdinalIgnoreCase) ||
                candidate.EndsWith(HashHelper.LookupString(3032, 79015, 4, -1613042143), StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate.Substring(0, candidate.Length - 2);
            }

            // Example: in "Ask Tomas now" the word "Tomas" passes, being 5 letters with an
            // uppercase start and lowercase after it; all-caps words fail the later lowercase
            // check.
            if (candidate.Length < 3 || candidate.Length > 20 || !char.IsUpper(candidate[0]))
            {
                continue;
            }

            var hasLowercase = false;
            var wellFormed = true;
            for (var position = 1; position < candidate.Length; position++)
            {
                var character = candidate[position];
                if (!char.IsLetter(character) && character != '\'' && character != '-')
                {
                    wellFormed = false;
                    break;
                }

                if (char.IsLower(character))
                {
                    hasLowercase = true;
                }
            }

            if (!wellFormed || !hasLowercase || CommonEnglishSentenceStarters.Contains(candidate))
            {
                continue;
            }

            if (HumanFamilyVocatives.Contains(candidate) || NonConversationalAnimals.Contains(candidate))
            {
                continue;
            }

            if (BuiltInRoles.ContainsKey(candidate) || string.Equals(candidate, excludedName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(listener) && string.Equals(candidate, listener, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (excludedNamePairs.Contains(gameId + HashHelper.LookupString(424, 8504, 1, -139237547) + candidate))
            {
                continue;
            }

            var profile = FindCharacterProfile(gameId, candidate);
            // Unknown capitalised words after a locative preposition are taken as place names and
            // skipped.
            if (profile == null && LocativePrepositions.Contains(previousWord))
            {
                continue;
            }

            var name = ResolveCharacterName(gameId, candidate);
            // The mention is recorded before the participant check, so even a name that leads to a
            // null return becomes the last mentioned entity.
            state.LastMentionedEntity = name;
            state.LastMentionedEntityUtc = nowUtc;
            if (profile == null && !state.RecentParticipants.ContainsKey(name))
            {
                // An unknown name that is not a recent participant ends the scan with null instead
                // of moving on to later words.
                return null;
            }

            if (profile != null && IsGenderedRole(profile.Role))
            {
                state.LastSceneAnimalName = name;
                state.LastSceneAnimalUtc = nowUtc;
                if (HasSpeakingRole(profile))
                {
                    return name;
                }
            }

            // For a name that already has a profile this call does nothing, since
            // RegisterCharacter only adds a profile when none is found.
            RegisterCharacter(gameId, name, false);
            return name;
        }

        return null;
    }

    /// <summary>
    /// Answers false for empty or excluded names, names in the guide, profiles without a speaking
    /// role, keys whose stored load time is still ahead of nowUtc, keys already recorded by
    /// RecordContext, and context whose hash is unchanged. Only a name passing every check gets
    /// true.
    /// </summary>
    private bool NeedsContextRefresh(string gameId, string name, List<RecentLine> lines, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(name) || excludedNamePairs.Contains(gameId + HashHelper.LookupString(424, 8504, 1, -139237547) + name))
        {
            return false;
        }

        if (guideDocuments.TryGetValue(gameId, out var guide) && guide.Characters.ContainsKey(name))
        {
            return false;
        }

        var profile = FindCharacterProfile(gameId, name);
        if (profile != null && !HasSpeakingRole(profile))
        {
            return false;
        }

        var key = gameId + HashHelper.LookupString(424, 8504, 1, -139237547) + name;
        if (lastLoadTimes.TryGetValue(key, out var loadedAt) && nowUtc < loadedAt)
        {
            return false;
        }

        if (dirtyIds.Contains(key))
        {
            return false;
        }

        var hash = ComputeContextHash(lines);
        if (contextHashes.TryGetValue(key, out var previousHash) && previousHash == hash)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Marks the key in dirtyIds, which makes NeedsContextRefresh answer false for it while the key
    /// stays there, and stores the hash of the current lines.
    /// </summary>
    private void RecordContext(string gameId, string name, List<RecentLine> lines)
    {
        var key = gameId + HashHelper.LookupString(424, 8504, 1, -139237547) + name;
        dirtyIds.Add(key);
        contextHashes[key] = ComputeContextHash(lines);
    }

    /// <summary>
    /// Hashes only the last six lines, with speakers compared case-insensitively and text
    /// ordinally; an empty list hashes no values. HashCode is seeded per process, so these values
    /// can only be compared within one run.
    /// </summary>
    private static int ComputeContextHash(List<RecentLine> lines)
    {
        var hash = default(HashCode);
        foreach (var line in lines.TakeLast(6))
        {
            hash.Add(line.Speaker, StringComparer.OrdinalIgnoreCase);
            hash.Add(line.SourceEn, StringComparer.Ordinal);
        }
        return hash.ToHashCode();
    }
}
