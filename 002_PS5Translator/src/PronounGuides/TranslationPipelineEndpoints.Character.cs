/*
 * Pulls JSON out of free-form reply text and turns it into pronoun guides and per-pair pronoun
 * estimates, and builds the plain-text context block that goes with a speaker/listener pair.
 * ExtractBodyText cuts the text down to its body, then both parsers slice from the first '{' to
 * the last '}' and read named properties, sending pair objects through ParsePronounPair.
 * ResolvePronounContext then takes a parsed estimate and overrides genders and the "Other" form
 * using titles in names and pronoun hints found in recent lines. Any parse failure comes back as
 * false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DictionaryCatalog;
using Support;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    /// <summary>
    /// Sets GameId to host before any parsing, so guide is never null, even when the method returns
    /// false.
    /// </summary>
    private static bool TryParseGuideDocument(string host, string prompt, out PS5Translator.Core.Pronouns.PronounGuideDocument guide)
    {
        guide = new PS5Translator.Core.Pronouns.PronounGuideDocument
        {
            GameId = host
        };
        // Example of the slice: in "Here: {"a":1} done" the '{' is at index 6 and the last '}' is
        // at 12, so Substring(6, 7) leaves {"a":1}. Any prose before or after the object is
        // dropped.
        string trimmed = ExtractBodyText(prompt);
        int num = trimmed.IndexOf('{');
        int num2 = trimmed.LastIndexOf('}');
        // num2 <= num covers both a missing closing brace and a '}' that appears only before the
        // first '{'.
        if (num < 0 || num2 <= num)
        {
            return false;
        }
        trimmed = trimmed.Substring(num, num2 + 1 - num);
        try
        {
            JsonDocument jsonDocument = JsonDocument.Parse(trimmed);
            try
            {
                JsonElement rootElement = jsonDocument.RootElement;
                JsonElement value2;
                // A "characters" value that is not an object is ignored without error, and parsing
                // goes on to "pairs".
                if (rootElement.TryGetProperty("characters", out value2) && value2.ValueKind == JsonValueKind.Object)
                {
                    using JsonElement.ObjectEnumerator enumerator = value2.EnumerateObject();
                    while (enumerator.MoveNext())
                    {
                        JsonProperty current = enumerator.Current;
                        string speaker = current.Name.Trim();
                        // Names are trimmed first. Entries with a name shorter than 2 or longer
                        // than 32 characters, or with a non-object value, are skipped. Two keys
                        // that trim to the same name end with the later one winning, because the
                        // indexer overwrites.
                        if (speaker.Length >= 2 && speaker.Length <= 32 && current.Value.ValueKind == JsonValueKind.Object)
                        {
                            string gender = NormalizeGenderLabel(ReadStringProperty(current.Value, "gender"));
                            // The age field goes through NormalizeGender, which maps age words to
                            // "young", "other" or a default.
                            string age = NormalizeGender(ReadStringProperty(current.Value, "age"));
                            string defaultTone = ToneToSubjectPronoun(ReadStringProperty(current.Value, "default_tone"), null);
                            // A role that is missing or only whitespace is stored as null, not as
                            // an empty string.
                            string text = ReadStringProperty(current.Value, "role")?.Trim();
                            guide.Characters[speaker] = new PS5Translator.Core.Pronouns.PronounCharacterProfile
                            {
                                Gender = gender,
                                Age = age,
                                DefaultTone = defaultTone,
                                Role = (string.IsNullOrWhiteSpace(text) ? null : text)
                            };
                        }
                    }
                }
                if (rootElement.TryGetProperty("pairs", out var value) && value.ValueKind == JsonValueKind.Object)
                {
                    using JsonElement.ObjectEnumerator enumerator = value.EnumerateObject();
                    while (enumerator.MoveNext())
                    {
                        JsonProperty item = enumerator.Current;
                        // Keys that TrySplitPair rejects are skipped. Accepted ones are stored
                        // under the rebuilt key "speaker->listener", so differently written keys
                        // for the same pair collide and the last one wins.
                        if (TrySplitPair(item.Name, out var speaker2, out var listener))
                        {
                            // ParsePronounPair returns null for non-objects and for rules with no
                            // self, no other and an unknown tone. Such pairs are not stored.
                            PS5Translator.Core.Pronouns.PronounPairRule pronounPairRule = ParsePronounPair(item.Value);
                            if (pronounPairRule != null)
                            {
                                guide.Pairs[$"{speaker2}->{listener}"] = pronounPairRule;
                            }
                        }
                    }
                }
                // A well-formed object with neither section yields false, even though guide
                // already holds GameId.
                return guide.Characters.Count > 0 || guide.Pairs.Count > 0;
            }
            finally
            {
                // Disposal sits in finally, so the document is released on every return path
                // inside the try.
                jsonDocument?.Dispose();
            }
        }
        catch
        {
            // Malformed JSON or an exception from any helper ends here as false. guide may already
            // hold the entries read before the failure.
            return false;
        }
    }

    /// <summary>
    /// Starts from every value in baseEstimate. Each direction is adjusted only when its trigger
    /// fires, and both ages are passed through unchanged. The listener-side trigger uses a hint
    /// from lines spoken by speaker.
    /// </summary>
    private static PairContext ResolvePronounContext(string speaker, string listener, List<RecentLine> history, PairContext baseEstimate)
    {
        string speakerGender = baseEstimate.SpeakerGender;
        string listenerGender = baseEstimate.ListenerGender;
        PS5Translator.Core.Pronouns.PronounPairRule forward = baseEstimate.Forward;
        PS5Translator.Core.Pronouns.PronounPairRule reverse = baseEstimate.Reverse;
        string text = FindSpeakerPronounHint(speaker, history);
        if (StartsWithMaleTitle(listener) || text != null)
        {
            // Either trigger sets the same fixed looked-up label, whichever one matched.
            listenerGender = HashHelper.LookupString(1291, 38895, 4, -34105443);
            if (forward != null)
            {
                string text2 = forward.Other?.Trim().ToLowerInvariant();
                // The hint is compared ignoring case, and the listener name is checked for the
                // same word as a whole word. Only when one of these holds is forward.Other
                // rewritten.
                bool flag = string.Equals(text, HashHelper.LookupString(263, 5386, 5, -1419590969), StringComparison.OrdinalIgnoreCase)
                    || ContainsWholeWord(listener, HashHelper.LookupString(2854, 73573, 5, -499830081));
                if (flag)
                {
                    // A null Self becomes empty so the equality checks below compare strings
                    // rather than null.
                    string text3 = forward.Self?.Trim().ToLowerInvariant() ?? string.Empty;
                    // When Self is one of two values, Other is replaced by one fixed value no
                    // matter what it held before.
                    if (text3 == HashHelper.LookupString(2653, 71457, 3, -1286208609) || text3 == HashHelper.LookupString(2668, 71519, 5, -1516301019))
                    {
                        text2 = HashHelper.LookupString(2660, 71483, 4, -630475225);
                    }
                    else if (text2 == HashHelper.LookupString(2856, 73583, 3, -639700201) || text2 == HashHelper.LookupString(2857, 73586, 5, -1115177021)
                        || text2 == HashHelper.LookupString(2664, 71498, 3, -1094601143) || text2 == HashHelper.LookupString(2663, 71494, 4, -868079243)
                        || text2 == HashHelper.LookupString(2665, 71501, 3, -1322882709) || text2 == HashHelper.LookupString(2690, 71667, 5, -566012525))
                    {
                        // When the current Other is one of the six listed values, a second word,
                        // from the hint or as a whole word in the listener name, picks between two
                        // replacements.
                        bool flag2 = string.Equals(text, HashHelper.LookupString(235, 4976, 6, -677333593), StringComparison.OrdinalIgnoreCase)
                            || ContainsWholeWord(listener, HashHelper.LookupString(2853, 73567, 6, -574163615));
                        text2 = flag2 ? HashHelper.LookupString(2659, 71479, 4, -109312813) : HashHelper.LookupString(2670, 71530, 5, -658869409);
                    }
                    else
                    {
                        // Any other current Other, including null, falls to a single default
                        // replacement.
                        text2 = HashHelper.LookupString(2658, 71476, 3, -1467538747);
                    }
                    // The assignment goes to the rule object itself, so the rule reached through
                    // baseEstimate.Forward shows the same change.
                    forward.Other = text2;
                }
            }
        }
        // Mirror of the block above with the roles swapped: the hint comes from lines spoken by
        // listener, the title check runs on speaker, and the reverse rule is the one adjusted.
        string text4 = FindSpeakerPronounHint(listener, history);
        if (StartsWithMaleTitle(speaker) || text4 != null)
        {
            speakerGender = HashHelper.LookupString(1291, 38895, 4, -34105443);
            if (reverse != null)
            {
                string text5 = reverse.Other?.Trim().ToLowerInvariant();
                bool flag3 = string.Equals(text4, HashHelper.LookupString(263, 5386, 5, -1419590969), StringComparison.OrdinalIgnoreCase)
                    || ContainsWholeWord(speaker, HashHelper.LookupString(2854, 73573, 5, -499830081));
                if (flag3)
                {
                    string text6 = reverse.Self?.Trim().ToLowerInvariant() ?? string.Empty;
                    if (text6 == HashHelper.LookupString(2653, 71457, 3, -1286208609) || text6 == HashHelper.LookupString(2668, 71519, 5, -1516301019))
                    {
                        text5 = HashHelper.LookupString(2660, 71483, 4, -630475225);
                    }
                    else if (text5 == HashHelper.LookupString(2856, 73583, 3, -639700201) || text5 == HashHelper.LookupString(2857, 73586, 5, -1115177021)
                        || text5 == HashHelper.LookupString(2664, 71498, 3, -1094601143) || text5 == HashHelper.LookupString(2663, 71494, 4, -868079243)
                        || text5 == HashHelper.LookupString(2665, 71501, 3, -1322882709) || text5 == HashHelper.LookupString(2690, 71667, 5, -566012525))
                    {
                        bool flag4 = string.Equals(text4, HashHelper.LookupString(235, 4976, 6, -677333593), StringComparison.OrdinalIgnoreCase)
                            || ContainsWholeWord(speaker, HashHelper.LookupString(2853, 73567, 6, -574163615));
                        text5 = flag4 ? HashHelper.LookupString(2659, 71479, 4, -109312813) : HashHelper.LookupString(2670, 71530, 5, -658869409);
                    }
                    else
                    {
                        text5 = HashHelper.LookupString(2658, 71476, 3, -1467538747);
                    }
                    reverse.Other = text5;
                }
            }
        }
        return new PairContext(speakerGender, baseEstimate.SpeakerAge, listenerGender, baseEstimate.ListenerAge, forward, reverse);
    }

    /// <summary>
    /// Walks history from newest to oldest and looks only at non-blank lines whose Speaker equals
    /// speaker, ignoring case. The first such line matching SecondaryPattern stops the search with
    /// null, even if older lines would match PrimaryPattern. Lines matching neither are passed
    /// over.
    /// </summary>
    private static string? FindSpeakerPronounHint(string speaker, List<RecentLine> history)
    {
        for (int num = history.Count - 1; num >= 0; num--)
        {
            RecentLine gw2 = history[num];
            if (string.Equals(gw2.Speaker, speaker, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(gw2.SourceEn))
            {
                if (SecondaryPattern().IsMatch(gw2.SourceEn))
                {
                    return null;
                }
                Match match = PrimaryPattern().Match(gw2.SourceEn);
                if (match.Success)
                {
                    // Returns the named group of the first primary match, trimmed and lowercased.
                    return match.Groups[HashHelper.LookupString(2910, 76690, 3, -566717119)].Value.Trim().ToLowerInvariant();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// An explicit gameTitle wins over the catalog lookup by host. When both are blank, the title
    /// line is left out and the block starts with the Speaker line.
    /// </summary>
    private static string BuildPromptContext(string host, string gameTitle, string speaker, string listener, List<RecentLine> sceneHistory)
    {
        StringBuilder stringBuilder = new StringBuilder();
        string text = (!string.IsNullOrWhiteSpace(gameTitle) ? gameTitle : KnownGameCatalog.ResolveTitle(host));
        if (!string.IsNullOrWhiteSpace(text))
        {
            stringBuilder.AppendLine($"{HashHelper.LookupString(2911, 76693, 12, -12243705)}{text}");
        }
        stringBuilder.AppendLine($"Speaker: {speaker}");
        stringBuilder.AppendLine($"Listener: {listener}");
        // A fixed header line separates the pair lines from the history lines.
        stringBuilder.AppendLine(HashHelper.LookupString(2914, 76724, 24, -1518124319));
        // Only the last six lines go in, oldest first. With 10 lines in sceneHistory, entries at
        // indices 4 through 9 are written.
        foreach (RecentLine item in sceneHistory.TakeLast(6))
        {
            stringBuilder.AppendLine($"{item.Speaker}: {item.SourceEn}");
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Drops everything up to and including the last "&lt;/think&gt;", ignoring case. If the rest
    /// then starts with a ``` fence, it removes the first line and everything from the last ```
    /// onward. For example, "```json\n{}\n```" becomes "{}".
    /// </summary>
    private static string ExtractBodyText(string content)
    {
        string text = content.Trim();
        int num = text.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        if (num >= 0)
        {
            text = text.Substring(num + "</think>".Length).Trim();
        }
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            int num2 = text.IndexOf('\n');
            if (num2 >= 0)
            {
                text = text.Substring(num2 + 1, text.Length - num2 - 1);
            }
            // With no newline after an opening fence, LastIndexOf finds that same fence at index
            // 0, so the result is empty.
            int num3 = text.LastIndexOf("```", StringComparison.Ordinal);
            if (num3 >= 0)
            {
                text = text.Substring(0, num3);
            }
            text = text.Trim();
        }
        return text;
    }

    /// <summary>
    /// estimate is null on every false return. Success needs at least one of forward or reverse to
    /// parse to a rule.
    /// </summary>
    private static bool TryParsePronounContext(string session, out PairContext? estimate)
    {
        estimate = null;
        string text = ExtractBodyText(session);
        int num = text.IndexOf('{');
        int num2 = text.LastIndexOf('}');
        if (num < 0 || num2 <= num)
        {
            return false;
        }
        text = text.Substring(num, num2 + 1 - num);
        try
        {
            JsonDocument jsonDocument = JsonDocument.Parse(text);
            try
            {
                JsonElement rootElement = jsonDocument.RootElement;
                string speakerGender = NormalizeGenderLabel(ReadStringProperty(rootElement, "speaker_gender"));
                string speakerAge = NormalizeGender(ReadStringProperty(rootElement, "speaker_age"));
                string listenerGender = NormalizeGenderLabel(ReadStringProperty(rootElement, "listener_gender"));
                string listenerAge = NormalizeGender(ReadStringProperty(rootElement, "listener_age"));
                // Without a "forward" object, the root itself is read as the pair rule, so a flat
                // reply with self/other/tone at the top level still gives a forward rule. Reverse
                // is read only from an explicit "reverse" property.
                PS5Translator.Core.Pronouns.PronounPairRule forward = ((!rootElement.TryGetProperty("forward", out var value)) ? ParsePronounPair(rootElement) : ParsePronounPair(value));
                PS5Translator.Core.Pronouns.PronounPairRule reverse = ((!rootElement.TryGetProperty("reverse", out var value2)) ? null : ParsePronounPair(value2));
                if (forward == null && reverse == null)
                {
                    return false;
                }
                estimate = new PairContext(speakerGender, speakerAge, listenerGender, listenerAge, forward, reverse);
                return true;
            }
            finally
            {
                jsonDocument?.Dispose();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps age words after trimming and lowercasing. Three listed words plus one looked-up value
    /// give "young", three plus one give "other", and anything else, including null, gives a
    /// looked-up default.
    /// </summary>
    private static string NormalizeGender(string? raw)
    {
        string? text = raw?.Trim().ToLowerInvariant();
        if (text == "young" || text == "child" || text == "teen" || text == HashHelper.LookupString(1310, 38971, 3, -1799226093))
        {
            return "young";
        }
        if (text == "other" || text == "elder" || text == "old" || text == HashHelper.LookupString(1313, 38982, 6, -9233327))
        {
            return "other";
        }
        return HashHelper.LookupString(1163, 36349, 5, -814648393);
    }

    /// <summary>
    /// Self and other are normalized together by reference before the emptiness check. The tone
    /// comes from the "tone" text combined with a nullable boolean property.
    /// </summary>
    private static PS5Translator.Core.Pronouns.PronounPairRule? ParsePronounPair(JsonElement rule)
    {
        if (rule.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string self = ReadStringProperty(rule, "self");
        string other = ReadStringProperty(rule, "other");
        NormalizePronounPair(ref self, ref other);
        string tone = ToneToSubjectPronoun(ReadStringProperty(rule, "tone"), ReadNullableBool(rule, HashHelper.LookupString(2775, 72505, 6, -406026719)));
        // null is returned only when all three are empty, so a rule carrying only a tone is kept.
        if (self == null && other == null && tone == "unknown")
        {
            return null;
        }
        return new PS5Translator.Core.Pronouns.PronounPairRule
        {
            Self = self,
            Other = other,
            Tone = tone
        };
    }
}
