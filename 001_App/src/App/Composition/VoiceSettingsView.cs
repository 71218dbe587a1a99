using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfObject = System.Object;

namespace App.Composition
{
    /// <summary>
    /// Holds references to controls created elsewhere. It creates, shows and validates nothing. The
    /// fields are readonly, so the references never change after construction, but the controls
    /// themselves stay mutable.
    /// </summary>
    public sealed class VoiceSettingsView
    {
        public readonly ComboBox VoiceComboBox;
        public readonly CheckBox MuteCheckBox;
        public readonly CheckBox AutoPlayCheckBox;
        public readonly CheckBox RepeatCheckBox;
        public readonly ComboBox LanguageComboBox;
        public readonly StackPanel RateRow;
        public readonly StackPanel PitchRow;
        public readonly TextBlock RateLabel;
        public readonly TextBlock PitchLabel;
        public readonly Slider RateSlider;
        public readonly TextBlock RateValueText;
        public readonly Slider PitchSlider;
        public readonly ComboBox DeviceComboBox;
        public readonly ComboBox OutputComboBox;
        public readonly CheckBox SpeakOnSelectCheckBox;
        public readonly CheckBox ShowHintsCheckBox;
        public readonly CheckBox SkipEmptyCheckBox;
        public readonly ComboBox VoiceStyleComboBox;
        public readonly TextBlock VolumeLabel;
        public readonly Slider VolumeSlider;
        public readonly TextBlock VolumeValueText;
        /// <summary>
        /// Typed as FrameworkElement, so any WPF element can serve as the content host.
        /// </summary>
        public readonly WpfFrameworkElement ContentHost;
        public readonly RadioButton MaleVoiceRadio;
        public readonly RadioButton FemaleVoiceRadio;
        public readonly Button PlayButton;
        public readonly System.Windows.Shapes.Path PlayIcon;
        public readonly TextBlock PlayLabel;
        public readonly Button StopButton;
        public readonly System.Windows.Shapes.Ellipse StopIndicator;
        public readonly TextBlock StopLabel;
        public readonly Button PreviewButton;
        public readonly System.Windows.Shapes.Path PreviewIcon;
        public readonly TextBlock PreviewLabel;
        public readonly Button TestButton;
        public readonly System.Windows.Shapes.Ellipse TestIndicator;
        public readonly TextBlock TestLabel;
        public readonly Border StatusBorder;
        public readonly TextBlock StatusLabel;
        public readonly Button SaveButton;
        public readonly System.Windows.Shapes.Path SaveIcon;
        public readonly TextBlock SaveLabel;
        public readonly Button ResetButton;
        public readonly System.Windows.Shapes.Ellipse ResetIndicator;
        public readonly TextBlock ResetLabel;
        public readonly TextBlock HintLabel;
        public readonly WrapPanel TagPanel;
        public readonly ItemsControl TagList;

        /// <summary>
        /// Arguments are positional, and many share a type: several ComboBox, CheckBox, TextBlock
        /// and Slider parameters. Swapping two of the same type still compiles and wires the wrong
        /// control, so keep call sites in the same order as this list.
        /// </summary>
        public VoiceSettingsView(
            ComboBox voiceComboBox,
            CheckBox muteCheckBox,
            CheckBox autoPlayCheckBox,
            CheckBox repeatCheckBox,
            ComboBox languageComboBox,
            StackPanel rateRow,
            StackPanel pitchRow,
            TextBlock rateLabel,
            TextBlock pitchLabel,
            Slider rateSlider,
            TextBlock rateValueText,
            Slider pitchSlider,
            ComboBox deviceComboBox,
            ComboBox outputComboBox,
            CheckBox speakOnSelectCheckBox,
            CheckBox showHintsCheckBox,
            CheckBox skipEmptyCheckBox,
            ComboBox voiceStyleComboBox,
            TextBlock volumeLabel,
            Slider volumeSlider,
            TextBlock volumeValueText,
            WpfFrameworkElement contentHost,
            RadioButton maleVoiceRadio,
            RadioButton femaleVoiceRadio,
            Button playButton,
            System.Windows.Shapes.Path playIcon,
            TextBlock playLabel,
            Button stopButton,
            System.Windows.Shapes.Ellipse stopIndicator,
            TextBlock stopLabel,
            Button previewButton,
            System.Windows.Shapes.Path previewIcon,
            TextBlock previewLabel,
            Button testButton,
            System.Windows.Shapes.Ellipse testIndicator,
            TextBlock testLabel,
            Border statusBorder,
            TextBlock statusLabel,
            Button saveButton,
            System.Windows.Shapes.Path saveIcon,
            TextBlock saveLabel,
            Button resetButton,
            System.Windows.Shapes.Ellipse resetIndicator,
            TextBlock resetLabel,
            TextBlock hintLabel,
            WrapPanel tagPanel,
            ItemsControl tagList)
        {
            this.VoiceComboBox = voiceComboBox;
            this.MuteCheckBox = muteCheckBox;
            this.AutoPlayCheckBox = autoPlayCheckBox;
            this.RepeatCheckBox = repeatCheckBox;
            this.LanguageComboBox = languageComboBox;
            this.RateRow = rateRow;
            this.PitchRow = pitchRow;
            this.RateLabel = rateLabel;
            this.PitchLabel = pitchLabel;
            this.RateSlider = rateSlider;
            this.RateValueText = rateValueText;
            this.PitchSlider = pitchSlider;
            this.DeviceComboBox = deviceComboBox;
            this.OutputComboBox = outputComboBox;
            this.SpeakOnSelectCheckBox = speakOnSelectCheckBox;
            this.ShowHintsCheckBox = showHintsCheckBox;
            this.SkipEmptyCheckBox = skipEmptyCheckBox;
            this.VoiceStyleComboBox = voiceStyleComboBox;
            this.VolumeLabel = volumeLabel;
            this.VolumeSlider = volumeSlider;
            this.VolumeValueText = volumeValueText;
            this.ContentHost = contentHost;
            this.MaleVoiceRadio = maleVoiceRadio;
            this.FemaleVoiceRadio = femaleVoiceRadio;
            this.PlayButton = playButton;
            this.PlayIcon = playIcon;
            this.PlayLabel = playLabel;
            this.StopButton = stopButton;
            this.StopIndicator = stopIndicator;
            this.StopLabel = stopLabel;
            this.PreviewButton = previewButton;
            this.PreviewIcon = previewIcon;
            this.PreviewLabel = previewLabel;
            this.TestButton = testButton;
            this.TestIndicator = testIndicator;
            this.TestLabel = testLabel;
            this.StatusBorder = statusBorder;
            this.StatusLabel = statusLabel;
            this.SaveButton = saveButton;
            this.SaveIcon = saveIcon;
            this.SaveLabel = saveLabel;
            this.ResetButton = resetButton;
            this.ResetIndicator = resetIndicator;
            this.ResetLabel = resetLabel;
            this.HintLabel = hintLabel;
            this.TagPanel = tagPanel;
            this.TagList = tagList;
        }
    }

