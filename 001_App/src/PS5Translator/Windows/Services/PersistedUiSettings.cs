using System.Collections.Generic;

namespace PS5Translator.Windows.Services;

/// <summary>
/// Plain mutable holder with no checks. Every setter accepts any value, so ranges named in the
/// summaries, such as 0–100 opacity or a 0–1 anchor, hold only if the code writing these values
/// keeps them. Initializers are the values a newly constructed instance starts with.
/// </summary>
public sealed class PersistedUiSettings
{
    public int SourceMode { get; set; }
    public bool AutoBorderless { get; set; }
    public int VisualStyle { get; set; }
    public int DisplayMode { get; set; }
    public int CoverStyle { get; set; }
    /// <summary>
    /// Nullable so that "never set" stays distinct from every chosen value, including 0. Readers
    /// need their own fallback for null.
    /// </summary>
    public double? CoverIntensity { get; set; }
    public int SpeakerLayout { get; set; }
    public int SpeakerColorIndex { get; set; } = 1;
    public double FontSize { get; set; } = 26;
    public int OverlayMaxWidthPercent { get; set; } = 60;
    /// <summary>Renderer-only back-plate opacity (0–100). Does NOT drive the
    /// TV system overlay — that's TvBgOpacity / SetTvSubBackground.</summary>
    public double BgOpacity { get; set; } = 65;
    public bool ShowEnglish { get; set; }
    public bool RollingSub { get; set; }
    /// <summary>0 = Truncate, 1 = Scroll.</summary>
    public int SubtitleScrollMode { get; set; } = 1;
    /// <summary>Promoted-history size step in percent of current font area.</summary>
    public int HistoryScaleStepPercent { get; set; } = 10;
    /// <summary>History opacity step per promotion.</summary>
    public int HistoryFadeStepPercent { get; set; } = 20;
    /// <summary>Subtitle block 1D position along its layout axis. 0 = start, 1 = end.
    /// Horizontal layouts use it as horizontal position; vertical layouts as vertical.</summary>
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.84;
    public bool OverlayAutoAlignBottomV2 { get; set; }
    /// <summary>Distance from the bottom edge when the overlay snaps to the bottom bar.</summary>
    public int OverlayBottomMarginPx { get; set; } = 12;
    /// <summary>
    /// With the defaults, RoiX + RoiW = 0.88 and RoiY + RoiH = 0.95. The starting box therefore
    /// leaves a 0.12 margin on both the left and the right and stays below 1 on both axes. Changing
    /// one default without its partner shifts the box or pushes its far edge past 1.
    /// </summary>
    public double RoiX { get; set; } = 0.12;
    public double RoiY { get; set; } = 0.76;
    public double RoiW { get; set; } = 0.76;
    public double RoiH { get; set; } = 0.19;
    public int CaptureDisplayX { get; set; }
    public int CaptureDisplayY { get; set; }
    public int CaptureDisplayW { get; set; }
    public int CaptureDisplayH { get; set; }
    public bool TtsEnabled { get; set; }
    public bool VoiceOnlyHideSubtitles { get; set; }
    public bool LiveAudioSpeak { get; set; } = true;
    public int TtsEngine { get; set; }
    /// <summary>
    /// Free text, like TtsAudioOutputMode. No check here limits it to known tiers.
    /// </summary>
    public string VieNeuQualityTier { get; set; } = "Standard";
    public int TtsGeminiVoiceIndex { get; set; }
    public double TtsSpeechRate { get; set; } = 1.2;
    public double TtsVolume { get; set; } = 110;
    public int TtsQueueCatchUpPercent { get; set; } = 10;
    public bool TtsAutoSpeedLongLines { get; set; } = true;
    public bool TtsSpeakSpeaker { get; set; }
    public bool TtsInterruptOnNewLine { get; set; }
    public bool TtsRouteAudioToTv { get; set; }
    /// <summary>"Default" (fast single-shot synth), "QualityFirst" (waits for extended-context Gemini call), or "Balanced" (hybrid racing with time budget).</summary>
    public string TtsAudioOutputMode { get; set; } = "Balanced";
    /// <summary>
    /// Null means no overlap mode has been stored, which is distinct from mode 0.
    /// </summary>
    public int? TtsOverlapMode { get; set; }
    public bool TtsMultiVoice { get; set; } = true;
    /// <summary>
    /// May be null as well as empty, so readers must treat both as no entries.
    /// </summary>
    public List<string>? DisabledTtsVoiceIds { get; set; }

    public bool PronounEnabled { get; set; } = true;
    public bool PronounRewriteEnabled { get; set; } = true;
    public bool ProfanitySoftenEnabled { get; set; } = true;
    public bool PronounAiLearnEnabled { get; set; } = true;
    /// <summary>
    /// Free text. "Off" is only the starting value, not a checked option list.
    /// </summary>
    public string PronounSidecarProvider { get; set; } = "Off";

    public string? SelectedDictionaryPath { get; set; }
    public string? ManualGameSlug { get; set; }
    public string? ManualGameTitle { get; set; }
    /// <summary>
    /// Null until a list is assigned. Null and an empty list both mean no recent games.
    /// </summary>
    public List<string>? RecentGameSlugs { get; set; }
    public bool AutoSelectStylePresetByGame { get; set; } = true;

    /// <summary>
    /// When true, the app watches PS5 Remote Play presence (Retail<->Remote Play) and
    /// switches OCR / hardware-capture mode automatically (H.1).
    /// </summary>
    public bool PsnPresenceAutoSwitch { get; set; } = true;

    /// <summary>
    /// True once the user has clicked Skip on the "Retail vs Remote Play detected" prompt.
    /// This flag permanently silences the prompt — no more popups, ever.
    /// </summary>
    public bool PsnPresencePromptDismissedForever { get; set; }

