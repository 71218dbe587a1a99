/*
 * Reads and writes a dictionary as JSON Lines, one entry per line. ReadReport validates each
 * non-blank line and records per-line errors instead of throwing on malformed JSON. It also counts
 * normalized English keys that map to more than one distinct trimmed Vietnamese translation.
 * WriteEntries skips entries without en or vi, recomputes EnNorm with
 * FuzzyLookupIndex.NormalizeKey, and writes compact JSON with "\n" endings and no BOM. The path
 * overloads open or create the file and delegate to the stream methods, which leave the caller's
 * stream open.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using PS5Translator.Core.Caching;
using PS5Translator.Core.Dictionary;

namespace DictionaryCatalog;

/// <summary>Đọc/ghi định dạng JSONL (một entry mỗi dòng).</summary>
public static class DictionaryFile
{
    /// <summary>
    /// Non-indented output keeps each entry on a single line, and relaxed escaping leaves
    /// Vietnamese diacritics unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions WriteJsonOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static DictionaryValidationReport LoadReport(string jsonlPath)
    {
        using var stream = File.OpenRead(jsonlPath);
        return ReadReport(stream);
    }

    /// <summary>Kiểm tra dữ liệu JSONL từ stream; không ném exception khi gặp dòng lỗi.</summary>
    public static DictionaryValidationReport ReadReport(Stream stream)
    {
        // leaveOpen keeps the caller's stream open after the reader is disposed.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        var errors = new List<DictionaryValidationError>();
        var exactKeyToDistinctTranslations = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var lineNumber = 0;
        var nonEmptyCount = 0;
        var validCount = 0;

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines are still counted, so error line numbers match positions in the file.
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            nonEmptyCount++;

            DictionaryEntry? entry;
            try
            {
                entry = JsonSerializer.Deserialize<DictionaryEntry>(line);
            }
            catch (JsonException ex)
            {
                errors.Add(new DictionaryValidationError(lineNumber, "JSON parse error: " + ex.Message));
                continue;
            }

            if (entry == null)
            {
                errors.Add(new DictionaryValidationError(lineNumber, "Entry deserialized to null."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.En))
            {
                errors.Add(new DictionaryValidationError(lineNumber, "Missing required field 'en'."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.Vi))
            {
                errors.Add(new DictionaryValidationError(lineNumber, "Missing required field 'vi'."));
                continue;
            }

            // Only values below 0 or above 1 are rejected, so 0 and 1 pass and 1.2 fails.
            if (entry.Confidence is < 0 or > 1)
            {
                errors.Add(new DictionaryValidationError(lineNumber, "confidence must be between 0 and 1 when specified."));
                continue;
            }

            // Entries are grouped by normalized key; for example, vi values "Lưu" and "Lưu " trim
            // to the same string and count once, while a different vi value under the same key
            // makes that key ambiguous.
            var exactKey = FuzzyLookupIndex.NormalizeKey(entry.En);
            if (!exactKeyToDistinctTranslations.TryGetValue(exactKey, out var translations))
            {
                translations = new HashSet<string>(StringComparer.Ordinal);
                exactKeyToDistinctTranslations[exactKey] = translations;
            }

            translations.Add(entry.Vi.Trim());
            validCount++;
        }

        // Counts keys, not entries, so one key with three distinct translations adds 1.
        var ambiguousExactKeys = exactKeyToDistinctTranslations.Values.Count(x => x.Count > 1);
        return new DictionaryValidationReport(nonEmptyCount, validCount, ambiguousExactKeys, errors);
    }

    /// <summary>Ghi bản đồ thuật ngữ ra JSONL, cập nhật lại EnNorm theo cùng pipeline chuẩn hóa.</summary>
    public static void SaveEntries(IEnumerable<DictionaryEntry> entries, string jsonlPath)
    {
        using var stream = File.Create(jsonlPath);
        WriteEntries(entries, stream);
    }

    /// <summary>Ghi JSONL ra stream; không đóng stream thuộc quyền gọi hàm.</summary>
    public static void WriteEntries(IEnumerable<DictionaryEntry> entries, Stream stream)
    {
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: -1, leaveOpen: true)
        {
            NewLine = "\n"
        };

        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.En) || string.IsNullOrWhiteSpace(entry.Vi))
                continue;

            // Overwrites EnNorm on the caller's entry objects.
            entry.EnNorm = FuzzyLookupIndex.NormalizeKey(entry.En);

            var json = JsonSerializer.Serialize(entry, WriteJsonOptions);
            writer.WriteLine(json);
        }

        // Pushes buffered text into the stream before returning.
        writer.Flush();
    }
}
