/*
 * Computes, in logical pixels, where a cover block and a history card sit in the viewport, decides
 * whether to keep last frame's source box, and maps an opacity to cover visuals.
 * ComputeCoverLayout first centres a size-clamped cover on the text box; when a usable source box
 * exists, it replaces that with the union of the padded source box and a same-size block centred
 * on it, then places the history card above the result. Every method is static and keeps no state.
 */
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Text;

namespace App;

/// <summary>
/// 覆盖层几何计算：覆盖块 / 历史卡布局、源包裹框的稳定判断，以及按不透明度推导的覆盖视觉参数。
/// 全部为纯计算静态方法。
/// </summary>
public static class CoverLayoutCalculator
{
    /// <summary>
    /// 根据文字框 + 源包裹框计算覆盖块与历史卡在客户区中的矩形（逻辑像素）。
    /// 无有效包裹框时覆盖块按文字框中心放置；历史卡位于覆盖块上方。
    /// </summary>
    public static ExactCoverLayout ComputeCoverLayout(
        double viewportWidthLogical,
        double viewportHeightLogical,
        NormalizedRect textBox,
        SubtitleNormBoxDto? sourceBox,
        double coverW,
        double coverH,
        double historyW = 0.0,
        double historyH = 0.0,
        double historyGapPx = 8.0)
    {
        // The viewport is floored at 120×80, and the cover is held between 80×34 and the viewport
        // minus 6 px per side and 4 px top and bottom; for example, vw=1000 gives insetW in
        // 80–988.
        var vw = Math.Max(120, viewportWidthLogical);
        var vh = Math.Max(80, viewportHeightLogical);

        var maxInsetW = Math.Max(80, vw - 12);
        var maxInsetH = Math.Max(34, vh - 8);
        var insetW = Math.Clamp(Math.Max(80, coverW), 80, maxInsetW);
        var insetH = Math.Clamp(Math.Max(34, coverH), 34, maxInsetH);

        var textCenterX = Math.Clamp((textBox.X + textBox.Width * 0.5) * vw, 6, vw - 6);
        var textCenterY = Math.Clamp((textBox.Y + textBox.Height * 0.5) * vh, 4, vh - 4);
        // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws when
        // min exceeds max.
        var textCoverX = Math.Clamp(textCenterX - insetW * 0.5, 6, Math.Max(6, vw - insetW - 6));
        var textCoverY = Math.Clamp(textCenterY - insetH * 0.5, 4, Math.Max(4, vh - insetH - 4));

        var coverRect = new CoverRectD(textCoverX, textCoverY, insetW, insetH);
        // A source box under 0.005 of the viewport in either dimension counts as absent, so the
        // text-box placement stands.
        var hasSourceBox = sourceBox is not null && sourceBox.W > 0.005 && sourceBox.H > 0.005;

        if (hasSourceBox)
        {
            var srcBox = sourceBox!;
            // Padding grows with the viewport but stays within 14–26 px horizontally and 7–14 px
            // vertically; at 1920×1080 it is about 23.0 × 8.6 px.
            var marginX = Math.Clamp(vw * 0.012, 14, 26);
            var marginY = Math.Clamp(vh * 0.008, 7, 14);

            // 源包裹框外扩边距后的像素范围
            var srcLeft = Math.Clamp(srcBox.X * vw - marginX, 6, Math.Max(6, vw - 6 - 20));
            var srcTop = Math.Clamp(srcBox.Y * vh - marginY, 4, Math.Max(4, vh - 4 - 18));
            // Right and bottom edges stay at least 20 and 18 px past left and top, so even a tiny
            // source box gives a usable region.
            var srcRight = Math.Clamp((srcBox.X + srcBox.W) * vw + marginX, srcLeft + 20, Math.Max(srcLeft + 20, vw - 6));
            var srcBottom = Math.Clamp((srcBox.Y + srcBox.H) * vh + marginY, srcTop + 18, Math.Max(srcTop + 18, vh - 4));

            // 以源框中心放置一块 insetW×insetH 的覆盖块，再与源框取并集
            var srcCenterX = (srcLeft + srcRight) * 0.5;
            var srcCenterY = (srcTop + srcBottom) * 0.5;
            var centeredLeft = Math.Clamp(srcCenterX - insetW * 0.5, 6, Math.Max(6, vw - insetW - 6));
            var centeredTop = Math.Clamp(srcCenterY - insetH * 0.5, 4, Math.Max(4, vh - insetH - 4));
            var centeredRight = centeredLeft + insetW;
            var centeredBottom = centeredTop + insetH;

            // The union never shrinks below insetW×insetH and still spans the whole padded source
            // box when that is larger.
            var coverLeft = Math.Min(srcLeft, centeredLeft);
            var coverTop = Math.Min(srcTop, centeredTop);
            var coverRight = Math.Max(srcRight, centeredRight);
            var coverBottom = Math.Max(srcBottom, centeredBottom);
            coverRect = new CoverRectD(coverLeft, coverTop, Math.Max(20, coverRight - coverLeft), Math.Max(18, coverBottom - coverTop));
        }

        CoverRectD historyRect;
        if (historyW <= 1 || historyH <= 1)
        {
            // 未给出历史卡尺寸时，历史卡为覆盖块顶边中点处的空矩形
            historyRect = new CoverRectD(coverRect.CenterX, coverRect.Top, 0, 0);
        }
        else
        {
            var histW = Math.Min(historyW, maxInsetW);
            var histH = Math.Min(historyH, Math.Max(24, vh * 0.45));
            var histLeft = Math.Clamp(coverRect.CenterX - histW * 0.5, 6, Math.Max(6, vw - histW - 6));
            // The card sits at least 2 px above the cover; the 4 px floor pushes it down to
            // overlap the cover when there is little room above.
            var histTop = Math.Max(4, coverRect.Top - Math.Max(2, historyGapPx) - histH);
            historyRect = new CoverRectD(histLeft, histTop, histW, histH);
        }

        return new ExactCoverLayout(coverRect, historyRect, hasSourceBox);
    }

