/*
 * Bundles the main window's Dispatcher and 26 delegates into one immutable object, so code that
 * receives it can read window state, change a few values and open dialogs by invoking fields. The
 * constructor copies each argument into the matching readonly field in declaration order and
 * checks none of them. Every field keeps exactly what the caller passed for the object's lifetime.
 */
using System.Collections.Generic;

namespace App.Composition
{
    public sealed class MainWindowCallbacks
    {
        /// <summary>
        /// WPF objects may only be touched on the thread that owns their Dispatcher. This is the
        /// only Dispatcher field, so holders reach that thread through it, for example with Invoke
        /// or BeginInvoke.
        /// </summary>
        public readonly global::System.Windows.Threading.Dispatcher UiDispatcher;

        /// <summary>
        /// A Func field runs the supplied code again on each call, so its result can differ between
        /// calls; nothing in this class caches a value.
        /// </summary>
        public readonly global::System.Func<string> ResolveGameId;

        public readonly global::System.Func<bool> IsWindowLoaded;

        public readonly global::System.Func<bool> IsWindowVisible;

        /// <summary>
        /// IsLoadingUiSettings and SetLoadingUiSettings come from two separate arguments, so
        /// nothing in this class guarantees that they read and write the same flag.
        /// </summary>
        public readonly global::System.Func<bool> IsLoadingUiSettings;

        public readonly global::System.Action<bool> SetLoadingUiSettings;

        public readonly global::System.Func<bool> IsShutdownPending;

        /// <summary>
        /// Returns the placement as one named tuple, so AnchorX, AnchorY, AutoAlign and
        /// BottomMarginPx all come from a single call. It is assigned from the
        /// getDesktopOverlayPlacementState argument.
        /// </summary>
        public readonly global::System.Func<(double AnchorX, double AnchorY, bool AutoAlign, int BottomMarginPx)> GetOverlayPlacement;

        public readonly global::System.Func<PS5Translator.Core.Abstractions.NormalizedRect> GetSubtitleRoi;

        /// <summary>
        /// All three flags come from one invocation, so a caller that reads them gets values taken
        /// together rather than from three separate calls.
        /// </summary>
        public readonly global::System.Func<(bool IsLiveStreamRunning, bool IsMenuAnalyzing, bool IsRemotePlayRunning)> GetLiveStatusFlags;

        public readonly global::System.Func<bool> IsDesktopOverlayShown;

        /// <summary>
        /// Pairs with GetSubtitleRoi by type (NormalizedRect) only; the getter and setter are
        /// independent arguments.
        /// </summary>
        public readonly global::System.Action<PS5Translator.Core.Abstractions.NormalizedRect> SetSubtitleRoi;

        /// <summary>
        /// Receives a ClientHub and returns nothing, so the caller gets no result back from the
        /// bind.
        /// </summary>
        public readonly global::System.Action<global::DictionaryCatalog.ClientHub> BindLanServer;

        /// <summary>
        /// Takes no arguments and returns an awaitable tuple that carries the Running flag together
        /// with an Error string.
        /// </summary>
        public readonly global::System.Func<global::System.Threading.Tasks.Task<(bool Running, string Error)>> ToggleTranslationPipeline;

        /// <summary>
        /// The caller's CancellationToken is passed straight in. The result carries Success, a
        /// Published count and an Error string.
        /// </summary>
        public readonly global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<(bool Success, int Published, string Error)>> ExecuteRemoteMenuAnalyze;

        public readonly global::System.Action HideAllOverlays;

        public readonly global::System.Action RefreshTvOverlay;

        /// <summary>
        /// The return type is object?, so a lookup can yield null and callers must check it before
        /// casting.
        /// </summary>
        public readonly global::System.Func<string, object?> FindHostResource;

        public readonly global::System.Func<string, int, bool, global::System.Windows.Media.Brush> ResolveBrush;

        public readonly global::System.Action<string, string> ShowNotification;

        /// <summary>
        /// Receives both the device info and the ClientHub and returns a bool. What true means is
        /// decided by the supplied delegate.
        /// </summary>
        public readonly global::System.Func<PS5Translator.Core.LanServer.ConnectedTvDeviceInfo, global::DictionaryCatalog.ClientHub, bool> ShowOutdatedTvPrompt;

        /// <summary>
        /// The fifth parameter is an async worker that takes two strings, an Action&lt;string&gt;
        /// and a CancellationToken, and the window call is handed that worker. The whole call
        /// returns string?, which can be null.
        /// </summary>
        public readonly global::System.Func<global::System.Windows.Window, string, int, string, global::System.Func<string, string, global::System.Action<string>, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>, string?> ShowTvInstallerWindow;

        /// <summary>
        /// The outer call is synchronous: it returns (Success, Error) directly, while the
        /// string-to-Task callback it receives is asynchronous.
        /// </summary>
        public readonly global::System.Func<string, global::System.Func<string, global::System.Threading.Tasks.Task<(bool Succeeded, string Message)>>, (bool Success, string? Error)> ShowAndroidPinPairingDialog;

        /// <summary>
        /// Returns a nullable tuple, so callers must test for null before reading Device, Playback
        /// or PlaybackDetected. The first argument is a cancellable async source of DeviceIdentity
        /// lists, and the second is a synchronous source of TvDevice lists.
        /// </summary>
        public readonly global::System.Func<global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IReadOnlyList<global::ScreenTranslation.DeviceIdentity>>>, global::System.Func<IReadOnlyList<global::ScreenTranslation.TvDevice>>, (global::ScreenTranslation.DeviceIdentity Device, global::ScreenTranslation.TvDevice Playback, bool PlaybackDetected)?> ShowLanTvPickerDialog;