    public bool ShareCommunitySourceLines { get; set; } = true;
    public bool LanServerEnabled { get; set; } = true;
    public int LanPort { get; set; } = global::App.SeedBundleBuilder.DefaultPort;
    /// <summary>
    /// Optional admin PIN the phone-Remote must enter to log in. Empty (the
    /// default) = no PIN.
    /// </summary>
    public string LanPin { get; set; } = string.Empty;
    public bool HideDesktopOverlay { get; set; }

    public int OcrLayoutMode { get; set; }
    public bool OcrBruteForce { get; set; }
    public int OcrBruteForceSteps { get; set; } = 1;
    public int OcrMinContrast { get; set; } = 45;
    public int OcrDedupPercent { get; set; } = 80;
    public bool OcrSmartCooldown { get; set; } = true;
    public bool OcrIgnoreSfx { get; set; } = true;
    public bool OcrSkipTrivial { get; set; }
    public bool OcrIgnoreOutliers { get; set; } = true;
    public bool OcrIgnoreSkew { get; set; } = true;
    public bool OcrIgnoreMenu { get; set; } = true;

    public int TvSubModeIndex { get; set; }
    public int TvSubBgIndex { get; set; }
    /// <summary>
    /// Null keeps "not chosen" apart from index 0. The TV indexes around it are not nullable and
    /// start at their initializer.
    /// </summary>
    public int? TvVisualStyleIndex { get; set; }
    /// <summary>TV system overlay back-plate opacity (0–100). Default is 65.
    /// Mirrors the desktop-side overlay value but is stored independently
    /// because the two write targets (native SubtitleOverlayWindow vs the
    /// TV companion's /save/* endpoints) are committed at different points.</summary>
    public double TvBgOpacity { get; set; } = 65;
    public int TvSpeakerLayoutIndex { get; set; } = 1;
    public int TvSubWidthIndex { get; set; }
    public bool TvShowPrev { get; set; }
    /// <summary>0 = Truncate, 1 = Scroll. Default 1 matches the existing TV field default in v1.3.x.</summary>
    public int TvScrollModeIndex { get; set; } = 1;
    /// <summary>Promoted-history size step in percent of current font area (TV mirror).</summary>
    public int TvHistoryScaleStepPercent { get; set; } = 10;
    /// <summary>History opacity step per promotion (TV mirror).</summary>
    public int TvHistoryFadeStepPercent { get; set; } = 20;
    public bool TvHoldPrev { get; set; } = true;
    public bool TvShowSource { get; set; }
    public int TvSpeakerColorIndex { get; set; } = 1;
    public int TvKeepLastIndex { get; set; } = 1;
    public int TvVoiceVolume { get; set; } = 100;
    public string LastTvIp { get; set; } = string.Empty;
    /// <summary>PS5 version the user already dismissed the Tv reinstall popup for (forever).</summary>
    public string? TvReinstallNoticeAckVersion { get; set; }

    /// <summary>
    /// Per-game TV layouts keyed by detected game code (e.g. "CUSA03175" / PPSA code).
    /// Mirrors the logic the TV commit to /dev/shm/ps5tr_companion_dir/layouts/<code>.json
    /// so any layout change can be applied instantly when the detected game switches.
    /// </summary>
    public Dictionary<string, PS5Translator.Core.LanServer.PerGameTvLayoutProfile>? PerGameTvLayouts { get; set; }

    /// <summary>When true, the app checks for a newer release and shows a popup if one exists.</summary>
    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>Last version the user was already told about, so the popup does not repeat for every launch.</summary>
    public string? LastNotifiedAppVersion { get; set; }

    /// <summary>Legacy: true = light, false = dark. Kept only to migrate settings written before the theme rework.</summary>
    public bool IsLightTheme { get; set; }

    /// <summary>Active visual theme: "Dark", "Sunset", or "Light". Null for settings written before the theme rework.</summary>
    public string? VisualTheme { get; set; }

    /// <summary>True once the guided first-run wizard has been finished.</summary>
    public bool HasCompletedOnboardingSetup { get; set; }

    /// <summary>True once the interactive app tour has been finished or skipped.</summary>
    public bool HasCompletedAppTour { get; set; }

    /// <summary>Legacy FAQ startup popup preference.</summary>
    public bool HideStartupFaqPopup { get; set; }

    /// <summary>Event announcements the user closed with "Don't show this again".</summary>
    public List<string>? DismissedShowcaseCampaignIds { get; set; }

    public string? HotkeySelectRoi { get; set; }
    public string? HotkeyMenuTranslate { get; set; }
    public string? HotkeyQuickTranslate { get; set; }

    public double Ps5PlayerVolume { get; set; } = 1.0;
    public bool Ps5PlayerMuted { get; set; }
    public int Ps5StreamHeight { get; set; } = 1080;
    public int Ps5StreamFps { get; set; } = 60;
    public int Ps5StreamBitrateKbps { get; set; }
    public int Ps5StreamCodec { get; set; } = 1;
    public int Ps5AudioBufferMs { get; set; } = 180;
    public bool Ps5StreamAutoDowngrade { get; set; }
    public bool Ps5StreamFecIdr { get; set; }
    public bool Ps5StreamFecIdrMigratedV2 { get; set; }
    public int Ps5StreamSharpness { get; set; } = 1;

    /// <summary>Desktop Capture-card tab runtime defaults.</summary>
    public int CaptureCardHeight { get; set; }
    public int CaptureCardFps { get; set; } = 60;
    public int CaptureCardFormatMode { get; set; }
    public int CaptureCardSharpness { get; set; } = 1;
    public string CaptureCardAudioDeviceId { get; set; } = string.Empty;
    public int CaptureCardAudioBufferMs { get; set; } = 180;
}
