/*
 * Maps recognised screen text to display strings using a static table built once from pairs of
 * HashHelper.LookupString results, with every key passed through NormalizeKey so lookups ignore
 * case, spacing and most punctuation. TryTranslate tries the normalized text first, then several
 * rewritten key variants, then the text with a one-character trailing token removed, and finally a
 * title followed by an "a/b" or "(a/b)" counter; the first table hit wins. Every hit goes through
 * ApplyAllCapsToEnglishRuns, so an all-upper-case source gives an upper-cased result. FormatBlock
 * puts block-kind rules, this lookup and sentence casing of all-caps text in a fixed order, and
 * Translate turns a miss into null.
 */
using System.Text;
using System.Text.RegularExpressions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace App.Media;

/// <summary>Translates recognised on-screen titles and labels through a normalized lookup table.</summary>
public sealed partial class ScreenTextTranslator
{
    /// <summary>Trailing "(1/4)" or "1/3" progress tokens after a title.</summary>
    [GeneratedRegex(@"^(?<words>.+?)\s+(?<count>(?:\(\s*\d+\s*/\s*\d+\s*\)|\d+\s*/\s*\d+))$",
        RegexOptions.CultureInvariant)]
    private static partial Regex PostNameProgressTailRegex();

    /// <summary>
    /// Built once during type initialization and shared by every call; after BuildExtended78
    /// returns, nothing in this class writes to it. Keys are NormalizeKey output and values are
    /// stored exactly as looked up. Because the comparer is OrdinalIgnoreCase, a variant key
    /// assembled from looked-up pieces still matches if those pieces carry upper-case letters that
    /// NormalizeKey would have lowered.
    /// </summary>
    private static readonly Dictionary<string, string> TitleMap = BuildExtended78();

    /// <summary>Looks up the translation of a piece of screen text, trying known key variants and a trailing progress counter.</summary>
    public static bool TryTranslate(string rawText, out string translated)
    {
        // Assigned before any return so the out parameter is defined on every false result; a miss
        // yields an empty string, which Translate turns into null.
        translated = string.Empty;
        // Null, empty and whitespace-only input stops here, before NormalizeKey, which reads
        // s.Length and would throw on null.
        if (string.IsNullOrWhiteSpace(rawText))
            return false;

        // Every lookup below starts from this key. The raw text is kept for two other jobs: it is
        // the casing source for the all-caps check, and it is what the progress-counter parse
        // reads, because both need punctuation and case that the key has lost.
        string key = NormalizeKey(rawText);
        // A non-blank input can still give an empty key when it holds only dropped symbols and
        // separators, for example "!!" or " - / ", so there is nothing to look up.
        if (key.Length == 0)
            return false;

        // Exact hit on the normalized key. A table value that is null or empty counts as a miss
        // here and in every later step, so such an entry falls through to the variant attempts
        // instead of being returned.
        if (TitleMap.TryGetValue(key, out var exact) && !string.IsNullOrEmpty(exact))
        {
            // Casing follows the whole raw text: "MENU" has four letters, all upper case, so the
            // stored value is upper-cased, while "Menu" returns it unchanged.
            translated = ApplyAllCapsToEnglishRuns(rawText, exact);
            return true;
        }

        // Second attempt: when the key contains the first looked-up substring, string.Replace with
        // ordinal comparison swaps every occurrence, not only the first, for a second looked-up
        // string, and the rewritten key is tried against the table.
        if (key.Contains(HashHelper.LookupString(4120, 101677, 3, -1865667217), StringComparison.Ordinal))
        {
            string replaced = key.Replace(HashHelper.LookupString(4120, 101677, 3, -1865667217), HashHelper.LookupString(4121, 101680, 3, -859620999), StringComparison.Ordinal);
            if (TitleMap.TryGetValue(replaced, out var replacedValue) && !string.IsNullOrEmpty(replacedValue))
            {
                translated = ApplyAllCapsToEnglishRuns(rawText, replacedValue);
                return true;
            }
        }

        // Third attempt, for keys that start with one looked-up string or equal another. A key
        // that met the previous condition but missed the table still reaches this check, so the
        // attempts run in sequence and each one starts again from the unmodified key.
        if (key.StartsWith(HashHelper.LookupString(4122, 101683, 4, -1858202887), StringComparison.Ordinal) ||
            key.Equals(HashHelper.LookupString(3846, 99442, 3, -1608755185), StringComparison.Ordinal))
        {
            // The rewritten key depends only on length. A three-character key is replaced
            // wholesale by a fixed looked-up string. Any other length keeps everything after the
            // first four characters and puts a looked-up prefix in front, so for a ten-character
            // key the last six characters survive.
            string prefixed = key.Length != 3
                ? HashHelper.LookupString(4123, 101687, 3, -2035624489) + key.Substring(4)
                : HashHelper.LookupString(4124, 101690, 2, -865560503);
            if (TitleMap.TryGetValue(prefixed, out var prefixedValue) && !string.IsNullOrEmpty(prefixedValue))
            {
                translated = ApplyAllCapsToEnglishRuns(rawText, prefixedValue);
                return true;
            }
        }

        // Fourth attempt covers three shapes: a looked-up prefix, a looked-up suffix, or a
        // looked-up inner substring. Only one rewrite is built, picked in the order the conditions
        // are tested, so a key that both starts with the prefix and ends with the suffix gets only
        // the prefix rewrite.
        if (key.StartsWith(HashHelper.LookupString(4125, 101692, 3, -1164076509), StringComparison.Ordinal) ||
            key.EndsWith(HashHelper.LookupString(4126, 101695, 3, -414731639), StringComparison.Ordinal) ||
            key.Contains(HashHelper.LookupString(4127, 101698, 4, -448290527), StringComparison.Ordinal))
        {
            string variant;
            // Drops the first three characters and prepends the same looked-up prefix the third
            // attempt uses; a nine-character key keeps its last six characters.
            if (key.StartsWith(HashHelper.LookupString(4125, 101692, 3, -1164076509), StringComparison.Ordinal))
                variant = HashHelper.LookupString(4123, 101687, 3, -2035624489) + key.Substring(3);
            else if (key.EndsWith(HashHelper.LookupString(4126, 101695, 3, -414731639), StringComparison.Ordinal))
                variant = key.Substring(0, key.Length - 3) + HashHelper.LookupString(4129, 101706, 3, -1445326415);
            else
                variant = key.Replace(HashHelper.LookupString(4127, 101698, 4, -448290527), HashHelper.LookupString(4128, 101702, 4, -1957100721), StringComparison.Ordinal);

            // Same non-empty rule as the other steps; on a miss the method goes on to the
            // trailing-token check with the original key.
            if (TitleMap.TryGetValue(variant, out var variantValue) && !string.IsNullOrEmpty(variantValue))
            {
                translated = ApplyAllCapsToEnglishRuns(rawText, variantValue);
                return true;
            }
        }

        // Fifth attempt strips one trailing token. The key needs at least five characters, a space
        // second to last, and a last character accepted by IsTrailingTokenChar. For the key "menu
        // x" (length 6) the stem is "menu". The length floor guarantees a stem of at least three
        // characters.
        if (key.Length >= 5 && key[^2] == ' ' && IsTrailingTokenChar(key[^1]))
        {
            // Removing exactly two characters drops the space and the token, because the test
            // above pinned both positions.
            string stem = key.Substring(0, key.Length - 2);
            if (TitleMap.TryGetValue(stem, out var stemValue) && !string.IsNullOrEmpty(stemValue))
            {
                // The casing source is cut from rawText separately from the key: trim, then drop
                // everything from the last space on. The raw text "MENU X" gives "MENU", so the
                // all-caps test sees only the stem's letters.
                string trimmed = rawText.Trim();
                int lastSpace = trimmed.LastIndexOf(' ');
                // When the raw text has no space, for instance "MENU-X", whose hyphen NormalizeKey
                // turned into the key's space, the whole trimmed text is used; its letters are
                // still all upper case, so the result is upper-cased either way. After Trim a
                // space cannot sit at index 0, so the > 0 test only rules out -1.
                string source = lastSpace > 0 ? trimmed.Substring(0, lastSpace) : trimmed;
                translated = ApplyAllCapsToEnglishRuns(source, stemValue);
                return true;
            }
        }

        // Last attempt parses the trimmed raw text rather than the key, since NormalizeKey drops
        // parentheses and turns slashes into spaces. "Stage Select (1/4)" gives the words "Stage
        // Select" and the count "(1/4)". The lazy words group and the $ anchor mean only the final
        // counter is split off, so "A 1/2 3/4" gives "A 1/2" and "3/4".
        Match match = PostNameProgressTailRegex().Match(rawText.Trim());
        if (match.Success)
        {
            // Reads one named group of the match through a looked-up group name, then trims and
            // normalizes it; an empty normalized title skips the lookup entirely.
            string words = match.Groups[HashHelper.LookupString(56, 1323, 5, -1031719165)].Value.Trim();
            // The title part is normalized the same way as a full input, so a title that matches a
            // table key on its own also matches when a counter follows it.
            string wordsKey = NormalizeKey(words);
            if (wordsKey.Length > 0 && TitleMap.TryGetValue(wordsKey, out var wordsValue) && !string.IsNullOrEmpty(wordsValue))
            {
                // The counter text from the other group is trimmed and rewritten with
                // Regex.Replace, using a looked-up pattern and replacement, before it is
                // reattached; only the title part is translated.
                string count = Regex.Replace(match.Groups[HashHelper.LookupString(55, 1318, 5, -564416215)].Value.Trim(), HashHelper.LookupString(4130, 101709, 7, -1702957977), HashHelper.LookupString(4121, 101680, 3, -859620999));
                // Casing is judged from the title part alone. A looked-up string and the rewritten
                // counter are then appended as they are, so the counter is never upper-cased or
                // translated.
                translated = ApplyAllCapsToEnglishRuns(words, wordsValue) + HashHelper.LookupString(495, 10991, 1, -706265577) + count;
                return true;
            }
        }

        // Every attempt missed, and translated still holds the empty string set on entry.
        return false;
    }

