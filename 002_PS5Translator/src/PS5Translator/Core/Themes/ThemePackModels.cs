/*
 * Init-only data models that describe a theme pack: a summary carries listing metadata, preview
 * swatch colors and per-tier badge colors, and a loaded pack adds the summary, the raw manifest
 * text, layer settings, vignettes, a watermark, particle settings and asset bytes. Every property
 * is set only through object initializers, and most fall back to built-in defaults such as hex
 * color strings or pixel sizes. Consumers that hold asset names look up bytes through
 * TryGetAssetBytes rather than indexing Assets directly.
 */
using System;
using System.Collections.Generic;

namespace PS5Translator.Core.Themes;

/// <summary>
/// Tier badge colors.
/// </summary>
public sealed class ThemeTierBadgeSpec
{
    /// <summary>
    /// Both colors default to hex strings, so a badge left unset in a pack still renders with these
    /// values.
    /// </summary>
    public string BgHex { get; init; } = "#0F1626";
    public string FgHex { get; init; } = "#8CA6C0";
}

/// <summary>
/// Topbar vignette (cosmetic): slot name, asset filename, height px, opacity 0..1.
/// </summary>
public sealed class ThemeVignetteSpec
{
    public string Slot { get; init; } = string.Empty;
    public string Asset { get; init; } = string.Empty;
    /// <summary>
    /// Height and Opacity keep these defaults when a vignette omits them; nothing here clamps
    /// Opacity to the documented 0..1 range.
    /// </summary>
    public double Height { get; init; } = 50;
    public double Opacity { get; init; } = 0.92;
}

/// <summary>
/// Theme watermark logo spec.
/// Width px, distance from bottom-right corner (px), opacity, optional glow color/opacity
/// and breath animation toggle.
/// </summary>
public sealed class ThemeWatermarkSpec
{
    public string Asset { get; init; } = string.Empty;
    /// <summary>
    /// Width, Right and Bottom are pixel values, and Opacity and GlowOpacity are fractions; no
    /// range is enforced in this class.
    /// </summary>
    public double Width { get; init; } = 104;
    public double Right { get; init; } = 22;
    public double Bottom { get; init; } = 42;
    public double Opacity { get; init; } = 0.88;
    public string GlowColor { get; init; } = "#1FB6E8";
    public double GlowOpacity { get; init; } = 0.45;
    public bool Breathe { get; init; } = true;
}

/// <summary>
/// Preview spec of a theme pack.
/// </summary>
public sealed class ThemePreviewSpec
{
    /// <summary>
    /// Each color property defaults to a fixed hex string, so a pack only needs to override the
    /// swatches it changes.
    /// </summary>
    public double BorderRadius { get; init; } = 6;
    public string BorderColor { get; init; } = "#7C4DFF";
    public string CanvasBg { get; init; } = "#0A0416";
    public string SidebarBg { get; init; } = "#080614";
    public string SidebarBorder { get; init; } = "#25134A";
    public string DotColor { get; init; } = "#7C4DFF";
    public string BrandBar { get; init; } = "#1FB6E8";
    public string NavActiveBg { get; init; } = "#2F1469";
    public string NavActiveBorder { get; init; } = "#7C4DFF";
    public string NavActiveBar { get; init; } = "#1FB6E8";
    public string NavIdle1 { get; init; } = "#3F2685";
    public string NavIdle2 { get; init; } = "#4F2FA0";
    public string StatusDot { get; init; } = "#1FB6E8";
    public string StatusBar { get; init; } = "#1FB6E8";
    public string CtaStart { get; init; } = "#8B3FB0";
    public string CtaEnd { get; init; } = "#C13F95";
    public string CtaBar { get; init; } = "#1FB6E8";
    public string SecBtnBg { get; init; } = "#170A30";
    public string SecBtn1Border { get; init; } = "#25134A";
    public string SecBtn2Border { get; init; } = "#25134A";
    public string CardBg { get; init; } = "#0F0A20";
    public string CardBorder { get; init; } = "#25134A";
    public string InputBg { get; init; } = "#170A30";
    public string InputBorder { get; init; } = "#7C4DFF";
    public string ToggleBg { get; init; } = "#170A30";
    public string PillStart { get; init; } = "#8B3FB0";
    public string PillEnd { get; init; } = "#C13F95";
    public string SubRowBg { get; init; } = "#120C2A";
    public string SubRowBorder { get; init; } = "#25134A";
    public string SubAccent { get; init; } = "#1FB6E8";
    public string SubText { get; init; } = "#8AAAC4";
    public string ActiveBadgeStart { get; init; } = "#3B1A73";
    public string ActiveBadgeEnd { get; init; } = "#8B3FB0";
    public string ActiveBadgeFg { get; init; } = "#1FB6E8";
}

