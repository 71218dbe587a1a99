using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Text;

namespace PS5Translator.Windows.Views;

/// <summary>
/// What the desktop subtitle overlay draws and where. SubtitleOverlayController builds it from the
/// overlay page; the window starts from its own default. The fields from EnableSpeakerColors on
/// have defaults so a config can be written with the named values only.
/// </summary>
public sealed record SubtitleOverlayConfig(
    OverlayDisplayMode DisplayMode,
    OverlayVisualStyle VisualStyle,
    NormalizedRect Roi,
    double FontSize,
    double BackgroundOpacity,
    bool ShowOriginalEnglish,
    double AnchorX,
    double AnchorY,
    SpeakerDisplayLayout SpeakerLayout,
    bool AutoAlignBottom,
    int BottomMarginPx,
    SubtitleScrollMode ScrollMode,
    bool EnableSpeakerColors = true,
    int HistoryScaleStepPercent = 10,
    int HistoryFadeStepPercent = 20,
    SourceCoverStyle CoverStyle = SourceCoverStyle.None,
    int MaxWidthPercent = 60,
    SpeakerColorMode SpeakerColorMode = SpeakerColorMode.ByRole,
    bool HistoryShowVi = true);
