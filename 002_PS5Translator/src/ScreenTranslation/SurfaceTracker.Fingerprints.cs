/*
 * Holds the fingerprint types and static filters a surface tracker uses to decide which detected
 * on-screen text to keep and how to key it. IsCandidateBlock and NormalizeCode screen short
 * glyph-like labels by text, size and pixel contrast. IsMenuSurface and HasNonStandardTier
 * classify whole surfaces from their blocks. BuildSurfaceKey forms a string key from kind,
 * normalized text and a flag. Dispose ends tracking once and hands cleanup to Reset.
 */
using App.Media;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

#nullable enable annotations

namespace ScreenTranslation;

public sealed partial class SurfaceTracker : IDisposable
{
    /// <summary>
    /// Normalized region spanning x 0.22 to 0.78 and y 0.16 to 0.88 of the frame, which fully
    /// contains hashRegion.
    /// </summary>
    private static readonly NormalizedRect WideFootprint = new(
        X: 0.22,
        Y: 0.16,
        Width: 0.56,
        Height: 0.72);

    /// <summary>
    /// Normalized region spanning x 0.26 to 0.74 and y 0.20 to 0.80, inset from WideFootprint on
    /// every side.
    /// </summary>
    private static readonly NormalizedRect hashRegion = new(
        X: 0.26,
        Y: 0.20,
        Width: 0.48,
        Height: 0.60);

    /// <summary>
    /// Immutable record of a tracked surface: its hashes, the luma, the anchor frame and the block
    /// signatures captured for it.
    /// </summary>
    private sealed class SurfaceFingerprint
    {
        public SurfaceFingerprint(ScreenSurface surface, NormalizedRect footprint, ulong spatialDHash,
            ulong strokeEdgeSig, double meanLuma, FrameSnapshot anchorFrame,
            SceneStabilityTracker.LockedSignature[] blockSignatures)
        {
            Surface = surface;
            Footprint = footprint;
            SpatialDHash = spatialDHash;
            StrokeEdgeSig = strokeEdgeSig;
            MeanLuma = meanLuma;
            AnchorFrame = anchorFrame;
            BlockSignatures = blockSignatures;
        }

        public ScreenSurface Surface { get; }

        public NormalizedRect Footprint { get; }

        public ulong SpatialDHash { get; }

        public ulong StrokeEdgeSig { get; }

        public double MeanLuma { get; }

        public FrameSnapshot AnchorFrame { get; }

        public SceneStabilityTracker.LockedSignature[] BlockSignatures { get; }

        /// <summary>
        /// Returns a copy with a new surface and luma, keeping both hashes and the anchor frame;
        /// footprint and block signatures change only when passed, otherwise the current ones carry
        /// over.
        /// </summary>
        public SurfaceFingerprint WithUpdate(ScreenSurface surface, double meanLuma,
            SceneStabilityTracker.LockedSignature[]? updatedBlockSigs = null,
            NormalizedRect? footprint = null) =>
            new(surface,
                footprint ?? Footprint,
                SpatialDHash,
                StrokeEdgeSig,
                meanLuma,
                AnchorFrame,
                updatedBlockSigs ?? BlockSignatures);
    }

    private sealed class TemplateFingerprint
    {
        public TemplateFingerprint(string gameId, ulong innerHorizHash, ulong innerVertHash,
            double innerLuma, ScreenSurface templateSurface)
        {
            GameId = gameId;
            InnerHorizHash = innerHorizHash;
            InnerVertHash = innerVertHash;
            InnerLuma = innerLuma;
            TemplateSurface = templateSurface;
        }

        public string GameId { get; }

        public ulong InnerHorizHash { get; }

        public ulong InnerVertHash { get; }

        public double InnerLuma { get; }

        public ScreenSurface TemplateSurface { get; }
    }

