namespace App.Composition
{
    public sealed class ModuleComposer
    {
        public readonly global::Messaging.EventBus Context;

        public readonly global::ScreenTranslation.GlossaryResolver Events;

        public readonly StudioModuleController Coordinator;

        public readonly StudioController Controller;

        public ModuleComposer(global::Messaging.EventBus bus, MainViewCallbacks callbacks, MainView view)
        {
            Context = bus;
            Events = new global::ScreenTranslation.GlossaryResolver();
            Coordinator = new StudioModuleController(bus, Events, callbacks, view);
            // Coordinator must be built first because its RefreshPairThemes method is handed to
            // Controller.
            Controller = new StudioController(bus, callbacks, view, Coordinator.RefreshPairThemes);
        }
    }
}
