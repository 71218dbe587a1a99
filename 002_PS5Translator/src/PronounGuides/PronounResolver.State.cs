using System.Text.RegularExpressions;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using Support;

namespace PronounGuides;

/// <summary>
/// Per-game pronoun guides and scene state. Guides are kept in three layers, all keyed by the
/// normalized game id: the compiled (static) guides shipped with the game catalog, the working
/// guides the resolver reads first, and the override/learned documents beside them.
/// </summary>
public sealed partial class PronounResolver
{
    /// <summary>
    /// The shared id: guides and aliases stored under it apply to every game.
    /// </summary>
    private static readonly string DEFAULT_GAME_ID = HashHelper.LookupString(1265, 38624, 7, -430157085);

    private static Dictionary<string, PronounCharacterProfile> BuiltInRoles => LexiconCache.BuiltInRoles;

    private static HashSet<string> NonConversationalAnimals => LexiconCache.GetWordSet(6);

    private static HashSet<string> HumanFamilyVocatives => LexiconCache.GetWordSet(7);

    private static HashSet<string> CommonEnglishSentenceStarters => LexiconCache.GetWordSet(8);

    private static HashSet<string> SecondPersonOnlyPronouns => LexiconCache.GetWordSet(9);

    private static HashSet<string> FirstPersonOnlyPronouns => LexiconCache.GetWordSet(10);

    private static HashSet<string> AllowedVietnamesePronouns => LexiconCache.GetWordSet(11);

    private static HashSet<string> ElderOrSuperiorPronouns => LexiconCache.GetWordSet(12);

    private static HashSet<string> LowercaseNameParticles => LexiconCache.GetWordSet(13);

    private static string AiInferenceSystemPrompt => LexiconCache.GetPrompt(24);

    private static string GameCastPreWarmSystemPrompt => LexiconCache.GetPrompt(25);

    private static string EntityNatureSystemPrompt => LexiconCache.GetPrompt(26);

    private readonly object syncLock = new();
    private readonly string? guideDirectory;
    private readonly Action<string>? diagnosticLogHandler;
    private readonly Action<string>? guideUpdatedHandler;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>A scene idle for longer than this starts over.</summary>
    private readonly TimeSpan activityWindow = TimeSpan.FromSeconds(45);
    /// <summary>Backoff after a failed or unusable model answer.</summary>
    private readonly TimeSpan reloadDelay = TimeSpan.FromSeconds(60);

    private readonly Dictionary<string, PronounGuideDocument> compiledGuides = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PronounGuideDocument> guideDocuments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PronounGuideDocument> documentsByGameId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game id to (alias or name to canonical character name).</summary>
    private readonly Dictionary<string, Dictionary<string, string>> aliasTable = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SceneState> sceneStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Games whose working guide came from a saved or learned document.</summary>
    private readonly HashSet<string> customGames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Games whose user guide file was already read (or deliberately dropped).</summary>
    private readonly HashSet<string> ignoredGuideIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Games whose learned file was already read (or written).</summary>
    private readonly HashSet<string> protectedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>"game|name" keys the model said are not characters.</summary>
    private readonly HashSet<string> excludedNamePairs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>"game|name" keys with an entity check running.</summary>
    private readonly HashSet<string> dirtyIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> contextHashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>"game|name" keys: no entity check before this time.</summary>
    private readonly Dictionary<string, DateTimeOffset> lastLoadTimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Pair keys (BuildPairKey) with a pair inference pending.</summary>
    private readonly HashSet<string> dirtyKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Pair keys (BuildPairKey): no pair inference before this time.</summary>
    private readonly Dictionary<string, DateTimeOffset> lastSeenTimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game ids: no cast pre-warm before this time.</summary>
    private readonly Dictionary<string, DateTimeOffset> fileStamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game ids whose cast pre-warm was claimed.</summary>
    private readonly HashSet<string> reservedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Game ids with a cast pre-warm running.</summary>
    private readonly HashSet<string> activeIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Task> pendingTasks = new();
    private bool initialScanDone;