    /// <summary>
    /// Accepts only one- or two-character blocks at least 12x12 px with an aspect ratio between
    /// 0.55 and 2.15 whose surroundings hold both bright and dark pixels.
    /// </summary>
    private static bool IsCandidateBlock(string text, PixelRect rect, FrameSnapshot frame)
    {
        if (text.Length == 0 || text.Length > 2)
        {
            return false;
        }

        // Two lowercase letters are rejected; a mixed or uppercase pair passes this step.
        if (text.Length == 2 && char.IsLower(text[0]) && char.IsLower(text[1]))
        {
            return false;
        }

        // Three fixed strings from HashHelper are excluded outright.
        if (text == HashHelper.LookupString(3881, 99849, 1, -161784545)
            || text == HashHelper.LookupString(1902, 53543, 1, -1642951331)
            || text == HashHelper.LookupString(1901, 53542, 1, -1914865703))
        {
            return false;
        }

        if (rect.Width < 12 || rect.Height < 12)
        {
            return false;
        }

        double aspect = (double)rect.Width / rect.Height;
        if (aspect < 0.55 || aspect > 2.15)
        {
            return false;
        }

        // The rect is grown by 2 px on each side and clamped to the frame; each upper bound is
        // kept at least one past its lower bound, so the scan covers at least one column and one
        // row.
        int left = Math.Clamp(rect.X - 2, 0, frame.Width - 1);
        int right = Math.Clamp(rect.X + rect.Width + 2, left + 1, frame.Width);
        int top = Math.Clamp(rect.Y - 2, 0, frame.Height - 1);
        int bottom = Math.Clamp(rect.Y + rect.Height + 2, top + 1, frame.Height);

        byte[] pixels = frame.BgraPixels;
        int bright = 0;
        int dark = 0;
        int total = 0;
        for (int y = top; y < bottom; y++)
        {
            int rowOffset = y * frame.Stride;
            for (int x = left; x < right; x++)
            {
                // Pixels are 4 bytes each in BGRA order, so offset+2 is red, offset+1 green and
                // offset blue; positions past the end of the buffer are skipped and left out of
                // total.
                int offset = rowOffset + (x << 2);
                if (offset + 2 >= pixels.Length)
                {
                    continue;
                }

                // Integer luma with weights 77, 150 and 29, which sum to 256, so the shift by 8
                // keeps the result in 0..255.
                int luma = (77 * pixels[offset + 2] + 150 * pixels[offset + 1] + 29 * pixels[offset]) >> 8;
                if (luma >= 195)
                {
                    bright++;
                }
                else if (luma <= 115)
                {
                    dark++;
                }

                total++;
            }
        }

        if (total <= 0)
        {
            return false;
        }

        // Needs at least 36% bright and 8% dark pixels; for a 20x20 rect the padded 24x24 area has
        // 576 pixels, so at least 208 must be bright and at least 47 dark.
        if (bright * 100 < total * 36)
        {
            return false;
        }

        return dark * 100 >= total * 8;
    }

