/*
 * Decides whom a dialogue line is addressed to, and turns raw speaker labels into canonical
 * character names, using alias tables, guide documents, per-game documents and per-game scene
 * state. ShouldSkipLine filters out lines with no usable speech. TryResolveAddressee finds
 * name-like segments around punctuation and hands each one to TryResolveSpeakerName, which checks
 * recent scene lines, then aliases, then guide and game character lists. ResolveSpeaker runs a
 * label through a fixed cascade of lookups, trimming punctuation, a numeric prefix and a leading
 * capital in turn. The recency checks compare an optional timestamp with the scene's last activity
 * against activityWindow; with no timestamp, scene state never expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

/// <summary>
/// Resolves addressee hints / listener targets using line context plus timed continuation state.
/// </summary>
public sealed partial class PronounResolver
{
    /// <summary>
    /// Returns true when a line should be ignored: the speaker is in NonConversationalAnimals, the
    /// text is blank, fewer than two letters remain once bracketed asides are removed, or a
    /// single-word remainder is one of a fixed set of strings or passes LooksLikeRealWord.
    /// </summary>
    private static bool ShouldSkipLine(string speaker, string text)
    {
        // The speaker is trimmed before the set lookup, so padded labels still match.
        if (NonConversationalAnimals.Contains(speaker.Trim()))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Drops everything inside parentheses and square brackets, counting depth so nested groups
        // go as a whole. An unmatched ')' or ']' is kept as text, while an unmatched opener drops
        // the rest of the line. Example: "(sighs) [laughs] Hm" keeps " Hm".
        var stripped = new System.Text.StringBuilder(text.Length);
        var parenDepth = 0;
        var bracketDepth = 0;
        foreach (var c in text)
        {
            if (c == '(') { parenDepth++; continue; }
            if (c == ')' && parenDepth > 0) { parenDepth--; continue; }
            if (c == '[') { bracketDepth++; continue; }
            if (c == ']' && bracketDepth > 0) { bracketDepth--; continue; }
            if (parenDepth == 0 && bracketDepth == 0) stripped.Append(c);
        }

        var trimmed = stripped.ToString().Trim();
        var letterCount = 0;
        foreach (var c in trimmed)
        {
            if (char.IsLetter(c))
            {
                letterCount++;
            }
        }

        // For example, "(gasp) A!" leaves "A!", which has one letter, so the line is skipped.
        if (letterCount < 2)
        {
            return true;
        }

        // Single-token lines are reduced to lowercase letters before comparison, so "Hmm..."
        // compares as "hmm". A true result from either check below skips the line.
        if (!trimmed.Contains(' '))
        {
            var normalized = new string(trimmed.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (normalized == Support.HashHelper.LookupString(2070, 54372, 3, -966482641) ||
                normalized == Support.HashHelper.LookupString(24, 915, 2, -576686685) ||
                normalized == Support.HashHelper.LookupString(3076, 79525, 8, -744907227) ||
                normalized == Support.HashHelper.LookupString(3077, 79533, 6, -882635763) ||
                normalized == Support.HashHelper.LookupString(3080, 79549, 4, -1661305143) ||
                normalized == Support.HashHelper.LookupString(3081, 79553, 4, -1257919157) ||
                normalized == Support.HashHelper.LookupString(3082, 79557, 3, -568233579) ||
                normalized == Support.HashHelper.LookupString(3083, 79560, 3, -1109265505) ||
                normalized == Support.HashHelper.LookupString(3084, 79563, 3, -625639355) ||
                normalized == Support.HashHelper.LookupString(3085, 79566, 3, -834565621) ||
                normalized == Support.HashHelper.LookupString(3086, 79569, 4, -1820798119))
            {
                return true;
            }

            if (LooksLikeRealWord(normalized))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true for words of four or more characters that are built from very few distinct
    /// letters, and otherwise only when every character passes IsGuideLetter. Words shorter than
    /// four always give false.
    /// </summary>
    private static bool LooksLikeRealWord(string word)
    {
        if (word.Length < 4)
        {
            return false;
        }

        var distinct = word.Distinct().Count();
        // For example, "hmmm" has two distinct letters, h and m, so it returns true.
        if (distinct <= 2)
        {
            return true;
        }

        // Longer runs may use one more distinct letter. "ahhhhg" has six characters and three
        // distinct letters, so it returns true.
        if (word.Length >= 6 && distinct <= 3)
        {
            return true;
        }

        return word.All(IsGuideLetter);
    }

    /// <summary>
    /// Tries two ways to find the listener. The first is a leading name ending at the first ',',
    /// '!' or '?'. The second is a scan of each segment that follows a punctuation mark. On a match
    /// it returns true with the canonical name from TryResolveSpeakerName; otherwise targetListener
    /// stays null.
    /// </summary>
    private bool TryResolveAddressee(string gameId, string speaker, string text, SceneState scene, out string targetListener)
    {
        targetListener = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var line = text.Trim();

        var firstBreak = line.IndexOfAny(new[] { ',', '!', '?' });
        // The break must fall at index 1 to 24, so "Mira, wait here" tries "Mira". A break at
        // index 0 or past 24 skips this step.
        if (firstBreak is >= 1 and <= 24)
        {
            var leading = TrimToAlphanumeric(line[..firstBreak]);
            if (TryResolveSpeakerName(gameId, speaker, leading, scene, out var leadingMatch))
            {
                targetListener = leadingMatch;
                return true;
            }
        }

        // Computed once for the whole line. It holds only when gendered pronouns appear and no
        // neutral one does.
        var hasGenderedPronoun = DetectGenderedPronouns(line, out _, out _) && !ContainsNeutralPronoun(line);
        var position = 0;
        while (true)
        {
            position = line.IndexOfAny(new[] { ',', '.', '!', '?' }, position);
            // Stops when no marker is left or the marker is the last character, which keeps start
            // inside the line.
            if (position < 0 || position + 1 >= line.Length)
            {
                break;
            }

            var marker = line[position];
            var start = position + 1;
            while (start < line.Length && line[start] == ' ')
            {
                start++;
            }

            var end = line.IndexOfAny(new[] { '.', '!', '?', '…', ',', ';', '—' }, start);
            if (end < 0)
            {
                end = line.Length;
            }

            // A segment counts as a vocative when a comma opens it or when it ends in '!' or ','.
            // Example: in "Hold on. Mira! Look", the '.' opens "Mira", which ends at '!', so it
            // qualifies.
            var isVocative = marker == ',' || (end < line.Length && line[end] is '!' or ',');
            if (isVocative && end - start >= 1 && end - start <= 24)
            {
                var candidate = TrimToAlphanumeric(line[start..end]);
                if (TryResolveSpeakerName(gameId, speaker, candidate, scene, out var match) && !string.IsNullOrEmpty(match))
                {
                    // In a line with gendered pronouns, a comma-opened name not in
                    // RecentParticipants is passed over and scanning goes on. A match after '.',
                    // '!' or '?' is still accepted.
                    if (hasGenderedPronoun && !scene.RecentParticipants.ContainsKey(match) && marker == ',')
                    {
                        position = start;
                        continue;
                    }

                    targetListener = match;
                    return true;
                }
            }

            // Moves past the current marker, so each pass searches further along the line and the
            // loop ends.
            position = start;
        }

        return false;
    }

    /// <summary>
    /// Accepts a candidate only if it starts uppercase. It rejects two fixed single-character
    /// strings, the current speaker, animals and silent speakers. Sources are tried in order, and
    /// the first hit sets canonicalMatch to that source's spelling: recent lines by someone other
    /// than the speaker, the alias tables, the guide characters (exact key, then a unique word of a
    /// multi-word name), and finally the game document.
    /// </summary>
    private bool TryResolveSpeakerName(string gameId, string speaker, string candidate, SceneState scene, out string canonicalMatch)
    {
        canonicalMatch = null;

        if (string.IsNullOrWhiteSpace(candidate) || !char.IsUpper(candidate[0]))
        {
            return false;
        }

        if (candidate.Length == 1 &&
            (candidate == Support.HashHelper.LookupString(1901, 53542, 1, -1914865703) ||
             candidate == Support.HashHelper.LookupString(1902, 53543, 1, -1642951331)))
        {
            return false;
        }

        if (string.Equals(candidate, speaker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (NonConversationalAnimals.Contains(candidate))
        {
            return false;
        }

        if (IsSilentSpeaker(gameId, candidate))
        {
            return false;
        }

        // Only a recent line from a different speaker counts, and the name is returned as that
        // line spelled it.
        foreach (var recentLine in scene.RecentLines)
        {
            if (!string.Equals(recentLine.Speaker, speaker, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(recentLine.Speaker, candidate, StringComparison.OrdinalIgnoreCase))
            {
                canonicalMatch = recentLine.Speaker;
                return true;
            }
        }

        if (TryLookupTranslation(gameId, candidate, out var alias) &&
            !string.Equals(alias, speaker, StringComparison.OrdinalIgnoreCase) &&
            !IsSilentSpeaker(gameId, alias))
        {
            canonicalMatch = alias;
            return true;
        }

        if (guideDocuments.TryGetValue(gameId, out var guide))
        {
            if (guide.Characters.ContainsKey(candidate))
            {
                // Recovers the stored spelling of the key with a case-insensitive scan, so the
                // output uses the guide's casing.
                canonicalMatch = guide.Characters.Keys.First(key => string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase));
                return true;
            }

            // Candidates of one or two characters never reach the word match against multi-word
            // names.
            if (candidate.Length >= 3)
            {
                var prefixMatch = FindUniqueCharacterMatch(guide.Characters, candidate, speaker);
                if (prefixMatch != null && !IsSilentSpeaker(gameId, prefixMatch))
                {
                    canonicalMatch = prefixMatch;
                    return true;
                }
            }
        }

        if (documentsByGameId.TryGetValue(gameId, out var gameDocument) && gameDocument.Characters.ContainsKey(candidate))
        {
            canonicalMatch = gameDocument.Characters.Keys.First(key => string.Equals(key, candidate, StringComparison.OrdinalIgnoreCase));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks only at multi-word keys other than excludeSpeaker. A key matches when any of its
    /// space-separated words equals the target, ignoring case. A second matching key returns null,
    /// so ambiguity gives no match. Example: with keys "Ana Ruiz" and "Ana Cole", "Ana" gives null
    /// and "Ruiz" gives "Ana Ruiz".
    /// </summary>
    private static string FindUniqueCharacterMatch(Dictionary<string, PronounCharacterProfile> characters, string target, string excludeSpeaker)
    {
        string match = null;

        foreach (var key in characters.Keys)
        {
            if (!string.IsNullOrEmpty(excludeSpeaker) && string.Equals(key, excludeSpeaker, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!key.Contains(' '))
            {
                continue;
            }

            var parts = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i], target, StringComparison.OrdinalIgnoreCase))
                {
                    if (match != null)
                    {
                        return null;
                    }

                    match = key;
                    break;
                }
            }
        }

        return match;
    }

    /// <summary>
    /// Turns a raw speaker label into a name. It tries an alias for the trimmed label, then for the
    /// label with its edges trimmed, then a matching character, then the label without a numeric
    /// prefix, then recent speakers, then known roles and characters, then the label without its
    /// leading capital. If all of these fail, it returns the edge-trimmed label.
    /// </summary>
    private string ResolveSpeaker(string gameId, string text, DateTimeOffset? now = null)
    {
        var trimmed = text.Trim();

        if (TryLookupTranslation(gameId, trimmed, out var direct))
        {
            return direct;
        }

        var curated = TrimToAlphanumeric(trimmed);
        if (curated.Length == 0)
        {
            // A label made only of punctuation or symbols comes back trimmed but otherwise
            // unchanged.
            return trimmed;
        }

        // Set when edge trimming removed anything: "Mira:" becomes "Mira" with looksLikeAddress
        // true. This loosens the short-name rule in TryGetRecentSpeaker.
        var looksLikeAddress = !string.Equals(curated, trimmed, StringComparison.Ordinal);
        if (TryLookupTranslation(gameId, curated, out var alias))
        {
            return alias;
        }

        if (TryFindMatchingCharacter(gameId, curated, out var character))
        {
            return character;
        }

        if (TrySplitCapitalizedPrefix(curated, out var withoutPrefix))
        {
            curated = withoutPrefix;
            looksLikeAddress = true;
            if (TryLookupTranslation(gameId, curated, out var prefixedAlias))
            {
                return prefixedAlias;
            }
        }

        if (this.TryGetRecentSpeaker(gameId, curated, looksLikeAddress, now, out var recentSpeaker))
        {
            return recentSpeaker;
        }

        if (this.IsKnownRoleOrCharacter(gameId, curated))
        {
            return curated;
        }

        if (TryStripLeadingMarker(curated, out var unmarked))
        {
            if (TryLookupTranslation(gameId, unmarked, out var unmarkedAlias))
            {
                return unmarkedAlias;
            }

            if (this.IsKnownRoleOrCharacter(gameId, unmarked) || IsRecentSpeaker(gameId, unmarked, now))
            {
                return unmarked;
            }
        }

        return curated;
    }

    /// <summary>
    /// Checks the table for this game first and then the table stored under a fixed shared key, so
    /// per-game aliases take precedence. On a miss, resolved is the empty string.
    /// </summary>
    private bool TryLookupTranslation(string gameId, string name, out string resolved)
    {
        resolved = string.Empty;
        if (this.aliasTable.TryGetValue(gameId, out var gameAliases) && gameAliases.TryGetValue(name, out var gameAlias))
        {
            resolved = gameAlias;
            return true;
        }

        if (this.aliasTable.TryGetValue(global::Support.HashHelper.LookupString(1265, 38624, 7, -430157085), out var sharedAliases) && sharedAliases.TryGetValue(name, out var sharedAlias))
        {
            resolved = sharedAlias;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the game's guide characters and roles, then the guide stored under the same shared
    /// key as the alias lookup, then BuiltInRoles.
    /// </summary>
    private bool IsKnownRoleOrCharacter(string gameId, string name)
    {
        if (this.guideDocuments.TryGetValue(gameId, out var guide))
        {
            if (guide.Characters.ContainsKey(name))
            {
                return true;
            }

            if (guide.Roles.ContainsKey(name))
            {
                return true;
            }
        }

        if (this.guideDocuments.TryGetValue(global::Support.HashHelper.LookupString(1265, 38624, 7, -430157085), out var sharedGuide) &&
            (sharedGuide.Characters.ContainsKey(name) || sharedGuide.Roles.ContainsKey(name)))
        {
            return true;
        }

        return BuiltInRoles.ContainsKey(name);
    }

    /// <summary>
    /// Compares the name only against LastSpeaker and LastOtherSpeaker, with no partial matching.
    /// When now is given and the gap since LastActivityUtc exceeds activityWindow, the scene counts
    /// as stale and the result is false.
    /// </summary>
    private bool IsRecentSpeaker(string gameId, string name, DateTimeOffset? now)
    {
        if (!this.sceneStates.TryGetValue(gameId, out var scene))
        {
            return false;
        }

        if (now.HasValue && now.Value - scene.LastActivityUtc > this.activityWindow)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(scene.LastSpeaker) &&
            string.Equals(scene.LastSpeaker, name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(scene.LastOtherSpeaker) &&
            string.Equals(scene.LastOtherSpeaker, name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs NamesMatch against guide characters first, then game-document characters, skipping
    /// entries whose Role passes IsGenderedRole. The first hit in enumeration order wins.
    /// </summary>
    private bool TryFindMatchingCharacter(string gameId, string text, out string characterName)
    {
        if (guideDocuments.TryGetValue(gameId, out var guide))
        {
            foreach (var name in guide.Characters.Keys)
            {
                if (NamesMatch(text, name)) { characterName = name; return true; }
            }
        }

        if (documentsByGameId.TryGetValue(gameId, out var gameDocument))
        {
            foreach (var kvp in gameDocument.Characters)
            {
                if (IsGenderedRole(kvp.Value.Role))
                {
                    continue;
                }
                if (NamesMatch(text, kvp.Key)) { characterName = kvp.Key; return true; }
            }
        }

        characterName = string.Empty;
        return false;
    }

    /// <summary>
    /// Matches a name against LastSpeaker, then LastOtherSpeaker, using NamesMatch, provided the
    /// scene has not gone stale under activityWindow.
    /// </summary>
    private bool TryGetRecentSpeaker(string gameId, string name, bool looksLikeAddress, DateTimeOffset? now, out string speaker)
    {
        if (!this.sceneStates.TryGetValue(gameId, out var scene))
        {
            speaker = string.Empty;
            return false;
        }

        if (now.HasValue && now.Value - scene.LastActivityUtc > this.activityWindow)
        {
            speaker = string.Empty;
            return false;
        }

        // Names under five characters match only when shortened forms are allowed. That requires a
        // lowercase start with at least two characters, an address-like label, no timestamp, or
        // activity within the last eight seconds. Example: a capitalized "Mi" given as a plain
        // label 20 seconds after activity is rejected, but the same label 5 seconds after activity
        // may match.
        var allowShortened = (name.Length >= 2 && char.IsLower(name[0])) ||
                             looksLikeAddress ||
                             !now.HasValue ||
                             (now.Value - scene.LastActivityUtc) <= TimeSpan.FromSeconds(8);

        if (!string.IsNullOrEmpty(scene.LastSpeaker) &&
            (name.Length >= 5 || allowShortened) &&
            NamesMatch(name, scene.LastSpeaker))
        {
            speaker = scene.LastSpeaker;
            return true;
        }

        if (!string.IsNullOrEmpty(scene.LastOtherSpeaker) &&
            (name.Length >= 5 || allowShortened) &&
            NamesMatch(name, scene.LastOtherSpeaker))
        {
            speaker = scene.LastOtherSpeaker;
            return true;
        }

        speaker = string.Empty;
        return false;
    }

    /// <summary>
    /// Removes non-letter, non-digit characters from both ends but keeps interior ones: "—Mira!!"
    /// becomes "Mira" and "Dr. Vel?" becomes "Dr. Vel". Input with no letters or digits gives an
    /// empty string.
    /// </summary>
    private static string TrimToAlphanumeric(string value)
    {
        var start = 0;
        var end = value.Length - 1;
        while (start <= end && !char.IsLetterOrDigit(value[start]))
        {
            start++;
        }

        while (end >= start && !char.IsLetterOrDigit(value[end]))
        {
            end--;
        }

        return start > end ? string.Empty : value[start..(end + 1)];
    }

    /// <summary>
    /// Accepts one or two leading digits, then whitespace, then at least three characters starting
    /// uppercase. "12 Guard" gives "Guard", while "123 Guard", "7Guard" and "2 guard" all fail.
    /// </summary>
    private static bool TrySplitCapitalizedPrefix(string value, out string rest)
    {
        var index = 0;
        while (index < value.Length && char.IsDigit(value[index]))
        {
            index++;
        }

        if (index < 1 || index > 2)
        {
            rest = string.Empty;
            return false;
        }

        if (index >= value.Length || !char.IsWhiteSpace(value[index]))
        {
            rest = string.Empty;
            return false;
        }

        while (index < value.Length && char.IsWhiteSpace(value[index]))
        {
            index++;
        }

        if (value.Length - index < 3 || !char.IsUpper(value[index]))
        {
            rest = string.Empty;
            return false;
        }

        rest = value[index..];
        return true;
    }

    /// <summary>
    /// Requires at least four characters, starting with two uppercase letters and then a lowercase
    /// one, and drops the first character: "XMira" becomes "Mira".
    /// </summary>
    private static bool TryStripLeadingMarker(string value, out string stripped)
    {
        if (value.Length < 4 || !char.IsUpper(value[0]) || !char.IsUpper(value[1]) || !char.IsLower(value[2]))
        {
            stripped = string.Empty;
            return false;
        }

        stripped = value[1..];
        return true;
    }
}
