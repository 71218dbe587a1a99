/*
 * Turns a model's free-text reply about an entity into a normalized record, stages new pronoun
 * pair rules and character profiles per game, and counts pronoun usage across warm pairs for an
 * entity check. Staging checks the cached guideDocuments first, then writes into a pending
 * document in documentsByGameId that is created on first use for each game. It records the game id
 * in the caller's scope only when a new entry is really added. The nested classes hold per-line,
 * per-scene and per-pair state for the rest of the resolver.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using PS5Translator.Core.Pronouns;

namespace PronounGuides;

public sealed partial class PronounResolver
{
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Holds the values after normalization; Role is the trimmed text as read, or null when the
    /// property reader returns null.
    /// </summary>
    private sealed record ParsedEntityNature(
        string EntityType,
        string Confidence,
        string Gender,
        string Age,
        string DefaultTone,
        string Role);

    /// <summary>
    /// On any false return natureData stays null, so callers must check the result before using it.
    /// </summary>
    private static bool TryParseEntityNature(string rawResponse, out ParsedEntityNature? natureData)
    {
        var clean = ExtractBodyText(rawResponse);
        natureData = null;

        // Taking the first '{' through the last '}' drops prose or code fences around the object,
        // e.g. "Here: {...} ok" keeps only "{...}".
        var start = clean.IndexOf('{');
        var end = clean.LastIndexOf('}');
        // Fails when either brace is missing or the closing brace comes before the opening one, as
        // in "}{".
        if (start < 0 || end <= start)
        {
            return false;
        }

        clean = clean[start..(end + 1)];

        try
        {
            using var doc = JsonDocument.Parse(clean);
            var root = doc.RootElement;

            // A missing entity_type becomes an empty string, which falls to the default branch; "
            // Robot " is trimmed and lowercased to "robot" and then mapped to "machine".
            var entityType = (ReadStringProperty(root, "entity_type") ?? string.Empty).Trim().ToLowerInvariant();
            switch (entityType)
            {
                case "animal":
                case "creature":
                case "being":
                case "spirit":
                case "entity":
                    entityType = "animal";
                    break;
                case "human":
                case "person":
                case "adult":
                case "male":
                case "female":
                case "character":
                case "player":
                    entityType = "human";
                    break;
                case "machine":
                case "device":
                case "terminal":
                case "robot":
                case "drone":
                    entityType = "machine";
                    break;
                // These explicit labels and any unlisted value, including the empty string, all
                // collapse to "insufficient_data".
                case "unknown_character":
                case "undetermined_character":
                case "unknown":
                case "undetermined":
                case "uncertain":
                case "unidentified":
                case "insufficient_context":
                case "not_enough_context":
                default:
                    entityType = "insufficient_data";
                    break;
            }
            // Confidence defaults to "uncertain" when absent but is not checked against any fixed
            // set of values.
            var confidence = (ReadStringProperty(root, "confidence") ?? "uncertain").Trim().ToLowerInvariant();
            var gender = NormalizeGenderLabel(ReadStringProperty(root, "gender"));
            var age = NormalizeGender(ReadStringProperty(root, "age"));
            var defaultTone = ToneToSubjectPronoun(ReadStringProperty(root, "default_tone"), null);
            var role = ReadStringProperty(root, "role")?.Trim();

            natureData = new ParsedEntityNature(entityType, confidence, gender, age, defaultTone, role);

            return true;
        }
        catch
        {
            // Malformed JSON and any exception thrown by the field readers both end here as a
            // plain false.
            return false;
        }
    }

    /// <summary>
    /// An existing key wins at both levels: a key already in the cached document is skipped, and
    /// TryAdd keeps the first rule staged for a key in the pending document.
    /// </summary>
    private void AddPairRule(string gameId, string key, PronounPairRule rule, ref NameFilterScope scope)
    {
        if (guideDocuments.TryGetValue(gameId, out var cached) && cached.Pairs.ContainsKey(key))
        {
            return;
        }

        if (!documentsByGameId.TryGetValue(gameId, out var pending))
        {
            pending = new PronounGuideDocument
            {
                SchemaVersion = 2,
                GameId = gameId
            };
            // The new document is stored before the add so that later calls for the same game
            // reuse it.
            documentsByGameId[gameId] = pending;
        }

        if (pending.Pairs.TryAdd(key, rule))
        {
            // The game id is recorded only when this call actually staged a new rule.
            scope.Names.Add(gameId);
        }
    }

    /// <summary>
    /// Works like AddPairRule but on Characters, and uses the same pending document, so one game's
    /// pending entry can hold both pairs and profiles.
    /// </summary>
    private void AddCharacterProfile(string gameId, string key, PronounCharacterProfile profile, ref NameFilterScope scope)
    {
        if (guideDocuments.TryGetValue(gameId, out var cached) && cached.Characters.ContainsKey(key))
        {
            return;
        }

        if (!documentsByGameId.TryGetValue(gameId, out var pending))
        {
            pending = new PronounGuideDocument
            {
                SchemaVersion = 2,
                GameId = gameId
            };
            documentsByGameId[gameId] = pending;
        }

        if (pending.Characters.TryAdd(key, profile))
        {
            scope.Names.Add(gameId);
        }
    }

    /// <summary>
    /// A pair counts when its speaker or target matches Speaker or a non-empty Text. For a new
    /// entity, it also counts when either side is in RecentParticipants. Names are compared without
    /// regard to case.
    /// </summary>
    private static void TallyPronounUsage(Dictionary<string, PronounPairRule> warmPairs, ref EntityCheckContext context)
    {
        foreach (var pair in warmPairs)
        {
            // Keys that cannot be split into a speaker and a target are ignored rather than
            // counted.
            if (!TrySplitPair(pair.Key, out var speaker, out var target))
            {
                continue;
            }

            if (string.Equals(speaker, context.Speaker, StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, context.Speaker, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(context.Text)
                    && (string.Equals(speaker, context.Text, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(target, context.Text, StringComparison.OrdinalIgnoreCase)))
                || (context.IsNewEntity
                    && (context.Scene.RecentParticipants.ContainsKey(speaker)
                        || context.Scene.RecentParticipants.ContainsKey(target))))
            {
                var self = pair.Value.Self;
                var other = pair.Value.Other;
                // The archaic check comes first, so a matching pair with an archaic marker counts
                // only toward StartIndex even when Self is "I".
                if ((self != null && ArchaicPronounMarkers.Contains(self))
                    || (other != null && ArchaicPronounMarkers.Contains(other)))
                {
                    // Counts are per matching pair; for example, one archaic pair and one pair
                    // whose Self is "me" leave StartIndex and EndIndex each raised by 1.
                    context.StartIndex++;
                }
                else if (string.Equals(self, "I", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(self, "me", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(self, "my", StringComparison.OrdinalIgnoreCase))
                {
                    context.EndIndex++;
                }
            }
        }
    }

    /// <summary>
    /// Immutable record of one spoken line: its speaker, its English source text and its UTC
    /// timestamp.
    /// </summary>
    private sealed class RecentLine
    {
        public RecentLine(string speaker, string sourceEn, DateTimeOffset timestampUtc)
        {
            Speaker = speaker;
            SourceEn = sourceEn;
            TimestampUtc = timestampUtc;
        }

        public string Speaker { get; }
        public string SourceEn { get; }
        public DateTimeOffset TimestampUtc { get; }
    }

    /// <summary>
    /// Mutable per-scene tracking; the name-keyed sets and the dictionary compare
    /// case-insensitively, so names that differ only in case share one entry.
    /// </summary>
    private sealed class SceneState
    {
        public DateTimeOffset LastActivityUtc { get; set; }
        /// <summary>
        /// The 8 is only the starting capacity; a Queue grows past it unless callers dequeue.
        /// </summary>
        public Queue<RecentLine> RecentLines { get; } = new(capacity: 8);
        public string? LastSpeaker { get; set; }
        public string? LastOtherSpeaker { get; set; }
        public string? LastEffectiveListener { get; set; }
        public HashSet<string> PreResetSpeakers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string? UnpairedEntrySpeaker { get; set; }
        public List<string> UnpairedCandidatePool { get; } = new(capacity: 4);
        /// <summary>
        /// Maps each participant name to a timestamp, looked up without regard to case.
        /// </summary>
        public Dictionary<string, DateTimeOffset> RecentParticipants { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string? ActivePetSpeaker { get; set; }
        public string? ActivePetName { get; set; }
        public DateTimeOffset ActivePetUntilUtc { get; set; }
        public string? ActiveConfrontationTarget { get; set; }
        public DateTimeOffset ActiveConfrontationUntilUtc { get; set; }
        public bool CurrentTurnHasExplicitVocative { get; set; }
        public string? LastMentionedEntity { get; set; }
        public DateTimeOffset LastMentionedEntityUtc { get; set; }
        public string? LastSceneAnimalName { get; set; }
        public DateTimeOffset LastSceneAnimalUtc { get; set; }
        public string? PostMountOmitSpeaker { get; set; }
        public DateTimeOffset PostMountOmitUntilUtc { get; set; }
        public string? PendingIntroIntroducer { get; set; }
        public string? PendingIntroPartyA { get; set; }
        public bool PendingIntroPartyAVerified { get; set; }
        public string? PendingIntroPartyB { get; set; }
        public bool PendingIntroPartyBVerified { get; set; }
        public bool PendingIntroPartyBWasActiveInScene { get; set; }
        public DateTimeOffset PendingIntroUntilUtc { get; set; }
        public HashSet<string> VerbalUpgradedEntities { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Groups the speaker's and listener's gender and age with the rules for both directions of a
    /// pair.
    /// </summary>
    private sealed class PairContext
    {
        public PairContext(
            string speakerGender,
            string speakerAge,
            string listenerGender,
            string listenerAge,
            PronounPairRule Forward,
            PronounPairRule Reverse)
        {
            SpeakerGender = speakerGender;
            SpeakerAge = speakerAge;
            ListenerGender = listenerGender;
            ListenerAge = listenerAge;
            // The parameters Forward and Reverse have the same names as the properties, so this.
            // is needed to assign the properties and not the parameters.
            this.Forward = Forward;
            this.Reverse = Reverse;
        }

        public string SpeakerGender { get; }
        public string SpeakerAge { get; }
        public string ListenerGender { get; }
        public string ListenerAge { get; }
        public PronounPairRule Forward { get; }
        public PronounPairRule Reverse { get; }
    }
}
