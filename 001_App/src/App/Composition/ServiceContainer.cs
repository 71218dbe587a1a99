namespace App.Composition
{
    public sealed class ServiceContainer
    {
        public readonly global::Messaging.EventBus EventBus;
        public readonly TtsOptionMapper OptionMapper;
        public readonly TtsAndVoicePanel Panel;

        public ServiceContainer(global::Messaging.EventBus eventBus, TtsModuleHost moduleHost, VoiceSettingsView settingsView)
        {
            EventBus = eventBus;
            // The option mapper is created here, so each container owns its own instance and hands that
            // same one to the panel.
            OptionMapper = new TtsOptionMapper();
            Panel = new TtsAndVoicePanel(eventBus, OptionMapper, moduleHost, settingsView);
        }
    }
}
