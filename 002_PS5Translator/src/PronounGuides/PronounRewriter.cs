/*
 * Rewrites the pronouns and tone of one translated dialogue line to follow a ResolvedPronounRule,
 * using cues detected in the matching source line. RewriteSentence splits any speaker prefix off
 * both texts and may drop a speaker name echoed at the start of the translation. It then builds
 * PronounFlags from the source dialogue and passes the translated body to RewriteBody. RewriteBody
 * applies tone first, then replaces pronoun tokens one by one, then runs several targeted passes,
 * and finally normalizes spacing and sentence casing before the prefix is re-attached. All
 * patterns and word sets come from LexiconCache by index, and literal words come from
 * HashHelper.LookupString. The class keeps no state between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides;

/// <summary>
/// Stateless static helper. Every member below is private except RewriteSentence, IsQuestion and
/// the internal context checks, so RewriteSentence is the entry point for rewriting.
/// </summary>
public static class PronounRewriter
{
    /// <summary>
    /// Each accessor below fetches its pattern or word set from LexiconCache by a fixed index on
    /// every call, and nothing is cached in this class. Changing an index changes which lexicon
    /// entry every caller in this file uses.
    /// </summary>
    private static Regex FirstSingularRegex() => LexiconCache.GetPronounRegex(0);

    private static Regex FirstPluralRegex() => LexiconCache.GetPronounRegex(1);

    private static Regex SecondPersonRegex() => LexiconCache.GetPronounRegex(2);

    private static Regex ThirdMaleRegex() => LexiconCache.GetPronounRegex(3);

    private static Regex ThirdFemaleRegex() => LexiconCache.GetPronounRegex(4);

    private static Regex ProfanityRegex() => LexiconCache.GetPronounRegex(5);

    private static Regex AffirmativeReplyRegex() => LexiconCache.GetPronounRegex(6);

    private static Regex ClauseRegex() => LexiconCache.GetPronounRegex(7);

    private static Regex EllipticalQuestionRegex() => LexiconCache.GetPronounRegex(8);

    private static Regex EllipticalSelfRegex() => LexiconCache.GetPronounRegex(9);

    private static Regex PronounTokenRegex() => LexiconCache.GetPronounRegex(10);

    private static Regex LeadingWordRegex() => LexiconCache.GetPronounRegex(11);

    private static Regex TrailingWordRegex() => LexiconCache.GetPronounRegex(12);

    private static Regex LeadingSelfClauseRegex() => LexiconCache.GetPronounRegex(13);

    private static Regex NoiseRegex() => LexiconCache.GetPronounRegex(14);

    /// <summary>
    /// Word set of predicate lead words. DropLeadingSelfPronoun, RewriteAmbiguousSelf and
    /// HasSelfReference use it to decide whether the word after an ambiguous self pronoun makes
    /// that pronoun the subject.
    /// </summary>
    private static HashSet<string> ViPredicateLeadsAfterAmbiguousSelf => LexiconCache.GetWordSet(33);

    private static Regex ProtectedSpanRegex() => LexiconCache.GetPronounRegex(15);

    private static Regex SelfPrefixRegex() => LexiconCache.GetPronounRegex(16);

    private static Regex SelfFormRegex() => LexiconCache.GetPronounRegex(17);

    private static Regex SuffixRegex() => LexiconCache.GetPronounRegex(18);

    private static Regex ThirdFormRegex() => LexiconCache.GetPronounRegex(19);

    private static Regex SelfWordRegex() => LexiconCache.GetPronounRegex(20);

    private static Regex FillerRegex() => LexiconCache.GetPronounRegex(21);

    private static Regex ProfanityPhraseRegex() => LexiconCache.GetPronounRegex(22);

    private static Regex OtherProfanityRegex() => LexiconCache.GetPronounRegex(23);

    private static Regex WhitespaceRegex() => LexiconCache.GetPronounRegex(24);

    private static Regex PunctuationSpacingRegex() => LexiconCache.GetPronounRegex(25);

    private static Regex AmbiguousPronounRegex() => LexiconCache.GetPronounRegex(26);

    private static Regex EyebrowCueRegex() => LexiconCache.GetPronounRegex(27);

    private static Regex PluralSuffixRegex() => LexiconCache.GetPronounRegex(28);

    private static Regex SelfLowerRegex() => LexiconCache.GetPronounRegex(29);

    private static HashSet<string> ThirdPersonDemonstratives => LexiconCache.GetWordSet(34);

    private static HashSet<string> ExplicitFirstSingularSet => LexiconCache.GetWordSet(35);

    private static HashSet<string> TaNonFirstSingularPrevWords => LexiconCache.GetWordSet(36);

    private static HashSet<string> ConObjectPrevWords => LexiconCache.GetWordSet(37);

    private static HashSet<string> SecondPersonVocativePrevWords => LexiconCache.GetWordSet(38);

    private static HashSet<string> SecondPersonVocativeNextWords => LexiconCache.GetWordSet(39);

    private static HashSet<string> ExplicitSecondSingularSet => LexiconCache.GetWordSet(40);

    private static HashSet<string> FirstPluralSet => LexiconCache.GetWordSet(41);

    private static HashSet<string> ChanMayEyebrowPrevWords => LexiconCache.GetWordSet(63);

    private static HashSet<string> ChanMayEyebrowNextWords => LexiconCache.GetWordSet(64);

    private static HashSet<string> MatMayDirectObjectPrevWords => LexiconCache.GetWordSet(65);

    /// <summary>
    /// Maps a lowercased pronoun token to the words that, when they come right after it, stop that
    /// token from being rewritten or dropped. IsBlockedContext and DropLeadingSelfPronoun read it.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BlockedNextWords => LexiconCache.GetWordSetMap(0);

    /// <summary>
    /// Maps a lowercased pronoun token to the preceding words that stop it from being rewritten.
    /// IsBlockedContext reads it after the next-word check.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BlockedPrevWords => LexiconCache.GetWordSetMap(1);

    /// <summary>
    /// The input comes back unchanged when the translation is blank, when the rule has no rewrite,
    /// or when both switches are off. Otherwise the speaker prefix is set aside, the body is
    /// rewritten, and the rebuilt prefix is put back in front, so the speaker part itself is never
    /// rewritten.
    /// </summary>
    public static string RewriteSentence(
        string sourceText,
        string translatedText,
        ResolvedPronounRule rule,
        bool rewritePronouns = true,
        bool adjustTone = true)
    {
        if (string.IsNullOrWhiteSpace(translatedText) || !rule.HasAnyRewrite)
        {
            return translatedText;
        }

        if (!rewritePronouns && !adjustTone)
        {
            return translatedText;
        }

        string source = sourceText;
        // Flags are detected from the source dialogue alone, so that words in a source speaker tag
        // or name cannot set them.
        if (SpeakerParser.TryParseSpeakerDialogue(sourceText, out _, out _, out string sourceDialogue))
        {
            source = sourceDialogue;
        }

        string prefix = string.Empty;
        string speaker = string.Empty;
        string body = translatedText;
        if (SpeakerParser.TryParseSpeakerDialogue(translatedText, out string tag, out string speakerName, out string dialogue))
        {
            // The prefix is rebuilt from the parsed tag and speaker name using fixed separator
            // strings rather than sliced from the input. It has one form when there is no tag and
            // another when there is one.
            prefix = string.IsNullOrEmpty(tag)
                ? speakerName + HashHelper.LookupString(553, 13129, 2, -2058544921)
                : tag + HashHelper.LookupString(495, 10991, 1, -706265577) + speakerName + HashHelper.LookupString(553, 13129, 2, -2058544921);
            speaker = speakerName;
            body = dialogue;
        }

        // Echo stripping needs a speaker name, so it runs only when the translation itself had a
        // speaker prefix.
        if (!string.IsNullOrEmpty(speaker))
        {
            body = StripSpeakerEcho(body, speaker, source);
        }

        // The flags describe the source, not the translation. The rewrite decisions below depend
        // on what the original line contained.
        PronounFlags flags = BuildFlags(source);
        string rewritten = RewriteBody(body, flags, rule, rewritePronouns, adjustTone);
        return prefix + rewritten;
    }

    /// <summary>
    /// Removes a speaker name repeated at the start of the body, plus its separator, when the
    /// source dialogue does not mention that name. For example, with speaker "Guard" and body
    /// "Guard, come here." the result is "Come here." Any failed check returns the text untouched,
    /// including its original leading whitespace.
    /// </summary>
    private static string StripSpeakerEcho(string text, string speaker, string source)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(speaker))
        {
            return text;
        }

        // If the source itself contains the name, a name in the translation is treated as real
        // content and kept.
        if (!string.IsNullOrWhiteSpace(source) && source.Contains(speaker, StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        ReadOnlySpan<char> span = text.AsSpan().TrimStart();
        // This guarantees that indices speaker.Length and speaker.Length + 1 exist: the name, a
        // separator, and at least one more character.
        if (span.Length <= speaker.Length + 2)
        {
            return text;
        }

        if (!span.StartsWith(speaker.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        char punctuation = span[speaker.Length];
        // Only '!', ',' or '.' directly after the name count as a separator. A name followed by a
        // letter or a space is part of the sentence.
        bool isSeparator = punctuation == '!' || punctuation == ',' || punctuation == '.';
        if (!isSeparator)
        {
            return text;
        }

        int index = speaker.Length + 1;
        // A second '.' after the name means an ellipsis, and such text is left alone.
        if (punctuation == '.' && index < span.Length && span[index] == '.')
        {
            return text;
        }

        // The separator must be followed by whitespace, so "Guard,come" is not stripped.
        if (index >= span.Length || !char.IsWhiteSpace(span[index]))
        {
            return text;
        }

        while (index < span.Length && char.IsWhiteSpace(span[index]))
        {
            index++;
        }

        if (index >= span.Length)
        {
            return text;
        }

        string rest = span.Slice(index).ToString();
        // span[0] is the first letter of the name. The remainder is capitalized only when the name
        // was capitalized, so a sentence start stays a sentence start.
        if (char.IsUpper(span[0]) && char.IsLower(rest[0]))
        {
            rest = $"{char.ToUpper(rest[0])}{rest.Substring(1)}";
        }

        return rest;
    }

    /// <summary>
    /// Removes NoiseRegex matches, then tries to drop a self pronoun that opens the text, using
    /// LeadingSelfClauseRegex's named groups for an optional prefix, the self word and the rest.
    /// Returns prefix plus rest, or rest with its first letter uppercased. Any blocking context
    /// returns the noise-cleaned text with the pronoun kept.
    /// </summary>
    private static string DropLeadingSelfPronoun(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // Noise is removed even when no pronoun is dropped, because every later return uses
        // cleaned rather than text.
        string cleaned = NoiseRegex().Replace(text, string.Empty);
        Match match = LeadingSelfClauseRegex().Match(cleaned);
        if (!match.Success)
        {
            return cleaned;
        }

        string prefix = match.Groups[HashHelper.LookupString(2652, 71451, 6, -1488443423)].Success
            ? match.Groups[HashHelper.LookupString(2652, 71451, 6, -1488443423)].Value
            : string.Empty;
        string self = match.Groups[HashHelper.LookupString(1114, 35326, 4, -1342435707)].Value.ToLowerInvariant();
        string rest = match.Groups[HashHelper.LookupString(76, 1914, 4, -463708339)].Value.TrimStart();
        // Nothing follows the self word. Dropping it would leave only the prefix, so it is kept.
        if (rest.Length == 0)
        {
            return cleaned;
        }

        // The next word is lowercased before it is looked up in BlockedNextWords and the predicate
        // set.
        string nextWord = LeadingWordRegex().Match(rest).Value.ToLowerInvariant();
        if (BlockedNextWords.TryGetValue(self, out HashSet<string> blocked) && blocked.Contains(nextWord))
        {
            return cleaned;
        }

        // For these two self words, the drop happens only when the next word is a known predicate
        // lead.
        bool isAmbiguousSelf = self == HashHelper.LookupString(2653, 71457, 3, -1286208609)
            || self == HashHelper.LookupString(2654, 71460, 5, -676518345);
        if (isAmbiguousSelf && !ViPredicateLeadsAfterAmbiguousSelf.Contains(nextWord))
        {
            return cleaned;
        }

        // One particular self word is kept before any of three particular next words.
        if (self == HashHelper.LookupString(2655, 71465, 2, -1491194597)
            && (nextWord == HashHelper.LookupString(2656, 71467, 4, -1633737513)
                || nextWord == HashHelper.LookupString(2657, 71471, 5, -1375174935)
                || nextWord == HashHelper.LookupString(2095, 54468, 4, -820688389)))
        {
            return cleaned;
        }

        // With a prefix, the rest is appended as is and not re-capitalized, because the prefix
        // already opens the line.
        if (!string.IsNullOrEmpty(prefix))
        {
            return prefix + rest;
        }

        char first = rest[0];
        // A first character that is not lowercase (already uppercase, a digit or punctuation) is
        // returned unchanged.
        if (!char.IsLower(first))
        {
            return rest;
        }

        return $"{char.ToUpper(first, CultureInfo.InvariantCulture)}{rest.Substring(1)}";
    }

    /// <summary>
    /// True when the pattern at lexicon index 5 matches anywhere in non-blank text.
    /// </summary>
    internal static bool IsPronounWord(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && ProfanityRegex().IsMatch(text);
    }

    /// <summary>
    /// True only when the trimmed text ends with '?', contains no first-person singular or plural
    /// match, and matches EllipticalQuestionRegex. BuildFlags treats such a line as second person.
    /// </summary>
    public static bool IsQuestion(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string trimmed = text.Trim();
        if (!trimmed.EndsWith('?'))
        {
            return false;
        }

        if (FirstSingularRegex().IsMatch(trimmed) || FirstPluralRegex().IsMatch(trimmed))
        {
            return false;
        }

        return EllipticalQuestionRegex().IsMatch(trimmed);
    }

    /// <summary>
    /// Decides whether the plural-form clause pass in RewriteBody runs. Intimate tone is always
    /// false. Otherwise it is false for any self among eleven fixed words, true for any self among
    /// three others, and else true only when the other party is one of six fixed words. Values are
    /// trimmed and lowercased first, and a null Self or Other matches nothing and falls through.
    /// </summary>
    internal static bool IsPluralFormContext(ResolvedPronounRule rule)
    {
        if (rule.Tone == PronounTone.Intimate)
        {
            return false;
        }

        string self = rule.Self?.Trim().ToLowerInvariant();
        string other = rule.Other?.Trim().ToLowerInvariant();

        bool isSingularSelf = self == HashHelper.LookupString(2658, 71476, 3, -1467538747)
            || self == HashHelper.LookupString(2659, 71479, 4, -109312813)
            || self == HashHelper.LookupString(2660, 71483, 4, -630475225)
            || self == HashHelper.LookupString(2661, 71487, 4, -445413483)
            || self == HashHelper.LookupString(2662, 71491, 3, -1561010807)
            || self == HashHelper.LookupString(2663, 71494, 4, -868079243)
            || self == HashHelper.LookupString(2664, 71498, 3, -1094601143)
            || self == HashHelper.LookupString(2665, 71501, 3, -1322882709)
            || self == HashHelper.LookupString(2655, 71465, 2, -1491194597)
            || self == HashHelper.LookupString(2666, 71504, 6, -2126222309)
            || self == HashHelper.LookupString(2667, 71510, 9, -437329315);
        if (isSingularSelf)
        {
            return false;
        }

        if (self == HashHelper.LookupString(2653, 71457, 3, -1286208609)
            || self == HashHelper.LookupString(2668, 71519, 5, -1516301019)
            || self == HashHelper.LookupString(2669, 71524, 6, -1413571689))
        {
            return true;
        }

        return other == HashHelper.LookupString(2658, 71476, 3, -1467538747)
            || other == HashHelper.LookupString(2663, 71494, 4, -868079243)
            || other == HashHelper.LookupString(2666, 71504, 6, -2126222309)
            || other == HashHelper.LookupString(2667, 71510, 9, -437329315)
            || other == HashHelper.LookupString(2670, 71530, 5, -658869409)
            || other == HashHelper.LookupString(2671, 71535, 9, -338903703);
    }

    /// <summary>
    /// Gates the formal suffix pass in RewriteBody. Intimate tone is false, and any self among four
    /// fixed words is false. Otherwise it is true only when self is among ten fixed words and other
    /// is among three. The non-short-circuit '&amp;' is harmless here because both sides are plain
    /// booleans.
    /// </summary>
    internal static bool IsFormalContext(ResolvedPronounRule rule)
    {
        if (rule.Tone == PronounTone.Intimate)
        {
            return false;
        }

        string self = rule.Self?.Trim().ToLowerInvariant();
        string other = rule.Other?.Trim().ToLowerInvariant();

        if (self == HashHelper.LookupString(2653, 71457, 3, -1286208609)
            || self == HashHelper.LookupString(2668, 71519, 5, -1516301019)
            || self == HashHelper.LookupString(2669, 71524, 6, -1413571689)
            || self == HashHelper.LookupString(2672, 71544, 10, -2027009209))
        {
            return false;
        }

        bool isSelfMatch = self == HashHelper.LookupString(2658, 71476, 3, -1467538747)
            || self == HashHelper.LookupString(2659, 71479, 4, -109312813)
            || self == HashHelper.LookupString(2660, 71483, 4, -630475225)
            || self == HashHelper.LookupString(2661, 71487, 4, -445413483)
            || self == HashHelper.LookupString(2663, 71494, 4, -868079243)
            || self == HashHelper.LookupString(2664, 71498, 3, -1094601143)
            || self == HashHelper.LookupString(2665, 71501, 3, -1322882709)
            || self == HashHelper.LookupString(2655, 71465, 2, -1491194597)
            || self == HashHelper.LookupString(2666, 71504, 6, -2126222309)
            || self == HashHelper.LookupString(2667, 71510, 9, -437329315);
        bool isOtherMatch = other == HashHelper.LookupString(2653, 71457, 3, -1286208609)
            || other == HashHelper.LookupString(2668, 71519, 5, -1516301019)
            || other == HashHelper.LookupString(2672, 71544, 10, -2027009209);
        return isSelfMatch & isOtherMatch;
    }

    /// <summary>
    /// A blank source gives default flags, all false. Each flag is an independent whole-text regex
    /// test, and the argument order must match the PronounFlags constructor exactly.
    /// </summary>
    private static PronounFlags BuildFlags(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return default;
        }

        bool isEllipticalQuestion = IsQuestion(text);
        // An elliptical question also sets the second-person flag, so a question with no explicit
        // "you" still lets second-person rewrites happen.
        return new PronounFlags(
            FirstSingularRegex().IsMatch(text),
            FirstPluralRegex().IsMatch(text),
            SecondPersonRegex().IsMatch(text) | isEllipticalQuestion,
            ThirdMaleRegex().IsMatch(text),
            ThirdFemaleRegex().IsMatch(text),
            ProfanityRegex().IsMatch(text),
            isEllipticalQuestion,
            AffirmativeReplyRegex().IsMatch(text),
            EyebrowCueRegex().IsMatch(text),
            MentionsFatherOrPriest(text));
    }

    /// <summary>
    /// Case-insensitive whole-word test against nine fixed words. When it is true, RewriteBody
    /// skips RewriteAmbiguousSelf.
    /// </summary>
    private static bool MentionsFatherOrPriest(string text)
    {
        return ContainsWholeWord(text, HashHelper.LookupString(2678, 71588, 5, -2057604549))
            || ContainsWholeWord(text, HashHelper.LookupString(234, 4972, 4, -1270852323))
            || ContainsWholeWord(text, HashHelper.LookupString(235, 4976, 6, -677333593))
            || ContainsWholeWord(text, HashHelper.LookupString(233, 4969, 3, -1191057207))
            || ContainsWholeWord(text, HashHelper.LookupString(2676, 71576, 6, -584056871))
            || ContainsWholeWord(text, HashHelper.LookupString(2677, 71582, 6, -87028457))
            || ContainsWholeWord(text, HashHelper.LookupString(2674, 71563, 6, -1675268705))
            || ContainsWholeWord(text, HashHelper.LookupString(2675, 71569, 7, -2055307799))
            || ContainsWholeWord(text, HashHelper.LookupString(2673, 71554, 9, -496198537));
    }

    /// <summary>
    /// Checks every occurrence, moving forward one character at a time so that overlapping hits are
    /// seen. A hit counts only when it has a non-letter or a text edge on both sides, and digits
    /// count as boundaries. For example, "ab" in "cab ab" fails at index 1 (after 'c') and succeeds
    /// at index 4.
    /// </summary>
    private static bool ContainsWholeWord(string text, string word)
    {
        int index = 0;
        while ((index = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            bool startsClean = index == 0 || !char.IsLetter(text[index - 1]);
            int end = index + word.Length;
            bool endsClean = end >= text.Length || !char.IsLetter(text[end]);
            if (startsClean & endsClean)
            {
                return true;
            }

            index++;
        }

        return false;
    }

    /// <summary>
    /// Runs the rewrite pipeline in this order: tone, per-token pronoun replacement, an optional
    /// early exit that drops the leading self pronoun, the ambiguous-self pass, the
    /// elliptical-question swap, and then either the plural-clause pass or the formal-suffix pass.
    /// Casing is normalized last, based on how the unrewritten body started.
    /// </summary>
    private static string RewriteBody(
        string text,
        PronounFlags flags,
        ResolvedPronounRule rule,
        bool rewritePronouns,
        bool adjustTone)
    {
        // Tone runs before pronoun work, so every later check sees the toned text.
        string result = adjustTone ? ApplyTone(text, flags, rule.Tone) : text;
        if (!rewritePronouns)
        {
            return result;
        }

        // Records whether rule.Self already appears as a whole token. One particular token is then
        // kept instead of rewritten.
        bool isSelfFollowed = !string.IsNullOrWhiteSpace(rule.Self) && ContainsWholeToken(result, rule.Self);
        List<(int Start, int End)> protectedSpans = FindProtectedSpans(result);
        // keepSelfForm and preferOther are computed once on the toned text and shared by every
        // match in the replacement below.
        bool keepSelfForm = HasSelfReference(result, protectedSpans, rule.Self, flags);
        bool preferOther = ShouldPreferOther(result, protectedSpans, flags, rule, keepSelfForm);

        // Inside this callback result still holds the text being scanned, because the assignment
        // happens only after Replace returns. That is why match indices line up for PreviousWord
        // and NextWord.
        result = PronounTokenRegex().Replace(result, match =>
        {
            string value = match.Value;
            string token = value.ToLowerInvariant();
            if (IsInsideSpans(match.Index, match.Length, protectedSpans))
            {
                return value;
            }

            // One particular token is kept when the source has a first-person plural, when the
            // self form is already present, or when a particular word appears within the three
            // words before it.
            if (token == HashHelper.LookupString(2654, 71460, 5, -676518345)
                && (flags.HasFirstPlural | isSelfFollowed
                    || HasPrecedingWord(result, match.Index, HashHelper.LookupString(2703, 71764, 4, -1409353133), 3)))
            {
                return value;
            }

            string previous = PreviousWord(result, match.Index);
            // The word before the previous word is computed only for the single token that
            // IsBlockedContext checks it for.
            string beforePrevious = token == HashHelper.LookupString(2685, 71646, 4, -539076257)
                ? WordBeforePrevious(result, match.Index)
                : string.Empty;
            string next = NextWord(result, match.Index + match.Length);
            if (IsBlockedContext(token, previous, beforePrevious, next, flags))
            {
                return value;
            }

            string replacement = ResolveReplacement(token, flags, rule, keepSelfForm, preferOther, previous, next);
            // A null or empty result, or one equal to the token ignoring case, means no change, so
            // the original text and casing are kept.
            if (string.IsNullOrEmpty(replacement) || string.Equals(token, replacement, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            return MatchCase(value, replacement);
        });

        // For one particular rule.Source value, a first-person source with no second person takes
        // the drop-leading-pronoun path. The method then returns early and skips every later pass.
        if (string.Equals(rule.Source, HashHelper.LookupString(1438, 40935, 20, -810704151), StringComparison.Ordinal)
            && flags.HasFirstSingular
            && !flags.HasSecondPerson)
        {
            result = DropLeadingSelfPronoun(result);
            return NormalizeCasing(result, StartsLowercase(text));
        }

        // Runs only when the source has a first-person singular without the nouns from
        // MentionsFatherOrPriest, when rule.Self is a particular word, and when rule.Other is not
        // a particular other word. Spans are found again because the rewrite may shift offsets.
        if (flags.HasFirstSingular
            && !flags.HasFatherOrPriestNoun
            && string.Equals(rule.Self, HashHelper.LookupString(2655, 71465, 2, -1491194597), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(rule.Other, HashHelper.LookupString(2658, 71476, 3, -1467538747), StringComparison.OrdinalIgnoreCase))
        {
            result = RewriteAmbiguousSelf(result);
            protectedSpans = FindProtectedSpans(result);
        }

        // Only the first EllipticalSelfRegex match is considered. Its named self group is replaced
        // with rule.Other when it equals rule.Self, lies outside protected spans, and Self and
        // Other differ.
        if (flags.IsEllipticalSecondQuestion && !string.IsNullOrWhiteSpace(rule.Self))
        {
            Match ellipticalMatch = EllipticalSelfRegex().Match(result);
            string selfGroupName = HashHelper.LookupString(1114, 35326, 4, -1342435707);
            if (ellipticalMatch.Success
                && string.Equals(ellipticalMatch.Groups[selfGroupName].Value, rule.Self, StringComparison.OrdinalIgnoreCase)
                && !IsInsideSpans(ellipticalMatch.Groups[selfGroupName].Index, ellipticalMatch.Groups[selfGroupName].Length, protectedSpans)
                && !string.IsNullOrWhiteSpace(rule.Other)
                && !string.Equals(rule.Self, rule.Other, StringComparison.OrdinalIgnoreCase))
            {
                Group selfGroup = ellipticalMatch.Groups[selfGroupName];
                string replacement = MatchCase(selfGroup.Value, rule.Other);
                // The splice rebuilds the string around the group's own index and length, so text
                // outside that group is unchanged.
                result = string.Concat(
                    result.AsSpan(0, selfGroup.Index),
                    replacement.AsSpan(),
                    result.AsSpan(selfGroup.Index + selfGroup.Length));
            }
        }

        // The plural-clause pass and the formal-suffix pass exclude each other, and neither runs
        // when the source has the profanity flag.
        if (!flags.HasProfanity && IsPluralFormContext(rule))
        {
            List<(int Start, int End)> clauseSpans = FindProtectedSpans(result);
            result = ClauseRegex().Replace(result, match =>
            {
                // In each ClauseRegex match, a named group is checked. Either of two target words
                // becomes a fixed third word, with case matched, unless the source had an
                // affirmative reply.
                Group group = match.Groups[HashHelper.LookupString(2724, 71870, 8, -544093597)];
                if (IsInsideSpans(group.Index, group.Length, clauseSpans))
                {
                    return match.Value;
                }

                string word = group.Value.ToLowerInvariant();
                bool isTarget = word == HashHelper.LookupString(2725, 71878, 4, -1988284303)
                    || word == HashHelper.LookupString(2727, 71887, 4, -133968087);
                if (isTarget && !flags.HasAffirmativeReply)
                {
                    return MatchCase(group.Value, HashHelper.LookupString(2726, 71882, 5, -2136466427));
                }

                return match.Value;
            });
        }
        else if (!flags.HasProfanity && flags.HasAffirmativeReply && IsFormalContext(rule))
        {
            // The suffix replacement is the longer fixed form when self is one of three words or
            // the tone is Formal, and the shorter fixed form otherwise.
            string self = rule.Self?.Trim().ToLowerInvariant();
            bool isFormalSelf = self == HashHelper.LookupString(2667, 71510, 9, -437329315)
                || self == HashHelper.LookupString(2655, 71465, 2, -1491194597)
                || self == HashHelper.LookupString(2666, 71504, 6, -2126222309);
            string suffixReplacement = isFormalSelf || rule.Tone == PronounTone.Formal
                ? HashHelper.LookupString(2680, 71596, 6, -1908636611)
                : HashHelper.LookupString(2679, 71593, 3, -819647285);
            List<(int Start, int End)> suffixSpans = FindProtectedSpans(result);
            result = PluralSuffixRegex().Replace(result, match =>
            {
                Group group = match.Groups[HashHelper.LookupString(2724, 71870, 8, -544093597)];
                if (IsInsideSpans(group.Index, group.Length, suffixSpans))
                {
                    return match.Value;
                }

                // result here is still the text before this pass. A suffix followed by one
                // particular word is kept.
                if (string.Equals(
                        NextWord(result, group.Index + group.Length),
                        HashHelper.LookupString(2728, 71891, 4, -1805338701),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return match.Value;
                }

                return MatchCase(group.Value, suffixReplacement);
            });
        }

        // StartsLowercase uses the original body, so a line that began lowercase keeps a lowercase
        // first letter.
        return NormalizeCasing(result, StartsLowercase(text));
    }

    /// <summary>
    /// Replaces one particular word, as the named group of AmbiguousPronounRegex, with another
    /// fixed word where context suggests it refers to the speaker. The whole pass is skipped when
    /// the word does not occur at all, even as a substring. Neighbor words are compared exactly as
    /// they appear in the text, without lowercasing.
    /// </summary>
    private static string RewriteAmbiguousSelf(string text)
    {
        if (string.IsNullOrWhiteSpace(text)
            || text.IndexOf(HashHelper.LookupString(2658, 71476, 3, -1467538747), StringComparison.OrdinalIgnoreCase) < 0)
        {
            return text;
        }

        List<(int Start, int End)> spans = FindProtectedSpans(text);
        return AmbiguousPronounRegex().Replace(text, match =>
        {
            Group group = match.Groups[HashHelper.LookupString(2705, 71775, 3, -1058638045)];
            if (!group.Success
                || !string.Equals(group.Value, HashHelper.LookupString(2658, 71476, 3, -1467538747), StringComparison.OrdinalIgnoreCase))
            {
                return match.Value;
            }

            if (IsInsideSpans(group.Index, group.Length, spans))
            {
                return match.Value;
            }

            string previous = PreviousWord(text, group.Index);
            string next = NextWord(text, group.Index + group.Length);
            // A vocative context means the word addresses the listener, so it is kept.
            if (IsSecondPersonVocative(previous, next))
            {
                return match.Value;
            }

            if (!string.IsNullOrEmpty(next) && ThirdPersonDemonstratives.Contains(next))
            {
                return match.Value;
            }

            // Kept after any of eighteen fixed preceding words.
            bool blockedByPrevious = previous == HashHelper.LookupString(2743, 71966, 3, -1430327409)
                || previous == HashHelper.LookupString(2659, 71479, 4, -109312813)
                || previous == HashHelper.LookupString(2744, 71969, 4, -92550491)
                || previous == HashHelper.LookupString(2745, 71973, 4, -4475945)
                || previous == HashHelper.LookupString(2733, 71911, 4, -884426923)
                || previous == HashHelper.LookupString(2735, 71919, 5, -493330765)
                || previous == HashHelper.LookupString(2746, 71977, 6, -1439949571)
                || previous == HashHelper.LookupString(2713, 71806, 5, -1929631933)
                || previous == HashHelper.LookupString(2712, 71802, 4, -1243506135)
                || previous == HashHelper.LookupString(2747, 71983, 5, -1553739231)
                || previous == HashHelper.LookupString(2748, 71988, 4, -10533665)
                || previous == HashHelper.LookupString(2749, 71992, 8, -445491481)
                || previous == HashHelper.LookupString(2750, 72000, 6, -1805468255)
                || previous == HashHelper.LookupString(2715, 71815, 7, -1617671081)
                || previous == HashHelper.LookupString(2751, 72006, 7, -100896685)
                || previous == HashHelper.LookupString(2710, 71795, 4, -1346573073)
                || previous == HashHelper.LookupString(2752, 72013, 4, -682558407)
                || previous == HashHelper.LookupString(2721, 71854, 6, -68328887);
            if (blockedByPrevious)
            {
                return match.Value;
            }

            // Kept before any of twenty fixed following words.
            bool blockedByNext = next == HashHelper.LookupString(2663, 71494, 4, -868079243)
                || next == HashHelper.LookupString(2729, 71895, 5, -1329065729)
                || next == HashHelper.LookupString(2730, 71900, 4, -819114055)
                || next == HashHelper.LookupString(2731, 71904, 4, -871143729)
                || next == HashHelper.LookupString(2732, 71908, 3, -537750499)
                || next == HashHelper.LookupString(2653, 71457, 3, -1286208609)
                || next == HashHelper.LookupString(2659, 71479, 4, -109312813)
                || next == HashHelper.LookupString(2660, 71483, 4, -630475225)
                || next == HashHelper.LookupString(2733, 71911, 4, -884426923)
                || next == HashHelper.LookupString(2661, 71487, 4, -445413483)
                || next == HashHelper.LookupString(2734, 71915, 4, -219322001)
                || next == HashHelper.LookupString(2735, 71919, 5, -493330765)
                || next == HashHelper.LookupString(2736, 71924, 5, -283578635)
                || next == HashHelper.LookupString(2737, 71929, 6, -1602618691)
                || next == HashHelper.LookupString(2654, 71460, 5, -676518345)
                || next == HashHelper.LookupString(2738, 71935, 6, -797173899)
                || next == HashHelper.LookupString(2739, 71941, 4, -534927961)
                || next == HashHelper.LookupString(2740, 71945, 8, -1899029653)
                || next == HashHelper.LookupString(2741, 71953, 5, -1965478719)
                || next == HashHelper.LookupString(2742, 71958, 8, -547459501);
            if (blockedByNext)
            {
                return match.Value;
            }

            // After the lists have ruled out the other cases, the swap needs positive evidence: an
            // object-marking word before it or a predicate lead after it.
            bool isObject = !string.IsNullOrEmpty(previous) && ConObjectPrevWords.Contains(previous);
            bool hasPredicate = !string.IsNullOrEmpty(next) && ViPredicateLeadsAfterAmbiguousSelf.Contains(next);
            if (!isObject && !hasPredicate)
            {
                return match.Value;
            }

            return MatchCase(group.Value, HashHelper.LookupString(2655, 71465, 2, -1491194597));
        });
    }

    /// <summary>
    /// Returns the replacement for one pronoun token, or null to keep it. Rules are tried in a
    /// fixed order and the first one that applies decides: first-plural tokens; the three polite
    /// second-person tokens; explicit first singular; explicit second singular; third-person terms
    /// the source also uses; the preferOther swap; tokens already equal to Self or Other; then the
    /// generic second-person and first-person fallbacks.
    /// </summary>
    private static string ResolveReplacement(
        string token,
        PronounFlags flags,
        ResolvedPronounRule rule,
        bool keepSelfForm,
        bool preferOther,
        string previous,
        string next)
    {
        if (FirstPluralSet.Contains(token))
        {
            return ResolveFirstPlural(token, flags, rule);
        }

        bool isPoliteSecond = token == HashHelper.LookupString(2681, 71602, 10, -1434365293)
            || token == HashHelper.LookupString(2682, 71612, 10, -724959189)
            || token == HashHelper.LookupString(2683, 71622, 11, -289361181);
        // Polite second-person tokens become one fixed formal form, but only for a second-person
        // source under Formal tone.
        if (isPoliteSecond)
        {
            if (!flags.HasSecondPerson)
            {
                return null;
            }

            if (rule.Tone != PronounTone.Formal)
            {
                return null;
            }

            return HashHelper.LookupString(2684, 71633, 13, -1590251797);
        }

        // Explicit first-singular tokens become rule.Self. One particular token also needs the
        // first-singular flag, because it can have another role.
        if (ExplicitFirstSingularSet.Contains(token))
        {
            if (string.IsNullOrWhiteSpace(rule.Self))
            {
                return null;
            }

            if (token == HashHelper.LookupString(2654, 71460, 5, -676518345) && !flags.HasFirstSingular)
            {
                return null;
            }

            return rule.Self;
        }

        // Explicit second-singular tokens become rule.Other when it is set. Without Other, Formal
        // tone turns three of them into a fixed formal word.
        if (ExplicitSecondSingularSet.Contains(token))
        {
            if (!flags.HasSecondPerson)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(rule.Other))
            {
                return rule.Other;
            }

            if (rule.Tone == PronounTone.Formal
                && (token == HashHelper.LookupString(2685, 71646, 4, -539076257)
                    || token == HashHelper.LookupString(2686, 71650, 2, -1278102435)
                    || token == HashHelper.LookupString(2687, 71652, 7, -571369293)))
            {
                return HashHelper.LookupString(2688, 71659, 5, -77059831);
            }

            return null;
        }

        bool isMaleTerm = token == HashHelper.LookupString(2689, 71664, 3, -803665455)
            || token == HashHelper.LookupString(2659, 71479, 4, -109312813);
        bool isFemaleTerm = token == HashHelper.LookupString(2665, 71501, 3, -1322882709)
            || token == HashHelper.LookupString(2690, 71667, 5, -566012525)
            || token == HashHelper.LookupString(2664, 71498, 3, -1094601143);
        // A third-person term is kept when the source has the matching gender cue, because then
        // the term likely refers to a third party.
        if (isMaleTerm && flags.HasThirdMale)
        {
            return null;
        }

        if (isFemaleTerm && flags.HasThirdFemale)
        {
            return null;
        }

        // The swap handles exactly two tokens, called A and B here in the order they appear in the
        // condition. When Other is one of four fixed words, A becomes Self unless it is vocative
        // and B becomes Other. When Other is one of two male words, B becomes Self unless it is
        // vocative and A becomes Other.
        bool isSwappable = preferOther
            && (token == HashHelper.LookupString(2689, 71664, 3, -803665455)
                || token == HashHelper.LookupString(2691, 71672, 2, -890748111));
        if (isSwappable && !string.IsNullOrWhiteSpace(rule.Other))
        {
            string other = rule.Other.Trim().ToLowerInvariant();
            bool otherIsFemaleOrYounger = other == HashHelper.LookupString(2665, 71501, 3, -1322882709)
                || other == HashHelper.LookupString(2690, 71667, 5, -566012525)
                || other == HashHelper.LookupString(2664, 71498, 3, -1094601143)
                || other == HashHelper.LookupString(2691, 71672, 2, -890748111);
            if (otherIsFemaleOrYounger)
            {
                if (token == HashHelper.LookupString(2689, 71664, 3, -803665455) && !IsSecondPersonVocative(previous, next))
                {
                    return rule.Self;
                }

                if (token == HashHelper.LookupString(2691, 71672, 2, -890748111))
                {
                    return rule.Other;
                }
            }
            else
            {
                bool otherIsMale = other == HashHelper.LookupString(2689, 71664, 3, -803665455)
                    || other == HashHelper.LookupString(2659, 71479, 4, -109312813);
                if (otherIsMale)
                {
                    if (token == HashHelper.LookupString(2691, 71672, 2, -890748111) && !IsSecondPersonVocative(previous, next))
                    {
                        return rule.Self;
                    }

                    if (token == HashHelper.LookupString(2689, 71664, 3, -803665455))
                    {
                        return rule.Other;
                    }
                }
            }
        }

        // The token already is one of the rule's own forms.
        if (string.Equals(token, rule.Self, StringComparison.OrdinalIgnoreCase)
            || string.Equals(token, rule.Other, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For a second-person source, Other is used unless a first-person singular is also present
        // and keepSelfForm is false.
        if (flags.HasSecondPerson && !string.IsNullOrWhiteSpace(rule.Other) && (!flags.HasFirstSingular || keepSelfForm))
        {
            return rule.Other;
        }

        // Last fallback: a purely first-person source maps the token to Self, unless keepSelfForm
        // is true or the token is used vocatively.
        if (flags.HasFirstSingular
            && !flags.HasSecondPerson
            && !string.IsNullOrWhiteSpace(rule.Self)
            && !keepSelfForm
            && !IsSecondPersonVocative(previous, next))
        {
            return rule.Self;
        }

        return null;
    }

    /// <summary>
    /// Chooses the first-person plural form. When the source has a first-plural cue and SelfPlural
    /// is set, SelfPlural is used except in two cases involving a particular token and form.
    /// Otherwise, three fixed self values each map tokens to a fixed plural, and casual forms map
    /// to SelfPlural. Under Formal tone the rest map to one fixed formal plural. Null keeps the
    /// token.
    /// </summary>
    private static string ResolveFirstPlural(string token, PronounFlags flags, ResolvedPronounRule rule)
    {
        if (flags.HasFirstPlural && !string.IsNullOrWhiteSpace(rule.SelfPlural))
        {
            if (token == HashHelper.LookupString(2698, 71726, 9, -1565006299)
                && (!flags.HasSecondPerson
                    || !string.Equals(rule.SelfPlural, HashHelper.LookupString(2694, 71687, 11, -708017581), StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            if (flags.HasSecondPerson
                && string.Equals(rule.SelfPlural, HashHelper.LookupString(2698, 71726, 9, -1565006299), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return rule.SelfPlural;
        }

        // Without a source plural cue, this particular token is kept in every case.
        if (token == HashHelper.LookupString(2698, 71726, 9, -1565006299))
        {
            return null;
        }

        string self = rule.Self?.Trim().ToLowerInvariant();
        if (self == HashHelper.LookupString(2693, 71683, 4, -1287436113))
        {
            bool isSelfForm = token == HashHelper.LookupString(2694, 71687, 11, -708017581)
                || token == HashHelper.LookupString(2696, 71708, 10, -1243590449)
                || token == HashHelper.LookupString(2699, 71735, 10, -1019424261);
            if (isSelfForm)
            {
                return HashHelper.LookupString(2694, 71687, 11, -708017581);
            }

            return null;
        }

        if (self == HashHelper.LookupString(2662, 71491, 3, -1561010807))
        {
            bool isSelfForm = token == HashHelper.LookupString(2692, 71674, 9, -1257316117)
                || token == HashHelper.LookupString(2700, 71745, 9, -256305891)
                || token == HashHelper.LookupString(2695, 71698, 10, -473958999);
            if (!isSelfForm)
            {
                return HashHelper.LookupString(2692, 71674, 9, -1257316117);
            }

            return null;
        }

        if (self == HashHelper.LookupString(2655, 71465, 2, -1491194597))
        {
            if (token != HashHelper.LookupString(2697, 71718, 8, -848908785))
            {
                return HashHelper.LookupString(2697, 71718, 8, -848908785);
            }

            return null;
        }

        bool isCasualForm = token == HashHelper.LookupString(2692, 71674, 9, -1257316117)
            || token == HashHelper.LookupString(2700, 71745, 9, -256305891)
            || token == HashHelper.LookupString(2695, 71698, 10, -473958999)
            || token == HashHelper.LookupString(2696, 71708, 10, -1243590449)
            || token == HashHelper.LookupString(2699, 71735, 10, -1019424261);
        // In any tone except Intimate, only the three rough forms become SelfPlural, which may be
        // null. The other two casual forms are kept.
        if (isCasualForm && rule.Tone != PronounTone.Intimate)
        {
            bool isRoughForm = token == HashHelper.LookupString(2692, 71674, 9, -1257316117)
                || token == HashHelper.LookupString(2700, 71745, 9, -256305891)
                || token == HashHelper.LookupString(2695, 71698, 10, -473958999);
            if (!isRoughForm)
            {
                return null;
            }

            return rule.SelfPlural;
        }

        // This token already is the formal plural that the end of the method would return.
        if (token == HashHelper.LookupString(2694, 71687, 11, -708017581) && rule.Tone == PronounTone.Formal)
        {
            return null;
        }

        // Outside Formal tone, any remaining token is left as is.
        if (rule.Tone != PronounTone.Formal)
        {
            return null;
        }

        bool isKeptForm = token == HashHelper.LookupString(2692, 71674, 9, -1257316117)
            || token == HashHelper.LookupString(2700, 71745, 9, -256305891)
            || token == HashHelper.LookupString(2695, 71698, 10, -473958999)
            || token == HashHelper.LookupString(2697, 71718, 8, -848908785);
        if (isKeptForm)
        {
            return null;
        }

        return HashHelper.LookupString(2694, 71687, 11, -708017581);
    }

    /// <summary>
    /// True when the previous word is in the vocative-previous set or the next word is in the
    /// vocative-next set. Empty neighbors never match.
    /// </summary>
    private static bool IsSecondPersonVocative(string previous, string next)
    {
        return (!string.IsNullOrEmpty(previous) && SecondPersonVocativePrevWords.Contains(previous))
            || (!string.IsNullOrEmpty(next) && SecondPersonVocativeNextWords.Contains(next));
    }

    /// <summary>
    /// Formal tone softens. Casual or the default tone softens only without profanity. Any other
    /// tone without profanity, and Casual with profanity, counts as hardening. The remaining case,
    /// profanity with a non-Formal, non-Casual tone, returns the text untouched. When hardening,
    /// only the three replacements before the softening block run.
    /// </summary>
    private static string ApplyTone(string text, PronounFlags flags, PronounTone tone)
    {
        bool softens = tone == PronounTone.Formal
            || ((tone == default || tone == PronounTone.Casual) && !flags.HasProfanity);
        bool hardens = !softens && (!flags.HasProfanity || tone == PronounTone.Casual);
        if (!softens && !hardens)
        {
            return text;
        }

        string result = text;
        // SelfPrefixRegex matches are deleted. The exception is Formal tone over a profane source,
        // where group 1's case is applied to a fixed replacement and a fixed suffix is added.
        result = SelfPrefixRegex().Replace(result, match =>
            tone == PronounTone.Formal && flags.HasProfanity
                ? MatchCase(match.Groups[1].Value, HashHelper.LookupString(2753, 72017, 13, -1139192887)) + HashHelper.LookupString(812, 25486, 2, -458036807)
                : string.Empty);
        result = SelfWordRegex().Replace(result, match => MatchCase(match.Value, HashHelper.LookupString(2720, 71844, 10, -13139327)));
        // SelfLowerRegex only runs when the source has no profanity.
        if (!flags.HasProfanity)
        {
            result = SelfLowerRegex().Replace(result, match => MatchCase(match.Value, HashHelper.LookupString(2721, 71854, 6, -68328887)));
        }

        if (softens)
        {
            result = SelfFormRegex().Replace(result, match => MatchCase(
                match.Value,
                tone == PronounTone.Formal
                    ? HashHelper.LookupString(2755, 72044, 8, -1567608535)
                    : HashHelper.LookupString(2754, 72030, 14, -1860481411)));
            // SuffixRegex keeps its group 1 and appends a fixed suffix in place of the rest of the
            // match.
            result = SuffixRegex().Replace(result, match => match.Groups[1].Value + HashHelper.LookupString(2722, 71860, 4, -1899841625));
            result = ThirdFormRegex().Replace(result, match => MatchCase(match.Value, HashHelper.LookupString(2723, 71864, 6, -1754554515)));
            // Filler matches are deleted outright, and the extra spaces this leaves are collapsed
            // by NormalizeCasing.
            result = FillerRegex().Replace(result, string.Empty);
            if (tone == PronounTone.Formal)
            {
                // Under Formal tone, profane phrases are deleted when the source had none.
                // Otherwise they are replaced by fixed milder words, with case matched.
                result = ProfanityPhraseRegex().Replace(result, match =>
                    !flags.HasProfanity ? string.Empty : MatchCase(match.Value, HashHelper.LookupString(2756, 72052, 12, -1843580673)));
                result = OtherProfanityRegex().Replace(result, match =>
                    !flags.HasProfanity ? string.Empty : MatchCase(match.Value, HashHelper.LookupString(2753, 72017, 13, -1139192887)));
            }
        }

        // Casing is normalized here as well, because deletions can leave doubled spaces and
        // sentences that now start lowercase.
        return NormalizeCasing(result, StartsLowercase(text));
    }

    /// <summary>
    /// Returns true when a token's neighbors show it is not a rewritable pronoun. The next-word map
    /// is checked first, even with no previous word. Then the previous-word map is checked, and
    /// then special rules for one particular token after either of two particular previous words.
    /// Callers pass an empty beforePrevious for every other token.
    /// </summary>
    private static bool IsBlockedContext(string token, string previous, string beforePrevious, string next, PronounFlags flags)
    {
        if (!string.IsNullOrEmpty(next)
            && BlockedNextWords.TryGetValue(token, out HashSet<string> blockedNext)
            && blockedNext.Contains(next))
        {
            return true;
        }

        if (string.IsNullOrEmpty(previous))
        {
            return false;
        }

        if (BlockedPrevWords.TryGetValue(token, out HashSet<string> blockedPrevious) && blockedPrevious.Contains(previous))
        {
            return true;
        }

        if (token == HashHelper.LookupString(2685, 71646, 4, -539076257))
        {
            // After the first of the two previous words, the token is blocked when the source has
            // an eyebrow cue, when the word before that is in the prev set, or, when there is no
            // earlier word, when the next word is in the next set.
            if (string.Equals(previous, HashHelper.LookupString(2702, 71759, 5, -1872131757), StringComparison.OrdinalIgnoreCase))
            {
                if (flags.HasEyebrowCue)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(beforePrevious) && ChanMayEyebrowPrevWords.Contains(beforePrevious))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(beforePrevious) && !string.IsNullOrEmpty(next) && ChanMayEyebrowNextWords.Contains(next))
                {
                    return true;
                }

                return false;
            }

            // After the second previous word, the token is blocked before a demonstrative.
            // Otherwise it is blocked unless an earlier word exists and belongs to the
            // direct-object set.
            if (string.Equals(previous, HashHelper.LookupString(2701, 71754, 5, -2038921343), StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(next) && ThirdPersonDemonstratives.Contains(next))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(beforePrevious))
                {
                    return !MatMayDirectObjectPrevWords.Contains(beforePrevious);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True only when the source has first singular and second person but no third-person cue,
    /// keepSelfForm is false, rule.Self equals a particular word, and Other is one of six kin
    /// words. The text must also contain both swap tokens, outside protected spans and not blocked.
    /// For example, token A followed later by token B returns true when B is reached.
    /// </summary>
    private static bool ShouldPreferOther(
        string text,
        List<(int Start, int End)> protectedSpans,
        PronounFlags flags,
        ResolvedPronounRule rule,
        bool keepSelfForm)
    {
        if (!flags.HasFirstSingular
            || !flags.HasSecondPerson
            || flags.HasThirdMale
            || flags.HasThirdFemale
            || keepSelfForm
            || !string.Equals(rule.Self, HashHelper.LookupString(2693, 71683, 4, -1287436113), StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(rule.Other))
        {
            return false;
        }

        string other = rule.Other.Trim().ToLowerInvariant();
        bool isKinOther = other == HashHelper.LookupString(2665, 71501, 3, -1322882709)
            || other == HashHelper.LookupString(2690, 71667, 5, -566012525)
            || other == HashHelper.LookupString(2664, 71498, 3, -1094601143)
            || other == HashHelper.LookupString(2691, 71672, 2, -890748111)
            || other == HashHelper.LookupString(2689, 71664, 3, -803665455)
            || other == HashHelper.LookupString(2659, 71479, 4, -109312813);
        if (!isKinOther)
        {
            return false;
        }

        bool sawElder = false;
        bool sawYounger = false;
        foreach (Match match in PronounTokenRegex().Matches(text))
        {
            if (IsInsideSpans(match.Index, match.Length, protectedSpans))
            {
                continue;
            }

            string word = match.Value.ToLowerInvariant();
            bool isCandidate = word == HashHelper.LookupString(2689, 71664, 3, -803665455)
                || word == HashHelper.LookupString(2691, 71672, 2, -890748111);
            if (!isCandidate)
            {
                continue;
            }

            string previous = PreviousWord(text, match.Index);
            string next = NextWord(text, match.Index + match.Length);
            if (IsBlockedContext(word, previous, string.Empty, next, flags))
            {
                continue;
            }

            if (word == HashHelper.LookupString(2689, 71664, 3, -803665455))
            {
                sawElder = true;
            }
            else
            {
                sawYounger = true;
            }

            if (sawElder & sawYounger)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports whether the text already refers to the speaker. The first scan accepts an explicit
    /// first-singular token, or a token equal to ruleSelf, that is not blocked. The second scan
    /// accepts AmbiguousPronounRegex matches equal to ruleSelf under word-specific anchoring rules.
    /// Neighbors in the second scan are taken around the whole match, not the group.
    /// </summary>
    private static bool HasSelfReference(
        string text,
        List<(int Start, int End)> protectedSpans,
        string ruleSelf,
        PronounFlags flags = default)
    {
        string self = ruleSelf?.Trim() ?? string.Empty;
        foreach (Match match in PronounTokenRegex().Matches(text))
        {
            if (IsInsideSpans(match.Index, match.Length, protectedSpans))
            {
                continue;
            }

            string word = match.Value.ToLowerInvariant();
            if (!ExplicitFirstSingularSet.Contains(word)
                && (string.IsNullOrEmpty(self) || !string.Equals(word, self, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // One particular token is skipped when a particular word appears within the three
            // words before it, the same rule RewriteBody uses to keep it.
            if (word == HashHelper.LookupString(2654, 71460, 5, -676518345)
                && HasPrecedingWord(text, match.Index, HashHelper.LookupString(2703, 71764, 4, -1409353133), 3))
            {
                continue;
            }

            string previous = PreviousWord(text, match.Index);
            string beforePrevious = word == HashHelper.LookupString(2685, 71646, 4, -539076257)
                ? WordBeforePrevious(text, match.Index)
                : string.Empty;
            string next = NextWord(text, match.Index + match.Length);
            if (!IsBlockedContext(word, previous, beforePrevious, next, flags))
            {
                return true;
            }
        }

        foreach (Match match in AmbiguousPronounRegex().Matches(text))
        {
            if (IsInsideSpans(match.Index, match.Length, protectedSpans))
            {
                continue;
            }

            string word = match.Groups[HashHelper.LookupString(2705, 71775, 3, -1058638045)].Value.ToLowerInvariant();
            if (string.IsNullOrEmpty(self) || !string.Equals(word, self, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string previous = PreviousWord(text, match.Index);
            string next = NextWord(text, match.Index + match.Length);
            // This self word counts unless it comes right after one of ten fixed words.
            if (word == HashHelper.LookupString(2704, 71768, 7, -1041940433))
            {
                bool isUnanchored = string.IsNullOrEmpty(previous)
                    || !(previous == HashHelper.LookupString(2710, 71795, 4, -1346573073)
                        || previous == HashHelper.LookupString(1235, 38355, 4, -2109016813)
                        || previous == HashHelper.LookupString(2711, 71799, 3, -39714311)
                        || previous == HashHelper.LookupString(2712, 71802, 4, -1243506135)
                        || previous == HashHelper.LookupString(2713, 71806, 5, -1929631933)
                        || previous == HashHelper.LookupString(2714, 71811, 4, -698328333)
                        || previous == HashHelper.LookupString(1233, 38347, 3, -1827211827)
                        || previous == HashHelper.LookupString(2715, 71815, 7, -1617671081)
                        || previous == HashHelper.LookupString(2716, 71822, 7, -1570620169)
                        || previous == HashHelper.LookupString(2717, 71829, 4, -1075775117));
                if (isUnanchored)
                {
                    return true;
                }
            }
            else if (word == HashHelper.LookupString(2669, 71524, 6, -1413571689))
            {
                bool isUnanchored = string.IsNullOrEmpty(previous)
                    || !(previous == HashHelper.LookupString(2709, 71791, 4, -776521951)
                        || previous == HashHelper.LookupString(2707, 71783, 4, -1474419521)
                        || previous == HashHelper.LookupString(2708, 71787, 4, -1164312657)
                        || previous == HashHelper.LookupString(2718, 71833, 4, -832091299)
                        || previous == HashHelper.LookupString(2719, 71837, 7, -461695617));
                if (isUnanchored)
                {
                    return true;
                }
            }
            else if (word == HashHelper.LookupString(2655, 71465, 2, -1491194597))
            {
                if (string.IsNullOrEmpty(previous) || !TaNonFirstSingularPrevWords.Contains(previous))
                {
                    bool isDemonstrative = !string.IsNullOrEmpty(next) && ThirdPersonDemonstratives.Contains(next);
                    if (!isDemonstrative
                        && !string.Equals(next, HashHelper.LookupString(2706, 71778, 5, -632301125), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            else if (word == HashHelper.LookupString(2653, 71457, 3, -1286208609))
            {
                if (string.IsNullOrEmpty(next) || ViPredicateLeadsAfterAmbiguousSelf.Contains(next))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(previous) && ConObjectPrevWords.Contains(previous))
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Like ContainsWholeWord, but the token is trimmed and letters or digits on either side reject
    /// the hit. For example, "a1" does not match inside "ba1".
    /// </summary>
    private static bool ContainsWholeToken(string text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        string needle = token.Trim();
        int index = 0;
        while ((index = text.IndexOf(needle, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            bool startsClean = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            int end = index + needle.Length;
            bool endsClean = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (startsClean & endsClean)
            {
                return true;
            }

            index++;
        }

        return false;
    }

    /// <summary>
    /// Walks back up to maxWords words separated only by spaces or tabs, comparing each
    /// letter-or-digit run to word ignoring case. Any other character, such as punctuation, or the
    /// start of the text ends the search with false. For example, in "x, y TOKEN" with maxWords 3
    /// it checks "y", then stops at ','.
    /// </summary>
    private static bool HasPrecedingWord(string text, int index, string word, int maxWords)
    {
        int position = index;
        for (int count = 0; count < maxWords; count++)
        {
            int cursor = position - 1;
            while (cursor >= 0 && (text[cursor] == '\t' || text[cursor] == ' '))
            {
                cursor--;
            }

            if (cursor < 0 || !char.IsLetterOrDigit(text[cursor]))
            {
                return false;
            }

            int end = cursor + 1;
            while (cursor >= 0 && char.IsLetterOrDigit(text[cursor]))
            {
                cursor--;
            }

            int start = cursor + 1;
            if (text.AsSpan(start, end - start).Equals(word.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            position = start;
        }

        return false;
    }

    /// <summary>
    /// End offsets are exclusive. ProtectedSpanRegex matches come first, then bracket pairs found
    /// left to right, where each '[' pairs with the next ']'. An unclosed '[' stops the bracket
    /// scan. Spans are neither merged nor sorted, and "[a [b] c]" yields only (0, 6).
    /// </summary>
    private static List<(int Start, int End)> FindProtectedSpans(string text)
    {
        var spans = new List<(int Start, int End)>();
        foreach (Match match in ProtectedSpanRegex().Matches(text))
        {
            spans.Add((match.Index, match.Index + match.Length));
        }

        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf('[', position);
            if (open < 0)
            {
                break;
            }

            int close = text.IndexOf(']', open + 1);
            if (close < 0)
            {
                break;
            }

            spans.Add((open, close + 1));
            position = close + 1;
        }

        return spans;
    }

    /// <summary>
    /// A match counts as protected only when it lies wholly inside one span. With span (2, 6), a
    /// match at 4 of length 3 ends at 7 and is not inside.
    /// </summary>
    private static bool IsInsideSpans(int start, int length, List<(int Start, int End)> spans)
    {
        int end = start + length;
        for (int i = 0; i < spans.Count; i++)
        {
            if (start >= spans[i].Start && end <= spans[i].End)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Skips only spaces and tabs before index, then returns TrailingWordRegex's match on the text
    /// up to that point, in its original case. It returns empty at the start of the text or when
    /// the pattern fails.
    /// </summary>
    private static string PreviousWord(string text, int index)
    {
        int cursor = index - 1;
        while (cursor >= 0 && (text[cursor] == '\t' || text[cursor] == ' '))
        {
            cursor--;
        }

        if (cursor < 0)
        {
            return string.Empty;
        }

        Match match = TrailingWordRegex().Match(text.Substring(0, cursor + 1));
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Applies the PreviousWord steps twice, the second time starting from where the previous word
    /// begins.
    /// </summary>
    private static string WordBeforePrevious(string text, int index)
    {
        int cursor = index - 1;
        while (cursor >= 0 && (text[cursor] == '\t' || text[cursor] == ' '))
        {
            cursor--;
        }

        if (cursor < 0)
        {
            return string.Empty;
        }

        Match previous = TrailingWordRegex().Match(text.Substring(0, cursor + 1));
        if (!previous.Success)
        {
            return string.Empty;
        }

        cursor = previous.Index - 1;
        while (cursor >= 0 && (text[cursor] == '\t' || text[cursor] == ' '))
        {
            cursor--;
        }

        if (cursor < 0)
        {
            return string.Empty;
        }

        Match beforePrevious = TrailingWordRegex().Match(text.Substring(0, cursor + 1));
        if (!beforePrevious.Success)
        {
            return string.Empty;
        }

        return beforePrevious.Value;
    }

    /// <summary>
    /// Skips spaces and tabs after index and returns LeadingWordRegex's match on the remaining
    /// text, in its original case, or empty.
    /// </summary>
    private static string NextWord(string text, int index)
    {
        int cursor = index;
        while (cursor < text.Length && (text[cursor] == '\t' || text[cursor] == ' '))
        {
            cursor++;
        }

        if (cursor >= text.Length)
        {
            return string.Empty;
        }

        Match match = LeadingWordRegex().Match(text.Substring(cursor));
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Copies only the first letter's case. An uppercase original capitalizes the replacement's
    /// first character with the current culture, and otherwise the replacement is returned exactly
    /// as given. For example, ("Abc", "xyz") gives "Xyz", and ("abc", "Xyz") stays "Xyz".
    /// </summary>
    private static string MatchCase(string original, string replacement)
    {
        if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(replacement))
        {
            return replacement;
        }

        if (!char.IsUpper(original[0]))
        {
            return replacement;
        }

        return char.ToUpper(replacement[0]) + replacement.Substring(1);
    }

    /// <summary>
    /// Looks only at the first letter. Text with no letters counts as not lowercase, so
    /// capitalization still happens.
    /// </summary>
    private static bool StartsLowercase(string text)
    {
        foreach (char c in text)
        {
            if (char.IsLetter(c))
            {
                return char.IsLower(c);
            }
        }

        return false;
    }

    /// <summary>
    /// Whitespace-only input becomes an empty string. Line breaks are kept. Each line has its
    /// whitespace collapsed, its punctuation spacing fixed and its ends trimmed, then its sentences
    /// capitalized.
    /// </summary>
    private static string NormalizeCasing(string text, bool startsLowercase)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string[] lines = text.Split('\n', StringSplitOptions.None);
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = WhitespaceRegex().Replace(lines[i], HashHelper.LookupString(495, 10991, 1, -706265577));
            line = PunctuationSpacingRegex().Replace(line, HashHelper.LookupString(1571, 48042, 2, -802344249)).Trim();
            // The first letter stays as it is only on the first line, and only when the original
            // text started lowercase. Later lines are always capitalized.
            line = CapitalizeSentences(line, !(i == 0 & startsLowercase));
            if (i > 0)
            {
                builder.Append('\n');
            }

            builder.Append(line);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Uppercases the first letter at the start, when allowed, and after every '!', '.' or '?'.
    /// Whitespace, quotes, apostrophes and '(' between them do not cancel this, but any other
    /// character does. Bracketed text is skipped without changing the pending state. For example,
    /// "hi. \"ok\"" becomes "Hi. \"Ok\"", while in "3.5 x" the '5' cancels it.
    /// </summary>
    private static string CapitalizeSentences(string text, bool capitalizeFirst)
    {
        if (text.Length == 0)
        {
            return text;
        }

        char[] chars = text.ToCharArray();
        bool capitalizeNext = capitalizeFirst;
        bool insideBrackets = false;
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c == '[')
            {
                insideBrackets = true;
                continue;
            }

            if (c == ']')
            {
                insideBrackets = false;
                continue;
            }

            if (insideBrackets)
            {
                continue;
            }

            if (capitalizeNext && char.IsLetter(c))
            {
                chars[i] = char.ToUpper(c);
                capitalizeNext = false;
                continue;
            }

            bool isTerminal = c == '!' || c == '.' || c == '?';
            if (isTerminal)
            {
                capitalizeNext = true;
                continue;
            }

            if (!char.IsWhiteSpace(c) && c != '"' && c != '\'' && c != '(')
            {
                capitalizeNext = false;
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Immutable record of cues detected in the source line. Its default value, with every flag
    /// false, is what BuildFlags returns for a blank source.
    /// </summary>
    private readonly struct PronounFlags
    {
        public PronounFlags(
            bool hasFirstSingular,
            bool hasFirstPlural,
            bool hasSecondPerson,
            bool hasThirdMale,
            bool hasThirdFemale,
            bool hasProfanity,
            bool isEllipticalSecondQuestion,
            bool hasAffirmativeReply,
            bool hasEyebrowCue,
            bool hasFatherOrPriestNoun)
        {
            HasFirstSingular = hasFirstSingular;
            HasFirstPlural = hasFirstPlural;
            HasSecondPerson = hasSecondPerson;
            HasThirdMale = hasThirdMale;
            HasThirdFemale = hasThirdFemale;
            HasProfanity = hasProfanity;
            IsEllipticalSecondQuestion = isEllipticalSecondQuestion;
            HasAffirmativeReply = hasAffirmativeReply;
            HasEyebrowCue = hasEyebrowCue;
            HasFatherOrPriestNoun = hasFatherOrPriestNoun;
        }

        public bool HasFirstSingular { get; }

        public bool HasFirstPlural { get; }

        public bool HasSecondPerson { get; }

        public bool HasThirdMale { get; }

        public bool HasThirdFemale { get; }

        public bool HasProfanity { get; }

        /// <summary>
        /// Set from IsQuestion. When it is true, HasSecondPerson is true as well.
        /// </summary>
        public bool IsEllipticalSecondQuestion { get; }

        public bool HasAffirmativeReply { get; }

        public bool HasEyebrowCue { get; }

        public bool HasFatherOrPriestNoun { get; }
    }
}
