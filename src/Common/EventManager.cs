/*
 * Lets plugins publish and subscribe to events keyed by name. Handlers sit in per-name lists
 * behind one lock, and raising an event copies the list under the lock, then calls each handler
 * outside it.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common.Interfaces;

namespace Torritix.Client.Framework.Common
{
    public delegate void EventManagerHandler(object sender, EventManagerArgs e);

    public class EventManagerArgs : EventArgs
    {
        public object Data { get; set; }
    }

    /// <summary>Passes events between plugins by name.</summary>
    public sealed class EventManager : IEventManager
    {
        private readonly Dictionary<string, List<EventManagerHandler>> handlers = new();

        public void RegisterForEvent(string eventName, EventManagerHandler handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventName, out List<EventManagerHandler> list))
                {
                    // A name's list is created on its first registration and is kept even after
                    // all its handlers are removed.
                    handlers[eventName] = list = new List<EventManagerHandler>();
                }

                // Duplicates are not checked: a handler added twice runs twice per raise, and
                // UnregisterForEvent removes one copy at a time.
                list.Add(handler);
            }
        }

        public void UnregisterForEvent(string eventName, EventManagerHandler handler)
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(eventName, out List<EventManagerHandler> list))
                {
                    list.Remove(handler);
                }
            }
        }

        /// <summary>A handler that throws is logged and the rest still run.</summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs e, ILog log)
        {
            EventManagerHandler[] targets;
            lock (handlers)
            {
                // Because of the snapshot, a handler can register or unregister during a raise
                // without deadlock, and the change takes effect on the next raise; an unknown name
                // gives an empty array.
                targets = handlers.TryGetValue(eventName, out List<EventManagerHandler> list) ? list.ToArray() : new EventManagerHandler[0];
            }

            foreach (EventManagerHandler handler in targets)
            {
                try
                {
                    handler(sender, e);
                }
                catch (Exception ex)
                {
                    log?.Error(ex, $"a handler of event \"{eventName}\" threw");
                }
            }
        }
    }
}
