namespace PS5Translator.Core.Dictionary;

/// <summary>Lỗi cấu trúc hoặc nội dung trên từng dòng JSONL.</summary>
public sealed record DictionaryValidationError(int LineNumber, string Message);

/// <summary>Kết quả kiểm tra một file từ điển JSONL.</summary>
public sealed record DictionaryValidationReport(
    int TotalNonEmptyLines,
    int ValidEntries,
    int AmbiguousExactKeys,
    IReadOnlyList<DictionaryValidationError> Errors
)
{
    /// <summary>
    /// Ambiguous keys do not make a report invalid; only per-line errors do.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
