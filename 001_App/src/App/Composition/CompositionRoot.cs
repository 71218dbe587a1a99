/*
 * Builds the TV companion object graph: one settings store is shared by the panel, overlay
 * presenter and controller, and the panel then gets callbacks into the other two.
 */
using DictionaryCatalog;
using Messaging;
using PS5Translator.Core.LanServer;
using ScreenTranslation;

namespace App.Composition;

public sealed class CompositionRoot {
    public readonly EventBus EventBus;
    public readonly TvSettingsStore SharedState;
    public readonly TvCompanionPanel ServerManager;
    public readonly TvOverlayPresenter DeviceController;
    public readonly TvCompanionController TvSession;

    public CompositionRoot(EventBus eventBus, ITranslationClient lanRelayClient, System.Net.Http.HttpClient http, MainWindowCallbacks callbacks,
        MainWindowControls controls) {
        EventBus = eventBus;
        SharedState = new TvSettingsStore();
        ServerManager = new TvCompanionPanel(eventBus, SharedState, callbacks, controls);
        // The lambda reads ActiveServer on each call, so the presenter sees whichever server the
        // panel holds at that moment, not a value captured now.
        DeviceController = new TvOverlayPresenter(eventBus, SharedState, callbacks, controls, () => ServerManager.ActiveServer);
        TvSession = new TvCompanionController(eventBus, lanRelayClient, http, SharedState, callbacks, controls, () => ServerManager.ActiveServer, () => ServerManager.StartServerIfNeeded());
        // Callbacks are set only after all three objects exist, since the panel is built before
        // the presenter and controller it calls into.
        ServerManager.SetRefreshCallback(() => DeviceController.RefreshOverlay());
        ServerManager.SetTvCallbacks(connectedTv => TvSession.OnDeviceConnected(connectedTv), () => TvSession.Refresh(), (baseUrl, sessionId, onLog, ct) => TvSession.ConnectAsync(baseUrl, sessionId, onLog, ct), () => TvSession.Shutdown());
        ServerManager.remoteLayoutCallback = (scriptId, cookiesC2, backPercent, userClosed) => DeviceController.ApplyProfileOverrides(scriptId, cookiesC2, backPercent, userClosed);
        // Runs last, once every callback is wired.
        TvSession.Refresh();
    }
}
