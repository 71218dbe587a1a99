using System.Text;
using System.Text.Json;
using App;
using PronounGuides;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.Pronouns;
using Support;

namespace DictionaryCatalog;

/// <summary>
/// Tracks which game the current session is playing, using manual picks, console presence,
/// observed dialogue samples and background candidate lookups.
/// </summary>
public sealed class GameSessionTracker
{
    /// <summary>
    /// Process-wide cache mapping a normalized signature speaker name to the catalog games that
    /// list it. It is built lazily by the BuiltInSpeakerIndex getter, and it is volatile so the
    /// lock-free fast path there sees a fully assigned reference.
    /// </summary>
    private static volatile Dictionary<string, List<(string Slug, bool IsSignatureMatch)>>? builtInSpeakerIndex;
    /// <summary>
    /// Records whether GameLookup reported hydration around the last build. While this is false,
    /// the getter rebuilds the index once GameLookup becomes hydrated, so an index built before
    /// hydration is not kept forever.
    /// </summary>
    private static volatile bool builtInSpeakerIndexHydrated;
    /// <summary>
    /// Serializes rebuilds of the built-in speaker index so that concurrent callers do not build it
    /// twice.
    /// </summary>
    private static readonly object BuiltInSpeakerIndexLock = new();

    /// <summary>
    /// Identification source tags, resolved once at type load. They are stored in
    /// identificationSource, returned by ResolveGameIdentity and passed as the source argument of
    /// OnSessionGameReattributed. IsPlaceholderSlug and IsUnresolvedSlug compare incoming source
    /// strings against them.
    /// </summary>
    private static readonly string DefaultSource = HashHelper.LookupString(1265, 38624, 7, -430157085);
    private static readonly string DictionaryOverrideSource = HashHelper.LookupString(1416, 40700, 4, -1023807565);
    private static readonly string ManualSource = HashHelper.LookupString(1424, 40755, 14, -1106901691);
    private static readonly string ChangedGameSource = HashHelper.LookupString(1427, 40794, 12, -1525847577);
    private static readonly string PresenceSource = HashHelper.LookupString(1428, 40806, 15, -1716846841);
    private static readonly string SpeakerScoreSource = HashHelper.LookupString(1429, 40821, 17, -1852943515);
    /// <summary>
    /// ProviderSource marks a game adopted from the background completer's answer.
    /// IsPlaceholderSlug treats it the same as the speaker-score source.
    /// </summary>
    private static readonly string ProviderSource = HashHelper.LookupString(5857, 129408, 15, -583311741);
    /// <summary>
    /// Reason strings stored in GameIdentificationPromptDto to tell the UI why a prompt appeared:
    /// after a rejection, for a single suggested game, for a candidate list, or after the completer
    /// disagreed with the current game.
    /// </summary>
    private static readonly string RejectedPromptReason = HashHelper.LookupString(5858, 129423, 13, -1065118837);
    private static readonly string SingleCandidatePromptReason = HashHelper.LookupString(5859, 129436, 20, -1951293621);
    private static readonly string CandidatesPromptReason = HashHelper.LookupString(5915, 129858, 7, -962339211);
    private static readonly string ProviderDisagreementPromptReason = HashHelper.LookupString(5916, 129865, 6, -1488607589);
    /// <summary>
    /// JSON property names that ParseCandidatesWithEra reads from the completer's reply: the era
    /// string, the candidate array, and each item's slug and confidence.
    /// </summary>
    private static readonly string EraProperty = HashHelper.LookupString(5860, 129456, 3, -1563487911);
    private static readonly string CandidatesProperty = HashHelper.LookupString(1621, 48792, 10, -2079764181);
    private static readonly string SlugProperty = HashHelper.LookupString(4807, 110338, 5, -1293651029);
    private static readonly string ConfidenceProperty = HashHelper.LookupString(3121, 79871, 10, -1348659807);
    /// <summary>
    /// The prefix and header used by TryResolveCandidatesAsync to build the user payload: the
    /// header first, then one prefixed line per recent sample.
    /// </summary>
    private static readonly string SpeakerLinePrefix = HashHelper.LookupString(1670, 49669, 2, -269153103);
    private static readonly string SpeakerListHeader = HashHelper.LookupString(5914, 129839, 19, -982281847);

    /// <summary>
    /// Delimiters IsKnownSessionSpeaker uses to split dialogue into words when it looks for known
    /// names mentioned inside the text rather than as the speaker label.
    /// </summary>
    private static readonly char[] WordSeparators = { ' ', ',', '.', '!', '?', ';', ':', '"', '\'', '’', '(', ')', '—', '-' };

    /// <summary>
    /// Read from the shared weight table on every access, so a change to LexiconCache.Weights takes
    /// effect on the next check. ShouldAttemptProviderPrompt stops further completer rounds once
    /// bestCandidateConfidence reaches this value.
    /// </summary>
    public static double AutoProvisionalConfidenceThreshold => LexiconCache.Weights[36];

    /// <summary>
    /// Floor applied at every stage of candidate handling: BuildLocalCandidates drops lower scores,
    /// MergeProviderAndInternalCandidates skips lower provider, local and previous entries, and the
    /// unidentified completer path filters provider candidates with it.
    /// </summary>
    public static double MinPromptConfidenceThreshold => LexiconCache.Weights[37];

    /// <summary>
    /// A local-only top candidate at or above this lets ObserveSampleAsync publish a candidate
    /// prompt without waiting for the completer, once at least four dialogues are in the window.
    /// </summary>
    public static double OfflineInstantPromptThreshold => LexiconCache.Weights[38];

    /// <summary>
    /// The confidence a completer candidate needs, together with local corroboration, before the
    /// tracker switches to it or adopts it.
    /// </summary>
    public static double GameSwitchConfidenceThreshold => LexiconCache.Weights[39];

    /// <summary>
    /// A pause at least this long between accepted samples counts as a long gap. Such a gap
    /// disables the quick same-era reset and can itself trigger re-verification.
    /// </summary>
    public static readonly TimeSpan LongGapThreshold = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How far providerWindowExpiry is pushed after an empty reply or a failed completer call, so
    /// that the completer is not asked again on the very next sample.
    /// </summary>
    public static readonly TimeSpan PromptCooldown = TimeSpan.FromSeconds(18);
    /// <summary>
    /// Normalized speaker names that are too generic to identify a game. LoadRosters,
    /// BuildBuiltInSpeakerIndex and BuildLocalCandidates all skip them, and the set is
    /// case-insensitive like the indexes.
    /// </summary>
    private static readonly HashSet<string> LowValueIdentificationSpeakers = new(StringComparer.OrdinalIgnoreCase)
    {
        HashHelper.LookupString(5861, 129459, 3, -2003081151),
        HashHelper.LookupString(2814, 73235, 6, -13223839),
        HashHelper.LookupString(5862, 129462, 7, -906580969),
        HashHelper.LookupString(5863, 129469, 6, -1009862379),
        HashHelper.LookupString(5864, 129475, 7, -1281981345),
        HashHelper.LookupString(5865, 129482, 9, -486647719),
        HashHelper.LookupString(5866, 129491, 5, -588144129),
        HashHelper.LookupString(5867, 129496, 5, -237142421),
        HashHelper.LookupString(5868, 129501, 12, -1331696071),
        HashHelper.LookupString(2815, 73241, 8, -1418552171),
        HashHelper.LookupString(5869, 129513, 6, -1657775437),
        HashHelper.LookupString(1085, 34218, 8, -1326576311),
        HashHelper.LookupString(5870, 129519, 6, -861304777),
        HashHelper.LookupString(5871, 129525, 7, -1661298291),
        HashHelper.LookupString(5872, 129532, 8, -2124402813),
        HashHelper.LookupString(5019, 114603, 6, -324699019),
        HashHelper.LookupString(5873, 129540, 6, -1075560571),
        HashHelper.LookupString(1323, 39049, 5, -1799875519),
        HashHelper.LookupString(5874, 129546, 7, -1075623167),
        HashHelper.LookupString(2825, 73371, 8, -1466274835),
        HashHelper.LookupString(5875, 129553, 8, -792241001),
        HashHelper.LookupString(5876, 129561, 8, -2026091519),
        HashHelper.LookupString(5877, 129569, 8, -932044309),
        HashHelper.LookupString(5878, 129577, 10, -485860951),
        HashHelper.LookupString(5879, 129587, 6, -1547508767),
        HashHelper.LookupString(5880, 129593, 5, -301285431),
        HashHelper.LookupString(262, 5380, 6, -486218659),
        HashHelper.LookupString(251, 5196, 8, -1129652795),
        HashHelper.LookupString(5881, 129598, 9, -325745019),
        HashHelper.LookupString(5882, 129607, 9, -637515215),
        HashHelper.LookupString(5883, 129616, 9, -952425733),
        HashHelper.LookupString(5884, 129625, 10, -93793275),
        HashHelper.LookupString(5885, 129635, 8, -1526084635),
        HashHelper.LookupString(5886, 129643, 6, -1012177291),
        HashHelper.LookupString(5887, 129649, 5, -961298789),
        HashHelper.LookupString(5888, 129654, 6, -1655496413),
        HashHelper.LookupString(5889, 129660, 7, -361139259),
        HashHelper.LookupString(5890, 129667, 12, -950125973),
        HashHelper.LookupString(5891, 129679, 7, -1157048085),
        HashHelper.LookupString(5892, 129686, 6, -1618129749),
        HashHelper.LookupString(5893, 129692, 5, -119072267),
        HashHelper.LookupString(5894, 129697, 9, -1234699535),
        HashHelper.LookupString(5895, 129706, 6, -1902749793),
        HashHelper.LookupString(5896, 129712, 8, -512014735),
        HashHelper.LookupString(5897, 129720, 5, -980267715),
        HashHelper.LookupString(5898, 129725, 7, -2016748533),
        HashHelper.LookupString(5899, 129732, 7, -584065189),
        HashHelper.LookupString(5900, 129739, 6, -199479045),
        HashHelper.LookupString(5901, 129745, 4, -1596917297),
        HashHelper.LookupString(5902, 129749, 6, -1977638045),
        HashHelper.LookupString(5903, 129755, 9, -1651115001),
        HashHelper.LookupString(5904, 129764, 4, -996707835),
        HashHelper.LookupString(5905, 129768, 7, -349218209),
        HashHelper.LookupString(5906, 129775, 8, -938012777),
        HashHelper.LookupString(5907, 129783, 9, -2145359681),
        HashHelper.LookupString(5908, 129792, 10, -935827583),
        HashHelper.LookupString(5909, 129802, 8, -1831391887),
        HashHelper.LookupString(5910, 129810, 8, -226164537),
        HashHelper.LookupString(1652, 49203, 6, -685907543),
        HashHelper.LookupString(5911, 129818, 5, -789378851),
        HashHelper.LookupString(1536, 44851, 7, -1612515339),
        HashHelper.LookupString(258, 5360, 3, -2130811321),
        HashHelper.LookupString(247, 5179, 5, -57336755),
        HashHelper.LookupString(228, 4949, 3, -838070511),
        HashHelper.LookupString(209, 4695, 4, -1461637615),
        HashHelper.LookupString(1310, 38971, 3, -1799226093),
        HashHelper.LookupString(1314, 38988, 5, -632115293),
        HashHelper.LookupString(5912, 129823, 7, -1294227393),
        HashHelper.LookupString(5913, 129830, 9, -1550000987),
    };

