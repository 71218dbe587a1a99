/*
 * Describes one selectable dictionary file and builds its list labels, preferring a positive entry
 * count over file size, with an Unknown-kind sentinel for "no dictionary".
 */
namespace PS5Translator.Core.Dictionary;

public sealed record DictionaryCatalogEntry(
    string? FilePath,
    string FileName,
    string GameId,
    string DisplayName,
    DictionaryFileKind Kind,
    int? EntryCount,
    long FileSizeBytes)
{
    /// <summary>
    /// With Unknown kind, the badge shows the shared-index text and the label shows only the
    /// display name.
    /// </summary>
    public static DictionaryCatalogEntry NoneOption { get; } = new(null, string.Empty, "none", "无词典", DictionaryFileKind.Unknown, null, 0);

    /// <summary>
    /// A null or zero EntryCount falls back to the formatted file size.
    /// </summary>
    public string SummaryBadge => Kind == DictionaryFileKind.Unknown
        ? "共享索引"
        : (EntryCount is > 0 ? $"{EntryCount.Value:N0} 条" : FormatBytes(FileSizeBytes));

    public string DisplayLabel => Kind == DictionaryFileKind.Unknown
        ? DisplayName
        : $"{DisplayName} [{(EntryCount is > 0 ? $"{EntryCount.Value:N0} 条" : FormatBytes(FileSizeBytes))}] ({FileName})";

    public override string ToString() => DisplayLabel;

    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "未知大小";
        if (bytes < 1024) return $"{bytes} B";
        // For example, 1536 bytes gives "1.5 KB"; the format keeps at most one decimal.
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }
}
