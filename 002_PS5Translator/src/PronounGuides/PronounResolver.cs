/*
 * Resolves who speaks and who is addressed in a game's dialogue lines, picks a pronoun rule for
 * that pair, and rewrites text to match. It also loads, migrates and lists per-game guide files.
 * ResolveRewrite is the main path: it normalizes the game id and loads the guide. Under syncLock
 * it then updates the shared speaker, scene and pair state and decides the rule. After the lock is
 * released it starts any background learning tasks through TrackTask. ApplyRewrite then uses that
 * ResolvedLine to change the text. Every read or write of the shared dictionaries (aliasTable,
 * compiledGuides, sceneStates, dirtyKeys and the others) happens inside syncLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using PS5Translator.Core.Pronouns;
using Support;

namespace PronounGuides
{
    public sealed partial class PronounResolver
    {
        /// <summary>
        /// Builds a new case-insensitive snapshot under the lock. Keys are normalized through
        /// KnownGameCatalog, so several aliasTable keys with the same canonical form merge into one
        /// entry. For example, two keys that both normalize to "X", with roles ["he"] and
        /// ["He","she"], give X → ["he","she"]; Distinct keeps the first casing it sees.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyCollection<string>> BuildAliasMap()
        {
            lock (syncLock)
            {
                var v = new Dictionary<string, IReadOnlyCollection<string>>(aliasTable.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var kv in aliasTable)
                {
                    string normalized = KnownGameCatalog.TryNormalizeInput(kv.Key, out string canonical, out _, out _) ? canonical : kv.Key;
                    // Only role keys accepted by IsCustomRole are kept, trimmed and deduplicated
                    // ignoring case. A key left with no roles is skipped, so it never appears in
                    // the map.
                    string[] pronouns = kv.Value.Keys.Where(CachedDelegates.Instance.IsCustomRole).Select(CachedDelegates.Instance.TrimText).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    if (pronouns.Length == 0) continue;
                    if (v.TryGetValue(normalized, out var existing))
                        v[normalized] = existing.Concat(pronouns).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    else
                        v[normalized] = pronouns;
                }
                return v;
            }
        }

        /// <summary>
        /// Maps each character key to itself and each non-blank, trimmed alias to its owning key.
        /// The dictionary ignores case, so when a name repeats, the last assignment wins, even over
        /// another character's own key.
        /// </summary>
        private static Dictionary<string, string> BuildCharacterAliases(PronounGuideDocument doc)
        {
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in doc.Characters)
            {
                v[kv.Key] = kv.Key;
                if (kv.Value.Aliases != null)
                    foreach (string s in kv.Value.Aliases)
                    {
                        if (string.IsNullOrWhiteSpace(s)) continue;
                        v[s.Trim()] = kv.Key;
                    }
            }
            return v;
        }

        public string RewriteLine(string title, string raw, string? punct, InferenceRunner? backgroundCompleter = null, string? gameTitle = null)
        {
            // Resolution runs before the enabled checks, so speaker tracking and background
            // learning still happen when rewriting is off.
            ResolvedLine loc = this.ResolveRewrite(title, raw, gameTitle, backgroundCompleter);
            if (!Enabled || (!EnablePronounRewrite && !EnableProfanitySoftening) || string.IsNullOrWhiteSpace(punct)) return punct;
            // Passes raw in the title position and punct as the text to rewrite.
            return this.ApplyRewrite(raw, punct, loc);
        }

        public ResolvedLine ResolveRewrite(string title, string raw, string? gameTitle = null, InferenceRunner? backgroundCompleter = null)
        {
            // The returned ResolvedLine always carries the normalized id, even on the disabled
            // path.
            string ns = NormalizeGameId(title);
            if (!Enabled || string.IsNullOrWhiteSpace(raw))
            {
                var disabledRule = new ResolvedPronounRule(null, null, null, PronounTone.Neutral, HashHelper.LookupString(1647, 49159, 8, -1661614113));
                return new ResolvedLine(ns, false, string.Empty, string.Empty, null, disabledRule, null);
            }
            LoadOrUpdateGuide(ns);
            // Lines that do not parse as "speaker: dialogue" take the no-speaker branch. That
            // branch still learns cast names and returns any scene line, but its HasSpeaker is
            // false.
            bool succ = SpeakerParser.TryParseSpeakerDialogue(raw, out _, out string renderedSpeaker, out string body);
            string? writeback = null;
            if (!succ)
            {
                string? gf = null;
                lock (syncLock)
                {
                    DateTimeOffset nm = clock();
                    if (this.TryResolveCastName(ns, gameTitle, nm, out string nC)) { activeIds.Add(ns); writeback = nC; }
                    gf = this.ResolveSceneLine(ns, nm);
                }
                if (writeback != null && backgroundCompleter != null)
                {
                    // The value is copied into a local so the task's lambda captures a fixed
                    // string.
                    string castName = writeback;
                    TrackTask(Task.Run(() => LearnCastAsync(ns, castName, backgroundCompleter)));
                }
                var emptyRule = new ResolvedPronounRule(null, null, null, PronounTone.Neutral, HashHelper.LookupString(2799, 72829, 18, -1437326101));
                return new ResolvedLine(ns, false, string.Empty, string.Empty, null, emptyRule, gf);
            }
            List<RecentLine>? turnLines = null;
            List<RecentLine>? contextLines = null;
            string? contextName = null;
            string name;
            string? addressee;
            string? dialogue;
            ResolvedPronounRule loc;
            lock (syncLock)
            {
                // One clock reading is shared by every timing check made for this line.
                DateTimeOffset nm = clock();
                if (this.TryResolveCastName(ns, gameTitle, nm, out string nC)) { activeIds.Add(ns); writeback = nC; }
                name = this.ResolveSpeaker(ns, renderedSpeaker, nm);
                addressee = this.ProcessSpeakerLine(ns, name, body, nm, out List<RecentLine> recent);
                // With no explicit addressee, the most recent other speaker found by
                // FindRecentSpeaker becomes the listener.
                string? listener = addressee ?? this.FindRecentSpeaker(ns, name, nm);
                string? note = null;
                bool vocative = false;
                bool petSpeaks = this.TryResolvePetSpeaker(ns, name, listener, body, nm, out string petName, out string petNote, out bool petNeutral);
                // When a pet is taken as the speaker, listener and addressee are cleared and the
                // line is treated as vocative. Context learning for the pet needs only
                // EnableAiLearning; a refresh task also needs rewriting and a completer.
                if (petSpeaks)
                {
                    listener = null;
                    addressee = null;
                    note = petNote;
                    vocative = true;
                    if (!string.IsNullOrEmpty(petName) && EnableAiLearning)
                    {
                        this.RecordContext(ns, petName, recent);
                        contextName = petName;
                        if (EnablePronounRewrite && backgroundCompleter != null && this.NeedsContextRefresh(ns, petName, recent, nm))
                            contextLines = recent;
                    }
                }
                else
                {
                    // Listener resolution may override the listener and sets note and vocative
                    // through out parameters. A named mention is recorded only when both AI
                    // learning and rewriting are on.
                    listener = this.ResolveListenerName(ns, name, listener, body, nm, out note, out vocative);
                    string candName = this.ResolveNameMention(ns, name, listener, body, nm);
                    if (!string.IsNullOrEmpty(candName) && EnableAiLearning && EnablePronounRewrite)
                    {
                        this.RecordContext(ns, candName, recent);
                        contextName = candName;
                        if (backgroundCompleter != null && this.NeedsContextRefresh(ns, candName, recent, nm))
                            contextLines = recent;
                    }
                }
                if (vocative)
                {
                    // A vocative rule leaves the first three pronoun fields null. Its tone is
                    // Casual only when a pet speaks and petNeutral is false; in every other case
                    // it is Neutral.
                    loc = new ResolvedPronounRule(null, null, null,
                        petNeutral ? PronounTone.Neutral : petSpeaks ? PronounTone.Casual : PronounTone.Neutral,
                        petNeutral ? HashHelper.LookupString(1438, 40935, 20, -810704151)
                            : petSpeaks ? HashHelper.LookupString(2801, 72867, 13, -1874436775)
                            : HashHelper.LookupString(2800, 72847, 20, -1067185175));
                    if (string.IsNullOrWhiteSpace(note))
                        note = HashHelper.LookupString(2802, 72880, 183, -1404973393);
                }
                else
                {
                    loc = this.ResolvePronounSet(ns, name, listener);
                    // With no listener, when this speaker is the scene's unpaired entry speaker, a
                    // rule from the candidate pool is tried. If none parses, the speaker's self
                    // pronouns and tone are kept and the second field is dropped.
                    if (string.IsNullOrEmpty(listener) && sceneStates.TryGetValue(ns, out SceneState? st)
                        && string.Equals(st.UnpairedEntrySpeaker, name, StringComparison.OrdinalIgnoreCase))
                    {
                        loc = this.TryParsePronounPair(ns, name, st.UnpairedCandidatePool, out ResolvedPronounRule pooled)
                            ? pooled
                            : new ResolvedPronounRule(loc.Self, null, loc.SelfPlural, loc.Tone, HashHelper.LookupString(2803, 73063, 19, -1135863787));
                    }
                }
                dialogue = this.BuildDialogueLine(ns, name, listener, loc, body, note, nm);
                if (sceneStates.TryGetValue(ns, out SceneState? scene))
                    scene.LastEffectiveListener = listener;
                this.ApplyVoiceGenders(ns, name, listener, body);
                // The listener is preferred; the parsed addressee is used only when no listener
                // was resolved.
                string? final_ = !string.IsNullOrEmpty(listener) ? listener : addressee;
                string rule = BuildPairKey(ns, name, final_);
                // The pair key is marked dirty whether or not a background task follows.
                dirtyKeys.Add(rule);
                // Guide extraction is queued only when all learning flags are on and a completer
                // exists. It also needs a target and CanAutoApplyRule to agree. Otherwise the
                // returned addressee becomes the resolved listener, which may be null.
                if (EnableAiLearning && EnablePronounRewrite && backgroundCompleter != null
                    && !string.IsNullOrEmpty(final_)
                    && (!string.IsNullOrEmpty(addressee) || !string.Equals(final_, addressee, StringComparison.OrdinalIgnoreCase))
                    && this.CanAutoApplyRule(ns, name, final_, recent, nm))
                {
                    turnLines = recent;
                    addressee = final_;
                }
                else
                {
                    addressee = listener;
                }
            }
            // All three background tasks start only after syncLock is released.
            if (writeback != null && backgroundCompleter != null)
            {
                string castName = writeback;
                TrackTask(Task.Run(() => LearnCastAsync(ns, castName, backgroundCompleter)));
            }
            if (contextName != null && contextLines != null && backgroundCompleter != null)
            {
                TrackTask(Task.Run(() => ClassifyEntityAsync(contextName, ns, gameTitle, contextLines, backgroundCompleter)));
            }
            if (turnLines != null && !string.IsNullOrEmpty(addressee) && backgroundCompleter != null)
            {
                TrackTask(Task.Run(() => ExtractGuideAsync(ns, name, addressee, turnLines, backgroundCompleter, gameTitle)));
            }
            return new ResolvedLine(ns, true, renderedSpeaker, name, addressee, loc, dialogue);
        }

        public string ApplyRewrite(string title, string raw, ResolvedLine res)
        {
            if (!Enabled || (!EnablePronounRewrite && !EnableProfanitySoftening) || string.IsNullOrWhiteSpace(raw)) return raw;
            // Without a speaker only profanity softening can apply; the pronoun flag is passed as
            // false.
            if (!res.HasSpeaker) return !EnableProfanitySoftening ? raw : PronounRewriter.RewriteSentence(title, raw, res.Rule, false, true);
            string a = PronounRewriter.RewriteSentence(title, raw, res.Rule, EnablePronounRewrite, EnableProfanitySoftening);
            // When the displayed speaker differs from the canonical one (ordinal, case-sensitive),
            // the rewritten line is parsed again and its speaker label replaced. For example,
            // prefix "P", canonical "Ann" and rest "hi" give "P: Ann hi"; an empty prefix gives
            // "Ann hi".
            if (res.RawSpeaker != res.CanonicalSpeaker && SpeakerParser.TryParseSpeakerDialogue(a, out string st, out _, out string rest))
            {
                var qs = !string.IsNullOrEmpty(st) ? $"{st}: {res.CanonicalSpeaker} {rest}" : $"{res.CanonicalSpeaker} {rest}";
                a = qs;
            }
            return a;
        }

        /// <summary>
        /// Updates speaker history and voice genders without rewriting text or starting any
        /// background task.
        /// </summary>
        public void LearnLine(string title, string raw)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }
            // Here text receives the speaker part and name the dialogue body, which is passed on
            // as the body below.
            if (!SpeakerParser.TryParseSpeakerDialogue(raw, out _, out string text, out string name))
            {
                return;
            }
            string ns = NormalizeGameId(title);
            LoadOrUpdateGuide(ns);
            lock (syncLock)
            {
                DateTimeOffset nm = clock();
                string text2 = this.ResolveSpeaker(ns, text, nm);
                string candName = this.ProcessSpeakerLine(ns, text2, name, nm, out List<RecentLine> _);
                this.ApplyVoiceGenders(ns, text2, candName, name);
            }
        }

        public ResolvedPronounRule GetPronounsForListener(string title, string dn, string listener)
        {
            string ns = NormalizeGameId(title);
            LoadOrUpdateGuide(ns);
            lock (syncLock)
            {
                // A null timestamp is passed, so no time-based step uses the current clock here. A
                // blank listener resolves to no listener.
                string name = this.ResolveSpeaker(ns, dn, null);
                return this.ResolvePronounSet(ns, name, string.IsNullOrWhiteSpace(listener) ? null : this.ResolveSpeaker(ns, listener, null));
            }
        }

        public (string Name, PronounCharacterProfile? Profile) SplitSpeakerLine(string title, string hint)
        {
            // The guide is loaded even when the hint is blank.
            string ns = NormalizeGameId(title); LoadOrUpdateGuide(ns);
            if (string.IsNullOrWhiteSpace(hint)) return (string.Empty, null);
            // Trailing colons and surrounding whitespace are removed: "  Ann: " becomes "Ann".
            string raw = hint.Trim().TrimEnd(':').Trim();
            if (raw.Length == 0) return (string.Empty, null);
            lock (syncLock)
            {
                string word = this.ResolveSpeaker(ns, raw, null);
                PronounCharacterProfile? prof = this.FindCharacterProfile(ns, word);
                return (word, prof);
            }
        }

        public string GetGuideFilePath(string title)
        {
            // Returns null when no guide directory is configured. Otherwise the name is a slug of
            // the normalized id plus ".json".
            if (string.IsNullOrWhiteSpace(guideDirectory)) return null;
            string clean = ToIdentifierSlug(NormalizeGameId(title));
            return Path.Combine(guideDirectory, clean + ".json");
        }

        public string GetLearnedFilePath(string title)
        {
            // Same slug as the guide file, with the ".roles.ai.json" suffix.
            if (string.IsNullOrWhiteSpace(guideDirectory)) return null;
            string clean = ToIdentifierSlug(NormalizeGameId(title));
            return Path.Combine(guideDirectory, clean + ".roles.ai.json");
        }

        public void LoadGuidesFromDisk()
        {
            if (string.IsNullOrWhiteSpace(guideDirectory) || !Directory.Exists(guideDirectory)) return;
            // The "*.json" pattern also matches files ending in ".roles.ai.json" or ".cache.json",
            // so they are read as guide documents too.
            foreach (string fp in Directory.EnumerateFiles(guideDirectory, "*.json"))
            {
                string stem = Path.GetFileNameWithoutExtension(fp);
                // A stem ending in ".lock" and longer than that suffix gives the lowercased
                // prefix, so "game.lock" becomes "game". Every other stem falls back to a fixed
                // lookup value.
                string title = !stem.EndsWith(".lock", StringComparison.OrdinalIgnoreCase) || stem.Length <= ".lock".Length
                    ? HashHelper.LookupString(1265, 38624, 7, -430157085)
                    : stem.Substring(0, stem.Length - ".lock".Length).ToLowerInvariant();
                try
                {
                    string json = File.ReadAllText(fp, Encoding.UTF8);
                    PronounGuideDocument? doc = JsonSerializer.Deserialize<PronounGuideDocument>(json, jsonOptions);
                    if (doc == null) continue;
                    // An id stored in the document takes precedence over the one taken from the
                    // file name.
                    string clean = string.IsNullOrWhiteSpace(doc.GameId) ? title : NormalizeGameId(doc.GameId);
                    // A document counts as empty only when its characters, pairs and roles are all
                    // null or empty.
                    bool empty = (doc.Characters == null || doc.Characters.Count == 0)
                        && (doc.Pairs == null || doc.Pairs.Count == 0)
                        && (doc.Roles == null || doc.Roles.Count == 0);
                    if (empty)
                    {
                        bool hasMemory;
                        lock (syncLock)
                        {
                            hasMemory = compiledGuides.TryGetValue(clean, out var mem) && (mem.Pairs.Count > 0 || mem.Characters.Count > 0);
                        }
                        // An empty file is deleted when memory already holds pairs or characters
                        // for that id, and it is not cached. Delete failures are ignored.
                        if (hasMemory)
                        { try { File.Delete(fp); } catch { } continue; }
                    }
                    // MigrateToSchemaV2 reports whether it changed the document. Only then is the
                    // file rewritten in place, with its GameId set to the resolved id.
                    bool di = MigrateToSchemaV2(doc); CacheGuide(clean, doc);
                    if (di) SaveGuideAtomically(fp, CopyWithGameId(clean, doc));
                }
                catch (Exception ex) { diagnosticLogHandler?.Invoke($"[PronounMemory] 射載失敗 {Path.GetFileName(fp)}: {ex.Message}"); }
            }
            bool first;
            lock (syncLock)
            {
                // The flag is checked and set inside the same lock, so only the first completed
                // scan calls ApplyGuideRules. That call's exceptions are swallowed.
                first = !initialScanDone; initialScanDone = true;
            }
            if (first) { try { ApplyGuideRules(); } catch { } }
        }

        /// <summary>
        /// Despite its name, collects game ids: the keys of the in-memory guide collections, the
        /// custom games and the stems of guide files. The set ignores case, so duplicates differing
        /// only in case collapse.
        /// </summary>
        public IReadOnlyList<string> GetKnownCharacterNames()
        {
            HashSet<string> titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (syncLock)
            {
                foreach (string k in compiledGuides.Keys) titles.Add(k);
                foreach (string k in guideDocuments.Keys) titles.Add(k);
                foreach (string k in documentsByGameId.Keys) titles.Add(k);
                foreach (string k in customGames) titles.Add(k);
            }
            // The directory is scanned outside the lock, because only the local set is modified
            // there.
            if (!string.IsNullOrWhiteSpace(guideDirectory) && Directory.Exists(guideDirectory))
            {
                CollectFileStems(guideDirectory, "*.json", ".lock", titles);
                CollectFileStems(guideDirectory, "*.roles.ai.json", ".roles.ai.json", titles);
                CollectFileStems(guideDirectory, "*.cache.json", ".cache.json", titles);
            }
            // Returns a sorted copy, so callers cannot change the collected set.
            return titles.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
