namespace App.LiveSession;

/// <summary>
/// Wires the pairing manager, the pairing panel and the remote play controller of the connection page together.
/// </summary>
public sealed class PageCoordinator
{
    public readonly global::Messaging.EventBus EventBus;
    public readonly global::App.Media.PairingManager PairingManager;
    public readonly PairingPanel PairingPanel;
    public readonly RemotePlayController RemotePlay;

    public PageCoordinator(global::Messaging.EventBus eventBus, global::DictionaryCatalog.ITranslationClient dialogOwner, ShellCallbacks callbacks, ConnectionPageControls controls)
    {
        EventBus = eventBus;
        PairingManager = new global::App.Media.PairingManager(dialogOwner);
        // PairingPanel is built before RemotePlay because the controller takes it as an argument. All
        // three share one PairingManager and the same event bus.
        PairingPanel = new PairingPanel(eventBus, PairingManager, callbacks, controls);
        RemotePlay = new RemotePlayController(eventBus, PairingManager, PairingPanel, callbacks, controls);
    }
}
