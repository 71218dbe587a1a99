/*
 * Defines the data a live subtitle translation pipeline works with: a record that logs one
 * translated line with its provider, speaker and per-stage timings, and a mutable options class
 * whose defaults set English-to-Vietnamese translation, a subtitle capture region and polling
 * timings.
 */
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;

namespace PS5Translator.Core.Pipeline;

public sealed record TranslationLogEntry(
    DateTimeOffset Timestamp,
    string SourceEn,
    string TranslatedVi,
    string SourceTier,
    string ProviderName,
    string ModelName,
    double LatencyMs,
    bool SkippedAiAndTts = false,
    string? KeySlotLabel = null,
    string? Speaker = null,
    double OcrLatencyMs = 0,
    double BruteForceLatencyMs = 0,
    int BruteForceStep = 0)
{
    /// <summary>
    /// Sums the translation, OCR and brute-force stage times; the optional stages default to 0, so
    /// a record built with only LatencyMs 120 and OcrLatencyMs 30 totals 150.
    /// </summary>
    public double TotalLatencyMs => LatencyMs + OcrLatencyMs + BruteForceLatencyMs;
}

public sealed class LivePipelineOptions
{
    public string GameId { get; set; } = "ps5_game";
    public string SourceLanguage { get; set; } = "en-US";
    public string TargetLanguage { get; set; } = "vi";
    public string OcrLanguageTag { get; set; } = "en-US";
    public NormalizedRect SubtitleRoi { get; set; } = new(0.12, 0.76, 0.76, 0.19);
    public bool EnableRollingSubtitleMode { get; set; } = false;
    public int PollIntervalMs { get; set; } = 25;
    /// <summary>
    /// Stored as a TimeSpan, unlike PollIntervalMs, which is a plain millisecond count.
    /// </summary>
    public TimeSpan BruteForceFrameInterval { get; set; } = TimeSpan.FromMilliseconds(48);
    public TimeSpan EmptySubtitleResetDelay { get; set; } = TimeSpan.FromMilliseconds(350);
    public TimeSpan EmptySubtitleClearDelay { get; set; } = TimeSpan.FromMilliseconds(1200);
    public GameGlossary? Glossary { get; set; }
    public SmartOcrFilterOptions Filters { get; set; } = new();
    public IReadOnlyCollection<string>? KnownSpeakers { get; set; }
    public bool EnableRealtimeMenuGuard { get; set; } = true;
}
