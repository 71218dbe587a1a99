using System;
using System.Collections.Generic;
using System.Text;

namespace App {
    public sealed partial class DuplicateTextFilter {
        /// <summary>
        /// Comparison form of a subtitle: lower case, curly quotes straightened, apostrophes
        /// dropped ("don't" and "dont" compare equal), every other non-letter/digit a space, and
        /// spaces collapsed.
        /// </summary>
        internal static string NormalizeForComparison(string text) {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string source = SpeakerParser.NormalizeQuotes(text).Normalize(NormalizationForm.FormC);
            var builder = new StringBuilder(source.Length);
            bool previousSpace = true;
            foreach (char ch in source) {
                if (char.IsLetterOrDigit(ch)) {
                    builder.Append(char.ToLowerInvariant(ch));
                    previousSpace = false;
                } else if (ch == '\'') {
                    continue;
                } else if (!previousSpace) {
                    builder.Append(' ');
                    previousSpace = true;
                }
            }
            if (builder.Length > 0 && builder[^1] == ' ') builder.Length--;
            return builder.ToString();
        }

        /// <summary>The comparison form with its spaces removed, so split or joined words still line up.</summary>
        internal static string CompactForComparison(string normalized) {
            if (string.IsNullOrEmpty(normalized)) return string.Empty;
            var builder = new StringBuilder(normalized.Length);
            foreach (char ch in normalized) {
                if (!char.IsWhiteSpace(ch)) builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Dice coefficient of the two strings' sets of character n-grams (n at most 4, each packed
        /// into a ulong). Strings shorter than n give 0.
        /// </summary>
        internal static double CharacterNGramSimilarity(string first, string second, int n) {
            if (n <= 0 || n > 4 || first == null || second == null || first.Length < n || second.Length < n) return 0d;
            var firstGrams = new HashSet<ulong>();
            for (int i = 0; i + n <= first.Length; i++) firstGrams.Add(PackGram(first.AsSpan(i, n)));
            var secondGrams = new HashSet<ulong>();
            for (int i = 0; i + n <= second.Length; i++) secondGrams.Add(PackGram(second.AsSpan(i, n)));
            int shared = 0;
            foreach (ulong gram in firstGrams) {
                if (secondGrams.Contains(gram)) shared++;
            }
            return 2d * shared / (firstGrams.Count + secondGrams.Count);
        }

        // 16 bits a character, so four characters fill the ulong.
        private static ulong PackGram(ReadOnlySpan<char> gram) {
            ulong packed = 0;
            foreach (char ch in gram) packed = (packed << 16) | ch;
            return packed;
        }
    }
}
