namespace PS5Translator.Core.Localization;

/// <summary>
/// Plain display names and keys the voice catalog reads. Values compared after lower-casing
/// (age groups, gender tags, voice names in switches) are written in lower case.
/// </summary>
public static class Strings
{
    // Age groups (TtsVoiceSpec.TargetAgeGroup and the ageGroup arguments).
    public const string Vi_DefaultAgeGroup = "any";
    /// <summary>
    /// Compared after lower-casing, so these stay in lower case.
    /// </summary>
    public const string Vi_adult = "adult";
    public const string Vi_minor = "minor";
    public const string Vi_Gemini = "gemini";

    // Age hints searched in voice ids and display names.
    public const string Vi_Tr = "-tre";
    /// <summary>
    /// Local voice ids end with these hints. For example, "local-nam-gia" ends with "-gia".
    /// </summary>
    public const string Vi_Gi = "-gia";
    public const string Vi_YouthIdTag = "youth";
    /// <summary>
    /// These are Vietnamese text hints for display names. They differ from the ASCII id hints
    /// above.
    /// </summary>
    public const string Vi_hinh_tr = "hình trẻ";
    public const string Vi_hinh_gi = "hình già";
    public const string Vi_gia = "già";
    /// <summary>
    /// This has the same text as Vi_minor but is kept separate for name searches.
    /// </summary>
    public const string Vi_MinorNameTag = "minor";

    // Gender tags dropped from compact display names.
    public const string Vi_Nu = "nữ";
    public const string Vi_Female = "female";
    /// <summary>
    /// Single-letter gender tags. Changing them changes which compact names lose a tag.
    /// </summary>
    public const string Vi_F = "f";
    public const string Vi_Feminine = "feminine";
    /// <summary>
    /// This combined tag is listed apart from "female" and "nữ".
    /// </summary>
    public const string Vi_female_slash_nu = "female/nữ";
    public const string Vi_Nam = "nam";
    public const string Vi_Male = "male";
    public const string Vi_M = "m";

    /// <summary>
    /// The spaces are part of the separator.
    /// </summary>
    public const string Vi_dash = " - ";

    // Speaker keys.
    public const string Vi_SCENE_CROWD = "scene:crowd:";
    public const string Vi_PLAYER = "player";
    public const string Vi_NARRATION = "narration";
    public const string Vi_SPEAKER = "speaker:";
    public const string Vi_unknown_game = "unknown-game";

    // Local voices.
    public const string Vi_Local_Nu = "local-nu";
    public const string Vi_Local_Nam = "local-nam";
    /// <summary>
    /// Each id is a base id plus an age hint: "local-nu" + "-tre" = "local-nu-tre".
    /// </summary>
    public const string Vi_Local_Nu_tr = "local-nu-tre";
    public const string Vi_Local_Nam_tr = "local-nam-tre";
    public const string Vi_Local_Nu_gi = "local-nu-gia";
    public const string Vi_Local_Nam_gi = "local-nam-gia";

