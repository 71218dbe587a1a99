/*
 * Guesses a speaker's voice gender and age category from the speaker label, an optional
 * PronounCharacterProfile and the English line text. GetVoiceGender and GetAgeCategory try the
 * profile's explicit fields first, then fall back to word lists from LexiconCache and to tokens of
 * the speaker label. GetBodyGenders works only on the line text: self-descriptions give one gender
 * and forms of address give the other. Tokenize and InferFromTokens are the shared helpers, and
 * none of the methods keep any state between calls.
 */
using System.Text.RegularExpressions;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using Support;

namespace App;

public static partial class GenderInference
{
    /// <summary>
    /// Each access calls LexiconCache.GetWordSet again. Indexes 0 to 5 select the six lists used
    /// here, and these properties rely on that order.
    /// </summary>
    private static HashSet<string> FemaleTitlesAndRoles => LexiconCache.GetWordSet(0);

    private static HashSet<string> MaleTitlesAndRoles => LexiconCache.GetWordSet(1);

    private static HashSet<string> OlderAgeKeywords => LexiconCache.GetWordSet(2);

    private static HashSet<string> YoungAgeKeywords => LexiconCache.GetWordSet(3);

    private static HashSet<string> FemaleGivenNames => LexiconCache.GetWordSet(4);

    private static HashSet<string> MaleGivenNames => LexiconCache.GetWordSet(5);

