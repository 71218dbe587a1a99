/*
 * Holds one gender row of a region's voice picker. The constructor fixes the title, count text and
 * both visibilities once, and keeps the voice button VMs it was given. Refreshing flows downward:
 * NotifyAllVoicesChanged asks each voice VM to raise its own changes, then raises one change for
 * the row itself.
 */
using System.ComponentModel;

namespace PS5Translator.Windows.Modules.TtsAndVoice
{
    /// <summary>
    /// 性別 Row VM。一个性別 = Expander 内的 1 个 Row，容纳 N 个音色按钮。
    /// - GenderTitle 是"女性" / "男性" 之类；为空时隐藏标签。
    /// - CountText 是该性別 Row 的音色数 N。
    /// - ShowTopDivider：为 True 时渲染顶部分割线。
    /// </summary>
    public sealed class VoiceGenderRowItemVm : System.ComponentModel.INotifyPropertyChanged
    {
        public VoiceGenderRowItemVm(string genderTitle, System.Collections.Generic.IReadOnlyList<VoicePreviewItemVm> voices, bool showTopDivider)
        {
            GenderTitle = genderTitle;
            // The count is shown only when there is a title. For example, a title with three
            // voices gives "3 個", while a null or empty title gives an empty string whatever the
            // count.
            CountText = string.IsNullOrEmpty(genderTitle) ? string.Empty : $"{voices.Count} 個";
            Voices = voices;
            LabelVisibility = string.IsNullOrEmpty(genderTitle) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            TopDividerVisibility = showTopDivider ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public string GenderTitle { get; }
        public string CountText { get; }
        public System.Windows.Visibility LabelVisibility { get; }
        public System.Windows.Visibility TopDividerVisibility { get; }
        public System.Collections.Generic.IReadOnlyList<VoicePreviewItemVm> Voices { get; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>通知本 Row 内所有音色 VM 刷新，再通知本 VM 全部属性变更。</summary>
        public void NotifyAllVoicesChanged()
        {
            foreach (var voice in Voices)
            {
                voice.NotifyChanged();
            }
            // An empty property name tells WPF bindings that every property of this row may have
            // changed.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }
    }
}