    /// <summary>
    /// 当前包裹框与上一帧相比中心与尺寸变化都很小时沿用上一帧的框，避免覆盖块抖动。
    /// 当前框无效时返回 null。
    /// </summary>
    public static SubtitleNormBoxDto? PickStableBox(SubtitleNormBoxDto? previous, SubtitleNormBoxDto? current, double viewportWidth, double viewportHeight)
    {
        var vw = Math.Max(120, viewportWidth);
        var vh = Math.Max(80, viewportHeight);

        // Negated comparisons also reject NaN sizes, since NaN > 0.005 is false.
        if (current is null || !(current.W > 0.005) || !(current.H > 0.005))
            return null;
        if (previous is null || !(previous.W > 0.005) || !(previous.H > 0.005))
            return current;

        var prevCenterX = (previous.X + previous.W * 0.5) * vw;
        var prevCenterY = (previous.Y + previous.H * 0.5) * vh;
        var curCenterX = (current.X + current.W * 0.5) * vw;
        var curCenterY = (current.Y + current.H * 0.5) * vh;
        var centerDx = Math.Abs(curCenterX - prevCenterX);
        var centerDy = Math.Abs(curCenterY - prevCenterY);
        if (!(centerDx < 4.5 && centerDy < 4.5))
            return current;

        var widthDelta = Math.Abs(current.W - previous.W) * vw;
        var heightDelta = Math.Abs(current.H - previous.H) * vh;
        // With the centre steady, the previous box is kept only for width changes under 7 px and
        // height changes under 5 px; at vw=1920, a width change of 0.003 is 5.76 px, so the
        // previous box stays.
        if (widthDelta < 7 && heightDelta < 5)
            return previous;
        return current;
    }

    /// <summary>按覆盖不透明度（0.2 – 1）推导纯色透明度、模糊着色透明度、模糊半径与是否使用强亚克力。</summary>
    public static CoverVisualParams ComputeVisualParams(double opacity)
    {
        // Opacity is clamped and mapped linearly to t in 0–1; 0.6 gives t=0.5, solid alpha 172
        // (172.5 rounds to even), tint alpha 128, radius 16.0 and strong acrylic.
        var clamped = Math.Clamp(opacity, 0.2, 1.0);
        var t = (clamped - 0.2) / 0.8;
        var solidAlpha = (byte)Math.Clamp((int)Math.Round(90 + t * 165), 90, 255);
        var blurTintAlpha = (byte)Math.Clamp((int)Math.Round(36 + t * 184), 36, 220);
        var blurRadius = Math.Round(4 + t * 24, 1);
        var useStrongAcrylic = clamped >= 0.45;
        return new CoverVisualParams(solidAlpha, blurTintAlpha, blurRadius, useStrongAcrylic);
    }
}
