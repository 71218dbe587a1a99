/*
 * Keeps a static catalog of speech voices grouped by engine kind and chooses which voice reads
 * each dialogue line. Static helpers look voices up by id, pick defaults, map a voice onto another
 * engine, and format display names and speaker keys. The instance method ResolveVoice adds
 * per-instance memory, guarded by one lock. That memory gives each named speaker a stable voice
 * per game, engine and tier, spreads speakers over the least-used voices, and rotates crowd
 * speakers so consecutive lines avoid the same voice. Speaker names go through a deterministic
 * string hash, so a given set of speakers lands on the same voices from run to run.
 */
using PronounGuides;
using PS5Translator.Core.Modules.Tts;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Tts;
using PS5Translator.Core.Localization;

namespace App;

/// <summary>
/// An instance carries speaker-to-voice memory, so one instance has to be reused across lines for
/// speakers to keep their voices. Every read or write of its mutable fields happens under syncRoot.
/// </summary>
public sealed class VoiceNameFormatter
{
    /// <summary>
    /// Entries that share a native voice name differ only in their integer argument, so each native
    /// voice yields several catalog entries. All six have quality badge None, which sends
    /// SelectCandidates down its heuristic age path for this list.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> LocalVoices = new[]
    {
            new TtsVoiceSpec(Strings.Vi_Local_Nu, "Local Native Female", VoiceGender.Female, TtsEngineKind.Local, "kokoro-native-female", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Local_Nam, "Local Native Male", VoiceGender.Male, TtsEngineKind.Local, "kokoro-native-male", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Local_Nu_tr, "Local Child Like Female", VoiceGender.Female, TtsEngineKind.Local, "kokoro-native-female", -10, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Local_Nam_tr, "Local Child Like Male", VoiceGender.Male, TtsEngineKind.Local, "kokoro-native-male", -8, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Local_Nu_gi, "Local Old Female", VoiceGender.Female, TtsEngineKind.Local, "kokoro-native-female", 9, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Local_Nam_gi, "Local Old Male", VoiceGender.Male, TtsEngineKind.Local, "kokoro-native-male", 9, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
    };

    /// <summary>
    /// Holds one id, which is also the id of the last CloudVoices entry. That entry is the only one
    /// in the list whose final flag is true.
    /// </summary>
    public static readonly IReadOnlyList<string> RecommendedCloudVoiceIds = new[]
    {
            Strings.Vi_gemini_31_flash_tts_preview
    };

    /// <summary>
    /// Among the lists declared here, this is the only one with badges other than None. The Basic
    /// and Good badges decide SelectCandidates' tiers, crowd rotation prefers Good, and
    /// GetDefaultVoice looks for the first Basic entry.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> CloudVoices = new[]
    {
            new TtsVoiceSpec(Strings.Vi_Zephyr, "Gemini Zephyr", VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice01_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Basic, Strings.Vi_Gemini, "Bright girl voice: strong child-friendly baseline without hard pitch shifting.", false),
            new TtsVoiceSpec(Strings.Vi_Achird, "Gemini Achird", VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice02_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Basic, Strings.Vi_minor, "Bright boy voice: strong child-friendly baseline without hard pitch shifting.", false),
            new TtsVoiceSpec(Strings.Vi_Leda, "Gemini Leda", VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice03_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Basic, Strings.Vi_adult, "Cute girl-bright timbre: high and youthful without hard pitch shifting.", false),
            new TtsVoiceSpec(Strings.Vi_Algenib, "Gemini Algenib", VoiceGender.Male, TtsEngineKind.Cloud, Strings.Vi_CloudVoice04_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Basic, Strings.Vi_minor, "Cute boy-bright timbre: high and youthful without hard pitch shifting.", false),
            new TtsVoiceSpec(Strings.Vi_Algieba, "Gemini Algieba", VoiceGender.Male, TtsEngineKind.Cloud, Strings.Vi_CloudVoice05_Native, 0, 1.0, Strings.Vi_Native_Alt, VoiceQualityBadge.Basic, Strings.Vi_Gemini, "Slightly more mature/senior girl voice: stable warm tone with a small age shift.", false),
            new TtsVoiceSpec(Strings.Vi_Alnilam, "Gemini Alnilam", VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice06_Native, 0, 1.0, Strings.Vi_Native_Alt, VoiceQualityBadge.Good, Strings.Vi_adult, "Slightly more mature/senior boy voice: lower firmer tone with a small age shift.", false),
            new TtsVoiceSpec(Strings.Vi_CloudVoice07_Id, Strings.Vi_CloudVoice07_Name, VoiceGender.Male, TtsEngineKind.Cloud, Strings.Vi_CloudVoice07_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Good, Strings.Vi_Gemini, Strings.Vi_CloudVoice07_Description, false),
            new TtsVoiceSpec(Strings.Vi_CloudVoice08_Id, Strings.Vi_CloudVoice08_Name, VoiceGender.Male, TtsEngineKind.Cloud, Strings.Vi_CloudVoice08_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Good, Strings.Vi_minor, Strings.Vi_CloudVoice08_Description, false),
            new TtsVoiceSpec(Strings.Vi_CloudVoice09_Id, Strings.Vi_CloudVoice09_Name, VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice09_Native, 0, 1.0, Strings.Vi_Native, VoiceQualityBadge.Great, Strings.Vi_minor, Strings.Vi_CloudVoice09_Description, false),
            new TtsVoiceSpec(Strings.Vi_CloudVoice10_Id, Strings.Vi_CloudVoice10_Name, VoiceGender.Male, TtsEngineKind.Cloud, Strings.Vi_CloudVoice10_Native, 0, 1.0, Strings.Vi_Native_Alt, VoiceQualityBadge.Premium, Strings.Vi_minor, Strings.Vi_CloudVoice10_Description, false),
            new TtsVoiceSpec(Strings.Vi_gemini_31_flash_tts_preview, Strings.Vi_CloudVoice11_Name, VoiceGender.Female, TtsEngineKind.Cloud, Strings.Vi_CloudVoice11_Native, 0, 1.0, Strings.Vi_Native_Alt, VoiceQualityBadge.Premium, Strings.Vi_Gemini, Strings.Vi_CloudVoice11_Description, true),
    };

    /// <summary>
    /// All four entries share one native name and differ only in their fractional argument.
    /// GetTurboSpeedFactor does not read these entries; it resolves names through VoiceRegistry.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> TurboEngineVoices = new[]
    {
            new TtsVoiceSpec(Strings.Vi_Kokoro_Lc_Bella, "AICore Bella", VoiceGender.Male, TtsEngineKind.Turbo, Strings.Vi_Kokoro_1, 0, 1.00, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Kokoro_8f8c64, "AICore Kokoro Fallback", VoiceGender.Female, TtsEngineKind.Turbo, Strings.Vi_Kokoro_1, 0, 0.86, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Kokoro_Fb3a825, "AICore Sarah", VoiceGender.Female, TtsEngineKind.Turbo, Strings.Vi_Kokoro_1, 0, 0.92, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_Kokoro_2fd8480, "AICore Adam", VoiceGender.Male, TtsEngineKind.Turbo, Strings.Vi_Kokoro_1, 0, 1.13, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
    };

    /// <summary>
    /// GetDefaultVoice matches a caller-preferred name against NativeVoiceName only for this
    /// engine, so the native names here double as selection keys.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> PiperVoices = new[]
    {
            new TtsVoiceSpec("espeak:vi", Strings.Vi_Espeak_Tieng_Viet, VoiceGender.Male, TtsEngineKind.Piper, "vi", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec("espeak:vi+m3", Strings.Vi_Espeak_Nam, VoiceGender.Female, TtsEngineKind.Piper, "vi+m3", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec("espeak:vi+whisperf", Strings.Vi_Espeak_Nu_th, VoiceGender.Male, TtsEngineKind.Piper, "vi+whisperf", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec("espeak:vi+whisper", Strings.Vi_Espeak_Nam_th, VoiceGender.Female, TtsEngineKind.Piper, "vi+whisper", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec(Strings.Vi_PiperVoice05_Id, Strings.Vi_PiperVoice05_Name, VoiceGender.Male, TtsEngineKind.Piper, Strings.Vi_PiperVoice05_Native, 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
    };

    /// <summary>
    /// Serves TtsEngineKind.Coqui in GetVoices.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> CoquiVoices = new[]
    {
            new TtsVoiceSpec("espeak:en-us+f3", "eSpeak en-US Female", VoiceGender.Female, TtsEngineKind.Coqui, "en-us+f3", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec("espeak:en-us+f5", "eSpeak en-US Child", VoiceGender.Female, TtsEngineKind.Coqui, "en-us+f3", 0, 0.89, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
            new TtsVoiceSpec("espeak:en-us+m3", "eSpeak en-US Male", VoiceGender.Male, TtsEngineKind.Coqui, "en-us+f3", 0, 1.16, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
    };

    /// <summary>
    /// GetVoices returns this list for Custom and for any engine kind it does not name.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceSpec> CustomVoices = new[]
    {
            new TtsVoiceSpec("sam:reciter=sam", "SAM Reciter Direct", VoiceGender.Male, TtsEngineKind.Custom, "reciter=sam", 0, 1.0, "", VoiceQualityBadge.None, Strings.Vi_DefaultAgeGroup, "", false),
    };

    /// <summary>
    /// Comes from VoiceRegistry on each access. GetVoices returns it instead of CloudVoices when
    /// the engine is Cloud and the tier is High.
    /// </summary>
    public static IReadOnlyList<TtsVoiceSpec> VieNeuTurboVoices => VoiceRegistry.VoiceSpecs;

    /// <summary>
    /// Single lock for sceneAssignments, sceneUsage, lastVoiceByGender, lastVoiceId and
    /// crowdRotation.
    /// </summary>
    private readonly object syncRoot = new();
    /// <summary>
    /// Keyed by game key, engine and tier. Each inner map goes from speaker name (case-insensitive)
    /// to the voice id chosen for that speaker, plus the normalized age group that was current when
    /// it was chosen.
    /// </summary>
    private readonly Dictionary<(string SceneKey, TtsEngineKind Engine, VieNeuQualityTier Tier), Dictionary<string, (string VoiceId, string AgeGroup)>> sceneAssignments =
        new();
    /// <summary>
    /// Same outer key as sceneAssignments. Counts how many speakers currently hold each voice id,
    /// and AssignSceneVoice picks among the lowest counts.
    /// </summary>
    private readonly Dictionary<(string SceneKey, TtsEngineKind Engine, VieNeuQualityTier Tier), Dictionary<string, int>> sceneUsage =
        new();
    /// <summary>
    /// Last voice id handed out through Remember for each engine and gender pair. AssignSceneVoice
    /// reads it to break ties away from an immediate repeat.
    /// </summary>
    private readonly Dictionary<(TtsEngineKind Engine, VoiceGender Gender), string> lastVoiceByGender = new();
    /// <summary>
    /// Last voice id returned through Remember. Crowd rotation skips a candidate with this id when
    /// another is available.
    /// </summary>
    private string lastVoiceId;
    /// <summary>
    /// Advances once for each crowd line that has more than one candidate, and sets where the
    /// rotation starts.
    /// </summary>
    private int crowdRotation;

    /// <summary>
    /// An expression-bodied property, so every access calls LexiconCache.GetWordSet again.
    /// IsCrowdSpeaker tests names and words for membership in this set, using the set's own
    /// comparer.
    /// </summary>
    private static HashSet<string> GenericCrowdRoles => LexiconCache.GetWordSet(60);

    public static IReadOnlyList<TtsVoiceSpec> GetAllVoices()
    {
        // VoicesById is built from this result with ToDictionary, which throws on a duplicate key.
        // Ids therefore have to stay unique across every list, ignoring case.
        return [.. LocalVoices, .. CloudVoices, .. VieNeuTurboVoices, .. TurboEngineVoices, .. PiperVoices, .. CoquiVoices, .. CustomVoices];
    }

    public static bool IsPresetVoiceId(string voiceId)
    {
        // Blank or null ids are never presets. Otherwise the trimmed id is tested for the preset
        // prefix, ignoring case.
        return !string.IsNullOrWhiteSpace(voiceId) && voiceId.Trim().StartsWith(Strings.Vi_vieneu_preset_voice, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the trimmed display name cut at its first '(' and trimmed again. For example, "Voice
    /// A (x, y)" gives "Voice A".
    /// </summary>
    public static string GetShortDisplayName(TtsVoiceSpec voice)
    {
        string displayName = voice.DisplayName.Trim();
        int openIndex = displayName.IndexOf('(');
        // An index of 0 means the name starts with '('. Cutting there would leave an empty string,
        // so the whole name is returned instead.
        if (openIndex <= 0)
        {
            return displayName;
        }

        return displayName.Substring(0, openIndex).Trim();
    }

    /// <summary>
    /// Keeps the base name and appends every parenthesised tag that is not a gender marker, each
    /// preceded by Vi_dash. A name without '(' comes back trimmed and unchanged.
    /// </summary>
    public static string GetCompactDisplayName(TtsVoiceSpec voice)
    {
        string displayName = voice.DisplayName.Trim();
        int openIndex = displayName.IndexOf('(');
        if (openIndex < 0)
        {
            return displayName;
        }

        string baseName = displayName.Substring(0, openIndex).Trim();
        int closeIndex = displayName.LastIndexOf(')');
        // Tag text runs from the first '(' to the last ')', or to the end when no ')' follows the
        // '('. It is split on '·', '|' and ','; pieces are trimmed and empty ones dropped. For
        // example, "A (x · y)" gives tags x and y, and then "A" + dash + "x" + dash + "y" when
        // neither is a gender tag.
        string[] tags = (closeIndex > openIndex
            ? displayName.Substring(openIndex + 1, closeIndex - openIndex - 1)
            : displayName.Substring(openIndex + 1)).Split(new[] { '·', '|', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> keptTags = new(tags.Length);
        for (int index = 0; index < tags.Length; index++)
        {
            string tag = tags[index];
            if (!IsGenderTag(tag))
            {
                keptTags.Add(tag);
            }
        }

        // Every tag was a gender tag, or the parentheses were empty, so only the base name is
        // left.
        if (keptTags.Count <= 0)
        {
            return baseName;
        }

        return baseName + Strings.Vi_dash + string.Join(Strings.Vi_dash, keptTags);
    }

    private static bool IsGenderTag(string tag)
    {
        // The tag is trimmed and lowercased before the comparison. C# case labels must be
        // constants, so each Strings member used here is a const.
        switch (tag.Trim().ToLowerInvariant())
        {
            case Strings.Vi_Nu:
            case Strings.Vi_Female:
            case Strings.Vi_F:
            case Strings.Vi_Feminine:
            case Strings.Vi_female_slash_nu:
            case Strings.Vi_Nam:
            case Strings.Vi_Male:
            case Strings.Vi_M:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The tier only matters for Cloud, where High switches to the registry-backed list.
    /// </summary>
    public static IReadOnlyList<TtsVoiceSpec> GetVoices(TtsEngineKind engine, VieNeuQualityTier tier = VieNeuQualityTier.Standard)
    {
        return engine switch
        {
            TtsEngineKind.Local => LocalVoices,
            TtsEngineKind.Cloud => tier == VieNeuQualityTier.High ? VieNeuTurboVoices : CloudVoices,
            TtsEngineKind.Turbo => TurboEngineVoices,
            TtsEngineKind.Piper => PiperVoices,
            TtsEngineKind.Coqui => CoquiVoices,
            _ => CustomVoices,
        };
    }

    public static TtsVoiceSpec FindVoice(string voiceId)
    {
        // Blank or null ids return null, as do ids that are not in the catalog. Lookup uses the
        // trimmed id and ignores case.
        if (string.IsNullOrWhiteSpace(voiceId) || !VoicesById.TryGetValue(voiceId.Trim(), out TtsVoiceSpec voice))
        {
            return null;
        }

        return voice;
    }

    /// <summary>
    /// Must stay below the list fields it reads. Static field initializers run in textual order, so
    /// an earlier position would see those lists still null.
    /// </summary>
    private static readonly Dictionary<string, TtsVoiceSpec> VoicesById =
        GetAllVoices().ToDictionary(voice => voice.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a name VoiceRegistry recognises. It first tries the input as given, then, if the
    /// input is a catalog id, that voice's native name. Blank input or a miss on both gives
    /// Vi_kokoro_af_heart.
    /// </summary>
    public static string ResolveTurboVoiceName(string voiceIdOrNativeName)
    {
        if (string.IsNullOrWhiteSpace(voiceIdOrNativeName))
        {
            return Strings.Vi_kokoro_af_heart;
        }

        string trimmed = voiceIdOrNativeName.Trim();
        if (VoiceRegistry.TryResolveVoiceName(trimmed, out string resolvedName))
        {
            return resolvedName;
        }

        if (VoicesById.TryGetValue(trimmed, out TtsVoiceSpec voice) && VoiceRegistry.TryResolveVoiceName(voice.NativeVoiceName, out string nativeName))
        {
            return nativeName;
        }

        return Strings.Vi_kokoro_af_heart;
    }

    /// <summary>
    /// Blank or unknown input resolves to Vi_kokoro_af_heart, which lands in the 0.88 group. The
    /// default arm also gives 0.88, so any name outside the four listed groups is treated like that
    /// voice.
    /// </summary>
    public static double GetTurboSpeedFactor(string voiceIdOrNativeName)
    {
        string voiceName = ResolveTurboVoiceName(voiceIdOrNativeName);
        return voiceName switch
        {
            Strings.Vi_kokoro_af_heart or Strings.Vi_TurboVoice03 or Strings.Vi_TurboVoice04 or Strings.Vi_TurboVoice05 or Strings.Vi_TurboVoice12 or Strings.Vi_TurboVoice15 or Strings.Vi_TurboVoice20 => 0.88,
            Strings.Vi_TurboVoice25 or Strings.Vi_TurboVoice07 or Strings.Vi_TurboVoice08 or Strings.Vi_TurboVoice10 or Strings.Vi_TurboVoice13 or Strings.Vi_TurboVoice16 or Strings.Vi_TurboVoice17 or Strings.Vi_TurboVoice18 or Strings.Vi_TurboVoice19 or Strings.Vi_TurboVoice21 => 0.95,
            Strings.Vi_TurboVoice06 or Strings.Vi_TurboVoice09 or Strings.Vi_TurboVoice22 or Strings.Vi_TurboVoice23 => 1.02,
            Strings.Vi_TurboVoice02 or Strings.Vi_TurboVoice11 or Strings.Vi_TurboVoice14 or Strings.Vi_TurboVoice24 => 1.08,
            _ => 0.88,
        };
    }

    /// <summary>
    /// Gives the native name to use on the Cloud standard path. A null or non-Cloud voice gets the
    /// CloudVoice03 native name. A non-preset Cloud voice keeps its own native name unless that is
    /// blank. A preset voice is translated through its lowercased native name.
    /// </summary>
    public static string GetStandardVoiceName(TtsVoiceSpec voice)
    {
        if (voice == null || voice.EngineKind != TtsEngineKind.Cloud)
        {
            return Strings.Vi_CloudVoice03_Native;
        }

        if (!IsPresetVoiceId(voice.Id))
        {
            return string.IsNullOrWhiteSpace(voice.NativeVoiceName) ? Strings.Vi_CloudVoice03_Native : voice.NativeVoiceName;
        }

        // Preset native names without an entry fall back on gender: Male maps to the CloudVoice04
        // native name, and every other gender to the CloudVoice03 one.
        return voice.NativeVoiceName.Trim().ToLowerInvariant() switch
        {
            Strings.Vi_TurboVoice20 => Strings.Vi_CloudVoice01_Native,
            Strings.Vi_TurboVoice24 => Strings.Vi_CloudVoice10_Native,
            Strings.Vi_TurboVoice05 => Strings.Vi_CloudVoice03_Native,
            Strings.Vi_TurboVoice04 => Strings.Vi_CloudVoice05_Native,
            Strings.Vi_TurboVoice12 => Strings.Vi_CloudVoice04_Native,
            Strings.Vi_TurboVoice13 => Strings.Vi_CloudVoice07_Native,
            Strings.Vi_TurboVoice25 => Strings.Vi_CloudVoice06_Native,
            Strings.Vi_kokoro_af_heart => Strings.Vi_CloudVoice09_Native,
            Strings.Vi_TurboVoice14 => Strings.Vi_CloudVoice11_Native,
            _ => voice.Gender == VoiceGender.Male ? Strings.Vi_CloudVoice04_Native : Strings.Vi_CloudVoice03_Native,
        };
    }

    private static bool IsDisabled(string voiceId, IReadOnlySet<string> disabledVoiceIds)
    {
        // A null set disables nothing. The id is trimmed before lookup, and the set's comparer
        // decides whether case matters.
        return !string.IsNullOrWhiteSpace(voiceId) && disabledVoiceIds != null && disabledVoiceIds.Contains(voiceId.Trim());
    }

    /// <summary>
    /// If every voice for the engine is disabled, the full list is used instead, so disabling
    /// everything never leaves the engine voiceless.
    /// </summary>
    public static TtsVoiceSpec GetDefaultVoice(TtsEngineKind engine, string preferredGeminiVoice = null, IReadOnlySet<string> disabledVoiceIds = null, VieNeuQualityTier tier = VieNeuQualityTier.Standard)
    {
        IReadOnlyList<TtsVoiceSpec> allVoices = GetVoices(engine, tier);
        List<TtsVoiceSpec> enabledVoices = allVoices
            .Where(voice => !IsDisabled(voice.Id, disabledVoiceIds))
            .ToList();
        IReadOnlyList<TtsVoiceSpec> voices = enabledVoices.Count <= 0 ? allVoices : enabledVoices;

        // Only the Piper path honours the preferred name, matching it against NativeVoiceName with
        // case ignored. For example, "vi+m3" selects the second Piper entry.
        if (engine == TtsEngineKind.Piper && !string.IsNullOrWhiteSpace(preferredGeminiVoice))
        {
            TtsVoiceSpec matchingVoice = voices.FirstOrDefault(voice =>
                voice.NativeVoiceName.Equals(preferredGeminiVoice.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matchingVoice != null)
            {
                return matchingVoice;
            }
        }

        // Takes the first Basic voice whose target age group is not Vi_Gemini, else the first
        // voice. For Cloud at Standard tier with nothing disabled, Zephyr is skipped for its
        // Vi_Gemini group and Achird is returned. Lists whose badges are all None return their
        // first entry.
        return voices.FirstOrDefault(voice => voice.QualityBadge == VoiceQualityBadge.Basic && !voice.TargetAgeGroup.Equals(Strings.Vi_Gemini, StringComparison.OrdinalIgnoreCase)) ?? voices[0];
    }

    public TtsVoiceSpec ResolveVoice(string gameId, string rawSpeaker, TtsEngineKind engine, bool perSpeakerVoices, PronounResolver resolver = null, string preferredVoice = null, IReadOnlySet<string> disabledVoiceIds = null, TtsEngineKind? crowdEngine = null, Func<TtsEngineKind, bool> isEngineAvailable = null, VieNeuQualityTier tier = VieNeuQualityTier.Standard)
    {
        // Convenience overload that discards whether the voice came from a character profile.
        return this.ResolveVoice(gameId, rawSpeaker, engine, perSpeakerVoices, out bool _, resolver, preferredVoice, disabledVoiceIds, crowdEngine, isEngineAvailable, tier);
    }

    public TtsVoiceSpec ResolveVoice(
        string gameId,
        string rawSpeaker,
        TtsEngineKind engine,
        bool perSpeakerVoices,
        out bool fromProfile,
        PronounResolver resolver = null,
        string preferredVoice = null,
        IReadOnlySet<string> disabledVoiceIds = null,
        TtsEngineKind? crowdEngine = null,
        Func<TtsEngineKind, bool> isEngineAvailable = null,
        VieNeuQualityTier tier = VieNeuQualityTier.Standard)
    {
        // Lookup order: a usable profile voice first, then crowd rotation, then a stable
        // per-speaker scene assignment. fromProfile is true only on the first path.
        fromProfile = false;

        // Tiers only split Cloud voices. Every other engine is pinned to Standard, so its
        // assignment key never forks by tier.
        VieNeuQualityTier effectiveTier = engine == TtsEngineKind.Cloud ? tier : VieNeuQualityTier.Standard;
        // With per-speaker voices off or no speaker name, the engine default is returned. Remember
        // is not called, so the last-voice trackers stay as they were.
        if (!perSpeakerVoices || string.IsNullOrWhiteSpace(rawSpeaker))
        {
            return GetDefaultVoice(engine, preferredVoice, disabledVoiceIds, effectiveTier);
        }

        IReadOnlyList<TtsVoiceSpec> allVoices = GetVoices(engine, effectiveTier);
        List<TtsVoiceSpec> enabledVoices = allVoices
            .Where(voice => !IsDisabled(voice.Id, disabledVoiceIds))
            .ToList();
        // As in GetDefaultVoice, a fully disabled list falls back to all voices.
        if (enabledVoices.Count == 0)
        {
            enabledVoices = new List<TtsVoiceSpec>(allVoices);
        }

        // Assignments are grouped per game under a trimmed, lowercased key, with Vi_unknown_game
        // used when the id is blank.
        string gameKey = string.IsNullOrWhiteSpace(gameId) ? Strings.Vi_unknown_game : gameId.Trim().ToLowerInvariant();
        // Strips one layer of surrounding spaces and trailing colons. For example, "  Guard: "
        // becomes "Guard".
        string speaker = rawSpeaker.Trim().TrimEnd(':').Trim();
        PronounCharacterProfile profile = null;
        if (resolver != null)
        {
            // The resolver can swap in a canonical name and supply a profile. A blank resolved
            // name keeps the cleaned raw speaker.
            var (resolvedName, resolvedProfile) = resolver.SplitSpeakerLine(gameKey, speaker);
            if (!string.IsNullOrWhiteSpace(resolvedName)) speaker = resolvedName;
            profile = resolvedProfile;
        }

        // FindVoice returns null for a null id, so a missing profile or voice id skips this
        // branch.
        TtsVoiceSpec profileVoice = FindVoice(profile?.VoiceId);
        if (profileVoice != null)
        {
            // A profile voice from another engine is still used when the caller reports that
            // engine as available. A null callback counts as unavailable here.
            if ((profileVoice.EngineKind == engine || isEngineAvailable?.Invoke(profileVoice.EngineKind) == true)
                && !IsDisabled(profileVoice.Id, disabledVoiceIds))
            {
                fromProfile = true;
                return this.Remember(profileVoice);
            }

            // With a single voice there is nothing to choose between.
            if (allVoices.Count <= 1)
            {
                return this.Remember(allVoices[0]);
            }

            // When the profile voice cannot be used, its gender still guides a scene assignment,
            // with the age group fixed at Vi_adult. Gender is inferred from the name only when the
            // profile voice's gender is Unknown.
            VoiceGender profileGender = profileVoice.Gender != VoiceGender.Unknown ? profileVoice.Gender : InferGender(speaker, profile);
            return this.Remember(this.AssignSceneVoice(gameKey, engine, effectiveTier, speaker, profileGender, enabledVoices, Strings.Vi_adult));
        }

        // This early return does not go through Remember.
        if (allVoices.Count <= 1)
        {
            return allVoices[0];
        }

        VoiceGender gender = InferGender(speaker, profile);
        string ageGroup = GenderInference.GetAgeCategory(speaker, profile);

        // Crowd speakers get no stable assignment. Each line rotates through a candidate pool
        // instead, so generic extras do not use up scene voices.
        if (IsCrowdSpeaker(speaker))
        {
            List<TtsVoiceSpec> pool = enabledVoices;
            // A crowd engine that differs from the main engine and is reported available (a null
            // callback counts as available) replaces the pool. If that engine has voices but all
            // are disabled, all of them are used. If it has none, the main pool stays.
            if (crowdEngine.HasValue)
            {
                TtsEngineKind localEngine = crowdEngine.Value;
                if (localEngine != engine && (isEngineAvailable == null || isEngineAvailable(localEngine)))
                {
                    IReadOnlyList<TtsVoiceSpec> localVoices = GetVoices(localEngine, effectiveTier);
                    List<TtsVoiceSpec> enabledLocalVoices = localVoices
                        .Where(voice => !IsDisabled(voice.Id, disabledVoiceIds))
                        .ToList();
                    if (enabledLocalVoices.Count == 0 && localVoices.Count > 0)
                    {
                        enabledLocalVoices = new List<TtsVoiceSpec>(localVoices);
                    }

                    if (enabledLocalVoices.Count > 0)
                    {
                        pool = enabledLocalVoices;
                    }
                }
            }

            // Candidates are Good voices first, then anything except Great and Premium, then all
            // gender-suitable voices. For a female crowd speaker on Cloud at Standard tier,
            // Alnilam is the only Good female voice, so it is chosen every time.
            List<TtsVoiceSpec> suitable = FilterByGender(pool, gender);
            List<TtsVoiceSpec> goodVoices = suitable
                .Where(voice => voice.QualityBadge == VoiceQualityBadge.Good)
                .ToList();
            List<TtsVoiceSpec> ordinaryVoices = suitable
                .Where(voice => voice.QualityBadge != VoiceQualityBadge.Great && voice.QualityBadge != VoiceQualityBadge.Premium)
                .ToList();
            List<TtsVoiceSpec> candidates = goodVoices.Count > 0 ? goodVoices : ordinaryVoices.Count > 0 ? ordinaryVoices : suitable;

            lock (syncRoot)
            {
                // A single candidate is returned without touching the rotation counter.
                if (candidates.Count == 1)
                {
                    return this.RememberUnlocked(candidates[0]);
                }

                // The counter is bumped first, so with three candidates successive lines start at
                // indexes 1, 2, 0, 1, and so on.
                crowdRotation++;
                int start = Math.Abs(crowdRotation) % candidates.Count;
                // Walks forward from the start index and wraps, taking the first candidate whose
                // id differs from the last voice returned.
                for (int offset = 0; offset < candidates.Count; offset++)
                {
                    TtsVoiceSpec candidate = candidates[(start + offset) % candidates.Count];
                    if (!string.Equals(candidate.Id, lastVoiceId, StringComparison.OrdinalIgnoreCase))
                    {
                        return this.RememberUnlocked(candidate);
                    }
                }

                // Reached only when every candidate's id matches the last voice, so the start
                // candidate is repeated.
                return this.RememberUnlocked(candidates[start]);
            }
        }

        // Named, non-crowd speakers get a voice that sticks to them within this game, engine and
        // tier.
        return this.Remember(this.AssignSceneVoice(
            gameKey,
            engine,
            effectiveTier,
            speaker,
            gender,
            enabledVoices,
            ageGroup));
    }

    public static TtsVoiceSpec MapToEngine(
        TtsVoiceSpec voice,
        TtsEngineKind engine,
        IReadOnlySet<string> disabledVoiceIds = null,
        VieNeuQualityTier tier = VieNeuQualityTier.Standard)
    {
        // A voice already on the target engine is returned unchanged, even if it appears in the
        // disabled set.
        if (voice.EngineKind == engine)
        {
            return voice;
        }

        IReadOnlyList<TtsVoiceSpec> allVoices = GetVoices(engine, tier);
        List<TtsVoiceSpec> enabledVoices = allVoices
            .Where(candidate => !IsDisabled(candidate.Id, disabledVoiceIds))
            .ToList();
        if (enabledVoices.Count == 0)
        {
            enabledVoices = new List<TtsVoiceSpec>(allVoices);
        }

        // The gender filter falls back to the whole enabled list, so matches is empty only when
        // the engine has no voices at all.
        List<TtsVoiceSpec> matches = FilterByGender(enabledVoices, voice.Gender);
        // Indexing by a stable hash of the source id sends a given voice to the same target voice
        // every time, as long as the target list and disabled set stay the same.
        uint hash = InitialSearchKey(voice.Id.ToLowerInvariant());
        return matches[(int)(hash % (uint)matches.Count)];
    }

    private TtsVoiceSpec AssignSceneVoice(string sceneKey, TtsEngineKind engine, VieNeuQualityTier tier, string speaker, VoiceGender gender, IReadOnlyList<TtsVoiceSpec> voices, string ageGroup = "adult")
    {
        // Age groups are compared lowercased, with blank treated as Vi_adult.
        string normalizedAge = string.IsNullOrWhiteSpace(ageGroup) ? Strings.Vi_adult : ageGroup.Trim().ToLowerInvariant();

        // Filtered before locking. If no voice has the wanted gender, the whole list is used.
        List<TtsVoiceSpec> pool = FilterByGender(voices, gender);
        lock (syncRoot)
        {
            // Per-key maps are created on first use. Both are case-insensitive, so "Guard" and
            // "guard" share an assignment.
            var key = (sceneKey, engine, tier);
            if (!sceneAssignments.TryGetValue(key, out Dictionary<string, (string VoiceId, string AgeGroup)> assignments))
            {
                assignments = new(StringComparer.OrdinalIgnoreCase);
                sceneAssignments[key] = assignments;
            }
            if (!sceneUsage.TryGetValue(key, out Dictionary<string, int> usageCounts))
            {
                usageCounts = new(StringComparer.OrdinalIgnoreCase);
                sceneUsage[key] = usageCounts;
            }

            // An earlier assignment is kept only if its voice is still in the gender-filtered
            // pool. Otherwise a fresh choice is made below.
            if (assignments.TryGetValue(speaker, out var sceneAssignment))
            {
                TtsVoiceSpec assigned = pool.FirstOrDefault(voice => voice.Id.Equals(sceneAssignment.VoiceId, StringComparison.OrdinalIgnoreCase));
                if (assigned != null)
                {
                    // Reassignment is considered only when the speaker was first assigned as
                    // adult, is now seen as non-adult, and the current voice does not suit the new
                    // age. For example, a speaker stored as adult and now classed Vi_minor keeps a
                    // voice whose target group is Vi_minor.
                    if (!(sceneAssignment.AgeGroup.Equals(Strings.Vi_adult, StringComparison.OrdinalIgnoreCase) && !normalizedAge.Equals(Strings.Vi_adult, StringComparison.OrdinalIgnoreCase)) || IsAgeAppropriate(assigned, normalizedAge))
                    {
                        return assigned;
                    }

                    // If no better-suited voice exists, or the current one is among them, the
                    // voice is kept and the stored age is updated, so this check is not repeated
                    // on later lines.
                    List<TtsVoiceSpec> preferred = SelectCandidates(pool, normalizedAge, usageCounts, true);
                    if (preferred.Count == 0 || preferred.Any(voice => voice.Id.Equals(assigned.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        assignments[speaker] = (assigned.Id, normalizedAge);
                        return assigned;
                    }

                    // The old voice's count is lowered before a new one is picked, so counts keep
                    // tracking current holders. It never goes below zero.
                    if (usageCounts.TryGetValue(assigned.Id, out int assignedCount) && assignedCount > 0)
                    {
                        usageCounts[assigned.Id] = assignedCount - 1;
                    }
                }
            }

            // Among the tier candidates, only those with the lowest usage count are kept.
            List<TtsVoiceSpec> candidates = SelectCandidates(pool, normalizedAge, usageCounts, false);
            int minimumUsage = candidates.Min(voice => usageCounts.TryGetValue(voice.Id, out int count) ? count : 0);
            List<TtsVoiceSpec> leastUsed = candidates.Where(voice => (usageCounts.TryGetValue(voice.Id, out int count) ? count : 0) == minimumUsage).ToList();

            // Avoid repeating the voice last given to this engine and gender.
            if (leastUsed.Count > 1 && lastVoiceByGender.TryGetValue((engine, gender), out string lastId))
            {
                List<TtsVoiceSpec> nonRepeat = leastUsed.Where(voice => !voice.Id.Equals(lastId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (nonRepeat.Count > 0)
                {
                    leastUsed = nonRepeat;
                }
            }

            // The stable hash of the lowercased name picks among the tied voices, so the same
            // speakers meet the same voices in each run. For example, with three tied voices the
            // speaker gets index hash % 3.
            uint hash = InitialSearchKey(speaker.ToLowerInvariant());
            TtsVoiceSpec chosen = leastUsed[(int)(hash % (uint)leastUsed.Count)];
            // Storing the assignment and counting the use together keeps the two maps consistent
            // for the next speaker.
            assignments[speaker] = (chosen.Id, normalizedAge);
            usageCounts[chosen.Id] = (usageCounts.TryGetValue(chosen.Id, out int used) ? used : 0) + 1;
            return chosen;
        }
    }

    /// <summary>
    /// Orders the pool into tiers. With preferredOnly it returns only voices suited to the age
    /// group, or an empty list to mean keep the current voice. Without it, unused voices are
    /// preferred so that each speaker gets a distinct voice while one is left.
    /// </summary>
    private static List<TtsVoiceSpec> SelectCandidates(List<TtsVoiceSpec> pool, string ageGroup, Dictionary<string, int> usageCounts, bool preferredOnly)
    {
        // Voices missing from the usage map count as unused.
        bool IsUnused(TtsVoiceSpec voice) => !usageCounts.TryGetValue(voice.Id, out int count) || count == 0;

        // When no voice has a badge, age fits are judged by pitch and naming heuristics instead of
        // tiers.
        if (!pool.Any(voice => voice.QualityBadge != VoiceQualityBadge.None))
        {
            List<TtsVoiceSpec> filtered = FilterByGenderAndAge(pool, VoiceGender.Unknown, ageGroup);
            // If the age filter removed nothing, no voice is specifically suited to the age, so
            // the preferred query reports none.
            if (preferredOnly && filtered.Count == pool.Count)
            {
                return new List<TtsVoiceSpec>();
            }

            return filtered;
        }

        List<TtsVoiceSpec> basicVoices = pool.Where(voice => voice.QualityBadge == VoiceQualityBadge.Basic).ToList();
        List<TtsVoiceSpec> goodVoices = pool.Where(voice => voice.QualityBadge == VoiceQualityBadge.Good).ToList();
        // Only Basic and Good voices form the tiers. Great and Premium voices come in only through
        // the final fallback, when the pool has no Basic or Good voice.
        List<TtsVoiceSpec> combined = [.. basicVoices, .. goodVoices];

        // Prefers age-suited Basic voices, then age-suited Good voices. The result may be empty.
        if (preferredOnly)
        {
            List<TtsVoiceSpec> preferredBasic = basicVoices.Where(voice => IsAgeAppropriate(voice, ageGroup)).ToList();
            if (preferredBasic.Count > 0)
            {
                return preferredBasic;
            }

            return goodVoices.Where(voice => IsAgeAppropriate(voice, ageGroup)).ToList();
        }

        // For the Vi_Gemini age group, suited voices are tried before any unused voice: unused
        // suited Basic, then unused suited Good, then any suited Basic.
        if (ageGroup.Equals(Strings.Vi_Gemini, StringComparison.OrdinalIgnoreCase))
        {
            List<TtsVoiceSpec> ageBasic = basicVoices.Where(voice => IsAgeAppropriate(voice, ageGroup)).ToList();
            List<TtsVoiceSpec> unusedAgeBasic = ageBasic.Where(voice => IsUnused(voice)).ToList();
            if (unusedAgeBasic.Count > 0)
            {
                return unusedAgeBasic;
            }

            List<TtsVoiceSpec> unusedAgeGood = goodVoices.Where(voice => IsAgeAppropriate(voice, Strings.Vi_Gemini) && IsUnused(voice)).ToList();
            if (unusedAgeGood.Count > 0)
            {
                return unusedAgeGood;
            }

            if (ageBasic.Count > 0)
            {
                return ageBasic;
            }
        }

        // For other age groups, any unused Basic voice comes first, whatever its age fit. For
        // example, on Cloud at Standard tier the first two male speakers receive Algenib and
        // Algieba, and from the third speaker on, unused Good voices are tried.
        List<TtsVoiceSpec> unusedBasic = basicVoices.Where(voice => IsUnused(voice)).ToList();
        if (unusedBasic.Count > 0)
        {
            return unusedBasic;
        }

        List<TtsVoiceSpec> unusedSuitableGood = goodVoices.Where(voice => IsAgeAppropriate(voice, ageGroup) && IsUnused(voice)).ToList();
        if (unusedSuitableGood.Count > 0)
        {
            return unusedSuitableGood;
        }

        List<TtsVoiceSpec> unusedGood = goodVoices.Where(voice => IsUnused(voice)).ToList();
        if (unusedGood.Count > 0)
        {
            return unusedGood;
        }

        // Once all Basic and Good voices are in use, reuse is allowed, preferring the ones suited
        // to the age group.
        if (combined.Count > 0)
        {
            List<TtsVoiceSpec> suitableCombined = combined.Where(voice => IsAgeAppropriate(voice, ageGroup)).ToList();
            return suitableCombined.Count > 0 ? suitableCombined : combined;
        }

        return FilterByGenderAndAge(pool, VoiceGender.Unknown, ageGroup);
    }

    /// <summary>
    /// A voice with an explicit target group other than Vi_DefaultAgeGroup is judged by that group.
    /// A Vi_Gemini request accepts only Vi_Gemini voices, and every other request accepts Vi_minor
    /// or Vi_adult voices. Voices without such a group are judged by pitch values and name markers.
    /// </summary>
    private static bool IsAgeAppropriate(TtsVoiceSpec voice, string ageGroup)
    {
        if (!string.IsNullOrWhiteSpace(voice.TargetAgeGroup) && !voice.TargetAgeGroup.Equals(Strings.Vi_DefaultAgeGroup, StringComparison.OrdinalIgnoreCase))
        {
            string targetGroup = voice.TargetAgeGroup.Trim().ToLowerInvariant();
            return ageGroup switch
            {
                Strings.Vi_Gemini => targetGroup == Strings.Vi_Gemini,
                Strings.Vi_minor => targetGroup == Strings.Vi_minor || targetGroup == Strings.Vi_adult,
                _ => targetGroup == Strings.Vi_adult || targetGroup == Strings.Vi_minor,
            };
        }

        // Adult and any unlisted age accept every voice without a target group.
        return ageGroup switch
        {
            Strings.Vi_Gemini => voice.PitchHzOffset < 0 || (voice.PitchFactor > 0 && voice.PitchFactor < 0.95) || voice.Id.Contains(Strings.Vi_Tr, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_hinh_tr, StringComparison.OrdinalIgnoreCase),
            Strings.Vi_minor => voice.PitchHzOffset > 0 || voice.PitchFactor > 1.05 || voice.Id.Contains(Strings.Vi_minor, StringComparison.OrdinalIgnoreCase) || voice.Id.Contains(Strings.Vi_Gi, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_gia, StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
    }

    /// <summary>
    /// Entry point for callers that do not yet hold syncRoot.
    /// </summary>
    private TtsVoiceSpec Remember(TtsVoiceSpec voice)
    {
        lock (syncRoot)
        {
            return this.RememberUnlocked(voice);
        }
    }

    /// <summary>
    /// The caller must already hold syncRoot. The crowd path calls this from inside its own lock.
    /// </summary>
    private TtsVoiceSpec RememberUnlocked(TtsVoiceSpec voice)
    {
        this.lastVoiceId = voice.Id;
        this.lastVoiceByGender[(voice.EngineKind, voice.Gender)] = voice.Id;
        return voice;
    }

    /// <summary>
    /// Always returns a new list, so callers can filter or replace it freely. It is empty only when
    /// the input is empty.
    /// </summary>
    private static List<TtsVoiceSpec> FilterByGender(IReadOnlyList<TtsVoiceSpec> voices, VoiceGender gender)
    {
        if (gender == VoiceGender.Unknown)
        {
            return new List<TtsVoiceSpec>(voices);
        }

        List<TtsVoiceSpec> matches = voices.Where(voice => voice.Gender == gender).ToList();
        if (matches.Count <= 0)
        {
            return new List<TtsVoiceSpec>(voices);
        }

        return matches;
    }

    /// <summary>
    /// Narrows by age only when more than one voice matched and the age group is neither blank nor
    /// Vi_adult. If the narrowing finds nothing, the gender matches are returned unchanged.
    /// </summary>
    private static List<TtsVoiceSpec> FilterByGenderAndAge(IReadOnlyList<TtsVoiceSpec> voices, VoiceGender gender, string ageGroup)
    {
        List<TtsVoiceSpec> matches = FilterByGender(voices, gender);
        if (matches.Count > 1 && !string.IsNullOrWhiteSpace(ageGroup) && !ageGroup.Equals(Strings.Vi_adult, StringComparison.OrdinalIgnoreCase))
        {
            if (ageGroup.Equals(Strings.Vi_minor, StringComparison.OrdinalIgnoreCase))
            {
                // Also checks extra name markers that IsAgeAppropriate does not, so the two can
                // disagree on the same voice.
                List<TtsVoiceSpec> minorVoices = matches.Where(voice => voice.PitchHzOffset > 0 || voice.PitchFactor > 1.05 || voice.Id.Contains(Strings.Vi_minor, StringComparison.OrdinalIgnoreCase) || voice.Id.Contains(Strings.Vi_Gi, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_gia, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_hinh_gi, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_MinorNameTag, StringComparison.OrdinalIgnoreCase)).ToList();
                if (minorVoices.Count > 0)
                {
                    return minorVoices;
                }
            }
            else if (ageGroup.Equals(Strings.Vi_Gemini, StringComparison.OrdinalIgnoreCase))
            {
                List<TtsVoiceSpec> groupVoices = matches.Where(voice => voice.PitchHzOffset < 0 || (voice.PitchFactor > 0 && voice.PitchFactor < 0.95) || voice.Id.Contains(Strings.Vi_Tr, StringComparison.OrdinalIgnoreCase) || voice.Id.Contains(Strings.Vi_YouthIdTag, StringComparison.OrdinalIgnoreCase) || voice.DisplayName.Contains(Strings.Vi_hinh_tr, StringComparison.OrdinalIgnoreCase)).ToList();
                if (groupVoices.Count > 0)
                {
                    return groupVoices;
                }
            }
        }

        return matches;
    }

    /// <summary>
    /// GenderInference.GetVoiceGender does the work.
    /// </summary>
    public static VoiceGender InferGender(string speaker, PronounCharacterProfile profile)
    {
        return GenderInference.GetVoiceGender(speaker, profile);
    }

    /// <summary>
    /// Blank names are never crowd speakers. A name counts as crowd if it is in the role set, ends
    /// in a number, or has more than two words with at least one in the set.
    /// </summary>
    public static bool IsCrowdSpeaker(string speaker)
    {
        if (string.IsNullOrWhiteSpace(speaker))
        {
            return false;
        }

        string trimmed = speaker.Trim();
        if (GenericCrowdRoles.Contains(trimmed))
        {
            return true;
        }

        // lastSpace greater than 0 requires a word before the suffix. For example, "Guard 2" and
        // "Guard #2" count as crowd whatever the set holds, while "#2" alone does not.
        int lastSpace = trimmed.LastIndexOf(' ');
        if (lastSpace > 0)
        {
            int suffixStart = lastSpace + 1;
            if (int.TryParse(trimmed.Substring(suffixStart, trimmed.Length - suffixStart).TrimStart('#'), out _))
            {
                return true;
            }
        }

        string[] words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 2 && words.Any(GenericCrowdRoles.Contains);
    }

    public static string BuildSpeakerKey(string rawSpeaker, TtsVoiceSpec voice, bool isPlayer, bool isPlayerLine, PronounResolver resolver = null, string gameKey = "default")
    {
        // Null is treated as empty, and the name is cleaned the same way ResolveVoice cleans it.
        string speaker = (rawSpeaker ?? string.Empty).Trim().TrimEnd(':').Trim();
        if (IsCrowdSpeaker(speaker))
        {
            // Crowd keys use the voice id, so all crowd lines read by one voice share a key. This
            // test runs before the resolver and sees the raw cleaned name.
            return Strings.Vi_SCENE_CROWD + voice.Id.Trim().ToLowerInvariant();
        }

        string resolvedName = resolver != null ? resolver.SplitSpeakerLine(gameKey, speaker).Item1 : null;
        if (!string.IsNullOrWhiteSpace(resolvedName))
        {
            speaker = resolvedName;
        }

        // Player lines get a fixed key, even when the raw speaker is blank.
        if (isPlayer && isPlayerLine)
        {
            return Strings.Vi_PLAYER;
        }

        // A blank raw speaker that is not a player line is narration.
        if (string.IsNullOrWhiteSpace(rawSpeaker))
        {
            return Strings.Vi_NARRATION;
        }

        // Otherwise the key is the speaker prefix plus the lowercased name, using the resolved
        // name when the resolver gave one.
        return Strings.Vi_SPEAKER + speaker.ToLowerInvariant();
    }

    /// <summary>
    /// The input is clamped to 0.45–12 seconds. Gaps above 900 ms become 58 percent, held between
    /// 550 and the larger of 600 and the gap minus 650. For example, 2 s gives 1160 ms and 1 s
    /// gives 580 ms. Shorter gaps are halved, with a floor of 280 ms, so 0.45 s gives 280 ms.
    /// </summary>
    public static int ComputeGapMilliseconds(double seconds)
    {
        int milliseconds = (int)Math.Round(Math.Clamp(seconds, 0.45, 12) * 1000);
        if (milliseconds > 900)
        {
            return Math.Clamp((int)(milliseconds * 0.58), 550, Math.Max(600, milliseconds - 650));
        }

        return Math.Max(280, milliseconds / 2);
    }

    /// <summary>
    /// Tạo hạt giống tìm kiếm ổn định để bảo toàn độ bất biến qua các lần chạy ứng dụng.
    /// (Sử dụng thuật toán FNV-1a 32-bit hash để có khả năng phân phối đều nhưng vẫn đơn giản và rẻ).
    /// </summary>
    private static uint InitialSearchKey(string speakerId)
    {
        uint hash = 2166136261u;
        string id = speakerId;
        // Each UTF-16 char is xored in and then multiplied, relying on uint multiplication
        // wrapping on overflow. Unlike string.GetHashCode, the result does not vary between
        // processes.
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            hash ^= c;
            hash *= 16777619u;
        }
        return hash;
    }
}
