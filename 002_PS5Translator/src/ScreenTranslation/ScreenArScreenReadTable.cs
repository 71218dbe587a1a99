/*
 * Holds the layout results built from OCR text for drawing translations over a captured screen.
 * ParagraphLayout describes one text block, CornerPrompt a short text placed in a corner, and
 * PageCanvas a whole page. SpreadLayout gathers lists of all three, along with where a two-page
 * spread is split. Every class copies its constructor arguments into readonly fields and returns
 * them through getters, with no computation or validation. Pixel bounds are kept next to
 * normalized render and erase rects, so callers must not mix the two coordinate spaces.
 */
namespace ScreenTranslation;

/// <summary>
/// OCR から組んだ段落 1 件分の表示情報。
/// </summary>
internal sealed class ParagraphLayout {
    /// <summary>
    /// The joined source text is kept exactly as passed in. It is not trimmed or null-checked here,
    /// so an empty or null string reaches consumers unchanged.
    /// </summary>
    private readonly string sourceEn;
    private readonly PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole columnRole;
    /// <summary>
    /// This is the only rect in this class in pixel units. The render and erase rects are
    /// normalized, so converting between them needs the scene size, which this class does not hold.
    /// </summary>
    private readonly PS5Translator.Core.Abstractions.PixelRect rawBounds;
    /// <summary>
    /// The render and erase rects are separate values, so the drawn translation may use a different
    /// area from the masked original.
    /// </summary>
    private readonly PS5Translator.Core.Abstractions.NormalizedRect renderBounds;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect eraseBounds;
    /// <summary>
    /// This is a fraction of the scene height, not a pixel size. For example, 0.05 on a
    /// 1080-pixel-high frame means 54 pixels.
    /// </summary>
    private readonly double fontHeightNorm;
    /// <summary>
    /// This value is only stored. Nothing in this class relates it to lineCount, so a caller may
    /// pass a lineCount above this hint.
    /// </summary>
    private readonly int maxLines;
    private readonly PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign textAlign;
    private readonly BackdropSample backdrop;
    private readonly bool isTitle;
    private readonly int lineCount;

    /// <param name="rawBounds">OCR のピクセル矩形</param>
    /// <param name="renderBounds">訳文描画枠</param>
    /// <param name="eraseBounds">元テキスト消しマスク用の矩形</param>
    /// <param name="fontHeightNorm">シーン高さで正規化したフォント高さ</param>
    /// <param name="maxLines">行数の上限ヒント</param>
    /// <param name="textAlign">配置ヒント</param>
    /// <param name="backdrop">背景</param>
    /// <param name="isTitle">章題行か</param>
    public ParagraphLayout(string sourceEn, PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole columnRole, PS5Translator.Core.Abstractions.PixelRect rawBounds, PS5Translator.Core.Abstractions.NormalizedRect renderBounds, PS5Translator.Core.Abstractions.NormalizedRect eraseBounds, double fontHeightNorm, int maxLines, PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign textAlign, BackdropSample backdrop, bool isTitle, int lineCount) {
        // Each argument is assigned as is, with no range or null checks. Bad values surface only
        // where the getters are read.
        this.sourceEn = sourceEn;
        this.columnRole = columnRole;
        this.rawBounds = rawBounds;
        this.renderBounds = renderBounds;
        this.eraseBounds = eraseBounds;
        this.fontHeightNorm = fontHeightNorm;
        this.maxLines = maxLines;
        this.textAlign = textAlign;
        this.backdrop = backdrop;
        this.isTitle = isTitle;
        this.lineCount = lineCount;
    }

    /// <summary>OCR 行を結合した原文。</summary>
    public string SourceEn {
        get {
            return sourceEn;
        }
    }

    /// <summary>段落の役割。</summary>
    public PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole ColumnRole {
        get {
            return columnRole;
        }
    }

    /// <summary>ピクセル座標の元矩形。</summary>
    public PS5Translator.Core.Abstractions.PixelRect RawBounds {
        get {
            return rawBounds;
        }
    }

    /// <summary>訳文描画枠。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect RenderBounds {
        get {
            return renderBounds;
        }
    }

    /// <summary>画像上の原文を消すマスク。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect EraseBounds {
        get {
            return eraseBounds;
        }
    }

    /// <summary>シーン高さ比で正規化したフォント高さ。</summary>
    public double FontHeightNorm {
        get {
            return fontHeightNorm;
        }
    }

    /// <summary>行数の上限。</summary>
    public int MaxLines {
        get {
            return maxLines;
        }
    }

    /// <summary>配置ヒント。</summary>
    public PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign TextAlign {
        get {
            return textAlign;
        }
    }

    /// <summary>背景。</summary>
    public BackdropSample Backdrop {
        get {
            return backdrop;
        }
    }

    /// <summary>章・節・見出しか。</summary>
    public bool IsTitle {
        get {
            return isTitle;
        }
    }

    /// <summary>段落内の行数。</summary>
    public int LineCount {
        get {
            return lineCount;
        }
    }
}

