using System.Collections.Generic;

namespace PS5Translator.Core.Dictionary;

/// <summary>One known PS5 title. <see cref="Slug"/> matches
/// <c>DictionaryExportPackager.DictionaryTableSlug</c> in the webserver, so pack targeting
/// stays consistent cross-platform. <see cref="Aliases"/> includes the slug plus every
/// plausible alternate name (colloquial titles, sequel pet names, …) so the combo matches
/// what users actually type. <see cref="ProcessNames"/> lets the Deck GameProcessMonitor
/// link the running process back to the slug.</summary>
public sealed record KnownGameEntry(
    string Slug,
    string Title,
    string[] Aliases,
    string[] ProcessNames,
    bool IsFeatured = false,
    string[]? SignatureSpeakers = null);

/// <summary>One autocomplete suggestion. Combines the Avalonia combo's display fields with
/// the pack-existence flag so the UI can show a "🌐 server pack" badge next to titles that
/// already have a downloadable community translation.</summary>
public sealed record GameAutocompleteSuggestion(
    string Slug,
    string Title,
    bool IsRecent,
    bool HasOnlinePack);
