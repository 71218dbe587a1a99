namespace App;

public sealed partial class SpokenDeduplicator
{
    /// <summary>Same comparison form as the OCR duplicate filter: lower case, punctuation-free, single spaces.</summary>
    private static string Normalize(string? text) => DuplicateTextFilter.NormalizeForComparison(text ?? string.Empty);

    private static string Compact(string normalized) => DuplicateTextFilter.CompactForComparison(normalized);
}
