/*
 * Two sealed holder classes let the voice and TTS settings code receive what it needs as two
 * objects instead of reaching into a window. VoiceSettingsView carries the WPF controls of the
 * settings panel: play mode, engine, voice, rate, volume, overlap and catch-up controls, plus
 * install, uninstall and status elements for the VieNeu, VieNeu Turbo and Piper runtimes.
 * TtsModuleHost carries shared services and host callbacks such as dispatcher, HTTP client,
 * speaker and installers. Both only copy constructor arguments into readonly fields, so neither
 * holds logic or needs calls in any particular order.
 */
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
    /// Each field is readonly, so the view always points at the controls it was built with. The
    /// controls themselves stay mutable WPF objects, so their text, values and visibility can still
    /// change.
    /// </summary>
    public sealed class VoiceSettingsView
    {
        public readonly ComboBox PlayModeCombo;
        public readonly CheckBox TtsEnabledCheck;
        public readonly CheckBox VoiceOnlyHideSubtitlesCheck;
        public readonly CheckBox LiveAudioSpeakCheck;
        public readonly ComboBox TtsEngineCombo;
        public readonly StackPanel RateRow;
        public readonly StackPanel PitchRow;
        public readonly TextBlock RateLabel;
        /// <summary>
        /// Slider values and their text readouts are separate fields. Nothing here links a slider
        /// to its label, so whatever code changes a slider must also update the matching TextBlock.
        /// </summary>
        public readonly TextBlock TtsSpeechRateValueText;
        public readonly Slider TtsSpeechRateSlider;
        public readonly TextBlock TtsVolumeValueText;
        public readonly Slider TtsVolumeSlider;
        public readonly ComboBox TtsRouteCombo;
        public readonly ComboBox TtsVoiceCombo;
        public readonly CheckBox TtsMultiVoiceCheck;
        public readonly CheckBox TtsSpeakSpeakerCheck;
        public readonly CheckBox TtsAutoSpeedLongLinesCheck;
        public readonly ComboBox TtsOverlapModeCombo;
        public readonly TextBlock TtsQueueCatchUpValueText;
        public readonly Slider TtsQueueCatchUpSlider;
        public readonly TextBlock VolumeValueText;
        /// <summary>
        /// ContentHost is typed as the FrameworkElement base class, so any WPF element can fill
        /// this slot, but only the members FrameworkElement exposes are available without a cast.
        /// </summary>
        public readonly WpfFrameworkElement ContentHost;
        /// <summary>
        /// The standard and high tier radios are two separate references. Whether they act as one
        /// exclusive group depends on how they are grouped in the visual tree, not on this class.
        /// </summary>
        public readonly RadioButton VieNeuStandardTierRadio;
        public readonly RadioButton VieNeuHighTierRadio;
        public readonly Button InstallVieNeuButton;
        public readonly System.Windows.Shapes.Path InstallVieNeuIcon;
        public readonly TextBlock InstallVieNeuLabel;
        public readonly Button UninstallVieNeuNanoButton;
        public readonly System.Windows.Shapes.Ellipse VieNeuStatusDot;
        public readonly TextBlock StopLabel;
        public readonly Button InstallVieNeuTurboButton;
        public readonly System.Windows.Shapes.Path InstallVieNeuTurboIcon;
        public readonly TextBlock InstallVieNeuTurboLabel;
        public readonly Button UninstallVieNeuTurboButton;
        public readonly System.Windows.Shapes.Ellipse VieNeuTurboStatusDot;
        public readonly TextBlock VieNeuTurboStatusText;
        public readonly Border StatusBorder;
        public readonly TextBlock StatusLabel;
        public readonly Button InstallPiperButton;
        public readonly System.Windows.Shapes.Path InstallPiperIcon;
        public readonly TextBlock InstallPiperLabel;
        public readonly Button UninstallPiperButton;
        public readonly System.Windows.Shapes.Ellipse PiperStatusDot;
        public readonly TextBlock PiperStatusText;
        public readonly TextBlock VieNeuStatusText;
        public readonly WrapPanel TagPanel;
        public readonly ItemsControl TagList;

        /// <summary>
        /// Arguments are matched by position, and many share a type such as TextBlock, CheckBox or
        /// Button. Swapping two of them still compiles and silently wires the wrong control, so
        /// keep the caller's argument order aligned with this list.
        /// </summary>
        public VoiceSettingsView(
            ComboBox playModeCombo,
            CheckBox ttsEnabledCheck,
            CheckBox voiceOnlyHideSubtitlesCheck,
            CheckBox liveAudioSpeakCheck,
            ComboBox ttsEngineCombo,
            StackPanel rateRow,
            StackPanel pitchRow,
            TextBlock rateLabel,
            TextBlock ttsSpeechRateValueText,
            Slider ttsSpeechRateSlider,
            TextBlock ttsVolumeValueText,
            Slider ttsVolumeSlider,
            ComboBox ttsRouteCombo,
            ComboBox ttsVoiceCombo,
            CheckBox ttsMultiVoiceCheck,
            CheckBox ttsSpeakSpeakerCheck,
            CheckBox ttsAutoSpeedLongLinesCheck,
            ComboBox ttsOverlapModeCombo,
            TextBlock ttsQueueCatchUpValueText,
            Slider ttsQueueCatchUpSlider,
            TextBlock volumeValueText,
            WpfFrameworkElement contentHost,
            RadioButton vieNeuStandardTierRadio,
            RadioButton vieNeuHighTierRadio,
            Button installVieNeuButton,
            System.Windows.Shapes.Path installVieNeuIcon,
            TextBlock installVieNeuLabel,
            Button uninstallVieNeuNanoButton,
            System.Windows.Shapes.Ellipse vieNeuStatusDot,
            TextBlock stopLabel,
            Button installVieNeuTurboButton,
            System.Windows.Shapes.Path installVieNeuTurboIcon,
            TextBlock installVieNeuTurboLabel,
            Button uninstallVieNeuTurboButton,
            System.Windows.Shapes.Ellipse vieNeuTurboStatusDot,
            TextBlock vieNeuTurboStatusText,
            Border statusBorder,
            TextBlock statusLabel,
            Button installPiperButton,
            System.Windows.Shapes.Path installPiperIcon,
            TextBlock installPiperLabel,
            Button uninstallPiperButton,
            System.Windows.Shapes.Ellipse piperStatusDot,
            TextBlock piperStatusText,
            TextBlock vieNeuStatusText,
            WrapPanel tagPanel,
            ItemsControl tagList)
        {
            // Each argument is stored unchanged with no null check, so a null argument becomes a
            // null field, and any failure only appears where that field is first used.
            this.PlayModeCombo = playModeCombo;
            this.TtsEnabledCheck = ttsEnabledCheck;
            this.VoiceOnlyHideSubtitlesCheck = voiceOnlyHideSubtitlesCheck;
            this.LiveAudioSpeakCheck = liveAudioSpeakCheck;
            this.TtsEngineCombo = ttsEngineCombo;
            this.RateRow = rateRow;
            this.PitchRow = pitchRow;
            this.RateLabel = rateLabel;
            this.TtsSpeechRateValueText = ttsSpeechRateValueText;
            this.TtsSpeechRateSlider = ttsSpeechRateSlider;
            this.TtsVolumeValueText = ttsVolumeValueText;
            this.TtsVolumeSlider = ttsVolumeSlider;
            this.TtsRouteCombo = ttsRouteCombo;
            this.TtsVoiceCombo = ttsVoiceCombo;
            this.TtsMultiVoiceCheck = ttsMultiVoiceCheck;
            this.TtsSpeakSpeakerCheck = ttsSpeakSpeakerCheck;
            this.TtsAutoSpeedLongLinesCheck = ttsAutoSpeedLongLinesCheck;
            this.TtsOverlapModeCombo = ttsOverlapModeCombo;
            this.TtsQueueCatchUpValueText = ttsQueueCatchUpValueText;
            this.TtsQueueCatchUpSlider = ttsQueueCatchUpSlider;
            this.VolumeValueText = volumeValueText;
            this.ContentHost = contentHost;
            this.VieNeuStandardTierRadio = vieNeuStandardTierRadio;
            this.VieNeuHighTierRadio = vieNeuHighTierRadio;
            this.InstallVieNeuButton = installVieNeuButton;
            this.InstallVieNeuIcon = installVieNeuIcon;
            this.InstallVieNeuLabel = installVieNeuLabel;
            this.UninstallVieNeuNanoButton = uninstallVieNeuNanoButton;
            this.VieNeuStatusDot = vieNeuStatusDot;
            this.StopLabel = stopLabel;
            this.InstallVieNeuTurboButton = installVieNeuTurboButton;
            this.InstallVieNeuTurboIcon = installVieNeuTurboIcon;
            this.InstallVieNeuTurboLabel = installVieNeuTurboLabel;
            this.UninstallVieNeuTurboButton = uninstallVieNeuTurboButton;
            this.VieNeuTurboStatusDot = vieNeuTurboStatusDot;
            this.VieNeuTurboStatusText = vieNeuTurboStatusText;
            this.StatusBorder = statusBorder;
            this.StatusLabel = statusLabel;
            this.InstallPiperButton = installPiperButton;
            this.InstallPiperIcon = installPiperIcon;
            this.InstallPiperLabel = installPiperLabel;
            this.UninstallPiperButton = uninstallPiperButton;
            this.PiperStatusDot = piperStatusDot;
            this.PiperStatusText = piperStatusText;
            this.VieNeuStatusText = vieNeuStatusText;
            this.TagPanel = tagPanel;
            this.TagList = tagList;
        }
    }

    /// <summary>
    /// A bundle of services and callbacks handed to the TTS module. Behaviour that belongs to the
    /// owning window is passed in as delegates, so the module can trigger saves, resets and overlay
    /// refreshes without a reference to the window type.
    /// </summary>
    public sealed class TtsModuleHost
    {
        /// <summary>
        /// WPF objects may only be touched on the thread that owns their dispatcher. Work that
        /// finishes on another thread, such as an HTTP download or an install, should go through
        /// this dispatcher before it updates UI elements.
        /// </summary>
        public readonly Dispatcher UiDispatcher;
        /// <summary>
        /// The HttpClient is passed in rather than created here, so its lifetime is managed by
        /// whoever builds the host.
        /// </summary>
        public readonly HttpClient Http;
        public readonly SubtitleSpeaker SubtitleSpeaker;
        public readonly DependencyInstaller DependencyInstaller;
        public readonly VoiceRuntimeInstaller VoiceRuntimeInstaller;
        /// <summary>
        /// These are delegates, not stored values, so each call reads the caller's current state.
        /// For example, IsLoadingUiSettings can return true while saved settings are being applied
        /// and false afterwards, with no need to rebuild the host.
        /// </summary>
        public readonly Func<string> ResolveGameId;
        public readonly Func<bool> IsWindowLoaded;
        public readonly Func<bool> IsLoadingUiSettings;
        /// <summary>
        /// Takes a resource key and returns the matching object, typed only as object. Callers must
        /// cast the result and must handle a missing or unexpected resource.
        /// </summary>
        public readonly Func<string, WpfObject> ResolveHostResource;
        /// <summary>
        /// The parameterless actions run host-side work chosen by the caller, such as a desktop
        /// overlay refresh or a settings save. They are stored as given and can be null if a null
        /// argument was passed.
        /// </summary>
        public readonly Action RefreshDesktopOverlay;
        public readonly Action ResetSynthesis;
        public readonly Action RefreshSpeakerControls;
        public readonly Action SaveUiSettings;
        public readonly Action HandleEngineReset;
        /// <summary>
        /// Reports a status message together with a tone value from TtsModuleStatusTone, so the
        /// host decides how the message is shown.
        /// </summary>
        public readonly Action<string, PS5Translator.Windows.Modules.TtsAndVoice.TtsModuleStatusTone> StatusChanged;

        /// <summary>
        /// The parameter is named findHostResource but is stored in the ResolveHostResource field.
        /// Callers passing named arguments must use the parameter name.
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
            // As in VoiceSettingsView, arguments are copied into fields one to one without
            // validation, so a null dispatcher, client or delegate is stored as null.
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
