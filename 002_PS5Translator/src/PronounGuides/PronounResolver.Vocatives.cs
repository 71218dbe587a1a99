/*
 * Decides whether a dialogue line opens by calling someone by name, and who the line is really
 * spoken to. ExtractLeadingVocative takes the text before the first '?', '!' or ',' and hands it
 * to IsPlausibleVocative, which rejects anything shaped or listed as a non-name. Several helpers
 * split text on punctuation and compare each word against fixed strings from
 * HashHelper.LookupString. ResolveListenerName runs an ordered chain of checks that may redirect
 * the listener, build a note, or ask for the speaker label to be dropped. It reads and writes the
 * per-game SceneState in sceneStates, including timed fields such as the confrontation target and
 * its expiry.
 */
using System;
using System.Collections.Generic;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;

namespace PronounGuides
{
	public sealed partial class PronounResolver
	{
		/// <summary>
		/// The property has no backing field, so the set is fetched from the shared lexicon cache
		/// on every access; 28 is the cache key passed through unchanged.
		/// </summary>
		private static HashSet<string> ArchaicPronounMarkers => global::App.LexiconCache.GetWordSet(28);

		/// <summary>
		/// Returns the leading name or null. Example: "Kael, hold the line" has ',' at index 4, so
		/// the candidate is "Kael" after TrimToAlphanumeric, and the remainder "hold the line" (13
		/// chars) passes the length check before the name goes to IsPlausibleVocative.
		/// </summary>
		private string? ExtractLeadingVocative(string gameId, string speaker, string defaultListener, string line, SceneState state)
		{
			string trimmed = line.Trim();
			// Whichever of the three marks comes first is used; a period is not a separator, so
			// "Kael. Run" is not split at the period.
			int separatorIndex = trimmed.IndexOfAny(new char[] { '?', '!', ',' });
			// Fewer than 3 or more than 18 characters before the separator returns null, which
			// matches the length bounds in IsPlausibleVocative.
			if (separatorIndex >= 3 && separatorIndex <= 18)
			{
				string candidate = TrimToAlphanumeric(trimmed.Substring(0, separatorIndex));
				// When the separator is the last character the remainder is empty and then fails
				// the minimum-length test, so a bare "Kael!" is never reported as an address.
				string remainder = separatorIndex + 1 >= trimmed.Length ? string.Empty : trimmed.Substring(separatorIndex + 1).Trim();
				// Straight and curly apostrophes are rejected here, even though
				// IsPlausibleVocative on its own accepts a straight apostrophe.
				if (remainder.Length >= 3 && !candidate.Contains('\'') && !candidate.Contains('’') && IsPlausibleVocative(gameId, speaker, defaultListener, candidate, state))
				{
					return candidate;
				}
			}
			return null;
		}