    /// <summary>
    /// Bundles the services and callbacks the read-aloud module receives from its host. Every field
    /// is assigned once in the constructor and never reassigned.
    /// </summary>
    public sealed class TtsModuleHost
    {
        /// <summary>
        /// WPF controls may only be touched on the thread that owns them. Work started on other
        /// threads must go through this dispatcher before it reaches the view.
        /// </summary>
        public readonly Dispatcher UiDispatcher;
        /// <summary>
        /// This class never disposes the client, so whoever passed it in keeps ownership of its
        /// lifetime.
        /// </summary>
        public readonly HttpClient Http;
        public readonly SubtitleSpeaker SubtitleSpeaker;
        public readonly DependencyInstaller DependencyInstaller;
        public readonly VoiceRuntimeInstaller VoiceRuntimeInstaller;
        public readonly Func<string> ResolveGameId;
        /// <summary>
        /// Both flags are delegates, so each call reads the current state rather than a value
        /// captured at construction.
        /// </summary>
        public readonly Func<bool> IsWindowLoaded;
        public readonly Func<bool> IsLoadingUiSettings;
        public readonly Func<string, WpfObject> ResolveHostResource;
        public readonly Action RefreshDesktopOverlay;
        public readonly Action ResetSynthesis;
        public readonly Action RefreshSpeakerControls;
        public readonly Action SaveUiSettings;
        public readonly Action HandleEngineReset;
        /// <summary>
        /// Receives the status text together with its tone.
        /// </summary>
        public readonly Action<string, PS5Translator.Windows.Modules.TtsAndVoice.TtsModuleStatusTone> StatusChanged;

        /// <summary>
        /// The parameter is named findHostResource but is stored as ResolveHostResource, so callers
        /// using named arguments must use the parameter name. None of the fifteen arguments is
        /// checked for null. A null delegate is stored as is and throws NullReferenceException only
        /// when invoked.
        /// </summary>
        public TtsModuleHost(
            Dispatcher uiDispatcher,
            HttpClient http,
            SubtitleSpeaker subtitleSpeaker,
            DependencyInstaller dependencyInstaller,
            VoiceRuntimeInstaller voiceRuntimeInstaller,
            Func<string> resolveGameId,
            Func<bool> isWindowLoaded,
            Func<bool> isLoadingUiSettings,
            Func<string, WpfObject> findHostResource,
            Action refreshDesktopOverlay,
            Action resetSynthesis,
            Action refreshSpeakerControls,
            Action saveUiSettings,
            Action handleEngineReset,
            Action<string, PS5Translator.Windows.Modules.TtsAndVoice.TtsModuleStatusTone> statusChanged)
        {
            this.UiDispatcher = uiDispatcher;
            this.Http = http;
            this.SubtitleSpeaker = subtitleSpeaker;
            this.DependencyInstaller = dependencyInstaller;
            this.VoiceRuntimeInstaller = voiceRuntimeInstaller;
            this.ResolveGameId = resolveGameId;
            this.IsWindowLoaded = isWindowLoaded;
            this.IsLoadingUiSettings = isLoadingUiSettings;
            this.ResolveHostResource = findHostResource;
            this.RefreshDesktopOverlay = refreshDesktopOverlay;
            this.ResetSynthesis = resetSynthesis;
            this.RefreshSpeakerControls = refreshSpeakerControls;
            this.SaveUiSettings = saveUiSettings;
            this.HandleEngineReset = handleEngineReset;
            this.StatusChanged = statusChanged;
        }
    }
}
