using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace PS5Translator.Windows.Modules.LiveSessionAndCapture;

/// <summary>Một dòng phía khách (Live bên trái) — binding WPF, nguồn bôi đậm khi có chênh lệch ASR/PS5.</summary>
public sealed class LiveLogItemVm : INotifyPropertyChanged
{
    public LiveLogItemVm(
        string sourceTierKey,
        string timeLabel,
        string tierLabel,
        Brush tierBgBrush,
        Brush tierFgBrush,
        string metaLabel,
        string translatedVi,
        string sourceEn,
        Visibility sourceVisibility)
    {
        // Values are stored as given with no null or empty checks, so callers must pass ready
        // display text and brushes.
        SourceTierKey = sourceTierKey;
        TimeLabel = timeLabel;
        TierLabel = tierLabel;
        TierBgBrush = tierBgBrush;
        TierFgBrush = tierFgBrush;
        MetaLabel = metaLabel;
        TranslatedVi = translatedVi;
        SourceEn = sourceEn;
        SourceVisibility = sourceVisibility;
    }

    /// <summary>Khóa tier gốc để đổi màu badge khi bật/tắt Neon (không giữ reference UI).</summary>
    public string SourceTierKey { get; }

    /// <summary>Giờ ISO.</summary>
    public string TimeLabel { get; }

    /// <summary>Chữ badge (GOOGLE · EN, …).</summary>
    public string TierLabel { get; }

    /// <summary>Nền pill theo Neon/hà.</summary>
    public Brush TierBgBrush { get; private set; }

    /// <summary>Chữ trên pill theo Neon/hà.</summary>
    public Brush TierFgBrush { get; private set; }

    /// <summary>EN → VI · latency…</summary>
    public string MetaLabel { get; }

    /// <summary>Câu tiếng Việt (đã là chuỗi bản dịch khách).</summary>
    public string TranslatedVi { get; }

    /// <summary>Tiếng Anh nguồn đầy đủ.</summary>
    public string SourceEn { get; }

    /// <summary>Ẩn khối nguồn khi hai bên gần như trùng nghĩa (nâu) — không nhồi chữ lệch cùng lúc.</summary>
    public Visibility SourceVisibility { get; }

    /// <summary>
    /// Only TierBgBrush and TierFgBrush ever raise this; every other property is get-only and fixed
    /// at construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Gọi khi đổi bật neon — chỉ refresh màu, không đụng câu chữ.</summary>
    public void RefreshBrushes(Brush bg, Brush fg)
    {
        // Both brushes are assigned before either event fires, so a view reacting to the first
        // notification already reads the new pair.
        TierBgBrush = bg;
        TierFgBrush = fg;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TierBgBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TierFgBrush)));
    }
}
