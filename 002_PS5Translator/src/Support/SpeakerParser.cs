using System.Text;

namespace App;

/// <summary>
/// Splits OCR subtitle lines of the form "Speaker: dialogue" (optionally led by a tag such as
/// "[Radio]", giving "tag speaker: dialogue"), recognises standalone speaker headers, and holds
/// the small name-comparison helpers the subtitle, dictionary and pronoun code share.
/// </summary>
public static class SpeakerParser
{
    // A speaker label is short: at most 32 characters and 4 words.
    private const int MaxSpeakerLength = 32;
    private const int MaxSpeakerWords = 4;

    private static readonly char[] ColonChars = [':', '：'];

    private static readonly HashSet<string> RoleWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "narrator", "soldier", "guard", "man", "woman", "boy", "girl", "child", "kid", "villager",
        "merchant", "shopkeeper", "vendor", "voice", "radio", "announcer", "stranger", "unknown",
        "captain", "commander", "officer", "doctor", "nurse", "priest", "king", "queen", "prince",
        "princess", "knight", "bandit", "thug", "enemy", "mercenary", "pilot", "operator", "driver",
        "civilian", "citizen", "worker", "scientist", "agent", "leader", "elder", "old man",
        "old woman", "young man", "young woman", "everyone", "all", "crowd", "???",
    };

    private static readonly Dictionary<string, string> SpokenContractions = new(StringComparer.Ordinal)
    {
        ["gonna"] = "going to",
        ["wanna"] = "want to",
        ["gotta"] = "got to",
        ["hafta"] = "have to",
        ["lemme"] = "let me",
        ["gimme"] = "give me",
        ["kinda"] = "kind of",
        ["sorta"] = "sort of",
        ["outta"] = "out of",
        ["lotta"] = "lot of",
        ["dunno"] = "do not know",
        ["cause"] = "because",
        ["cuz"] = "because",
        ["ya"] = "you",
        ["yall"] = "you all",
        ["em"] = "them",
        ["til"] = "until",
    };

    /// <summary>
    /// Parses "Speaker: dialogue". The colon must come after a short label (no sentence
    /// punctuation, at most 4 words) and before some dialogue; a clock time such as "10:30" is
    /// not a label.
    /// </summary>
    public static bool TryParseColonLine(string? text, out string speaker, out string dialogue)
    {
        speaker = string.Empty;
        dialogue = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        var colon = trimmed.IndexOfAny(ColonChars);
        if (colon <= 0 || colon > MaxSpeakerLength + 2)
        {
            return false;
        }

        if (char.IsDigit(trimmed[colon - 1]) && colon + 1 < trimmed.Length && char.IsDigit(trimmed[colon + 1]))
        {
            return false;
        }

        var label = trimmed[..colon].Trim();
        var rest = trimmed[(colon + 1)..].Trim();
        if (!IsSpeakerLabel(label) || rest.Length == 0)
        {
            return false;
        }

        speaker = label;
        dialogue = rest;
        return true;
    }

    /// <summary>
    /// Parses "tag speaker: dialogue" where the tag is optional (a leading bracketed group such as
    /// "[Radio]" or "(Radio)", or a dialogue dash). Out values: the tag (empty when none), the
    /// speaker, the dialogue.
    /// </summary>
    public static bool TryParseSpeakerDialogue(string? text, out string tag, out string speaker, out string dialogue)
    {
        tag = string.Empty;
        speaker = string.Empty;
        dialogue = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        var leadingTag = string.Empty;
        if (trimmed[0] is '[' or '(')
        {
            var close = trimmed.IndexOf(trimmed[0] == '[' ? ']' : ')');
            if (close > 1 && close <= 40)
            {
                leadingTag = trimmed[..(close + 1)];
                trimmed = trimmed[(close + 1)..].TrimStart();
            }
        }
        else if (trimmed[0] is '-' or '–' or '—' && trimmed.Length > 1 && trimmed[1] == ' ')
        {
            leadingTag = trimmed[..1];
            trimmed = trimmed[1..].TrimStart();
        }

        if (!TryParseColonLine(trimmed, out var parsedSpeaker, out var parsedDialogue))
        {
            return false;
        }

        // A bracketed speaker such as "[Bob]: hi" keeps its name only.
        if (!parsedSpeaker.Any(char.IsLetterOrDigit))
        {
            return false;
        }

        tag = leadingTag;
        speaker = parsedSpeaker;
        dialogue = parsedDialogue;
        return true;
    }

    /// <summary>
    /// Two OCR rows where the first is a standalone name ("KRATOS") and the second the dialogue.
    /// A known speaker matches directly (its listed spelling is returned); otherwise the header
    /// must read like a name.
    /// </summary>
    public static bool TryParseSpeakerHeader(string? header, string? body, IReadOnlyCollection<string>? knownSpeakers, out string speaker)
    {
        speaker = string.Empty;
        if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(body) || !body.Any(char.IsLetter))
        {
            return false;
        }

        var name = NormalizeSpeaker(header);
        if (name.Length < 2 || name.Length > 28 || IsSeparatorLine(header))
        {
            return false;
        }

        if (knownSpeakers != null && knownSpeakers.Count > 0 && TryMatchKnownSpeaker(name, knownSpeakers, out var known))
        {
            speaker = known;
            return true;
        }

        if (!IsSpeakerLabel(name) || !char.IsUpper(name[0]) || name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
        {
            return false;
        }

        // A header that ends like a sentence is dialogue, not a name.
        if (name[^1] is '.' or '!' or '?' or ',' or '…')
        {
            return false;
        }

        if (ScoreSpeakerName(name) < 5)
        {
            return false;
        }

        speaker = name;
        return true;
    }

    /// <summary>
    /// Builds the one-line subtitle for split-header mode: a first row that is a speaker header
    /// becomes "Speaker: dialogue"; otherwise the cleaned text. Null when nothing is left.
    /// </summary>
    public static string? ExtractSpeaker(string? text, IReadOnlyCollection<string>? knownSpeakers)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !IsSeparatorLine(line))
            .ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        if (lines.Count >= 2 && !TryParseColonLine(lines[0], out _, out _) &&
            TryParseSpeakerHeader(lines[0], lines[1], knownSpeakers, out var header))
        {
            var body = CleanDialogueText(string.Join('\n', lines.Skip(1)));
            return body == null ? null : header + ": " + body;
        }

        var cleaned = CleanDialogueText(string.Join('\n', lines));
        if (cleaned != null && knownSpeakers != null && knownSpeakers.Count > 0 &&
            TryParseColonLine(cleaned, out var speaker, out var dialogue) &&
            TryMatchKnownSpeaker(speaker, knownSpeakers, out var canonical))
        {
            return canonical + ": " + dialogue;
        }

        return cleaned;
    }

    /// <summary>
    /// Joins the lines of an OCR subtitle into one line: separator rows are dropped, quotes
    /// straightened and whitespace collapsed. Null when no letter or digit remains.
    /// </summary>
    public static string? CleanDialogueText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || IsSeparatorLine(line))
            {
                continue;
            }

            if (builder.Length > 0)
            {
                // A word hyphenated across the line break is joined back.
                if (builder[^1] == '-' && builder.Length > 1 && char.IsLetter(builder[^2]) && char.IsLower(line[0]))
                {
                    builder.Length--;
                }
                else
                {
                    builder.Append(' ');
                }
            }

            builder.Append(line);
        }

        var collapsed = CollapseWhitespace(NormalizeQuotes(builder.ToString()));
        return collapsed.Any(char.IsLetterOrDigit) ? collapsed : null;
    }

    /// <summary>The speaker label tidied: trailing colon, wrapping brackets and stray punctuation removed, spaces collapsed.</summary>
    public static string NormalizeSpeaker(string? speaker)
    {
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return string.Empty;
        }

        var text = CollapseWhitespace(NormalizeQuotes(speaker));
        text = text.Trim().TrimEnd(':', '：').Trim();
        text = text.Trim('[', ']', '(', ')', '<', '>', '"', '*', '-', '–', '—', '•', '·', '|', '_', ' ');
        return text.Trim();
    }

    /// <summary>Curly and prime quotes become straight ones.</summary>
    public static string NormalizeQuotes(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var chars = text.ToCharArray();
        var changed = false;
        for (var i = 0; i < chars.Length; i++)
        {
            var replacement = chars[i] switch
            {
                '‘' or '’' or '‚' or '‛' or '′' or '`' or '´' => '\'',
                '“' or '”' or '„' or '‟' or '″' or '«' or '»' => '"',
                _ => chars[i],
            };
            if (replacement != chars[i])
            {
                chars[i] = replacement;
                changed = true;
            }
        }

        return changed ? new string(chars) : text;
    }

    /// <summary>A row made only of rule characters, such as "-----" or "═══" or "• • •".</summary>
    public static bool IsSeparatorLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var marks = 0;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                return false;
            }

            if (ch is '-' or '_' or '=' or '~' or '.' or '·' or '•' or '*' or '—' or '–' or '─' or '━' or '═' or '|' or '+' or '…'
                || (ch >= '\u2500' && ch <= '\u257F'))
            {
                marks++;
                continue;
            }

            return false;
        }

        return marks >= 2;
    }

    /// <summary>Narration: dialogue that carries no speaker label.</summary>
    public static bool IsNarrationLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.Any(char.IsLetter))
        {
            return false;
        }

        if (TryParseSpeakerDialogue(text, out _, out var speaker, out _))
        {
            return string.Equals(NormalizeSpeaker(speaker), "Narrator", StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>A generic role used as a speaker ("Soldier", "Guard 2", "Old Man #1", "???").</summary>
    public static bool IsRoleSpeaker(string? text)
    {
        var name = NormalizeSpeaker(text);
        if (name.Length == 0)
        {
            return false;
        }

        if (RoleWords.Contains(name))
        {
            return true;
        }

        // A trailing number or "#n" marks one of several of the same role.
        var stripped = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd('#', ' ');
        if (stripped.Length < name.Length && RoleWords.Contains(stripped))
        {
            return true;
        }

        // "Imperial Soldier": a role noun led by one qualifier.
        var words = stripped.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 2 && RoleWords.Contains(words[1]);
    }

    /// <summary>
    /// The text (a name or a "Speaker: dialogue" line) names one of the known speakers: exact,
    /// spaces ignored, or one edit apart for names of 5+ letters. Out: the listed spelling.
    /// </summary>
    public static bool TryMatchKnownSpeaker(string? text, IReadOnlyCollection<string> knownSpeakers, out string matched)
    {
        matched = string.Empty;
        if (string.IsNullOrWhiteSpace(text) || knownSpeakers == null || knownSpeakers.Count == 0)
        {
            return false;
        }

        var name = TryParseColonLine(text, out var labelled, out _) ? NormalizeSpeaker(labelled) : NormalizeSpeaker(text);
        if (name.Length == 0)
        {
            return false;
        }

        var compact = name.Replace(" ", string.Empty);
        foreach (var known in knownSpeakers)
        {
            if (string.IsNullOrWhiteSpace(known))
            {
                continue;
            }

            if (string.Equals(known.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(known.Replace(" ", string.Empty), compact, StringComparison.OrdinalIgnoreCase))
            {
                matched = known.Trim();
                return true;
            }
        }

        if (compact.Length < 5)
        {
            return false;
        }

        var lower = compact.ToLowerInvariant();
        foreach (var known in knownSpeakers)
        {
            if (string.IsNullOrWhiteSpace(known))
            {
                continue;
            }

            var other = known.Replace(" ", string.Empty).ToLowerInvariant();
            if (Math.Abs(other.Length - lower.Length) <= 1 && EditDistance(lower, other) <= 1)
            {
                matched = known.Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How much a label reads like a character name: 0 for anything with digits or symbols;
    /// otherwise capitalisation (3), up to 6 for letters, 1 for a vowel, 1 for proper case, minus
    /// 2 for each word past the second. "Kratos" scores 11, "Kai" 8, "HP" low.
    /// </summary>
    public static int ScoreSpeakerName(string? name)
    {
        var text = NormalizeSpeaker(name);
        if (text.Length == 0)
        {
            return 0;
        }

        var letters = 0;
        var vowels = 0;
        var upper = 0;
        var lower = 0;
        foreach (var ch in text)
        {
            if (char.IsLetter(ch))
            {
                letters++;
                if ("aeiouyAEIOUY".Contains(ch) || ch > '\u007F')
                {
                    vowels++;
                }

                if (char.IsUpper(ch))
                {
                    upper++;
                }
                else if (char.IsLower(ch))
                {
                    lower++;
                }
            }
            else if (ch is not (' ' or '\'' or '-' or '.'))
            {
                return 0;
            }
        }

        if (letters < 2)
        {
            return 0;
        }

        var score = 0;
        if (char.IsUpper(text[0]))
        {
            score += 3;
        }

        score += Math.Min(letters, 6);
        if (vowels > 0)
        {
            score++;
        }

        if (upper > 0 && lower > 0)
        {
            score++;
        }

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        if (words > 2)
        {
            score -= 2 * (words - 2);
        }

        return Math.Max(0, score);
    }

    /// <summary>True when the two strings share any three-character run.</summary>
    public static bool SharesTrigram(string left, string right)
    {
        if (left == null || right == null || left.Length < 3 || right.Length < 3)
        {
            return false;
        }

        var trigrams = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i + 3 <= left.Length; i++)
        {
            trigrams.Add(left.Substring(i, 3));
        }

        for (var i = 0; i + 3 <= right.Length; i++)
        {
            if (trigrams.Contains(right.Substring(i, 3)))
            {
                return true;
            }
        }

        return false;
    }

    public static int LongestCommonSubsequenceLength(string left, string right)
    {
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return 0;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            for (var j = 1; j <= right.Length; j++)
            {
                current[j] = left[i - 1] == right[j - 1]
                    ? previous[j - 1] + 1
                    : Math.Max(previous[j], current[j - 1]);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Expands casual spoken forms word by word in an already normalised (lower-case, punctuation
    /// free) key: "gonna" becomes "going to", so both spellings share one key.
    /// </summary>
    public static string ExpandSpokenContractions(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text ?? string.Empty;
        }

        var words = text.Split(' ');
        var changed = false;
        for (var i = 0; i < words.Length; i++)
        {
            if (SpokenContractions.TryGetValue(words[i], out var expanded))
            {
                words[i] = expanded;
                changed = true;
            }
        }

        return changed ? string.Join(' ', words) : text;
    }

    private static bool IsSpeakerLabel(string label)
    {
        if (label.Length == 0 || label.Length > MaxSpeakerLength)
        {
            return false;
        }

        if (label.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > MaxSpeakerWords)
        {
            return false;
        }

        for (var i = 0; i < label.Length; i++)
        {
            var ch = label[i];
            if (ch is '.' or '!' or '?' or ',' or ';' or '"' or '“' or '”' or '…')
            {
                // A title abbreviation such as "Dr. Smith" or "Mr. T" keeps its dot.
                if (ch == '.' && IsTitleAbbreviationDot(label, i))
                {
                    continue;
                }

                return false;
            }
        }

        return label.Any(char.IsLetterOrDigit);
    }

    // The dot ends a capitalised word of at most 3 letters and a name follows it.
    private static bool IsTitleAbbreviationDot(string label, int index)
    {
        if (index + 1 >= label.Length || label[index + 1] != ' ')
        {
            return false;
        }

        var start = index;
        while (start > 0 && char.IsLetter(label[start - 1]))
        {
            start--;
        }

        var length = index - start;
        return length is >= 1 and <= 3 && char.IsUpper(label[start]) && (start == 0 || label[start - 1] == ' ');
    }

    private static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        var previousSpace = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!previousSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                previousSpace = true;
            }
            else
            {
                builder.Append(ch);
                previousSpace = false;
            }
        }

        return builder.ToString().TrimEnd();
    }

    private static int EditDistance(string left, string right)
    {
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var j = 0; j <= right.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }
}