    /// <summary>
    /// Trims and uppercases, then returns the code only if it is in the accepted set, otherwise
    /// null; any length other than one or two yields null.
    /// </summary>
    private static string? NormalizeCode(string text)
    {
        string code = text.Trim().ToUpperInvariant();
        switch (code.Length)
        {
            case 1:
                switch (code[0])
                {
                    case 'L':
                    case 'R':
                    case 'X':
                        return code;
                    // The two shape symbols are not returned as typed but replaced by fixed
                    // strings from HashHelper.
                    case '△':
                        return HashHelper.LookupString(3979, 100794, 3, -1371014839);
                    case '□':
                        return HashHelper.LookupString(3980, 100797, 3, -577493701);
                }

                return null;
            case 2:
                // The second character selects the two strings a two-character code may equal; any
                // other second character is rejected.
                bool known = code[1] switch
                {
                    '1' => code == HashHelper.LookupString(1904, 53546, 2, -123925349)
                        || code == HashHelper.LookupString(1903, 53544, 2, -2078395651),
                    '2' => code == HashHelper.LookupString(1906, 53550, 2, -141236849)
                        || code == HashHelper.LookupString(1905, 53548, 2, -540609895),
                    '3' => code == HashHelper.LookupString(1908, 53554, 2, -1887362375)
                        || code == HashHelper.LookupString(1907, 53552, 2, -235217377),
                    'S' => code == HashHelper.LookupString(3977, 100790, 2, -1404385343)
                        || code == HashHelper.LookupString(3978, 100792, 2, -1207517079),
                    'B' => code == HashHelper.LookupString(1911, 53560, 2, -1290303083)
                        || code == HashHelper.LookupString(1912, 53562, 2, -1202564273),
                    'T' => code == HashHelper.LookupString(1909, 53556, 2, -1022090039)
                        || code == HashHelper.LookupString(1910, 53558, 2, -2127432877),
                    _ => false
                };
                return known ? code : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Treats a flat full-screen-menu surface with at least five blocks as a menu when label-like
    /// blocks dominate and enough of them translate.
    /// </summary>
    private static bool IsMenuSurface(ScreenSurface surface)
    {
        if (surface.Kind != ScreenArSurfaceKind.Flat || !surface.IsFullScreenMenu)
        {
            return false;
        }

        if (surface.Blocks.Count < 5)
        {
            return false;
        }

        int labelCount = 0;
        int translatedCount = 0;
        int otherCount = 0;
        for (int i = 0; i < surface.Blocks.Count; i++)
        {
            ScreenTextBlock block = surface.Blocks[i];
            ScreenArBlockKind kind = block.BlockKind;
            if (kind is ScreenArBlockKind.Text or ScreenArBlockKind.Image or ScreenArBlockKind.Shape)
            {
                // A block counts as a label if it looks like a header or its normalized text is a
                // known term, and only when its text is at most 44 characters.
                bool labelLike = LooksLikeHeader(block.SourceEn, block.Bounds.Y)
                    || IsKnownTerm(ScreenTextTranslator.NormalizeKey(block.SourceEn));
                if (labelLike && block.SourceEn.Length <= 44)
                {
                    if (ScreenTextTranslator.Translate(block.SourceEn) != null)
                    {
                        translatedCount++;
                    }

                    labelCount++;
                }
                else
                {
                    otherCount++;
                }
            }
            else if (kind == ScreenArBlockKind.Button && block.SourceEn.Length >= 70)
            {
                return false;
            }
        }

        if (otherCount > labelCount)
        {
            return false;
        }

        // translatedCount only grows inside the label branch, so it never exceeds labelCount; with
        // 6 labels, 2 translated and 3 others both tests fail and the surface is not a menu.
        if (translatedCount >= 3 && labelCount >= 3)
        {
            return true;
        }

        return translatedCount >= 2 && labelCount >= 4 && otherCount <= 2;
    }

    /// <summary>
    /// Returns true at the first block in any surface whose SourceTier differs, by ordinal
    /// comparison, from one fixed HashHelper string; an empty list gives false.
    /// </summary>
    private static bool HasNonStandardTier(IReadOnlyList<ScreenSurface> surfaces)
    {
        for (int i = 0; i < surfaces.Count; i++)
        {
            for (int j = 0; j < surfaces[i].Blocks.Count; j++)
            {
                if (!string.Equals(surfaces[i].Blocks[j].SourceTier,
                        HashHelper.LookupString(3915, 100113, 7, -1502523189), StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Joins the kind's integer value, the normalized text and 'U' or 'N' for the flag, each part
    /// split by one fixed separator, so identical inputs give identical keys.
    /// </summary>
    private static string BuildSurfaceKey(ScreenArSurfaceKind kind, string text, bool flag)
    {
        string separator = HashHelper.LookupString(1399, 40584, 1, -693266271);
        return $"{(int)kind}{separator}{ScreenTextTranslator.NormalizeKey(text)}{separator}{(flag ? 'U' : 'N')}";
    }

    /// <summary>
    /// Repeated calls return at once; the first clears active and then calls Reset(true).
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        active = false;
        Reset(true);
    }
}
