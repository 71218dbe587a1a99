using System.Collections.Generic;

namespace App.Composition
{
    /// <summary>
    /// Delegates supplied by the window so other code can query and drive it without a reference to
    /// it. None is checked for null, so a missing one throws only when invoked.
    /// </summary>
    public sealed class MainWindowCallbacks
    {
        /// <summary>
        /// Work started off the UI thread has to go through this dispatcher before it touches
        /// window controls, because WPF objects reject calls from threads other than their owner's.
        /// </summary>
        public readonly global::System.Windows.Threading.Dispatcher UiDispatcher;

        public readonly global::System.Func<string> GetSelectedLanguage;

        public readonly global::System.Func<bool> IsVoiceEnabled;

        public readonly global::System.Func<bool> IsTvConnected;

        public readonly global::System.Func<bool> IsLanServerRunning;

        public readonly global::System.Action<bool> SetOverlayVisible;

        public readonly global::System.Func<bool> IsTvPaired;

        public readonly global::System.Func<(double X, double Y, bool Visible, int TestPhase)> GetOverlayPlacement;

        public readonly global::System.Func<PS5Translator.Core.Abstractions.NormalizedRect> GetOverlayRect;

        public readonly global::System.Func<(bool ShouldRun, bool HasPipeline, bool HasMirrorStream)> GetPipelineState;

        public readonly global::System.Func<bool> IsPs5StreamActive;

        public readonly global::System.Action<PS5Translator.Core.Abstractions.NormalizedRect> ApplyOverlayRect;

        public readonly global::System.Action<global::DictionaryCatalog.ClientHub> BindLanServer;

        /// <summary>
        /// Tuple element names are not part of a delegate's type. Any function returning (bool,
        /// string) fits, so the meaning of each element rests on its position.
        /// </summary>
        public readonly global::System.Func<global::System.Threading.Tasks.Task<(bool ShouldRun, string Status)>> ToggleTranslationPipeline;

        /// <summary>
        /// The caller supplies the token. Cancelling it is the only way this delegate offers to
        /// abandon the analysis.
        /// </summary>
        public readonly global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<(bool ShouldRun, int CapturedPackets, string DetailedStatus)>> ExecuteRemoteMenuAnalyze;

        public readonly global::System.Action RestartPipeline;

        public readonly global::System.Action StopPipeline;

        public readonly global::System.Func<string, object?> FindHostResource;

        public readonly global::System.Func<string, int, bool, global::System.Windows.Media.Brush> ResolveBrush;

        public readonly global::System.Action<string, string> ShowNotification;

        public readonly global::System.Func<PS5Translator.Core.LanServer.ConnectedTvDeviceInfo, global::DictionaryCatalog.ClientHub, bool> ShowOutdatedTvPrompt;

        /// <summary>
        /// The result is a nullable string, so callers must handle null. The inner delegate
        /// receives its own CancellationToken.
        /// </summary>
        public readonly global::System.Func<global::System.Windows.Window, string, int, string, global::System.Func<string, string, global::System.Action<string>, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>, string?> ShowTvInstallerWindow;

        /// <summary>
        /// Error is nullable. Read Success first rather than inferring failure from a null Error.
        /// </summary>
        public readonly global::System.Func<string, global::System.Func<string, global::System.Threading.Tasks.Task<(bool ShouldRun, string Status)>>, (bool Success, string? Error)> ShowAndroidPinPairingDialog;

        /// <summary>
        /// The whole result is nullable. A null result carries no device, playback entry or
        /// detection flag.
        /// </summary>
        public readonly global::System.Func<global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IReadOnlyList<global::ScreenTranslation.DeviceIdentity>>>, global::System.Func<IReadOnlyList<global::ScreenTranslation.TvDevice>>, (global::ScreenTranslation.DeviceIdentity Device, global::ScreenTranslation.TvDevice Playback, bool PlaybackDetected)?> ShowLanTvPickerDialog;

        public readonly global::System.Action ClosePanel;

        public readonly global::System.Action<string> LogStatus;

        public readonly global::System.Action<string, global::PS5Translator.Windows.Modules.TvAndLanCompanion.TvModuleStatusTone> SetTvModuleStatus;