    /// <summary>
    /// Accepts the digit '0' and eight lower-case letters, and nothing else. Upper-case forms are
    /// not listed because the only caller passes the last character of a NormalizeKey result, whose
    /// letters are already lowercased.
    /// </summary>
    private static bool IsTrailingTokenChar(char c)
    {
        switch (c)
        {
            case '0':
            case 'a':
            case 'b':
            case 'e':
            case 'l':
            case 'o':
            case 'r':
            case 'x':
            case 'y':
                return true;
            default:
                return false;
        }
    }

    /// <summary>Returns the translation of the text, or null when none is known.</summary>
    public static string Translate(string rawText)
    {
        // Turns a miss into null; a hit returns exactly the string TryTranslate produced, with its
        // casing adjustment already applied.
        if (!TryTranslate(rawText, out var translated))
            return null;
        return translated;
    }

    /// <summary>
    /// Normalizes text into a lookup key: letters and digits lowercased, whitespace and
    /// separator symbols collapsed to single spaces, all other symbols dropped.
    /// </summary>
    internal static string NormalizeKey(string s)
    {
        // Capacity equals the input length because the output never grows: each input character
        // adds at most one character, either itself lowercased or one space.
        var sb = new StringBuilder(s.Length);
        // Records whether the last character written was a space, so runs of separators become one
        // space. Dropped symbols leave the flag alone: "a - ! - b" still yields "a b", while "a!b"
        // joins into "ab".
        bool lastWasSpace = false;
        foreach (char c in s)
        {
            // char.IsLetterOrDigit is Unicode-aware, so letters and digits of any script are kept,
            // not only ASCII ones; ToLowerInvariant leaves characters that have no case as they
            // are.
            bool isLetterOrDigit = char.IsLetterOrDigit(c);
            if (isLetterOrDigit)
            {
                sb.Append(char.ToLowerInvariant(c));
                lastWasSpace = false;
                continue;
            }

            // Whitespace and the listed symbols act as word breaks. Every other non-letter,
            // non-digit character, such as parentheses, periods, commas or quotes, is dropped
            // without inserting a break.
            bool isSeparator = char.IsWhiteSpace(c) || c is '-' or ':' or '_' or '·' or '•'
                || c is '&' or '+' or '/';
            // The sb.Length > 0 test suppresses leading separators. A trailing one can still be
            // written and is removed by the final Trim. Example: " -Hello--World! " becomes "hello
            // world", because the leading space and hyphen are skipped, "--" collapses to one
            // space and "!" is dropped.
            if (isSeparator && !lastWasSpace && sb.Length > 0)
            {
                sb.Append(' ');
                lastWasSpace = true;
            }
        }
        // Trim can only remove one trailing space here, since no leading space is ever written and
        // runs are already collapsed.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Despite the counter names, char.IsLetter counts letters of every script, not only ASCII. The
    /// first argument supplies only the casing evidence; the second is the text returned, possibly
    /// upper-cased.
    /// </summary>
    private static string ApplyAllCapsToEnglishRuns(string ja, string en)
    {
        int ascii = 0, upperAscii = 0, i = 0;
        while (i < ja.Length)
        {
            char c = ja[i];
            if (char.IsLetter(c))
            {
                ascii++;
                if (char.IsUpper(c))
                    upperAscii++;
            }
            i++;
        }

        // Needs at least two letters, all of them upper case. "OK" and "HP 2X" give an upper-cased
        // result, but a single letter such as "A" does not. A letter without case, such as
        // Japanese kana or kanji, is counted but never upper case, so any such letter in the
        // source leaves the value unchanged. ToUpperInvariant keeps the result independent of the
        // current culture.
        return ascii >= 2 && upperAscii == ascii ? en.ToUpperInvariant() : en;
    }

    /// <summary>
    /// Chooses the display text for a block: forced upper case, the known translation of the raw text,
    /// or sentence case for all-caps captions; buttons, labels, containers and known short tokens stay as they are.
    /// </summary>
    public static string FormatBlock(string rawText, string currentOut, bool forceUpper, ScreenArBlockKind kind)
    {
        // Blank output is returned untouched, so a null currentOut stays null and no later step
        // runs on it.
        if (string.IsNullOrWhiteSpace(currentOut))
            return currentOut;

        // Forced upper case outranks the block-kind rules and translation, and it upper-cases
        // currentOut itself, never a translation of rawText.
        if (forceUpper)
            return currentOut.ToUpperInvariant();

        // These kind checks run before translation, so rawText for these blocks is never looked up
        // in the table.
        if (kind is ScreenArBlockKind.Button or ScreenArBlockKind.Label)
            return currentOut;

        if (kind == ScreenArBlockKind.Container)
            return currentOut;

        // Translation is looked up from rawText, while every other step works on currentOut. A hit
        // replaces currentOut entirely and is returned without the sentence casing below, so a
        // translated value keeps the casing chosen by TryTranslate.
        if (TryTranslate(rawText, out var translated) && !string.IsNullOrEmpty(translated))
            return translated;

        // Compares the trimmed text by ordinal equality against nine looked-up strings; on a match
        // the original, untrimmed currentOut is returned. Because translation runs first, a listed
        // token whose rawText has a table entry is translated before this list is consulted.
        string trimmed = currentOut.Trim();
        if (trimmed == HashHelper.LookupString(4017, 100946, 2, -1167955237) ||
            trimmed == HashHelper.LookupString(3816, 99352, 3, -1303919793) ||
            trimmed == HashHelper.LookupString(4033, 100991, 3, -831408409) ||
            trimmed == HashHelper.LookupString(3840, 99425, 4, -636930939) ||
            trimmed == HashHelper.LookupString(3817, 99355, 3, -551588879) ||
            trimmed == HashHelper.LookupString(3824, 99376, 3, -1430315427) ||
            trimmed == HashHelper.LookupString(2064, 54356, 3, -158507915) ||
            trimmed == HashHelper.LookupString(3821, 99367, 3, -689863349) ||
            trimmed == HashHelper.LookupString(3820, 99364, 3, -78270289))
            return currentOut;

        // Counts letters and upper-case letters over the whole currentOut rather than the trimmed
        // copy; digits, spaces and punctuation are not counted.
        int letters = 0, upper = 0;
        int n = currentOut.Length;
        for (int i = 0; i < n; i++)
        {
            char c = currentOut[i];
            if (char.IsLetter(c))
            {
                letters++;
                if (char.IsUpper(c)) upper++;
            }
        }

        // Sentence casing needs at least three letters, all upper case: "OK" (two letters) and
        // "Game Over" (mixed case) come back unchanged, while "GAME OVER" goes on to be rewritten.
        if (letters < 3 || upper != letters)
            return currentOut;

        // Rebuilds the text with the first letter upper case and every later letter lower case,
        // copying all other characters unchanged. "2 PLAYERS!" becomes "2 Players!", and "STAGE
        // CLEAR. NEXT" becomes "Stage clear. next", since only the first letter of the whole block
        // is capitalized.
        var sb = new StringBuilder(currentOut.Length);
        bool seenLetter = false;
        for (int i = 0; i < currentOut.Length; i++)
        {
            char c = currentOut[i];
            if (char.IsLetter(c))
            {
                sb.Append(seenLetter ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c));
                seenLetter = true;
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>Builds the title catalogue keyed by normalized text (ordinal-ignore-case lookup).</summary>
    static Dictionary<string, string> BuildExtended78()
    {
        // Every key is normalized by Add below, so stored keys have the same form as the keys that
        // TryTranslate builds; the case-insensitive comparer covers variant keys that are built
        // from looked-up pieces.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Uses the indexer rather than Dictionary.Add, so a key written twice, whether from the
        // same looked-up text or from two texts that normalize alike, never throws and the last
        // write wins. Only the key is normalized; the value is stored as the lookup returned it.
        static void Add(string jp, string en, ref Dictionary<string, string> m) => m[NormalizeKey(jp)] = en;
        // mdict and map name the same dictionary; it is passed by ref to the static local
        // function, which cannot capture locals and so receives the table as an argument on every
        // call.
        Dictionary<string, string> mdict = map;

        // Order of the Add calls matters only where a key repeats: the indexer keeps the last
        // value written for it, so moving an entry below another with the same key changes which
        // translation wins.
        Add(HashHelper.LookupString(4300, 103788, 6, -536514867), HashHelper.LookupString(4301, 103794, 12, -429160267), ref mdict);
        Add(HashHelper.LookupString(4302, 103806, 11, -1055397483), HashHelper.LookupString(4303, 103817, 18, -290458393), ref mdict);
        // A different key from the entry two lines up maps to the same value; keys must be unique,
        // but several keys may share one translation.
        Add(HashHelper.LookupString(4304, 103835, 8, -156586307), HashHelper.LookupString(4301, 103794, 12, -429160267), ref mdict);
        Add(HashHelper.LookupString(4305, 103843, 8, -2018908191), HashHelper.LookupString(4306, 103851, 11, -186952869), ref mdict);
        Add(HashHelper.LookupString(4307, 103862, 9, -1907656321), HashHelper.LookupString(4308, 103871, 16, -311774921), ref mdict);
        Add(HashHelper.LookupString(4309, 103887, 9, -1426001989), HashHelper.LookupString(4310, 103896, 15, -1863825295), ref mdict);
        Add(HashHelper.LookupString(4311, 103911, 10, -1152405765), HashHelper.LookupString(4312, 103921, 10, -872727333), ref mdict);
        Add(HashHelper.LookupString(4313, 103931, 9, -1684417331), HashHelper.LookupString(4314, 103940, 17, -846792621), ref mdict);

        Add(HashHelper.LookupString(4131, 101716, 22, -560756159), HashHelper.LookupString(4132, 101738, 27, -773575419), ref mdict);
        Add(HashHelper.LookupString(4133, 101765, 11, -1095552141), HashHelper.LookupString(4134, 101776, 14, -1896670637), ref mdict);
        Add(HashHelper.LookupString(4135, 101790, 4, -1569014881), HashHelper.LookupString(4136, 101794, 5, -1700310363), ref mdict);
        Add(HashHelper.LookupString(4137, 101799, 6, -13362249), HashHelper.LookupString(4138, 101805, 15, -1772477055), ref mdict);
        Add(HashHelper.LookupString(4139, 101820, 5, -1104419389), HashHelper.LookupString(4140, 101825, 6, -65688945), ref mdict);
        Add(HashHelper.LookupString(4141, 101831, 4, -379421589), HashHelper.LookupString(4142, 101835, 8, -1809564637), ref mdict);
        Add(HashHelper.LookupString(4143, 101843, 4, -1824504625), HashHelper.LookupString(4144, 101847, 4, -1391471145), ref mdict);
        Add(HashHelper.LookupString(4145, 101851, 4, -2033966745), HashHelper.LookupString(4146, 101855, 5, -341179341), ref mdict);
        Add(HashHelper.LookupString(4147, 101860, 5, -819668857), HashHelper.LookupString(4148, 101865, 11, -1758499453), ref mdict);

        Add(HashHelper.LookupString(3998, 100884, 18, -382588921), HashHelper.LookupString(4149, 101876, 24, -844874437), ref mdict);
        Add(HashHelper.LookupString(4150, 101900, 7, -1076069127), HashHelper.LookupString(4151, 101907, 14, -743995147), ref mdict);
        Add(HashHelper.LookupString(4152, 101921, 5, -657673775), HashHelper.LookupString(4153, 101926, 8, -536957709), ref mdict);
        Add(HashHelper.LookupString(4154, 101934, 9, -876581115), HashHelper.LookupString(4155, 101943, 11, -589350945), ref mdict);
        Add(HashHelper.LookupString(4156, 101954, 4, -529731449), HashHelper.LookupString(4157, 101958, 6, -542888691), ref mdict);
        Add(HashHelper.LookupString(4158, 101964, 9, -277045603), HashHelper.LookupString(4159, 101973, 12, -1355803839), ref mdict);
        Add(HashHelper.LookupString(4160, 101985, 9, -2050328719), HashHelper.LookupString(4161, 101994, 10, -1191505613), ref mdict);
        Add(HashHelper.LookupString(4162, 102004, 8, -857742469), HashHelper.LookupString(4163, 102012, 12, -1181823459), ref mdict);
        Add(HashHelper.LookupString(4164, 102024, 9, -2095255533), HashHelper.LookupString(4165, 102033, 9, -1969734001), ref mdict);

        Add(HashHelper.LookupString(4166, 102042, 14, -2029341117), HashHelper.LookupString(4167, 102056, 23, -1548404159), ref mdict);
        Add(HashHelper.LookupString(4168, 102079, 21, -1724952353), HashHelper.LookupString(4169, 102100, 30, -1670104501), ref mdict);
        Add(HashHelper.LookupString(4170, 102130, 14, -916383755), HashHelper.LookupString(4171, 102144, 35, -1015878127), ref mdict);
        Add(HashHelper.LookupString(4172, 102179, 3, -831450893), HashHelper.LookupString(4173, 102182, 11, -1806892663), ref mdict);
        Add(HashHelper.LookupString(4174, 102193, 9, -1316973709), HashHelper.LookupString(4175, 102202, 9, -1734455917), ref mdict);
        Add(HashHelper.LookupString(4176, 102211, 4, -80781017), HashHelper.LookupString(4177, 102215, 8, -268986017), ref mdict);
        Add(HashHelper.LookupString(4178, 102223, 10, -1331370007), HashHelper.LookupString(4179, 102233, 22, -1895796619), ref mdict);
        Add(HashHelper.LookupString(4180, 102255, 10, -750652269), HashHelper.LookupString(4181, 102265, 22, -585167483), ref mdict);
        Add(HashHelper.LookupString(4182, 102287, 27, -710793723), HashHelper.LookupString(4183, 102314, 19, -489179215), ref mdict);

        Add(HashHelper.LookupString(4184, 102333, 4, -1356413943), HashHelper.LookupString(4185, 102337, 5, -16456633), ref mdict);
        Add(HashHelper.LookupString(4186, 102342, 8, -811449501), HashHelper.LookupString(4187, 102350, 16, -1495328825), ref mdict);
        Add(HashHelper.LookupString(4188, 102366, 4, -1107462311), HashHelper.LookupString(4189, 102370, 4, -1664082825), ref mdict);
        Add(HashHelper.LookupString(4190, 102374, 5, -1745062541), HashHelper.LookupString(4191, 102379, 4, -665254747), ref mdict);
        Add(HashHelper.LookupString(4192, 102383, 5, -1055146001), HashHelper.LookupString(4193, 102388, 9, -1369702005), ref mdict);
        Add(HashHelper.LookupString(4194, 102397, 4, -488037351), HashHelper.LookupString(4195, 102401, 12, -1573496269), ref mdict);
        Add(HashHelper.LookupString(4196, 102413, 7, -529509757), HashHelper.LookupString(4197, 102420, 10, -467854761), ref mdict);
        // Shares its value with the previous entry, so both keys return the same text.
        Add(HashHelper.LookupString(4198, 102430, 7, -87526239), HashHelper.LookupString(4197, 102420, 10, -467854761), ref mdict);
        Add(HashHelper.LookupString(4199, 102437, 4, -1328824141), HashHelper.LookupString(4200, 102441, 13, -1694978383), ref mdict);

        Add(HashHelper.LookupString(4201, 102454, 6, -350921941), HashHelper.LookupString(4202, 102460, 14, -1973636537), ref mdict);
        Add(HashHelper.LookupString(4203, 102474, 14, -1591440901), HashHelper.LookupString(4204, 102488, 24, -1484053653), ref mdict);
        Add(HashHelper.LookupString(4205, 102512, 9, -1412261245), HashHelper.LookupString(4206, 102521, 11, -28896095), ref mdict);
        Add(HashHelper.LookupString(4207, 102532, 6, -117998187), HashHelper.LookupString(4208, 102538, 6, -2762867), ref mdict);
        Add(HashHelper.LookupString(4209, 102544, 7, -676382007), HashHelper.LookupString(4210, 102551, 11, -1283964689), ref mdict);
        Add(HashHelper.LookupString(4211, 102562, 6, -1200780447), HashHelper.LookupString(4212, 102568, 10, -1854765937), ref mdict);
        Add(HashHelper.LookupString(4213, 102578, 5, -133305555), HashHelper.LookupString(4214, 102583, 10, -177166541), ref mdict);
        Add(HashHelper.LookupString(4215, 102593, 4, -1931561785), HashHelper.LookupString(4216, 102597, 10, -1851333519), ref mdict);
        Add(HashHelper.LookupString(4217, 102607, 6, -1006535109), HashHelper.LookupString(4218, 102613, 5, -2125473201), ref mdict);

        // Reuses a value already stored for another key a few groups above.
        Add(HashHelper.LookupString(4219, 102618, 7, -1051855501), HashHelper.LookupString(4177, 102215, 8, -268986017), ref mdict);
        Add(HashHelper.LookupString(4220, 102625, 6, -1247275155), HashHelper.LookupString(4221, 102631, 12, -1755839269), ref mdict);
        Add(HashHelper.LookupString(4222, 102643, 5, -1824084045), HashHelper.LookupString(4223, 102648, 13, -1245018015), ref mdict);
        Add(HashHelper.LookupString(4224, 102661, 7, -190128631), HashHelper.LookupString(4225, 102668, 7, -1947545457), ref mdict);
        Add(HashHelper.LookupString(4226, 102675, 21, -840406575), HashHelper.LookupString(4227, 102696, 23, -37224365), ref mdict);
        Add(HashHelper.LookupString(4228, 102719, 8, -567943693), HashHelper.LookupString(4229, 102727, 8, -1716518031), ref mdict);
        Add(HashHelper.LookupString(4230, 102735, 7, -345798885), HashHelper.LookupString(4231, 102742, 9, -540337561), ref mdict);
        Add(HashHelper.LookupString(4232, 102751, 8, -229556171), HashHelper.LookupString(4231, 102742, 9, -540337561), ref mdict);
        Add(HashHelper.LookupString(4233, 102759, 7, -1661648059), HashHelper.LookupString(4234, 102766, 14, -1033957379), ref mdict);

        Add(HashHelper.LookupString(4235, 102780, 17, -662890877), HashHelper.LookupString(4236, 102797, 24, -1517407681), ref mdict);
        Add(HashHelper.LookupString(4237, 102821, 18, -2005323731), HashHelper.LookupString(4238, 102839, 23, -2003512129), ref mdict);
        Add(HashHelper.LookupString(4239, 102862, 8, -726087089), HashHelper.LookupString(4240, 102870, 11, -261468707), ref mdict);
        Add(HashHelper.LookupString(4241, 102881, 9, -1322047219), HashHelper.LookupString(4242, 102890, 12, -1748446173), ref mdict);
        Add(HashHelper.LookupString(4243, 102902, 22, -1410424697), HashHelper.LookupString(4244, 102924, 33, -236737157), ref mdict);
        Add(HashHelper.LookupString(4245, 102957, 7, -291888039), HashHelper.LookupString(4246, 102964, 10, -1496407959), ref mdict);
        Add(HashHelper.LookupString(4247, 102974, 8, -1945023981), HashHelper.LookupString(4248, 102982, 19, -1771330317), ref mdict);
        // Key and value use the same lookup arguments, so a matching text maps to itself. The
        // wording stays as is and only the all-caps rule can change the output; in FormatBlock the
        // hit also keeps such text away from sentence casing.
        Add(HashHelper.LookupString(3805, 99279, 6, -110049101), HashHelper.LookupString(3805, 99279, 6, -110049101), ref mdict);
        Add(HashHelper.LookupString(3807, 99293, 9, -1732190059), HashHelper.LookupString(4249, 103001, 12, -563534679), ref mdict);

        Add(HashHelper.LookupString(4250, 103013, 26, -1759272473), HashHelper.LookupString(4251, 103039, 25, -1787512663), ref mdict);
        Add(HashHelper.LookupString(4252, 103064, 24, -1589252491), HashHelper.LookupString(4253, 103088, 25, -698141087), ref mdict);
        Add(HashHelper.LookupString(4254, 103113, 25, -1725473233), HashHelper.LookupString(4255, 103138, 22, -1724973327), ref mdict);
        Add(HashHelper.LookupString(4256, 103160, 16, -913130605), HashHelper.LookupString(4257, 103176, 16, -999959975), ref mdict);
        Add(HashHelper.LookupString(4258, 103192, 8, -564608509), HashHelper.LookupString(4259, 103200, 25, -1363300227), ref mdict);
        Add(HashHelper.LookupString(4260, 103225, 9, -1216088657), HashHelper.LookupString(4261, 103234, 14, -939496495), ref mdict);
        Add(HashHelper.LookupString(4262, 103248, 14, -1888639541), HashHelper.LookupString(4263, 103262, 22, -1463674367), ref mdict);
        Add(HashHelper.LookupString(4264, 103284, 17, -358268965), HashHelper.LookupString(4265, 103301, 16, -258925839), ref mdict);
        Add(HashHelper.LookupString(4266, 103317, 13, -1849520599), HashHelper.LookupString(4267, 103330, 21, -1077763467), ref mdict);

        Add(HashHelper.LookupString(4268, 103351, 14, -1350428981), HashHelper.LookupString(4269, 103365, 21, -542898647), ref mdict);
        Add(HashHelper.LookupString(4270, 103386, 8, -743678297), HashHelper.LookupString(4271, 103394, 12, -1114723121), ref mdict);
        Add(HashHelper.LookupString(4272, 103406, 9, -1200621621), HashHelper.LookupString(4273, 103415, 15, -1508169019), ref mdict);
        Add(HashHelper.LookupString(4274, 103430, 5, -993220359), HashHelper.LookupString(4273, 103415, 15, -1508169019), ref mdict);
        Add(HashHelper.LookupString(4275, 103435, 14, -1121531427), HashHelper.LookupString(4276, 103449, 21, -471210951), ref mdict);
        Add(HashHelper.LookupString(4277, 103470, 19, -1442799139), HashHelper.LookupString(4278, 103489, 25, -1156952169), ref mdict);
        Add(HashHelper.LookupString(4279, 103514, 19, -991612547), HashHelper.LookupString(4280, 103533, 14, -1035372557), ref mdict);
        Add(HashHelper.LookupString(4281, 103547, 3, -1279402303), HashHelper.LookupString(4282, 103550, 6, -624676225), ref mdict);
        Add(HashHelper.LookupString(4283, 103556, 6, -111713423), HashHelper.LookupString(4284, 103562, 19, -510242971), ref mdict);

        // The lookup arguments of this entry and the next are repeated near the end of the
        // builder; the table keeps whatever value the later write stores.
        Add(HashHelper.LookupString(3806, 99285, 8, -1351342949), HashHelper.LookupString(4285, 103581, 10, -1912985841), ref mdict);
        Add(HashHelper.LookupString(3808, 99302, 11, -263163907), HashHelper.LookupString(4286, 103591, 16, -626392855), ref mdict);
        Add(HashHelper.LookupString(3991, 100854, 9, -2058669005), HashHelper.LookupString(4287, 103607, 12, -193299731), ref mdict);
        // These lookup arguments appear again further down, and another key in a later group maps
        // to the same value.
        Add(HashHelper.LookupString(4288, 103619, 15, -96553435), HashHelper.LookupString(4289, 103634, 21, -1727526043), ref mdict);
        Add(HashHelper.LookupString(4290, 103655, 10, -1832247881), HashHelper.LookupString(4291, 103665, 10, -613659433), ref mdict);
        Add(HashHelper.LookupString(4292, 103675, 16, -1476273693), HashHelper.LookupString(4293, 103691, 22, -916498067), ref mdict);
        Add(HashHelper.LookupString(4294, 103713, 12, -2124002677), HashHelper.LookupString(4295, 103725, 19, -1174626597), ref mdict);
        Add(HashHelper.LookupString(4296, 103744, 4, -959391463), HashHelper.LookupString(4297, 103748, 12, -1402628485), ref mdict);
        Add(HashHelper.LookupString(4298, 103760, 11, -1451404101), HashHelper.LookupString(4299, 103771, 17, -1061650557), ref mdict);

        // Maps a further key to a value already stored for an earlier key.
        Add(HashHelper.LookupString(4315, 103957, 4, -2046616651), HashHelper.LookupString(4240, 102870, 11, -261468707), ref mdict);
        Add(HashHelper.LookupString(4316, 103961, 5, -2017616669), HashHelper.LookupString(4317, 103966, 12, -167814063), ref mdict);
        Add(HashHelper.LookupString(4318, 103978, 5, -1155609597), HashHelper.LookupString(4319, 103983, 10, -2040021113), ref mdict);
        Add(HashHelper.LookupString(4320, 103993, 5, -1826175193), HashHelper.LookupString(4321, 103998, 5, -1731257007), ref mdict);
        Add(HashHelper.LookupString(4322, 104003, 4, -1182164761), HashHelper.LookupString(4321, 103998, 5, -1731257007), ref mdict);
        Add(HashHelper.LookupString(4323, 104007, 6, -77702867), HashHelper.LookupString(4324, 104013, 12, -1377479175), ref mdict);
        Add(HashHelper.LookupString(4325, 104025, 6, -321257155), HashHelper.LookupString(4326, 104031, 12, -2064657249), ref mdict);
        Add(HashHelper.LookupString(4327, 104043, 12, -1558515061), HashHelper.LookupString(4328, 104055, 18, -581428281), ref mdict);
        Add(HashHelper.LookupString(4329, 104073, 4, -2041151849), HashHelper.LookupString(4330, 104077, 6, -1626737529), ref mdict);

        Add(HashHelper.LookupString(4331, 104083, 5, -1772994057), HashHelper.LookupString(4200, 102441, 13, -1694978383), ref mdict);
        Add(HashHelper.LookupString(4332, 104088, 3, -1576904975), HashHelper.LookupString(4333, 104091, 5, -2073634017), ref mdict);
        // This value is shared by four keys across the table.
        Add(HashHelper.LookupString(4334, 104096, 5, -920901249), HashHelper.LookupString(4246, 102964, 10, -1496407959), ref mdict);
        Add(HashHelper.LookupString(4335, 104101, 4, -1245101813), HashHelper.LookupString(4336, 104105, 10, -41782761), ref mdict);
        Add(HashHelper.LookupString(4337, 104115, 7, -757608101), HashHelper.LookupString(4338, 104122, 6, -170372487), ref mdict);
        Add(HashHelper.LookupString(4339, 104128, 6, -1994186267), HashHelper.LookupString(4340, 104134, 11, -1074421519), ref mdict);
        Add(HashHelper.LookupString(4341, 104145, 6, -881260671), HashHelper.LookupString(4342, 104151, 10, -626356519), ref mdict);
        Add(HashHelper.LookupString(4343, 104161, 5, -1017405895), HashHelper.LookupString(4344, 104166, 3, -1423496779), ref mdict);
        Add(HashHelper.LookupString(4345, 104169, 5, -1900950271), HashHelper.LookupString(4346, 104174, 6, -2018482455), ref mdict);

        Add(HashHelper.LookupString(4347, 104180, 5, -884645971), HashHelper.LookupString(4348, 104185, 9, -1511428617), ref mdict);
        Add(HashHelper.LookupString(4349, 104194, 5, -1419567495), HashHelper.LookupString(4350, 104199, 11, -2103619635), ref mdict);
        Add(HashHelper.LookupString(4351, 104210, 5, -1801928927), HashHelper.LookupString(4352, 104215, 12, -1274530751), ref mdict);
        Add(HashHelper.LookupString(4353, 104227, 4, -547338837), HashHelper.LookupString(4354, 104231, 10, -1444229843), ref mdict);
        Add(HashHelper.LookupString(4355, 104241, 11, -570166425), HashHelper.LookupString(4356, 104252, 15, -876718687), ref mdict);
        Add(HashHelper.LookupString(4357, 104267, 4, -1533896429), HashHelper.LookupString(4358, 104271, 9, -1037641477), ref mdict);
        Add(HashHelper.LookupString(4359, 104280, 22, -673858829), HashHelper.LookupString(4360, 104302, 37, -1182896487), ref mdict);
        Add(HashHelper.LookupString(4361, 104339, 27, -799415573), HashHelper.LookupString(4362, 104366, 23, -940127485), ref mdict);
        Add(HashHelper.LookupString(4363, 104389, 25, -754163869), HashHelper.LookupString(4364, 104414, 23, -608289969), ref mdict);

        Add(HashHelper.LookupString(4365, 104437, 7, -420040753), HashHelper.LookupString(4366, 104444, 9, -184123095), ref mdict);
        Add(HashHelper.LookupString(4367, 104453, 10, -1857607581), HashHelper.LookupString(4368, 104463, 12, -1152133055), ref mdict);
        Add(HashHelper.LookupString(4369, 104475, 5, -3527843), HashHelper.LookupString(4370, 104480, 10, -1243802799), ref mdict);
        // The same lookup arguments are written again in a later group; the later write is the one
        // that stays.
        Add(HashHelper.LookupString(4371, 104490, 7, -731323793), HashHelper.LookupString(4372, 104497, 11, -1561203287), ref mdict);
        Add(HashHelper.LookupString(4373, 104508, 4, -1450621555), HashHelper.LookupString(4374, 104512, 12, -65638029), ref mdict);
        Add(HashHelper.LookupString(4375, 104524, 8, -1480882377), HashHelper.LookupString(4376, 104532, 14, -1247457533), ref mdict);
        Add(HashHelper.LookupString(4377, 104546, 12, -215222419), HashHelper.LookupString(4289, 103634, 21, -1727526043), ref mdict);
        Add(HashHelper.LookupString(4378, 104558, 5, -99765477), HashHelper.LookupString(4163, 102012, 12, -1181823459), ref mdict);
        Add(HashHelper.LookupString(4379, 104563, 15, -2147480011), HashHelper.LookupString(4380, 104578, 20, -1234255179), ref mdict);

        Add(HashHelper.LookupString(4381, 104598, 7, -1855433843), HashHelper.LookupString(4382, 104605, 6, -1089297639), ref mdict);
        Add(HashHelper.LookupString(4383, 104611, 6, -28324367), HashHelper.LookupString(4384, 104617, 14, -1094779589), ref mdict);
        Add(HashHelper.LookupString(4385, 104631, 7, -331257949), HashHelper.LookupString(4386, 104638, 18, -1127171719), ref mdict);
        Add(HashHelper.LookupString(4387, 104656, 5, -744117911), HashHelper.LookupString(4388, 104661, 9, -771081673), ref mdict);
        Add(HashHelper.LookupString(4389, 104670, 6, -574002383), HashHelper.LookupString(4390, 104676, 12, -155645429), ref mdict);
        Add(HashHelper.LookupString(4391, 104688, 7, -1340326309), HashHelper.LookupString(4392, 104695, 5, -1525704813), ref mdict);
        Add(HashHelper.LookupString(4393, 104700, 7, -1337006369), HashHelper.LookupString(4394, 104707, 12, -1700657001), ref mdict);
        Add(HashHelper.LookupString(4395, 104719, 5, -664080363), HashHelper.LookupString(4396, 104724, 13, -1735071293), ref mdict);
        Add(HashHelper.LookupString(4397, 104737, 6, -702102499), HashHelper.LookupString(4398, 104743, 12, -1282560481), ref mdict);

        Add(HashHelper.LookupString(4399, 104755, 18, -420112779), HashHelper.LookupString(4400, 104773, 13, -1588965847), ref mdict);
        Add(HashHelper.LookupString(4401, 104786, 18, -74149239), HashHelper.LookupString(4402, 104804, 13, -1127366787), ref mdict);
        Add(HashHelper.LookupString(4403, 104817, 22, -765996329), HashHelper.LookupString(4404, 104839, 27, -746587107), ref mdict);
        Add(HashHelper.LookupString(4405, 104866, 9, -687136397), HashHelper.LookupString(4406, 104875, 11, -1875316343), ref mdict);
        Add(HashHelper.LookupString(4407, 104886, 19, -1990189399), HashHelper.LookupString(4408, 104905, 26, -1353513489), ref mdict);
        Add(HashHelper.LookupString(4409, 104931, 13, -1443077465), HashHelper.LookupString(4410, 104944, 14, -983672495), ref mdict);
        Add(HashHelper.LookupString(4411, 104958, 13, -971698533), HashHelper.LookupString(4412, 104971, 19, -2006570553), ref mdict);
        Add(HashHelper.LookupString(4413, 104990, 12, -366345965), HashHelper.LookupString(4414, 105002, 25, -871204335), ref mdict);
        Add(HashHelper.LookupString(4415, 105027, 10, -1399683029), HashHelper.LookupString(4416, 105037, 25, -1696582715), ref mdict);

        Add(HashHelper.LookupString(4417, 105062, 15, -1610906133), HashHelper.LookupString(4418, 105077, 26, -1492009399), ref mdict);
        Add(HashHelper.LookupString(4419, 105103, 12, -1781554187), HashHelper.LookupString(4420, 105115, 25, -2065250309), ref mdict);
        Add(HashHelper.LookupString(4421, 105140, 16, -1547010767), HashHelper.LookupString(4422, 105156, 23, -1111781445), ref mdict);
        Add(HashHelper.LookupString(4423, 105179, 7, -2093975), HashHelper.LookupString(4424, 105186, 25, -995010189), ref mdict);
        Add(HashHelper.LookupString(4425, 105211, 14, -2022095639), HashHelper.LookupString(4426, 105225, 24, -1567378283), ref mdict);
        Add(HashHelper.LookupString(4427, 105249, 9, -899563705), HashHelper.LookupString(4428, 105258, 13, -1538924053), ref mdict);
        Add(HashHelper.LookupString(4429, 105271, 14, -684758613), HashHelper.LookupString(4430, 105285, 24, -452281207), ref mdict);
        Add(HashHelper.LookupString(4431, 105309, 16, -1025625079), HashHelper.LookupString(4432, 105325, 27, -1801610485), ref mdict);
        // This key's lookup arguments are written again later with a different value lookup;
        // because the indexer overwrites, the later value is the one TryTranslate returns.
        Add(HashHelper.LookupString(4433, 105352, 21, -1080056483), HashHelper.LookupString(4434, 105373, 29, -435657839), ref mdict);

        Add(HashHelper.LookupString(4435, 105402, 5, -1189716369), HashHelper.LookupString(4436, 105407, 10, -1056620063), ref mdict);
        Add(HashHelper.LookupString(4437, 105417, 6, -1305623063), HashHelper.LookupString(4438, 105423, 13, -617602323), ref mdict);
        Add(HashHelper.LookupString(4439, 105436, 16, -1396784365), HashHelper.LookupString(4440, 105452, 24, -459980861), ref mdict);
        // Shares its value with the previous entry.
        Add(HashHelper.LookupString(4441, 105476, 18, -226475371), HashHelper.LookupString(4440, 105452, 24, -459980861), ref mdict);
        Add(HashHelper.LookupString(4442, 105494, 15, -2083969519), HashHelper.LookupString(4443, 105509, 24, -2044452075), ref mdict);
        Add(HashHelper.LookupString(4444, 105533, 15, -1233330201), HashHelper.LookupString(4445, 105548, 18, -2106392593), ref mdict);
        Add(HashHelper.LookupString(4446, 105566, 19, -1920379557), HashHelper.LookupString(4447, 105585, 22, -1274612919), ref mdict);
        Add(HashHelper.LookupString(4448, 105607, 17, -634058293), HashHelper.LookupString(4449, 105624, 29, -1359737747), ref mdict);
        Add(HashHelper.LookupString(4450, 105653, 9, -1494703173), HashHelper.LookupString(4451, 105662, 17, -1328079233), ref mdict);

        Add(HashHelper.LookupString(4472, 105972, 10, -340065407), HashHelper.LookupString(4473, 105982, 18, -1266007583), ref mdict);
        Add(HashHelper.LookupString(4474, 106000, 20, -1010418511), HashHelper.LookupString(4475, 106020, 14, -4204309), ref mdict);
        Add(HashHelper.LookupString(4476, 106034, 14, -1765995237), HashHelper.LookupString(4477, 106048, 26, -408032629), ref mdict);
        Add(HashHelper.LookupString(4478, 106074, 13, -697218585), HashHelper.LookupString(4479, 106087, 23, -1663592481), ref mdict);
        Add(HashHelper.LookupString(4480, 106110, 16, -1200164957), HashHelper.LookupString(4481, 106126, 31, -813718609), ref mdict);
        Add(HashHelper.LookupString(4482, 106157, 31, -1553953303), HashHelper.LookupString(4483, 106188, 44, -1124164449), ref mdict);
        Add(HashHelper.LookupString(4484, 106232, 21, -188943647), HashHelper.LookupString(4485, 106253, 31, -326656349), ref mdict);
        Add(HashHelper.LookupString(4486, 106284, 28, -1437124861), HashHelper.LookupString(4487, 106312, 31, -1165393349), ref mdict);
        Add(HashHelper.LookupString(4488, 106343, 10, -1255460125), HashHelper.LookupString(4489, 106353, 14, -341200569), ref mdict);

        Add(HashHelper.LookupString(4490, 106367, 5, -1307561253), HashHelper.LookupString(4491, 106372, 6, -602625703), ref mdict);
        Add(HashHelper.LookupString(4492, 106378, 4, -2038751971), HashHelper.LookupString(4493, 106382, 6, -896256225), ref mdict);
        Add(HashHelper.LookupString(4494, 106388, 6, -1503789371), HashHelper.LookupString(4495, 106394, 6, -228548315), ref mdict);
        Add(HashHelper.LookupString(4496, 106400, 4, -1460962241), HashHelper.LookupString(4497, 106404, 5, -2070726049), ref mdict);
        // This entry and the next are repeated with identical arguments a few groups below.
        Add(HashHelper.LookupString(4498, 106409, 5, -496189681), HashHelper.LookupString(4499, 106414, 11, -1005637669), ref mdict);
        Add(HashHelper.LookupString(4500, 106425, 6, -681893885), HashHelper.LookupString(4501, 106431, 4, -1318215691), ref mdict);
        Add(HashHelper.LookupString(4502, 106435, 4, -211513939), HashHelper.LookupString(4503, 106439, 9, -1520062699), ref mdict);
        Add(HashHelper.LookupString(4504, 106448, 7, -312920191), HashHelper.LookupString(4503, 106439, 9, -1520062699), ref mdict);
        Add(HashHelper.LookupString(4505, 106455, 8, -1778495365), HashHelper.LookupString(4506, 106463, 9, -800067483), ref mdict);

        Add(HashHelper.LookupString(4507, 106472, 8, -1253300117), HashHelper.LookupString(4508, 106480, 11, -433691315), ref mdict);
        Add(HashHelper.LookupString(4509, 106491, 6, -2118198911), HashHelper.LookupString(4510, 106497, 12, -1812811105), ref mdict);
        Add(HashHelper.LookupString(4511, 106509, 8, -2079732051), HashHelper.LookupString(4510, 106497, 12, -1812811105), ref mdict);
        Add(HashHelper.LookupString(4512, 106517, 10, -14205431), HashHelper.LookupString(4513, 106527, 11, -1017215309), ref mdict);
        Add(HashHelper.LookupString(4514, 106538, 7, -594562465), HashHelper.LookupString(4515, 106545, 10, -1662653459), ref mdict);
        Add(HashHelper.LookupString(4516, 106555, 5, -13958821), HashHelper.LookupString(4517, 106560, 10, -973673091), ref mdict);
        Add(HashHelper.LookupString(4518, 106570, 8, -1261589775), HashHelper.LookupString(3925, 100247, 12, -1587470709), ref mdict);
        Add(HashHelper.LookupString(4519, 106578, 9, -1286079931), HashHelper.LookupString(4520, 106587, 11, -1573451801), ref mdict);
        Add(HashHelper.LookupString(4521, 106598, 5, -388823969), HashHelper.LookupString(4522, 106603, 12, -1508341473), ref mdict);

        // Another self-mapped entry. Its key text is also in FormatBlock's exemption list, but
        // when rawText normalizes to this key FormatBlock returns the translation before that list
        // is checked.
        Add(HashHelper.LookupString(4017, 100946, 2, -1167955237), HashHelper.LookupString(4017, 100946, 2, -1167955237), ref mdict);
        Add(HashHelper.LookupString(4523, 106615, 9, -588051435), HashHelper.LookupString(4524, 106624, 11, -678225003), ref mdict);
        // Its key text also appears in FormatBlock's exemption list; when rawText normalizes to
        // this key, FormatBlock returns this value and never reaches the exemption check.
        Add(HashHelper.LookupString(3821, 99367, 3, -689863349), HashHelper.LookupString(4525, 106635, 15, -950688959), ref mdict);
        Add(HashHelper.LookupString(4526, 106650, 6, -1406871169), HashHelper.LookupString(4527, 106656, 10, -1729389819), ref mdict);
        Add(HashHelper.LookupString(4528, 106666, 5, -1821430885), HashHelper.LookupString(4529, 106671, 9, -1561902127), ref mdict);
        Add(HashHelper.LookupString(4530, 106680, 5, -2008408397), HashHelper.LookupString(4529, 106671, 9, -1561902127), ref mdict);
        Add(HashHelper.LookupString(4531, 106685, 8, -1918843717), HashHelper.LookupString(4532, 106693, 11, -1869143645), ref mdict);
        Add(HashHelper.LookupString(4533, 106704, 13, -1145438005), HashHelper.LookupString(4534, 106717, 11, -1797868589), ref mdict);
        Add(HashHelper.LookupString(4535, 106728, 7, -920551977), HashHelper.LookupString(4536, 106735, 12, -857150303), ref mdict);

        // Repeats the lookup arguments of two entries a few groups above; the second write leaves
        // whatever value it stores in place.
        Add(HashHelper.LookupString(4498, 106409, 5, -496189681), HashHelper.LookupString(4499, 106414, 11, -1005637669), ref mdict);
        Add(HashHelper.LookupString(4500, 106425, 6, -681893885), HashHelper.LookupString(4501, 106431, 4, -1318215691), ref mdict);
        Add(HashHelper.LookupString(4537, 106747, 6, -266256749), HashHelper.LookupString(4538, 106753, 12, -236289731), ref mdict);
        Add(HashHelper.LookupString(4539, 106765, 11, -125039123), HashHelper.LookupString(4540, 106776, 18, -482852595), ref mdict);
        Add(HashHelper.LookupString(4541, 106794, 13, -91727439), HashHelper.LookupString(4542, 106807, 19, -689087981), ref mdict);
        Add(HashHelper.LookupString(4543, 106826, 7, -1621547143), HashHelper.LookupString(4544, 106833, 11, -315584753), ref mdict);
        Add(HashHelper.LookupString(4545, 106844, 9, -806904019), HashHelper.LookupString(4546, 106853, 12, -284420415), ref mdict);
        Add(HashHelper.LookupString(4547, 106865, 5, -490235511), HashHelper.LookupString(4548, 106870, 17, -1476365331), ref mdict);
        Add(HashHelper.LookupString(3803, 99263, 13, -1283854485), HashHelper.LookupString(4549, 106887, 11, -74608101), ref mdict);

        Add(HashHelper.LookupString(4550, 106898, 9, -1493336599), HashHelper.LookupString(4451, 105662, 17, -1328079233), ref mdict);
        Add(HashHelper.LookupString(4551, 106907, 14, -98200501), HashHelper.LookupString(4552, 106921, 15, -1833810969), ref mdict);
        Add(HashHelper.LookupString(4553, 106936, 8, -905601749), HashHelper.LookupString(4552, 106921, 15, -1833810969), ref mdict);
        Add(HashHelper.LookupString(4554, 106944, 10, -1460424597), HashHelper.LookupString(4555, 106954, 9, -1246364829), ref mdict);
        Add(HashHelper.LookupString(4556, 106963, 16, -1179103711), HashHelper.LookupString(4557, 106979, 20, -700200741), ref mdict);
        Add(HashHelper.LookupString(4558, 106999, 8, -787384231), HashHelper.LookupString(4559, 107007, 11, -685162785), ref mdict);
        Add(HashHelper.LookupString(4560, 107018, 7, -9119795), HashHelper.LookupString(4561, 107025, 12, -48786925), ref mdict);
        Add(HashHelper.LookupString(4562, 107037, 8, -424086057), HashHelper.LookupString(4563, 107045, 11, -69551771), ref mdict);
        Add(HashHelper.LookupString(4564, 107056, 5, -138426917), HashHelper.LookupString(4565, 107061, 11, -1554161035), ref mdict);

        Add(HashHelper.LookupString(4566, 107072, 21, -1074275661), HashHelper.LookupString(4567, 107093, 33, -605496291), ref mdict);
        Add(HashHelper.LookupString(4568, 107126, 23, -2072140043), HashHelper.LookupString(4569, 107149, 27, -1940222983), ref mdict);
        Add(HashHelper.LookupString(4570, 107176, 21, -210938047), HashHelper.LookupString(4571, 107197, 27, -615617239), ref mdict);
        Add(HashHelper.LookupString(4572, 107224, 32, -18837233), HashHelper.LookupString(4573, 107256, 34, -2048488903), ref mdict);
        Add(HashHelper.LookupString(4574, 107290, 30, -2063156259), HashHelper.LookupString(4575, 107320, 34, -1163962521), ref mdict);
        Add(HashHelper.LookupString(4576, 107354, 21, -588869727), HashHelper.LookupString(4577, 107375, 33, -1394615627), ref mdict);
        // Maps to a value already stored for a key in an earlier group.
        Add(HashHelper.LookupString(4578, 107408, 21, -604203079), HashHelper.LookupString(4227, 102696, 23, -37224365), ref mdict);
        Add(HashHelper.LookupString(4579, 107429, 13, -1133057179), HashHelper.LookupString(4580, 107442, 19, -691291177), ref mdict);
        Add(HashHelper.LookupString(4581, 107461, 13, -1269511947), HashHelper.LookupString(4582, 107474, 18, -719098029), ref mdict);

        Add(HashHelper.LookupString(4583, 107492, 27, -337428433), HashHelper.LookupString(4584, 107519, 21, -57886203), ref mdict);
        Add(HashHelper.LookupString(4585, 107540, 28, -1643514231), HashHelper.LookupString(4586, 107568, 36, -2014307307), ref mdict);
        Add(HashHelper.LookupString(4587, 107604, 16, -489725499), HashHelper.LookupString(4588, 107620, 16, -2029150171), ref mdict);
        Add(HashHelper.LookupString(4589, 107636, 15, -335660511), HashHelper.LookupString(4590, 107651, 19, -1920739813), ref mdict);
        Add(HashHelper.LookupString(4591, 107670, 17, -146595795), HashHelper.LookupString(4592, 107687, 13, -302433319), ref mdict);
        Add(HashHelper.LookupString(4593, 107700, 7, -1738911891), HashHelper.LookupString(4594, 107707, 17, -1012254197), ref mdict);
        Add(HashHelper.LookupString(4595, 107724, 8, -510071637), HashHelper.LookupString(4596, 107732, 14, -1575661671), ref mdict);
        Add(HashHelper.LookupString(4597, 107746, 12, -1084773493), HashHelper.LookupString(4598, 107758, 29, -1347931077), ref mdict);
        Add(HashHelper.LookupString(4599, 107787, 21, -1839223147), HashHelper.LookupString(4600, 107808, 24, -400812421), ref mdict);

        Add(HashHelper.LookupString(4601, 107832, 9, -34520865), HashHelper.LookupString(4602, 107841, 10, -560972883), ref mdict);
        Add(HashHelper.LookupString(4603, 107851, 18, -1966589005), HashHelper.LookupString(4604, 107869, 34, -1552160915), ref mdict);
        Add(HashHelper.LookupString(4605, 107903, 17, -1325655571), HashHelper.LookupString(4606, 107920, 31, -127473667), ref mdict);
        Add(HashHelper.LookupString(4607, 107951, 10, -1689397563), HashHelper.LookupString(4608, 107961, 10, -113606979), ref mdict);
        Add(HashHelper.LookupString(4609, 107971, 10, -1918903543), HashHelper.LookupString(4610, 107981, 11, -357540049), ref mdict);
        Add(HashHelper.LookupString(4611, 107992, 22, -1025348317), HashHelper.LookupString(4612, 108014, 26, -1953812473), ref mdict);
        Add(HashHelper.LookupString(4613, 108040, 15, -1964626475), HashHelper.LookupString(4614, 108055, 18, -466859031), ref mdict);
        Add(HashHelper.LookupString(4615, 108073, 9, -1148991729), HashHelper.LookupString(4616, 108082, 25, -2036279189), ref mdict);
        Add(HashHelper.LookupString(4617, 108107, 11, -2137930099), HashHelper.LookupString(4618, 108118, 26, -2055004781), ref mdict);

        Add(HashHelper.LookupString(4619, 108144, 3, -1017499423), HashHelper.LookupString(4620, 108147, 11, -93251649), ref mdict);
        Add(HashHelper.LookupString(4621, 108158, 9, -1934848765), HashHelper.LookupString(4622, 108167, 24, -1412503787), ref mdict);
        Add(HashHelper.LookupString(4623, 108191, 4, -1601266871), HashHelper.LookupString(4624, 108195, 10, -1057037575), ref mdict);
        Add(HashHelper.LookupString(4625, 108205, 5, -528280671), HashHelper.LookupString(4626, 108210, 11, -145857783), ref mdict);
        Add(HashHelper.LookupString(4627, 108221, 4, -529786737), HashHelper.LookupString(4626, 108210, 11, -145857783), ref mdict);
        Add(HashHelper.LookupString(4628, 108225, 4, -1606547967), HashHelper.LookupString(4629, 108229, 11, -526064849), ref mdict);
        Add(HashHelper.LookupString(4630, 108240, 10, -612131877), HashHelper.LookupString(4631, 108250, 24, -1007495221), ref mdict);
        Add(HashHelper.LookupString(4632, 108274, 12, -1357642823), HashHelper.LookupString(4633, 108286, 12, -1121129299), ref mdict);
        Add(HashHelper.LookupString(4634, 108298, 8, -2124847527), HashHelper.LookupString(4635, 108306, 11, -1779025627), ref mdict);

        Add(HashHelper.LookupString(4636, 108317, 4, -263086009), HashHelper.LookupString(4637, 108321, 10, -747722127), ref mdict);
        Add(HashHelper.LookupString(4638, 108331, 5, -1287289903), HashHelper.LookupString(4639, 108336, 5, -1888416581), ref mdict);
        Add(HashHelper.LookupString(4640, 108341, 5, -1815219047), HashHelper.LookupString(4641, 108346, 5, -1699481385), ref mdict);
        Add(HashHelper.LookupString(4642, 108351, 11, -1734816863), HashHelper.LookupString(4643, 108362, 11, -60863419), ref mdict);
        Add(HashHelper.LookupString(4644, 108373, 6, -1725611775), HashHelper.LookupString(4645, 108379, 6, -1613051495), ref mdict);
        Add(HashHelper.LookupString(4646, 108385, 11, -998716137), HashHelper.LookupString(4647, 108396, 10, -1416702897), ref mdict);
        Add(HashHelper.LookupString(4648, 108406, 11, -1789716987), HashHelper.LookupString(4649, 108417, 12, -1396001671), ref mdict);
        Add(HashHelper.LookupString(4650, 108429, 11, -347501569), HashHelper.LookupString(4651, 108440, 12, -429351671), ref mdict);
        Add(HashHelper.LookupString(4652, 108452, 17, -98998133), HashHelper.LookupString(4653, 108469, 25, -1072268157), ref mdict);

        Add(HashHelper.LookupString(4654, 108494, 4, -2016431981), HashHelper.LookupString(4655, 108498, 10, -1229888591), ref mdict);
        Add(HashHelper.LookupString(4656, 108508, 8, -1723672465), HashHelper.LookupString(4657, 108516, 14, -1737202843), ref mdict);
        Add(HashHelper.LookupString(4658, 108530, 7, -912807387), HashHelper.LookupString(4659, 108537, 10, -296321453), ref mdict);
        Add(HashHelper.LookupString(4660, 108547, 8, -1223423617), HashHelper.LookupString(4661, 108555, 7, -1956274615), ref mdict);
        Add(HashHelper.LookupString(4662, 108562, 3, -36369175), HashHelper.LookupString(4663, 108565, 3, -1418683509), ref mdict);
        Add(HashHelper.LookupString(4664, 108568, 4, -548921791), HashHelper.LookupString(4665, 108572, 4, -1163870179), ref mdict);
        Add(HashHelper.LookupString(4666, 108576, 21, -977189739), HashHelper.LookupString(4667, 108597, 24, -887402121), ref mdict);
        Add(HashHelper.LookupString(4668, 108621, 22, -372000303), HashHelper.LookupString(4669, 108643, 25, -1982183345), ref mdict);
        Add(HashHelper.LookupString(4670, 108668, 28, -1909546309), HashHelper.LookupString(4671, 108696, 22, -891837157), ref mdict);

        Add(HashHelper.LookupString(4672, 108718, 8, -1297531475), HashHelper.LookupString(4673, 108726, 5, -2087916131), ref mdict);
        Add(HashHelper.LookupString(4674, 108731, 3, -1901932145), HashHelper.LookupString(4675, 108734, 3, -1295522131), ref mdict);
        Add(HashHelper.LookupString(4676, 108737, 2, -1586645405), HashHelper.LookupString(4677, 108739, 6, -14554333), ref mdict);
        Add(HashHelper.LookupString(4678, 108745, 3, -1899931715), HashHelper.LookupString(4679, 108748, 6, -620872643), ref mdict);
        Add(HashHelper.LookupString(4680, 108754, 6, -1037447697), HashHelper.LookupString(4681, 108760, 11, -101393037), ref mdict);
        Add(HashHelper.LookupString(4682, 108771, 4, -1091114377), HashHelper.LookupString(4683, 108775, 3, -1153308321), ref mdict);
        Add(HashHelper.LookupString(4684, 108778, 9, -1912761817), HashHelper.LookupString(4685, 108787, 9, -74793749), ref mdict);
        Add(HashHelper.LookupString(4686, 108796, 5, -1842351833), HashHelper.LookupString(4687, 108801, 9, -1456166643), ref mdict);
        Add(HashHelper.LookupString(4688, 108810, 4, -315379197), HashHelper.LookupString(4242, 102890, 12, -1748446173), ref mdict);

        // Repeats the arguments of an entry several groups above.
        Add(HashHelper.LookupString(4371, 104490, 7, -731323793), HashHelper.LookupString(4372, 104497, 11, -1561203287), ref mdict);
        Add(HashHelper.LookupString(4689, 108814, 9, -683745917), HashHelper.LookupString(4690, 108823, 10, -1634595313), ref mdict);
        Add(HashHelper.LookupString(4691, 108833, 9, -1431437071), HashHelper.LookupString(4246, 102964, 10, -1496407959), ref mdict);
        // The fourth key in the table that maps to this value.
        Add(HashHelper.LookupString(4692, 108842, 4, -1483424259), HashHelper.LookupString(4246, 102964, 10, -1496407959), ref mdict);
        Add(HashHelper.LookupString(4693, 108846, 7, -2027519325), HashHelper.LookupString(4694, 108853, 8, -1595684137), ref mdict);
        Add(HashHelper.LookupString(4695, 108861, 5, -894626883), HashHelper.LookupString(4696, 108866, 5, -519979441), ref mdict);
        Add(HashHelper.LookupString(4697, 108871, 6, -815289579), HashHelper.LookupString(4698, 108877, 10, -807091633), ref mdict);
        Add(HashHelper.LookupString(4699, 108887, 10, -1966405675), HashHelper.LookupString(4700, 108897, 15, -645271515), ref mdict);
        Add(HashHelper.LookupString(4701, 108912, 8, -1762161231), HashHelper.LookupString(4702, 108920, 11, -2087220629), ref mdict);

        Add(HashHelper.LookupString(4703, 108931, 7, -1704219989), HashHelper.LookupString(4704, 108938, 11, -1943552151), ref mdict);
        Add(HashHelper.LookupString(4705, 108949, 17, -873005071), HashHelper.LookupString(4706, 108966, 28, -752022001), ref mdict);
        Add(HashHelper.LookupString(4707, 108994, 16, -2139970929), HashHelper.LookupString(4708, 109010, 23, -1379557083), ref mdict);
        Add(HashHelper.LookupString(4709, 109033, 18, -1614290125), HashHelper.LookupString(4710, 109051, 26, -28760949), ref mdict);
        // Repeats the arguments of two entries written much earlier; these later writes determine
        // what the table holds for those keys.
        Add(HashHelper.LookupString(3808, 99302, 11, -263163907), HashHelper.LookupString(4286, 103591, 16, -626392855), ref mdict);
        Add(HashHelper.LookupString(3806, 99285, 8, -1351342949), HashHelper.LookupString(4285, 103581, 10, -1912985841), ref mdict);
        Add(HashHelper.LookupString(3993, 100867, 5, -422690099), HashHelper.LookupString(4711, 109077, 17, -974633559), ref mdict);
        Add(HashHelper.LookupString(4712, 109094, 8, -1405792953), HashHelper.LookupString(4713, 109102, 9, -1707657171), ref mdict);
        Add(HashHelper.LookupString(4714, 109111, 4, -59159635), HashHelper.LookupString(4715, 109115, 13, -1415330469), ref mdict);

        Add(HashHelper.LookupString(4716, 109128, 13, -556843429), HashHelper.LookupString(4717, 109141, 14, -1896592485), ref mdict);
        Add(HashHelper.LookupString(4718, 109155, 9, -1740297447), HashHelper.LookupString(4717, 109141, 14, -1896592485), ref mdict);
        Add(HashHelper.LookupString(4719, 109164, 4, -1638572869), HashHelper.LookupString(4720, 109168, 5, -348802801), ref mdict);
        Add(HashHelper.LookupString(4721, 109173, 9, -733658631), HashHelper.LookupString(4722, 109182, 11, -931858315), ref mdict);
        Add(HashHelper.LookupString(4723, 109193, 8, -1906608981), HashHelper.LookupString(4724, 109201, 9, -419446631), ref mdict);
        Add(HashHelper.LookupString(4725, 109210, 10, -1273002801), HashHelper.LookupString(4726, 109220, 12, -1044996211), ref mdict);
        // Repeats the arguments of an earlier entry, whose value is also shared with one more key.
        Add(HashHelper.LookupString(4288, 103619, 15, -96553435), HashHelper.LookupString(4289, 103634, 21, -1727526043), ref mdict);
        Add(HashHelper.LookupString(4727, 109232, 4, -76571119), HashHelper.LookupString(4728, 109236, 12, -717392997), ref mdict);
        Add(HashHelper.LookupString(4729, 109248, 5, -1965442255), HashHelper.LookupString(4730, 109253, 3, -1545496701), ref mdict);

        Add(HashHelper.LookupString(4731, 109256, 6, -71217949), HashHelper.LookupString(4732, 109262, 11, -694141795), ref mdict);
        Add(HashHelper.LookupString(4733, 109273, 7, -1405703637), HashHelper.LookupString(4734, 109280, 12, -1622355483), ref mdict);
        Add(HashHelper.LookupString(4735, 109292, 4, -730190373), HashHelper.LookupString(4736, 109296, 12, -1016130653), ref mdict);
        Add(HashHelper.LookupString(4737, 109308, 4, -987198741), HashHelper.LookupString(4677, 108739, 6, -14554333), ref mdict);
        Add(HashHelper.LookupString(4738, 109312, 8, -64058235), HashHelper.LookupString(4739, 109320, 13, -873234679), ref mdict);
        Add(HashHelper.LookupString(4740, 109333, 11, -644954561), HashHelper.LookupString(4741, 109344, 12, -651627047), ref mdict);
        Add(HashHelper.LookupString(4742, 109356, 8, -1326495483), HashHelper.LookupString(4743, 109364, 14, -2078313597), ref mdict);
        Add(HashHelper.LookupString(4744, 109378, 7, -746401337), HashHelper.LookupString(4745, 109385, 15, -1103401871), ref mdict);
        Add(HashHelper.LookupString(4746, 109400, 8, -1581943563), HashHelper.LookupString(4747, 109408, 11, -749909111), ref mdict);

        // Maps to a value already stored for a key in an earlier group.
        Add(HashHelper.LookupString(4748, 109419, 16, -1815716191), HashHelper.LookupString(4380, 104578, 20, -1234255179), ref mdict);
        Add(HashHelper.LookupString(4749, 109435, 11, -117633751), HashHelper.LookupString(4750, 109446, 18, -474399795), ref mdict);
        Add(HashHelper.LookupString(4751, 109464, 16, -627100023), HashHelper.LookupString(4752, 109480, 25, -1482764863), ref mdict);
        Add(HashHelper.LookupString(4753, 109505, 13, -1211979547), HashHelper.LookupString(4754, 109518, 25, -568958705), ref mdict);
        Add(HashHelper.LookupString(4755, 109543, 7, -594288787), HashHelper.LookupString(4756, 109550, 13, -267669231), ref mdict);
        Add(HashHelper.LookupString(4757, 109563, 6, -81767183), HashHelper.LookupString(4758, 109569, 12, -1815093351), ref mdict);
        Add(HashHelper.LookupString(4759, 109581, 2, -708806053), HashHelper.LookupString(4760, 109583, 5, -2049896865), ref mdict);
        Add(HashHelper.LookupString(4761, 109588, 3, -477692613), HashHelper.LookupString(4673, 108726, 5, -2087916131), ref mdict);
        // Shares a value with the entry two lines up.
        Add(HashHelper.LookupString(4762, 109591, 7, -228682773), HashHelper.LookupString(4760, 109583, 5, -2049896865), ref mdict);

        Add(HashHelper.LookupString(4763, 109598, 12, -1776204051), HashHelper.LookupString(4764, 109610, 22, -1488306663), ref mdict);
        Add(HashHelper.LookupString(4765, 109632, 17, -1838442449), HashHelper.LookupString(4766, 109649, 26, -2115932733), ref mdict);
        // These three keys are written again in the final group with different value lookups; the
        // later writes replace these, so these values never reach a lookup.
        Add(HashHelper.LookupString(4457, 105786, 13, -1356597963), HashHelper.LookupString(4767, 109675, 32, -512966329), ref mdict);
        Add(HashHelper.LookupString(4459, 105822, 17, -1110580851), HashHelper.LookupString(4768, 109707, 38, -163179273), ref mdict);
        Add(HashHelper.LookupString(4461, 105868, 20, -1360085297), HashHelper.LookupString(4769, 109745, 25, -444594313), ref mdict);
        Add(HashHelper.LookupString(4770, 109770, 20, -502337737), HashHelper.LookupString(4771, 109790, 25, -1852629675), ref mdict);
        Add(HashHelper.LookupString(4772, 109815, 15, -658259519), HashHelper.LookupString(4773, 109830, 22, -1049372913), ref mdict);
        Add(HashHelper.LookupString(4774, 109852, 13, -1406060445), HashHelper.LookupString(4775, 109865, 18, -1469531269), ref mdict);
        Add(HashHelper.LookupString(4776, 109883, 10, -1400216059), HashHelper.LookupString(4777, 109893, 17, -1815623833), ref mdict);

        Add(HashHelper.LookupString(4778, 109910, 13, -2077170965), HashHelper.LookupString(4779, 109923, 21, -248920067), ref mdict);
        Add(HashHelper.LookupString(4780, 109944, 9, -404491059), HashHelper.LookupString(4594, 107707, 17, -1012254197), ref mdict);
        Add(HashHelper.LookupString(4781, 109953, 14, -863254475), HashHelper.LookupString(4782, 109967, 29, -1596493913), ref mdict);
        Add(HashHelper.LookupString(4783, 109996, 10, -1941509171), HashHelper.LookupString(4784, 110006, 17, -933548173), ref mdict);
        Add(HashHelper.LookupString(4785, 110023, 19, -421694185), HashHelper.LookupString(4786, 110042, 23, -1015851159), ref mdict);
        Add(HashHelper.LookupString(4787, 110065, 15, -363746135), HashHelper.LookupString(4788, 110080, 16, -592070769), ref mdict);
        Add(HashHelper.LookupString(4789, 110096, 15, -693536375), HashHelper.LookupString(4790, 110111, 25, -1989642761), ref mdict);
        Add(HashHelper.LookupString(4791, 110136, 10, -306892101), HashHelper.LookupString(4792, 110146, 16, -897145391), ref mdict);
        Add(HashHelper.LookupString(4793, 110162, 15, -177653829), HashHelper.LookupString(4794, 110177, 23, -1662315471), ref mdict);

        Add(HashHelper.LookupString(4452, 105679, 20, -318837265), HashHelper.LookupString(4453, 105699, 18, -1724660405), ref mdict);
        Add(HashHelper.LookupString(4454, 105717, 21, -1384088359), HashHelper.LookupString(4455, 105738, 18, -2084924359), ref mdict);
        // This key already received a value several groups earlier; this write replaces it, so
        // lookups return this value.
        Add(HashHelper.LookupString(4433, 105352, 21, -1080056483), HashHelper.LookupString(4456, 105756, 30, -1368845885), ref mdict);
        // These three writes replace the values stored for the same keys in the group above.
        Add(HashHelper.LookupString(4457, 105786, 13, -1356597963), HashHelper.LookupString(4458, 105799, 23, -522745433), ref mdict);
        Add(HashHelper.LookupString(4459, 105822, 17, -1110580851), HashHelper.LookupString(4460, 105839, 29, -559187379), ref mdict);
        Add(HashHelper.LookupString(4461, 105868, 20, -1360085297), HashHelper.LookupString(4462, 105888, 29, -1699987289), ref mdict);
        Add(HashHelper.LookupString(4463, 105917, 8, -792329829), HashHelper.LookupString(4464, 105925, 10, -1253065643), ref mdict);
        Add(HashHelper.LookupString(4465, 105935, 5, -321816803), HashHelper.LookupString(4466, 105940, 7, -1523190283), ref mdict);
        Add(HashHelper.LookupString(4467, 105947, 6, -1696776845), HashHelper.LookupString(1275, 38696, 5, -623540631), ref mdict);
        Add(HashHelper.LookupString(4468, 105953, 4, -1833196309), HashHelper.LookupString(4469, 105957, 5, -1564156887), ref mdict);
        Add(HashHelper.LookupString(4470, 105962, 6, -431761277), HashHelper.LookupString(4471, 105968, 4, -622508663), ref mdict);

        // Returns the same instance as map; nothing writes to it after this point, so TitleMap's
        // contents stay fixed for the rest of the program.
        return mdict;
    }
}
