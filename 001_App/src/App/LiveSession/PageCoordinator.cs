namespace App.LiveSession;

/// <summary>
/// Wires the pairing manager, the pairing panel and the remote play controller of the connection page together.
/// </summary>
public sealed class PageCoordinator
{
    public readonly global::Messaging.EventBus Context;
    public readonly global::App.Media.PairingManager FrameHost;
    public readonly PairingPanel Discovery;
    public readonly RemotePlayController Pairing;

    public PageCoordinator(global::Messaging.EventBus eventBus, global::DictionaryCatalog.ITranslationClient dialogOwner, ShellCallbacks callbacks, ConnectionPageControls controls)
    {
        Context = eventBus;
        FrameHost = new global::App.Media.PairingManager(dialogOwner);
        // Discovery is built before Pairing because the controller takes it as an argument. All
        // three share one PairingManager and the same event bus.
        Discovery = new PairingPanel(eventBus, FrameHost, callbacks, controls);
        Pairing = new RemotePlayController(eventBus, FrameHost, Discovery, callbacks, controls);
    }
}
