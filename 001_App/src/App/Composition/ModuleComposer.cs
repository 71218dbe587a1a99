namespace App.Composition
{
    public sealed class ModuleComposer
    {
        public readonly global::C.EventBus Context;

        public readonly global::b.EventBus Events;

        public readonly StudioModuleController Coordinator;

        public readonly StudioController Controller;

        public ModuleComposer(global::C.EventBus bus, MainViewCallbacks callbacks, MainView view)
        {
            Context = bus;
            Events = new global::b.EventBus();
            Coordinator = new StudioModuleController(bus, Events, callbacks, view);
            // Coordinator must be built first because its RefreshPairThemes method is handed to
            // Controller.
            Controller = new StudioController(bus, callbacks, view, Coordinator.RefreshPairThemes);
        }
    }
}