/// <summary>
/// Holds a short text meant for a corner of the screen. Compared with ParagraphLayout, it has no
/// column role, pixel rect, line limit or line count. Only text, rects, font height, alignment,
/// backdrop and a case flag are kept.
/// </summary>
internal sealed class CornerPrompt {
    private readonly string sourceEn;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect renderBounds;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect eraseBounds;
    private readonly double fontHeightNorm;
    private readonly PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign textAlign;
    private readonly BackdropSample backdrop;
    /// <summary>
    /// The field name differs from the constructor parameter titleIsUpperCase. It is exposed as
    /// IsUppercase.
    /// </summary>
    private readonly bool isUppercase;

    /// <param name="titleIsUpperCase">見出しの英字が大文字のみか。</param>
    public CornerPrompt(string sourceEn, PS5Translator.Core.Abstractions.NormalizedRect renderBounds, PS5Translator.Core.Abstractions.NormalizedRect eraseBounds, double fontHeightNorm, PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign textAlign, BackdropSample backdrop, bool titleIsUpperCase) {
        this.sourceEn = sourceEn;
        this.renderBounds = renderBounds;
        this.eraseBounds = eraseBounds;
        this.fontHeightNorm = fontHeightNorm;
        this.textAlign = textAlign;
        this.backdrop = backdrop;
        // The flag is stored as given. It is not computed from sourceEn, so it can disagree with
        // the actual text.
        isUppercase = titleIsUpperCase;
    }

    /// <summary>原文。</summary>
    public string SourceEn {
        get {
            return this.sourceEn;
        }
    }

    /// <summary>訳文描画枠。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect RenderBounds {
        get {
            return renderBounds;
        }
    }

    /// <summary>原文を消すマスク。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect EraseBounds {
        get {
            return eraseBounds;
        }
    }

    /// <summary>正規化したフォント高さ。</summary>
    public double FontHeightNorm {
        get {
            return fontHeightNorm;
        }
    }

    /// <summary>配置ヒント。</summary>
    public PS5Translator.Core.Modules.ScreenAr.ScreenArTextAlign TextAlign {
        get {
            return textAlign;
        }
    }

    /// <summary>背景。</summary>
    public BackdropSample Backdrop {
        get {
            return backdrop;
        }
    }

    /// <summary>英字が大文字のみか。</summary>
    public bool IsUppercase {
        get {
            return isUppercase;
        }
    }
}

/// <summary>
/// 原盤のページ単位のキャンバス。
/// </summary>
internal sealed class PageCanvas {
    /// <summary>
    /// Page-level counterpart of ParagraphLayout, holding text for one page as a single block.
    /// </summary>
    private readonly PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole columnRole;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect renderBounds;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect eraseBounds;
    private readonly BackdropSample backdrop;
    private readonly double fontHeightNorm;
    /// <summary>
    /// Supplied by the caller and not counted from wholeText, so it may differ from the number of
    /// lines in that string.
    /// </summary>
    private readonly int totalLineCount;
    private readonly string wholeText;
    /// <summary>
    /// This flag is independent of topTitleParagraphIndex. Passing true while omitting the index
    /// still leaves the index at -1, so readers should check both.
    /// </summary>
    private readonly bool hasSeparateTopTitle;
    /// <summary>
    /// -1 marks "no top title" when the optional argument is omitted.
    /// </summary>
    private readonly int topTitleParagraphIndex;
    private readonly PS5Translator.Core.Abstractions.NormalizedRect topTitleBounds;

    /// <summary>
    /// The last two parameters are optional. Without them, the index is -1 and topTitleBounds is
    /// default(NormalizedRect).
    /// </summary>
    public PageCanvas(PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole columnRole, PS5Translator.Core.Abstractions.NormalizedRect renderBounds, PS5Translator.Core.Abstractions.NormalizedRect eraseBounds, BackdropSample backdrop, double fontHeightNorm, int totalLineCount, string wholeText, bool hasSeparateTopTitle, int topTitleParagraphIndex = -1, PS5Translator.Core.Abstractions.NormalizedRect topTitleBounds = default) {
        this.columnRole = columnRole;
        this.renderBounds = renderBounds;
        this.eraseBounds = eraseBounds;
        this.backdrop = backdrop;
        this.fontHeightNorm = fontHeightNorm;
        this.totalLineCount = totalLineCount;
        this.wholeText = wholeText;
        this.hasSeparateTopTitle = hasSeparateTopTitle;
        // The index and the bounds are set independently. Nothing ties topTitleBounds to the
        // paragraph at topTitleParagraphIndex.
        this.topTitleParagraphIndex = topTitleParagraphIndex;
        this.topTitleBounds = topTitleBounds;
    }

    /// <summary>役割。</summary>
    public PS5Translator.Core.Modules.ScreenAr.DocumentColumnRole ColumnRole {
        get {
            return columnRole;
        }
    }

