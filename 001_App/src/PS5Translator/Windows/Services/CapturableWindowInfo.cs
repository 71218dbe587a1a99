using PS5Translator.Core.Abstractions;
using System;
using System.Linq;

namespace PS5Translator.Windows.Services;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record CapturableWindowInfo(
    IntPtr Handle,
    string Title,
    string ProcessName = "",
    int GamePriority = 0, // 0=non-game, higher=more likely a game
    string CategoryTag = "", // Category tag (e.g., "Video", "Game")
    Core.Abstractions.PixelRect MonitorBounds = default, // For taskbar/desktop: the monitor it lives on
    int MonitorIndex = 0, // OS monitor index for this window (0-based)
    bool IsMinimized = false, // Minimized at enumeration time
    string RawTitle = "",   // OS raw title before cleaning
    int PixelWidth = 0,     // Physical pixel width
    int PixelHeight = 0     // Physical pixel height
)
{
    public bool IsGameRelated => GamePriority > 0;
    public bool HasCategoryTag => !string.IsNullOrEmpty(CategoryTag);
    /// <summary>
    /// A zero handle stands for the whole desktop rather than a window.
    /// </summary>
    public bool IsDesktop => Handle == IntPtr.Zero;
    /// <summary>
    /// Long multiply so big sizes can't overflow int; negative sizes count as 0, e.g. -5 x 1080
    /// gives 0.
    /// </summary>
    public long PixelArea => (long)Math.Max(0, PixelWidth) * Math.Max(0, PixelHeight);

    /// <summary>
    /// Shows Title, not RawTitle, when displayed as text.
    /// </summary>
    public override string ToString() => Title;
}
