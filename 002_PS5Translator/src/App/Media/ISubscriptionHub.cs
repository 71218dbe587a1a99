/*
 * Declares a typed message hub that registers handlers or publishes messages to them.
 */
using System;

namespace App.Media;

public interface ISubscriptionHub
{
    IDisposable Publish<TMessage>(Action<TMessage> handler) where TMessage : class;

    void Publish<TMessage>(TMessage message) where TMessage : class;
}
