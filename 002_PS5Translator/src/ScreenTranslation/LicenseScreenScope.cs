/*
 * Resolves per-game glossaries and builds display strings for a translation screen.
 * GlossaryResolver loads a glossary from the in-memory studio config when the requested game is
 * the active one, and otherwise from data files. It also gathers every known game id into one
 * sorted list. Its other methods turn status flags and counts into text, match prompt text against
 * presets, and convert between string codes and integer kinds. The three small classes at the end
 * are immutable value holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Translation;
using Support;

namespace ScreenTranslation;

public sealed class GlossaryResolver
{
    /// <summary>
    /// Evaluated on each access rather than cached; it acts as the fallback id and is always
    /// compared ignoring case.
    /// </summary>
    private static string SharedGameId => HashHelper.LookupString(1265, 38624, 7, -430157085);

    public GameGlossary GetGlossary(
        string dataRoot,
        string gameId,
        string activeGameId,
        PerGameStudioConfig? activeStudioConfig)
    {
        // Every exception from either loading path is caught, so a failed load looks the same to
        // callers as a game with no entries; the empty glossary still carries the requested
        // gameId.
        try
        {
            return LoadGlossary(dataRoot, gameId, activeGameId, activeStudioConfig);
        }
        catch
        {
            return GameGlossary.Empty(gameId);
        }
    }

    private static GameGlossary LoadGlossary(
        string dataRoot,
        string gameId,
        string activeGameId,
        PerGameStudioConfig? activeStudioConfig)
    {
        // The studio config is used only when the ids match ignoring case and the config is
        // non-null; with a null config even the active game is read from disk.
        if (string.Equals(gameId, activeGameId, StringComparison.OrdinalIgnoreCase) && activeStudioConfig != null)
        {
            return activeStudioConfig.ToGameGlossary();
        }

        return GameDataFiles.LoadGlossary(dataRoot, gameId);
    }

    public List<string> CollectGameIds(
        string activeGameId,
        IEnumerable<string> knownGameIds,
        IEnumerable<DictionaryCatalogEntry> catalogEntries)
    {
        // The set compares ignoring case, and every added id is trimmed and lowercased, so " Foo"
        // and "foo" collapse to one entry; a blank active id falls back to the shared id, so the
        // seed holds one item instead of two.
        var gameIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SharedGameId,
            string.IsNullOrWhiteSpace(activeGameId) ? SharedGameId : activeGameId.Trim().ToLowerInvariant()
        };

        foreach (var gameId in knownGameIds)
        {
            if (!string.IsNullOrWhiteSpace(gameId))
            {
                gameIds.Add(gameId.Trim().ToLowerInvariant());
            }
        }

        foreach (var entry in catalogEntries)
        {
            // Entries whose Kind is the default value, and entries with a blank GameId, add
            // nothing.
            if (entry.Kind != default && !string.IsNullOrWhiteSpace(entry.GameId))
            {
                gameIds.Add(entry.GameId.Trim().ToLowerInvariant());
            }
        }

        // The shared id gets a fixed sort key and every other id gets the same fixed prefix before
        // its own text, so the other ids keep ordinal, case-insensitive order among themselves;
        // for example "b" and "a" come out as "a", "b".
        return gameIds
            .OrderBy(
                id => string.Equals(id, SharedGameId, StringComparison.OrdinalIgnoreCase)
                    ? HashHelper.LookupString(5, 608, 1, -1402668329)
                    : HashHelper.LookupString(3801, 99258, 2, -281232313) + id,
                StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string ResolveSourceName(string gameId)
    {
        // Only the shared id has a fixed name; for any other id the KnownGameCatalog title is
        // tried first, and the loader is asked only when that returns null.
        if (string.Equals(gameId, SharedGameId, StringComparison.OrdinalIgnoreCase))
        {
            return HashHelper.LookupString(3763, 98075, 37, -1329218823);
        }

        return KnownGameCatalog.ResolveTitle(gameId) ?? DictionaryCatalogLoader.ResolveTitle(gameId, null, null);
    }

    public StatusTexts BuildStatusText(GameGuide? snap, int pairCount, int characterCount, int glossaryCount)
    {
        string title;
        string badge;

        // The branches are checked in order, so both flags together must be tested before either
        // flag alone; both override cases share one badge, and glossaryCount never affects the
        // title or badge.
        if (snap != null && snap.HasStaticGuide && snap.HasUserOverride)
        {
            title = HashHelper.LookupString(3779, 98390, 31, -1520283317);
            badge = HashHelper.LookupString(3766, 98157, 12, -726378309);
        }
        else if (snap != null && snap.HasUserOverride)
        {
            title = HashHelper.LookupString(3765, 98128, 29, -371701969);
            badge = HashHelper.LookupString(3766, 98157, 12, -726378309);
        }
        else if (snap != null && snap.HasStaticGuide)
        {
            title = HashHelper.LookupString(3771, 98243, 26, -1756975123);
            badge = HashHelper.LookupString(3772, 98269, 15, -49418495);
        }
        else if (pairCount > 0 || characterCount > 0)
        {
            title = HashHelper.LookupString(3773, 98284, 29, -1122046875);
            badge = HashHelper.LookupString(3774, 98313, 11, -2060819059);
        }
        else
        {
            title = HashHelper.LookupString(3777, 98348, 26, -2085672691);
            badge = HashHelper.LookupString(3778, 98374, 16, -2019717743);
        }

        // A zero or negative count gets a fixed string, while a positive count is wrapped between
        // a prefix and a suffix that all three count texts share.
        var pairText = pairCount <= 0
            ? HashHelper.LookupString(3767, 98169, 15, -1275257597)
            : HashHelper.LookupString(3768, 98184, 17, -134991893) + pairCount + HashHelper.LookupString(700, 21359, 1, -1195987909);

        var characterText = characterCount <= 0
            ? HashHelper.LookupString(3780, 98421, 21, -2114544783)
            : HashHelper.LookupString(3781, 98442, 23, -1891786669) + characterCount + HashHelper.LookupString(700, 21359, 1, -1195987909);

        var glossaryText = glossaryCount <= 0
            ? HashHelper.LookupString(3769, 98201, 20, -206207029)
            : HashHelper.LookupString(3770, 98221, 22, -583470817) + glossaryCount + HashHelper.LookupString(700, 21359, 1, -1195987909);

        // Unlike the three count texts, the summary embeds the raw counts, including zero or
        // negative values.
        var summary = title
            + HashHelper.LookupString(2520, 67623, 5, -1036929197) + pairCount
            + HashHelper.LookupString(3775, 98324, 10, -225314157) + characterCount
            + HashHelper.LookupString(3764, 98112, 16, -1912335827) + glossaryCount
            + HashHelper.LookupString(3776, 98334, 14, -841398387);

        return new StatusTexts(title, badge, summary, pairText, characterText, glossaryText);
    }

    public PresetMatchResult CreateTextInfo(string? currentText)
    {
        // A null input is handled as empty text, and the preset lookup still runs on it.
        var text = currentText ?? string.Empty;
        var hasText = !string.IsNullOrWhiteSpace(text);
        var preset = PresetCatalog.FindPresetByPrompt(text);
        // Whitespace-only text with no preset is neither custom nor matched.
        var isCustom = hasText && preset == null;

        // There are three outcomes: a matched preset gets extra text after its own description;
        // non-blank text with no match gets one fixed text; blank text gets another.
        var description = preset != null
            ? preset.Description + HashHelper.LookupString(3784, 98857, 94, -800446485)
            : hasText
                ? HashHelper.LookupString(3783, 98643, 214, -442848537)
                : HashHelper.LookupString(3782, 98465, 178, -971134727);

        return new PresetMatchResult(hasText, preset?.Id, isCustom, description);
    }

    public static int ParseKindCode(string? value)
    {
        // A null value stays null after normalising, matches no alias, and so yields 0.
        var normalized = value?.Trim().ToLowerInvariant();

        // Each kind from 1 to 3 accepts several aliases; any unmatched value, including blank
        // text, returns 0.
        if (normalized == HashHelper.LookupString(2781, 72543, 8, -1602944937) ||
            normalized == HashHelper.LookupString(2782, 72551, 5, -1809930693) ||
            normalized == HashHelper.LookupString(2776, 72511, 6, -699612373))
        {
            return 1;
        }

        if (normalized == HashHelper.LookupString(2783, 72556, 5, -1726263031) ||
            normalized == HashHelper.LookupString(2784, 72561, 5, -1597437479) ||
            normalized == HashHelper.LookupString(2778, 72523, 6, -152244037) ||
            normalized == HashHelper.LookupString(2779, 72529, 6, -2078510301))
        {
            return 2;
        }

        if (normalized == HashHelper.LookupString(2780, 72535, 8, -265387253) ||
            normalized == HashHelper.LookupString(2775, 72505, 6, -406026719) ||
            normalized == HashHelper.LookupString(2777, 72517, 6, -2107864937))
        {
            return 3;
        }

        return 0;
    }

    public static string KindToCode(int kind)
    {
        // For kinds 1 to 3 the lookup uses the same arguments as one of the aliases that
        // ParseKindCode accepts for that kind; any other number, 0 included, gets a separate
        // default code.
        return kind switch
        {
            1 => HashHelper.LookupString(2781, 72543, 8, -1602944937),
            2 => HashHelper.LookupString(2778, 72523, 6, -152244037),
            3 => HashHelper.LookupString(2775, 72505, 6, -406026719),
            _ => HashHelper.LookupString(2774, 72498, 7, -1097351837)
        };
    }

    public static string? MapSpeakerRole(string? value)
    {
        // Three recognised roles map to fixed text; anything else, null included, returns null.
        var normalized = value?.Trim().ToLowerInvariant();

        if (normalized == HashHelper.LookupString(1343, 39252, 8, -546854743))
        {
            return HashHelper.LookupString(3785, 98951, 25, -1159405159);
        }

        if (normalized == HashHelper.LookupString(1342, 39248, 4, -1272474269))
        {
            return HashHelper.LookupString(3786, 98976, 36, -1990664933);
        }

        if (normalized == HashHelper.LookupString(1337, 39215, 6, -1917184677))
        {
            return HashHelper.LookupString(3787, 99012, 38, -222678317);
        }

        return null;
    }

    public static string? ParseLanguageTag(string? value)
    {
        // ParseLanguageTag and GetLinkLabel test the same four keys with identical lookup
        // arguments, so a key recognised by one is recognised by the other.
        var normalized = value?.Trim().ToLowerInvariant();

        if (normalized == HashHelper.LookupString(3788, 99050, 8, -1928266081))
        {
            return HashHelper.LookupString(3790, 99066, 34, -1583250547);
        }

        if (normalized == HashHelper.LookupString(3789, 99058, 8, -1361439753))
        {
            return HashHelper.LookupString(3791, 99100, 21, -926077863);
        }

        if (normalized == HashHelper.LookupString(3793, 99147, 7, -912875447))
        {
            return HashHelper.LookupString(3792, 99121, 26, -1135081441);
        }

        if (normalized == HashHelper.LookupString(3794, 99154, 7, -344081791))
        {
            return HashHelper.LookupString(3795, 99161, 41, -2045690887);
        }

        return null;
    }

    public static string GetLinkLabel(string? linkKey)
    {
        var normalized = linkKey?.Trim().ToLowerInvariant();

        if (normalized == HashHelper.LookupString(3788, 99050, 8, -1928266081))
        {
            return HashHelper.LookupString(3796, 99202, 7, -178842607);
        }

        if (normalized == HashHelper.LookupString(3789, 99058, 8, -1361439753))
        {
            return HashHelper.LookupString(3797, 99209, 16, -551993141);
        }

        if (normalized == HashHelper.LookupString(3793, 99147, 7, -912875447))
        {
            return HashHelper.LookupString(3798, 99225, 11, -1961369127);
        }

        if (normalized == HashHelper.LookupString(3794, 99154, 7, -344081791))
        {
            return HashHelper.LookupString(3799, 99236, 8, -780034461);
        }

        // Unlike ParseLanguageTag, an unknown or null key does not give null here but a fixed
        // fallback label.
        return HashHelper.LookupString(3800, 99244, 14, -1665224679);
    }
}

/// <summary>
/// Immutable holder for one game's counts; none of the values are validated, so zero or negative
/// counts pass through.
/// </summary>
public sealed class GlossarySummary
{
    public GlossarySummary(string gameId, int pairCount, int characterCount, int glossaryCount)
    {
        GameId = gameId;
        PairCount = pairCount;
        CharacterCount = characterCount;
        GlossaryCount = glossaryCount;
    }

    public string GameId { get; }

    public int PairCount { get; }

    public int CharacterCount { get; }

    public int GlossaryCount { get; }
}

/// <summary>
/// Immutable pairing of a preset id with its display name.
/// </summary>
public sealed class StylePreset
{
    public StylePreset(string presetId, string presetName)
    {
        PresetId = presetId;
        PresetName = presetName;
    }

    public string PresetId { get; }

    public string PresetName { get; }
}

/// <summary>
/// Immutable theme id plus whether it uses a light surface.
/// </summary>
public sealed class ThemeInfo
{
    public ThemeInfo(string themeId, bool isLightSurface)
    {
        ThemeId = themeId;
        IsLightSurface = isLightSurface;
    }

    public string ThemeId { get; }

    public bool IsLightSurface { get; }
}
