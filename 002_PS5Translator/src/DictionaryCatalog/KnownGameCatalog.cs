/*
 * Resolves game names, catalog slugs, process names and free text to entries of a known-game
 * catalog, and ranks autocomplete suggestions from it. The catalog merges seed entries from
 * LexiconCache with bundled games from GameLookup into one ordered array, plus a case-insensitive
 * slug index and an index of normalized titles and aliases, held together in one immutable
 * CatalogState snapshot. Every lookup reads that snapshot through CurrentState, which builds it on
 * demand and caches it only once both bundled sources report they are hydrated. An entitlement
 * change drops the cached snapshot, so the next read rebuilds it. Title and alias comparisons run
 * on NormalizeTitle output, which strips accents and punctuation so differently written names meet
 * on one key.
 */
namespace DictionaryCatalog;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App;
using PronounGuides;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;

/// <summary>
/// Known games catalog. Combines a static seed list with the bundled game
/// knowledge so title resolution and autocomplete work without a backend call.
/// All matching is ordinal or ordinal-ignore-case.
/// </summary>
public static partial class KnownGameCatalog
{
    /// <summary>
    /// Serializes snapshot rebuilds; readers that find a cached, bundled snapshot return without
    /// taking it.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Null until a snapshot built with bundled data is published, and again after an entitlement
    /// change. Volatile so a reader outside the lock sees a fully constructed snapshot through this
    /// one reference.
    /// </summary>
    private static volatile CatalogState? _cache;

    /// <summary>
    /// Read on every rebuild, so a rebuild picks up whatever seeds LexiconCache exposes at that
    /// moment.
    /// </summary>
    private static KnownGameEntry[] SeedEntries => LexiconCache.KnownGameSeeds;

    static KnownGameCatalog()
    {
        // The static constructor runs once, so the handler is attached once. It only drops the
        // reference; the rebuild happens lazily on the next read, not on the event's thread.
        EntitlementManager.EntitlementStateChanged +=
            () =>
            {
                _cache = null;
            };
    }

    private static CatalogState CurrentState
    {
        get
        {
            // Lock-free fast path for the common case of an already cached, complete snapshot.
            var current = _cache;
            if (current is not null && current.IncludesBundled)
            {
                return current;
            }

            lock (CacheGate)
            {
                // Checked again under the lock because another thread may have published a
                // snapshot while this one waited.
                current = _cache;
                if (current is not null && current.IncludesBundled)
                {
                    return current;
                }

                var entries = BuildEntries();
                // When either source is still loading, the snapshot is built from whatever is
                // available and marked incomplete.
                var includesBundled = LexiconCache.Current.IsHydrated && GameLookup.IsHydrated;
                // ToDictionary throws on a repeated key under this comparer; BuildEntries merges a
                // bundled game into an existing slug instead of adding a second entry for it.
                var byIdLocal = entries.ToDictionary(
                    entry => entry.Slug,
                    StringComparer.OrdinalIgnoreCase);
                var byAliasNormLocal = BuildAliasIndex(entries);
                var next = new CatalogState(entries, byIdLocal, byAliasNormLocal, includesBundled);
                // An incomplete snapshot is returned but never stored, so each access rebuilds
                // until both sources are hydrated; a seed-only catalog never sticks.
                if (includesBundled)
                {
                    _cache = next;
                }

                return next;
            }
        }
    }

    private static KnownGameEntry[] Entries => CurrentState.Entries;

    /// <summary>
    /// Builds the catalog in a fixed order: seeds first, then bundled games not already present, in
    /// GameLookup order. That order decides which entry wins shared alias keys and first matches in
    /// the scans below.
    /// </summary>
    private static KnownGameEntry[] BuildEntries()
    {
        var orderedEntries = new List<KnownGameEntry>(120);
        var indexBySlug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var seed in SeedEntries)
        {
            // Records each slug's position so a later bundled game with the same slug updates the
            // entry in place rather than appending.
            indexBySlug[seed.Slug] = orderedEntries.Count;
            orderedEntries.Add(seed);
        }

