/*
 * One settled subtitle line, with its id and optional box.
 */
namespace PS5Translator.Core.Text;

using PS5Translator.Core.LanServer;

public sealed record StableSubtitleEvent(ulong SequenceId, string Text, bool WasFastPath, SubtitleNormBoxDto Box = null);
