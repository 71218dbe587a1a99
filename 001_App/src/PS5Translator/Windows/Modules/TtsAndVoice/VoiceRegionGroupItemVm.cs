/*
 * Groups gender rows under one language-region header, one level above the row type. Header text
 * and visibility are fixed at construction. NotifyAllVoicesChanged passes the refresh to each row,
 * which in turn refreshes its voice VMs, and then raises this group's own change.
 */
using System.ComponentModel;

namespace PS5Translator.Windows.Modules.TtsAndVoice
{
    /// <summary>
    /// 按语系分组的音色 VM。一个语系 = 一个 Expander。
    /// - RegionTitle 是语系显示名；为空时隐藏头部。
    /// - CountSummary 是头部右侧的音色总数文本。
    /// - GenderRows 是该语系下按性別划分的 Row VM。
    /// </summary>
    public sealed class VoiceRegionGroupItemVm : System.ComponentModel.INotifyPropertyChanged
    {
        public VoiceRegionGroupItemVm(
            string regionTitle,
            int totalCount,
            System.Collections.Generic.IReadOnlyList<VoiceGenderRowItemVm> genderRows)
        {
            RegionTitle = regionTitle;
            // As in the rows, a null or empty title empties the summary and collapses the header.
            // totalCount is used as passed and is not recomputed from GenderRows.
            CountSummary = string.IsNullOrEmpty(regionTitle) ? string.Empty : $"{totalCount} 個";
            HeaderVisibility = string.IsNullOrEmpty(regionTitle) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            GenderRows = genderRows;
        }

        /// <summary>通知所有性別 Row 及其音色 VM 刷新，再通知本 VM 全部属性变更。</summary>
        public void NotifyAllVoicesChanged()
        {
            foreach (var row in GenderRows)
            {
                row.NotifyAllVoicesChanged();
            }
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        public string RegionTitle { get; }
        public string CountSummary { get; }
        public System.Windows.Visibility HeaderVisibility { get; }
        public System.Collections.Generic.IReadOnlyList<VoiceGenderRowItemVm> GenderRows { get; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