/// <summary>
/// Public metadata about a theme pack.
/// </summary>
public sealed class ThemePackSummary
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string ShortName { get; init; } = string.Empty;
    public string ActivateMessage { get; init; } = string.Empty;
    public string Tag { get; init; } = string.Empty;
    public string TagStart { get; init; } = "#5A2C9A";
    public string TagEnd { get; init; } = "#7C4DFF";
    public string Description { get; init; } = string.Empty;
    public bool IsLightSurface { get; init; }
    /// <summary>
    /// A summary that sets no SortOrder gets 100.
    /// </summary>
    public int SortOrder { get; init; } = 100;
    public bool IsExternal { get; init; }
    public bool HasPreviewImage { get; init; }
    public string? ExternalFilePath { get; init; }
    /// <summary>
    /// Each summary gets its own new ThemePreviewSpec and badge specs, so summaries never share one
    /// default instance.
    /// </summary>
    public ThemePreviewSpec Preview { get; init; } = new();

    /// <summary>Per-tier badge colors.</summary>
    public ThemeTierBadgeSpec SystemBadge { get; init; } = new();
    public ThemeTierBadgeSpec DictBadge { get; init; } = new();
    public ThemeTierBadgeSpec TmBadge { get; init; } = new();
    public ThemeTierBadgeSpec AiBadge { get; init; } = new();
}

/// <summary>
/// A fully loaded theme pack: the summary plus the rendering layers and the asset payloads the
/// manifest refers to.
/// </summary>
public sealed class LoadedThemePack
{
    public ThemePackSummary Summary { get; init; } = new();
    /// <summary>
    /// Defaults to an empty JSON object rather than null, so code that parses it gets a valid
    /// document.
    /// </summary>
    public string RawManifestJson { get; init; } = "{}";

    /// <summary>Backdrop layer.</summary>
    public string? BackdropAsset { get; init; }
    public bool BackdropKenBurns { get; init; }
    public string BackdropObjectPosition { get; init; } = "center center";
    /// <summary>Sidebar layer.</summary>
    public string? SidebarAsset { get; init; }
    public bool SidebarDrift { get; init; }
    public string SidebarObjectPosition { get; init; } = "left center";
    public string? TopbarAsset { get; init; }
    public ThemeWatermarkSpec? Watermark { get; init; }
    public string? ParticlePreset { get; init; }
    /// <summary>
    /// Defaults to an empty array instead of null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> ParticleColors { get; init; } = Array.Empty<string>();
    /// <summary>Topbar vignettes keyed by slot name.</summary>
    public IReadOnlyDictionary<string, ThemeVignetteSpec> Vignettes { get; init; }
        = new Dictionary<string, ThemeVignetteSpec>();
    /// <summary>
    /// The default dictionary matches keys case-insensitively, but a dictionary supplied through
    /// init keeps whatever comparer it was built with.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Assets { get; init; } =
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    public byte[]? PreviewImageBytes { get; init; }

    public byte[]? TryGetAssetBytes(string assetName)
    {
        // A null, empty or whitespace-only name returns null without touching the dictionary.
        if (string.IsNullOrWhiteSpace(assetName)) return null;
        // Trimming and then taking the file name drops any directory part, so " img/bg.png "
        // becomes "bg.png" before the lookup.
        var key = System.IO.Path.GetFileName(assetName.Trim());
        // A name with no matching key yields null rather than throwing.
        return Assets.TryGetValue(key, out var bytes) ? bytes : null;
    }
}
