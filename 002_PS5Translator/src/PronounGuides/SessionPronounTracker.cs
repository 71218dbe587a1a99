/*
 * Tracks which era profile a translation session belongs to, so that turns can be resolved against
 * one era. External signals through RecordSignal and per-turn text through ResolveTurn both feed
 * per-era score arrays, indexed 1 to 6 by enum value. ResolveTurn either honours an explicit usage
 * or preset, keeps an already bound era, or accumulates scores until thresholds taken from
 * LexiconCache.Weights bind one. While an era is bound, a run of qualifying turns collects
 * separate anomaly scores that can release the binding. All mutable state is guarded by one lock,
 * and Reset clears it between games.
 */
using App;
using Support;
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

/// <summary>
/// Session-level narrative genre lock with anomaly unlock support.
/// The lock binds to the first inferred genre and blocks incompatible hopping.
/// If one incompatible inferred genre is observed N times in a row, the lock
/// is released and the new genre is reported for the session.
/// </summary>
public sealed class SessionPronounTracker
{
    /// <summary>
    /// Number of consecutive incompatible inferences required to unlock.
    /// </summary>
    public static int AnomalyUnlockStreakThreshold => (int)LexiconCache.Weights[0];

    /// <summary>
    /// Each lexicon is fetched from LexiconCache on every access; ScoreTokens maps lexicon 0 to
    /// score slot 1, lexicon 1 to slot 2, and so on up to lexicon 5 at slot 6.
    /// </summary>
    private static HashSet<string> WesternMythicTokens => LexiconCache.GetEraLexicon(0);

    private static HashSet<string> ChineseWuxiaTokens => LexiconCache.GetEraLexicon(1);

    private static HashSet<string> JapaneseSamuraiTokens => LexiconCache.GetEraLexicon(2);

    private static HashSet<string> VintageFrontierTokens => LexiconCache.GetEraLexicon(3);

    private static HashSet<string> ModernCinematicTokens => LexiconCache.GetEraLexicon(4);

    private static HashSet<string> SciFiFutureTokens => LexiconCache.GetEraLexicon(5);

    /// <summary>
    /// The instance methods read and write the fields below only while holding this lock; static
    /// lexicon and weight reads happen outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Seven slots let an era's integer value index the arrays directly; slot 0 belongs to Default
    /// and the loops over 1 to 6 never read it.
    /// </summary>
    private readonly double[] _scores = new double[7];
    private readonly double[] _anomalyScores = new double[7];
    private readonly double[] _turnSnapshot = new double[7];
    /// <summary>
    /// Speaker names collected on turns accepted under the current era, compared case-insensitively
    /// and cleared by Reset or when the binding is released.
    /// </summary>
    private readonly HashSet<string> _narratorSlotNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts unbound turns that had narrative evidence; the unlock path presets it to 4, and only
    /// Reset returns it to zero.
    /// </summary>
    private int _inferenceCount;
    /// <summary>
    /// Default means unbound; ResolveTurn chooses its bound or unbound path from this field.
    /// </summary>
    private SessionEraProfile _boundEra;
    private SessionEraProfile _pendingBurstEra;
    private string? _boundSettingTitle;
    private double _boundConfidence;
    private int _anomalyStreak;

