/*
 * Holds references to 95 main-window WPF elements so that other code can reach them through one
 * object. The constructor takes one parameter per field, in the same order, and assigns each one
 * straight across; it creates, attaches and checks nothing. Every field is readonly, so the
 * references are fixed after construction while the controls themselves stay mutable. WPF only
 * lets those controls be touched on their Dispatcher's thread. Most parameters share a handful of
 * control types, so the compiler catches little when the argument list is reordered.
 */
namespace App.Composition
{
    /// <summary>
    /// Has no logic beyond the constructor. It keeps no link between a slider and its value text,
    /// or between a desktop setting and its Tv counterpart.
    /// </summary>
    public sealed class MainWindowControls
    {
        /// <summary>
        /// RootGrid and ContentGrid are both Grid but are not adjacent, and TvStatusGrid is the
        /// third Grid. Only position and name keep the three apart.
        /// </summary>
        public readonly global::System.Windows.Controls.Grid RootGrid;
        /// <summary>
        /// StatusDot, TvStatusDot and TvPairDot are the three Ellipse fields. Each is a separate
        /// shape, so setting a fill on one leaves the others unchanged.
        /// </summary>
        public readonly global::System.Windows.Shapes.Ellipse StatusDot;
        public readonly global::System.Windows.Controls.TextBlock StatusText;
        /// <summary>
        /// PlayModeCombo is the first of many ComboBox fields. Only its position in the argument
        /// list separates it from LanguageSelector or any later combo of the same type.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox PlayModeCombo;
        /// <summary>
        /// Ps5IpBox is one of five TextBox fields. Each is told apart only by its name.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBox Ps5IpBox;
        /// <summary>
        /// ConnectButton and LaunchTvAppButton have the same type and are adjacent parameters, so
        /// swapping them compiles and inverts the two actions.
        /// </summary>
        public readonly global::System.Windows.Controls.Button ConnectButton;
        public readonly global::System.Windows.Controls.Button LaunchTvAppButton;
        /// <summary>
        /// ConnectionLabel, RefreshLabel and TvRefreshLabel are plain TextBlocks. Nothing in this
        /// class links a label to the button next to it.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock ConnectionLabel;
        /// <summary>
        /// OpenLanTvPickerButton and OpenTvInstallerButton are separated by RefreshLabel, a
        /// TextBlock. Swapping either button with the label fails to compile, but swapping the two
        /// buttons with each other does not.
        /// </summary>
        public readonly global::System.Windows.Controls.Button OpenLanTvPickerButton;
        public readonly global::System.Windows.Controls.TextBlock RefreshLabel;
        public readonly global::System.Windows.Controls.Button OpenTvInstallerButton;
        /// <summary>
        /// StatusBorder and ContentBorder are adjacent Border parameters, just as LeftPanel and
        /// RightPanel after ContentGrid are adjacent StackPanels. A positional swap within either
        /// pair compiles.
        /// </summary>
        public readonly global::System.Windows.Controls.Border StatusBorder;
        public readonly global::System.Windows.Controls.Border ContentBorder;
        public readonly global::System.Windows.Controls.Grid ContentGrid;
        public readonly global::System.Windows.Controls.StackPanel LeftPanel;
        public readonly global::System.Windows.Controls.StackPanel RightPanel;
        public readonly global::System.Windows.Controls.ComboBox LanguageSelector;
        public readonly global::System.Windows.Controls.StackPanel VoicePanel;
        public readonly global::System.Windows.Controls.TextBlock VoiceLabel;
        /// <summary>
        /// This field holds the CheckBox itself, not a stored setting. Its IsChecked is bool?, so a
        /// three-state box can report null.
        /// </summary>
        public readonly global::System.Windows.Controls.CheckBox TvAutoLaunchOnStartCheck;
        public readonly global::System.Windows.Controls.Button ToggleTvOnboardingGuideButton;
        public readonly global::System.Windows.Controls.TextBlock InstallLabel;
        public readonly global::System.Windows.Controls.Grid TvStatusGrid;
        public readonly global::System.Windows.Shapes.Ellipse TvStatusDot;
        public readonly global::System.Windows.Controls.TextBlock TvStatusText;
        /// <summary>
        /// FixWindowsFirewallButton sits between two TextBlocks, so moving it one place either way
        /// is one of the few misorderings the compiler rejects.
        /// </summary>
        public readonly global::System.Windows.Controls.Button FixWindowsFirewallButton;
        public readonly global::System.Windows.Controls.TextBlock TvRefreshLabel;
        public readonly global::System.Windows.Controls.Border TvBorder;
        public readonly global::System.Windows.Controls.StackPanel TvPanel;
        /// <summary>
        /// TvModeRadio is the only RadioButton and TvIconPath is the only Path, so neither can be
        /// confused with another argument.
        /// </summary>
        public readonly global::System.Windows.Controls.RadioButton TvModeRadio;
        /// <summary>
        /// TvPairButton, TvPairDot and TvPairLabel are a Button, an Ellipse and a TextBlock in that
        /// order. The mixed types make this trio hard to misorder.
        /// </summary>
        public readonly global::System.Windows.Controls.Button TvPairButton;
        public readonly global::System.Windows.Shapes.Ellipse TvPairDot;
        public readonly global::System.Windows.Controls.TextBlock TvPairLabel;
        /// <summary>
        /// TvHintLabel, TvHintBorder and TvHintPanel also differ in type. The Border and the
        /// StackPanel are separate references even if one contains the other in the visual tree.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock TvHintLabel;
        public readonly global::System.Windows.Controls.Border TvHintBorder;
        public readonly global::System.Windows.Controls.StackPanel TvHintPanel;
        /// <summary>
        /// TvConnectButton and TvDisconnectButton are adjacent Buttons with opposite names. A
        /// swapped pair compiles and puts each button in the other's field.
        /// </summary>
        public readonly global::System.Windows.Controls.Button TvConnectButton;
        public readonly global::System.Windows.Controls.Button TvDisconnectButton;
        public readonly global::System.Windows.Shapes.Path TvIconPath;
        /// <summary>
        /// TvAddressLabel is a TextBlock, so it only displays text. The editable fields are the
        /// TextBox members that follow.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock TvAddressLabel;
        /// <summary>
        /// LanPortBox, LanPinBox, PairingCodeBox and LanUrlBox are all TextBox. A port typed
        /// here is raw text until the code reading it parses it.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBox LanPortBox;
        public readonly global::System.Windows.Controls.TextBox LanPinBox;
        /// <summary>
        /// LanPinPlaceholderText is a separate TextBlock, not a property of LanPinBox. This class
        /// never shows or hides it as the box's text changes.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock LanPinPlaceholderText;
        /// <summary>
        /// CopyLanUrlButton is followed directly by LanUrlBox, while CopyObsUrlButton has
        /// PairingCodeBox after it and no URL box beside it.
        /// </summary>
        public readonly global::System.Windows.Controls.Button CopyObsUrlButton;
        public readonly global::System.Windows.Controls.TextBox PairingCodeBox;
        public readonly global::System.Windows.Controls.Button CopyLanUrlButton;
        public readonly global::System.Windows.Controls.TextBox LanUrlBox;
        /// <summary>
        /// TvTokenBorder is a Border, like OverlayBorder and OverlayPreviewBorder further down.
        /// Only the names tell these apart.
        /// </summary>
        public readonly global::System.Windows.Controls.Border TvTokenBorder;
        /// <summary>
        /// TvPreviewImage is the only Image field, and this class never sets its Source.
        /// </summary>
        public readonly global::System.Windows.Controls.Image TvPreviewImage;
        public readonly global::System.Windows.Controls.TextBlock TvPreviewLabel;
        /// <summary>
        /// OverlayVisualStyleCombo and TvVisualStyleCombo are separate ComboBoxes. This class does
        /// not mirror a selection made in one into the other.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox OverlayVisualStyleCombo;
        /// <summary>
        /// OverlayFontSizeSlider, OverlayMaxWidthSlider and OverlaySettingsSlider are three
        /// adjacent Slider parameters. A swapped argument
        /// compiles and binds one slider's value to another setting.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider OverlayFontSizeSlider;
        public readonly global::System.Windows.Controls.Slider OverlayMaxWidthSlider;
        public readonly global::System.Windows.Controls.Slider OverlaySettingsSlider;
        /// <summary>
        /// SpeakerLayoutCombo and SpeakerColorCombo match TvSpeakerLayoutCombo and
        /// TvSpeakerColorCombo in name and type but are distinct references. Both pairs are
        /// adjacent ComboBox parameters, so a swap within a pair compiles.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox SpeakerLayoutCombo;
        public readonly global::System.Windows.Controls.ComboBox SpeakerColorCombo;
        /// <summary>
        /// AutoBorderlessCheck and ShowEnglishCheck are adjacent CheckBox parameters, so swapping
        /// them compiles, and IsChecked on either is bool?.
        /// </summary>
        public readonly global::System.Windows.Controls.CheckBox AutoBorderlessCheck;
        public readonly global::System.Windows.Controls.CheckBox ShowEnglishCheck;
        /// <summary>
        /// OverlayDisplayModeCombo, SourceCoverStyleCombo and SubtitleScrollModeCombo are
        /// consecutive ComboBox parameters and are just as easy to misorder.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox OverlayDisplayModeCombo;
        public readonly global::System.Windows.Controls.ComboBox SourceCoverStyleCombo;
        public readonly global::System.Windows.Controls.ComboBox SubtitleScrollModeCombo;
        /// <summary>
        /// HistoryScaleStepSlider and HistoryFadeStepSlider are adjacent Sliders with no value-text
        /// fields. Their Tv counterparts each have a TextBlock after the slider.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider HistoryScaleStepSlider;
        public readonly global::System.Windows.Controls.Slider HistoryFadeStepSlider;
        /// <summary>
        /// OverlayBorder and OverlayPreviewBorder are adjacent Border parameters, so a swap between
        /// them compiles.
        /// </summary>
        public readonly global::System.Windows.Controls.Border OverlayBorder;
        public readonly global::System.Windows.Controls.Border OverlayPreviewBorder;
        /// <summary>
        /// Five consecutive OutlinedTextBlock fields run from title to badge. Because the type
        /// repeats five times, any reordering of these arguments compiles and sends text to the
        /// wrong element.
        /// </summary>
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayTitleText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlaySubtitleText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayCaptionText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayFooterText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayBadgeText;
        public readonly global::System.Windows.Controls.ComboBox TvVisualStyleCombo;
        /// <summary>
        /// A Slider's Value is a double, so any text ThemeLabel shows comes from whatever code
        /// formats that value and writes it there.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider ThemeIntensitySlider;
        public readonly global::System.Windows.Controls.TextBlock ThemeLabel;
        /// <summary>
        /// AdvancedPanel is one of seven StackPanel fields, together with LeftPanel, RightPanel,
        /// VoicePanel, TvPanel, TvHintPanel and FooterPanel. Each section is reached only through
        /// its own reference.
        /// </summary>
        public readonly global::System.Windows.Controls.StackPanel AdvancedPanel;
        /// <summary>
        /// TvBgOpacitySlider is paired with TvBgOpacityValueText, which comes right after it. No
        /// binding is kept between the two, so the text shows whatever was last written to it.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider TvBgOpacitySlider;
        public readonly global::System.Windows.Controls.TextBlock TvBgOpacityValueText;
        public readonly global::System.Windows.Controls.ComboBox TvSpeakerLayoutCombo;
        /// <summary>
        /// TvSpeakerLayoutCombo, TvSpeakerColorCombo, TvSubWidthCombo, TvSubModeCombo and
        /// TvScrollModeCombo are all ComboBox. Give them as named arguments when the constructor
        /// call is edited.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox TvSpeakerColorCombo;
        public readonly global::System.Windows.Controls.ComboBox TvSubWidthCombo;
        /// <summary>
        /// TvShowSourceCheck is the one CheckBox in the run of Tv combos, so it splits
        /// TvSpeakerLayoutCombo through TvSubWidthCombo from TvSubModeCombo.
        /// </summary>
        public readonly global::System.Windows.Controls.CheckBox TvShowSourceCheck;
        public readonly global::System.Windows.Controls.ComboBox TvSubModeCombo;
        /// <summary>
        /// SampleRateLabel and LatencyLabel are adjacent TextBlocks. Next comes LatencySlider, and
        /// then BufferLabel and BufferValueLabel as another adjacent TextBlock pair. Swaps within
        /// either pair compile, while the slider is set apart from its neighbours by its type.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock SampleRateLabel;
        public readonly global::System.Windows.Controls.TextBlock LatencyLabel;
        public readonly global::System.Windows.Controls.Slider LatencySlider;
        public readonly global::System.Windows.Controls.TextBlock BufferLabel;
        public readonly global::System.Windows.Controls.TextBlock BufferValueLabel;
        public readonly global::System.Windows.Controls.ComboBox TvScrollModeCombo;
        public readonly global::System.Windows.Controls.StackPanel FooterPanel;
        /// <summary>
        /// TvHistoryScaleStepSlider, its value text, TvHistoryFadeStepSlider and its value text
        /// alternate Slider and TextBlock. Shifting any of these four arguments by one position
        /// fails to compile.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider TvHistoryScaleStepSlider;
        public readonly global::System.Windows.Controls.TextBlock TvHistoryScaleStepValueText;
        public readonly global::System.Windows.Controls.Slider TvHistoryFadeStepSlider;
        public readonly global::System.Windows.Controls.TextBlock TvHistoryFadeStepValueText;
        /// <summary>
        /// TvKeepLastCombo holds only the control. The type of its selected item depends on how its
        /// items were filled, and this class does not fill them.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox TvKeepLastCombo;
        /// <summary>
        /// Here the order flips: the value text comes before TvVoiceVolumeSlider, unlike the other
        /// slider and value pairs. Copying their slider-first pattern into a call gives a type
        /// error rather than a silent swap.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock TvVoiceVolumeValueText;
        public readonly global::System.Windows.Controls.Slider TvVoiceVolumeSlider;