    /// <summary>
    /// Guards every instance field below. No event is raised while it is held, and the async path
    /// releases it across the completer await and takes it again afterwards.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Despite the name, this holds whole recent sample lines rather than speaker names.
    /// AddRecentSample caps it at 12 distinct entries, and the last 10 are sent to the completer,
    /// so its count also gates completer attempts.
    /// </summary>
    private readonly List<string> speakers = new(capacity: 12);
    /// <summary>
    /// Distinct parsed speaker names seen in the current observation window. BuildLocalCandidates
    /// scores from this set, and ShouldAttemptProviderPrompt compares its size to detect new
    /// speakers.
    /// </summary>
    private readonly HashSet<string> speakersSet = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Speakers already attributed to the current game, which IsKnownSessionSpeaker treats as proof
    /// that the game has not changed. Most additions stop at 64 entries, though the switch and
    /// completer paths copy names in without that check.
    /// </summary>
    private readonly HashSet<string> rawSpeakerKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Most-recently-confirmed game slugs, newest first. Each confirmation path removes any equal
    /// entry, inserts the slug at index 0 and trims the list to eight.
    /// </summary>
    private readonly List<string> recentConfirmed = new(capacity: 8);
    /// <summary>
    /// Era evidence accumulated over a drift-detection window. Slots 1 through 6 are summed and
    /// compared, and slot 0 is never accumulated.
    /// </summary>
    private readonly double[] eraScores = new double[7];
    /// <summary>
    /// Running per-game score built from GameLookup.ScoreGames results. It decays when another game
    /// family shows up, and it is also used as corroboration for completer candidates.
    /// </summary>
    private readonly Dictionary<string, double> slugScores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each scored slug, the distinct supporters the scorer reported. A slug needs at least two
    /// before the tracker adopts or switches to it on score alone.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> supportingSpeakers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slugs the user or tracker has ruled out for this session. Scoring, local candidates and
    /// completer candidates all skip them until a reset, a change or a presence match clears the
    /// set.
    /// </summary>
    private readonly HashSet<string> rejectedSlugs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Games similar to the last rejected auto game, filled by TryRejectAutoGame and exposed as a
    /// snapshot for callers that want to rank them first.
    /// </summary>
    private readonly List<string> siblingPrioritySlugs = new(capacity: 6);
    /// <summary>
    /// Normalized speaker name to the game slugs whose persisted roster contains it. LoadRosters
    /// replaces the whole dictionary under the lock, so readers never see a partly built index.
    /// </summary>
    private Dictionary<string, List<string>> rosterIndex = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A manual pick always shadows the automatic one: every read uses manual first, and every path
    /// that sets one of the pair clears the other or leaves it null.
    /// </summary>
    private string? manualSlug;
    private string? manualTitle;
    private string? autoSlug;
    private string? autoTitle;
    /// <summary>
    /// Dictionary game id the tracker has already switched away from on speaker evidence. While an
    /// incoming dictionary id equals this value, it no longer overrides the tracked game.
    /// </summary>
    private string? overriddenDictionaryGameId;
    /// <summary>
    /// The last auto game the user rejected. It is reported as the previous slug when speaker
    /// scoring later adopts a game, and it is used as the previous slug for a manual confirmation.
    /// </summary>
    private string? rejectedAutoSlug;
    /// <summary>
    /// Auto game whose banner the user dismissed. The dismissal only counts while autoSlug still
    /// equals it.
    /// </summary>
    private string? dismissedAutoSlug;
    /// <summary>
    /// Tag describing how the current game was chosen. Several branches key on it, for example
    /// presence- or change-chosen games are never upgraded to a related game by score.
    /// </summary>
    private string identificationSource = DefaultSource;
    /// <summary>
    /// Era profile and confidence reported by GetSessionProfile when the current slug does not map
    /// to a catalog era.
    /// </summary>
    private SessionEraProfile eraProfile;
    private string? eraTitle;
    private double eraConfidence;
    /// <summary>
    /// Number of samples accumulated into eraScores in the current drift window. Verification needs
    /// six before it can start.
    /// </summary>
    private int eraSampleCount;
    /// <summary>
    /// When the current drift window began, or MinValue when none is open. Switches use it to
    /// backdate the reattribution start.
    /// </summary>
    private DateTimeOffset eraWindowStart = DateTimeOffset.MinValue;
    /// <summary>
    /// True when the drift window opened right after a long gap. Combined with two or more distinct
    /// speakers, that alone triggers re-verification.
    /// </summary>
    private bool longGapSeen;
    /// <summary>
    /// Prompt currently shown to the user. Setting the dismissed flag stops ObserveSampleAsync from
    /// prompting or verifying and discards completer replies that arrive afterwards.
    /// </summary>
    private GameIdentificationPromptDto? pendingPrompt;
    private bool pendingPromptDismissed;
    /// <summary>
    /// Completer round counter for unidentified sessions. A value of 4 or more makes
    /// ShouldAttemptProviderPrompt refuse, so paths that settle on a game set it to 4 to stop
    /// further rounds.
    /// </summary>
    private int providerPromptRound;
    /// <summary>
    /// Counters feeding ShouldAttemptProviderPrompt: dialogues since the last answered round,
    /// dialogues in the current speaker window, and the speaker-set size at the last round.
    /// </summary>
    private int dialoguesSinceLastAttempt;
    private int dialoguesInSpeakerWindow;
    private int speakerSetSizeAtLastAttempt;
    /// <summary>
    /// Highest top-candidate confidence seen this window. It never decreases until
    /// ResetProviderAttempts, and it throttles later rounds.
    /// </summary>
    private double bestCandidateConfidence;
    /// <summary>
    /// The completer is not asked before this instant. MinValue means it may be asked now.
    /// </summary>
    private DateTimeOffset providerWindowExpiry = DateTimeOffset.MinValue;
    /// <summary>
    /// verificationPending asks the completer to confirm an existing game. verificationMayReset
    /// allows a disagreeing answer to clear that game.
    /// </summary>
    private bool verificationPending;
    private bool verificationMayReset;
    /// <summary>
    /// Ensures only one completer call runs at a time. It is claimed under the lock before the
    /// await and cleared in ObserveSampleAsync's finally block.
    /// </summary>
    private bool providerPromptInFlight;
    private DateTimeOffset lastDialogueTimestamp = DateTimeOffset.MinValue;
    private DateTimeOffset windowStartTimestamp = DateTimeOffset.MinValue;

    /// <summary>Raised when speakers or identification state changes so the UI can refresh.</summary>
    public event Action? OnStateChanged;

    /// <summary>
    /// Arguments are previous slug, new slug, new title, source tag and the instant from which
    /// earlier output should be attributed to the new game.
    /// </summary>
    public event Action<string, string, string, string, DateTimeOffset>? OnSessionGameReattributed;

    /// <summary>
    /// Arguments are the rejected slug and the instant from which output should be treated as no
    /// longer belonging to it.
    /// </summary>
    public event Action<string, DateTimeOffset>? OnAutoGameRejected;

    private static Dictionary<string, List<(string Slug, bool IsSignatureMatch)>> BuiltInSpeakerIndex
    {
        get
        {
            // The fast path returns the cached index when it was built after hydration, or when
            // GameLookup is still not hydrated, because a rebuild then would see the same inputs.
            var index = builtInSpeakerIndex;
            if (index is not null && (builtInSpeakerIndexHydrated || !GameLookup.IsHydrated))
                return index;

            lock (BuiltInSpeakerIndexLock)
            {
                // Re-checked under the lock so that a caller that waited here reuses the index
                // another thread just built.
                index = builtInSpeakerIndex;
                if (index is not null && builtInSpeakerIndexHydrated)
                    return index;

                var hydratedBefore = GameLookup.IsHydrated;
                var rebuilt = BuildBuiltInSpeakerIndex();
                // The flag becomes true if hydration was reported either before or after the
                // build, so at most one rebuild follows hydration.
                builtInSpeakerIndexHydrated = hydratedBefore || GameLookup.IsHydrated;
                builtInSpeakerIndex = rebuilt;
                return rebuilt;
            }
        }
    }