        foreach (var game in GameLookup.AllGames)
        {
            // Bundled games without an id or title are skipped entirely.
            if (string.IsNullOrWhiteSpace(game.GameId) || string.IsNullOrWhiteSpace(game.Title))
            {
                continue;
            }

            // Bundled ids are trimmed and lowercased, so " ELDEN_RING " becomes "elden_ring"; the
            // ignore-case map also matches a seed slug written in another case.
            var slug = game.GameId.Trim().ToLowerInvariant();
            if (indexBySlug.TryGetValue(slug, out var existingIndex))
            {
                var existing = orderedEntries[existingIndex];
                // On a slug collision the entry's slug and title stay as they were; aliases and
                // process names become a case-insensitive union with the existing values first and
                // blanks removed.
                var mergedAliases = existing.Aliases
                    .Concat(game.Aliases ?? [])
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var mergedProcessNames = existing.ProcessNames
                    .Concat(game.ProcessNames ?? [])
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // The merged entry is featured if either the existing entry or the bundled game
                // is.
                orderedEntries[existingIndex] = existing with
                {
                    Aliases = mergedAliases,
                    ProcessNames = mergedProcessNames,
                    IsFeatured = existing.IsFeatured || game.IsFeatured,
                };
                continue;
            }

            indexBySlug[slug] = orderedEntries.Count;
            // New bundled entries get trimmed titles and deduplicated, non-blank aliases and
            // process names.
            orderedEntries.Add(
                new KnownGameEntry(
                    Slug: slug,
                    Title: game.Title.Trim(),
                    Aliases: (game.Aliases ?? [])
                        .Where(static value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    ProcessNames: (game.ProcessNames ?? [])
                        .Where(static value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    IsFeatured: game.IsFeatured));
        }

        return orderedEntries.ToArray();
    }

    private static Dictionary<string, KnownGameEntry> BySlug => CurrentState.BySlug;

    /// <summary>
    /// Slugs, titles and aliases keyed in normalized form for fuzzy matching.
    /// Multiple aliases → first entry wins.
    /// </summary>
    private static Dictionary<string, KnownGameEntry> ByAliasNorm => CurrentState.ByAliasNorm;

    [GeneratedRegex("[^a-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NormalizeRemainder();

    /// <summary>
    /// Maps each entry's slug, title and aliases under both normalizers. TryAdd keeps the first
    /// entry that produces a key, so when two entries share an alias key, the one earlier in
    /// catalog order keeps it.
    /// </summary>
    private static Dictionary<string, KnownGameEntry> BuildAliasIndex(KnownGameEntry[] entries)
    {
        var map = new Dictionary<string, KnownGameEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            map.TryAdd(FuzzyLookupIndex.NormalizeKey(entry.Slug), entry);
            map.TryAdd(FuzzyLookupIndex.NormalizeKey(entry.Title), entry);
            map.TryAdd(NormalizeTitle(entry.Title), entry);
            foreach (var alias in entry.Aliases)
            {
                map.TryAdd(FuzzyLookupIndex.NormalizeKey(alias), entry);
                map.TryAdd(NormalizeTitle(alias), entry);
            }
        }
        return map;
    }

    /// <summary>
    /// Exposes the current snapshot's array in catalog order.
    /// </summary>
    public static IReadOnlyList<KnownGameEntry> AllEntries => Entries;

    /// <summary>
    /// Trimmed, case-insensitive match on the stored slug only; no normalization, so "Elden Ring"
    /// does not find "elden_ring".
    /// </summary>
    public static KnownGameEntry? FindBySlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }

        return BySlug.TryGetValue(slug.Trim(), out var entry) ? entry : null;
    }

    /// <summary>
    /// Returns the catalog title for a detected id: null for blank or ignored names, then an exact
    /// slug match, then a lookup of the NormalizeTitle form among title and alias keys.
    /// </summary>
    public static string? ResolveTitle(string? detectedGameId)
    {
        var trimmed = (detectedGameId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed) || IsIgnoredTitle(trimmed))
        {
            return null;
        }

        var slug = trimmed;
        if (BySlug.TryGetValue(slug, out var entry))
        {
            return entry.Title;
        }

