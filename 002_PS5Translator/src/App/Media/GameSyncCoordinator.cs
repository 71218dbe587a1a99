/*
 * Keeps track of which game slug was last synced, auto-synced and used for layout, and maps
 * catalog and console data to UI results. It owns a GameSessionTracker and a DeltaSyncClient built
 * on the supplied HttpClient. The three slug fields are the shared state. RecordSyncedSlug sets
 * the synced and auto-synced slugs, TryRecordAutoSync is gated by them, and
 * ResolveInstalledDictionary only answers for the last synced slug. SummarizePacks,
 * BuildSyncStatusBanner and BuildGameSuggestions build summaries, banners and suggestion rows from
 * their arguments and the tracker. ResolvePerGameStyle also writes the game's config to disk.
 */
using DictionaryCatalog;
using PronounGuides;

namespace App.Media;

public sealed class GameSyncCoordinator
{
    private readonly GameSessionTracker gameIdentifier;
    private readonly DeltaSyncClient deltaSyncService;
    /// <summary>
    /// An empty string means no slug is recorded. Values are stored trimmed, except when
    /// TryRecordAutoSync stores the auto-synced slug exactly as passed.
    /// </summary>
    private string lastAutoSyncedGameSlug = string.Empty;
    private string lastSyncedGameSlug = string.Empty;
    private string lastLayoutSyncedGameSlug = string.Empty;

    public GameSyncCoordinator(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        gameIdentifier = new GameSessionTracker();
        // The three remaining DeltaSyncClient parameters get null; callers reach the client
        // through DeltaSyncService.
        deltaSyncService = new DeltaSyncClient(httpClient, null, null, null);
    }

    public GameSessionTracker GameIdentifier => gameIdentifier;

    public DeltaSyncClient DeltaSyncService => deltaSyncService;

    public string LastAutoSyncedGameSlug => lastAutoSyncedGameSlug;

    public string LastLayoutSyncedGameSlug => lastLayoutSyncedGameSlug;