    /// <summary>
    /// The term must follow the start of the text, punctuation, whitespace or a dash, and be
    /// followed by the end of the text, punctuation or whitespace. So "Thank you, sir." matches,
    /// but "sir-" does not, because the lookahead does not accept a dash.
    /// </summary>
    [GeneratedRegex("(?:^|[,\\.!\\?\\s—–\\-])(ma'am|maam|madam|miss|mrs\\.?|ms\\.?|m'lady|milady|lady|girl|sister|sis|mom|mama|mother|princess|queen|bitch|honey_no)(?=$|[,\\.!\\?\\s])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FemaleAddressRegex();

    [GeneratedRegex("(?:^|[,\\.!\\?\\s—–\\-])(sir|sire|mister|mr\\.?|milord|m'lord|man|bro|brother|son|boy|dude|fella|pal|buddy|dad|papa|father|king|prince|gentlemen)(?=$|[,\\.!\\?\\s])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MaleAddressRegex();

    [GeneratedRegex("\\b(I'm|I\\s+am)\\s+(?:a|an|the|your|his|her)?\\s*(woman|girl|lady|mother|mom|sister|wife|queen|princess|waitress|actress|widow|daughter|aunt|grandma)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FemaleSelfRegex();

    [GeneratedRegex("\\b(I'm|I\\s+am)\\s+(?:a|an|the|your|his|her)?\\s*(man|boy|guy|father|dad|brother|husband|king|prince|waiter|son|uncle|grandpa)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MaleSelfRegex();

    public static VoiceGender GetVoiceGender(string? speaker, PronounCharacterProfile? profile = null)
    {
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return VoiceGender.Unknown;
        }

        // Strips a trailing speaker colon and its padding, so "  Queen: " becomes "Queen".
        var name = speaker.Trim().TrimEnd(':').Trim();
        if (name.Length == 0)
        {
            return VoiceGender.Unknown;
        }

        // Explicit profile gender wins over every other clue. It is compared case-insensitively
        // against two looked-up strings, and any other value falls through to the next checks.
        if (!string.IsNullOrWhiteSpace(profile?.Gender))
        {
            if (profile.Gender.Equals(HashHelper.LookupString(1291, 38895, 4, -34105443), StringComparison.OrdinalIgnoreCase))
            {
                return VoiceGender.Male;
            }

            if (profile.Gender.Equals(HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase))
            {
                return VoiceGender.Female;
            }
        }

        if (!string.IsNullOrWhiteSpace(profile?.Role))
        {
            var fromRole = InferFromTokens(profile.Role);
            // Any result other than the enum's zero value counts as a decision.
            if (fromRole != default)
            {
                return fromRole;
            }
        }

        // Checks the whole trimmed label against the lists before splitting it into tokens.
        if (FemaleTitlesAndRoles.Contains(name) || FemaleGivenNames.Contains(name))
        {
            return VoiceGender.Female;
        }

        if (MaleTitlesAndRoles.Contains(name) || MaleGivenNames.Contains(name))
        {
            return VoiceGender.Male;
        }

        var fromName = InferFromTokens(name);
        if (fromName != default)
        {
            return fromName;
        }

        var tokens = Tokenize(name);
        if (tokens.Length == 0)
        {
            return VoiceGender.Unknown;
        }

        var firstToken = tokens[0].ToLowerInvariant();
        // First tokens shorter than four characters are too short for a reliable ending match, so
        // they stay Unknown.
        if (firstToken.Length < 4)
        {
            return VoiceGender.Unknown;
        }

        // Checks the lowercased first token against fixed endings with ordinal comparison. The
        // female endings are tested first, so a token that matches both groups is Female.
        if (firstToken.EndsWith(HashHelper.LookupString(1303, 38942, 4, -2061842937), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1293, 38903, 3, -320262213), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1294, 38906, 4, -163338147), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1296, 38913, 4, -452707909), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1298, 38921, 4, -837193243), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1300, 38929, 3, -99209087), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1304, 38946, 5, -1039862211), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1305, 38951, 3, -2133660075), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1306, 38954, 4, -1620511579), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1308, 38964, 3, -1262953563), StringComparison.Ordinal))
        {
            return VoiceGender.Female;
        }

        if (firstToken.EndsWith(HashHelper.LookupString(1292, 38899, 4, -1649023353), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1295, 38910, 3, -1683479885), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1297, 38917, 4, -409143127), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1299, 38925, 4, -517013579), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1301, 38932, 5, -1922171079), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(1302, 38937, 5, -1011612693), StringComparison.Ordinal)
            || firstToken.EndsWith(HashHelper.LookupString(227, 4946, 3, -1659508825), StringComparison.Ordinal))
        {
            return VoiceGender.Male;
        }

        return VoiceGender.Unknown;
    }

    /// <summary>
    /// Returns one of three looked-up category strings. An empty speaker returns the fallback
    /// category even when the profile has an Age.
    /// </summary>
    public static string GetAgeCategory(string? speaker, PronounCharacterProfile? profile = null)
    {
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return HashHelper.LookupString(1163, 36349, 5, -814648393);
        }

        if (!string.IsNullOrWhiteSpace(profile?.Age))
        {
            // Age is trimmed and lowercased before the exact comparisons. Four spellings map to
            // each of the first two categories, the third value maps to itself, and any other
            // value falls through to the speaker keywords.
            var age = profile.Age.Trim().ToLowerInvariant();

            if (age == HashHelper.LookupString(1153, 35948, 5, -1850710395)
                || age == HashHelper.LookupString(1311, 38974, 3, -488561791)
                || age == HashHelper.LookupString(1312, 38977, 5, -2008889917)
                || age == HashHelper.LookupString(1313, 38982, 6, -9233327))
            {
                return HashHelper.LookupString(1153, 35948, 5, -1850710395);
            }

            if (age == HashHelper.LookupString(1158, 36163, 5, -1835426683)
                || age == HashHelper.LookupString(1314, 38988, 5, -632115293)
                || age == HashHelper.LookupString(1309, 38967, 4, -1448263279)
                || age == HashHelper.LookupString(1310, 38971, 3, -1799226093))
            {
                return HashHelper.LookupString(1158, 36163, 5, -1835426683);
            }

            if (age == HashHelper.LookupString(1163, 36349, 5, -814648393))
            {
                return HashHelper.LookupString(1163, 36349, 5, -814648393);
            }
        }

        // Speaker tokens are tested in order, and the first hit decides. Within a token, the older
        // list is checked before the young list. Tokens are used as split, without lowercasing.
        foreach (var token in Tokenize(speaker))
        {
            if (OlderAgeKeywords.Contains(token))
            {
                return HashHelper.LookupString(1153, 35948, 5, -1850710395);
            }

            if (YoungAgeKeywords.Contains(token))
            {
                return HashHelper.LookupString(1158, 36163, 5, -1835426683);
            }
        }

        return HashHelper.LookupString(1163, 36349, 5, -814648393);
    }

    public static (VoiceGender First, VoiceGender Second) GetBodyGenders(string englishBody)
    {
        if (string.IsNullOrWhiteSpace(englishBody))
        {
            return (VoiceGender.Unknown, VoiceGender.Unknown);
        }

        var first = VoiceGender.Unknown;
        if (FemaleSelfRegex().IsMatch(englishBody))
        {
            first = VoiceGender.Female;
        }
        else if (MaleSelfRegex().IsMatch(englishBody))
        {
            first = VoiceGender.Male;
        }

        var second = VoiceGender.Unknown;
        if (FemaleAddressRegex().IsMatch(englishBody))
        {
            second = VoiceGender.Female;
        }
        else if (MaleAddressRegex().IsMatch(englishBody))
        {
            second = VoiceGender.Male;
        }

        return (first, second);
    }

    /// <summary>
    /// Uses two passes: titles and roles across all tokens, then given names. In a two-token text,
    /// a title or role match on the second token wins over a given-name match on the first.
    /// </summary>
    private static VoiceGender InferFromTokens(string? text)
    {
        var tokens = Tokenize(text);

        foreach (var token in tokens)
        {
            if (FemaleTitlesAndRoles.Contains(token))
            {
                return VoiceGender.Female;
            }

            if (MaleTitlesAndRoles.Contains(token))
            {
                return VoiceGender.Male;
            }
        }

        foreach (var token in tokens)
        {
            if (FemaleGivenNames.Contains(token))
            {
                return VoiceGender.Female;
            }

            if (MaleGivenNames.Contains(token))
            {
                return VoiceGender.Male;
            }
        }

        return VoiceGender.Unknown;
    }

    private static string[] Tokenize(string? text)
    {
        // Empty pieces are dropped and each piece is trimmed. For example, "Guard_Captain (old)"
        // yields "Guard", "Captain" and "old".
        string[] split = text.Split(new char[]
        {
            ' ', '_', '-', '.', '#', '/', '(', ')', '[', ']',
            '"'
        }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return split;
    }
}
