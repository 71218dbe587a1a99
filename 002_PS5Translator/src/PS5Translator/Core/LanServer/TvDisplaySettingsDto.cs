namespace PS5Translator.Core.LanServer;

using System.Text.Json.Serialization;

/// <summary>
/// 電視畫面字幕樣式 DTO。
/// </summary>
public sealed record TvDisplaySettingsDto(
    [property: JsonPropertyName("subMode")] string SubMode = "band",
    [property: JsonPropertyName("subBg")] string SubBg = "dim",
    [property: JsonPropertyName("subWidth")] int SubWidth = 0,
    [property: JsonPropertyName("showPrev")] bool ShowPrev = false,
    [property: JsonPropertyName("showSource")] bool ShowSource = false,
    [property: JsonPropertyName("holdPrev")] bool HoldPrev = true,
    [property: JsonPropertyName("speakerColor")] string SpeakerColor = "name",
    [property: JsonPropertyName("keepLast")] int KeepLast = 12,
    [property: JsonPropertyName("voiceVolume")] int VoiceVolume = 100,
    [property: JsonPropertyName("subY")] int SubY = 70,
    [property: JsonPropertyName("fontScale")] double FontScale = 0.74,
    [property: JsonPropertyName("scrollLines")] int ScrollLines = 2,
    [property: JsonPropertyName("visualStyle")] int VisualStyle = 0,
    [property: JsonPropertyName("bgOpacity")] double BgOpacity = 0.650,
    [property: JsonPropertyName("speakerLayout")] int SpeakerLayout = 1,
    [property: JsonPropertyName("historyScaleStep")] int HistoryScaleStep = 10,
    [property: JsonPropertyName("historyFadeStep")] int HistoryFadeStep = 20,
    [property: JsonPropertyName("hideSubtitles")] bool HideSubtitles = false);