    /// <summary>
    /// Clears per-game session state (binding, evidence accumulation, and narrator allowlist).
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _boundEra = SessionEraProfile.Default;
            _pendingBurstEra = SessionEraProfile.Default;
            _boundSettingTitle = null;
            _boundConfidence = 0;
            _anomalyStreak = 0;
            _inferenceCount = 0;
            Array.Clear(_scores);
            Array.Clear(_anomalyScores);
            Array.Clear(_turnSnapshot);
            _narratorSlotNames.Clear();
        }
    }

    /// <summary>
    /// Records an external era signal. Confident signals bind the session era.
    /// </summary>
    public void RecordSignal(SessionEraProfile era, string? settingTitle, double confidence)
    {
        var weights = LexiconCache.Weights;
        // Signals for Default, or with confidence below weights[1], are dropped before the lock is
        // taken, so they neither bind nor add score.
        if (era == SessionEraProfile.Default || confidence < weights[1])
            return;

        lock (_gate)
        {
            _pendingBurstEra = era;
            // Only a confidence of at least weights[2] binds. It also resets the anomaly streak,
            // and a blank title keeps the previously bound title.
            if (confidence >= weights[2])
            {
                _boundEra = era;
                _anomalyStreak = 0;
                _boundConfidence = confidence;
                if (!string.IsNullOrWhiteSpace(settingTitle))
                    _boundSettingTitle = settingTitle.Trim();
            }

            // Every accepted signal, binding or not, adds weights[3] times its confidence to that
            // era's score, so weaker signals still push the unbound inference toward it.
            _scores[(int)era] += weights[3] * confidence;
            // A confidence of at least weights[4] discards any anomaly evidence gathered so far
            // against the bound era.
            if (confidence >= weights[4])
                Array.Clear(_anomalyScores);
        }
    }

    /// <summary>
    /// Resolves the era for one turn and updates session state. It returns Initial while evidence
    /// is short, Converging with a primary and a fallback era, or Converged with the bound era.
    /// Speaker parsing and preset lookups run before the lock because they touch no instance state.
    /// </summary>
    public PronounResolution ResolveTurn(
        string? usage,
        string? settingTitle,
        string? sceneDescription,
        string sourceText,
        string? scenePronounHint = null,
        IReadOnlyList<(string Speaker, string Text)>? recentTurns = null)
    {
        string? inferredSpeaker = null;
        var narrativeEvidenceText = sourceText ?? string.Empty;
        // When the line parses as speaker dialogue, the speaker is kept for the narrator
        // allowlist, and only the quoted part feeds the word-count fallback and the narrator token
        // check. Keyword scoring still reads the whole line.
        if (!string.IsNullOrWhiteSpace(sourceText) &&
            SpeakerParser.TryParseSpeakerDialogue(sourceText, out _, out var speakerPart, out var quotedText) &&
            !string.IsNullOrWhiteSpace(speakerPart))
        {
            inferredSpeaker = speakerPart.Trim();
            narrativeEvidenceText = quotedText;
        }

        var usageEra = PresetCatalog.ParseEraProfile(usage, settingTitle);
        var exclusiveSetting = string.IsNullOrWhiteSpace(sceneDescription)
            ? null
            : PresetCatalog.FindPresetByPrompt(sceneDescription);

        lock (_gate)
        {
            // An explicit usage era wins over everything else: it rebinds the session and returns
            // Converged without scoring the turn or touching the accumulated scores.
            if (usageEra != SessionEraProfile.Default)
            {
                AddNarratorName(inferredSpeaker);
                _boundEra = usageEra;
                _anomalyStreak = 0;
                return new PronounResolution(
                    EraConvergenceStage.Converged,
                    usageEra,
                    SessionEraProfile.Default);
            }

            // A preset found from the scene description binds its era code directly. The one
            // exception is the preset id compared here, which is handled further down by weighing
            // slot 2 against slot 3.
            if (exclusiveSetting is not null &&
                !string.Equals(exclusiveSetting.Id, HashHelper.LookupString(3021, 78762, 11, -1878879), StringComparison.OrdinalIgnoreCase))
            {
                var settingEra = PresetCatalog.ParseEraCode(exclusiveSetting.Id);
                AddNarratorName(inferredSpeaker);
                _boundEra = settingEra;
                _anomalyStreak = 0;
                return new PronounResolution(
                    EraConvergenceStage.Converged,
                    settingEra,
                    SessionEraProfile.Default);
            }

            var weights = LexiconCache.Weights;
            // The snapshot holds only this turn's scores; clearing it first keeps the previous
            // turn's values out.
            Array.Clear(_turnSnapshot);
            Span<double> span = _turnSnapshot;
            var hasNarrativeEvidence = ScoreTokens(
                sourceText ?? string.Empty,
                narrativeEvidenceText,
                scenePronounHint,
                recentTurns,
                span);
            if (_boundEra != SessionEraProfile.Default)
            {
                // While bound, a line whose speaker or capitalised token is in the narrator
                // allowlist confirms the era, with or without evidence. The anomaly streak and
                // anomaly scores are wiped and the bound era is returned.
                if (IsValueFirmMismatched(inferredSpeaker, narrativeEvidenceText))
                {
                    AddNarratorName(inferredSpeaker);
                    _anomalyStreak = 0;
                    Array.Clear(_anomalyScores);
                    return new PronounResolution(
                        EraConvergenceStage.Converged,
                        _boundEra,
                        SessionEraProfile.Default,
                        _boundSettingTitle);
                }

                if (hasNarrativeEvidence)
                {
                    // dominantMargin is the top score for this turn, not a difference. A turn
                    // qualifies when that top era scores at least weights[5], the bound era scores
                    // at most weights[6], and AreCompatibleEras accepts the pair. An existing
                    // streak also continues on any turn that has a speaker and a low bound score.
                    var dominantEpoch = FindDominantEpoch(span, out var dominantMargin);
                    var boundEvidenceValue = span[(int)_boundEra];
                    var canRebindFromCompetingGenre =
                        dominantMargin >= weights[5] &&
                        boundEvidenceValue <= weights[6] &&
                        AreCompatibleEras(_boundEra, dominantEpoch);

                    var continuesStreak = _anomalyStreak > 0 &&
                                          !string.IsNullOrWhiteSpace(inferredSpeaker) &&
                                          boundEvidenceValue <= weights[6];

                    if (canRebindFromCompetingGenre || continuesStreak)
                    {
                        _anomalyStreak++;
                        // Only slots 1 to 6 are summed, matching the ranges that FindDominantEpoch
                        // reads.
                        for (var i = 1; i <= 6; i++)
                            _anomalyScores[i] += span[i];
                        var candidateEra = FindDominantEpoch(_anomalyScores, out var candidateMargin, out _,
                            out _);
                        // Release needs AnomalyUnlockStreakThreshold qualifying turns, plus summed
                        // anomaly scores whose leader reaches weights[7] and passes
                        // AreCompatibleEras against the bound era. With a threshold of 3, for
                        // example, the third qualifying turn can unlock. A narrator confirmation
                        // or a strong bound score in between resets the count to zero.
                        if (_anomalyStreak >= AnomalyUnlockStreakThreshold &&
                            candidateMargin >= weights[7] &&
                            AreCompatibleEras(_boundEra, candidateEra))
                        {
                            var previousEra = _boundEra;

                            // Binding state and the allowlist are cleared so names tied to the old
                            // era stop confirming it; the current speaker then becomes the first
                            // entry of the new allowlist.
                            _boundEra = SessionEraProfile.Default;
                            _pendingBurstEra = SessionEraProfile.Default;
                            _boundSettingTitle = null;
                            _boundConfidence = 0;
                            _narratorSlotNames.Clear();

                            AddNarratorName(inferredSpeaker);
                            // The anomaly totals replace the session scores, so the following
                            // unbound turns start from the evidence that caused the unlock rather
                            // than from zero. The inference count is preset to 4 for the threshold
                            // checks that follow.
                            Array.Clear(_scores);
                            for (var i = 1; i <= 6; i++)
                                _scores[i] = _anomalyScores[i];
                            Array.Clear(_anomalyScores);
                            _anomalyStreak = 0;
                            _inferenceCount = 4;

                            // The old era is reported as secondary with ReprobeTriggered set; the
                            // session is now unbound, so later turns take the accumulation path.
                            return new PronounResolution(
                                EraConvergenceStage.Converging,
                                candidateEra,
                                previousEra,
                                reprobeTriggered: true);
                        }
                    }
                    else if (boundEvidenceValue >= weights[8])
                    {
                        // A turn that does not qualify but scores the bound era at least
                        // weights[8] confirms it: the speaker joins the allowlist and anomaly
                        // progress is dropped.
                        AddNarratorName(inferredSpeaker);
                        _anomalyStreak = 0;
                        Array.Clear(_anomalyScores);
                    }
                }

                // Every other bound turn, including one with no evidence or a streak still below
                // the threshold, returns the bound era unchanged.
                return new PronounResolution(
                    EraConvergenceStage.Converged,
                    _boundEra,
                    SessionEraProfile.Default,
                    _boundSettingTitle);
            }

            // Unbound turns add their snapshot and advance the count only when they have evidence.
            // Pronoun hints alone never get here, because they do not set the evidence flag.
            if (hasNarrativeEvidence)
            {
                _inferenceCount++;
                AddNarratorName(inferredSpeaker);
                for (var i = 1; i <= 6; i++)
                    _scores[i] += span[i];
            }

            if (exclusiveSetting is not null &&
                string.Equals(exclusiveSetting.Id, HashHelper.LookupString(3021, 78762, 11, -1878879), StringComparison.OrdinalIgnoreCase))
            {
                // For this preset only slots 2 and 3 compete. The stronger must reach weights[9]
                // and also reach the weaker times weights[10] plus weights[11], and a tie goes to
                // slot 2. Until then a fixed Converging pair of Modern and Futuristic is returned.
                var wuxiaScore = _scores[2];
                var samuraiScore = _scores[3];
                var strongest = Math.Max(wuxiaScore, samuraiScore);
                if (strongest >= weights[9] &&
                    strongest >= Math.Min(wuxiaScore, samuraiScore) * weights[10] + weights[11])
                {
                    _boundEra = (SessionEraProfile)(wuxiaScore >= samuraiScore ? 2 : 3);
                    return new PronounResolution(
                        EraConvergenceStage.Converged,
                        _boundEra,
                        SessionEraProfile.Default,
                        _boundSettingTitle);
                }

                return new PronounResolution(
                    EraConvergenceStage.Converging,
                    SessionEraProfile.Modern,
                    SessionEraProfile.Futuristic);
            }

            // Both margins are raw scores, not differences; a runner-up that never scored above
            // zero stays Default with 0.
            var primaryEpoch = FindDominantEpoch(_scores, out var dominantMargin2,
                out var secondaryEpoch, out var secondaryMargin);

            // Binding needs at least weights[12] evidence turns, a top score of at least
            // weights[7], and a lead over the runner-up where top >= runner-up * weights[10] +
            // weights[11].
            if (_inferenceCount >= (int)weights[12] && dominantMargin2 >= weights[7] &&
                dominantMargin2 >= secondaryMargin * weights[10] + weights[11] &&
                primaryEpoch != SessionEraProfile.Default)
            {
                _boundEra = primaryEpoch;
                return new PronounResolution(
                    EraConvergenceStage.Converged,
                    _boundEra,
                    SessionEraProfile.Default,
                    _boundSettingTitle);
            }

            if (_inferenceCount >= (int)weights[9] && dominantMargin2 >= weights[10] &&
                primaryEpoch != SessionEraProfile.Default)
            {
                // Short of binding, the leader is reported as Converging. The secondary is the
                // runner-up if it scored above zero. Otherwise a primary from 1 to 3 pairs with
                // value 5, and any other primary pairs with value 1.
                var secondary = secondaryEpoch != SessionEraProfile.Default && secondaryMargin > 0
                    ? secondaryEpoch
                    : (SessionEraProfile)(IsFantasyEra(primaryEpoch) ? 5 : 1);

                return new PronounResolution(
                    EraConvergenceStage.Converging,
                    primaryEpoch,
                    secondary,
                    _boundSettingTitle);
            }

            // With no leader yet, or too few evidence turns, nothing is bound and both eras are
            // Default.
            return new PronounResolution(
                EraConvergenceStage.Initial,
                SessionEraProfile.Default,
                SessionEraProfile.Default);
        }
    }

    /// <summary>
    /// Returns true when two known, distinct eras belong to different era families.
    /// </summary>
    public static bool AreCompatibleEras(SessionEraProfile boundEra, SessionEraProfile nextEra)
    {
        // Default on either side, or the same era twice, always gives false. A pair crossing the
        // range 1 to 3 gives true, as does Classic with value 2 or 3 in either order; any other
        // pair gives false.
        if (boundEra == SessionEraProfile.Default || nextEra == SessionEraProfile.Default || boundEra == nextEra)
            return false;

        if (IsFantasyEra(boundEra) != IsFantasyEra(nextEra))
            return true;

        if (boundEra == SessionEraProfile.Classic && (int)nextEra is 2 or 3)
            return true;

        return nextEra == SessionEraProfile.Classic && (int)boundEra is 2 or 3;
    }

    private static bool IsFantasyEra(SessionEraProfile era)
    {
        // Values 1 to 3 form one family; Default and values 4 to 6 fall outside it.
        return (int)era is >= 1 and <= 3;
    }

    private void AddNarratorName(string? name)
    {
        // Names must be 2 to 28 characters long. Duplicates are ignored case-insensitively, and
        // once 64 names are held no further names are added.
        if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            return;

        if (name.Length > 28)
            return;

        if (!_narratorSlotNames.Contains(name) &&
            _narratorSlotNames.Count < 64)
        {
            _narratorSlotNames.Add(name);
        }
    }

    /// <summary>
    /// Returns true when the line belongs to a known narrator:
    /// - The speaker is in the narrator allowlist or matches one of its names, or
    /// - The text holds a capitalized token that is in the narrator allowlist.
    /// </summary>
    private bool IsValueFirmMismatched(string? speaker, string text)
    {
        // Without any collected names, nothing can confirm the binding.
        if (_narratorSlotNames.Count == 0)
            return false;

        if (!string.IsNullOrWhiteSpace(speaker))
        {
            if (_narratorSlotNames.Contains(speaker))
                return true;

            // Besides exact case-insensitive membership, each stored name is also tried against
            // the speaker with PronounResolver.NamesMatch.
            foreach (var name in _narratorSlotNames)
            {
                if (PronounResolver.NamesMatch(speaker, name))
                    return true;
            }
        }

        // Only tokens of three or more characters that start with an uppercase letter are looked
        // up, and the set lookup itself ignores case.
        var tokens = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (token.Length < 3)
                continue;

            if (char.IsUpper(token[0]) && _narratorSlotNames.Contains(token))
                return true;
        }

        return false;
    }

    internal static bool ScoreTokens(
        string sourceText,
        string narrativeEvidenceText,
        string? scenePronounHint,
        IReadOnlyList<(string Speaker, string Text)>? recentTurns,
        Span<double> delta)
    {
        // Adds this turn's keyword weights into delta and reports whether the turn counts as
        // narrative evidence. delta is indexed by era value and only ever added to, so the caller
        // must clear it first.
        var weights = LexiconCache.Weights;
        var currentTokens = sourceText.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        var currentHasEvidence = false;

        foreach (var word in currentTokens)
        {
            // Words shorter than two characters, or starting with a non-letter, are skipped. A
            // word found in several lexicons scores in each of them.
            if (word.Length < 2)
                continue;

            if (!char.IsLetter(word[0]))
                continue;

            // Lexicons 0 and 3 add weights[40], lexicon 4 adds weights[42], and the others add
            // weights[41].
            if (WesternMythicTokens.Contains(word))
            {
                delta[1] += weights[40];
                currentHasEvidence = true;
            }

            if (ChineseWuxiaTokens.Contains(word))
            {
                delta[2] += weights[41];
                currentHasEvidence = true;
            }

            if (JapaneseSamuraiTokens.Contains(word))
            {
                delta[3] += weights[41];
                currentHasEvidence = true;
            }

            if (VintageFrontierTokens.Contains(word))
            {
                delta[4] += weights[40];
                currentHasEvidence = true;
            }

            if (ModernCinematicTokens.Contains(word))
            {
                delta[5] += weights[42];
                currentHasEvidence = true;
            }

            if (SciFiFutureTokens.Contains(word))
            {
                delta[6] += weights[41];
                currentHasEvidence = true;
            }
        }

        // Lines of three or more words count as narrative evidence even without keywords.
        if (!currentHasEvidence &&
            narrativeEvidenceText.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
        {
            currentHasEvidence = true;
        }

        // Hints from the scene and from the text of the last recent turn add to delta but never
        // change the evidence flag; earlier turns in the list are ignored.
        if (!string.IsNullOrWhiteSpace(scenePronounHint))
        {
            AccumulatePronounHints(scenePronounHint, delta, weights);
        }

        if (recentTurns is { Count: > 0 })
        {
            AccumulatePronounHints(recentTurns[^1].Text, delta, weights);
        }

        return currentHasEvidence;
    }

    private static void AccumulatePronounHints(string text, Span<double> delta, double[] weights)
    {
        // Every check below is an ordinal substring test on the lower-cased text.
        var normalized = text.ToLowerInvariant();

        // The first two groups add independently. A match in the third group adds to slots 1, 4
        // and 5 and returns, so the fourth group is checked only when the third finds nothing.
        if (normalized.Contains(HashHelper.LookupString(3158, 80525, 6, -146636565), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3153, 80481, 5, -1241501171), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3154, 80486, 5, -2109058313), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3163, 80568, 7, -1824694343), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3162, 80561, 7, -352012105), StringComparison.Ordinal))
        {
            delta[6] += weights[44];
        }

        if (normalized.Contains(HashHelper.LookupString(3151, 80467, 4, -1246319625), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3159, 80531, 9, -1703483245), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(2671, 71535, 9, -338903703), StringComparison.Ordinal))
        {
            delta[3] += weights[44];
        }

        if (normalized.Contains(HashHelper.LookupString(2786, 72578, 5, -869543395), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3152, 80471, 10, -1653672823), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3160, 80540, 9, -1425029589), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(2787, 72583, 6, -264631509), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3164, 80575, 13, -907595017), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3161, 80549, 12, -137537141), StringComparison.Ordinal))
        {
            delta[1] += weights[46];
            delta[4] += weights[44];
            delta[5] += weights[43];
            return;
        }

        if (normalized.Contains(HashHelper.LookupString(3165, 80588, 12, -852294175), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3156, 80502, 12, -1347682235), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3157, 80514, 11, -266194347), StringComparison.Ordinal) ||
            normalized.Contains(HashHelper.LookupString(3155, 80491, 11, -1287658451), StringComparison.Ordinal))
        {
            // The fourth group adds weights[45] to slots 2 and 3, and slot 2 also gets weights[44]
            // more than slot 3.
            delta[2] += weights[45];
            delta[3] += weights[45];
            delta[2] += weights[44];
        }
    }

    /// <summary>
    /// Finds the era with the highest evidence in the turn snapshot.
    /// </summary>
    private static SessionEraProfile FindDominantEpoch(ReadOnlySpan<double> epochEvidence, out double margin)
    {
        // Only strictly greater values replace the best, so the lowest index wins a tie. A span
        // with no positive value returns Default with margin 0, and margin is the winning score
        // itself.
        double best;
        int bestIdx;

        best = 0;
        bestIdx = 0;
        for (var i = 1; i <= 6; i++)
        {
            if (epochEvidence[i] > best)
            {
                best = epochEvidence[i];
                bestIdx = i;
            }
        }

        margin = best;
        return (SessionEraProfile)bestIdx;
    }

    private static SessionEraProfile FindDominantEpoch(
        double[] epochEvidence,
        out double margin,
        out SessionEraProfile runnerUp,
        out double runnerUpMargin)
    {
        // A single pass tracks the best and second-best values, and a new leader demotes the old
        // one to runner-up. Scores 0, 3, 5, 1, 0, 0 in slots 1 to 6 give slot 3 with 5 and
        // runner-up slot 2 with 3. A value equal to the leader becomes the runner-up instead.
        double best = 0;
        SessionEraProfile bestEra = SessionEraProfile.Default;
        runnerUp = SessionEraProfile.Default;
        runnerUpMargin = 0;
        for (var i = 1; i <= 6; i++)
        {
            if (epochEvidence[i] > best)
            {
                runnerUpMargin = best;
                runnerUp = bestEra;
                best = epochEvidence[i];
                bestEra = (SessionEraProfile)i;
            }
            else if (epochEvidence[i] > runnerUpMargin)
            {
                runnerUpMargin = epochEvidence[i];
                runnerUp = (SessionEraProfile)i;
            }
        }

        margin = best;
        return bestEra;
    }

    /// <summary>
    /// Shared by keyword scoring and the narrator token check. Apostrophes and dashes split words,
    /// so hyphenated or possessive forms are looked up in parts.
    /// </summary>
    private static readonly char[] Separators =
    {
        ' ', '\t', '\r', '\n', ',', '.', '!', '?', ';', ':', '"', '(', ')', '[', ']', '{', '}', '—', '–', '-', '/', '\\', '\'', '’'
    };
}
