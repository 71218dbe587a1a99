/*
 * Builds the studio's wiring from a shared event bus, callbacks and view. It creates one new
 * GlossaryResolver for the StudioModuleController, then hands Coordinator.RefreshPairThemes to the
 * StudioController, so the coordinator must be constructed first.
 */
namespace App.Composition
{
    public sealed class ModuleComposer
    {
        public readonly global::Messaging.EventBus EventBus;

        public readonly global::ScreenTranslation.GlossaryResolver GlossaryResolver;

        public readonly StudioModuleController Coordinator;

        public readonly StudioController Controller;

        public ModuleComposer(global::Messaging.EventBus bus, MainViewCallbacks callbacks, MainView view)
        {
            EventBus = bus;
            GlossaryResolver = new global::ScreenTranslation.GlossaryResolver();
            Coordinator = new StudioModuleController(bus, GlossaryResolver, callbacks, view);
            Controller = new StudioController(bus, callbacks, view, Coordinator.RefreshPairThemes);
        }
    }
}
