namespace App.LiveSession;

/// <summary>
/// Wires the remote session, the pairing panel and the remote play controller of the connection page together.
/// </summary>
public sealed class PageCoordinator
{
    public readonly global::C.EventBus Context;
    public readonly global::C.RemoteSession FrameHost;
    public readonly PairingPanel Discovery;
    public readonly RemotePlayController Pairing;

    public PageCoordinator(global::C.EventBus eventBus, global::c.DialogOwner dialogOwner, ShellCallbacks callbacks, ConnectionPageControls controls)
    {
        Context = eventBus;
        FrameHost = new global::C.RemoteSession(dialogOwner);
        // Discovery is built before Pairing because the controller takes it as an argument. All
        // three share one RemoteSession and the same event bus.
        Discovery = new PairingPanel(eventBus, FrameHost, callbacks, controls);
        Pairing = new RemotePlayController(eventBus, FrameHost, Discovery, callbacks, controls);
    }
}
