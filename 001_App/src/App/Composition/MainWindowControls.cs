namespace App.Composition
{
    /// <summary>
    /// Stores references to existing main-window controls so composition code can reach them
    /// without the window class. It creates, wires and validates nothing.
    /// </summary>
    public sealed class MainWindowControls
    {
        /// <summary>
        /// The fields are readonly, so each reference is fixed at construction. The controls
        /// themselves stay mutable and live in the WPF tree, and WPF lets them be touched only from
        /// the thread of the dispatcher that owns them.
        /// </summary>
        public readonly global::System.Windows.Controls.Grid RootGrid;
        /// <summary>
        /// StatusDot, TvStatusDot and TvPairDot are all Ellipse, so the compiler will not catch a
        /// mix-up between them. Check the field name whenever a status colour is set.
        /// </summary>
        public readonly global::System.Windows.Shapes.Ellipse StatusDot;
        public readonly global::System.Windows.Controls.TextBlock StatusText;
        public readonly global::System.Windows.Controls.ComboBox BackendSelector;
        /// <summary>
        /// HostInput is one of five TextBox fields. Each is told apart only by its name.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBox HostInput;
        /// <summary>
        /// ConnectButton and DisconnectButton have the same type and are adjacent parameters, so
        /// swapping them compiles and inverts the two actions.
        /// </summary>
        public readonly global::System.Windows.Controls.Button ConnectButton;
        public readonly global::System.Windows.Controls.Button DisconnectButton;
        public readonly global::System.Windows.Controls.TextBlock ConnectionLabel;
        public readonly global::System.Windows.Controls.Button RefreshButton;
        public readonly global::System.Windows.Controls.TextBlock RefreshLabel;
        public readonly global::System.Windows.Controls.Button CopyButton;
        public readonly global::System.Windows.Controls.Border StatusBorder;
        public readonly global::System.Windows.Controls.Border ContentBorder;
        public readonly global::System.Windows.Controls.Grid ContentGrid;
        public readonly global::System.Windows.Controls.StackPanel LeftPanel;
        public readonly global::System.Windows.Controls.StackPanel RightPanel;
        public readonly global::System.Windows.Controls.ComboBox LanguageSelector;
        public readonly global::System.Windows.Controls.StackPanel VoicePanel;
        public readonly global::System.Windows.Controls.TextBlock VoiceLabel;
        public readonly global::System.Windows.Controls.CheckBox EnableVoiceCheck;
        public readonly global::System.Windows.Controls.Button InstallButton;
        public readonly global::System.Windows.Controls.TextBlock InstallLabel;
        public readonly global::System.Windows.Controls.Grid TvStatusGrid;
        public readonly global::System.Windows.Shapes.Ellipse TvStatusDot;
        public readonly global::System.Windows.Controls.TextBlock TvStatusText;
        public readonly global::System.Windows.Controls.Button TvRefreshButton;
        public readonly global::System.Windows.Controls.TextBlock TvRefreshLabel;
        public readonly global::System.Windows.Controls.Border TvBorder;
        public readonly global::System.Windows.Controls.StackPanel TvPanel;
        /// <summary>
        /// TvModeRadio is the only RadioButton here. Its grouping with other radio buttons comes
        /// from the window, not from this class.
        /// </summary>
        public readonly global::System.Windows.Controls.RadioButton TvModeRadio;
        public readonly global::System.Windows.Controls.Button TvPairButton;
        public readonly global::System.Windows.Shapes.Ellipse TvPairDot;
        public readonly global::System.Windows.Controls.TextBlock TvPairLabel;
        /// <summary>
        /// TvHintLabel, TvHintBorder and TvHintPanel are three different element types for one hint
        /// area. Changing visibility on one of them does not change the others.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBlock TvHintLabel;
        public readonly global::System.Windows.Controls.Border TvHintBorder;
        public readonly global::System.Windows.Controls.StackPanel TvHintPanel;
        /// <summary>
        /// TvConnectButton and TvDisconnectButton follow the same adjacent same-type pattern as the
        /// main connect pair, so the order of the two arguments matters.
        /// </summary>
        public readonly global::System.Windows.Controls.Button TvConnectButton;
        public readonly global::System.Windows.Controls.Button TvDisconnectButton;
        /// <summary>
        /// This is System.Windows.Shapes.Path. Full qualification keeps it from resolving to
        /// System.IO.Path where both namespaces are imported.
        /// </summary>
        public readonly global::System.Windows.Shapes.Path TvIconPath;
        public readonly global::System.Windows.Controls.TextBlock TvAddressLabel;
        /// <summary>
        /// TvAddressInput, TvPortInput, TvNameInput and TvTokenInput are all TextBox. A port typed
        /// here is raw text until the code reading it parses it.
        /// </summary>
        public readonly global::System.Windows.Controls.TextBox TvAddressInput;
        public readonly global::System.Windows.Controls.TextBox TvPortInput;
        public readonly global::System.Windows.Controls.TextBlock TvPortLabel;
        public readonly global::System.Windows.Controls.Button TvScanButton;
        public readonly global::System.Windows.Controls.TextBox TvNameInput;
        public readonly global::System.Windows.Controls.Button TvSaveButton;
        public readonly global::System.Windows.Controls.TextBox TvTokenInput;
        public readonly global::System.Windows.Controls.Border TvTokenBorder;
        public readonly global::System.Windows.Controls.Image TvPreviewImage;
        public readonly global::System.Windows.Controls.TextBlock TvPreviewLabel;
        public readonly global::System.Windows.Controls.ComboBox TvResolutionSelector;
        /// <summary>
        /// Volume, pitch and speed are three adjacent Slider parameters. A swapped argument
        /// compiles and binds one slider's value to another setting.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider VolumeSlider;
        public readonly global::System.Windows.Controls.Slider PitchSlider;
        public readonly global::System.Windows.Controls.Slider SpeedSlider;
        public readonly global::System.Windows.Controls.ComboBox VoiceSelector;
        public readonly global::System.Windows.Controls.ComboBox ModelSelector;
        public readonly global::System.Windows.Controls.CheckBox AutoStartCheck;
        public readonly global::System.Windows.Controls.CheckBox ShowOverlayCheck;
        /// <summary>
        /// The overlay position, style and font selectors are consecutive ComboBox parameters and
        /// are just as easy to misorder.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox OverlayPositionSelector;
        public readonly global::System.Windows.Controls.ComboBox OverlayStyleSelector;
        public readonly global::System.Windows.Controls.ComboBox OverlayFontSelector;
        public readonly global::System.Windows.Controls.Slider OverlayOpacitySlider;
        public readonly global::System.Windows.Controls.Slider OverlayScaleSlider;
        public readonly global::System.Windows.Controls.Border OverlayBorder;
        public readonly global::System.Windows.Controls.Border OverlayPreviewBorder;
        /// <summary>
        /// The five overlay text fields share the OutlinedTextBlock type and sit next to each
        /// other. Title, subtitle, caption, footer and badge are told apart only by position in the
        /// constructor call.
        /// </summary>
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayTitleText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlaySubtitleText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayCaptionText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayFooterText;
        public readonly global::PS5Translator.Windows.Controls.OutlinedTextBlock OverlayBadgeText;
        public readonly global::System.Windows.Controls.ComboBox ThemeSelector;
        public readonly global::System.Windows.Controls.Slider ThemeIntensitySlider;
        public readonly global::System.Windows.Controls.TextBlock ThemeLabel;
        public readonly global::System.Windows.Controls.StackPanel AdvancedPanel;
        public readonly global::System.Windows.Controls.Slider AdvancedSlider;
        public readonly global::System.Windows.Controls.TextBlock AdvancedLabel;
        public readonly global::System.Windows.Controls.ComboBox QualitySelector;
        /// <summary>
        /// QualitySelector, ChunkSizeSelector, DeviceSelector, SampleRateSelector and
        /// BufferSelector are all ComboBox. Give them as named arguments when the constructor call
        /// is edited.
        /// </summary>
        public readonly global::System.Windows.Controls.ComboBox ChunkSizeSelector;
        public readonly global::System.Windows.Controls.ComboBox DeviceSelector;
        public readonly global::System.Windows.Controls.CheckBox NoiseFilterCheck;
        public readonly global::System.Windows.Controls.ComboBox SampleRateSelector;
        public readonly global::System.Windows.Controls.TextBlock SampleRateLabel;
        public readonly global::System.Windows.Controls.TextBlock LatencyLabel;
        /// <summary>
        /// LatencySlider sits between two TextBlocks, and the labels around it are not tied to it
        /// by type. Which label shows its value is decided elsewhere.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider LatencySlider;
        public readonly global::System.Windows.Controls.TextBlock BufferLabel;
        public readonly global::System.Windows.Controls.TextBlock BufferValueLabel;
        public readonly global::System.Windows.Controls.ComboBox BufferSelector;
        public readonly global::System.Windows.Controls.StackPanel FooterPanel;
        /// <summary>
        /// The footer group holds three Sliders and four TextBlocks in alternating order. Keep the
        /// parameter list, the field list and the call site in the same order.
        /// </summary>
        public readonly global::System.Windows.Controls.Slider FooterSlider;
        public readonly global::System.Windows.Controls.TextBlock FooterLabel;
        public readonly global::System.Windows.Controls.Slider FooterValueSlider;
        public readonly global::System.Windows.Controls.TextBlock FooterValueLabel;
        public readonly global::System.Windows.Controls.ComboBox FooterSelector;
        public readonly global::System.Windows.Controls.TextBlock FooterHintLabel;
        public readonly global::System.Windows.Controls.Slider FooterHintSlider;

        /// <summary>
        /// All parameters are positional and none is checked for null. A null control is stored as
        /// is and fails only where its field is first used. Named arguments at the call site guard
        /// against silent swaps between same-typed neighbours.
        /// </summary>
        public MainWindowControls(
            global::System.Windows.Controls.Grid rootGrid,
            global::System.Windows.Shapes.Ellipse statusDot,
            global::System.Windows.Controls.TextBlock statusText,
            global::System.Windows.Controls.ComboBox backendSelector,
            global::System.Windows.Controls.TextBox hostInput,
            global::System.Windows.Controls.Button connectButton,
            global::System.Windows.Controls.Button disconnectButton,
            global::System.Windows.Controls.TextBlock connectionLabel,
            global::System.Windows.Controls.Button refreshButton,
            global::System.Windows.Controls.TextBlock refreshLabel,
            global::System.Windows.Controls.Button copyButton,
            global::System.Windows.Controls.Border statusBorder,
            global::System.Windows.Controls.Border contentBorder,
            global::System.Windows.Controls.Grid contentGrid,
            global::System.Windows.Controls.StackPanel leftPanel,
            global::System.Windows.Controls.StackPanel rightPanel,
            global::System.Windows.Controls.ComboBox languageSelector,
            global::System.Windows.Controls.StackPanel voicePanel,
            global::System.Windows.Controls.TextBlock voiceLabel,
            global::System.Windows.Controls.CheckBox enableVoiceCheck,
            global::System.Windows.Controls.Button installButton,
            global::System.Windows.Controls.TextBlock installLabel,
            global::System.Windows.Controls.Grid tvStatusGrid,
            global::System.Windows.Shapes.Ellipse tvStatusDot,
            global::System.Windows.Controls.TextBlock tvStatusText,
            global::System.Windows.Controls.Button tvRefreshButton,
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
            global::System.Windows.Controls.TextBox tvAddressInput,
            global::System.Windows.Controls.TextBox tvPortInput,
            global::System.Windows.Controls.TextBlock tvPortLabel,
            global::System.Windows.Controls.Button tvScanButton,
            global::System.Windows.Controls.TextBox tvNameInput,
            global::System.Windows.Controls.Button tvSaveButton,
            global::System.Windows.Controls.TextBox tvTokenInput,
            global::System.Windows.Controls.Border tvTokenBorder,
            global::System.Windows.Controls.Image tvPreviewImage,
            global::System.Windows.Controls.TextBlock tvPreviewLabel,
            global::System.Windows.Controls.ComboBox tvResolutionSelector,
            global::System.Windows.Controls.Slider volumeSlider,
            global::System.Windows.Controls.Slider pitchSlider,
            global::System.Windows.Controls.Slider speedSlider,
            global::System.Windows.Controls.ComboBox voiceSelector,
            global::System.Windows.Controls.ComboBox modelSelector,
            global::System.Windows.Controls.CheckBox autoStartCheck,
            global::System.Windows.Controls.CheckBox showOverlayCheck,
            global::System.Windows.Controls.ComboBox overlayPositionSelector,
            global::System.Windows.Controls.ComboBox overlayStyleSelector,
            global::System.Windows.Controls.ComboBox overlayFontSelector,
            global::System.Windows.Controls.Slider overlayOpacitySlider,
            global::System.Windows.Controls.Slider overlayScaleSlider,
            global::System.Windows.Controls.Border overlayBorder,
            global::System.Windows.Controls.Border overlayPreviewBorder,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayTitleText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlaySubtitleText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayCaptionText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayFooterText,
            global::PS5Translator.Windows.Controls.OutlinedTextBlock overlayBadgeText,
            global::System.Windows.Controls.ComboBox themeSelector,
            global::System.Windows.Controls.Slider themeIntensitySlider,
            global::System.Windows.Controls.TextBlock themeLabel,
            global::System.Windows.Controls.StackPanel advancedPanel,
            global::System.Windows.Controls.Slider advancedSlider,
            global::System.Windows.Controls.TextBlock advancedLabel,
            global::System.Windows.Controls.ComboBox qualitySelector,
            global::System.Windows.Controls.ComboBox chunkSizeSelector,
            global::System.Windows.Controls.ComboBox deviceSelector,
            global::System.Windows.Controls.CheckBox noiseFilterCheck,
            global::System.Windows.Controls.ComboBox sampleRateSelector,
            global::System.Windows.Controls.TextBlock sampleRateLabel,
            global::System.Windows.Controls.TextBlock latencyLabel,
            global::System.Windows.Controls.Slider latencySlider,
            global::System.Windows.Controls.TextBlock bufferLabel,
            global::System.Windows.Controls.TextBlock bufferValueLabel,
            global::System.Windows.Controls.ComboBox bufferSelector,
            global::System.Windows.Controls.StackPanel footerPanel,
            global::System.Windows.Controls.Slider footerSlider,
            global::System.Windows.Controls.TextBlock footerLabel,
            global::System.Windows.Controls.Slider footerValueSlider,
            global::System.Windows.Controls.TextBlock footerValueLabel,
            global::System.Windows.Controls.ComboBox footerSelector,
            global::System.Windows.Controls.TextBlock footerHintLabel,
            global::System.Windows.Controls.Slider footerHintSlider)
        {
            // When adding a control, add its field, parameter and assignment together. A readonly
            // field left unassigned stays null and draws only a compiler warning.
            RootGrid = rootGrid;
            StatusDot = statusDot;
            StatusText = statusText;
            BackendSelector = backendSelector;
            HostInput = hostInput;
            ConnectButton = connectButton;
            DisconnectButton = disconnectButton;
            ConnectionLabel = connectionLabel;
            RefreshButton = refreshButton;
            RefreshLabel = refreshLabel;
            CopyButton = copyButton;
            StatusBorder = statusBorder;
            ContentBorder = contentBorder;
            ContentGrid = contentGrid;
            LeftPanel = leftPanel;
            RightPanel = rightPanel;
            LanguageSelector = languageSelector;
            VoicePanel = voicePanel;
            VoiceLabel = voiceLabel;
            EnableVoiceCheck = enableVoiceCheck;
            InstallButton = installButton;
            InstallLabel = installLabel;
            TvStatusGrid = tvStatusGrid;
            TvStatusDot = tvStatusDot;
            TvStatusText = tvStatusText;
            TvRefreshButton = tvRefreshButton;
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
            TvAddressInput = tvAddressInput;
            TvPortInput = tvPortInput;
            TvPortLabel = tvPortLabel;
            TvScanButton = tvScanButton;
            TvNameInput = tvNameInput;
            TvSaveButton = tvSaveButton;
            TvTokenInput = tvTokenInput;
            TvTokenBorder = tvTokenBorder;
            TvPreviewImage = tvPreviewImage;
            TvPreviewLabel = tvPreviewLabel;
            TvResolutionSelector = tvResolutionSelector;
            VolumeSlider = volumeSlider;
            PitchSlider = pitchSlider;
            SpeedSlider = speedSlider;
            VoiceSelector = voiceSelector;
            ModelSelector = modelSelector;
            AutoStartCheck = autoStartCheck;
            ShowOverlayCheck = showOverlayCheck;
            OverlayPositionSelector = overlayPositionSelector;
            OverlayStyleSelector = overlayStyleSelector;
            OverlayFontSelector = overlayFontSelector;
            OverlayOpacitySlider = overlayOpacitySlider;
            OverlayScaleSlider = overlayScaleSlider;
            OverlayBorder = overlayBorder;
            OverlayPreviewBorder = overlayPreviewBorder;
            OverlayTitleText = overlayTitleText;
            OverlaySubtitleText = overlaySubtitleText;
            OverlayCaptionText = overlayCaptionText;
            OverlayFooterText = overlayFooterText;
            OverlayBadgeText = overlayBadgeText;
            ThemeSelector = themeSelector;
            ThemeIntensitySlider = themeIntensitySlider;
            ThemeLabel = themeLabel;
            AdvancedPanel = advancedPanel;
            AdvancedSlider = advancedSlider;
            AdvancedLabel = advancedLabel;
            QualitySelector = qualitySelector;
            ChunkSizeSelector = chunkSizeSelector;
            DeviceSelector = deviceSelector;
            NoiseFilterCheck = noiseFilterCheck;
            SampleRateSelector = sampleRateSelector;
            SampleRateLabel = sampleRateLabel;
            LatencyLabel = latencyLabel;
            LatencySlider = latencySlider;
            BufferLabel = bufferLabel;
            BufferValueLabel = bufferValueLabel;
            BufferSelector = bufferSelector;
            FooterPanel = footerPanel;
            FooterSlider = footerSlider;
            FooterLabel = footerLabel;
            FooterValueSlider = footerValueSlider;
            FooterValueLabel = footerValueLabel;
            FooterSelector = footerSelector;
            FooterHintLabel = footerHintLabel;
            FooterHintSlider = footerHintSlider;
        }
    }
}