    /// <summary>訳文描画枠。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect RenderBounds {
        get {
            return renderBounds;
        }
    }

    /// <summary>原文を消すマスク。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect EraseBounds {
        get {
            return eraseBounds;
        }
    }

    /// <summary>背景。</summary>
    public BackdropSample Backdrop {
        get {
            return backdrop;
        }
    }

    /// <summary>正規化したフォント高さ。</summary>
    public double FontHeightNorm {
        get {
            return fontHeightNorm;
        }
    }

    /// <summary>キャンバス内の総行数。</summary>
    public int TotalLineCount {
        get {
            return totalLineCount;
        }
    }

    /// <summary>キャンバス全体の原文。</summary>
    public string WholeText {
        get {
            return wholeText;
        }
    }

    /// <summary>上端に独立した見出しがあるか。</summary>
    public bool HasSeparateTopTitle {
        get {
            return hasSeparateTopTitle;
        }
    }

    /// <summary>上端見出しの段落インデックス（無ければ -1）。</summary>
    public int TopTitleParagraphIndex {
        get {
            return topTitleParagraphIndex;
        }
    }

    /// <summary>上端見出しの矩形。</summary>
    public PS5Translator.Core.Abstractions.NormalizedRect TopTitleBounds {
        get {
            return topTitleBounds;
        }
    }
}

/// <summary>
/// Top-level result for one screen. It holds the paragraph and corner-prompt lists, the two-page
/// spread split, and any per-page canvases.
/// </summary>
internal sealed class SpreadLayout {
    /// <summary>
    /// The list is stored by reference, not copied. Unlike pageCanvases, null is not replaced, so a
    /// null argument yields a null Paragraphs.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<ParagraphLayout> paragraphs;
    private readonly System.Collections.Generic.IReadOnlyList<CornerPrompt> cornerPrompts;
    private readonly bool hasTwoPageSpread;
    /// <summary>
    /// A normalized X position of the spine. It is stored even when hasTwoPageSpread is false, so
    /// read it only when that flag is set.
    /// </summary>
    private readonly double spineXNorm;
    /// <summary>
    /// These two indices are stored without bounds checks against paragraphs. Callers must confirm
    /// they fall inside the Paragraphs list before indexing.
    /// </summary>
    private readonly int leftBottomParagraphIndex;
    private readonly int rightTopParagraphIndex;
    /// <summary>
    /// Per-page text is stored alongside the per-paragraph text. It is not derived from the
    /// paragraph list, so the two can differ.
    /// </summary>
    private readonly string leftPageWholeText;
    private readonly string rightPageWholeText;
    private readonly System.Collections.Generic.IReadOnlyList<PageCanvas> pageCanvases;

    /// <param name="pageCanvases">ページ単位のキャンバス。</param>
    public SpreadLayout(System.Collections.Generic.IReadOnlyList<ParagraphLayout> paragraphs, System.Collections.Generic.IReadOnlyList<CornerPrompt> cornerPrompts, bool hasTwoPageSpread, double spineXNorm, int leftBottomParagraphIndex, int rightTopParagraphIndex, string leftPageWholeText, string rightPageWholeText, System.Collections.Generic.IReadOnlyList<PageCanvas> pageCanvases = null) {
        this.paragraphs = paragraphs;
        this.cornerPrompts = cornerPrompts;
        this.hasTwoPageSpread = hasTwoPageSpread;
        this.spineXNorm = spineXNorm;
        this.leftBottomParagraphIndex = leftBottomParagraphIndex;
        this.rightTopParagraphIndex = rightTopParagraphIndex;
        this.leftPageWholeText = leftPageWholeText;
        this.rightPageWholeText = rightPageWholeText;
        // A null argument becomes an empty array, so PageCanvases is never null and can be
        // enumerated without a check.
        this.pageCanvases = pageCanvases ?? System.Array.Empty<PageCanvas>();
    }

    /// <summary>段落の一覧。</summary>
    public System.Collections.Generic.IReadOnlyList<ParagraphLayout> Paragraphs {
        get {
            return this.paragraphs;
        }
    }

    /// <summary>隅の表示文の一覧。</summary>
    public System.Collections.Generic.IReadOnlyList<CornerPrompt> CornerPrompts {
        get {
            return cornerPrompts;
        }
    }

    /// <summary>見開き 2 ページか。</summary>
    public bool HasTwoPageSpread {
        get {
            return hasTwoPageSpread;
        }
    }

    /// <summary>綴じ目の正規化 X 座標。</summary>
    public double SpineXNorm {
        get {
            return spineXNorm;
        }
    }

    /// <summary>左ページ最下段の段落インデックス。</summary>
    public int LeftBottomParagraphIndex {
        get {
            return leftBottomParagraphIndex;
        }
    }

    /// <summary>右ページ最上段の段落インデックス。</summary>
    public int RightTopParagraphIndex {
        get {
            return rightTopParagraphIndex;
        }
    }

    /// <summary>左ページ全体の原文。</summary>
    public string LeftPageWholeText {
        get {
            return leftPageWholeText;
        }
    }

    /// <summary>右ページ全体の原文。</summary>
    public string RightPageWholeText {
        get {
            return rightPageWholeText;
        }
    }

    /// <summary>ページ単位のキャンバス。</summary>
    public System.Collections.Generic.IReadOnlyList<PageCanvas> PageCanvases {
        // Returns the stored reference, which is the caller's list or the shared empty array when
        // none was given.
        get {
            return pageCanvases;
        }
    }
}
