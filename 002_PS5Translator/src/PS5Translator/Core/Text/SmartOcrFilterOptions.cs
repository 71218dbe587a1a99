/*
 * Holds mutable OCR filter settings as plain properties over private fields. Each setter stores
 * its value unchanged, with no range check or change notification, so callers must supply sensible
 * values themselves. Fields without an initializer start at language defaults (false, zero, or the
 * enum's zero value), while the rest carry explicit starting values.
 */
namespace PS5Translator.Core.Text;

/// <summary>
/// Options for smart OCR filtering.
/// </summary>
public sealed class SmartOcrFilterOptions
{
    /// <summary>
    /// Its backing field has no initializer, so a new instance holds the enum's zero-valued member
    /// until assigned.
    /// </summary>
    public SubtitleLayoutMode LayoutMode
    {
        get
        {
            return this.layoutMode;
        }
        set
        {
            this.layoutMode = value;
        }
    }

    /// <summary>
    /// Starts as SubtitlePacingMode.Adaptive.
    /// </summary>
    public SubtitlePacingMode PacingMode
    {
        get
        {
            return pacingMode;
        }
        set
        {
            pacingMode = value;
        }
    }

    // Multi-snapshot OCR
    public bool BruteForceMultiFrameOcr
    {
        get
        {
            return bruteForceMultiFrameOcr;
        }
        set
        {
            bruteForceMultiFrameOcr = value;
        }
    }

    /// <summary>
    /// Defaults to 1, and negative values are stored as given. Nothing here ties this to
    /// BruteForceMultiFrameOcr, which starts false; the two are stored independently.
    /// </summary>
    public int BruteForceExtraFrames
    {
        get
        {
            return bruteForceExtraFrames;
        }
        set
        {
            bruteForceExtraFrames = value;
        }
    }

    /// <summary>
    /// Defaults to 45, and any int is kept, including negatives.
    /// </summary>
    public int MinContrastThreshold
    {
        get
        {
            return this.minContrastThreshold;
        }
        set
        {
            this.minContrastThreshold = value;
        }
    }

    /// <summary>
    /// Starts at 0.0 because its backing field has no initializer.
    /// </summary>
    public double MinLineHeightRatio
    {
        get
        {
            return minLineHeightRatio;
        }
        set
        {
            minLineHeightRatio = value;
        }
    }

    /// <summary>
    /// Defaults to 0.8. The setter does not clamp, so values outside 0 to 1 are kept as given.
    /// </summary>
    public double DeduplicationSimilarity
    {
        get
        {
            return deduplicationSimilarity;
        }
        set
        {
            deduplicationSimilarity = value;
        }
    }

    /// <summary>
    /// Defaults to true, like the four Ignore flags that follow.
    /// </summary>
    public bool SmartOcrCooldown
    {
        get
        {
            return smartOcrCooldown;
        }
        set
        {
            smartOcrCooldown = value;
        }
    }

    public bool IgnoreInterjectionsAndSfx
    {
        get
        {
            return this.ignoreInterjectionsAndSfx;
        }
        set
        {
            this.ignoreInterjectionsAndSfx = value;
        }
    }

    /// <summary>
    /// Unlike the neighbouring Ignore flags, this one starts false.
    /// </summary>
    public bool SkipTrivialLinesFromAiAndTts
    {
        get
        {
            return this.skipTrivialLinesFromAiAndTts;
        }
        set
        {
            this.skipTrivialLinesFromAiAndTts = value;
        }
    }

    public bool IgnoreCenterOutliers
    {
        get
        {
            return this.ignoreCenterOutliers;
        }
        set
        {
            this.ignoreCenterOutliers = value;
        }
    }

    public bool IgnoreSkewedText
    {
        get
        {
            return this.ignoreSkewedText;
        }
        set
        {
            this.ignoreSkewedText = value;
        }
    }

    public bool IgnoreUiMenuBlocks
    {
        get
        {
            return ignoreUiMenuBlocks;
        }
        set
        {
            ignoreUiMenuBlocks = value;
        }
    }

    private SubtitleLayoutMode layoutMode;

    private bool bruteForceMultiFrameOcr;

    private double minLineHeightRatio;

    private bool skipTrivialLinesFromAiAndTts;

    private SubtitlePacingMode pacingMode = SubtitlePacingMode.Adaptive;

    private int bruteForceExtraFrames = 1;

    private int minContrastThreshold = 45;

    private double deduplicationSimilarity = 0.8;

    private bool smartOcrCooldown = true;

    private bool ignoreInterjectionsAndSfx = true;

    private bool ignoreCenterOutliers = true;

    private bool ignoreSkewedText = true;

    private bool ignoreUiMenuBlocks = true;
}