    // Cloud voices.
    public const string Vi_Native = "Native";
    public const string Vi_Native_Alt = "Native (alt)";
    /// <summary>
    /// Each id is Vi_Gemini + "-" + the native name, so "gemini" + "-" + "zephyr" =
    /// "gemini-zephyr". Ids and native names must change together.
    /// </summary>
    public const string Vi_Zephyr = "gemini-zephyr";
    public const string Vi_Achird = "gemini-achird";
    public const string Vi_Leda = "gemini-leda";
    public const string Vi_Algenib = "gemini-algenib";
    public const string Vi_Algieba = "gemini-algieba";
    public const string Vi_Alnilam = "gemini-alnilam";
    public const string Vi_CloudVoice01_Native = "zephyr";
    public const string Vi_CloudVoice02_Native = "achird";
    public const string Vi_CloudVoice03_Native = "leda";
    public const string Vi_CloudVoice04_Native = "algenib";
    public const string Vi_CloudVoice05_Native = "algieba";
    public const string Vi_CloudVoice06_Native = "alnilam";
    /// <summary>
    /// For voices 07 to 11, the id and the native name are the same text.
    /// </summary>
    public const string Vi_CloudVoice07_Id = "cloud-voice-07";
    public const string Vi_CloudVoice07_Name = "Cloud voice 07";
    public const string Vi_CloudVoice07_Native = "cloud-voice-07";
    public const string Vi_CloudVoice07_Description = "Cloud voice 07";
    public const string Vi_CloudVoice08_Id = "cloud-voice-08";
    public const string Vi_CloudVoice08_Name = "Cloud voice 08";
    public const string Vi_CloudVoice08_Native = "cloud-voice-08";
    public const string Vi_CloudVoice08_Description = "Cloud voice 08";
    public const string Vi_CloudVoice09_Id = "cloud-voice-09";
    public const string Vi_CloudVoice09_Name = "Cloud voice 09";
    public const string Vi_CloudVoice09_Native = "cloud-voice-09";
    public const string Vi_CloudVoice09_Description = "Cloud voice 09";
    public const string Vi_CloudVoice10_Id = "cloud-voice-10";
    public const string Vi_CloudVoice10_Name = "Cloud voice 10";
    public const string Vi_CloudVoice10_Native = "cloud-voice-10";
    public const string Vi_CloudVoice10_Description = "Cloud voice 10";
    public const string Vi_gemini_31_flash_tts_preview = "gemini-3.1-flash-tts-preview";
    public const string Vi_CloudVoice11_Name = "Cloud voice 11";
    public const string Vi_CloudVoice11_Native = "cloud-voice-11";
    public const string Vi_CloudVoice11_Description = "Cloud voice 11";
    public const string Vi_vieneu_preset_voice = "vieneu-preset-voice";

    // Turbo engine voices.
    public const string Vi_Kokoro_1 = "kokoro-1";
    public const string Vi_Kokoro_Lc_Bella = "kokoro-lc-bella";
    public const string Vi_Kokoro_8f8c64 = "kokoro-8f8c64";
    public const string Vi_Kokoro_Fb3a825 = "kokoro-fb3a825";
    public const string Vi_Kokoro_2fd8480 = "kokoro-2fd8480";
    /// <summary>
    /// This value has no "kokoro-" prefix, unlike the entries above.
    /// </summary>
    public const string Vi_kokoro_af_heart = "af_heart";
    public const string Vi_TurboVoice02 = "turbo-voice-02";
    public const string Vi_TurboVoice03 = "turbo-voice-03";
    public const string Vi_TurboVoice04 = "turbo-voice-04";
    public const string Vi_TurboVoice05 = "turbo-voice-05";
    public const string Vi_TurboVoice06 = "turbo-voice-06";
    public const string Vi_TurboVoice07 = "turbo-voice-07";
    public const string Vi_TurboVoice08 = "turbo-voice-08";
    public const string Vi_TurboVoice09 = "turbo-voice-09";
    public const string Vi_TurboVoice10 = "turbo-voice-10";
    public const string Vi_TurboVoice11 = "turbo-voice-11";
    public const string Vi_TurboVoice12 = "turbo-voice-12";
    public const string Vi_TurboVoice13 = "turbo-voice-13";
    public const string Vi_TurboVoice14 = "turbo-voice-14";
    public const string Vi_TurboVoice15 = "turbo-voice-15";
    public const string Vi_TurboVoice16 = "turbo-voice-16";
    public const string Vi_TurboVoice17 = "turbo-voice-17";
    public const string Vi_TurboVoice18 = "turbo-voice-18";
    public const string Vi_TurboVoice19 = "turbo-voice-19";
    public const string Vi_TurboVoice20 = "turbo-voice-20";
    public const string Vi_TurboVoice21 = "turbo-voice-21";
    public const string Vi_TurboVoice22 = "turbo-voice-22";
    public const string Vi_TurboVoice23 = "turbo-voice-23";
    public const string Vi_TurboVoice24 = "turbo-voice-24";
    public const string Vi_TurboVoice25 = "turbo-voice-25";

    // eSpeak / Piper voices.
    public const string Vi_Espeak_Tieng_Viet = "eSpeak Tiếng Việt";
    public const string Vi_Espeak_Nam = "eSpeak Nam";
    public const string Vi_Espeak_Nu_th = "eSpeak Nữ thì thầm";
    public const string Vi_Espeak_Nam_th = "eSpeak Nam thì thầm";
    public const string Vi_PiperVoice05_Id = "piper-voice-05";
    public const string Vi_PiperVoice05_Name = "Piper voice 05";
    public const string Vi_PiperVoice05_Native = "piper-voice-05";
}
