/*
 * Owns a PipelineController built from the event bus and hub passed to the constructor, exposes it
 * through Controller, and disposes it when the host is disposed.
 */
using System;
using System.Windows.Threading;
using global::PS5Translator.Core.Translation;

namespace App.Composition
{
    public sealed class ControllerHost : IDisposable
    {
        private readonly PipelineController controller;
        public PipelineController Controller { get { return controller; } }
        public ControllerHost(global::Messaging.EventBus eventBus, EventHub hub) { controller = new PipelineController(eventBus, hub); }
        public void Dispose() { Controller.Dispose(); }
    }
}
