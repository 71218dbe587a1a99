/*
 * Immutable record pairing filtered OCR text, its box and optional rejection reason.
 */
using PS5Translator.Core.LanServer;

namespace PS5Translator.Core.Text;

public sealed record FilteredOcrResult(string FilteredText, SubtitleNormBoxDto Box, string? RejectionReason);
