namespace App.Media;

/// <summary>
/// Resource keys of the theme brushes that core status models hand to the window.
/// </summary>
public static class UiBrushTokens
{
    /// <summary>Muted accent for a status with nothing to report (defined in both themes).</summary>
    public const string AccentMuted = "MutedTextBrush";
}