        var normalized = NormalizeTitle(slug);
        return ByAliasNorm.TryGetValue(normalized, out var byAlias)
            ? byAlias.Title
            : null;
    }

    /// <summary>
    /// Returns true when the value is blank or a generic shell/utility title
    /// that should not be treated as a concrete per-title profile.
    /// </summary>
    public static bool IsIgnoredTitle(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return true;
        }

        var trimmed = displayName.Trim();
        // Exact, trimmed, case-insensitive comparisons: "PlayStation Store" is ignored,
        // "PlayStation Store Sale" is not.
        return trimmed.Equals("PlayStation System & Shell", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PlayStation System Software", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("System Software", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PS5 Console (Firmware Files)", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PlayStation Store", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("General", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Given free-form input, return a match against the catalog. Exact slugs and
    /// normalized titles/aliases resolve to the catalog entry; otherwise plausible
    /// input is folded into a slug-like form and flagged as clearing the detected game.
    /// </summary>
    public static bool TryNormalizeInput(string rawInput, out string slug, out string title, out bool clearsDetected)
    {
        // Outputs are reset first, so every false return leaves them empty and false.
        slug = string.Empty;
        title = string.Empty;
        clearsDetected = false;

        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return false;
        }

        var trimmed = rawInput.Trim();
        // A single character after trimming is rejected before any lookup.
        if (trimmed.Length < 2)
        {
            return false;
        }

        // 1) Exact slug match short-circuits fuzzy work.
        if (BySlug.TryGetValue(trimmed, out var bySlugMatch))
        {
            clearsDetected = false;
            // Outputs take the entry's stored slug and title, not the caller's casing.
            slug = bySlugMatch.Slug;
            title = bySlugMatch.Title;
            return true;
        }

        // 2) Normalized title or alias match.
        var earlyNormalized = NormalizeTitle(trimmed);
        if (ByAliasNorm.TryGetValue(earlyNormalized, out var byAliasExact))
        {
            clearsDetected = false;
            slug = byAliasExact.Slug;
            title = byAliasExact.Title;
            return true;
        }

        // Input containing '@', "CUSA" or "PPSA" (the last two case-insensitively) can still
        // resolve through the two catalog matches above but is never folded into a free-form slug.
        if (trimmed.Contains('@'))
        {
            return false;
        }

        if (trimmed.Contains("CUSA", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (trimmed.Contains("PPSA", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Every run of characters outside a-z and 0-9 in the normalized text becomes one space.
        // "Final Fantasy VII" folds to "final fantasy vii"; text made only of non-Latin letters,
        // such as "日本", folds to a single space, fails the length check and is rejected.
        var folded = NormalizeRemainder().Replace(earlyNormalized, " ").Trim('_');
        if (folded.Length < 2)
        {
            return false;
        }

        // Free-form slugs are capped at 48 characters.
        if (folded.Length > 48)
        {
            folded = folded[..48].TrimEnd('_');
        }

        // 3) Guard against keyboard slam and obviously wrong inputs.
        if (trimmed.Length > 96 || IsIgnoredTitle(trimmed))
        {
            return false;
        }

        // Input needs at least one letter and two letters or digits in total, so "12345" is
        // rejected.
        var letterCount = trimmed.Count(char.IsLetter);
        var identifierCount = trimmed.Count(char.IsLetterOrDigit);
        if (letterCount < 1)
        {
            return false;
        }

        if (identifierCount < 2)
        {
            return false;
        }

        // Detect the long-single-character pathological case: input length ≥5
        // yet only one distinct letter or digit participates.
        var distinctIdentifiers = new string(trimmed
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .Distinct()
            .ToArray());
        // Rejects input of five or more characters built from one repeated letter or digit,
        // ignoring case: "aaaaa" and "A-a-a" fail, while "aaaa" is still accepted.
        if (trimmed.Length >= 5 && distinctIdentifiers.Length < 2)
        {
            return false;
        }

        // Free-form result: the folded text becomes the slug, the trimmed raw input the title, and
        // clearsDetected tells the caller it is not a catalog entry.
        clearsDetected = true;
        slug = folded;
        title = trimmed;
        return true;
    }

    public static IReadOnlyList<GameAutocompleteSuggestion> GetAutocompleteSuggestions(
        string query,
        int maxResults = 8,
        IEnumerable<string>? recentSlugs = null,
        IReadOnlySet<string>? onlinePackGameIds = null)
    {
        var normalized = string.Empty;
        if (!string.IsNullOrWhiteSpace(query))
        {
            normalized = NormalizeTitle(query);
        }

        // Result count is bounded to 1..20: a request for 0 gives 1, a request for 50 gives 20.
        var clampedMaxResults = Math.Clamp(maxResults, 1, 20);
        // Case-insensitive set used only for membership tests; the empty-query branch walks
        // recentSlugs itself to keep the caller's order.
        var recentSet = new HashSet<string>(recentSlugs ?? [], StringComparer.OrdinalIgnoreCase);
        var ranked = new List<(KnownGameEntry Entry, int Score, bool IsRecent)>();

        if (normalized.Length == 0)
        {
            // No query → recent slugs first, then featured non-recent entries.
            foreach (var slug in recentSlugs ?? [])
            {
                if (BySlug.TryGetValue(slug, out var entry))
                {
                    // Recent slugs known to the catalog come first in the caller's order; this
                    // branch is not sorted.
                    ranked.Add((entry, 1000, true));
                }
            }

            foreach (var entry in Entries)
            {
                if (recentSet.Contains(entry.Slug))
                {
                    continue;
                }

                if (entry.IsFeatured)
                {
                    ranked.Add((entry, 500, false));
                }

                // The count includes recent entries, so with eight results and three recents at
                // most five featured entries follow.
                if (ranked.Count >= clampedMaxResults)
                {
                    break;
                }
            }
        }
        else
        {
            // Words of the normalized query, used by the lowest tier where every word must appear
            // somewhere.
            var queryParts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in Entries)
            {
                var entryTitleNorm = NormalizeTitle(entry.Title);
                // Lets a query match a slug written with spaces: slug "final_fantasy_vii" equals
                // the query "final fantasy vii" and scores 1000.
                var entrySlugNorm = entry.Slug.Replace('_', ' ');

                int score = 0;
                // The first matching branch sets the score, so a title prefix match yields 850
                // even when an alias equals the query exactly.
                if (entryTitleNorm.Equals(normalized, StringComparison.Ordinal)
                    || entrySlugNorm.Equals(normalized, StringComparison.Ordinal))
                {
                    score = 1000;
                }
                else if (entryTitleNorm.StartsWith(normalized, StringComparison.Ordinal))
                {
                    score = 850;
                }
                else if (entry.Aliases.Any(alias =>
                    NormalizeTitle(alias).Equals(normalized, StringComparison.Ordinal)))
                {
                    score = 900;
                }
                else if (entry.Aliases.Any(alias =>
                    NormalizeTitle(alias).StartsWith(normalized, StringComparison.Ordinal)))
                {
                    score = 750;
                }
                else if (entryTitleNorm.Contains(normalized, StringComparison.Ordinal))
                {
                    score = 600;
                }
                else if (queryParts.All(part =>
                    entryTitleNorm.Contains(part, StringComparison.Ordinal)
                    || entry.Aliases.Any(alias =>
                        NormalizeTitle(alias).Contains(part, StringComparison.Ordinal))))
                {
                    // Query "fant vii" against the title "final fantasy vii" fails the 600
                    // substring check but passes here because both "fant" and "vii" appear,
                    // scoring 450.
                    score = 450;
                }

                if (score > 0)
                {
                    var isRecent = recentSet.Contains(entry.Slug);
                    if (isRecent)
                    {
                        // The bonus can lift an entry over a higher tier: a recent title prefix
                        // match scores 850 + 80 = 930, above a non-recent exact alias match at
                        // 900.
                        score += 80;
                    }

                    ranked.Add((entry, score, isRecent));
                }
            }

            // Sorts by score only, highest first; List.Sort is unstable, so entries with equal
            // scores may not keep catalog order.
            ranked.Sort((a, b) => b.Score.CompareTo(a.Score));
        }

        // The online flag uses the caller's set with its own comparer; a null set marks every
        // suggestion false.
        return ranked
            .Take(clampedMaxResults)
            .Select(x => new GameAutocompleteSuggestion(
                x.Entry.Slug,
                x.Entry.Title,
                x.IsRecent,
                onlinePackGameIds?.Contains(x.Entry.Slug) == true))
            .ToArray();
    }

    /// <summary>
    /// Match a known game by process name first, then by a title contained in
    /// the given text (catalog titles shorter than five characters are skipped).
    /// </summary>
    public static KnownGameEntry? FindByProcessOrTitle(string? processName, string? titleText)
    {
        if (!string.IsNullOrWhiteSpace(processName))
        {
            // Directory and extension are dropped, so "C:\Games\foo.exe" is compared as "foo",
            // case-insensitively.
            var bare = Path.GetFileNameWithoutExtension(processName.Trim());
            foreach (var entry in Entries)
            {
                if (entry.ProcessNames.Any(candidate =>
                        string.Equals(candidate, bare, StringComparison.OrdinalIgnoreCase)))
                {
                    // The first entry in catalog order with a matching process name wins; the
                    // title scan is not tried.
                    return entry;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(titleText))
        {
            var normalizedText = NormalizeTitle(titleText);
            foreach (var entry in Entries)
            {
                var entryTitleNorm = NormalizeTitle(entry.Title);
                // The first entry in catalog order whose normalized title appears in the text
                // wins, not the longest one; a title like "Halo", four characters, is never
                // matched this way.
                if (entryTitleNorm.Length >= 5 && normalizedText.Contains(entryTitleNorm, StringComparison.Ordinal))
                {
                    return entry;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true when <paramref name="incomingText"/> resolves to a different
    /// game than <paramref name="currentGameId"/>.
    /// </summary>
    public static bool TryDetectGameTitle(
        string? currentGameId,
        string? incomingText,
        out string detectedGameTitle)
    {
        detectedGameTitle = string.Empty;
        // A blank or ignored current game id always yields false, so detection needs a concrete
        // current game.
        if (IsIgnoredTitle(currentGameId) || string.IsNullOrWhiteSpace(incomingText))
        {
            return false;
        }

        // Brings the current id into the same slug form as the incoming text: a catalog slug when
        // it resolves, otherwise its own folded form or, failing that, its trimmed lowercase text.
        var currentSlug = TryNormalizeInput(currentGameId!, out var normalizedCurrent, out _, out _)
            ? normalizedCurrent
            : currentGameId!.Trim().ToLowerInvariant();

        // Catalog matches and free-form text both take this branch. Input that does not
        // normalize falls through to the process and title scan below.
        if (TryNormalizeInput(incomingText, out var incomingSlug, out var incomingTitle, out var clearsDetected))
        {
            // For free-form input the reported title is the caller's trimmed text, not a catalog
            // title.
            if (!string.Equals(currentSlug, incomingSlug, StringComparison.OrdinalIgnoreCase))
            {
                detectedGameTitle = incomingTitle;
                return true;
            }

            return false;
        }

        // Reached only when TryNormalizeInput refuses the text, for example when it contains
        // "CUSA" or '@', exceeds 96 characters or is an ignored title. The whole text is then
        // tried both as a process name and as text containing a catalog title.
        var matched = FindByProcessOrTitle(incomingText, incomingText);
        if (matched is not null
            && !string.Equals(currentSlug, matched.Slug, StringComparison.OrdinalIgnoreCase))
        {
            detectedGameTitle = matched.Title;
            return true;
        }

        return false;
    }

    internal static string NormalizeTitle(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        // Decompose + strip combining marks + lowercase + collapse separators.
        // "Đ"/"đ" has no decomposition, so it is folded to "d" explicitly.
        var normalized = input.Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalized.Length);
        // Starting as if a space was just written drops leading separators.
        var lastWasSpace = true;
        foreach (var rawChar in normalized)
        {
            if (char.GetUnicodeCategory(rawChar) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            char chChar;
            if (rawChar is '\u0110' or '\u0111')
            {
                chChar = 'd';
            }
            else
            {
                chChar = char.ToLowerInvariant(rawChar);
            }

            // Any run of non-letter, non-digit characters collapses to one space: "Café: Déjà-Vu!"
            // becomes "cafe deja vu".
            if (!char.IsLetterOrDigit(chChar))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }

                continue;
            }

            sb.Append(chChar);
            lastWasSpace = false;
        }

        // Removes the single trailing space a final separator run leaves behind.
        if (sb.Length > 0 && sb[^1] == ' ')
        {
            sb.Length--;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Immutable snapshot of the entry array and both indexes; they are never changed after
    /// construction, so readers share them through the single cached reference.
    /// </summary>
    private sealed class CatalogState
    {
        public CatalogState(
            KnownGameEntry[] entries,
            Dictionary<string, KnownGameEntry> bySlug,
            Dictionary<string, KnownGameEntry> byAliasNorm,
            bool includesBundled)
        {
            Entries = entries;
            BySlug = bySlug;
            ByAliasNorm = byAliasNorm;
            IncludesBundled = includesBundled;
        }

        public KnownGameEntry[] Entries { get; }

        public Dictionary<string, KnownGameEntry> BySlug { get; }

        public Dictionary<string, KnownGameEntry> ByAliasNorm { get; }

        public bool IncludesBundled { get; }
    }
}
