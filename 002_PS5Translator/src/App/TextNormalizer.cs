/*
 * Cleans translated text for speech and subtitles. Every public entry point first replaces short
 * square-bracketed runs with spaces, and CleanSegment then strips symbol runs and extra
 * whitespace, dropping any piece with no letter or digit. NormalizeForSpeech returns one cleaned
 * string, ParseDialogue splits text into utterances that carry speaker names forward, and
 * SplitIntoChunks joins lines and hands them to WrapText, which cuts at punctuation or spaces
 * within a length limit.
 */
using System.Text;
using System.Text.RegularExpressions;
using PS5Translator.Core.Tts;

namespace App;

public static partial class TextNormalizer
{
    /// <summary>
    /// Only brackets holding 1 to 64 characters with no inner closing bracket are removed. Longer
    /// bracketed text is kept.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]{1,64}\]", RegexOptions.Compiled)]
    private static partial Regex BracketedTextRegex();

    [GeneratedRegex(@"[\u2022•*_|~`^=\\]+", RegexOptions.Compiled)]
    private static partial Regex SymbolRunRegex();

    [GeneratedRegex(@"\s{2,}", RegexOptions.Compiled)]
    private static partial Regex WhitespaceRunRegex();

    /// <summary>
    /// The split points are the whitespace after sentence-ending punctuation, or a dash set off by
    /// spaces at the line start. They count only when followed by a capitalised label of up to
    /// three words, a colon and some text. The label sits inside a lookahead, so it stays at the
    /// start of the next segment for SpeakerParser to read.
    /// </summary>
    [GeneratedRegex(@"(?:(?<=[.!?…])\s+|(?:^|\s+)[—–\-]\s+)(?=(?:[A-Z\p{Lu}][A-Za-zÀ-ỹ0-9'’.\-#]{0,18}(?:\s+[A-Za-zÀ-ỹ0-9'’.\-#]{1,14}){0,2}):\s*\S)", RegexOptions.Compiled)]
    private static partial Regex SpeakerBoundaryRegex();

    public static string NormalizeForSpeech(string translatedVi, bool keepSpeakerPrefix = false)
    {
        if (string.IsNullOrWhiteSpace(translatedVi))
            return string.Empty;

        string text = BracketedTextRegex().Replace(translatedVi, " ").Trim();
        if (text.Length == 0)
            return string.Empty;

        if (!keepSpeakerPrefix)
        {
            int stripped = 0;
            // At most two leading speaker prefixes are removed. Each pass keeps the rest that
            // SpeakerParser returns.
            while (stripped < 2 && SpeakerParser.TryParseColonLine(text, out _, out string rest))
            {
                text = rest.Trim();
                stripped++;
            }
        }

        return CleanSegment(text);
    }

    public static IReadOnlyList<DialogueUtterance> ParseDialogue(
        string text,
        string? currentSpeaker = null,
        bool includeSpeaker = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<DialogueUtterance>();

        string normalized = BracketedTextRegex().Replace(text, " ")
            .Replace("<br>", "\n")
            .Replace('\r', '\n')
            .Trim();
        if (normalized.Length == 0)
            return Array.Empty<DialogueUtterance>();

        List<DialogueUtterance> list = new List<DialogueUtterance>();
        string[] lines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The speaker is carried across segments and lines, seeded from currentSpeaker, so a line
        // without its own label is credited to the last one seen.
        string? lastSpeaker = !string.IsNullOrWhiteSpace(currentSpeaker) ? currentSpeaker.Trim() : null;

        for (int i = 0; i < lines.Length; i++)
        {
            string[] segments = SpeakerBoundaryRegex().Split(lines[i]);
            for (int j = 0; j < segments.Length; j++)
            {
                string segment = segments[j].Trim().TrimStart('—', '–', '-', ' ');
                if (segment.Length == 0)
                    continue;

                string? speaker = null;
                string body = segment;
                if (SpeakerParser.TryParseColonLine(segment, out string parsedSpeaker, out string parsedBody))
                {
                    speaker = parsedSpeaker.Trim();
                    lastSpeaker = speaker;
                    body = parsedBody.Trim();
                    // A second prefix naming the same speaker (ignoring case) is dropped once, so
                    // "A: A: hi" yields the body "hi".
                    if (SpeakerParser.TryParseColonLine(body, out string repeatedSpeaker, out string repeatedBody)
                        && string.Equals(repeatedSpeaker.Trim(), speaker, StringComparison.OrdinalIgnoreCase))
                        body = repeatedBody.Trim();
                }
                else if (!string.IsNullOrWhiteSpace(lastSpeaker))
                {
                    speaker = lastSpeaker;
                }

                string cleaned = CleanSegment(body);
                if (cleaned.Length == 0)
                    continue;

                // The speaker name is prefixed to the spoken text only when requested and known.
                // The DialogueUtterance still records the speaker either way.
                string spoken = includeSpeaker && !string.IsNullOrWhiteSpace(speaker) ? speaker + ": " + cleaned : cleaned;
                list.Add(new DialogueUtterance(speaker, spoken));
            }
        }

        return list;
    }

