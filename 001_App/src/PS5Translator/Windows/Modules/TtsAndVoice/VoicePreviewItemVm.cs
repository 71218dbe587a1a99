/*
 * Backs one voice button. The constructor copies the voice spec's id, names, quality badge, accent
 * symbol and quality note into read-only fields, and only the enabled flag can change afterwards.
 * Badge visibility, tooltip, badge brush and label opacity are computed on each read rather than
 * stored. Changing IsEnabled, or a parent row calling NotifyChanged, raises notices for IsEnabled,
 * LabelOpacity and BadgeBrush, so bindings re-read them and pick up the current theme resources.
 */
namespace PS5Translator.Windows.Modules.TtsAndVoice
{
    /// <summary>音色按钮的独立 ViewModel。</summary>
    public sealed class VoicePreviewItemVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Fallback badge colours, with one light-surface and one dark-surface brush per badge
        /// kind. They are used only when the application has no matching Accent* resource or there
        /// is no Application.Current.
        /// </summary>
        private static readonly System.Windows.Media.Brush BadgeDarkAmberBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)245, (byte)158, (byte)11));
        private static readonly System.Windows.Media.Brush BadgeLightAmberBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)217, (byte)119, (byte)6));
        private static readonly System.Windows.Media.Brush BadgeDarkRoseBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)142, (byte)142, (byte)152));
        private static readonly System.Windows.Media.Brush BadgeLightRoseBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)97, (byte)104, (byte)122));
        private static readonly System.Windows.Media.Brush BadgeDarkGreenBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)52, (byte)211, (byte)153));
        private static readonly System.Windows.Media.Brush BadgeLightGreenBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)21, (byte)128, (byte)61));
        private static readonly System.Windows.Media.Brush BadgeDarkBlueBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)61, (byte)125, (byte)247));
        private static readonly System.Windows.Media.Brush BadgeLightBlueBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)37, (byte)99, (byte)235));

        private bool _isEnabled;
        private readonly string _id;
        private readonly string _displayName;
        private readonly string _compactDisplayName;
        private readonly PS5Translator.Core.Tts.VoiceQualityBadge _qualityBadge;
        private readonly string _badgeSymbol;
        private readonly string _qualityNote;

        /// <summary>
        /// One voice button of the picker; enabled unless the user switched the voice off.
        /// </summary>
        public VoicePreviewItemVm(PS5Translator.Core.Tts.TtsVoiceSpec voice, bool isEnabled)
        {
            _id = voice.Id;
            _displayName = voice.DisplayName;
            // The compact name comes from a shared formatter rather than from the spec. Like the
            // other fields, it is computed once here.
            _compactDisplayName = global::App.VoiceNameFormatter.GetCompactDisplayName(voice);
            _qualityBadge = voice.QualityBadge;
            _badgeSymbol = voice.AccentBadge;
            _qualityNote = voice.QualityNote;
            _isEnabled = isEnabled;
        }

        public string Id => _id;
        public string DisplayName => _displayName;
        public string CompactDisplayName => _compactDisplayName;
        public PS5Translator.Core.Tts.VoiceQualityBadge QualityBadge => _qualityBadge;
        public string BadgeSymbol => _badgeSymbol;
        public string QualityNote => _qualityNote;

        /// <summary>
        /// BadgeSymbol is taken from the spec's AccentBadge, so the badge shows whenever that text
        /// is non-empty.
        /// </summary>
        public System.Windows.Visibility BadgeVisibility =>
            string.IsNullOrEmpty(BadgeSymbol) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        /// <summary>
        /// A null, empty or whitespace note leaves just the click-to-preview text. Otherwise the
        /// note is put in front, joined to that text by a full-width comma.
        /// </summary>
        public string PreviewTooltip =>
            string.IsNullOrWhiteSpace(QualityNote)
                ? "单击试听这个音色"
                : QualityNote + "，单击试听这个音色";

        public System.Windows.Media.Brush BadgeBrush
        {
            get
            {
                // The theme flag is read on every get. The fallback therefore follows the current
                // surface only when BadgeBrush is re-read, for example after NotifyChanged.
                var isLightSurface = global::App.Composition.ThemeManager.UsesLightSurface;
                // Basic uses the amber resource key and Good the rose key. Premium uses the
                // success key with a blue fallback. Any other value gets Transparent.
                return QualityBadge switch
                {
                    PS5Translator.Core.Tts.VoiceQualityBadge.Basic
                        => System.Windows.Application.Current?.TryFindResource("AccentAmberBrush") as System.Windows.Media.Brush
                           ?? (isLightSurface ? BadgeLightAmberBrush : BadgeDarkAmberBrush),
                    PS5Translator.Core.Tts.VoiceQualityBadge.Good
                        => System.Windows.Application.Current?.TryFindResource("AccentRoseBrush") as System.Windows.Media.Brush
                           ?? (isLightSurface ? BadgeLightRoseBrush : BadgeDarkRoseBrush),
                    PS5Translator.Core.Tts.VoiceQualityBadge.Great
                        => System.Windows.Application.Current?.TryFindResource("AccentGreenBrush") as System.Windows.Media.Brush
                           ?? (isLightSurface ? BadgeLightGreenBrush : BadgeDarkGreenBrush),
                    PS5Translator.Core.Tts.VoiceQualityBadge.Premium
                        => System.Windows.Application.Current?.TryFindResource("AccentSuccessBrush") as System.Windows.Media.Brush
                           ?? (isLightSurface ? BadgeLightBlueBrush : BadgeDarkBlueBrush),
                    _ => System.Windows.Media.Brushes.Transparent
                };
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Setting the same value raises nothing, so repeated writes do not make bindings
                // refresh.
                if (_isEnabled == value) return;
                _isEnabled = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Disabled voices stay visible but are dimmed to 45% opacity instead of being hidden.
        /// </summary>
        public double LabelOpacity => IsEnabled ? 1.0 : 0.45;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so parent rows can force a refresh. It raises three separate notices rather than
        /// one empty-name notice, so only these three bindings re-read, not the names or the
        /// tooltip.
        /// </summary>
        public void NotifyChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LabelOpacity)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BadgeBrush)));
        }
    }
}