        public readonly global::System.Action RefreshTvSession;

        public readonly global::System.Action<string> LogStatus;

        /// <summary>
        /// Takes the message text together with a TvModuleStatusTone, so text and tone are set in
        /// one call.
        /// </summary>
        public readonly global::System.Action<string, global::PS5Translator.Windows.Modules.TvAndLanCompanion.TvModuleStatusTone> SetTvModuleStatus;

        /// <summary>
        /// Parameter order matches field order, and several adjacent parameters share a delegate
        /// type. For example, isWindowLoaded, isWindowVisible and isLoadingUiSettings are all
        /// Func&lt;bool&gt;, and hideAllOverlays and refreshTvOverlay are both Action. A swapped
        /// positional argument therefore compiles, and named arguments avoid that.
        /// </summary>
        public MainWindowCallbacks(
            global::System.Windows.Threading.Dispatcher uiDispatcher,
            global::System.Func<string> resolveGameId,
            global::System.Func<bool> isWindowLoaded,
            global::System.Func<bool> isWindowVisible,
            global::System.Func<bool> isLoadingUiSettings,
            global::System.Action<bool> setLoadingUiSettings,
            global::System.Func<bool> isShutdownPending,
            global::System.Func<(double AnchorX, double AnchorY, bool AutoAlign, int BottomMarginPx)> getDesktopOverlayPlacementState,
            global::System.Func<PS5Translator.Core.Abstractions.NormalizedRect> getSubtitleRoi,
            global::System.Func<(bool IsLiveStreamRunning, bool IsMenuAnalyzing, bool IsRemotePlayRunning)> getLiveStatusFlags,
            global::System.Func<bool> isDesktopOverlayShown,
            global::System.Action<PS5Translator.Core.Abstractions.NormalizedRect> setSubtitleRoi,
            global::System.Action<global::DictionaryCatalog.ClientHub> bindLanServerToActivePipelines,
            global::System.Func<global::System.Threading.Tasks.Task<(bool Running, string Error)>> toggleTranslationPipelineAsync,
            global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<(bool Success, int Published, string Error)>> executeRemoteMenuAnalyzeAsync,
            global::System.Action hideAllOverlays,
            global::System.Action refreshTvOverlay,
            global::System.Func<string, object?> findHostResource,
            global::System.Func<string, int, bool, global::System.Windows.Media.Brush> resolveBrush,
            global::System.Action<string, string> showNotification,
            global::System.Func<global::PS5Translator.Core.LanServer.ConnectedTvDeviceInfo, global::DictionaryCatalog.ClientHub, bool> showOutdatedTvPromptDialog,
            global::System.Func<global::System.Windows.Window, string, int, string, global::System.Func<string, string, global::System.Action<string>, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task>, string?> showTvInstallerWindow,
            global::System.Func<string, global::System.Func<string, global::System.Threading.Tasks.Task<(bool Succeeded, string Message)>>, (bool Success, string? Error)> showAndroidPinPairingDialog,
            global::System.Func<global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IReadOnlyList<global::ScreenTranslation.DeviceIdentity>>>, global::System.Func<IReadOnlyList<global::ScreenTranslation.TvDevice>>, (global::ScreenTranslation.DeviceIdentity Device, global::ScreenTranslation.TvDevice Playback, bool PlaybackDetected)?> showLanTvPickerDialog,
            global::System.Action refreshTvSession,
            global::System.Action<string> logStatus,
            global::System.Action<string, global::PS5Translator.Windows.Modules.TvAndLanCompanion.TvModuleStatusTone> setTvModuleStatus)
        {
            // No null checks are done. A null argument is stored and fails, with a
            // NullReferenceException, only when that field is invoked.
            UiDispatcher = uiDispatcher;
            ResolveGameId = resolveGameId;
            IsWindowLoaded = isWindowLoaded;
            IsWindowVisible = isWindowVisible;
            IsLoadingUiSettings = isLoadingUiSettings;
            SetLoadingUiSettings = setLoadingUiSettings;
            IsShutdownPending = isShutdownPending;
            // This is one of five fields whose name differs from its parameter:
            // getDesktopOverlayPlacementState is stored in GetOverlayPlacement.
            GetOverlayPlacement = getDesktopOverlayPlacementState;
            GetSubtitleRoi = getSubtitleRoi;
            GetLiveStatusFlags = getLiveStatusFlags;
            IsDesktopOverlayShown = isDesktopOverlayShown;
            SetSubtitleRoi = setSubtitleRoi;
            // bindLanServerToActivePipelines is stored as BindLanServer. The next two parameters
            // also drop their Async suffix in the field names, and showOutdatedTvPromptDialog
            // later becomes ShowOutdatedTvPrompt.
            BindLanServer = bindLanServerToActivePipelines;
            ToggleTranslationPipeline = toggleTranslationPipelineAsync;
            ExecuteRemoteMenuAnalyze = executeRemoteMenuAnalyzeAsync;
            HideAllOverlays = hideAllOverlays;
            RefreshTvOverlay = refreshTvOverlay;
            FindHostResource = findHostResource;
            ResolveBrush = resolveBrush;
            ShowNotification = showNotification;
            ShowOutdatedTvPrompt = showOutdatedTvPromptDialog;
            ShowTvInstallerWindow = showTvInstallerWindow;
            ShowAndroidPinPairingDialog = showAndroidPinPairingDialog;
            ShowLanTvPickerDialog = showLanTvPickerDialog;
            RefreshTvSession = refreshTvSession;
            LogStatus = logStatus;
            SetTvModuleStatus = setTvModuleStatus;
        }
    }
}