        /// <summary>
        /// Arguments are stored in the order given. Many neighbours share the type
        /// Func&lt;bool&gt;, so a swapped pair compiles and answers the wrong question.
        /// </summary>
        public MainWindowCallbacks(
            global::System.Windows.Threading.Dispatcher uiDispatcher,
            global::System.Func<string> getSelectedLanguage,
            global::System.Func<bool> isVoiceEnabled,
            global::System.Func<bool> isTvConnected,
            global::System.Func<bool> isLanServerRunning,
            global::System.Action<bool> setOverlayVisible,
            global::System.Func<bool> isTvPaired,
            global::System.Func<(double X, double Y, bool Visible, int TestPhase)> getDesktopOverlayPlacementState,
            global::System.Func<PS5Translator.Core.Abstractions.NormalizedRect> getOverlayRect,
            global::System.Func<(bool ShouldRun, bool HasPipeline, bool HasMirrorStream)> getPipelineAndPs5StreamState,
            global::System.Func<bool> isPs5StreamActive,
            global::System.Action<PS5Translator.Core.Abstractions.NormalizedRect> applyOverlayRect,
            global::System.Action<global::DictionaryCatalog.ClientHub> bindLanServerToActivePipelines,
            global::System.Func<global::System.Threading.Tasks.Task<(bool ShouldRun, string Status)>> toggleTranslationPipelineAsync,
            global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<(bool ShouldRun, int CapturedPackets, string DetailedStatus)>> executeRemoteMenuAnalyzeAsync,
            global::System.Action restartPipeline,
            global::System.Action stopPipeline,
            global::System.Func<string, object?> findHostResource,
            global::System.Func<string, int, bool, global::System.Windows.Media.Brush> resolveBrush,
            global::System.Action<string, string> showNotification,
            global::System.Func<global::PS5Translator.Core.LanServer.ConnectedTvDeviceInfo, global::DictionaryCatalog.ClientHub, bool> showOutdatedTvPromptDialog,
            global::System.Func<global::System.Windows.Window, string, int, string, global::System.Func<string, string, global::System.Action<string>, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>, string?> showTvInstallerWindow,
            global::System.Func<string, global::System.Func<string, global::System.Threading.Tasks.Task<(bool ShouldRun, string Status)>>, (bool Success, string? Error)> showAndroidPinPairingDialog,
            global::System.Func<global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IReadOnlyList<global::ScreenTranslation.DeviceIdentity>>>, global::System.Func<IReadOnlyList<global::ScreenTranslation.TvDevice>>, (global::ScreenTranslation.DeviceIdentity Device, global::ScreenTranslation.TvDevice Playback, bool PlaybackDetected)?> showLanTvPickerDialog,
            global::System.Action closePanel,
            global::System.Action<string> logStatus,
            global::System.Action<string, global::PS5Translator.Windows.Modules.TvAndLanCompanion.TvModuleStatusTone> setTvModuleStatus)
        {
            UiDispatcher = uiDispatcher;
            GetSelectedLanguage = getSelectedLanguage;
            IsVoiceEnabled = isVoiceEnabled;
            IsTvConnected = isTvConnected;
            IsLanServerRunning = isLanServerRunning;
            SetOverlayVisible = setOverlayVisible;
            IsTvPaired = isTvPaired;
            GetOverlayPlacement = getDesktopOverlayPlacementState;
            GetOverlayRect = getOverlayRect;
            GetPipelineState = getPipelineAndPs5StreamState;
            IsPs5StreamActive = isPs5StreamActive;
            ApplyOverlayRect = applyOverlayRect;
            BindLanServer = bindLanServerToActivePipelines;
            ToggleTranslationPipeline = toggleTranslationPipelineAsync;
            ExecuteRemoteMenuAnalyze = executeRemoteMenuAnalyzeAsync;
            RestartPipeline = restartPipeline;
            StopPipeline = stopPipeline;
            FindHostResource = findHostResource;
            ResolveBrush = resolveBrush;
            ShowNotification = showNotification;
            ShowOutdatedTvPrompt = showOutdatedTvPromptDialog;
            ShowTvInstallerWindow = showTvInstallerWindow;
            ShowAndroidPinPairingDialog = showAndroidPinPairingDialog;
            ShowLanTvPickerDialog = showLanTvPickerDialog;
            ClosePanel = closePanel;
            LogStatus = logStatus;
            SetTvModuleStatus = setTvModuleStatus;
        }
    }
}
