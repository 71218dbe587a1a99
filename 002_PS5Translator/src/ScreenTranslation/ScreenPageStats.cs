/*
 * Holds the counts and column flag measured for one screen page together with its scene category;
 * the one derived value decides whether the page is treated as an offline-only document.
 */
using PS5Translator.Core.Modules.ScreenAr;

namespace ScreenTranslation;

internal readonly struct ScreenPageStats
{
    public ScreenPageStats(
        ScreenSceneCategory category,
        int proseWordCount,
        int bookPromptHits,
        int menuVocabHits,
        int phonePromptHits,
        bool hasTwoPageColumns)
    {
        Category = category;
        ProseWordCount = proseWordCount;
        BookPromptHits = bookPromptHits;
        MenuVocabHits = menuVocabHits;
        PhonePromptHits = phonePromptHits;
        HasTwoPageColumns = hasTwoPageColumns;
    }

    public ScreenSceneCategory Category { get; }
    public int ProseWordCount { get; }
    public int BookPromptHits { get; }
    public int MenuVocabHits { get; }
    public int PhonePromptHits { get; }
    public bool HasTwoPageColumns { get; }

    /// <summary>
    /// True when the category's underlying value is 2 through 5, or when it is Settings; a category
    /// with value 3 counts.
    /// </summary>
    public bool IsOfflineOnlyDocument =>
        (int)Category is >= 2 and <= 5 || Category == ScreenSceneCategory.Settings;
}
