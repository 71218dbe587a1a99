namespace App.Composition
{
    public sealed class ServiceContainer
    {
        public readonly global::C.EventBus Host;
        public readonly global::b.ModuleRegistry Registry;
        public readonly TtsAndVoicePanel Pipeline;

        public ServiceContainer(global::C.EventBus eventBus, TtsModuleHost moduleHost, VoiceSettingsView settingsView)
        {
            Host = eventBus;
            // The registry is created here, so each container owns its own instance and hands that
            // same one to the panel.
            Registry = new global::b.ModuleRegistry();
            Pipeline = new TtsAndVoicePanel(eventBus, Registry, moduleHost, settingsView);
        }
    }
}
