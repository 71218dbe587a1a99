/*
 * Fits a per-game TV subtitle layout to observed subtitle boxes. AutoAlignFromSample turns a
 * normalized box into a bottom offset in 1080-line pixels and a font scale, seeds the profile from
 * the first accepted sample and blends later ones into it. ApplyManualOverride pins the values and
 * blocks further auto-alignment until ResetToDefaults clears the flag and the sample count.
 */
using System;
using PS5Translator.Core.LanServer;

namespace DictionaryCatalog;

public static class TvLayoutAligner
{
    public static bool AutoAlignFromSample(
        PerGameTvLayoutProfile profile,
        SubtitleNormBoxDto box,
        out bool geometryChanged)
    {
        geometryChanged = false;

        // Rejects boxes that are too narrow or short, too tall, or in the upper half of the frame,
        // leaving the profile untouched.
        if (box.W <= 0.02 || box.LineH < 0.012)
            return false;

        if (box.LineH > 0.10)
            return false;

        if (box.Y < 0.5)
            return false;

        if (profile.IsManualOverride)
            return false;

        // Distance from the box bottom to the frame bottom: Y=0.85, H=0.08 gives 0.07*1080=75.6,
        // rounded to 76.
        int targetSubY = (int)Math.Round((1.0 - (box.Y + box.H)) * 1080.0);
        targetSubY = (int)Math.Clamp(targetSubY, 24, 340);

        // A 46-pixel line counts as scale 1.0: LineH 0.05 gives 54/46=1.17.
        double targetScale = Math.Round(box.LineH * 1080.0 / 46.0, 2);
        targetScale = Math.Clamp(targetScale, 0.5, 2.0);

        if (profile.AutoAlignSamples == 0)
        {
            profile.SubY = targetSubY;
            profile.FontScale = targetScale;
            profile.AutoAlignSamples = 1;
            geometryChanged = true;
            return true;
        }

        // Alignment stops after eight accepted samples: one seed plus seven blends.
        if (profile.AutoAlignSamples >= 8)
            return false;

        int prevSubY = profile.SubY;
        double prevScale = profile.FontScale;

        // Keeps 70% of the old value: previous 70 and target 76 give 71.8, rounded to 72.
        int blendedSubY = (int)Math.Clamp(
            Math.Round(0.7 * prevSubY + 0.3 * targetSubY), 24, 340);
        double blendedScale = Math.Clamp(
            Math.Round(0.7 * prevScale + 0.3 * targetScale, 2),
            0.5, 2.0);

        profile.SubY = blendedSubY;
        profile.FontScale = blendedScale;
        profile.AutoAlignSamples++;

        // The profile is updated regardless, but the change is reported only past 3 pixels or 0.02
        // scale.
        geometryChanged =
            Math.Abs(blendedSubY - prevSubY) >= 3 ||
            Math.Abs(blendedScale - prevScale) >= 0.02;
        return true;
    }

    public static void ApplyManualOverride(PerGameTvLayoutProfile profile, int? subY, double? fontScale)
    {
        // Manual offsets allow a wider range than auto-alignment's 24 to 340.
        if (subY is { } sy)
            profile.SubY = Math.Clamp(sy, 10, 450);
        if (fontScale is { } fs)
            profile.FontScale = Math.Clamp(Math.Round(fs, 2), 0.5, 2.0);
        profile.IsManualOverride = true;
    }

    public static void ResetToDefaults(PerGameTvLayoutProfile profile)
    {
        profile.SubY = 70;
        profile.FontScale = 0.74;
        profile.IsManualOverride = false;
        profile.AutoAlignSamples = 0;
    }
}
