/*
 * Composes the text prompts sent to a translation model and parses the model's replies back into
 * strings. BuildTranslationPrompt serves one caption: it resolves a title and an era stance, adds
 * style and per-line pronoun hints from token scans of the current and previous source lines, then
 * lists glossary terms found in those lines and the last few history turns. BuildSystemPrompt and
 * BuildGlossarySection serve batches and filter the glossary against the batch texts instead.
 * ParseStringArray and ParseIndexedTranslations both strip an optional code fence and surrounding
 * text before reading JSON; the first throws on a count mismatch, while the second drops bad
 * entries. The class holds no mutable state, and its token tables are read-only.
 */
using System.Text;
using System.Text.Json;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Translation;
using Support;

namespace App;

/// <summary>
/// Builds translation prompts with localization-specific guardrails so models
/// preserve meaning, tone, glossary locks, and recent in-game context.
/// </summary>
internal static class PromptComposer
{
    /// <summary>
    /// Builds a single-line prompt for OCR caption translation.
    /// </summary>
    /// <param name="request">The source line and optional UI context for the active caption.</param>
    /// <returns>A prompt containing the target language, game context, glossary and recent history.</returns>
    public static string BuildTranslationPrompt(TranslationRequest request)
    {
        // The capacity is only a starting size; the builder grows past it when the glossary or
        // history is long.
        var builder = new StringBuilder(capacity: 1400);
        builder.AppendLine($"You are a professional localization translator (Netflix-quality) translating {request.SourceLanguage} to {request.TargetLanguage}.");
        builder.AppendLine("Translate INTELLIGENTLY - do NOT translate word-by-word.");
        builder.AppendLine("Capture the FULL MEANING, EMOTION, and NATURAL FLOW of the dialogue.");
        builder.AppendLine(LexiconCache.GetPrompt(12));

        // The title falls back in order: the request's own title, then the glossary's title, then
        // a catalog lookup by game id. An explicit request title therefore wins even when the
        // glossary names another game.
        var resolvedTitle = !string.IsNullOrWhiteSpace(request.GameTitle)
            ? request.GameTitle
            : !string.IsNullOrWhiteSpace(request.Glossary?.GameTitle)
                ? request.Glossary.GameTitle
                : KnownGameCatalog.ResolveTitle(request.GameId);
        var presetInstruction = request.Glossary?.StyleInstruction;
        // Cached era guidance on the request takes priority; otherwise the stance comes from the
        // catalog profile for this game and title.
        var arc = ResolveArc(request, resolvedTitle);
        // decisionOnly is meaningful only when this returns true, which means the preset could be
        // turned into a compact era-specific directive that replaces the raw preset text.
        var useDecisionOnly = PresetCatalog.TryBuildEraInstruction(presetInstruction, arc.PrimaryEra, out var decisionOnly);
        // The raw preset is appended later only when it exists and no compact directive was built,
        // so the two never appear together.
        var appendLegacyPresetInstruction = !string.IsNullOrWhiteSpace(presetInstruction) && !useDecisionOnly;

        // Style and pronoun directives go first, ahead of game context, glossary and history, so
        // the model reads the stance before the content.
        AppendStyleAndRelationshipDirectives(builder, request, arc, useDecisionOnly ? decisionOnly : null,
            appendLegacyPresetInstruction);

        // A resolved title suppresses the inferred-setting line; the arc's inferred title is used
        // only when no title resolved at all.
        if (!string.IsNullOrWhiteSpace(resolvedTitle))
        {
            builder.AppendLine($"Game context: {resolvedTitle}{HashHelper.LookupString(1665, 49462, 94, -1854578585)}");
        }
        else if (!string.IsNullOrWhiteSpace(arc.InferredSettingTitle))
        {
            builder.AppendLine($"Fictional setting (from prior lines): {arc.InferredSettingTitle}.");
        }

        if (!string.IsNullOrWhiteSpace(request.ScenePronounHint))
        {
            builder.AppendLine($"Scene speech pronoun convention: {request.ScenePronounHint.Trim()}");
        }

        if (appendLegacyPresetInstruction)
        {
            builder.AppendLine($"Style and tone instruction: {presetInstruction!.Trim()}");
        }

        // When the glossary is null, the lifted comparison against null is false, so the block is
        // skipped without a separate null check.
        if (request.Glossary?.Terms.Count > 0)
        {
            // Besides the current line, only the most recent history turn's source text is
            // searched for glossary terms.
            string? lastSource = request.RecentHistory is { Count: > 0 }
                ? request.RecentHistory[^1].SourceEn
                : null;
            // The glossary's enumeration order is kept, and at most 30 matches are listed; for
            // example, 45 matching terms yield the first 30.
            var relevantTerms = request.Glossary.Terms
                .Where(term => TermMatchesPromptContext(request.SourceText, lastSource, term.Key))
                .Take(30)
                .ToList();

            if (relevantTerms.Count > 0)
            {
                builder.AppendLine("GLOSSARY (must follow):");
                foreach (var kvp in relevantTerms)
                {
                    builder.AppendLine($"- {kvp.Key} => {kvp.Value}");
                }
            }
        }

        if (request.RecentHistory is { Count: > 0 })
        {
            builder.AppendLine("Recent conversation history (maintain consistency):");
            // Only the last four turns are shown, in their original order; with six turns, turns
            // three through six appear.
            foreach (var prev in request.RecentHistory.TakeLast(4))
            {
                builder.AppendLine($"EN: {prev.SourceEn}");
                // A blank earlier render produces an empty "VI: " line rather than omitting the
                // pair.
                builder.AppendLine($"VI: {RenderPreviousTurnForContext(prev.SourceEn, prev.TargetVi)}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Resolves era guidance, preferring values already cached in the request,
    /// else the preset catalog's profile for the game.
    /// </summary>
    private static PronounResolution ResolveArc(TranslationRequest request, string? resolvedTitle)
    {
        // Cached guidance short-circuits catalog parsing, so an era carried on the request
        // overrides the game's static profile.
        if (request.EraGuidance.HasValue)
        {
            return request.EraGuidance.Value;
        }

        // A default profile maps to the Initial stage, which makes the directive builder fall
        // through to the generic fragment. Any other profile maps to Converged with that primary
        // era, no secondary era and no inferred title.
        var profile = PresetCatalog.ParseEraProfile(request.GameId, resolvedTitle);
        return profile == SessionEraProfile.Default
            ? new PronounResolution(EraConvergenceStage.Initial, SessionEraProfile.Default,
                SessionEraProfile.Default, null, false)
            : new PronounResolution(EraConvergenceStage.Converged, profile,
                SessionEraProfile.Default, null, false);
    }

    /// <summary>
    /// Appends the per-game dialect/era rails followed by the per-line
    /// pronoun guidance.
    /// </summary>
    private static void AppendStyleAndRelationshipDirectives(
        StringBuilder builder,
        TranslationRequest request,
        PronounResolution arc,
        string? compactPresetDirective,
        bool includeLegacyPreset)
    {
        // A fixed lead-in always starts this section, and exactly one of the branches below
        // supplies the era text that follows it.
        builder.Append(HashHelper.LookupString(1675, 49738, 3, -1143994967));

        // The priority order is: compact preset directive, then a generic fragment when the raw
        // preset will be appended later, then a converging era, then a converged era, and finally
        // the generic fallback.
        if (compactPresetDirective != null)
        {
            builder.Append(compactPresetDirective);
        }
        else if (includeLegacyPreset)
        {
            builder.Append(LexiconCache.GetPrompt(13));
        }
        else if (arc.Stage == EraConvergenceStage.Converging && arc.PrimaryEra != SessionEraProfile.Default)
        {
            builder.Append(HashHelper.LookupString(1676, 49741, 63, -149594847));
            builder.Append(PresetCatalog.EraDisplayName(arc.PrimaryEra));
            // A secondary era is named only when it is set and differs from the primary; when both
            // are the same era, it is named once.
            if (arc.SecondaryEra != SessionEraProfile.Default && arc.SecondaryEra != arc.PrimaryEra)
            {
                builder.Append(HashHelper.LookupString(1677, 49804, 12, -333813055));
                builder.Append(PresetCatalog.EraDisplayName(arc.SecondaryEra));
            }
        }
        else if (arc.Stage == EraConvergenceStage.Converged && arc.PrimaryEra != SessionEraProfile.Default)
        {
            // A converged stance prints only the era's display name, without the converging
            // lead-in.
            builder.Append(PresetCatalog.EraDisplayName(arc.PrimaryEra));
        }
        else
        {
            builder.Append(LexiconCache.GetPrompt(14));
        }

        // Per-line guidance continues on the same line as the era text, and the single AppendLine
        // ends the whole section.
        AppendDynamicGuidance(builder, request);
        builder.AppendLine();
    }

    /// <summary>
    /// Appends pronoun and question guidance for the words found in the current line
    /// and, for short lines, in the previous source line.
    /// </summary>
    private static void AppendDynamicGuidance(StringBuilder builder, TranslationRequest request)
    {
        // A null source is treated as empty, so the scans and question checks below run on ""
        // without failing.
        var txt = request.SourceText ?? string.Empty;
        string lastSource = request.RecentHistory is { Count: > 0 } ? request.RecentHistory[^1].SourceEn : string.Empty;

        var hasSheHer = false;
        var hasHeHim = false;
        var hasTheyThem = false;
        var hasYou = false;
        var hasIt = false;
        var hasHonorific = false;
        // The "you", "it" and honorific flags can only come from this scan of the current line.
        AnalyzeLineForPromptHints(txt, includeGrammarFlags: true, ref hasSheHer, ref hasHeHim, ref hasTheyThem, ref hasYou, ref hasIt, ref hasHonorific);

        // Short lines borrow pronoun evidence from the previous source line.
        if (txt.Length < 28)
        {
            // For example, a 20-character line also scans the previous line, but only for the she,
            // he and they groups, because includeGrammarFlags is false.
            AnalyzeLineForPromptHints(lastSource, includeGrammarFlags: false, ref hasSheHer, ref hasHeHim, ref hasTheyThem, ref hasYou, ref hasIt, ref hasHonorific);
        }

        if (hasSheHer)
        {
            // Each detected group appends its own fragment in this fixed order, so several
            // fragments can stack for one line.
            builder.Append(LexiconCache.GetPrompt(16));
        }

        if (hasHeHim)
        {
            builder.Append(LexiconCache.GetPrompt(17));
        }

        if (hasTheyThem)
        {
            builder.Append(LexiconCache.GetPrompt(18));
        }

        if (hasYou)
        {
            builder.Append(LexiconCache.GetPrompt(19));
        }

        if (hasIt)
        {
            builder.Append(LexiconCache.GetPrompt(20));
        }

        if (hasHonorific)
        {
            builder.Append(LexiconCache.GetPrompt(21));
        }

        // When the line parses as speaker-prefixed, question detection looks only at the dialogue
        // part, so the speaker label cannot affect IsQuestion.
        var questionText = txt;
        if (SpeakerParser.TryParseSpeakerDialogue(txt, out _, out _, out var dialogue))
        {
            questionText = dialogue;
        }

        // A literal '?' anywhere in the full line, including inside a speaker label, counts on its
        // own.
        var hasQuestionMark = txt.Contains('?', StringComparison.Ordinal);
        if (hasQuestionMark || PronounRewriter.IsQuestion(questionText))
        {
            builder.Append(LexiconCache.GetPrompt(22));
        }

        // This extra fragment needs both a literal question mark and a she/he flag, and on short
        // lines that flag may come from the previous line. IsQuestion alone does not trigger it.
        if (hasQuestionMark && (hasSheHer || hasHeHim))
        {
            builder.Append(LexiconCache.GetPrompt(23));
        }
    }

    /// <summary>
    /// Builds the glossary section of a batch prompt, keeping only the terms that occur
    /// in the current batch texts, or the first terms when no texts are given.
    /// </summary>
    /// <param name="glossary">Active game glossary.</param>
    /// <param name="targetLanguage">Value named in the opening instruction.</param>
    /// <param name="texts">Current batch texts (empty for single-text renders).</param>
    public static string BuildGlossarySection(GameGlossary? glossary,
        string? targetLanguage, IReadOnlyList<string>? texts = null)
    {
        var builder = new StringBuilder();
        // A null targetLanguage is interpolated as empty text, leaving just the period.
        builder.AppendLine($"{HashHelper.LookupString(1678, 49816, 82, -883931893)}{targetLanguage}.");
        builder.AppendLine("Return ONLY the translated text, no explanations or notes.");
        builder.AppendLine("Do not narrate an English rewrite in VI brackets/parentheses and do not append stage notes after the Vietnamese line.");

        // With a null glossary, the catalog is asked to resolve a null game id.
        var resolvedGameTitle = !string.IsNullOrWhiteSpace(glossary?.GameTitle)
            ? glossary.GameTitle
            : KnownGameCatalog.ResolveTitle(glossary?.GameId);
        if (!string.IsNullOrWhiteSpace(resolvedGameTitle))
        {
            builder.AppendLine($"Game context: {resolvedGameTitle}{HashHelper.LookupString(1681, 50099, 75, -1624462149)}");
        }

        if (glossary?.Terms.Count > 0)
        {
            // With batch texts, a term is kept when any text contains it, ignoring case; for
            // example, the text "Open the Vault" keeps a term "vault". Without texts, the first 50
            // terms are kept unfiltered.
            var relevantTerms = (texts is { Count: > 0 }
                    ? glossary.Terms
                        .Where(term => texts.Any(text => text.Contains(term.Key, StringComparison.OrdinalIgnoreCase)))
                        .Take(50)
                    : glossary.Terms.Take(50))
                .ToList();
            if (relevantTerms.Count > 0)
            {
                // The header line is written only when at least one term survives the filter.
                builder.AppendLine(HashHelper.LookupString(1682, 50174, 9, -463166503));
                foreach (var kvp in relevantTerms)
                {
                    builder.AppendLine($"- {kvp.Key} => {kvp.Value}");
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Parses a model reply holding a JSON array of translated strings, accepting
    /// fenced code blocks and surrounding text. Throws when the count differs.
    /// </summary>
    public static IReadOnlyList<string> ParseStringArray(string response, int expectedCount)
    {
        // The same fence marker is used by both parsers below.
        var fence = HashHelper.LookupString(1570, 48039, 3, -70909527);
        var json = response.Trim();
        // When the reply opens with a fence, the first line is dropped together with any tag after
        // the fence, and everything from the last fence onward is cut.
        if (json.StartsWith(fence, StringComparison.Ordinal))
        {
            var newline = json.IndexOf('\n');
            if (newline >= 0)
            {
                json = json.Substring(newline + 1);
            }

            // The closing fence is searched after the opening line has been removed, so the
            // opening fence cannot match here. If the reply has no closing fence, nothing is cut.
            var closing = json.LastIndexOf(fence, StringComparison.Ordinal);
            if (closing >= 0)
            {
                json = json.Substring(0, closing);
            }

            json = json.Trim();
        }

        // Text outside the outermost brackets is dropped; for example, a reply reading Here:
        // ["a","b"] done becomes ["a","b"]. Without a bracket pair, the whole text goes to the
        // deserializer, which throws JsonException if it is not valid JSON.
        var start = json.IndexOf('[');
        var end = json.LastIndexOf(']');
        if (start >= 0 && end > start)
        {
            json = json.Substring(start, end + 1 - start);
        }

        var result = JsonSerializer.Deserialize<string[]>(json);
        // A JSON null literal and a wrong-length array both raise FormatException naming the two
        // counts; for example, expecting 3 and receiving 2 reports 2, and a null result reports 0.
        if (result == null || result.Length != expectedCount)
        {
            throw new FormatException(
                $"{HashHelper.LookupString(1684, 50189, 30, -1486865449)}{expectedCount}{HashHelper.LookupString(1683, 50183, 6, -1165871897)}{result?.Length ?? 0}.");
        }

        return result;
    }

    /// <summary>
    /// Builds the system prompt for batch translation, with optional pronoun guidance,
    /// sender hint, era directive and the glossary terms found in the batch.
    /// </summary>
    public static string BuildSystemPrompt(GameGlossary? glossary, string? targetLanguage, bool includePronounGuidance,
        string? senderHint = null, IReadOnlyList<string>? texts = null)
    {
        var builder = new StringBuilder(capacity: 900);
        builder.AppendLine($"{HashHelper.LookupString(1685, 50219, 78, -194439045)}{targetLanguage}.");
        builder.AppendLine(HashHelper.LookupString(1686, 50297, 101, -1656437485));
        builder.AppendLine(HashHelper.LookupString(1687, 50398, 131, -1077909141));
        builder.AppendLine("Translate INTELLIGENTLY - do NOT translate word-by-word.");
        builder.AppendLine(HashHelper.LookupString(1688, 50529, 189, -342705623));
        builder.AppendLine(HashHelper.LookupString(1689, 50718, 151, -34518325));

        // The pronoun flag chooses between the generic pronoun fragment, optionally followed by
        // the sender hint, and a single alternative line. The sender hint is ignored without
        // guidance.
        if (includePronounGuidance)
        {
            builder.AppendLine(LexiconCache.GetPrompt(15));
            if (!string.IsNullOrWhiteSpace(senderHint))
            {
                builder.AppendLine(
                    $"{HashHelper.LookupString(1690, 50869, 33, -2133356877)}{senderHint.Trim()}{HashHelper.LookupString(1691, 50902, 124, -107345667)}");
            }
        }
        else
        {
            builder.AppendLine(HashHelper.LookupString(1692, 51026, 73, -2078519027));
        }

        var resolvedGameTitle = !string.IsNullOrWhiteSpace(glossary?.GameTitle)
            ? glossary.GameTitle
            : KnownGameCatalog.ResolveTitle(glossary?.GameId);
        if (!string.IsNullOrWhiteSpace(resolvedGameTitle))
        {
            // Unlike BuildGlossarySection, this title line ends in a plain period.
            builder.AppendLine($"Game context: {resolvedGameTitle}.");
        }

        // The era name is added only with pronoun guidance and a non-default catalog profile.
        // Unlike BuildTranslationPrompt, no cached era guidance is consulted here.
        if (includePronounGuidance)
        {
            var profile = PresetCatalog.ParseEraProfile(glossary?.GameId, resolvedGameTitle);
            if (profile != SessionEraProfile.Default)
            {
                builder.AppendLine(PresetCatalog.EraDisplayName(profile));
            }
        }

        if (glossary?.Terms.Count > 0)
        {
            // This uses the same filtering as BuildGlossarySection, but with a cap of 40 terms.
            var relevantTerms = (texts is { Count: > 0 }
                    ? glossary.Terms
                        .Where(term => texts.Any(text => text.Contains(term.Key, StringComparison.OrdinalIgnoreCase)))
                        .Take(40)
                    : glossary.Terms.Take(40))
                .ToList();
            if (relevantTerms.Count > 0)
            {
                builder.AppendLine("GLOSSARY (must follow):");
                foreach (var kvp in relevantTerms)
                {
                    builder.AppendLine($"- {kvp.Key} => {kvp.Value}");
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Parses a model reply holding a JSON object that maps line indexes to translations.
    /// Indexes outside the expected range and empty translations are skipped.
    /// </summary>
    public static Dictionary<int, string> ParseIndexedTranslations(string response, int expectedCount)
    {
        var result = new Dictionary<int, string>();
        // An empty or blank reply returns an empty map instead of throwing, so callers must check
        // which indexes are missing.
        if (string.IsNullOrWhiteSpace(response))
        {
            return result;
        }

        var fence = HashHelper.LookupString(1570, 48039, 3, -70909527);
        var json = response.Trim();
        // The fence stripping is identical to ParseStringArray.
        if (json.StartsWith(fence, StringComparison.Ordinal))
        {
            var newline = json.IndexOf('\n');
            if (newline >= 0)
            {
                json = json.Substring(newline + 1);
            }

            var closing = json.LastIndexOf(fence, StringComparison.Ordinal);
            if (closing >= 0)
            {
                json = json.Substring(0, closing);
            }

            json = json.Trim();
        }

        // Braces take the place of brackets because an object is expected here.
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            json = json.Substring(start, end + 1 - start);
        }

        // Malformed JSON still throws from Parse; the using declaration disposes the document,
        // which rents pooled memory.
        using var document = JsonDocument.Parse(json);
        // A non-object root, such as an array, yields an empty map.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Keys must parse as integers in [0, expectedCount) and values must be JSON strings.
            // For example, with expectedCount 3, the keys "0", "3" and "x" keep only "0".
            if (int.TryParse(property.Name, out var index) && index >= 0 && index < expectedCount
                && property.Value.ValueKind == JsonValueKind.String)
            {
                // A null string value becomes empty, and the prefix is stripped before the blank
                // check, so a value that holds only a prefix is dropped.
                var text = StripLinePrefix(property.Value.GetString() ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The indexer assignment means that when two keys parse to the same index, the
                    // later one wins.
                    result[index] = text;
                }
            }
        }

        return result;
    }

    private static string StripLinePrefix(string text)
    {
        var trimmed = text.Trim();
        // Only one of the two leading labels is removed, checked in this order and ignoring case.
        // The cut lengths 4 and 5 equal the lengths passed to the two lookups, followed by any
        // whitespace after the label.
        if (trimmed.StartsWith(HashHelper.LookupString(1694, 51104, 4, -778437445), StringComparison.OrdinalIgnoreCase))
        {
            return trimmed.Substring(4).TrimStart();
        }

        if (trimmed.StartsWith(HashHelper.LookupString(1693, 51099, 5, -475313563), StringComparison.OrdinalIgnoreCase))
        {
            return trimmed.Substring(5).TrimStart();
        }

        return trimmed;
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Separators used to split a line into word tokens for pronoun detection.
    /// Hyphens, slashes, and apostrophes count as word breaks.
    /// </summary>
    private static readonly char[] PromptTokenDelimiters = { ' ', '\t', '\r', '\n', ',', '.', '!', '?', ';', ':', '"', '(', ')', '[', ']', '{', '}', '—', '–', '-', '/', '\\', '\'', '’' };

    /// <summary>
    /// Tokens are lowercased before array Contains, which compares ordinally, so only lowercase
    /// entries in these tables can ever match.
    /// </summary>
    private static readonly string[] SheHerTokens =
    {
        HashHelper.LookupString(1695, 51108, 3, -89639439),
        HashHelper.LookupString(246, 5176, 3, -2063992251),
        HashHelper.LookupString(1701, 51126, 4, -50717115),
        HashHelper.LookupString(1709, 51158, 7, -1142082879),
    };

    /// <summary>
    /// The groups are tested in she, he, they order, so a token present in several tables sets only
    /// the first group's flag.
    /// </summary>
    private static readonly string[] HeHimTokens =
    {
        HashHelper.LookupString(1697, 51114, 3, -1137754137),
        HashHelper.LookupString(245, 5173, 3, -1603982579),
        HashHelper.LookupString(1710, 51165, 7, -974101635),
        HashHelper.LookupString(1711, 51172, 2, -1185719537),
    };

    private static readonly string[] TheyThemTokens =
    {
        HashHelper.LookupString(1702, 51130, 4, -794243765),
        HashHelper.LookupString(1703, 51134, 4, -885387333),
        HashHelper.LookupString(1714, 51178, 5, -2093762903),
        HashHelper.LookupString(1716, 51188, 6, -1609953209),
        HashHelper.LookupString(1717, 51194, 10, -806946533),
    };

    /// <summary>
    /// This table is consulted only when grammar flags are enabled, which means only for the
    /// current line.
    /// </summary>
    private static readonly string[] YouTokens =
    {
        HashHelper.LookupString(1696, 51111, 3, -1248295905),
        HashHelper.LookupString(1718, 51204, 9, -1315386165),
        HashHelper.LookupString(1704, 51138, 4, -656437949),
        HashHelper.LookupString(1712, 51174, 2, -835612597),
        HashHelper.LookupString(1713, 51176, 2, -1801328207),
        HashHelper.LookupString(1706, 51146, 4, -722488451),
    };

    /// <summary>
    /// Apostrophes are delimiters, so a contraction splits into this stem and a following suffix
    /// token. The stem counts as "you" only when the suffix comes next.
    /// </summary>
    private static readonly string ContractionStemToken = HashHelper.LookupString(1699, 51120, 3, -523213393);

    private static readonly string ContractionSuffixToken = HashHelper.LookupString(140, 3499, 1, -1133328505);

    private static readonly string ItToken = HashHelper.LookupString(260, 5366, 7, -1866888719);

    /// <summary>
    /// Honorifics are checked last in the chain, so a token that is also a "you" token sets only
    /// hasYou.
    /// </summary>
    private static readonly string[] HonorificTokens =
    {
        HashHelper.LookupString(1698, 51117, 3, -614825431),
        HashHelper.LookupString(1700, 51123, 3, -949906219),
        HashHelper.LookupString(1705, 51142, 4, -1246402527),
        HashHelper.LookupString(1707, 51150, 4, -372098579),
        HashHelper.LookupString(1708, 51154, 4, -1518346947),
        HashHelper.LookupString(669, 20711, 2, -338785249),
        HashHelper.LookupString(1715, 51183, 5, -494710165),
    };

    /// <summary>
    /// A blank term never matches, since every string would contain it.
    /// </summary>
    private static bool TermMatchesPromptContext(string? sourceText, string? lastSourceEn, string term)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return false;
        }

        // && binds tighter than ||, so the term matches when it appears as a substring of either
        // line, ignoring case. Being a substring match, short terms can also match inside longer
        // words.
        return !string.IsNullOrWhiteSpace(sourceText)
               && sourceText!.Contains(term, StringComparison.OrdinalIgnoreCase)
               || !string.IsNullOrWhiteSpace(lastSourceEn)
               && lastSourceEn!.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renders a prior Vietnamese render for context, prefixed with the speaker of the
    /// source line when the render does not name a speaker itself.
    /// </summary>
    private static string RenderPreviousTurnForContext(string sourceEn, string? targetVi)
    {
        // A blank render becomes an empty string rather than a bare speaker prefix.
        if (string.IsNullOrWhiteSpace(targetVi))
        {
            return string.Empty;
        }

        var target = targetVi.Trim();
        // The source's speaker is added only when the source has a non-blank speaker and the
        // render lacks one of its own, which avoids naming the speaker twice.
        if (SpeakerParser.TryParseSpeakerDialogue(sourceEn, out _, out var speaker, out _)
            && !string.IsNullOrWhiteSpace(speaker)
            && (!SpeakerParser.TryParseSpeakerDialogue(target, out _, out var targetSpeaker, out _)
                || string.IsNullOrWhiteSpace(targetSpeaker)))
        {
            // A fixed separator joins the speaker and the render.
            return speaker + HashHelper.LookupString(553, 13129, 2, -2058544921) + target;
        }

        return target;
    }

    private static void AnalyzeLineForPromptHints(
        string? line,
        bool includeGrammarFlags,
        ref bool hasSheHer,
        ref bool hasHeHim,
        ref bool hasTheyThem,
        ref bool hasYou,
        ref bool hasIt,
        ref bool hasHonorific)
    {
        // A blank line leaves every flag untouched; the flags are only ever set to true, so
        // results from the two scans accumulate.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // RemoveEmptyEntries drops the empty strings produced by consecutive delimiters such as ",
        // ".
        var spans = line.Split(PromptTokenDelimiters, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < spans.Length; i++)
        {
            var token = spans[i].ToLowerInvariant();

            if (SheHerTokens.Contains(token))
            {
                hasSheHer = true;
                continue;
            }

            if (HeHimTokens.Contains(token))
            {
                hasHeHim = true;
                continue;
            }

            if (TheyThemTokens.Contains(token))
            {
                hasTheyThem = true;
                continue;
            }

            // The pronoun groups are checked before this gate, so a scan without grammar flags
            // still sets them.
            if (!includeGrammarFlags)
            {
                continue;
            }

            // The else-if chain sets at most one grammar flag per token.
            if (YouTokens.Contains(token))
            {
                hasYou = true;
            }
            else if (token == ContractionStemToken)
            {
                // The next token is compared raw, but ignoring case, so an uppercase suffix still
                // matches.
                if (i + 1 < spans.Length
                    && string.Equals(spans[i + 1], ContractionSuffixToken, StringComparison.OrdinalIgnoreCase))
                {
                    hasYou = true;
                }
            }
            else if (token == ItToken)
            {
                hasIt = true;
            }
            else if (HonorificTokens.Contains(token))
            {
                hasHonorific = true;
            }
        }
    }
}