    /// <summary>
    /// True for both automatic guesses, the speaker-score and completer sources, and false for null
    /// or any other tag.
    /// </summary>
    public static bool IsPlaceholderSlug(string? source)
    {
        return string.Equals(source, SpeakerScoreSource, StringComparison.OrdinalIgnoreCase)
            || string.Equals(source, ProviderSource, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for a game set through TryChangeGame.
    /// </summary>
    public static bool IsUnresolvedSlug(string? source)
    {
        return string.Equals(source, ChangedGameSource, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the tracked era profile, title and confidence. A catalog era for the current slug
    /// overrides them.
    /// </summary>
    public (SessionEraProfile eraProfile, string? eraTitle, double eraConfidence) GetSessionProfile()
    {
        lock (gate)
        {
            var slug = manualSlug ?? autoSlug;
            var title = manualTitle ?? autoTitle;
            if (!string.IsNullOrWhiteSpace(slug))
            {
                // When the current game's slug and title resolve to a non-default era, that era is
                // reported with confidence 1.0 and the tracked era state is ignored.
                var knowledgeEra = PresetCatalog.ParseEraProfile(slug, title);
                if (knowledgeEra != SessionEraProfile.Default)
                    return (knowledgeEra, title, 1.0);
            }

            return (eraProfile, eraTitle, eraConfidence);
        }
    }

    /// <summary>
    /// Opens a window in which the existing game must be re-confirmed. The completer may then
    /// replace or clear it, and recent samples and provider counters start over.
    /// </summary>
    public void BeginProvisionalWindow()
    {
        lock (gate)
        {
            // Does nothing while a completer call is in flight, so the window that call was built
            // from is not wiped under it.
            if (providerPromptInFlight)
                return;

            if (eraWindowStart == DateTimeOffset.MinValue)
            {
                // Backdates the era window 20 seconds so that a later switch also reattributes
                // output from just before this call.
                eraWindowStart = DateTimeOffset.UtcNow.AddSeconds(-20);
            }

            verificationPending = true;
            verificationMayReset = true;
            ResetProviderAttempts();
            pendingPrompt = null;
            speakers.Clear();
            speakersSet.Clear();
        }
    }

    /// <summary>
    /// Precedence is: a dictionary override not yet handled, then the manual game, then the
    /// automatic game, then DefaultSource as both slug and source.
    /// </summary>
    public (string Slug, string? Title, string Source) ResolveGameIdentity(string? overrideDictionaryGameId)
    {
        // Computed outside the lock because it only depends on the argument. The id is trimmed and
        // lowercased to match how slugs are stored.
        var hasOverride = !KnownGameCatalog.IsIgnoredTitle(overrideDictionaryGameId);
        var trimmed = hasOverride ? overrideDictionaryGameId!.Trim().ToLowerInvariant() : string.Empty;
        lock (gate)
        {
            if (hasOverride)
            {
                // The override is treated as already handled when it equals the id the tracker
                // switched away from and an auto game is set, so the tracked game wins instead.
                var alreadyApplied = !string.IsNullOrWhiteSpace(overriddenDictionaryGameId) &&
                    string.Equals(overriddenDictionaryGameId, trimmed, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(autoSlug);

                if (!alreadyApplied)
                {
                    // The title may be null when the catalog does not know the id; the caller
                    // still receives the override slug.
                    var title = KnownGameCatalog.ResolveTitle(trimmed);
                    return (trimmed, title, DictionaryOverrideSource);
                }
            }

            if (!string.IsNullOrWhiteSpace(manualSlug))
                return (manualSlug!, manualTitle, ManualSource);

            if (!string.IsNullOrWhiteSpace(autoSlug))
                return (autoSlug!, autoTitle, identificationSource);

            return (DefaultSource, null, DefaultSource);
        }
    }

    public string? OverriddenDictionaryGameId
    {
        get { lock (gate) { return overriddenDictionaryGameId; } }
    }

    public void ClearOverriddenDictionaryGameId()
    {
        lock (gate)
        {
            overriddenDictionaryGameId = null;
        }
    }

    public string? ManualSlug
    {
        get { lock (gate) { return manualSlug; } }
    }

    public string? ManualTitle
    {
        get { lock (gate) { return manualTitle; } }
    }

    public GameIdentificationPromptDto? PendingPrompt
    {
        get { lock (gate) { return pendingPrompt; } }
    }

    /// <summary>
    /// Returns a copy so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<string> SiblingPrioritySlugs { get { lock (gate) { return siblingPrioritySlugs.ToArray(); } } }

    /// <summary>
    /// True only while an auto game is set and it is the same slug whose banner was dismissed. A
    /// different auto game therefore shows its banner again.
    /// </summary>
    public bool IsAutoBannerDismissedForCurrentGame
    {
        get
        {
            lock (gate)
            {
                return !string.IsNullOrWhiteSpace(autoSlug)
                    && string.Equals(autoSlug, dismissedAutoSlug, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Copy of the most-recent list, newest first, at most eight entries after any confirmation.
    /// </summary>
    public IReadOnlyList<string> RecentConfirmedSlugs
    {
        get { lock (gate) { return recentConfirmed.ToArray(); } }
    }

    /// <summary>
    /// Builds the speaker-to-game roster index from the persisted dictionary rosters.
    /// </summary>
    public void LoadRosters(IReadOnlyDictionary<string, IReadOnlyCollection<string>> rostersByGame)
    {
        // The index is built outside the lock and swapped in at the end, so scoring keeps using
        // the old index until the new one is complete.
        if (rostersByGame is null)
            return;

        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in rostersByGame)
        {
            // Roster keys that the catalog cannot normalize are skipped. The normalized slug, not
            // the raw key, is stored in the index.
            if (!KnownGameCatalog.TryNormalizeInput(kv.Key, out var slug, out _, out _))
                continue;
            if (kv.Value is null)
                continue;

            foreach (var raw in kv.Value)
            {
                var normalized = KnownGameCatalog.NormalizeTitle(raw);
                // Names shorter than two characters after normalization, or found in the low-value
                // set, would match too many games and are not indexed.
                if (normalized.Length < 2 || LowValueIdentificationSpeakers.Contains(normalized))
                    continue;

                if (!index.TryGetValue(normalized, out var list))
                {
                    list = new List<string>(capacity: 2);
                    index[normalized] = list;
                }

                // Each slug is recorded once per name, even if several roster keys normalize to
                // the same slug.
                if (!list.Contains(slug, StringComparer.OrdinalIgnoreCase))
                    list.Add(slug);
            }
        }

        lock (gate)
        {
            rosterIndex = index;
        }
    }

    /// <summary>
    /// Seeds the most-recent list, for example from persisted settings, and optionally moves one
    /// slug to the front.
    /// </summary>
    public void RestoreRecentSlugs(string? slug, string? title, IEnumerable<string>? recentSlugs = null)
    {
        lock (gate)
        {
            // When a list is supplied it replaces the current one. Blanks and case-insensitive
            // duplicates are dropped and the rest are trimmed and lowercased.
            if (recentSlugs is not null)
            {
                recentConfirmed.Clear();
                foreach (var recent in recentSlugs)
                {
                    if (!string.IsNullOrWhiteSpace(recent) && !recentConfirmed.Contains(recent, StringComparer.OrdinalIgnoreCase))
                    {
                        recentConfirmed.Add(recent.Trim().ToLowerInvariant());
                    }
                }
            }

            // A missing or ignored slug leaves the list as loaded, and the eight-entry cap is only
            // enforced below.
            if (string.IsNullOrWhiteSpace(slug) || KnownGameCatalog.IsIgnoredTitle(slug))
                return;

            var normalizedSlug = slug.Trim().ToLowerInvariant();
            // Move-to-front: for example, with [a, b, c] and slug b the list becomes [b, a, c]. A
            // ninth entry is trimmed off the end.
            recentConfirmed.RemoveAll(x => x.Equals(normalizedSlug, StringComparison.OrdinalIgnoreCase));
            recentConfirmed.Insert(0, normalizedSlug);
            if (recentConfirmed.Count > 8)
            {
                recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
            }
        }
    }

    /// <summary>
    /// Makes a user-chosen game authoritative and resets all automatic evidence. It returns false
    /// without touching state when the catalog cannot normalize the input.
    /// </summary>
    public bool TryConfirmManualGame(string? rawSlugOrTitle, out string slug, out string title)
    {
        if (!KnownGameCatalog.TryNormalizeInput(rawSlugOrTitle, out slug, out title, out _))
            return false;

        string previousSlug;
        DateTimeOffset since;
        lock (gate)
        {
            // The previous slug reported to listeners is the auto game, else the last rejected
            // auto game, else DefaultSource. Without an open window, reattribution reaches back 30
            // minutes.
            previousSlug = autoSlug ?? rejectedAutoSlug ?? DefaultSource;
            since = windowStartTimestamp != DateTimeOffset.MinValue ? windowStartTimestamp : DateTimeOffset.UtcNow.AddMinutes(-30);
            // Confirming a different manual game from the current one means a real switch. Old
            // speaker keys are discarded and reattribution starts now with no previous game.
            if (!string.IsNullOrWhiteSpace(manualSlug) && !string.Equals(manualSlug, slug, StringComparison.OrdinalIgnoreCase))
            {
                rawSpeakerKeys.Clear();
                previousSlug = DefaultSource;
                since = DateTimeOffset.UtcNow;
                windowStartTimestamp = since;
            }

            // Speakers from the current window are kept as known speakers for the confirmed game,
            // up to 64 entries, so they do not trigger drift checks later.
            foreach (var speaker in speakersSet)
            {
                if (rawSpeakerKeys.Count < 64)
                    rawSpeakerKeys.Add(speaker);
            }

            manualSlug = slug;
            manualTitle = title;
            autoSlug = null;
            autoTitle = null;
            overriddenDictionaryGameId = null;
            rejectedAutoSlug = null;
            dismissedAutoSlug = null;
            identificationSource = ManualSource;
            pendingPrompt = null;
            pendingPromptDismissed = false;
            verificationPending = false;
            verificationMayReset = false;
            // Counters are zeroed here, but a manual game is never passed to
            // ShouldAttemptProviderPrompt because that path requires no identification.
            ResetProviderAttempts();
            eraSampleCount = 0;
            eraWindowStart = DateTimeOffset.MinValue;
            longGapSeen = false;
            Array.Clear(eraScores);
            speakers.Clear();
            speakersSet.Clear();
            slugScores.Clear();
            supportingSpeakers.Clear();
            rejectedSlugs.Clear();
            siblingPrioritySlugs.Clear();
            windowStartTimestamp = DateTimeOffset.UtcNow;
            // The era comes from the catalog. Confidence is 1.0 only when the catalog knows the
            // era, otherwise 0.
            eraProfile = PresetCatalog.ParseEraProfile(slug, title);
            eraTitle = title;
            eraConfidence = eraProfile != SessionEraProfile.Default ? 1.0 : 0.0;

            var confirmedSlug = slug;
            recentConfirmed.RemoveAll(x => x.Equals(confirmedSlug, StringComparison.OrdinalIgnoreCase));
            recentConfirmed.Insert(0, confirmedSlug);
            if (recentConfirmed.Count > 8)
            {
                recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
            }
        }

        // Events are raised after the lock is released so that handlers can call back into the
        // tracker without deadlocking.
        OnSessionGameReattributed?.Invoke(previousSlug, slug, title, ManualSource, since);
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Rejects the current auto game, returns similar games that are not already rejected, and
    /// replaces any prompt with up to three of them. It returns false when no auto game is set.
    /// </summary>
    public bool TryRejectAutoGame(out string? rejectedSlug, out IReadOnlyList<BundledGameKnowledgeEntry> similarGames)
    {
        rejectedSlug = null;
        similarGames = Array.Empty<BundledGameKnowledgeEntry>();
        DateTimeOffset since;
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(autoSlug))
                return false;

            var slug = autoSlug;
            rejectedSlug = slug;
            // Output from the window start, or from 30 minutes ago without one, is what listeners
            // should stop attributing to the rejected game.
            since = windowStartTimestamp != DateTimeOffset.MinValue ? windowStartTimestamp : DateTimeOffset.UtcNow.AddMinutes(-30);
            rejectedSlugs.Add(slug);
            rejectedAutoSlug = slug;
            // The rejected slug loses its accumulated score and supporters, and rejectedSlugs
            // keeps it out of later scoring until something clears that set.
            slugScores.Remove(slug);
            supportingSpeakers.Remove(slug);

            var similar = GameLookup.GetSimilarGames(slug)
                .Where(game => !rejectedSlugs.Contains(game.GameId))
                .ToArray();
            similarGames = similar;
            siblingPrioritySlugs.Clear();
            foreach (var game in similar)
            {
                siblingPrioritySlugs.Add(game.GameId);
            }

            overriddenDictionaryGameId = null;
            dismissedAutoSlug = null;
            autoSlug = null;
            autoTitle = null;
            identificationSource = DefaultSource;
            // The era is guessed from the first similar game, and its confidence is set to 0
            // because no game is confirmed.
            eraProfile = similar.Length > 0 ? similar[0].ResolveEraProfile() : SessionEraProfile.Default;
            eraTitle = null;
            eraConfidence = 0;

            // Similar games are offered at a fixed confidence of 0.88, limited to the first three.
            var candidates = similar
                .Take(3)
                .Select(game => new GameCandidateDto(game.GameId, game.Title, 0.88, false))
                .ToArray();
            pendingPromptDismissed = false;
            pendingPrompt = new GameIdentificationPromptDto(RejectedPromptReason, null, candidates, DateTimeOffset.UtcNow);
        }

        OnAutoGameRejected?.Invoke(rejectedSlug, since);
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Records the dismissal only when an auto game exists. Listeners are notified in either case.
    /// </summary>
    public void DismissAutoBanner()
    {
        lock (gate)
        {
            if (!string.IsNullOrWhiteSpace(autoSlug))
            {
                dismissedAutoSlug = autoSlug;
            }
        }
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Clears identity and evidence, and also sets the prompt as dismissed and the completer round
    /// to 4. Sampling then stops at the early return until ApplyKnownGame or a prompt clears the
    /// flag, and the completer is not asked for unidentified sessions until ResetProviderAttempts
    /// runs.
    /// </summary>
    public void ResetSession()
    {
        lock (gate)
        {
            manualSlug = null;
            manualTitle = null;
            autoSlug = null;
            autoTitle = null;
            overriddenDictionaryGameId = null;
            rejectedAutoSlug = null;
            dismissedAutoSlug = null;
            identificationSource = DefaultSource;
            eraProfile = SessionEraProfile.Default;
            eraTitle = null;
            eraConfidence = 0;
            eraSampleCount = 0;
            eraWindowStart = DateTimeOffset.MinValue;
            longGapSeen = false;
            Array.Clear(eraScores);
            pendingPrompt = null;
            pendingPromptDismissed = true;
            providerPromptRound = 4;
            verificationPending = false;
            verificationMayReset = false;
            windowStartTimestamp = DateTimeOffset.UtcNow;
            slugScores.Clear();
            supportingSpeakers.Clear();
            rejectedSlugs.Clear();
            siblingPrioritySlugs.Clear();
            rawSpeakerKeys.Clear();
            speakers.Clear();
            speakersSet.Clear();
        }
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Hides the prompt and stops verification. The dismissed flag makes ObserveSampleAsync skip
    /// scoring when no game is set, and discard a completer reply already in flight.
    /// </summary>
    public void DismissPrompt()
    {
        lock (gate)
        {
            pendingPrompt = null;
            pendingPromptDismissed = true;
            verificationPending = false;
            verificationMayReset = false;
            speakers.Clear();
        }
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Sets the game the user switched to as an automatic pick tagged with the change source, and
    /// hands back a snapshot for TryUndoGameChange. It returns false for blank or ignored slugs.
    /// </summary>
    public bool TryChangeGame(string? slug, string? title, out PreviousGameSelection? undoSnapshot)
    {
        undoSnapshot = null;
        if (string.IsNullOrWhiteSpace(slug) || KnownGameCatalog.IsIgnoredTitle(slug))
            return false;

        var normalizedSlug = slug.Trim().ToLowerInvariant();
        // An explicit title wins. Otherwise the catalog title is used, and the slug itself is the
        // last fallback.
        var resolvedTitle = !string.IsNullOrWhiteSpace(title)
            ? title.Trim()
            : KnownGameCatalog.ResolveTitle(normalizedSlug) ?? normalizedSlug;

        string previousSlug;
        DateTimeOffset since;
        lock (gate)
        {
            var currentSlug = manualSlug ?? autoSlug;
            // Choosing the game that is already set through this path is a no-op that returns
            // false with no snapshot.
            if (string.Equals(currentSlug, normalizedSlug, StringComparison.OrdinalIgnoreCase)
                && string.Equals(identificationSource, ChangedGameSource, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            undoSnapshot = new PreviousGameSelection(manualSlug, manualTitle, autoSlug, autoTitle, identificationSource);
            previousSlug = string.IsNullOrWhiteSpace(currentSlug) ? DefaultSource : currentSlug;
            // A switch from another game starts a fresh window now. Picking a game when none was
            // set keeps the existing window start, so earlier output is reattributed to it.
            var switching = !string.IsNullOrWhiteSpace(currentSlug)
                && !string.Equals(currentSlug, normalizedSlug, StringComparison.OrdinalIgnoreCase);
            since = switching
                ? DateTimeOffset.UtcNow
                : windowStartTimestamp != DateTimeOffset.MinValue ? windowStartTimestamp : DateTimeOffset.UtcNow;
            if (switching)
            {
                rawSpeakerKeys.Clear();
                previousSlug = DefaultSource;
            }

            rejectedSlugs.Clear();
            windowStartTimestamp = since;
            manualSlug = null;
            manualTitle = null;
            autoSlug = normalizedSlug;
            autoTitle = resolvedTitle;
            overriddenDictionaryGameId = null;
            rejectedAutoSlug = null;
            dismissedAutoSlug = null;
            siblingPrioritySlugs.Clear();
            identificationSource = ChangedGameSource;
            pendingPrompt = null;
            pendingPromptDismissed = false;
            verificationPending = false;
            verificationMayReset = false;
            // Round 4 stops completer rounds, and the change source also blocks drift
            // re-verification in ApplyKnownGame and score-based related-game upgrades.
            providerPromptRound = 4;
            speakers.Clear();
            speakersSet.Clear();
            eraSampleCount = 0;
            eraWindowStart = DateTimeOffset.MinValue;
            longGapSeen = false;
            Array.Clear(eraScores);
            slugScores.Clear();
            supportingSpeakers.Clear();
            eraProfile = PresetCatalog.ParseEraProfile(normalizedSlug, resolvedTitle);
            eraTitle = resolvedTitle;
            eraConfidence = eraProfile != SessionEraProfile.Default ? 1.0 : 0.0;

            recentConfirmed.RemoveAll(x => x.Equals(normalizedSlug, StringComparison.OrdinalIgnoreCase));
            recentConfirmed.Insert(0, normalizedSlug);
            if (recentConfirmed.Count > 8)
            {
                recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
            }
        }

        OnSessionGameReattributed?.Invoke(previousSlug, normalizedSlug, resolvedTitle, ChangedGameSource, since);
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Shows a one-candidate prompt at confidence 1.0 without changing the current game. The
    /// current title, if any, is passed as context.
    /// </summary>
    public void ShowSingleCandidatePrompt(string? slug, string? title, bool hasOnlinePack)
    {
        if (string.IsNullOrWhiteSpace(slug) || KnownGameCatalog.IsIgnoredTitle(slug))
            return;

        var normalizedSlug = slug.Trim().ToLowerInvariant();
        var resolvedTitle = !string.IsNullOrWhiteSpace(title)
            ? title.Trim()
            : KnownGameCatalog.ResolveTitle(normalizedSlug) ?? normalizedSlug;

        lock (gate)
        {
            var currentTitle = manualTitle ?? autoTitle;
            pendingPromptDismissed = false;
            pendingPrompt = new GameIdentificationPromptDto(
                SingleCandidatePromptReason,
                currentTitle,
                new SingleItemList<GameCandidateDto>(new GameCandidateDto(normalizedSlug, resolvedTitle, 1.0, hasOnlinePack)),
                DateTimeOffset.UtcNow);
        }
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Restores the identity fields and source from a snapshot. Scores, speakers and rejected slugs
    /// that the change cleared stay cleared, and the window restarts now.
    /// </summary>
    public bool TryUndoGameChange(PreviousGameSelection? snapshot)
    {
        if (snapshot is null)
            return false;

        lock (gate)
        {
            manualSlug = snapshot.PreviousManualSlug;
            manualTitle = snapshot.PreviousManualTitle;
            autoSlug = snapshot.PreviousAutoSlug;
            autoTitle = snapshot.PreviousAutoTitle;
            overriddenDictionaryGameId = null;
            // A blank stored source falls back to DefaultSource so that identificationSource is
            // never empty.
            identificationSource = string.IsNullOrWhiteSpace(snapshot.PreviousSource) ? DefaultSource : snapshot.PreviousSource;
            dismissedAutoSlug = null;
            pendingPrompt = null;
            pendingPromptDismissed = false;
            windowStartTimestamp = DateTimeOffset.UtcNow;

            var slug = manualSlug ?? autoSlug;
            var title = manualTitle ?? autoTitle;
            eraProfile = !string.IsNullOrWhiteSpace(slug) ? PresetCatalog.ParseEraProfile(slug, title) : SessionEraProfile.Default;
            eraTitle = title;
            eraConfidence = eraProfile != SessionEraProfile.Default ? 1.0 : 0.0;
        }
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Applies what the console reports as running. A catalog match replaces the current game with
    /// full evidence reset, unless that game is already set from presence.
    /// </summary>
    public void ApplyKnownGame(string? processName = null, string? titleName = null)
    {
        var changed = false;
        lock (gate)
        {
            // Any presence report re-enables prompting, even when it matches nothing.
            pendingPromptDismissed = false;
            var known = KnownGameCatalog.FindByProcessOrTitle(processName, titleName);
            if (known is null)
            {
                // With no catalog match and no game, only the completer counters restart. With a
                // game set, it must be re-verified unless the user chose it through TryChangeGame.
                if (string.IsNullOrWhiteSpace(manualSlug) && string.IsNullOrWhiteSpace(autoSlug))
                {
                    ResetProviderAttempts();
                }
                else
                {
                    verificationPending = !string.Equals(identificationSource, ChangedGameSource, StringComparison.OrdinalIgnoreCase);
                    changed = true;
                }
            }
            else if (string.Equals(manualSlug ?? autoSlug, known.Slug, StringComparison.OrdinalIgnoreCase)
                && string.Equals(identificationSource, PresenceSource, StringComparison.OrdinalIgnoreCase))
            {
                changed = true;
            }
            else
            {
                manualSlug = null;
                manualTitle = null;
                autoSlug = known.Slug;
                autoTitle = known.Title;
                overriddenDictionaryGameId = null;
                rejectedAutoSlug = null;
                dismissedAutoSlug = null;
                siblingPrioritySlugs.Clear();
                windowStartTimestamp = DateTimeOffset.UtcNow;
                identificationSource = PresenceSource;
                pendingPrompt = null;
                speakers.Clear();
                speakersSet.Clear();
                eraSampleCount = 0;
                eraWindowStart = DateTimeOffset.MinValue;
                longGapSeen = false;
                Array.Clear(eraScores);
                slugScores.Clear();
                supportingSpeakers.Clear();
                rejectedSlugs.Clear();
                rawSpeakerKeys.Clear();
                eraProfile = PresetCatalog.ParseEraProfile(known.Slug, known.Title);
                eraTitle = known.Title;
                eraConfidence = eraProfile != SessionEraProfile.Default ? 1.0 : 0.0;
                verificationPending = false;
                verificationMayReset = false;
                // Clearing the expiry removes any cooldown. The round is set to 4 so the completer
                // is not asked to identify a game already known from presence.
                providerWindowExpiry = DateTimeOffset.MinValue;
                providerPromptRound = 4;
                changed = true;
            }
        }

        if (changed)
        {
            OnStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Starts completer attempts from round 0 with no cooldown and no remembered confidence.
    /// Callers must hold the lock.
    /// </summary>
    private void ResetProviderAttempts()
    {
        providerPromptRound = 0;
        dialoguesSinceLastAttempt = 0;
        dialoguesInSpeakerWindow = 0;
        speakerSetSizeAtLastAttempt = 0;
        bestCandidateConfidence = 0;
        providerWindowExpiry = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Scores one observed dialogue sample, advances the session game state, and asks the
    /// background completer for candidates when enough evidence has been collected.
    /// </summary>
    public async Task ObserveSampleAsync(
        string? dictionaryGameId,
        string? sampleText,
        Func<string, string, CancellationToken, Task<string>>? backgroundJsonCompleter,
        IReadOnlySet<string>? onlinePackGameIds = null,
        DateTimeOffset? timestamp = null,
        CancellationToken cancellationToken = default)
    {
        // The optional timestamp lets callers replay samples with their original times. All
        // window, gap and cooldown arithmetic below uses it.
        var now = timestamp ?? DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(sampleText))
            return;

        var text = sampleText.Trim();
        // Samples under eight characters after trimming, or with no letters at all, are ignored
        // entirely and do not even update the dialogue clock.
        if (text.Length < 8 || !ContainsLetter(text))
            return;

        var hasDictionaryGame = !KnownGameCatalog.IsIgnoredTitle(dictionaryGameId);
        // A usable dictionary game id is normalized the same way as stored slugs, so that
        // comparisons below are case-insensitive matches on trimmed ids.
        var dictionarySlug = hasDictionaryGame ? dictionaryGameId!.Trim().ToLowerInvariant() : string.Empty;

        var switched = false;
        var promptChanged = false;
        (string? PreviousSlug, string Slug, string? Title, string Source, DateTimeOffset Since)? reattribution = null;
        // Non-null only when this call claimed the completer slot, and it then holds the samples
        // to send.
        string[]? providerSpeakers = null;
        var verifying = false;
        var mayResetOnDisagreement = false;
        var verificationWindowStart = DateTimeOffset.MinValue;
        string? verifyingSlug = null;
        string? verifyingTitle = null;

        lock (gate)
        {
            // The first accepted sample opens the attribution window if nothing else has.
            if (windowStartTimestamp == DateTimeOffset.MinValue)
            {
                windowStartTimestamp = now;
            }

            // The gap is measured from the previous accepted sample. The first sample counts as
            // zero gap, so it can never look like a long gap.
            var sinceLastDialogue = lastDialogueTimestamp != DateTimeOffset.MinValue ? now - lastDialogueTimestamp : TimeSpan.Zero;
            lastDialogueTimestamp = now;

            string? speaker = null;
            var dialogue = text;
            // A sample with a parsed speaker is split into speaker and dialogue. Otherwise the
            // whole text is treated as dialogue with no speaker.
            var hasSpeaker = SpeakerParser.TryParseSpeakerDialogue(text, out _, out var parsedSpeaker, out var parsedDialogue)
                && !string.IsNullOrWhiteSpace(parsedSpeaker);
            if (hasSpeaker)
            {
                speaker = parsedSpeaker.Trim();
                dialogue = parsedDialogue;
            }

            // An incoming dictionary id acts as the current game unless it is the one the tracker
            // already switched away from. While it applies, no prompting or verification happens
            // below.
            var dictionaryOverrides = hasDictionaryGame
                && !string.Equals(overriddenDictionaryGameId, dictionarySlug, StringComparison.OrdinalIgnoreCase);
            var currentSlug = dictionaryOverrides ? dictionarySlug : manualSlug ?? autoSlug;

            // Scoring is skipped while a completer call is in flight. It is also skipped when no
            // game is set and the user dismissed the prompt.
            if (!providerPromptInFlight && (!string.IsNullOrWhiteSpace(currentSlug) || !pendingPromptDismissed))
            {
                var scores = GameLookup.ScoreGames(speaker, dialogue);
                if (scores.Count > 0)
                {
                    // When the sample strongly points (score of 1 or more) at a non-rejected game
                    // outside the current game's family, every tracked slug absent from this
                    // sample is capped at 12 and multiplied by 0.45. For example, 20 becomes 5.4
                    // and 4 becomes 1.8.
                    if (!string.IsNullOrWhiteSpace(currentSlug)
                        && scores.Any(kv => !rejectedSlugs.Contains(kv.Key)
                            && kv.Value.Item1 >= 1
                            && !GameLookup.IsSameCharacter(currentSlug, kv.Key)))
                    {
                        foreach (var key in slugScores.Keys.ToList())
                        {
                            if (!scores.ContainsKey(key))
                            {
                                slugScores[key] = Math.Min(slugScores[key], 12) * 0.45;
                            }
                        }
                    }

                    foreach (var kv in scores)
                    {
                        if (rejectedSlugs.Contains(kv.Key))
                            continue;

                        var isNew = !slugScores.ContainsKey(kv.Key);
                        var featuredBonus = 0.0;
                        // A featured game gets a one-time 0.15 bonus on its first appearance,
                        // which can break a tie with a non-featured game.
                        if (isNew && GameLookup.TryGetGame(kv.Key, out var scoredGame) && scoredGame.IsFeatured)
                        {
                            featuredBonus = 0.15;
                        }

                        // Scores accumulate across samples. Supporters are unioned so that
                        // supporterCount reflects distinct evidence sources.
                        slugScores[kv.Key] = slugScores.GetValueOrDefault(kv.Key) + kv.Value.Item1 + featuredBonus;
                        if (!supportingSpeakers.TryGetValue(kv.Key, out var supporters))
                        {
                            supporters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            supportingSpeakers[kv.Key] = supporters;
                        }

                        foreach (var supporter in kv.Value.Item2)
                        {
                            supporters.Add(supporter);
                        }
                    }

                    string? bestSlug = null;
                    string? runnerUpSlug = null;
                    var bestScore = 0.0;
                    var runnerUpScore = 0.0;
                    // A single pass keeps the best and runner-up among non-rejected slugs. A value
                    // equal to the best does not displace it, so ties keep whichever came first in
                    // dictionary order.
                    foreach (var kv in slugScores)
                    {
                        if (rejectedSlugs.Contains(kv.Key))
                            continue;

                        if (kv.Value > bestScore)
                        {
                            runnerUpScore = bestScore;
                            runnerUpSlug = bestSlug;
                            bestScore = kv.Value;
                            bestSlug = kv.Key;
                        }
                        else if (kv.Value > runnerUpScore)
                        {
                            runnerUpScore = kv.Value;
                            runnerUpSlug = kv.Key;
                        }
                    }

                    var supporterCount = bestSlug is not null && supportingSpeakers.TryGetValue(bestSlug, out var bestSupporters)
                        ? bestSupporters.Count
                        : 0;

                    if (!string.IsNullOrWhiteSpace(bestSlug) && GameLookup.TryGetGame(bestSlug, out var bestGame))
                    {
                        // With no current game, adoption needs a score of at least 3.5, two
                        // supporters, and either a lead of 1.2 over the runner-up or a runner-up
                        // from the same family. For example, 4.0 against 3.0 only qualifies when
                        // the two games are related.
                        if (string.IsNullOrWhiteSpace(currentSlug))
                        {
                            var clearLead = bestScore - runnerUpScore >= 1.2;
                            var sameFamily = bestScore >= 3.5 && runnerUpSlug is not null && GameLookup.IsSameCharacter(bestSlug, runnerUpSlug);
                            if (bestScore >= 3.5 && supporterCount >= 2 && (clearLead || sameFamily))
                            {
                                // Listeners see the previously rejected auto game, if any, as the
                                // game being replaced.
                                var previousSlug = rejectedAutoSlug ?? DefaultSource;
                                rejectedAutoSlug = null;
                                siblingPrioritySlugs.Clear();
                                autoSlug = bestGame.GameId;
                                autoTitle = bestGame.Title;
                                identificationSource = SpeakerScoreSource;
                                eraProfile = bestGame.ResolveEraProfile();
                                eraTitle = bestGame.Title;
                                eraConfidence = 0.96;
                                // Round 4 ends completer rounds now that scoring has picked a
                                // game.
                                providerPromptRound = 4;
                                pendingPrompt = null;
                                pendingPromptDismissed = false;
                                speakers.Clear();
                                if (!string.IsNullOrWhiteSpace(speaker) && rawSpeakerKeys.Count < 64)
                                {
                                    rawSpeakerKeys.Add(speaker);
                                }

                                recentConfirmed.RemoveAll(x => x.Equals(bestGame.GameId, StringComparison.OrdinalIgnoreCase));
                                recentConfirmed.Insert(0, bestGame.GameId);
                                if (recentConfirmed.Count > 8)
                                {
                                    recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
                                }

                                // Reattribution starts at the current window start, so output
                                // already gathered in this window moves to the new game.
                                reattribution = (previousSlug, bestGame.GameId, bestGame.Title, SpeakerScoreSource, windowStartTimestamp);
                                switched = true;
                            }
                        }
                        else if (!string.Equals(bestSlug, currentSlug, StringComparison.OrdinalIgnoreCase))
                        {
                            // A game the current slug has never scored against counts as 0, so the
                            // lead is just the best game's own score.
                            var currentScore = slugScores.GetValueOrDefault(currentSlug);
                            var related = GameLookup.IsSameCharacter(currentSlug, bestSlug);
                            // A related game can quietly replace an automatic pick, for example a
                            // sibling entry in the same family, when it leads by 1.2. Manual,
                            // presence, change-game and dictionary-driven games are never upgraded
                            // this way.
                            if (!dictionaryOverrides
                                && related
                                && string.IsNullOrWhiteSpace(manualSlug)
                                && !string.Equals(identificationSource, PresenceSource, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(identificationSource, ChangedGameSource, StringComparison.OrdinalIgnoreCase)
                                && bestScore - currentScore >= 1.2)
                            {
                                var previousSlug = currentSlug;
                                autoSlug = bestGame.GameId;
                                autoTitle = bestGame.Title;
                                identificationSource = SpeakerScoreSource;
                                eraProfile = bestGame.ResolveEraProfile();
                                eraTitle = bestGame.Title;
                                eraConfidence = 0.98;
                                pendingPrompt = null;
                                recentConfirmed.RemoveAll(x => x.Equals(bestGame.GameId, StringComparison.OrdinalIgnoreCase));
                                recentConfirmed.Insert(0, bestGame.GameId);

                                reattribution = (previousSlug, bestGame.GameId, bestGame.Title, SpeakerScoreSource, windowStartTimestamp);
                                switched = true;
                            }
                            else if (!related && bestScore >= 3.5 && supporterCount >= 2 && bestScore - currentScore >= 1.2)
                            {
                                var previousSlug = currentSlug;
                                // Reattribution reaches back two seconds before the era window
                                // when one is open, otherwise 15 seconds before this sample.
                                var since = eraWindowStart != DateTimeOffset.MinValue ? eraWindowStart.AddSeconds(-2) : now.AddSeconds(-15);
                                windowStartTimestamp = since;
                                rawSpeakerKeys.Clear();
                                if (!string.IsNullOrWhiteSpace(speaker))
                                {
                                    rawSpeakerKeys.Add(speaker);
                                }

                                manualSlug = null;
                                manualTitle = null;
                                autoSlug = bestGame.GameId;
                                autoTitle = bestGame.Title;
                                // When the replaced game came from the dictionary id, that id is
                                // remembered so it stops overriding on later samples.
                                overriddenDictionaryGameId = dictionaryOverrides ? previousSlug : null;
                                dismissedAutoSlug = null;
                                identificationSource = SpeakerScoreSource;
                                eraProfile = bestGame.ResolveEraProfile();
                                eraTitle = bestGame.Title;
                                eraConfidence = 0.96;
                                providerPromptRound = 4;
                                pendingPrompt = null;
                                pendingPromptDismissed = false;
                                verificationPending = false;
                                verificationMayReset = false;
                                eraSampleCount = 0;
                                eraWindowStart = DateTimeOffset.MinValue;
                                longGapSeen = false;
                                Array.Clear(eraScores);
                                speakers.Clear();
                                speakersSet.Clear();
                                // Only scores inside the new game's family survive, so stale
                                // evidence for the old game cannot immediately switch back.
                                foreach (var key in slugScores.Keys.ToList())
                                {
                                    if (!GameLookup.IsSameCharacter(bestGame.GameId, key))
                                    {
                                        slugScores.Remove(key);
                                        supportingSpeakers.Remove(key);
                                    }
                                }

                                recentConfirmed.RemoveAll(x => x.Equals(bestGame.GameId, StringComparison.OrdinalIgnoreCase));
                                recentConfirmed.Insert(0, bestGame.GameId);
                                if (recentConfirmed.Count > 8)
                                {
                                    recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
                                }

                                reattribution = (previousSlug, bestGame.GameId, bestGame.Title, SpeakerScoreSource, since);
                                switched = true;
                            }
                        }
                    }
                }
            }

            if (!switched)
            {
                // Nothing further applies under a dictionary override or after the prompt was
                // dismissed.
                if (dictionaryOverrides || pendingPromptDismissed)
                    return;

                var hasIdentification = !string.IsNullOrWhiteSpace(manualSlug) || !string.IsNullOrWhiteSpace(autoSlug);
                // With a game set and no verification pending, the sample is used for drift
                // detection: it is checked for signs that the player moved on to a different game.
                if (hasIdentification && !verificationPending)
                {
                    // Drift checks are skipped while a prompt is showing or when there is no
                    // completer to ask.
                    if (pendingPrompt is not null || backgroundJsonCompleter is null)
                        return;

                    // A known session speaker, named or mentioned, is evidence of the same game,
                    // so the drift window is discarded.
                    if (IsKnownSessionSpeaker(speaker, dialogue))
                    {
                        if (!string.IsNullOrWhiteSpace(speaker) && rawSpeakerKeys.Count < 64)
                        {
                            rawSpeakerKeys.Add(speaker);
                        }

                        eraSampleCount = 0;
                        eraWindowStart = DateTimeOffset.MinValue;
                        longGapSeen = false;
                        Array.Clear(eraScores);
                        speakers.Clear();
                        speakersSet.Clear();
                        return;
                    }

                    var activeSlug = manualSlug ?? autoSlug;
                    var activeTitle = manualTitle ?? autoTitle;
                    // The expected era comes from the catalog when known, otherwise from the
                    // tracked era.
                    var expectedEra = PresetCatalog.ParseEraProfile(activeSlug, activeTitle);
                    if (expectedEra == SessionEraProfile.Default)
                    {
                        expectedEra = eraProfile;
                    }

                    var sampleEraScores = new double[7];
                    // A sample the era scorer cannot score is ignored without touching the window.
                    if (!SessionPronounTracker.ScoreTokens(text, dialogue, null, null, sampleEraScores))
                        return;

                    var expectedEraScore = expectedEra != SessionEraProfile.Default ? sampleEraScores[(int)expectedEra] : 0.0;
                    // A sample scoring 1.5 or more for the expected era during continuous play
                    // confirms the game and resets the window. After a long gap, such samples are
                    // still accumulated.
                    if (expectedEraScore >= 1.5 && sinceLastDialogue < LongGapThreshold && !longGapSeen)
                    {
                        if (!string.IsNullOrWhiteSpace(speaker) && rawSpeakerKeys.Count < 64)
                        {
                            rawSpeakerKeys.Add(speaker);
                        }

                        eraSampleCount = 0;
                        eraWindowStart = DateTimeOffset.MinValue;
                        longGapSeen = false;
                        Array.Clear(eraScores);
                        speakers.Clear();
                        speakersSet.Clear();
                        return;
                    }

                    // The first counted sample opens the era window and records whether it
                    // followed a long gap.
                    if (eraSampleCount == 0)
                    {
                        eraWindowStart = now;
                        longGapSeen = sinceLastDialogue >= LongGapThreshold;
                    }

                    eraSampleCount++;
                    for (var era = 1; era <= 6; era++)
                    {
                        eraScores[era] += sampleEraScores[era];
                    }

                    if (!string.IsNullOrWhiteSpace(speaker))
                    {
                        speakersSet.Add(speaker);
                    }

                    AddRecentSample(text, hasSpeaker);

                    // Strictly greater comparison, so on a tie the lower era index wins.
                    var topEraScore = 0.0;
                    var topEra = SessionEraProfile.Default;
                    for (var era = 1; era <= 6; era++)
                    {
                        if (eraScores[era] > topEraScore)
                        {
                            topEraScore = eraScores[era];
                            topEra = (SessionEraProfile)era;
                        }
                    }

                    // For example, six samples scoring 0.8 each for one era reach 4.8 and pass the
                    // 4.5 bar. Verification also needs six counted samples and six stored sample
                    // lines.
                    var eraShift = topEraScore >= 4.5
                        && (expectedEra == SessionEraProfile.Default || SessionPronounTracker.AreCompatibleEras(expectedEra, topEra));
                    var longGapShift = longGapSeen && speakersSet.Count >= 2;
                    if (eraSampleCount < 6 || speakers.Count < 6 || !eraShift && !longGapShift)
                        return;

                    // Drift was found: verification starts with reset allowed and no cooldown.
                    // Control falls through to collect this sample and possibly call the
                    // completer.
                    verificationPending = true;
                    verificationMayReset = true;
                    providerWindowExpiry = DateTimeOffset.MinValue;
                    eraSampleCount = 0;
                    Array.Clear(eraScores);
                }

                // In an unidentified session every parsed speaker is also remembered as a known
                // speaker, up to 64, for later drift checks once a game is chosen.
                if (hasSpeaker && !string.IsNullOrWhiteSpace(speaker))
                {
                    speakersSet.Add(speaker);
                    if (!hasIdentification && rawSpeakerKeys.Count < 64)
                    {
                        rawSpeakerKeys.Add(speaker);
                    }
                }

                // AddRecentSample ignores duplicates, so a sample already stored during the drift
                // check is not stored twice.
                AddRecentSample(text, hasSpeaker);
                dialoguesInSpeakerWindow++;
                dialoguesSinceLastAttempt++;

                // During verification, any known speaker ends it without asking the completer.
                if (hasIdentification && verificationPending && rawSpeakerKeys.Count > 0 && IsKnownSessionSpeaker(speaker, dialogue))
                {
                    verificationPending = false;
                    verificationMayReset = false;
                    eraWindowStart = DateTimeOffset.MinValue;
                    longGapSeen = false;
                    speakers.Clear();
                    speakersSet.Clear();
                    return;
                }

                // After four dialogues without a game, strong local evidence alone can publish or
                // update a candidate prompt. The original creation time is kept, and the prompt is
                // only replaced when PromptCandidatesChanged reports a difference.
                if (!hasIdentification && dialoguesInSpeakerWindow >= 4)
                {
                    var localCandidates = BuildLocalCandidates(onlinePackGameIds);
                    var top = localCandidates.FirstOrDefault();
                    if (top is not null && top.Confidence >= OfflineInstantPromptThreshold)
                    {
                        var merged = MergeProviderAndInternalCandidates(
                            pendingPrompt?.Candidates ?? Array.Empty<GameCandidateDto>(),
                            localCandidates,
                            onlinePackGameIds);
                        if (merged.Count > 0)
                        {
                            bestCandidateConfidence = Math.Max(bestCandidateConfidence, merged[0].Confidence);
                        }

                        if (PromptCandidatesChanged(pendingPrompt, merged))
                        {
                            pendingPrompt = new GameIdentificationPromptDto(
                                CandidatesPromptReason,
                                null,
                                merged,
                                pendingPrompt?.CreatedUtc ?? now);
                            promptChanged = true;
                        }
                    }
                }

                // The completer slot is claimed under the lock only when nothing is in flight, a
                // completer exists, and the cooldown has passed.
                if (!providerPromptInFlight && backgroundJsonCompleter is not null && now >= providerWindowExpiry)
                {
                    if (hasIdentification && verificationPending)
                    {
                        // Verification needs six stored samples when at least one speaker was
                        // parsed, otherwise eight. The round counter does not apply to it.
                        var required = speakersSet.Count >= 1 ? 6 : 8;
                        if (speakers.Count >= required)
                        {
                            // The verified game and window start are captured now because the lock
                            // is released during the await and they may change meanwhile.
                            providerPromptInFlight = true;
                            verifying = true;
                            mayResetOnDisagreement = verificationMayReset;
                            verificationWindowStart = eraWindowStart;
                            verifyingSlug = manualSlug ?? autoSlug;
                            verifyingTitle = manualTitle ?? autoTitle;
                            providerSpeakers = speakers.TakeLast(10).ToArray();
                        }
                    }
                    else if (!hasIdentification && ShouldAttemptProviderPrompt())
                    {
                        providerPromptInFlight = true;
                        providerSpeakers = speakers.TakeLast(10).ToArray();
                    }
                }
            }
        }

        // A score-based switch is final for this sample, and the completer is not called.
        if (switched)
        {
            if (reattribution is { } change)
            {
                OnSessionGameReattributed?.Invoke(change.PreviousSlug!, change.Slug, change.Title!, change.Source, change.Since);
            }

            OnStateChanged?.Invoke();
            return;
        }

        if (promptChanged)
        {
            OnStateChanged?.Invoke();
        }

        if (backgroundJsonCompleter is null || providerSpeakers is null)
            return;

        // The finally block always releases the completer slot. The inner catch turns any
        // exception from the completer, parsing or event handlers into a cooldown instead of
        // propagating it.
        try
        {
            try
            {
                var (answered, providerCandidates, providerEra) = await TryResolveCandidatesAsync(
                    providerSpeakers,
                    backgroundJsonCompleter,
                    onlinePackGameIds,
                    cancellationToken).ConfigureAwait(false);

                var stateChanged = false;
                (string? PreviousSlug, string Slug, string? Title, string Source, DateTimeOffset Since)? appliedChange = null;
                (string Slug, DateTimeOffset Since)? rejection = null;

                lock (gate)
                {
                    // A prompt dismissed while waiting discards the reply. The return still runs
                    // the finally block.
                    if (pendingPromptDismissed)
                        return;

                    // Local candidates are rebuilt from the current speaker set, which may have
                    // grown during the await.
                    var localCandidates = BuildLocalCandidates(onlinePackGameIds);
                    if (verifying)
                    {
                        // An empty reply leaves verification pending and retries after the
                        // cooldown.
                        if (!answered)
                        {
                            providerWindowExpiry = now + PromptCooldown;
                        }
                        else
                        {
                            // Any non-empty reply ends verification, whether it confirms, replaces
                            // or clears the game.
                            verificationPending = false;
                            verificationMayReset = false;
                            eraWindowStart = DateTimeOffset.MinValue;
                            longGapSeen = false;
                            speakers.Clear();

                            var since = verificationWindowStart != DateTimeOffset.MinValue
                                ? verificationWindowStart.AddSeconds(-2)
                                : now.AddSeconds(-20);
                            // Local evidence is merged in and rejected games are removed before
                            // the top candidate is judged.
                            var candidates = MergeProviderAndInternalCandidates(providerCandidates, localCandidates, onlinePackGameIds)
                                .Where(candidate => !rejectedSlugs.Contains(candidate.Slug))
                                .ToArray();
                            var top = candidates.FirstOrDefault();
                            // The completer's era wins. Otherwise the catalog era of the top
                            // candidate is used.
                            var era = providerEra != SessionEraProfile.Default
                                ? providerEra
                                : top is not null ? PresetCatalog.ParseEraProfile(top.Slug, top.Title) : SessionEraProfile.Default;
                            // The top candidate counts only when local candidates also include it
                            // or it has a score of at least 1, so an unsupported completer guess
                            // cannot switch games on its own.
                            var corroborated = top is not null
                                && (localCandidates.Any(candidate => candidate.Slug.Equals(top.Slug, StringComparison.OrdinalIgnoreCase))
                                    || slugScores.TryGetValue(top.Slug, out var topScore) && topScore >= 1);

                            // A confident, corroborated, different game replaces the verified one.
                            // Speakers gathered in the window become its known speakers. A top
                            // candidate equal to the verified game simply confirms it.
                            if (top is not null
                                && top.Confidence >= GameSwitchConfidenceThreshold
                                && corroborated
                                && !string.Equals(top.Slug, verifyingSlug, StringComparison.OrdinalIgnoreCase))
                            {
                                windowStartTimestamp = since;
                                rawSpeakerKeys.Clear();
                                foreach (var knownSpeaker in speakersSet)
                                {
                                    rawSpeakerKeys.Add(knownSpeaker);
                                }

                                speakersSet.Clear();
                                manualSlug = null;
                                manualTitle = null;
                                autoSlug = top.Slug;
                                autoTitle = top.Title;
                                dismissedAutoSlug = null;
                                identificationSource = ProviderSource;
                                pendingPrompt = null;
                                providerPromptRound = 4;
                                if (era != SessionEraProfile.Default)
                                {
                                    eraProfile = era;
                                }

                                eraTitle = top.Title;
                                eraConfidence = top.Confidence;
                                recentConfirmed.RemoveAll(x => x.Equals(top.Slug, StringComparison.OrdinalIgnoreCase));
                                recentConfirmed.Insert(0, top.Slug);
                                if (recentConfirmed.Count > 8)
                                {
                                    recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
                                }

                                appliedChange = (verifyingSlug, top.Slug, top.Title, ProviderSource, since);
                                stateChanged = true;
                            }
                            else if (mayResetOnDisagreement
                                && (top is null || !string.Equals(top.Slug, verifyingSlug, StringComparison.OrdinalIgnoreCase)))
                            {
                                windowStartTimestamp = since;
                                rawSpeakerKeys.Clear();
                                foreach (var knownSpeaker in speakersSet)
                                {
                                    rawSpeakerKeys.Add(knownSpeaker);
                                }

                                speakersSet.Clear();
                                if (!string.IsNullOrWhiteSpace(verifyingSlug))
                                {
                                    rejection = (verifyingSlug, since);
                                }

                                manualSlug = null;
                                manualTitle = null;
                                autoSlug = null;
                                autoTitle = null;
                                dismissedAutoSlug = null;
                                identificationSource = DefaultSource;
                                eraProfile = era;
                                eraTitle = null;
                                // The era guess is kept at confidence 0.75 when available, so
                                // pronoun handling still has a hint without a game.
                                eraConfidence = era != SessionEraProfile.Default ? 0.75 : 0;
                                ResetProviderAttempts();
                                pendingPrompt = new GameIdentificationPromptDto(ProviderDisagreementPromptReason, verifyingTitle, candidates, now);
                                stateChanged = true;
                            }
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(manualSlug) && string.IsNullOrWhiteSpace(autoSlug))
                    {
                        // On an empty reply the existing and local candidates are merged. A new
                        // prompt is stored whenever PromptCandidatesChanged reports a difference,
                        // which includes having no prompt yet.
                        if (!answered)
                        {
                            providerWindowExpiry = now + PromptCooldown;
                            var merged = MergeProviderAndInternalCandidates(
                                pendingPrompt?.Candidates ?? Array.Empty<GameCandidateDto>(),
                                localCandidates,
                                onlinePackGameIds);
                            if (pendingPrompt is null && (merged.Count > 0 || dialoguesInSpeakerWindow >= 8)
                                || PromptCandidatesChanged(pendingPrompt, merged))
                            {
                                pendingPrompt = new GameIdentificationPromptDto(
                                    CandidatesPromptReason,
                                    null,
                                    merged,
                                    pendingPrompt?.CreatedUtc ?? now);
                                if (merged.Count > 0)
                                {
                                    bestCandidateConfidence = Math.Max(bestCandidateConfidence, merged[0].Confidence);
                                }

                                stateChanged = true;
                            }
                        }
                        else
                        {
                            // An answered round raises the cooldown by 15 s per round: 45 s after
                            // round 1 and 60 s after round 2.
                            providerPromptRound++;
                            dialoguesSinceLastAttempt = 0;
                            speakerSetSizeAtLastAttempt = speakersSet.Count;
                            providerWindowExpiry = now + TimeSpan.FromSeconds(30 + providerPromptRound * 15);

                            var accepted = providerCandidates
                                .Where(candidate => candidate.Confidence >= MinPromptConfidenceThreshold && !rejectedSlugs.Contains(candidate.Slug))
                                .ToArray();
                            // Candidates from the previous prompt that did not come back are kept
                            // with 0.05 less confidence, so a list does not vanish because of one
                            // reply.
                            var merged = MergeProviderAndInternalCandidates(accepted, localCandidates, onlinePackGameIds, pendingPrompt?.Candidates);
                            var top = merged.FirstOrDefault();
                            if (top is not null)
                            {
                                bestCandidateConfidence = Math.Max(bestCandidateConfidence, top.Confidence);
                            }

                            var era = providerEra != SessionEraProfile.Default
                                ? providerEra
                                : top is not null ? PresetCatalog.ParseEraProfile(top.Slug, top.Title) : SessionEraProfile.Default;

                            // Auto-adoption needs the completer's own confidence for the top slug
                            // to reach the switch threshold, in addition to local corroboration. A
                            // boost from merging alone is not enough.
                            if (top is not null
                                && accepted.Any(candidate => candidate.Slug.Equals(top.Slug, StringComparison.OrdinalIgnoreCase)
                                    && candidate.Confidence >= GameSwitchConfidenceThreshold)
                                && (localCandidates.Any(candidate => candidate.Slug.Equals(top.Slug, StringComparison.OrdinalIgnoreCase))
                                    || slugScores.TryGetValue(top.Slug, out var topScore) && topScore >= 1))
                            {
                                autoSlug = top.Slug;
                                autoTitle = top.Title;
                                dismissedAutoSlug = null;
                                identificationSource = ProviderSource;
                                pendingPrompt = null;
                                providerPromptRound = 4;
                                if (era != SessionEraProfile.Default)
                                {
                                    eraProfile = era;
                                }

                                eraTitle = top.Title;
                                eraConfidence = top.Confidence;
                                recentConfirmed.RemoveAll(x => x.Equals(top.Slug, StringComparison.OrdinalIgnoreCase));
                                recentConfirmed.Insert(0, top.Slug);
                                if (recentConfirmed.Count > 8)
                                {
                                    recentConfirmed.RemoveRange(8, recentConfirmed.Count - 8);
                                }

                                // The previous slug is reported as DefaultSource because no game
                                // was set before this adoption.
                                appliedChange = (DefaultSource, top.Slug, top.Title, ProviderSource, windowStartTimestamp);
                                stateChanged = true;
                            }
                            else
                            {
                                // Without adoption, an era hint is still applied at confidence of
                                // at least 0.8. The title is shown only when the top candidate
                                // reaches 0.85.
                                if (era != SessionEraProfile.Default)
                                {
                                    eraProfile = era;
                                    eraConfidence = top is not null ? Math.Max(0.8, top.Confidence) : 0.8;
                                    eraTitle = top is not null && top.Confidence >= 0.85 ? top.Title : null;
                                    stateChanged = true;
                                }

                                if (pendingPrompt is null || PromptCandidatesChanged(pendingPrompt, merged))
                                {
                                    pendingPrompt = new GameIdentificationPromptDto(
                                        CandidatesPromptReason,
                                        null,
                                        merged,
                                        pendingPrompt?.CreatedUtc ?? now);
                                    stateChanged = true;
                                }
                            }
                        }
                    }
                }

                // Events run after the lock is released, with the rejection raised before any
                // reattribution.
                if (rejection is { } rejected)
                {
                    OnAutoGameRejected?.Invoke(rejected.Slug, rejected.Since);
                }

                if (appliedChange is { } change)
                {
                    OnSessionGameReattributed?.Invoke(change.PreviousSlug!, change.Slug, change.Title!, change.Source, change.Since);
                }

                if (stateChanged)
                {
                    OnStateChanged?.Invoke();
                }
            }
            catch
            {
                lock (gate)
                {
                    // Any failure backs off for the cooldown. Verification stays pending, so it is
                    // retried after that.
                    providerWindowExpiry = now + PromptCooldown;
                }
            }
        }
        finally
        {
            lock (gate)
            {
                providerPromptInFlight = false;
            }
        }
    }

    private bool ShouldAttemptProviderPrompt()
    {
        // Round 4 or higher never asks again. Paths that settle on a game set this value.
        if (providerPromptRound >= 4)
            return false;

        // The first round needs six stored samples when a speaker was parsed, otherwise eight.
        if (providerPromptRound == 0)
        {
            var required = speakersSet.Count >= 1 ? 6 : 8;
            return speakers.Count >= required;
        }

        // Later rounds stop once a candidate reached the auto-provisional confidence.
        if (bestCandidateConfidence >= AutoProvisionalConfidenceThreshold)
            return false;

        // Each later round waits for more new dialogues: 12 after round 1, 16 after round 2 and 20
        // after round 3.
        var requiredDialogues = 8 + providerPromptRound * 4;
        if (dialoguesSinceLastAttempt < requiredDialogues)
            return false;

        // With a fairly confident candidate (0.65 or more), another round also needs new distinct
        // speakers since the last attempt.
        if (bestCandidateConfidence >= 0.65 && speakersSet.Count <= speakerSetSizeAtLastAttempt)
            return false;

        return speakers.Count >= 6;
    }

    /// <summary>
    /// Keeps at most 12 distinct sample lines, compared case-insensitively.
    /// </summary>
    private void AddRecentSample(string sample, bool hasSpeaker)
    {
        if (speakers.Contains(sample, StringComparer.OrdinalIgnoreCase))
            return;

        // When the list is full and the new sample has a speaker, the oldest entry without ':' in
        // the first half (the first six) is evicted. If there is none, or the new sample has no
        // speaker, index 0 is evicted.
        if (speakers.Count >= 12)
        {
            var removeAt = 0;
            if (hasSpeaker)
            {
                for (var index = 0; index < speakers.Count / 2; index++)
                {
                    if (!speakers[index].Contains(':'))
                    {
                        removeAt = index;
                        break;
                    }
                }
            }

            speakers.RemoveAt(removeAt);
        }

        speakers.Add(sample);
    }

    /// <summary>
    /// Scores games from the speakers in the current window using the built-in signature index and
    /// the loaded rosters. It returns up to three candidates at or above the prompt floor, best
    /// first.
    /// </summary>
    private IReadOnlyList<GameCandidateDto> BuildLocalCandidates(IReadOnlySet<string>? onlinePackGameIds)
    {
        if (speakersSet.Count == 0)
            return Array.Empty<GameCandidateDto>();

        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var speaker in speakersSet)
        {
            var normalized = KnownGameCatalog.NormalizeTitle(speaker);
            if (normalized.Length < 2 || LowValueIdentificationSpeakers.Contains(normalized))
                continue;

            var builtInMatched = false;
            // Names matching more than three games are too ambiguous and add nothing. One match
            // scores 0.56, and two or three score 0.32 each.
            if (BuiltInSpeakerIndex.TryGetValue(normalized, out var builtIn) && builtIn.Count > 0 && builtIn.Count <= 3)
            {
                builtInMatched = true;
                var weight = builtIn.Count == 1 ? 0.56 : 0.32;
                foreach (var match in builtIn)
                {
                    if (rejectedSlugs.Contains(match.Slug))
                        continue;

                    scores.TryGetValue(match.Slug, out var existing);
                    // A game already scored gains 0.28 per extra signature speaker, capped at
                    // 0.96. For example, two single-match speakers give 0.56 and then 0.84.
                    scores[match.Slug] = existing > 0 ? Math.Min(0.96, existing + 0.28) : weight;
                }
            }

            if (rosterIndex.TryGetValue(normalized, out var roster) && roster.Count > 0 && roster.Count <= 3)
            {
                var multiWord = normalized.Contains(' ');
                foreach (var slug in roster)
                {
                    if (rejectedSlugs.Contains(slug))
                        continue;

                    // A roster hit for a game this same speaker already matched in the built-in
                    // index is skipped, so one name is not counted twice.
                    if (builtInMatched && builtIn!.Any(match => match.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // A single-game roster match is worth 0.54 for a multi-word name and 0.3 for a
                    // single word, and a shared name is worth 0.22. These add onto the existing
                    // score, capped at 0.96.
                    var weight = roster.Count == 1 ? (multiWord ? 0.54 : 0.3) : 0.22;
                    scores.TryGetValue(slug, out var existing);
                    scores[slug] = Math.Min(0.96, existing + weight);
                }
            }
        }

        if (scores.Count == 0)
            return Array.Empty<GameCandidateDto>();

        var result = new List<GameCandidateDto>(3);
        foreach (var kv in scores.OrderByDescending(kv => kv.Value))
        {
            if (kv.Value < MinPromptConfidenceThreshold)
                continue;

            // Games without a resolvable title are dropped because a prompt needs something to
            // show.
            var title = KnownGameCatalog.ResolveTitle(kv.Key);
            if (string.IsNullOrWhiteSpace(title) && KnownGameCatalog.TryNormalizeInput(kv.Key, out _, out var normalizedTitle, out _))
            {
                title = normalizedTitle;
            }

            if (string.IsNullOrWhiteSpace(title))
                continue;

            // Confidence is clamped to 0..0.96 and rounded to two places. The online-pack flag
            // comes from the caller's set.
            result.Add(new GameCandidateDto(
                kv.Key,
                title,
                Math.Round(Math.Clamp(kv.Value, 0, 0.96), 2),
                onlinePackGameIds?.Contains(kv.Key) ?? false));
            if (result.Count >= 3)
                break;
        }

        return result;
    }

    /// <summary>
    /// Combines completer, local and optionally previous-prompt candidates by slug. It keeps only
    /// those at or above the prompt floor and returns the top three by confidence, with online-pack
    /// games first on ties.
    /// </summary>
    private static IReadOnlyList<GameCandidateDto> MergeProviderAndInternalCandidates(
        IReadOnlyList<GameCandidateDto> providerCandidates,
        IReadOnlyList<GameCandidateDto> internalCandidates,
        IReadOnlySet<string>? onlinePackGameIds,
        IReadOnlyList<GameCandidateDto>? previousCandidates = null)
    {
        var bySlug = new Dictionary<string, GameCandidateDto>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in providerCandidates)
        {
            if (candidate.Confidence < MinPromptConfidenceThreshold)
                continue;

            bySlug[candidate.Slug] = candidate with
            {
                HasOnlinePack = candidate.HasOnlinePack || (onlinePackGameIds?.Contains(candidate.Slug) ?? false),
            };
        }

        foreach (var candidate in internalCandidates)
        {
            if (candidate.Confidence < MinPromptConfidenceThreshold)
                continue;

            if (bySlug.TryGetValue(candidate.Slug, out var existing))
            {
                // A game found by both sources gets the higher confidence plus 0.08, capped at
                // 0.99. For example, 0.70 and 0.60 merge to 0.78.
                var mergedConfidence = Math.Round(Math.Min(0.99, Math.Max(existing.Confidence, candidate.Confidence) + 0.08), 2);
                bySlug[candidate.Slug] = existing with
                {
                    Confidence = mergedConfidence,
                    HasOnlinePack = existing.HasOnlinePack || candidate.HasOnlinePack || (onlinePackGameIds?.Contains(candidate.Slug) ?? false),
                };
                continue;
            }

            bySlug[candidate.Slug] = candidate with
            {
                HasOnlinePack = candidate.HasOnlinePack || (onlinePackGameIds?.Contains(candidate.Slug) ?? false),
            };
        }

        // Previous candidates only fill gaps. Each loses 0.05 but never drops below the floor, so
        // it can linger across rounds.
        if (previousCandidates is not null)
        {
            foreach (var old in previousCandidates)
            {
                if (old.Confidence < MinPromptConfidenceThreshold)
                    continue;

                if (bySlug.ContainsKey(old.Slug))
                    continue;

                bySlug[old.Slug] = old with
                {
                    Confidence = Math.Round(Math.Max(MinPromptConfidenceThreshold, old.Confidence - 0.05), 2),
                    HasOnlinePack = old.HasOnlinePack || (onlinePackGameIds?.Contains(old.Slug) ?? false),
                };
            }
        }

        return bySlug.Values
            .OrderByDescending(c => c.Confidence)
            .ThenByDescending(c => c.HasOnlinePack)
            .Take(3)
            .ToArray();
    }

    /// <summary>
    /// Reports a change when the count, the slug order or the online-pack flags differ. Confidence
    /// changes alone do not replace a prompt.
    /// </summary>
    private static bool PromptCandidatesChanged(
        GameIdentificationPromptDto? existing,
        IReadOnlyList<GameCandidateDto> candidates)
    {
        // The cast makes this a plain reference null check.
        if ((object?)existing is null || existing.Candidates.Count != candidates.Count)
            return true;

        for (var index = 0; index < candidates.Count; index++)
        {
            if (!string.Equals(existing.Candidates[index].Slug, candidates[index].Slug, StringComparison.OrdinalIgnoreCase)
                || existing.Candidates[index].HasOnlinePack != candidates[index].HasOnlinePack)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps each normalized signature speaker of every catalog entry to the entries listing it,
    /// with each slug once per name. Generic and very short names are left out.
    /// </summary>
    private static Dictionary<string, List<(string Slug, bool IsSignatureMatch)>> BuildBuiltInSpeakerIndex()
    {
        var index = new Dictionary<string, List<(string Slug, bool IsSignatureMatch)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in KnownGameCatalog.AllEntries)
        {
            if (game.SignatureSpeakers is null)
            {
                continue;
            }

            foreach (var speaker in game.SignatureSpeakers)
            {
                var normalized = KnownGameCatalog.NormalizeTitle(speaker);
                if (normalized.Length < 2 || LowValueIdentificationSpeakers.Contains(normalized))
                {
                    continue;
                }

                if (!index.TryGetValue(normalized, out var list))
                {
                    list = new List<(string Slug, bool IsSignatureMatch)>(capacity: 2);
                    index[normalized] = list;
                }

                var exists = list.Any(x => x.Slug.Equals(game.Slug, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    list.Add((game.Slug, IsSignatureMatch: true));
                }
            }
        }

        return index;
    }

    /// <summary>
    /// True when the speaker is a known session speaker, exactly or by PronounResolver.NamesMatch.
    /// It is also true when the dialogue contains a capitalized word of three or more characters
    /// that is a known key.
    /// </summary>
    private bool IsKnownSessionSpeaker(string? speaker, string dialogue)
    {
        // With no known speakers nothing can match, so the checks below are skipped.
        if (rawSpeakerKeys.Count == 0)
            return false;

        if (!string.IsNullOrWhiteSpace(speaker))
        {
            if (rawSpeakerKeys.Contains(speaker))
                return true;

            foreach (var known in rawSpeakerKeys)
            {
                if (PronounResolver.NamesMatch(speaker, known))
                    return true;
            }
        }

        foreach (var word in dialogue.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Length >= 3 && char.IsUpper(word[0]) && rawSpeakerKeys.Contains(word))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Convenience wrapper that drops the era and the answered flag.
    /// </summary>
    internal static async Task<IReadOnlyList<GameCandidateDto>> ResolveCandidatesAsync(
        IReadOnlyList<string> speakers,
        Func<string, string, CancellationToken, Task<string>> jsonCompleter,
        IReadOnlySet<string>? onlinePackGameIds,
        CancellationToken cancellationToken)
    {
        var result = await ResolveCandidatesWithEraAsync(speakers, jsonCompleter, onlinePackGameIds, cancellationToken).ConfigureAwait(false);
        return result.Candidates;
    }

    internal static async Task<(IReadOnlyList<GameCandidateDto> Candidates, SessionEraProfile Era)> ResolveCandidatesWithEraAsync(
        IReadOnlyList<string> speakers,
        Func<string, string, CancellationToken, Task<string>> jsonCompleter,
        IReadOnlySet<string>? onlinePackGameIds,
        CancellationToken cancellationToken)
    {
        var (_, candidates, era) = await TryResolveCandidatesAsync(speakers, jsonCompleter, onlinePackGameIds, cancellationToken).ConfigureAwait(false);
        return (candidates, era);
    }

    /// <summary>
    /// Sends prompt 27 from LexiconCache as the system prompt and the header plus one prefixed line
    /// per sample as the payload. Exceptions from the completer propagate to the caller.
    /// </summary>
    internal static async Task<(bool Answered, IReadOnlyList<GameCandidateDto> Candidates, SessionEraProfile Era)> TryResolveCandidatesAsync(
        IReadOnlyList<string> speakers,
        Func<string, string, CancellationToken, Task<string>> jsonCompleter,
        IReadOnlySet<string>? onlinePackGameIds,
        CancellationToken cancellationToken)
    {
        var systemPrompt = LexiconCache.GetPrompt(27);
        var payload = new StringBuilder(SpeakerListHeader);
        for (var index = 0; index < speakers.Count; index++)
        {
            payload.AppendLine($"{SpeakerLinePrefix}{speakers[index]}");
        }

        var responseJson = await jsonCompleter(systemPrompt, payload.ToString(), cancellationToken).ConfigureAwait(false);
        // Only a blank reply counts as unanswered. Any other text counts as answered, even if it
        // yields no candidates.
        if (string.IsNullOrWhiteSpace(responseJson))
            return (false, Array.Empty<GameCandidateDto>(), SessionEraProfile.Default);

        var (candidates, era) = ParseCandidatesWithEra(responseJson, onlinePackGameIds);
        return (true, candidates, era);
    }

    public static IReadOnlyList<GameCandidateDto> ParseCandidates(string? rawJson, IReadOnlySet<string>? onlinePackGameIds = null)
    {
        return ParseCandidatesWithEra(rawJson, onlinePackGameIds).Candidates;
    }

    /// <summary>
    /// Extracts the era and up to three catalog-known candidates from a reply that may wrap its
    /// JSON in other text. Candidates are returned with the highest confidence first.
    /// </summary>
    public static (IReadOnlyList<GameCandidateDto> Candidates, SessionEraProfile Era) ParseCandidatesWithEra(
        string? rawJson,
        IReadOnlySet<string>? onlinePackGameIds = null)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return (Array.Empty<GameCandidateDto>(), SessionEraProfile.Default);

        var json = rawJson.Trim();
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        // Keeps the span from the first '{' to the last '}', so text before or after the object is
        // ignored. A reply without such a span yields nothing.
        if (start < 0 || end <= start)
            return (Array.Empty<GameCandidateDto>(), SessionEraProfile.Default);

        json = json.Substring(start, end + 1 - start);

        var candidates = new List<GameCandidateDto>(3);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var era = SessionEraProfile.Default;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty(EraProperty, out var eraElement) && eraElement.ValueKind == JsonValueKind.String)
            {
                // The era is read first, so it survives even if a later item fails to parse.
                era = PresetCatalog.DetectEraProfile(eraElement.GetString());
            }

            if (root.TryGetProperty(CandidatesProperty, out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    var rawSlug = item.TryGetProperty(SlugProperty, out var slugElement) ? slugElement.GetString() : null;
                    // A missing or non-numeric confidence becomes 0, and every value is clamped to
                    // 0..1.
                    var confidence = item.TryGetProperty(ConfidenceProperty, out var confidenceElement)
                        && confidenceElement.TryGetDouble(out var parsedConfidence)
                            ? parsedConfidence
                            : 0;
                    confidence = Math.Clamp(confidence, 0, 1);

                    // Only slugs the catalog can normalize are kept, each once. A slug value of
                    // the wrong JSON type throws, and the catch then returns no candidates.
                    if (KnownGameCatalog.TryNormalizeInput(rawSlug, out var slug, out var title, out _) && seen.Add(slug))
                    {
                        candidates.Add(new GameCandidateDto(slug, title, Math.Round(confidence, 2), onlinePackGameIds?.Contains(slug) ?? false));
                        if (candidates.Count >= 3)
                            break;
                    }
                }
            }
        }
        catch
        {
            // Malformed JSON yields no candidates, plus whatever era was read before the failure.
            return (Array.Empty<GameCandidateDto>(), era);
        }

        // List.Sort is not stable, so candidates with equal confidence may come out in any order.
        candidates.Sort((left, right) => right.Confidence.CompareTo(left.Confidence));
        return (candidates, era);
    }

    /// <summary>
    /// Used to drop samples made only of digits, punctuation or symbols.
    /// </summary>
    private static bool ContainsLetter(string text)
    {
        foreach (var character in text)
        {
            if (char.IsLetter(character))
                return true;
        }

        return false;
    }
}