    /// <summary>
    /// Only builds the path LocalApplicationData/PS5Translator/output; nothing here creates the
    /// folder.
    /// </summary>
    public static string GetStorageDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PS5Translator",
            "output");

    public void ClearLayoutSlug() => lastLayoutSyncedGameSlug = string.Empty;

    /// <summary>
    /// Stores the trimmed slug, or empty when KnownGameCatalog treats it as ignored, and does not
    /// report whether anything changed.
    /// </summary>
    public void SetLayoutSlug(string? slug)
    {
        lastLayoutSyncedGameSlug = KnownGameCatalog.IsIgnoredTitle(slug)
            ? string.Empty
            : slug!.Trim();
    }

    /// <summary>
    /// Stores the slug the same way as SetLayoutSlug but returns true only when the layout really
    /// has to switch.
    /// </summary>
    public bool TrySetLayoutSlug(string? slug)
    {
        if (KnownGameCatalog.IsIgnoredTitle(slug))
        {
            // Clearing counts as a change only if a real slug was stored before.
            if (!KnownGameCatalog.IsIgnoredTitle(lastLayoutSyncedGameSlug))
            {
                lastLayoutSyncedGameSlug = string.Empty;
                return true;
            }

            return false;
        }

        var normalizedSlug = slug!.Trim();
        // Not a change: a first slug after an ignored one, the same slug in other casing, or one
        // GameLookup.IsSameCharacter links to the previous slug. Example: stored "abc", incoming "
        // ABC " trims to "ABC", matches ignoring case, so false is returned.
        var changed = !KnownGameCatalog.IsIgnoredTitle(lastLayoutSyncedGameSlug) &&
                      !string.Equals(lastLayoutSyncedGameSlug, normalizedSlug, StringComparison.OrdinalIgnoreCase) &&
                      !GameLookup.IsSameCharacter(lastLayoutSyncedGameSlug, normalizedSlug);
        // Assigned even when unchanged, so the stored casing follows the latest input.
        lastLayoutSyncedGameSlug = normalizedSlug;
        return changed;
    }

    /// <summary>
    /// Decides whether an automatic sync should start for canonicalSlug and, if so, remembers the
    /// slug.
    /// </summary>
    public bool TryRecordAutoSync(string? canonicalSlug, string source, string? title)
    {
        // An ignored slug resets the memory, so the next real slug can trigger again.
        if (KnownGameCatalog.IsIgnoredTitle(canonicalSlug))
        {
            lastAutoSyncedGameSlug = string.Empty;
            return false;
        }

        // Refused when the slug was already auto-synced or fully synced (ignoring case), when
        // source is "Manual", or when IsIgnoredTitle(title) is false.
        if (string.Equals(lastAutoSyncedGameSlug, canonicalSlug, StringComparison.OrdinalIgnoreCase) ||
            !KnownGameCatalog.IsIgnoredTitle(title) ||
            string.Equals(source, "Manual", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(lastSyncedGameSlug, canonicalSlug, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lastAutoSyncedGameSlug = canonicalSlug!;
        return true;
    }

    /// <summary>
    /// Clears only for an ignored slug; a real slug leaves the stored one in place.
    /// </summary>
    public void ClearAutoSyncedSlug(string? slug)
    {
        if (KnownGameCatalog.IsIgnoredTitle(slug))
        {
            lastAutoSyncedGameSlug = string.Empty;
        }
    }

    /// <summary>
    /// The layout slug is not touched here.
    /// </summary>
    public void ResetSyncedSlugs()
    {
        lastAutoSyncedGameSlug = string.Empty;
        lastSyncedGameSlug = string.Empty;
    }

    /// <summary>
    /// Marks a finished sync. Both fields take the trimmed slug, so TryRecordAutoSync then refuses
    /// that slug. Ignored slugs change nothing.
    /// </summary>
    public void RecordSyncedSlug(string? slug)
    {
        if (KnownGameCatalog.IsIgnoredTitle(slug))
        {
            return;
        }

        var normalizedSlug = slug!.Trim();
        lastSyncedGameSlug = normalizedSlug;
        lastAutoSyncedGameSlug = normalizedSlug;
    }

    /// <summary>
    /// Returns the installed entry only for the slug last given to RecordSyncedSlug, and only when
    /// its file exists. fileExists can replace File.Exists.
    /// </summary>
    public PS5Translator.Core.Dictionary.DictionaryCatalogEntry? ResolveInstalledDictionary(
        string? slug,
        string? currentSelectedPath,
        IReadOnlyList<PS5Translator.Core.Dictionary.DictionaryCatalogEntry> installedCatalog,
        Func<string, bool>? fileExists = null)
    {
        // Continues only when KnownGameCatalog treats currentSelectedPath as ignored and slug as
        // real.
        if (!KnownGameCatalog.IsIgnoredTitle(currentSelectedPath) || KnownGameCatalog.IsIgnoredTitle(slug))
        {
            return null;
        }

        var normalizedSlug = slug!.Trim();
        if (!string.Equals(lastSyncedGameSlug, normalizedSlug, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var entry = DictionaryCatalogLoader.FindEntry(installedCatalog, normalizedSlug);
        if (entry is null || string.IsNullOrWhiteSpace(entry.FilePath))
        {
            return null;
        }

        Func<string, bool> exists = fileExists ?? File.Exists;
        return exists(entry.FilePath) ? entry : null;
    }

    /// <summary>
    /// Downloading comparisons count toward updatesAvailable and Available ones toward
    /// newAvailable; all others count only in the total.
    /// </summary>
    public DictionaryPackSummary SummarizePacks(
        IReadOnlyList<PS5Translator.Core.Dictionary.RemoteDictionaryPackComparison> comparisons)
    {
        var total = comparisons.Count;
        var updatesAvailable = 0;
        var newAvailable = 0;
        for (var i = 0; i < total; i++)
        {
            var status = comparisons[i].Status;
            if (status == PS5Translator.Core.Dictionary.DictionaryPackAvailabilityStatus.Downloading)
            {
                updatesAvailable++;
            }
            else if (status == PS5Translator.Core.Dictionary.DictionaryPackAvailabilityStatus.Available)
            {
                newAvailable++;
            }
        }

        // Example: 5 comparisons give "Store (5)"; an empty list gives "Store".
        var storeTabHeader = total <= 0 ? "Store" : $"Store ({total})";

        // Updates come first. Example: 2 Downloading out of 5 give "UpdateBrush", "2 of 5 online
        // dictionaries have updates available." and the pill "Updates: 2".
        if (updatesAvailable > 0)
        {
            return new DictionaryPackSummary(
                total,
                updatesAvailable,
                newAvailable,
                "UpdateBrush",
                $"{updatesAvailable} of {total} online dictionaries have updates available.",
                $"Updates: {updatesAvailable}",
                storeTabHeader);
        }

        // Packs but no updates give "SuccessBrush" and no pill; the text depends on whether any
        // pack is new.
        if (total > 0)
        {
            var statusText = newAvailable <= 0
                ? $"All {total} online dictionaries are installed and up to date."
                : $"{newAvailable} new dictionaries are available to install.";
            return new DictionaryPackSummary(total, 0, newAvailable, "SuccessBrush", statusText, null, storeTabHeader);
        }

        return new DictionaryPackSummary(
            0,
            0,
            0,
            "MutedBrush",
            "No online dictionaries are available right now.",
            null,
            storeTabHeader);
    }

    /// <summary>
    /// The mismatch warning needs a live connection and a title from
    /// KnownGameCatalog.TryDetectGameTitle for the hint and the selected slug.
    /// </summary>
    public StatusBanner BuildSyncStatusBanner(string? selectedSlug, bool isConnected, string? runningGameHint)
    {
        if (isConnected && KnownGameCatalog.TryDetectGameTitle(selectedSlug, runningGameHint, out var detectedTitle))
        {
            // Falls back to DictionaryCatalogLoader when KnownGameCatalog has no title for the
            // slug.
            var selectedTitle = KnownGameCatalog.ResolveTitle(selectedSlug) ??
                                DictionaryCatalogLoader.ResolveTitle(selectedSlug, null, null);
            return new StatusBanner(
                "WarningBrush",
                true,
                $"The running game looks like {detectedTitle}, but the dictionary is set to {selectedTitle}. Select the matching game to keep translations accurate.");
        }

        if (isConnected)
        {
            return new StatusBanner("InfoBrush", false, "The running game matches the selected dictionary.");
        }

        return new StatusBanner("InfoBrush", false, "Connect to the console to check which game is running.");
    }

    /// <summary>
    /// Sibling-priority and recently confirmed slugs from GameIdentifier are boosted, 8 matches are
    /// requested, and a custom row may be added at the end.
    /// </summary>
    public List<GameSuggestion> BuildGameSuggestions(
        string? rawQuery,
        IReadOnlyList<PS5Translator.Core.Dictionary.DictionaryCatalogEntry> installedCatalog,
        IReadOnlySet<string> onlineSlugs)
    {
        var prioritySlugs = GameIdentifier.SiblingPrioritySlugs;
        var prioritySet = new HashSet<string>(prioritySlugs, StringComparer.OrdinalIgnoreCase);
        var boostedSlugs = prioritySlugs.Concat(GameIdentifier.RecentConfirmedSlugs);
        var matches = KnownGameCatalog.GetAutocompleteSuggestions(rawQuery ?? string.Empty, 8, boostedSlugs, onlineSlugs);
        // The extra slot is for the optional custom row.
        var suggestions = new List<GameSuggestion>(matches.Count + 1);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Badge precedence: Installed, then Related (sibling-priority slug), then Online
            // dictionary, then Recent, otherwise empty.
            var metaBadge = DictionaryCatalogLoader.FindEntry(installedCatalog, match.Slug) is not null
                ? "Installed"
                : prioritySet.Contains(match.Slug)
                    ? "Related"
                    : match.HasOnlinePack
                        ? "Online dictionary"
                        : match.IsRecent
                            ? "Recent"
                            : string.Empty;
            suggestions.Add(new GameSuggestion(match.Slug, match.Title, metaBadge));
        }

        // Matching used the untrimmed query, but the exact-match test uses the trimmed one.
        var query = rawQuery?.Trim() ?? string.Empty;
        var hasExactMatch = query.Length > 0 &&
                            suggestions.Any(s =>
                                s.Title.Equals(query, StringComparison.OrdinalIgnoreCase) ||
                                s.Slug.Equals(query, StringComparison.OrdinalIgnoreCase));
        // Example: query "ab" with no row whose title or slug equals "ab" (ignoring case) adds
        // slug "ab" titled "Use custom game: ab". A one-character query never adds a row.
        if (query.Length >= 2 && !hasExactMatch)
        {
            suggestions.Add(new GameSuggestion(query, "Use custom game: " + query, "Custom"));
        }

        return suggestions;
    }

    /// <summary>
    /// True when the trimmed input is a GameLookup game, or when KnownGameCatalog normalizes it to
    /// a known slug that GameLookup also finds. Null or whitespace gives false.
    /// </summary>
    public static bool AppState(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        if (GameLookup.TryGetGame(input.Trim(), out _))
        {
            return true;
        }

        if (KnownGameCatalog.TryNormalizeInput(input, out var normalizedSlug, out _, out var isKnown) && isKnown)
        {
            return GameLookup.TryGetGame(normalizedSlug, out _);
        }

        return false;
    }

    /// <summary>
    /// When enabled and the preset has a prompt, saves that prompt as the game's StyleInstruction
    /// and returns the preset. Otherwise returns null and writes nothing.
    /// </summary>
    public PronounChoice? ResolvePerGameStyle(bool isEnabled, string storageRoot, string gameId, string presetName)
    {
        if (!isEnabled)
        {
            return null;
        }

        // One normalized id is used for preset lookup, load and save, so all three refer to the
        // same game.
        var normalizedGameId = GameDataFiles.NormalizeGameId(gameId);
        var preset = PresetCatalog.ResolvePreset(normalizedGameId, presetName);
        if (string.IsNullOrWhiteSpace(preset.Prompt))
        {
            return null;
        }

        var config = GameDataFiles.LoadStudioConfig(storageRoot, normalizedGameId);
        config.StyleInstruction = preset.Prompt;
        GameDataFiles.SaveStudioConfig(storageRoot, config, normalizedGameId);
        return preset;
    }

    /// <summary>
    /// Keeps the current path only when no game is active, the catalog dictionary is not held, and
    /// the path is non-blank. The returned preferredPath may be null.
    /// </summary>
    public static string? PickSelectedPath(
        bool hasActiveGameSelected,
        bool keepsCatalogGameDictionarySelected,
        string? currentSelectedPath,
        string? preferredPath)
    {
        if (hasActiveGameSelected || keepsCatalogGameDictionarySelected || string.IsNullOrWhiteSpace(currentSelectedPath))
        {
            return preferredPath;
        }

        return currentSelectedPath;
    }
}
