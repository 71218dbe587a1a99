using System;
using PS5Translator.Core.Modules.Tts;

namespace App.Composition
{
    /// <summary>
    /// Feature switch of the Turbo voice tier. The Turbo runtime is a native 64-bit library, so the
    /// tier is offered only in a 64-bit process unless a caller sets the switch.
    /// </summary>
    public static class TurboFeature
    {
        public static bool IsEnabled { get; set; } = Environment.Is64BitProcess;
    }

    /// <summary>
    /// The tiers of the offline (VieNeu) voices the speaker accepts.
    /// </summary>
    public static class TurboVieNeuVoiceCatalog
    {
        /// <summary>
        /// High (Turbo) stays High only while the Turbo feature is on. Standard, and any value the
        /// enum does not define, become Standard.
        /// </summary>
        public static VieNeuQualityTier Normalize(VieNeuQualityTier tier)
        {
            return tier == VieNeuQualityTier.High && TurboFeature.IsEnabled
                ? VieNeuQualityTier.High
                : VieNeuQualityTier.Standard;
        }
    }
}
