/*
 * Holds one game's subtitle layout and an optional OCR region in normalized screen units.
 * SetCustomRoi clamps and rounds a rectangle into the four nullable Roi fields. HasCustomRoi
 * treats them as set only when all four have values and the size exceeds 0.02. GetEffectiveRoi
 * then clamps them again or falls back to DefaultRoi.
 */
namespace PS5Translator.Core.LanServer;

using System.Text.Json.Serialization;

/// <summary>
/// 每個遊戲的字幕版面設定（位置 / 字級 / 字幕區）。
/// </summary>
public sealed class PerGameTvLayoutProfile
{
    /// <summary>預設 ROI：畫面底部字幕區。</summary>
    public static readonly PS5Translator.Core.Abstractions.NormalizedRect DefaultRoi =
        new(0.08, 0.70, 0.84, 0.26);

    public string GameId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int SubY { get; set; } = 70;
    public double FontScale { get; set; } = 0.74;
    public bool IsManualOverride { get; set; }
    /// <summary>已套用幾次自動對齊。</summary>
    public int AutoAlignSamples { get; set; }

    /// <summary>OCR 字幕區；若為 null 或小於最小尺寸即為 <see cref="DefaultRoi"/>。</summary>
    public double? RoiX { get; set; }
    public double? RoiY { get; set; }
    public double? RoiW { get; set; }
    public double? RoiH { get; set; }

    /// <summary>
    /// Derived from the Roi fields, so it is kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool HasCustomRoi
    {
        get
        {
            if (RoiX is not { } _) return false;
            if (RoiY is not { } _) return false;
            if (RoiW is not { } _) return false;
            if (RoiH is not { } _) return false;
            // A width or height of 0.02 or less counts as no custom region.
            return RoiW.Value > 0.02 && RoiH.Value > 0.02;
        }
    }

    public PS5Translator.Core.Abstractions.NormalizedRect GetEffectiveRoi()
    {
        if (!HasCustomRoi) return DefaultRoi;
        // The public setters can bypass SetCustomRoi, so the values are clamped again here.
        // Capping x at 0.96 keeps 1.0 - x at 0.04 or more, so the width clamp's maximum never
        // falls below its 0.02 minimum.
        double x = Math.Clamp(RoiX!.Value, 0.0, 0.96);
        double y = Math.Clamp(RoiY!.Value, 0.0, 0.96);
        // Keeps the rectangle inside the frame. For example, x = 0.9 and width 0.3 gives a width
        // of 0.1.
        double w = Math.Clamp(RoiW!.Value, 0.02, 1.0 - x);
        double h = Math.Clamp(RoiH!.Value, 0.02, 1.0 - y);
        return new(x, y, w, h);
    }

    public void SetCustomRoi(PS5Translator.Core.Abstractions.NormalizedRect roi)
    {
        double x = Math.Clamp(roi.X, 0.0, 0.96);
        double y = Math.Clamp(roi.Y, 0.0, 0.96);
        double w = Math.Clamp(roi.Width, 0.02, 1.0 - x);
        double h = Math.Clamp(roi.Height, 0.02, 1.0 - y);
        // Four decimals, for example 0.123456 becomes 0.1235.
        RoiX = Math.Round(x, 4);
        RoiY = Math.Round(y, 4);
        RoiW = Math.Round(w, 4);
        RoiH = Math.Round(h, 4);
    }

    public void ResetRoiToDefault()
    {
        // Clearing the fields makes HasCustomRoi false, so DefaultRoi is used.
        RoiX = null;
        RoiY = null;
        RoiW = null;
        RoiH = null;
    }
}