        /// <summary>
        /// Takes 95 parameters in field order. With this many same-typed positions, named arguments
        /// at the call site are the reliable way to keep each control in its own field.
        /// </summary>
        public MainWindowControls(
            global::System.Windows.Controls.Grid rootGrid,
            global::System.Windows.Shapes.Ellipse statusDot,
            global::System.Windows.Controls.TextBlock statusText,
            global::System.Windows.Controls.ComboBox playModeCombo,
            global::System.Windows.Controls.TextBox ps5IpBox,
            global::System.Windows.Controls.Button connectButton,
            global::System.Windows.Controls.Button launchTvAppButton,
            global::System.Windows.Controls.TextBlock connectionLabel,
            global::System.Windows.Controls.Button openLanTvPickerButton,
            global::System.Windows.Controls.TextBlock refreshLabel,
            global::System.Windows.Controls.Button openTvInstallerButton,
            global::System.Windows.Controls.Border statusBorder,
            global::System.Windows.Controls.Border contentBorder,
            global::System.Windows.Controls.Grid contentGrid,
            global::System.Windows.Controls.StackPanel leftPanel,
            global::System.Windows.Controls.StackPanel rightPanel,
            global::System.Windows.Controls.ComboBox languageSelector,
            global::System.Windows.Controls.StackPanel voicePanel,
            global::System.Windows.Controls.TextBlock voiceLabel,
            global::System.Windows.Controls.CheckBox tvAutoLaunchOnStartCheck,
            global::System.Windows.Controls.Button toggleTvOnboardingGuideButton,
            global::System.Windows.Controls.TextBlock installLabel,
            global::System.Windows.Controls.Grid tvStatusGrid,
            global::System.Windows.Shapes.Ellipse tvStatusDot,
            global::System.Windows.Controls.TextBlock tvStatusText,
            global::System.Windows.Controls.Button fixWindowsFirewallButton,
            global::System.Windows.Controls.TextBlock tvRefreshLabel,
            global::System.Windows.Controls.Border tvBorder,
            global::System.Windows.Controls.StackPanel tvPanel,
            global::System.Windows.Controls.RadioButton tvModeRadio,
            global::System.Windows.Controls.Button tvPairButton,
            global::System.Windows.Shapes.Ellipse tvPairDot,
            global::System.Windows.Controls.TextBlock tvPairLabel,
            global::System.Windows.Controls.TextBlock tvHintLabel,
            global::System.Windows.Controls.Border tvHintBorder,
            global::System.Windows.Controls.StackPanel tvHintPanel,
            global::System.Windows.Controls.Button tvConnectButton,
            global::System.Windows.Controls.Button tvDisconnectButton,
            global::System.Windows.Shapes.Path tvIconPath,
            global::System.Windows.Controls.TextBlock tvAddressLabel,
            global::System.Windows.Controls.TextBox lanPortBox,
            global::System.Windows.Controls.TextBox lanPinBox,
            global::System.Windows.Controls.TextBlock lanPinPlaceholderText,
            global::System.Windows.Controls.Button copyObsUrlButton,
            global::System.Windows.Controls.TextBox pairingCodeBox,
            global::System.Windows.Controls.Button copyLanUrlButton,
            global::System.Windows.Controls.TextBox lanUrlBox,
            global::System.Windows.Controls.Border tvTokenBorder,
            global::System.Windows.Controls.Image tvPreviewImage,
            global::System.Windows.Controls.TextBlock tvPreviewLabel,
            global::System.Windows.Controls.ComboBox overlayVisualStyleCombo,
            global::System.Windows.Controls.Slider overlayFontSizeSlider,
            global::System.Windows.Controls.Slider overlayMaxWidthSlider,
            global::System.Windows.Controls.Slider overlaySettingsSlider,
            global::System.Windows.Controls.ComboBox speakerLayoutCombo,
            global::System.Windows.Controls.ComboBox speakerColorCombo,
            global::System.Windows.Controls.CheckBox autoBorderlessCheck,
            global::System.Windows.Controls.CheckBox showEnglishCheck,
            global::System.Windows.Controls.ComboBox overlayDisplayModeCombo,
            global::System.Windows.Controls.ComboBox sourceCoverStyleCombo,
            global::System.Windows.Controls.ComboBox subtitleScrollModeCombo,
            global::System.Windows.Controls.Slider historyScaleStepSlider,
            global::System.Windows.Controls.Slider historyFadeStepSlider,
            global::System.Windows.Controls.Border overlayBorder,
            global::System.Windows.Controls.Border overlayPreviewBorder,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayTitleText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlaySubtitleText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayCaptionText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayFooterText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayBadgeText,
            global::System.Windows.Controls.ComboBox tvVisualStyleCombo,
            global::System.Windows.Controls.Slider themeIntensitySlider,
            global::System.Windows.Controls.TextBlock themeLabel,
            global::System.Windows.Controls.StackPanel advancedPanel,
            global::System.Windows.Controls.Slider tvBgOpacitySlider,
            global::System.Windows.Controls.TextBlock tvBgOpacityValueText,
            global::System.Windows.Controls.ComboBox tvSpeakerLayoutCombo,
            global::System.Windows.Controls.ComboBox tvSpeakerColorCombo,
            global::System.Windows.Controls.ComboBox tvSubWidthCombo,
            global::System.Windows.Controls.CheckBox tvShowSourceCheck,
            global::System.Windows.Controls.ComboBox tvSubModeCombo,
            global::System.Windows.Controls.TextBlock sampleRateLabel,
            global::System.Windows.Controls.TextBlock latencyLabel,
            global::System.Windows.Controls.Slider latencySlider,
            global::System.Windows.Controls.TextBlock bufferLabel,
            global::System.Windows.Controls.TextBlock bufferValueLabel,
            global::System.Windows.Controls.ComboBox tvScrollModeCombo,
            global::System.Windows.Controls.StackPanel footerPanel,
            global::System.Windows.Controls.Slider tvHistoryScaleStepSlider,
            global::System.Windows.Controls.TextBlock tvHistoryScaleStepValueText,
            global::System.Windows.Controls.Slider tvHistoryFadeStepSlider,
            global::System.Windows.Controls.TextBlock tvHistoryFadeStepValueText,
            global::System.Windows.Controls.ComboBox tvKeepLastCombo,
            global::System.Windows.Controls.TextBlock tvVoiceVolumeValueText,
            global::System.Windows.Controls.Slider tvVoiceVolumeSlider)
        {
            // These are plain reference copies with no null checks. A missing control is stored as
            // null and only fails where its field is used, for example with a
            // NullReferenceException on the first property access.
            RootGrid = rootGrid;
            StatusDot = statusDot;
            StatusText = statusText;
            PlayModeCombo = playModeCombo;
            Ps5IpBox = ps5IpBox;
            ConnectButton = connectButton;
            LaunchTvAppButton = launchTvAppButton;
            ConnectionLabel = connectionLabel;
            OpenLanTvPickerButton = openLanTvPickerButton;
            RefreshLabel = refreshLabel;
            OpenTvInstallerButton = openTvInstallerButton;
            StatusBorder = statusBorder;
            ContentBorder = contentBorder;
            ContentGrid = contentGrid;
            LeftPanel = leftPanel;
            RightPanel = rightPanel;
            LanguageSelector = languageSelector;
            VoicePanel = voicePanel;
            VoiceLabel = voiceLabel;
            TvAutoLaunchOnStartCheck = tvAutoLaunchOnStartCheck;
            ToggleTvOnboardingGuideButton = toggleTvOnboardingGuideButton;
            InstallLabel = installLabel;
            TvStatusGrid = tvStatusGrid;
            TvStatusDot = tvStatusDot;
            TvStatusText = tvStatusText;
            FixWindowsFirewallButton = fixWindowsFirewallButton;
            TvRefreshLabel = tvRefreshLabel;
            TvBorder = tvBorder;
            TvPanel = tvPanel;
            TvModeRadio = tvModeRadio;
            TvPairButton = tvPairButton;
            TvPairDot = tvPairDot;
            TvPairLabel = tvPairLabel;
            TvHintLabel = tvHintLabel;
            TvHintBorder = tvHintBorder;
            TvHintPanel = tvHintPanel;
            TvConnectButton = tvConnectButton;
            TvDisconnectButton = tvDisconnectButton;
            TvIconPath = tvIconPath;
            TvAddressLabel = tvAddressLabel;
            LanPortBox = lanPortBox;
            LanPinBox = lanPinBox;
            LanPinPlaceholderText = lanPinPlaceholderText;
            CopyObsUrlButton = copyObsUrlButton;
            PairingCodeBox = pairingCodeBox;
            CopyLanUrlButton = copyLanUrlButton;
            LanUrlBox = lanUrlBox;
            TvTokenBorder = tvTokenBorder;
            TvPreviewImage = tvPreviewImage;
            TvPreviewLabel = tvPreviewLabel;
            OverlayVisualStyleCombo = overlayVisualStyleCombo;
            // Assignments follow declaration order exactly, one per field. Adding a control means
            // adding a field, a parameter and an assignment at matching positions.
            OverlayFontSizeSlider = overlayFontSizeSlider;
            OverlayMaxWidthSlider = overlayMaxWidthSlider;
            OverlaySettingsSlider = overlaySettingsSlider;
            SpeakerLayoutCombo = speakerLayoutCombo;
            SpeakerColorCombo = speakerColorCombo;
            AutoBorderlessCheck = autoBorderlessCheck;
            ShowEnglishCheck = showEnglishCheck;
            OverlayDisplayModeCombo = overlayDisplayModeCombo;
            SourceCoverStyleCombo = sourceCoverStyleCombo;
            SubtitleScrollModeCombo = subtitleScrollModeCombo;
            HistoryScaleStepSlider = historyScaleStepSlider;
            HistoryFadeStepSlider = historyFadeStepSlider;
            OverlayBorder = overlayBorder;
            OverlayPreviewBorder = overlayPreviewBorder;
            OverlayTitleText = overlayTitleText;
            OverlaySubtitleText = overlaySubtitleText;
            OverlayCaptionText = overlayCaptionText;
            OverlayFooterText = overlayFooterText;
            OverlayBadgeText = overlayBadgeText;
            TvVisualStyleCombo = tvVisualStyleCombo;
            ThemeIntensitySlider = themeIntensitySlider;
            ThemeLabel = themeLabel;
            AdvancedPanel = advancedPanel;
            TvBgOpacitySlider = tvBgOpacitySlider;
            TvBgOpacityValueText = tvBgOpacityValueText;
            TvSpeakerLayoutCombo = tvSpeakerLayoutCombo;
            TvSpeakerColorCombo = tvSpeakerColorCombo;
            TvSubWidthCombo = tvSubWidthCombo;
            TvShowSourceCheck = tvShowSourceCheck;
            TvSubModeCombo = tvSubModeCombo;
            SampleRateLabel = sampleRateLabel;
            LatencyLabel = latencyLabel;
            LatencySlider = latencySlider;
            BufferLabel = bufferLabel;
            BufferValueLabel = bufferValueLabel;
            TvScrollModeCombo = tvScrollModeCombo;
            FooterPanel = footerPanel;
            TvHistoryScaleStepSlider = tvHistoryScaleStepSlider;
            TvHistoryScaleStepValueText = tvHistoryScaleStepValueText;
            TvHistoryFadeStepSlider = tvHistoryFadeStepSlider;
            TvHistoryFadeStepValueText = tvHistoryFadeStepValueText;
            TvKeepLastCombo = tvKeepLastCombo;
            TvVoiceVolumeValueText = tvVoiceVolumeValueText;
            // This is the last of the 95 assignments; after it, the object holds every reference
            // it will ever have.
            TvVoiceVolumeSlider = tvVoiceVolumeSlider;
        }
    }
}
