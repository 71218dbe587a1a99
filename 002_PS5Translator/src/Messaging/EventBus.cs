/*
 * Routes in-process messages to handlers keyed by the message's compile-time type. The Action
 * overload of Publish registers a handler and returns a Subscription, and disposing that
 * Subscription calls RemoveHandler. Publishing a message copies the handler list under the _gate
 * lock, then invokes the handlers outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Media;

namespace Messaging
{
    /// <summary>Thread-safe in-process bus that routes messages to handlers by message type.</summary>
    public sealed class EventBus : ISubscriptionHub
    {
        private readonly object _gate = new object();
        /// <summary>
        /// A type's entry is removed with its last handler, so a missing key means no handlers.
        /// </summary>
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public EventBus()
        {
        }

        /// <summary>Registers a handler for messages of type <typeparamref name="T"/>; dispose the result to remove it.</summary>
        public IDisposable Publish<T>(Action<T> handler) where T : class
        {
            ArgumentNullException.ThrowIfNull(handler, nameof(handler));
            Type eventType = typeof(T);
            lock (_gate)
            {
                if (!_handlers.TryGetValue(eventType, out List<Delegate> list))
                {
                    list = new List<Delegate>(4);
                    _handlers[eventType] = list;
                }
                // Registering the same delegate twice stores two entries, so it runs twice per
                // message and needs two disposals to remove.
                list.Add(handler);
            }
            return new Subscription(this, eventType, handler);
        }

        /// <summary>Delivers a message to every handler registered for its type.</summary>
        public void Publish<T>(T message) where T : class
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));
            // Lookup uses typeof(T), not message.GetType(), so a message published as a base type
            // reaches only handlers registered for that base type.
            Delegate[] handlers = GetHandlers(typeof(T));
            if (handlers == null)
            {
                return;
            }
            for (int i = 0; i < handlers.Length; i++)
            {
                if (handlers[i] is Action<T> action)
                {
                    // Handlers run on a copied array outside the lock, so a handler may subscribe
                    // or unsubscribe without deadlock, and those changes apply only to later
                    // publishes. An exception thrown by a handler propagates and skips the
                    // remaining handlers.
                    action.Invoke(message);
                }
            }
        }

        private Delegate[] GetHandlers(Type eventType)
        {
            lock (_gate)
            {
                if (!_handlers.TryGetValue(eventType, out List<Delegate> list) || list.Count == 0)
                {
                    return null;
                }
                return list.ToArray();
            }
        }

        private void RemoveHandler(Type eventType, Delegate handler)
        {
            lock (_gate)
            {
                if (!_handlers.TryGetValue(eventType, out List<Delegate> list))
                {
                    return;
                }
                // List.Remove drops only the first equal delegate, which undoes one registration.
                list.Remove(handler);
                if (list.Count == 0)
                {
                    _handlers.Remove(eventType);
                }
            }
        }

        private sealed class Subscription : IDisposable
        {
            private EventBus _bus;
            private readonly Type _eventType;
            private Delegate _handler;

            public Subscription(EventBus bus, Type eventType, Delegate handler)
            {
                _bus = bus;
                _eventType = eventType;
                _handler = handler;
            }

            public void Dispose()
            {
                // Swapping both fields for null turns a repeated or concurrent Dispose into a
                // no-op, because only the caller that receives non-null values removes the
                // handler.
                EventBus bus = Interlocked.Exchange(ref _bus, null);
                Delegate handler = Interlocked.Exchange(ref _handler, null);
                if (bus != null && handler != null)
                {
                    bus.RemoveHandler(_eventType, handler);
                }
            }
        }
    }
}
