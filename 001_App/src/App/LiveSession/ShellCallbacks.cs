/*
 * Bundles the services and callbacks that the connection page needs from the main window into one
 * object, so the page reaches the window only through these members. It holds the UI Dispatcher
 * and an HttpClient, Func members that read window state or show dialogs, and Action members that
 * push status text, messages and overlay refreshes back. The constructor stores each argument in a
 * readonly field with no null check. PageCoordinator hands the same instance to both PairingPanel
 * and RemotePlayController.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using PS5Translator.Core.Abstractions;
using PS5Translator.Windows.Modules.Ps5Bridge;

namespace App.LiveSession;

/// <summary>
/// Holds the callbacks the connection page uses to reach the main window.
/// </summary>
public sealed class ShellCallbacks
{
    /// <summary>
    /// WPF controls may only be touched on the thread that owns them. This Dispatcher is the way to
    /// reach that thread from asynchronous work.
    /// </summary>
    public readonly Dispatcher UiDispatcher;
    public readonly HttpClient ApiClient;
    public readonly Func<IFrameSource> GetActiveFrameSource;
    public readonly Func<int> GetConnectedDeviceCount;
    public readonly Func<bool> IsWindowLoaded;
    public readonly Func<string, object> FindHostResource;
    public readonly Action<string, Ps5ModuleStatusTone> ShowStatus;
    public readonly Action<string> ShowMessage;
    public readonly Action RefreshTvOverlay;
    public readonly Action RunFullScreenMenuTranslate;
    public readonly Func<string, string, bool> ConfirmOverwrite;
    public readonly Func<string> ShowExportPairingSaveDialog;
    public readonly Func<string> ShowImportPairingOpenDialog;
    public readonly Func<global::PronounGuides.BitrateMapper> GetStreamProfile;
    public readonly Action<global::PronounGuides.BitrateMapper, bool> ApplyStreamProfile;
    public readonly Func<Task> StartDiscoveryAsync;
    /// <summary>
    /// Returns a tuple with unnamed elements, so callers read the flag and the text as Item1 and
    /// Item2.
    /// </summary>
    public readonly Func<string, (bool, string)> CheckRemotePlayConflict;

    /// <summary>
    /// Delegates of matching shape, such as refreshTvOverlay and runFullScreenMenuTranslate or the
    /// two dialog Funcs, can be swapped at the call site without a compile error.
    /// </summary>
    public ShellCallbacks(Dispatcher uiDispatcher, HttpClient apiClient, Func<IFrameSource> getActiveFrameSource, Func<int> getConnectedDeviceCount, Func<bool> isWindowLoaded, Func<string, object> findHostResource, Action<string, Ps5ModuleStatusTone> showStatus, Action<string> showMessage, Action refreshTvOverlay, Action runFullScreenMenuTranslate, Func<string, string, bool> confirmOverwrite, Func<string> showExportPairingSaveDialog, Func<string> showImportPairingOpenDialog, Func<global::PronounGuides.BitrateMapper> getStreamProfile, Action<global::PronounGuides.BitrateMapper, bool> applyStreamProfile, Func<Task> startDiscoveryAsync, Func<string, (bool, string)> checkRemotePlayConflictWithMainPsn)
    {
        UiDispatcher = uiDispatcher;
        ApiClient = apiClient;
        GetActiveFrameSource = getActiveFrameSource;
        GetConnectedDeviceCount = getConnectedDeviceCount;
        IsWindowLoaded = isWindowLoaded;
        FindHostResource = findHostResource;
        ShowStatus = showStatus;
        ShowMessage = showMessage;
        RefreshTvOverlay = refreshTvOverlay;
        RunFullScreenMenuTranslate = runFullScreenMenuTranslate;
        ConfirmOverwrite = confirmOverwrite;
        ShowExportPairingSaveDialog = showExportPairingSaveDialog;
        ShowImportPairingOpenDialog = showImportPairingOpenDialog;
        GetStreamProfile = getStreamProfile;
        ApplyStreamProfile = applyStreamProfile;
        StartDiscoveryAsync = startDiscoveryAsync;
        // The parameter named checkRemotePlayConflictWithMainPsn is stored under the shorter field
        // name CheckRemotePlayConflict.
        CheckRemotePlayConflict = checkRemotePlayConflictWithMainPsn;
    }
}
