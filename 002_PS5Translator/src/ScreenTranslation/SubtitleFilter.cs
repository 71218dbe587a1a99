/*
 * Decides whether live OCR text should be treated as a subtitle line, mainly through
 * ShouldSkipSubtitle, which runs a fixed chain of early-exit checks. Those checks cover empty or
 * very short text, a confidence floor, skip patterns and token lists, a letter-and-vowel test, a
 * noise test and overlap with a given subtitle box. Other static predicates use the same phrase
 * table in ScreenTextTranslator to classify bottom-centre captions, stage directions and how
 * reliable an OCR result is. The only instance state is a bounded set of normalized keys:
 * CachePair fills it and IsCached queries it, and it is emptied all at once when full. Word lists
 * and regexes are static and resolved through HashHelper when the type initializes.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Abstractions;
using App.Media;
using Support;

namespace ScreenTranslation;

/// <summary>
/// Runtime filter for throttled live OCR: confidence floors, symbol / gibberish heuristics,
/// known-token patterns and a bounded memory of recently confirmed lines.
/// </summary>
public sealed class SubtitleFilter
{
    /// <summary>
    /// Capacity at which the whole remembered set is dropped; the constructor never lets it go
    /// below 64.
    /// </summary>
    private readonly int _seenLimit;
    /// <summary>
    /// Used as a string set: the byte value is never read, and the only value ever stored is 1.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenNormalized =
        new(StringComparer.Ordinal);

    public SubtitleFilter(int seenLimit = 512)
    {
        // A requested limit below 64 is raised, so new SubtitleFilter(10) behaves like a limit of
        // 64.
        _seenLimit = Math.Max(64, seenLimit);
    }

    /// <summary>
    /// Forgets every remembered line, so IsCached returns false for everything until CachePair
    /// stores again.
    /// </summary>
    public void ClearEntries() => _seenNormalized.Clear();

    public void CachePair(string? rawText, string normalizedDhl)
    {
        string rawKey = ScreenTextTranslator.NormalizeKey(rawText);
        string normalizedKey = ScreenTextTranslator.NormalizeKey(normalizedDhl);
        // Eviction is all-or-nothing and happens before the insert: with a limit of 512 and 512
        // keys held, the set is emptied and then only the new key is added.
        if (_seenNormalized.Count >= _seenLimit) _seenNormalized.Clear();
        // A line is remembered only when the raw OCR text and the normalized text reduce to the
        // same non-empty key, so lines that normalization changed are never cached.
        if (rawKey.Length > 0 && string.Equals(rawKey, normalizedKey, StringComparison.Ordinal))
            _seenNormalized[rawKey] = 1;
    }

    public bool IsCached(string? normalizedText)
    {
        string norm = ScreenTextTranslator.NormalizeKey(normalizedText);
        // An empty key is reported as not cached, which matches CachePair never storing empty
        // keys.
        return norm.Length > 0 && _seenNormalized.ContainsKey(norm);
    }

    /// <summary>
    /// Returns true to drop the text, and the first check that fires wins. momentContext lowers the
    /// confidence floor and switches off the two-character, noise and box-overlap checks. The
    /// abbreviation-shape and skip-pattern checks run in both modes.
    /// </summary>
    public static bool ShouldSkipSubtitle(
        string? text,
        double bestConfidence,
        PS5Translator.Core.Abstractions.NormalizedRect rect,
        bool momentContext,
        SubtitleNormBoxDto? norm)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        string t = text.Trim();
        if (t.Length < 2) return true;

        // Confidence floors are 0.4 in moment context, 0.5 when the text or a trimmed form of it
        // is in the phrase table, and 0.72 otherwise.
        double floorConf = momentContext ? 0.4 : (MatchesKnownPhrase(t) ? 0.5 : 0.72);
        // A confidence of zero or below counts as unknown and bypasses the floor. For example, 0.6
        // on text not in the phrase table is skipped because 0.6 < 0.72.
        if (bestConfidence > 0 && bestConfidence < floorConf) return true;

        if (IsSkippableText(t)) return true;

        // Two-character text only survives outside moment context if the phrase table translates
        // it.
        if (!momentContext && t.Length <= 2 &&
            !ScreenTextTranslator.TryTranslate(t, out _))
            return true;

        // Text without a plausible letter shape (see LooksLikeAbbreviation) is always skipped.
        if (!LooksLikeAbbreviation(t)) return true;

        if (!momentContext && IsNonProse(t)) return true;

        // Only applies when a subtitle box is supplied; a line lying mostly inside that box is
        // skipped.
        if (!momentContext && norm != null && HasSignificantOverlap(rect, norm))
            return true;

        return false;
    }

    /// <summary>
    /// Returns false unless the rect sits in the bottom part of the frame and its horizontal centre
    /// is between 0.16 and 0.84. For example, Y = 0.7, X = 0.3 and Width = 0.4 give centreX = 0.5,
    /// so that rect qualifies.
    /// </summary>
    public static bool IsBottomCenterCaption(string? text, NormalizedRect rect)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim();
        double centerX = rect.X + rect.Width * 0.5;
        if (rect.Y < 0.66 || centerX < 0.16 || centerX > 0.84) return false;
        // Text the phrase table already translates is not treated as a free caption.
        if (ScreenTextTranslator.TryTranslate(t, out _)) return false;

        int wordCount = CountWordRuns(t);
        // True when EmphasisSeparator first occurs at an index from 2 to 24; this alone makes the
        // result true.
        bool shortEmphasis = t.Contains(EmphasisSeparator, StringComparison.Ordinal) &&
            t.IndexOf(EmphasisSeparator, StringComparison.Ordinal) is var sep && sep >= 2 && sep <= 24;
        // Sentence-final punctuation, a comma or an apostrophe counts as a dialogue signal.
        bool dialoguePunct = t.EndsWith('.') || t.EndsWith('?') || t.EndsWith('!') ||
            t.Contains(',', StringComparison.Ordinal) || t.Contains('\'', StringComparison.Ordinal);

        int useful = 0, lower = 0;
        for (int i = 0; i < t.Length; i++)
        {
            if (!char.IsLetter(t[i])) continue;
            useful++;
            if (char.IsLower(t[i])) lower++;
        }

        // True when there are at least six letters and lowercase letters make up at least half of
        // them. For example, "Hello there" has 10 letters, 9 of them lowercase, and 900 is not
        // below 500.
        bool mostlyCaps = useful >= 6 && !(lower * 100 < useful * 50);
        return shortEmphasis || (mostlyCaps && (wordCount >= 3 || dialoguePunct));
    }

    /// <summary>
    /// Separator string resolved once at type initialization and searched ordinally in
    /// IsBottomCenterCaption.
    /// </summary>
    private static readonly string EmphasisSeparator =
        HashHelper.LookupString(553, 13129, 2, -2058544921);

    /// <summary>
    /// Joiner used to rebuild shortened phrases before they are looked up in the phrase table.
    /// </summary>
    private static readonly string WordSeparator =
        HashHelper.LookupString(495, 10991, 1, -706265577);

    /// <summary>
    /// Tries the whole text first. For two to five words it then tries the text without its first
    /// word and without its last word, so "oh thank you" is also tested as "thank you" and "oh
    /// thank" (joined with WordSeparator).
    /// </summary>
    private static bool MatchesKnownPhrase(string text)
    {
        if (ScreenTextTranslator.TryTranslate(text, out _)) return true;

        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || words.Length > 5) return false;

        if (ScreenTextTranslator.TryTranslate(string.Join(WordSeparator, words[1..]), out _)) return true;
        return ScreenTextTranslator.TryTranslate(string.Join(WordSeparator, words[..^1]), out _);
    }

    /// <summary>
    /// Lookup is case-insensitive because the set uses OrdinalIgnoreCase.
    /// </summary>
    public static bool IsKnownWord(string text) => KnownShortTokens.Contains(text);

    /// <summary>
    /// Both regexes are tried on any text, while the token set and the single-token regex apply
    /// only to text with no space. The single-token regex is further limited to at most 48
    /// characters.
    /// </summary>
    public static bool IsSkippableText(string text)
    {
        if (SkipPattern.IsMatch(text)) return true;
        if (SecondarySkipPattern.IsMatch(text)) return true;
        if (text.Contains(' ', StringComparison.Ordinal)) return false;
        if (KnownShortTokens.Contains(text)) return true;
        return SingleTokenSkipPattern.IsMatch(text) && text.Length <= 48;
    }

    /// <summary>
    /// Counts letters, vowels (y included) and suspicious characters, meaning listed ASCII glyphs
    /// or non-letters above 127. Fewer than two letters fails. So does having at least two
    /// suspicious characters when they number at least half the letters. Up to four letters passes,
    /// and longer text needs a vowel: "Hmm" passes, while "Grrrr" (five letters, no vowel) fails.
    /// </summary>
    public static bool LooksLikeAbbreviation(string trimmed)
    {
        int letters = 0, lowerVowels = 0, suspicious = 0;
        foreach (char c in trimmed)
        {
            if (!char.IsLetter(c))
            {
                bool glyph = c is '=' or '\\' or '^' or '_' or '`' or '{' or '|' or '}' or '~';
                if (glyph || c > 127) suspicious++;
                continue;
            }
            letters++;
            char lo = char.ToLowerInvariant(c);
            if (lo is 'a' or 'e' or 'i' or 'o' or 'u' or 'y') lowerVowels++;
        }

        if (letters < 2) return false;
        if (suspicious >= 2 && suspicious * 2 >= letters) return false;
        if (letters <= 4) return true;
        return lowerVowels >= 1;
    }

    /// <summary>
    /// True when the OCR glyphs are too noisy / low-signal to be plausible dialogue.
    /// </summary>
    public static bool IsNonProse(string normalized)
    {
        // Strings under three characters and phrase-table hits are never classed as noise.
        if (normalized.Length < 3) return false;
        if (ScreenTextTranslator.TryTranslate(normalized, out _)) return false;

        // Fires only for a single token ending in '-', such as "wha-".
        bool hasApostropheOrHyphen = normalized.EndsWith('-') && !normalized.Contains(' ', StringComparison.Ordinal);
        if (hasApostropheOrHyphen) return true;

        int noisyPunct = 0;
        // Scans interior characters only, so a mark in the first or last position is never
        // counted.
        for (int i = 1; i < normalized.Length - 1; i++)
        {
            char c = normalized[i];
            bool noisyPunctuation = c is '!' or '#' or '$' or ')' or ';' or '@' or ']' or '[';
            // A listed mark right after a letter counts, except a ']' closing a '[' one or two
            // characters back. A ')' counts only when ',', '.' or '/' follows it.
            if (noisyPunctuation && char.IsLetter(normalized[i - 1]))
            {
                noisyPunctuation = !(c == ']' &&
                    ((i >= 2 && normalized[i - 2] == '[') ||
                     (i >= 3 && normalized[i - 3] == '[')));
                if (noisyPunctuation && c == ')')
                    noisyPunctuation = i + 1 < normalized.Length && normalized[i + 1] is ',' or '.' or '/';

                if (noisyPunctuation) noisyPunct++;
            }
            else if (c == ',' && char.IsLetter(normalized[i + 1]) && !char.IsDigit(normalized[i - 1]))
            {
                noisyPunct++;
            }
        }
        // A single noisy mark is enough to reject the text.
        if (noisyPunct >= 1) return true;

        if (!normalized.Contains(' ', StringComparison.Ordinal))
        {
            int len = normalized.Length;
            // A lone token of 3 to 5 characters that is not in HardsubSubstitutionWords is
            // rejected when it has at least three letters and no vowel, such as "Grr".
            if (len is >= 3 and <= 5 && !CommonHardsubSubstitutionWord(normalized))
            {
                int vowels = 0, useful = 0;
                for (int i = 0; i < normalized.Length; i++)
                {
                    if (!char.IsLetter(normalized[i])) continue;
                    useful++;
                    char c = char.ToLowerInvariant(normalized[i]);
                    if (c is 'a' or 'e' or 'i' or 'o' or 'u' or 'y') vowels++;
                }

                if (useful >= 3 && vowels == 0) return true;
            }
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int spammy = 0;
        for (int w = 0; w < words.Length; w++) if (GibberishShortWord(words[w])) spammy++;
        // With four or fewer words, one gibberish word rejects the text; longer lines need at
        // least 35%. For example, 2 of 6 words gives 200 < 210 and is kept, while 3 of 6 gives 300
        // ≥ 210 and is rejected.
        if (spammy >= 1 && (words.Length <= 4 || spammy * 100 >= words.Length * 35)) return true;
        return false;
    }

    private static bool CommonHardsubSubstitutionWord(string s)
    {
        // The token is upper-cased invariantly before the ordinal lookup.
        string uk = s.ToUpperInvariant();
        return HardsubSubstitutionWords.Contains(uk);
    }

    private static bool GibberishShortWord(string w)
    {
        // Surrounding punctuation and bullets are trimmed first, and anything shorter than three
        // characters after trimming is never gibberish.
        string y = w.Trim(',', '.', ':', ';', '!', '?', '"', '(', ')', '-', '•', '·');
        if (y.Length < 3) return false;
        if (y.EndsWith(HashHelper.LookupString(3849, 99451, 2, -544538213), StringComparison.Ordinal) && y.Length <= 8)
            return true;

        int apostrophe = y.IndexOf('\'');
        // Applies only when the apostrophe has at least two characters before it and more than two
        // after it.
        if (apostrophe >= 2 && apostrophe < y.Length - 2)
        {
            string right = y[(apostrophe + 1)..].ToLowerInvariant();
            // The tail is lower-cased before the ContractionTails lookup, while
            // KnownThreeLetterWords is matched against the whole trimmed word as-is.
            if (ContractionTails.Contains(right)) return false;

            bool knownShortWord = KnownThreeLetterWords.Contains(y);
            if (!knownShortWord && right.All(char.IsLetter) &&
                !right.Any(ch => ch is 'a' or 'e' or 'i' or 'o' or 'u' or 'y'))
                return true;
        }

        // An all-uppercase word of eight or more characters is flagged only if it contains the
        // looked-up fragment.
        if (y.Length >= 8 && y.All(char.IsUpper) &&
            y.Contains(HashHelper.LookupString(3842, 99431, 2, -1231951387), StringComparison.Ordinal))
            return true;

        if (y.Contains(HashHelper.LookupString(3841, 99429, 2, -969618579), StringComparison.Ordinal) &&
            y.Any(char.IsLower))
            return true;

        // Tracks the longest run of uppercase letters and whether every lowercase letter is a
        // single final 's'.
        int maxUpperRun = 0, upperRun = 0, lower = 0;
        bool onlyTrailingLowerS = true;
        for (int i = 0; i < y.Length; i++)
        {
            char c = y[i];
            if (char.IsUpper(c))
            {
                upperRun++;
                if (upperRun > maxUpperRun) maxUpperRun = upperRun;
                continue;
            }

            upperRun = 0;
            if (!char.IsLower(c)) continue;
            lower++;
            if (!(i == y.Length - 1 && c == 's')) onlyTrailingLowerS = false;
        }

        // Mixed case with an uppercase pair is flagged unless the only lowercase is a plural 's':
        // "ABCs" passes, "ABcd" is flagged.
        if (maxUpperRun >= 2 && lower >= 1 && !onlyTrailingLowerS) return true;

        if (y.Length >= 5)
        {
            // Three identical uppercase letters in a row in a word of five or more characters is
            // flagged, for example "AAAHH".
            for (int i = 2; i < y.Length; i++)
            {
                if (char.IsUpper(y[i]) && y[i] == y[i - 1] && y[i] == y[i - 2])
                    return true;
            }
        }
        return false;
    }

    public static bool IsStageDirection(string? text)
    {
        // Phrase-table hits are never stage directions.
        if (string.IsNullOrWhiteSpace(text) || ScreenTextTranslator.TryTranslate(text, out _)) return false;

        string key = ScreenTextTranslator.NormalizeKey(text);
        // Keys of 2 to 20 characters are considered, matched against StageDirectionWords as a
        // whole first.
        if (key.Length < 2 || key.Length > 20) return false;

        if (StageDirectionWords.Contains(key)) return true;

        string[] parts = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two-word form: a translatable first word, then an untranslatable word of four or more
        // characters starting with one of two looked-up prefixes. The second prefix uses the same
        // lookup arguments as the first StageDirectionWords entry.
        if (parts.Length == 2 && ScreenTextTranslator.TryTranslate(parts[0], out _) &&
            parts[1].Length >= 4 && !ScreenTextTranslator.TryTranslate(parts[1], out _))
        {
            if (parts[1].StartsWith(HashHelper.LookupString(3870, 99581, 4, -1703154527), StringComparison.Ordinal) ||
                parts[1].StartsWith(HashHelper.LookupString(3852, 99460, 4, -1721044247), StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when at least 45% of <paramref name="r"/> lies inside the slightly padded box.
    /// </summary>
    public static bool HasSignificantOverlap(NormalizedRect r, SubtitleNormBoxDto norm)
    {
        const double margin = 0.015;
        // rw and rh hold the right and bottom edges of r, not its width and height.
        double rx0 = r.X, ry0 = r.Y, rw = r.X + r.Width, rh = r.Y + r.Height;
        double vx0 = (double)norm.X - margin;
        double vy0 = (double)norm.Y - margin;
        double vw = (double)norm.X + norm.W + margin;
        double vh = (double)norm.Y + norm.H + margin;
        double ix = Math.Max(0, Math.Min(rw, vw) - Math.Max(vx0, rx0));
        double iy = Math.Max(0, Math.Min(rh, vh) - Math.Max(vy0, ry0));
        double inter = ix * iy;
        // The ratio is taken over r's own area, floored at 1e-7 so a zero-size rect does not
        // divide by zero. For example, r = (0.2, 0.8, 0.2, 0.1) and a box at (0.25, 0.8, 0.2, 0.1)
        // give a 0.165 × 0.1 overlap out of 0.02, a ratio of 0.825, so the result is true.
        double areaFrame = Math.Max(1e-7, r.Width * r.Height);
        return inter / areaFrame >= 0.45;
    }

    /// <summary>
    /// A result with no lines is unreliable, and one with fewer than two word runs in total is
    /// reliable. Otherwise, when max confidence is below 0.8, two or more lines are needed. At 0.8
    /// or above, the result must also have come through the filter.
    /// </summary>
    public static bool IsReliableOcrResult(
        IReadOnlyList<OcrLine> lines,
        bool promotedThroughFilter)
    {
        if (lines.Count == 0) return false;

        int wordRuns = 0;
        double maxConf = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i];
            if (ln.Confidence > maxConf) maxConf = ln.Confidence;
            wordRuns += CountWordRuns(ln.Text);
        }

        if (wordRuns < 2) return true;

        // For example, two lines with top confidence 0.7 pass, but the same two lines at 0.9 fail
        // unless promotedThroughFilter is set.
        if (maxConf < 0.8) return lines.Count >= 2;

        return promotedThroughFilter && lines.Count >= 2;
    }

    /// <summary>Number of separate runs of letters/digits.</summary>
    private static int CountWordRuns(string s)
    {
        // Any non-letter, non-digit ends a run, so "it's ok" counts three runs: "it", "s" and
        // "ok".
        int runs = 0;
        bool inRun = false;
        for (int i = 0; i < s.Length; i++)
        {
            bool wordish = char.IsLetterOrDigit(s[i]);
            if (wordish && !inRun)
            {
                runs++;
                inRun = true;
            }
            else if (!wordish)
            {
                inRun = false;
            }
        }
        return runs;
    }

    /// <summary>
    /// Each pattern is case-insensitive, compiled, and resolved once at type initialization.
    /// </summary>
    private static readonly Regex SkipPattern = new(
        HashHelper.LookupString(3871, 99585, 131, -24814331),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SecondarySkipPattern = new(
        HashHelper.LookupString(3872, 99716, 44, -230794097),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SingleTokenSkipPattern = new(
        HashHelper.LookupString(3873, 99760, 75, -466863733),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The only case-insensitive list; it is shared by IsKnownWord and the single-token branch of
    /// IsSkippableText.
    /// </summary>
    private static readonly HashSet<string> KnownShortTokens =
        new(StringComparer.OrdinalIgnoreCase)
        {
            HashHelper.LookupString(3874, 99835, 2, -1390404703),
            HashHelper.LookupString(3875, 99837, 2, -1336129681),
            HashHelper.LookupString(3876, 99839, 2, -437158587),
            HashHelper.LookupString(3877, 99841, 2, -1057600193),
            HashHelper.LookupString(3878, 99843, 2, -2011570177),
            HashHelper.LookupString(3879, 99845, 2, -1584834661),
            HashHelper.LookupString(3880, 99847, 2, -21411939),
            HashHelper.LookupString(2488, 66513, 1, -388919253),
            HashHelper.LookupString(1976, 53972, 1, -1096894221),
            HashHelper.LookupString(3881, 99849, 1, -161784545),
            HashHelper.LookupString(1974, 53969, 1, -1837015547),
            HashHelper.LookupString(3882, 99850, 1, -1248281901),
            HashHelper.LookupString(3883, 99851, 2, -1633961005),
            HashHelper.LookupString(3884, 99853, 2, -1122296655),
            HashHelper.LookupString(3885, 99855, 2, -336107539),
            HashHelper.LookupString(3886, 99857, 2, -1466359645),
            HashHelper.LookupString(3887, 99859, 2, -18284713),
            HashHelper.LookupString(205, 4679, 2, -813611705),
            HashHelper.LookupString(3888, 99861, 3, -162138801),
            HashHelper.LookupString(3889, 99864, 3, -936526113),
            HashHelper.LookupString(3890, 99867, 3, -998681565),
            HashHelper.LookupString(3891, 99870, 4, -1237177243),
            HashHelper.LookupString(3892, 99874, 3, -501681815),
            HashHelper.LookupString(3893, 99877, 2, -203140635),
            HashHelper.LookupString(3894, 99879, 2, -1254331759),
            HashHelper.LookupString(3895, 99881, 2, -1555899279),
            HashHelper.LookupString(3896, 99883, 2, -853279349),
            HashHelper.LookupString(3897, 99885, 2, -1688814051),
            HashHelper.LookupString(3898, 99887, 2, -1759246133),
            HashHelper.LookupString(3899, 99889, 2, -542783971),
            HashHelper.LookupString(3900, 99891, 2, -540519211),
            HashHelper.LookupString(3901, 99893, 2, -717232989),
            HashHelper.LookupString(3902, 99895, 3, -1434940625),
            HashHelper.LookupString(3903, 99898, 3, -445873923),
            HashHelper.LookupString(3904, 99901, 3, -2041073095)
        };

    /// <summary>
    /// Lone tokens exempted from the no-vowel rejection in IsNonProse, looked up after
    /// upper-casing.
    /// </summary>
    private static readonly HashSet<string> HardsubSubstitutionWords =
        new(StringComparer.Ordinal)
        {
            HashHelper.LookupString(3815, 99349, 3, -1469780691),
            HashHelper.LookupString(3816, 99352, 3, -1303919793),
            HashHelper.LookupString(3817, 99355, 3, -551588879),
            HashHelper.LookupString(3818, 99358, 3, -1619087563),
            HashHelper.LookupString(3819, 99361, 3, -272182395),
            HashHelper.LookupString(3820, 99364, 3, -78270289),
            HashHelper.LookupString(3821, 99367, 3, -689863349),
            HashHelper.LookupString(3822, 99370, 3, -1598215251),
            HashHelper.LookupString(3823, 99373, 3, -2063801027),
            HashHelper.LookupString(3824, 99376, 3, -1430315427),
            HashHelper.LookupString(3825, 99379, 3, -1369447795),
            HashHelper.LookupString(3826, 99382, 3, -1484089837),
            HashHelper.LookupString(3827, 99385, 3, -691719877),
            HashHelper.LookupString(3828, 99388, 3, -2136047793),
            HashHelper.LookupString(3829, 99391, 3, -490669657),
            HashHelper.LookupString(3830, 99394, 3, -1431523721),
            HashHelper.LookupString(3831, 99397, 3, -210107949),
            HashHelper.LookupString(3832, 99400, 3, -368659629),
            HashHelper.LookupString(3833, 99403, 3, -1205892479),
            HashHelper.LookupString(2064, 54356, 3, -158507915),
            HashHelper.LookupString(2063, 54353, 3, -1082600911),
            HashHelper.LookupString(3834, 99406, 3, -989173319),
            HashHelper.LookupString(3835, 99409, 3, -1348991373),
            HashHelper.LookupString(3836, 99412, 3, -729156713),
            HashHelper.LookupString(3837, 99415, 3, -745190391),
            HashHelper.LookupString(3838, 99418, 3, -247940441),
            HashHelper.LookupString(3839, 99421, 4, -1473009607),
            HashHelper.LookupString(3840, 99425, 4, -636930939)
        };

    /// <summary>
    /// Lowercase endings after an apostrophe that mark a word as a normal contraction rather than
    /// gibberish.
    /// </summary>
    private static readonly HashSet<string> ContractionTails =
        new(StringComparer.Ordinal)
        {
            HashHelper.LookupString(25, 917, 2, -847834371),
            HashHelper.LookupString(2691, 71672, 2, -890748111),
            HashHelper.LookupString(3756, 98018, 3, -935570067),
            HashHelper.LookupString(3850, 99453, 5, -1218929273),
            HashHelper.LookupString(3851, 99458, 2, -1356781991),
            HashHelper.LookupString(222, 4927, 2, -335193095)
        };

    /// <summary>
    /// Whole words exempted from the vowelless-tail rule in GibberishShortWord.
    /// </summary>
    private static readonly HashSet<string> KnownThreeLetterWords =
        new(StringComparer.Ordinal)
        {
            HashHelper.LookupString(3843, 99433, 3, -1565124501),
            HashHelper.LookupString(3844, 99436, 3, -1588677393),
            HashHelper.LookupString(3845, 99439, 3, -1163496915),
            HashHelper.LookupString(3846, 99442, 3, -1608755185),
            HashHelper.LookupString(3847, 99445, 3, -540757115),
            HashHelper.LookupString(3848, 99448, 3, -243818433)
        };

    /// <summary>
    /// Normalized keys that IsStageDirection accepts as a whole.
    /// </summary>
    private static readonly HashSet<string> StageDirectionWords =
        new(StringComparer.Ordinal)
        {
            HashHelper.LookupString(3852, 99460, 4, -1721044247),
            HashHelper.LookupString(3853, 99464, 4, -1760126653),
            HashHelper.LookupString(3854, 99468, 4, -267182005),
            HashHelper.LookupString(3855, 99472, 4, -173987015),
            HashHelper.LookupString(3856, 99476, 5, -3667765),
            HashHelper.LookupString(3857, 99481, 5, -204717683),
            HashHelper.LookupString(3858, 99486, 5, -441121571),
            HashHelper.LookupString(3859, 99491, 6, -394850419),
            HashHelper.LookupString(3860, 99497, 6, -139605939),
            HashHelper.LookupString(3861, 99503, 6, -363114583),
            HashHelper.LookupString(3862, 99509, 7, -913982129),
            HashHelper.LookupString(3863, 99516, 7, -710087625),
            HashHelper.LookupString(3864, 99523, 8, -457664251),
            HashHelper.LookupString(3865, 99531, 3, -260150531),
            HashHelper.LookupString(3866, 99534, 12, -1110458733),
            HashHelper.LookupString(3867, 99546, 11, -511643981),
            HashHelper.LookupString(3868, 99557, 14, -78187037),
            HashHelper.LookupString(3869, 99571, 10, -1770397127)
        };
}
