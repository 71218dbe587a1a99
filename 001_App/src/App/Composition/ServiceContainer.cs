namespace App.Composition
{
    public sealed class ServiceContainer
    {
        public readonly global::Messaging.EventBus Host;
        public readonly TtsOptionMapper Registry;
        public readonly TtsAndVoicePanel Pipeline;

        public ServiceContainer(global::Messaging.EventBus eventBus, TtsModuleHost moduleHost, VoiceSettingsView settingsView)
        {
            Host = eventBus;
            // The registry is created here, so each container owns its own instance and hands that
            // same one to the panel.
            Registry = new TtsOptionMapper();
            Pipeline = new TtsAndVoicePanel(eventBus, Registry, moduleHost, settingsView);
        }
    }
}
