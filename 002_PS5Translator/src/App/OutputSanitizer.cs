/*
 * Cleans raw model output into a translation and decides whether to accept it. TryValidate drives
 * the flow: ExtractAnswer removes thinking blocks, leading labels and word repeats, and shortens
 * slash-joined word pairs. The cleaned text then goes through a fixed order of checks: empty,
 * leaked reasoning phrases, length growth, then an echo of the source. The first failing check
 * sets the reject reason. All members are static; the only shared state is the read-only tables
 * and a lazily built word set.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace App
{
    public sealed partial class OutputSanitizer
    {
        /// <summary>
        /// Labels removed from the front of the output, compared case-insensitively. Each pass
        /// removes the first entry in array order that matches.
        /// </summary>
        private static readonly string[] LabelPrefixes =
        {
            "Sure, here you go:",
            "Sure here you go:",
            "Sure:",
            "Here is the translation:",
            "Translation:",
            "Translated text:",
            "翻訳:",
            "訳文:"
        };

        /// <summary>
        /// Phrases matched as case-insensitive substrings anywhere in the cleaned text, so "draft"
        /// also matches "drafted".
        /// </summary>
        private static readonly string[] LeakedReasoningNeedles =
        {
            "思考プロセス",
            "thinking process",
            "reasoning",
            "decompose",
            "input text",
            "original text",
            "glossary note",
            "translation principle",
            "draft",
            "final answer",
            "node has"
        };

        /// <summary>
        /// Built once, on the first LinkifyPaths call whose text contains a '/'.
        /// </summary>
        private static readonly Lazy<HashSet<string>> KnownContributionWords =
            new Lazy<HashSet<string>>(BuildKnownContributionWords);

        public static string ExtractAnswer(string rawOutput)
        {
            if (string.IsNullOrWhiteSpace(rawOutput))
            {
                return string.Empty;
            }

            // The result is trimmed before the tag check, so surrounding whitespace does not stop
            // the StartsWith/EndsWith test.
            string translated = StripThinkingBlocks(rawOutput).Trim();
            // HeuristicCleanup runs only when the text both begins and ends with the literal
            // lowercase tag.
            if (translated.StartsWith("<thinking>", StringComparison.Ordinal)
                && translated.EndsWith("<thinking>", StringComparison.Ordinal))
            {
                translated = HeuristicCleanup(translated);
            }

            // Steps run in a fixed order: prefixes are removed before repeats are collapsed, so a
            // label in front of a repeated word does not block the regex.
            translated = RemoveUntranslatedOutputPrefixes(translated);
            translated = CollapseRepeats(translated);
            translated = LinkifyPaths(translated);

            return translated.Trim();
        }

        public static string CollapseRepeats(string translated)
        {
            // Text shorter than 8 characters is returned unchanged.
            if (string.IsNullOrWhiteSpace(translated) || translated.Length < 8)
            {
                return translated;
            }

            // A letter-only word followed by three or more whitespace-separated copies becomes a
            // single copy. The case of the copies is ignored, so "go Go go GO" becomes "go". Three
            // in a row stay as they are.
            return RepeatedWordRegex().Replace(translated, "$1");
        }

        public static string LinkifyPaths(string translated)
        {
            if (string.IsNullOrEmpty(translated) || !translated.Contains('/'))
            {
                return translated;
            }

            var knownTerms = KnownContributionWords.Value;
            // Replaces each letter-only run joined by slashes with its first part if any part is
            // in the known set. For example, "攻撃/攻め" becomes "攻撃", while "foo/bar" is kept whole.
            var cleaned = SlashWordRegex().Replace(translated, match =>
            {
                string value = match.Value;
                string[] parts = value.Split('/', StringSplitOptions.None);
                if (parts.Length < 2)
                {
                    return value;
                }

                foreach (var part in parts)
                {
                    if (knownTerms.Contains(part))
                    {
                        return parts[0];
                    }
                }

                return value;
            });

            return cleaned;
        }

        public static bool ContainsBlockedPhrase(string translated)
        {
            if (string.IsNullOrWhiteSpace(translated))
            {
                return false;
            }

            foreach (var needle in LeakedReasoningNeedles)
            {
                // Returns on the first needle found; the order of the array does not change the
                // result.
                if (translated.Contains(needle, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsExcessiveLength(string originalText, string translated)
        {
            if (string.IsNullOrWhiteSpace(originalText) || string.IsNullOrWhiteSpace(translated))
            {
                return false;
            }

            var sourceLength = originalText.Trim().Length;
            // Sources under 20 trimmed characters are never flagged.
            if (sourceLength < 20)
            {
                return false;
            }

            // The limit is four times the source length, with a floor of 240. A 30-character
            // source allows 240 characters; a 100-character source allows 400.
            var maxLength = Math.Max(sourceLength * 4, 240);
            return translated.Length > maxLength;
        }

        public static bool IsEchoOfPrompt(string originalText, string translated)
        {
            if (string.IsNullOrWhiteSpace(originalText) || string.IsNullOrWhiteSpace(translated))
            {
                return false;
            }

            // Counts runs of letters or digits, not single characters. "a bc d" gives 3.
            int sourceLetters = CountLetterOrDigit(originalText);
            if (sourceLetters < 3)
            {
                return false;
            }

            var normalizedOriginal = NormalizeForComparison(originalText);
            if (normalizedOriginal.Length < 12)
            {
                return false;
            }

            // Any character from 0xC0 through 0x1EF9 clears the output of being an echo. Kana and
            // kanji lie above that range, so they do not count.
            if (ContainsExtendedCharacter(translated))
            {
                return false;
            }

            var normalizedTranslated = NormalizeForComparison(translated);
            // Compares only lowercased letters and digits, so "Hello, World!" and "hello world"
            // are treated as equal.
            return string.Equals(normalizedOriginal, normalizedTranslated, StringComparison.Ordinal);
        }

        public static bool TryValidate(
            string originalText,
            string rawOutput,
            out string cleaned,
            out string rejectReason)
        {
            // cleaned is set before any check, so the caller receives it even when validation
            // fails.
            cleaned = ExtractAnswer(rawOutput);
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                // rejectReason is null only when the method returns true.
                rejectReason = "empty_after_sanitize";
                return false;
            }

            if (ContainsBlockedPhrase(cleaned))
            {
                rejectReason = "guardrail_leak";
                return false;
            }

            if (IsExcessiveLength(originalText, cleaned))
            {
                rejectReason = "suspicious_length_growth";
                return false;
            }

            if (IsEchoOfPrompt(originalText, cleaned))
            {
                rejectReason = "copied_original";
                return false;
            }

            rejectReason = null;
            return true;
        }

        private static string StripThinkingBlocks(string rawOutput)
        {
            const string openTag = "<thinking>";
            const string closeTag = "</thinking>";
            // Tags are found case-insensitively. A block ends at the first close tag after its
            // open tag, so a nested open tag is removed along with the block.
            int startIdx = rawOutput.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            if (startIdx < 0)
            {
                return rawOutput;
            }

            var builder = new System.Text.StringBuilder(rawOutput.Length);
            int cursor = 0;
            while (startIdx >= 0)
            {
                int endIdx = rawOutput.IndexOf(closeTag, startIdx + openTag.Length, StringComparison.OrdinalIgnoreCase);
                // An unclosed open tag discards everything from the current cursor to the end.
                // That includes text between the previous block and this tag, so "<thinking>x"
                // yields an empty string.
                if (endIdx < 0)
                {
                    cursor = rawOutput.Length;
                    break;
                }

                if (startIdx > cursor)
                {
                    builder.Append(rawOutput, cursor, startIdx - cursor);
                }

                cursor = endIdx + closeTag.Length;
                startIdx = rawOutput.IndexOf(openTag, cursor, StringComparison.OrdinalIgnoreCase);
            }

            if (cursor < rawOutput.Length)
            {
                builder.Append(rawOutput, cursor, rawOutput.Length - cursor);
            }

            return builder.ToString();
        }

        private static string RemoveUntranslatedOutputPrefixes(string translated)
        {
            bool removed;
            // Runs at most two passes, so "Sure: Translation: x" becomes "x". A third stacked
            // label is kept.
            for (int pass = 0; pass < 2; pass++)
            {
                removed = false;
                for (int i = 0; i < LabelPrefixes.Length; i++)
                {
                    var prefix = LabelPrefixes[i];
                    if (translated.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        translated = translated.Substring(prefix.Length).TrimStart();
                        removed = true;
                        break;
                    }
                }

                if (!removed)
                {
                    break;
                }
            }

            return translated;
        }

        private static string HeuristicCleanup(string translated)
        {
            if (!string.IsNullOrWhiteSpace(translated) && translated.Length > 6)
            {
                var newlineIndex = translated.IndexOf('\n');
                // The newline must not be the first character and must leave more than three
                // characters after it.
                if (newlineIndex > 0 && newlineIndex < translated.Length - 3)
                {
                    // Drops the first line and the last three characters. "ab\ncdefg" has its
                    // newline at index 2 and yields Substring(3, 2), which is "cd".
                    return translated.Substring(newlineIndex + 1, translated.Length - newlineIndex - 4).Trim();
                }
            }

            return translated;
        }

        private static HashSet<string> BuildKnownContributionWords()
        {
            // The set ignores case, so matches in LinkifyPaths ignore case too.
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rawWords = ("クライアント|客|注意|注目|熱意|感染|拡大|トランジション|トランジションの|ゲート|エラー|対戦|進行|"
                + "最後に|最後の|攻撃|攻め|関節技|関節技を|サブミッション|デビュー|ブレーク|"
                + "ブレイク|ドロー|回避|待機|続行|勝利|負け|敗北|継続|発行|発生|展開|"
                + "戦闘|診断|起動|接続|開始|終了|試行|挑戦|危険|危機")
                .Split('|', StringSplitOptions.None);

            foreach (var word in rawWords)
            {
                // Empty pieces from a doubled or trailing '|' are skipped.
                if (word.Length > 0)
                {
                    words.Add(word);
                }
            }

            return words;
        }

        private static int CountLetterOrDigit(string text)
        {
            int letters = 0;
            bool inWord = false;

            for (int i = 0; i < text.Length; i++)
            {
                bool isLetterOrDigit = char.IsLetterOrDigit(text[i]);
                if (isLetterOrDigit && !inWord)
                {
                    letters++;
                }

                inWord = isLetterOrDigit;
            }

            return letters;
        }

        private static string NormalizeForComparison(string text)
        {
            var normalized = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                if (char.IsLetterOrDigit(current))
                {
                    normalized.Append(char.ToLowerInvariant(current));
                }
            }

            return normalized.ToString();
        }

        private static bool ContainsExtendedCharacter(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                // Characters below 0xC0 are skipped; the first character inside the range returns
                // true.
                if (current < 0xC0)
                {
                    continue;
                }

                if (current <= 0x1EF9)
                {
                    return true;
                }
            }

            return false;
        }

        [GeneratedRegex(@"\b(\p{L}+)(?:\s+\1\b){3,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex RepeatedWordRegex();

        /// <summary>
        /// Matches two or more letter runs joined by single slashes. The lookarounds stop a match
        /// from starting or ending inside a longer letter run, but digits may sit next to it.
        /// </summary>
        [GeneratedRegex(@"(?<!\p{L})(\p{L}+(?:/\p{L}+)+)(?!\p{L})", RegexOptions.CultureInvariant)]
        private static partial Regex SlashWordRegex();
    }
}
