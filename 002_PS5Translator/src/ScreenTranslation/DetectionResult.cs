/*
 * Carries the outputs of two image detections as immutable value types. Each struct takes all of
 * its values in its constructor, keeps them in readonly fields and returns them unchanged through
 * read-only properties, with no checks or derived values. DetectionResult holds a flag, a
 * NormalizedQuad and four doubles. SpreadDetectionResult holds two flags, a NormalizedRect, two
 * doubles and an int.
 */
using PS5Translator.Core.Abstractions;

namespace ScreenTranslation
{
    /// <summary>
    /// As a readonly struct it cannot change after construction, and default(DetectionResult) reads
    /// as Detected false with every ratio and the luma at zero.
    /// </summary>
    public readonly struct DetectionResult
    {
        private readonly bool detected;
        private readonly NormalizedQuad screenQuad;
        private readonly double areaRatio;
        private readonly double aspectRatio;
        private readonly double fillRatio;
        private readonly double meanScreenLuma;

        /// <summary>
        /// Nothing is validated, so negative, out-of-range or NaN values are stored as given;
        /// callers must check Detected and the ranges themselves.
        /// </summary>
        public DetectionResult(
            bool                                            detected,
            NormalizedQuad                                  screenQuad,
            double                                          areaRatio,
            double                                          aspectRatio,
            double                                          fillRatio,
            double                                          meanScreenLuma)
        {
            this.detected       = detected;
            this.screenQuad     = screenQuad;
            this.areaRatio      = areaRatio;
            this.aspectRatio    = aspectRatio;
            this.fillRatio      = fillRatio;
            this.meanScreenLuma = meanScreenLuma;
        }

        public bool Detected => this.detected;
        public NormalizedQuad ScreenQuad => screenQuad;
        public double AreaRatio => areaRatio;
        public double AspectRatio => this.aspectRatio;
        public double FillRatio => this.fillRatio;
        public double MeanScreenLuma => this.meanScreenLuma;
    }

    /// <summary>
    /// Declared internal, so only code in the same assembly can create or read it, unlike the
    /// public DetectionResult.
    /// </summary>
    internal readonly struct SpreadDetectionResult
    {
        private readonly bool detected;
        private readonly bool looksLikeTwoPageSpread;
        private readonly NormalizedRect region;
        private readonly double paperCoverage;
        private readonly double meanLuma;
        private readonly int textBandRows;

        /// <summary>
        /// Both flags are stored independently: nothing ties LooksLikeTwoPageSpread to Detected, so
        /// one may be true while the other is false. A default instance has both false.
        /// </summary>
        public SpreadDetectionResult(
            bool                                            detected,
            bool                                            looksLikeTwoPageSpread,
            NormalizedRect                                  region,
            double                                          paperCoverage,
            double                                          meanLuma,
            int                                             textBandRows)
        {
            this.detected               = detected;
            this.looksLikeTwoPageSpread = looksLikeTwoPageSpread;
            this.region                 = region;
            this.paperCoverage          = paperCoverage;
            this.meanLuma               = meanLuma;
            this.textBandRows           = textBandRows;
        }

        public bool Detected => this.detected;
        public bool LooksLikeTwoPageSpread => this.looksLikeTwoPageSpread;
        public NormalizedRect Region => region;
        public double PaperCoverage => paperCoverage;
        public double MeanLuma => meanLuma;
        public int TextBandRows => textBandRows;
    }
}
