namespace PS5Translator.Core.Text;

/// <summary>覆盖层矩形 + 历史卡矩形（逻辑像素），以及是否存在有效的源包裹框。</summary>
public readonly record struct ExactCoverLayout(CoverRectD CoverRect, CoverRectD HistoryRect, bool HasSourceBox);