    /// <param name="guideDirectory">Folder of the guide files; null keeps everything in memory.</param>
    /// <param name="diagnosticLogHandler">Receives diagnostic lines.</param>
    /// <param name="guideUpdatedHandler">Receives the game id whenever background learning changed its guide.</param>
    /// <param name="clock">Time source; UtcNow when null.</param>
    public PronounResolver(
        string? guideDirectory = null,
        Action<string>? diagnosticLogHandler = null,
        Action<string>? guideUpdatedHandler = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.guideDirectory = guideDirectory;
        this.diagnosticLogHandler = diagnosticLogHandler;
        this.guideUpdatedHandler = guideUpdatedHandler;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public bool Enabled { get; set; } = true;

    public bool EnablePronounRewrite { get; set; } = true;

    public bool EnableProfanitySoftening { get; set; } = true;

    public bool EnableAiLearning { get; set; } = true;

    public bool EnableGameCastPreWarm { get; set; } = true;

    /// <summary>Provider the translator uses for the background (sidecar) requests; null for its default.</summary>
    public string? SidecarProviderPreference { get; set; }

    /// <summary>
    /// True when the catalog ships a guide for the game.
    /// </summary>
    public bool IsStaticGuideLoaded(string gameId)
    {
        string normalized = NormalizeGameId(gameId);
        lock (syncLock)
        {
            return compiledGuides.ContainsKey(normalized);
        }
    }

    /// <summary>
    /// Takes the catalog's guides in as the compiled layer. A game whose working guide is the
    /// user's (custom) keeps it, and only the catalog entries that guide lacks are added to its
    /// override layer; every other game takes the catalog guide as its working guide.
    /// </summary>
    private void ApplyGuideRules()
    {
        var scope = new NameFilterScope { Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        foreach (var (packSlug, guide) in GameLookup.EnumerateGuides())
        {
            string gameId = NormalizeGameId(packSlug);
            PronounGuideDocument compiled = CopyWithGameId(gameId, guide);
            lock (syncLock)
            {
                compiledGuides[gameId] = compiled;
                if (!customGames.Contains(gameId))
                {
                    PronounGuideDocument working = CloneGuide(compiled);
                    guideDocuments[gameId] = working;
                    aliasTable[gameId] = BuildCharacterAliases(working);
                    continue;
                }

                foreach (var pair in compiled.Pairs)
                {
                    AddPairRule(gameId, pair.Key, pair.Value, ref scope);
                }

                foreach (var character in compiled.Characters)
                {
                    AddCharacterProfile(gameId, character.Key, character.Value, ref scope);
                }
            }
        }

        foreach (string gameId in scope.Names)
        {
            guideUpdatedHandler?.Invoke(gameId);
        }
    }

    /// <summary>
    /// Keeps the rule unless the listener cannot answer (a listed animal, or an entity with a
    /// silent role): then the speaker's own forms and tone stay and the second-person form is
    /// dropped.
    /// </summary>
    private ResolvedPronounRule ApplyPairRule(string gameId, string listener, ResolvedPronounRule rule)
    {
        if (string.IsNullOrEmpty(listener) || rule.Other == null || !IsSilentSpeaker(gameId, listener))
        {
            return rule;
        }

        return new ResolvedPronounRule(rule.Self, null, rule.SelfPlural, rule.Tone, rule.Source);
    }

    /// <summary>
    /// The newest other speaker of the scene's recent lines, within the activity window. A
    /// speaker who entered as the scene's unpaired entry gets none, so its pool can decide.
    /// </summary>
    private string? FindRecentSpeaker(string gameId, string speaker, DateTimeOffset now)
    {
        if (!sceneStates.TryGetValue(gameId, out SceneState? state)
            || string.Equals(state.UnpairedEntrySpeaker, speaker, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        foreach (RecentLine line in state.RecentLines.Reverse())
        {
            if (now - line.TimestampUtc > activityWindow)
            {
                break;
            }

            if (!string.Equals(line.Speaker, speaker, StringComparison.OrdinalIgnoreCase) && !IsSilentSpeaker(gameId, line.Speaker))
            {
                return line.Speaker;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the rule of the first pool candidate the speaker has a pair rule with (guide first,
    /// then the learned layer).
    /// </summary>
    private bool TryParsePronounPair(string gameId, string speaker, List<string> candidates, out ResolvedPronounRule rule)
    {
        foreach (string candidate in candidates)
        {
            if (string.Equals(candidate, speaker, StringComparison.OrdinalIgnoreCase) || IsSilentSpeaker(gameId, candidate))
            {
                continue;
            }

            string pairKey = speaker + HashHelper.LookupString(2792, 72638, 2, -626296275) + candidate;
            if ((TryGetPairRule(gameId, pairKey, out PronounPairRule? pairRule) && pairRule != null)
                || (TryGetOverridePairRule(gameId, pairKey, out pairRule) && pairRule != null))
            {
                rule = ResolvePronounSet(gameId, speaker, candidate);
                return true;
            }
        }

        rule = null!;
        return false;
    }

    /// <summary>
    /// A candidate pool is kept for later pairing only when one of its candidates can supply the
    /// speaker's rule.
    /// </summary>
    private bool RecordContext(string gameId, string speaker, List<string> candidates)
    {
        return TryParsePronounPair(gameId, speaker, candidates, out _);
    }

    /// <summary>
    /// Whether a pair inference may be queued: the guides do not answer the pair yet, neither side
    /// is silent, the scene has some context, and the pair is not waiting out a backoff. Approving
    /// starts the backoff, so one pair is asked about at most once per reloadDelay.
    /// </summary>
    private bool CanAutoApplyRule(string gameId, string speaker, string listener, List<RecentLine> recent, DateTimeOffset now)
    {
        string pairKey = speaker + HashHelper.LookupString(2792, 72638, 2, -626296275) + listener;
        if ((TryGetPairRule(gameId, pairKey, out PronounPairRule? known) && known != null)
            || (TryGetOverridePairRule(gameId, pairKey, out known) && known != null))
        {
            return false;
        }

        if (IsSilentSpeaker(gameId, speaker) || IsSilentSpeaker(gameId, listener) || recent.Count < 2)
        {
            return false;
        }

        string requestKey = BuildPairKey(gameId, speaker, listener);
        if (lastSeenTimes.TryGetValue(requestKey, out DateTimeOffset retryAt) && now < retryAt)
        {
            return false;
        }

        lastSeenTimes[requestKey] = now + reloadDelay;
        return true;
    }

    /// <summary>
    /// Genders the line gives away (the speaker's self-description, the way the listener is
    /// addressed) are stored on learned profiles that have no gender yet. Guide profiles are
    /// never changed.
    /// </summary>
    private void ApplyVoiceGenders(string gameId, string speaker, string? listener, string body)
    {
        (VoiceGender selfGender, VoiceGender addressGender) = GenderInference.GetBodyGenders(body);
        ApplyVoiceGender(gameId, speaker, selfGender);
        if (!string.IsNullOrWhiteSpace(listener))
        {
            ApplyVoiceGender(gameId, listener, addressGender);
        }
    }

    private void ApplyVoiceGender(string gameId, string name, VoiceGender gender)
    {
        if (gender == VoiceGender.Unknown || !IsPersonName(gameId, name))
        {
            return;
        }

        if (guideDocuments.TryGetValue(gameId, out PronounGuideDocument? guide) && guide.Characters.ContainsKey(name))
        {
            return;
        }

        string label = gender == VoiceGender.Female
            ? HashHelper.LookupString(1307, 38958, 6, -1219989539)
            : HashHelper.LookupString(1291, 38895, 4, -34105443);
        if (!documentsByGameId.TryGetValue(gameId, out PronounGuideDocument? document))
        {
            document = new PronounGuideDocument { GameId = gameId };
            documentsByGameId[gameId] = document;
        }

        if (!document.Characters.TryGetValue(name, out PronounCharacterProfile? profile))
        {
            document.Characters[name] = new PronounCharacterProfile
            {
                Gender = label,
                Age = HashHelper.LookupString(1163, 36349, 5, -814648393),
                DefaultTone = HashHelper.LookupString(2781, 72543, 8, -1602944937),
            };
            return;
        }

        string current = profile.Gender ?? string.Empty;
        if (!current.Equals(HashHelper.LookupString(1291, 38895, 4, -34105443), StringComparison.OrdinalIgnoreCase)
            && !current.Equals(HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase))
        {
            profile.Gender = label;
        }
    }

    private static void RecordParticipant(SceneState state, string name, DateTimeOffset now)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            state.RecentParticipants[name] = now;
        }
    }

    /// <summary>
    /// True when the two speak to each other in the Intimate register (the tone of harsh or crude
    /// speech), in either direction.
    /// </summary>
    private bool PronounsAgree(string gameId, string first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return ResolvePronounSet(gameId, first, second).Tone == PronounTone.Intimate
            || ResolvePronounSet(gameId, second, first).Tone == PronounTone.Intimate;
    }

    /// <summary>
    /// Records an introduction ("X, meet Y"): the introducer, the party being spoken to and the
    /// person introduced, for 20 seconds. An expired introduction is dropped first.
    /// </summary>
    private void UpdatePendingIntro(string gameId, string speaker, string? listener, string line, SceneState state, DateTimeOffset now)
    {
        if (!string.IsNullOrEmpty(state.PendingIntroPartyB) && now > state.PendingIntroUntilUtc)
        {
            ResetPendingIntro(state);
        }

        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        foreach (Regex pattern in new[] { TertiaryPattern(), QuaternaryPattern(), QuinaryPattern(), SenaryPattern() })
        {
            Match match = pattern.Match(line);
            if (!match.Success)
            {
                continue;
            }

            // The last group holds the introduced name.
            string name = TrimToAlphanumeric(match.Groups[match.Groups.Count - 1].Value);
            if (name.Length < 2
                || NonCharacterIntroStopWords.Contains(name)
                || string.Equals(name, speaker, StringComparison.OrdinalIgnoreCase)
                || !IsPersonName(gameId, name))
            {
                continue;
            }

            string introduced = ResolveCharacterName(gameId, name);
            state.PendingIntroIntroducer = speaker;
            state.PendingIntroPartyA = string.Equals(listener, introduced, StringComparison.OrdinalIgnoreCase) ? null : listener;
            state.PendingIntroPartyAVerified = false;
            state.PendingIntroPartyB = introduced;
            state.PendingIntroPartyBVerified = false;
            state.PendingIntroPartyBWasActiveInScene = state.RecentParticipants.ContainsKey(introduced);
            state.PendingIntroUntilUtc = now + TimeSpan.FromSeconds(20);
            return;
        }
    }

    /// <summary>
    /// While an introduction is pending, a line from one of its two parties is taken as addressed
    /// to the other (the introduced person answers the party, or the introducer when no party is
    /// known). Once both parties have spoken the introduction is done.
    /// </summary>
    private bool TryMatchPendingIntro(string gameId, string speaker, string line, SceneState state, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(state.PendingIntroPartyB) || now > state.PendingIntroUntilUtc)
        {
            return false;
        }

        string? other = null;
        if (string.Equals(speaker, state.PendingIntroPartyB, StringComparison.OrdinalIgnoreCase))
        {
            state.PendingIntroPartyBVerified = true;
            other = state.PendingIntroPartyA ?? state.PendingIntroIntroducer;
        }
        else if (!string.IsNullOrEmpty(state.PendingIntroPartyA) && string.Equals(speaker, state.PendingIntroPartyA, StringComparison.OrdinalIgnoreCase))
        {
            state.PendingIntroPartyAVerified = true;
            other = state.PendingIntroPartyB;
        }

        if (string.IsNullOrEmpty(other) || string.Equals(other, speaker, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        state.LastOtherSpeaker = other;
        if (state.PendingIntroPartyBVerified && (state.PendingIntroPartyAVerified || string.IsNullOrEmpty(state.PendingIntroPartyA)))
        {
            ResetPendingIntro(state);
        }

        return true;
    }

    /// <summary>Role text for the log: trimmed and lowercased, "none" when blank.</summary>
    private static string NormalizeRole(string? role)
    {
        return string.IsNullOrWhiteSpace(role) ? "none" : role.Trim().ToLowerInvariant();
    }

    /// <summary>Gender and age for the log, as "gender/age".</summary>
    private static string BuildPronounKey(string? gender, string? age)
    {
        return $"{gender}/{age}";
    }

    /// <summary>
    /// A letter that is not a vowel: a token made only of these ("hmm", "shh", "grr") carries no
    /// word.
    /// </summary>
    private static bool IsGuideLetter(char letter)
    {
        return "aeiouy".IndexOf(char.ToLowerInvariant(letter)) < 0;
    }

    /// <summary>
    /// A female speaker takes no era self form.
    /// </summary>
    private static bool MatchesFeminineProfile(string name, PronounCharacterProfile? profile)
    {
        return !string.IsNullOrWhiteSpace(name)
            && string.Equals(profile?.Gender, HashHelper.LookupString(1307, 38958, 6, -1219989539), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A deferential title in the name (or as the role) asks for no era pronouns at all.
    /// </summary>
    private static bool HasDeferentialTitle(string name, PronounCharacterProfile? profile)
    {
        if (!string.IsNullOrWhiteSpace(profile?.Role) && DeferentialTitleTokens.Contains(profile.Role.Trim()))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        foreach (string token in name.Split(new[] { ' ', ',', '.', '-', '\'' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (DeferentialTitleTokens.Contains(token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the first word of the name is an unmistakably male title ("Mr", "Lord" and the
    /// like from the lexicon).
    /// </summary>
    private static bool StartsWithMaleTitle(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string first = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].TrimEnd('.', ',');
        return UnmistakableMaleTitlePrefixes.Contains(first);
    }

    /// <summary>
    /// Case-insensitive search for the word with no letter or digit on either side.
    /// </summary>
    private static bool ContainsWholeWord(string text, string word)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
        {
            return false;
        }

        int index = 0;
        while ((index = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            int end = index + word.Length;
            bool startOk = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            bool endOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (startOk && endOk)
            {
                return true;
            }

            index++;
        }

        return false;
    }

    /// <summary>The game ids AddPairRule/AddCharacterProfile touched.</summary>
    private struct NameFilterScope
    {
        public HashSet<string> Names;
    }

    /// <summary>The vote counters TallyPronounUsage fills.</summary>
    private struct EntityCheckContext
    {
        public bool IsNewEntity;
        public SceneState Scene;
        public string Speaker;
        public string Text;
        public int StartIndex;
        public int EndIndex;
    }

    /// <summary>The cached lambdas of BuildAliasMap.</summary>
    private sealed class CachedDelegates
    {
        public static readonly CachedDelegates Instance = new();

        /// <summary>An alias key that is not one of the built-in roles.</summary>
        public bool IsCustomRole(string key) => !string.IsNullOrWhiteSpace(key) && !BuiltInRoles.ContainsKey(key);

        public string TrimText(string key) => key.Trim();
    }
}
