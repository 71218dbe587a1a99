/*
 * Defines the JSON shape of an overlay style message, with each property bound to a camel-case key
 * and later fields falling back to defaults when absent. The Create factory fixes the type tag to
 * "subtitle.overlay.style" and runs the history steps, cover style, width percent and speaker
 * colour through clamping helpers, while other fields pass through unchanged. Only Create applies
 * these limits, so a record built with the constructor or deserialized from the wire keeps
 * whatever values it was given. Create and the primary constructor repeat the same default values,
 * so a change to one set should be mirrored in the other.
 */
using System.Text.Json.Serialization;

namespace PS5Translator.Core.LanServer;

/// <summary>
/// Wire format for the `subtitle.overlay.style` WebSocket message.
///
/// `CoverStyle` and `MaxWidthPercent` are optional on the wire so older clients
/// that don't yet emit them still deserialize cleanly.
/// </summary>
public sealed record SubtitleOverlayStyleDto(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("displayMode")] int DisplayMode,
    [property: JsonPropertyName("visualStyle")] int VisualStyle,
    [property: JsonPropertyName("speakerLayout")] int SpeakerLayout,
    [property: JsonPropertyName("fontSize")] double FontSize,
    [property: JsonPropertyName("bgOpacity")] double BgOpacity,
    [property: JsonPropertyName("showEnglish")] bool ShowEnglish,
    [property: JsonPropertyName("anchorX")] double AnchorX,
    [property: JsonPropertyName("anchorY")] double AnchorY,
    [property: JsonPropertyName("roiX")] double RoiX,
    [property: JsonPropertyName("roiY")] double RoiY,
    [property: JsonPropertyName("roiW")] double RoiW,
    [property: JsonPropertyName("roiH")] double RoiH,
    [property: JsonPropertyName("scrollLines")] int ScrollLines = 2,
    [property: JsonPropertyName("historyScaleStep")] int HistoryScaleStep = 10,
    [property: JsonPropertyName("historyFadeStep")] int HistoryFadeStep = 20,
    [property: JsonPropertyName("coverStyle")] int CoverStyle = 0,
    [property: JsonPropertyName("maxWidthPercent")] int MaxWidthPercent = 60,
    [property: JsonPropertyName("speakerColor")] string SpeakerColor = "name",
    [property: JsonPropertyName("hideSubtitles")] bool HideSubtitles = false)
{
    /// <summary>
    /// Factory for the wire-level DTO. Clamps the history steps, `CoverStyle` and
    /// `MaxWidthPercent` fields into their valid bands so callers passing junk
    /// values still get a sane DTO rendered on the overlay.
    /// </summary>
    public static SubtitleOverlayStyleDto Create(
        int displayMode,
        int visualStyle,
        int speakerLayout,
        double fontSize,
        double bgOpacity,
        bool showEnglish,
        double anchorX,
        double anchorY,
        double roiX,
        double roiY,
        double roiW,
        double roiH,
        int scrollLines = 2,
        int historyScaleStep = 10,
        int historyFadeStep = 20,
        int coverStyle = 0,
        int maxWidthPercent = 60,
        string speakerColor = "name",
        bool hideSubtitles = false)
        => new(
            Type: "subtitle.overlay.style",
            DisplayMode: displayMode,
            VisualStyle: visualStyle,
            SpeakerLayout: speakerLayout,
            FontSize: fontSize,
            BgOpacity: bgOpacity,
            ShowEnglish: showEnglish,
            AnchorX: anchorX,
            AnchorY: anchorY,
            RoiX: roiX,
            RoiY: roiY,
            RoiW: roiW,
            RoiH: roiH,
            ScrollLines: scrollLines,
            HistoryScaleStep: global::DictionaryCatalog.SubtitleScaling.ClampFontStepPercent(historyScaleStep),
            HistoryFadeStep: global::DictionaryCatalog.SubtitleScaling.ClampLineStepPercent(historyFadeStep),
            CoverStyle: Math.Clamp(coverStyle, 0, 1),
            MaxWidthPercent: global::App.SubtitleLayout.ClampFontSize(maxWidthPercent),
            SpeakerColor: NormalizeSpeakerColorMode(speakerColor),
            HideSubtitles: hideSubtitles);

    /// <summary>
    /// Folds any mode string into one of two values by comparing it against "player" without regard
    /// to case: "PLAYER" returns "player", while "Player1", an empty string or null (static
    /// string.Equals reports false for null) all return "name". Create calls this, so its output
    /// never carries any other speaker colour value.
    /// </summary>
    public static string NormalizeSpeakerColorMode(string mode)
        => string.Equals(mode, "player", StringComparison.OrdinalIgnoreCase) ? "player" : "name";
}