		/// <summary>
		/// Applies cheap shape tests first (length, capitalisation, allowed characters), then the
		/// word lists, then identity with the speaker or listener. The speaker-name lookup runs
		/// last.
		/// </summary>
		private bool IsPlausibleVocative(string gameId, string speaker, string defaultListener, string candidate, SceneState state)
		{
			int length = candidate.Length;
			if (length < 3 || length > 18)
			{
				return false;
			}
			// The first character must be uppercase. Every later character must be a letter, an
			// apostrophe or a hyphen, and at least one must be lowercase, so an all-caps word such
			// as "STOP" is rejected.
			if (!char.IsUpper(candidate[0]))
			{
				return false;
			}
			bool hasLowercase = false;
			for (int i = 1; i < candidate.Length; i++)
			{
				char c = candidate[i];
				if (!char.IsLetter(c) && c != '\'' && c != '-')
				{
					return false;
				}
				if (char.IsLower(c))
				{
					hasLowercase = true;
				}
			}
			if (!hasLowercase || candidate.Contains(' '))
			{
				return false;
			}
			// A role key in BuiltInRoles is rejected, and so is the speaker's own name, compared
			// ignoring case.
			if (BuiltInRoles.ContainsKey(candidate) || string.Equals(candidate, speaker, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (GenericHumanAddressNouns.Contains(candidate) || NonConversationalAnimals.Contains(candidate))
			{
				return false;
			}
			if (CommonEnglishSentenceStarters.Contains(candidate) || HumanFamilyVocatives.Contains(candidate))
			{
				return false;
			}
			// A name equal to the current default listener is rejected; when the listener is blank
			// this comparison is skipped.
			if (!string.IsNullOrWhiteSpace(defaultListener) && string.Equals(candidate, defaultListener, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			// The candidate is accepted only when TryResolveSpeakerName fails for it, so any name
			// that resolves through that lookup is not treated as a vocative.
			return !TryResolveSpeakerName(gameId, speaker, candidate, state, out _);
		}

		/// <summary>
		/// Searches every recent line's English source but skips each line's first word, and the
		/// comparison is case-sensitive. Example: for "Kael, run" the words are ["Kael", "run"], so
		/// "Kael" at index 0 does not count.
		/// </summary>
		private static bool AppearsInRecentLines(string name, SceneState state)
		{
			foreach (RecentLine recentLine in state.RecentLines)
			{
				string[] words = recentLine.SourceEn.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '"', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 1; i < words.Length; i++)
				{
					if (string.Equals(words[i], name, StringComparison.Ordinal))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Lowercases each word and compares it with two groups of four strings, one group per
		/// flag. Both flags can end up true, and the method returns true when either one is set.
		/// The separators include hyphens and apostrophes, so contractions are split into parts.
		/// </summary>
		private static bool DetectGenderedPronouns(string text, out bool hasFeminine, out bool hasMasculine)
		{
			hasFeminine = false;
			hasMasculine = false;
			string[] words = text.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				string word = words[i].ToLowerInvariant();
				if (word == global::Support.HashHelper.LookupString(1695, 51108, 3, -89639439)
					|| word == global::Support.HashHelper.LookupString(246, 5176, 3, -2063992251)
					|| word == global::Support.HashHelper.LookupString(1701, 51126, 4, -50717115)
					|| word == global::Support.HashHelper.LookupString(1709, 51158, 7, -1142082879))
				{
					hasFeminine = true;
				}
				else if (word == global::Support.HashHelper.LookupString(245, 5173, 3, -1603982579)
					|| word == global::Support.HashHelper.LookupString(1710, 51165, 7, -974101635)
					|| word == global::Support.HashHelper.LookupString(1711, 51172, 2, -1185719537)
					|| word == global::Support.HashHelper.LookupString(1697, 51114, 3, -1137754137))
				{
					hasMasculine = true;
				}
			}
			return hasFeminine | hasMasculine;
		}

		/// <summary>
		/// Uses OrdinalIgnoreCase equality against five strings instead of lowercasing, and returns
		/// at the first match.
		/// </summary>
		private static bool ContainsSecondPersonPronoun(string text)
		{
			string[] words = text.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				string word = words[i];
				if (word.Equals(global::Support.HashHelper.LookupString(1702, 51130, 4, -794243765), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1714, 51178, 5, -2093762903), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1703, 51134, 4, -885387333), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1716, 51188, 6, -1609953209), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1717, 51194, 10, -806946533), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Works like the second-person check with five other strings, all of which also appear
		/// among the ContainsPronoun comparisons.
		/// </summary>
		private static bool ContainsThirdPersonPronoun(string text)
		{
			string[] words = text.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				string word = words[i];
				if (word.Equals(global::Support.HashHelper.LookupString(1712, 51174, 2, -835612597), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1704, 51138, 4, -656437949), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1713, 51176, 2, -1801328207), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1718, 51204, 9, -1315386165), StringComparison.OrdinalIgnoreCase)
					|| word.Equals(global::Support.HashHelper.LookupString(1696, 51111, 3, -1248295905), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Any text that PronounRewriter.IsQuestion accepts counts as containing a pronoun before
		/// any word is examined. Otherwise each lowercased word is compared with 18 strings.
		/// </summary>
		private static bool ContainsPronoun(string text)
		{
			if (PronounRewriter.IsQuestion(text))
			{
				return true;
			}
			foreach (string token in text.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')', '\'', '’' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string word = token.ToLowerInvariant();
				if (word == global::Support.HashHelper.LookupString(2998, 78624, 1, -698002101)
					|| word == global::Support.HashHelper.LookupString(2999, 78625, 2, -2135962395)
					|| word == global::Support.HashHelper.LookupString(3000, 78627, 2, -1584631719)
					|| word == global::Support.HashHelper.LookupString(1967, 53940, 2, -1742321203)
					|| word == global::Support.HashHelper.LookupString(1712, 51174, 2, -835612597)
					|| word == global::Support.HashHelper.LookupString(1713, 51176, 2, -1801328207)
					|| word == global::Support.HashHelper.LookupString(3001, 78629, 2, -2008877357)
					|| word == global::Support.HashHelper.LookupString(3002, 78631, 4, -2135321033)
					|| word == global::Support.HashHelper.LookupString(1704, 51138, 4, -656437949)
					|| word == global::Support.HashHelper.LookupString(244, 5169, 4, -389267829)
					|| word == global::Support.HashHelper.LookupString(1927, 53720, 3, -962860013)
					|| word == global::Support.HashHelper.LookupString(1696, 51111, 3, -1248295905)
					|| word == global::Support.HashHelper.LookupString(2039, 54265, 3, -1704510597)
					|| word == global::Support.HashHelper.LookupString(3004, 78639, 6, -1857446963)
					|| word == global::Support.HashHelper.LookupString(1718, 51204, 9, -1315386165)
					|| word == global::Support.HashHelper.LookupString(3005, 78645, 5, -1653640471)
					|| word == global::Support.HashHelper.LookupString(3006, 78650, 8, -753404937)
					|| word == global::Support.HashHelper.LookupString(3007, 78658, 10, -429116123))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Unlike the other scanners, this split keeps hyphens and apostrophes inside words, so a
		/// joined form stays whole and does not match. It compares words with a single string,
		/// ignoring case, and does not consult ArchaicPronounMarkers.
		/// </summary>
		private static bool HasArchaicPronounWord(string text)
		{
			string[] words = text.Split(new char[] { ' ', ',', '.', '!', '?', ';', ':', '—', '–', '-', '"', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < words.Length; i++)
			{
				if (string.Equals(words[i], global::Support.HashHelper.LookupString(260, 5366, 7, -1866888719), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// For titles the catalog does not ignore, the resolved preset id settles the answer
		/// outright: two ids give true, two others give false. Any other preset falls through to
		/// the vote tallies.
		/// </summary>
		private bool IsAddressingListener(string gameId, string speaker, string defaultListener, SceneState state)
		{
			if (!global::DictionaryCatalog.KnownGameCatalog.IsIgnoredTitle(gameId))
			{
				string presetId = PresetCatalog.ResolvePreset(gameId, null).Id;
				if (presetId == global::Support.HashHelper.LookupString(3018, 78731, 10, -230286431) || presetId == global::Support.HashHelper.LookupString(3019, 78741, 10, -1840713825))
				{
					return true;
				}
				if (presetId == global::Support.HashHelper.LookupString(3020, 78751, 11, -707238985) || presetId == global::Support.HashHelper.LookupString(3021, 78762, 11, -1878879))
				{
					return false;
				}
			}
			(int first, int second) = TallyPronounVotes(gameId, false, speaker, defaultListener, state);
			if (first > 0 || second > 0)
			{
				return first > second;
			}
			(int newFirst, int newSecond) = TallyPronounVotes(gameId, true, speaker, defaultListener, state);
			return newFirst > newSecond;
		}

		/// <summary>
		/// StartIndex and EndIndex are zeroed and serve as the two counters that TallyPronounUsage
		/// leaves its results in. Text carries the default listener, not a line of dialogue.
		/// </summary>
		private (int, int) TallyPronounVotes(string gameId, bool isNewEntity, string speaker, string defaultListener, SceneState state)
		{
			EntityCheckContext context = default;
			context.IsNewEntity = isNewEntity;
			context.Scene = state;
			context.Speaker = speaker;
			context.Text = defaultListener;
			context.StartIndex = 0;
			context.EndIndex = 0;
			// Both guide dictionaries tally into the same context, so a game present in both has
			// its counts summed. The context is passed by ref so that changes to this value-type
			// context are visible here.
			if (guideDocuments.TryGetValue(gameId, out PronounGuideDocument? guide))
			{
				TallyPronounUsage(guide.Pairs, ref context);
			}
			if (documentsByGameId.TryGetValue(gameId, out PronounGuideDocument? gameGuide))
			{
				TallyPronounUsage(gameGuide.Pairs, ref context);
			}
			return (context.StartIndex, context.EndIndex);
		}

		/// <summary>
		/// Both out values are reset before any check. Null is returned only together with
		/// omitSpeakerLabel set to true.
		/// </summary>
		private string? ResolveListenerName(string gameId, string speaker, string defaultListener, string line, DateTimeOffset now, out string? allyReferenceNote, out bool omitSpeakerLabel)
		{
			allyReferenceNote = null;
			omitSpeakerLabel = false;
			// A blank listener or blank line returns defaultListener unchanged, even if that value
			// is itself blank.
			if (string.IsNullOrWhiteSpace(defaultListener) || string.IsNullOrWhiteSpace(line))
			{
				return defaultListener;
			}
			// The non-short-circuit & always runs AnalyzeNameSuffix, and the branch needs both its
			// result and suffixOnly. The label is always omitted here. Only when the line has no
			// second-person or neutral-pronoun word, and scene state exists, does the speaker get
			// recorded for 16 seconds from now.
			if (AnalyzeNameSuffix(line, out _, out bool suffixOnly) & suffixOnly)
			{
				if (!ContainsSecondPersonWord(line) && !ContainsNeutralPronoun(line) && sceneStates.TryGetValue(gameId, out SceneState? omitState))
				{
					omitState.PostMountOmitSpeaker = speaker;
					omitState.PostMountOmitUntilUtc = now + TimeSpan.FromSeconds(16.0);
				}
				omitSpeakerLabel = true;
				return null;
			}
			// An explicit vocative already recorded for this turn keeps the default listener and
			// skips every redirection below.
			if (sceneStates.TryGetValue(gameId, out SceneState? state) && state.CurrentTurnHasExplicitVocative)
			{
				return defaultListener;
			}
			ResolvedPronounRule pronounRule = ResolvePronounSet(gameId, speaker, defaultListener);
			PronounCharacterProfile listenerProfile = FindCharacterProfile(gameId, defaultListener);
			VoiceGender gender = global::App.GenderInference.GetVoiceGender(defaultListener, listenerProfile);
			// The note names pronounRule.Other when it is set, otherwise a fallback chosen by the
			// listener's voice gender. A found addressee becomes the confrontation target for 25
			// seconds and is returned; if none is found the label is omitted.
			if (pronounRule.Tone == PronounTone.Casual && MentionsGender(line, gender))
			{
				string reference = !string.IsNullOrWhiteSpace(pronounRule.Other) ? pronounRule.Other : (gender == VoiceGender.Male ? global::Support.HashHelper.LookupString(3023, 78782, 8, -887141157) : global::Support.HashHelper.LookupString(3022, 78773, 9, -503913471));
				allyReferenceNote = global::Support.HashHelper.LookupString(3024, 78790, 78, -1142817305) + defaultListener + global::Support.HashHelper.LookupString(3025, 78868, 35, -589018969) + reference + global::Support.HashHelper.LookupString(3026, 78903, 27, -780165087);
				string? alternateListener = FindAddressee(gameId, speaker, defaultListener, now);
				if (!string.IsNullOrEmpty(alternateListener))
				{
					if (sceneStates.TryGetValue(gameId, out SceneState? confrontationState))
					{
						confrontationState.ActiveConfrontationTarget = alternateListener;
						confrontationState.ActiveConfrontationUntilUtc = now + TimeSpan.FromSeconds(25.0);
					}
					return alternateListener;
				}
				omitSpeakerLabel = true;
				return null;
			}
			// A pivot is used only when TryPivotListener succeeds and also yields a non-empty
			// name.
			if (TryPivotListener(gameId, speaker, defaultListener, gender, pronounRule, line, now, out string? pivotListener) && !string.IsNullOrEmpty(pivotListener))
			{
				return pivotListener;
			}
			// Non-casual tones end here, so the family, non-personal and collective checks below
			// apply only to Casual.
			if (pronounRule.Tone != PronounTone.Casual)
			{
				return defaultListener;
			}
			if (ContainsFamilyVocative(line))
			{
				return defaultListener;
			}
			if (HasNonPersonalReference(line))
			{
				string? target = FindAddressee(gameId, speaker, defaultListener, now);
				if (!string.IsNullOrEmpty(target))
				{
					if (sceneStates.TryGetValue(gameId, out SceneState? targetState))
					{
						targetState.ActiveConfrontationTarget = target;
						targetState.ActiveConfrontationUntilUtc = now + TimeSpan.FromSeconds(25.0);
					}
					// The label wraps the default listener in a one-character string on both
					// sides, and inserts pronounRule.Other between extra strings when it is set.
					string listenerLabel = string.IsNullOrWhiteSpace(pronounRule.Other)
						? global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735) + defaultListener + global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735)
						: global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735) + defaultListener + global::Support.HashHelper.LookupString(2865, 74085, 4, -347846905) + pronounRule.Other + global::Support.HashHelper.LookupString(2973, 78302, 2, -422382647);
					allyReferenceNote = global::Support.HashHelper.LookupString(2967, 78194, 20, -508601723) + speaker + global::Support.HashHelper.LookupString(3027, 78930, 18, -861644031) + target + global::Support.HashHelper.LookupString(3028, 78948, 24, -1086242949) + target + global::Support.HashHelper.LookupString(3029, 78972, 9, -1204834869) + listenerLabel + global::Support.HashHelper.LookupString(2877, 74528, 1, -192479425);
					return target;
				}
				omitSpeakerLabel = true;
				return null;
			}
			// Continuing a confrontation requires a stored target that differs from both speaker
			// and listener (ignoring case), a window that has not expired, and a collective
			// reference in the line. Example: a target set at t=0 lasts until t=25; a qualifying
			// line at t=20 extends the window to t=42.
			if (sceneStates.TryGetValue(gameId, out SceneState? activeState) && !string.IsNullOrEmpty(activeState.ActiveConfrontationTarget) && !string.Equals(activeState.ActiveConfrontationTarget, speaker, StringComparison.OrdinalIgnoreCase) && !string.Equals(activeState.ActiveConfrontationTarget, defaultListener, StringComparison.OrdinalIgnoreCase) && now <= activeState.ActiveConfrontationUntilUtc && HasCollectiveReference(line))
			{
				string confrontationTarget = activeState.ActiveConfrontationTarget;
				activeState.ActiveConfrontationUntilUtc = now + TimeSpan.FromSeconds(22.0);
				string listenerLabel = string.IsNullOrWhiteSpace(pronounRule.Other)
					? global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735) + defaultListener + global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735)
					: global::Support.HashHelper.LookupString(906, 29204, 1, -1627099735) + defaultListener + global::Support.HashHelper.LookupString(2865, 74085, 4, -347846905) + pronounRule.Other + global::Support.HashHelper.LookupString(2973, 78302, 2, -422382647);
				allyReferenceNote = global::Support.HashHelper.LookupString(2967, 78194, 20, -508601723) + speaker + global::Support.HashHelper.LookupString(3030, 78981, 32, -1957509585) + confrontationTarget + global::Support.HashHelper.LookupString(3028, 78948, 24, -1086242949) + confrontationTarget + global::Support.HashHelper.LookupString(3029, 78972, 9, -1204834869) + listenerLabel + global::Support.HashHelper.LookupString(2877, 74528, 1, -192479425);
				return confrontationTarget;
			}
			// Every unmatched case keeps the default listener.
			return defaultListener;
		}
	}
}