    public static IReadOnlyList<string> SplitIntoChunks(
        string translatedVi,
        int maxChunkLength = 220)
    {
        if (string.IsNullOrWhiteSpace(translatedVi))
            return Array.Empty<string>();

        string normalized = BracketedTextRegex().Replace(translatedVi, " ")
            .Replace("<br>", "\n")
            .Replace('\r', '\n')
            .Trim();
        if (normalized.Length == 0)
            return Array.Empty<string>();

        string[] lines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        StringBuilder builder = new StringBuilder(normalized.Length + 16);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = CleanSegment(lines[i]);
            if (line.Length == 0)
                continue;

            if (builder.Length > 0)
            {
                char last = builder[builder.Length - 1];
                if (last != '.' && last != '!' && last != '?' && last != ':' && last != ';' && last != '…')
                    builder.Append(" ");
                else
                    builder.Append(' ');
            }

            builder.Append(line);
        }

        if (builder.Length == 0)
            return Array.Empty<string>();

        // The chunk length is bounded to 80–320 before wrapping, whatever the caller passes.
        return WrapText(builder.ToString(), Math.Clamp(maxChunkLength, 80, 320));
    }

    private static string CleanSegment(string segment)
    {
        string text = SymbolRunRegex().Replace(segment, " ");
        // After collapsing whitespace, edge spaces, dashes and quotes are trimmed. Any "<br>" left
        // at this point becomes a comma pause.
        text = WhitespaceRunRegex().Replace(text, " ").Trim(' ', '-', '—', '"', '\'');
        text = text.Replace("<br>", ", ").Replace("<BR>", ", ");

        // A segment made only of punctuation or symbols returns empty, which callers treat as
        // nothing to add.
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsLetterOrDigit(text[i]))
                return text;
        }

        return string.Empty;
    }

    public static IReadOnlyList<string> WrapText(
        string text,
        int maxLength = 175)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        string trimmed = text.Trim();
        if (trimmed.Length <= maxLength)
            return [trimmed];

        List<string> list = new List<string>();
        int position = 0;
        while (position < trimmed.Length)
        {
            int start;
            for (start = position; start < trimmed.Length && char.IsWhiteSpace(trimmed[start]); start++)
            {
            }

            if (start >= trimmed.Length)
                break;

            if (trimmed.Length - start <= maxLength)
            {
                string rest = trimmed.Substring(start, trimmed.Length - start).Trim();
                if (rest.Length > 0)
                    list.Add(rest);

                break;
            }

            // At this point more than maxLength characters remain, so index limit is in range. The
            // backward scans stop above start + maxLength/3, so for 175 they check indexes 175
            // down to 59. Sentence punctuation is tried first, then commas or colons, and the cut
            // keeps the mark in the piece.
            int limit = start + maxLength;
            int cut = -1;
            for (int index = limit; index > start + maxLength / 3; index--)
            {
                char c = trimmed[index];
                if (c == '!' || c == '.' || c == ';' || c == '?')
                {
                    cut = index + 1;
                    break;
                }
            }

            if (cut < 0)
            {
                for (int index = limit; index > start + maxLength / 3; index--)
                {
                    char c = trimmed[index];
                    if (c == ',' || c == ':')
                    {
                        cut = index + 1;
                        break;
                    }
                }
            }

            if (cut < 0)
            {
                // When no punctuation is found, the cut falls at the last space at or before
                // limit. A hard cut at limit is used only when there is no such space after start.
                int space = trimmed.LastIndexOf(' ', limit);
                cut = ((space > start) ? space : limit);
            }

            string piece = trimmed.Substring(start, cut - start).Trim();
            if (piece.Length > 0)
                list.Add(piece);

            position = cut;
        }

        return list;
    }
}
