/*
 * Immutable result of GameSyncCoordinator.SummarizePacks: counts of online dictionary packs plus
 * the display values derived from them, namely a brush resource key, a status sentence, an
 * optional header pill text (null unless updates exist) and the store tab label.
 */
namespace App.Media;

public sealed class DictionaryPackSummary
{
    public DictionaryPackSummary(
        int totalOnlineCount,
        int updatesAvailableCount,
        int newAvailableCount,
        string statusBrushKey,
        string statusText,
        string? headerPillText,
        string storeTabHeader)
    {
        TotalOnlineCount = totalOnlineCount;
        UpdatesAvailableCount = updatesAvailableCount;
        NewAvailableCount = newAvailableCount;
        StatusBrushKey = statusBrushKey;
        StatusText = statusText;
        HeaderPillText = headerPillText;
        StoreTabHeader = storeTabHeader;
    }

    public int TotalOnlineCount { get; }

    public int UpdatesAvailableCount { get; }

    public int NewAvailableCount { get; }

    public string StatusBrushKey { get; }

    public string StatusText { get; }

    public string? HeaderPillText { get; }

    public string StoreTabHeader { get; }
}
