/*
 * Dispatches events synchronously to handlers registered under the exact static type of the event.
 * Each registration gets a handle whose id comes from a counter starting at 1. Broadcaster holds a
 * shared default instance.
 */
using System;
using System.Collections.Generic;

namespace Events
{
    public class EventSystem
    {
        public struct Handle
        {
            public readonly int Id;

            public Handle(int id)
            {
                Id = id;
            }
        }

        private readonly Dictionary<Type, List<KeyValuePair<int, Delegate>>> _handlers = new Dictionary<Type, List<KeyValuePair<int, Delegate>>>();
        private int _nextId = 1;

        public Handle Register<T>(Action<T> handler)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
            {
                list = new List<KeyValuePair<int, Delegate>>();
                _handlers[typeof(T)] = list;
            }
            var handle = new Handle(_nextId++);
            list.Add(new KeyValuePair<int, Delegate>(handle.Id, handler));
            return handle;
        }

        public void Deregister(Handle? handle)
        {
            if (handle == null)
            {
                return;
            }
            foreach (var list in _handlers.Values)
            {
                // The handle records no event type, so every list is searched.
                list.RemoveAll(entry => entry.Key == handle.Value.Id);
            }
        }

        public void Deregister<T>(Action<T> handler)
        {
            if (_handlers.TryGetValue(typeof(T), out var list))
            {
                // Delegate equality removes every registration of that same method and target,
                // duplicates included.
                list.RemoveAll(entry => entry.Value.Equals(handler));
            }
        }

        public void Broadcast<T>(T evt)
        {
            if (_handlers.TryGetValue(typeof(T), out var list))
            {
                // Iterating a copy lets handlers register or deregister during a broadcast without
                // breaking the loop.
                foreach (var entry in list.ToArray())
                {
                    ((Action<T>)entry.Value)(evt);
                }
            }
        }
    }

    public static class Broadcaster
    {
        public static EventSystem Instance { get; set; } = new EventSystem();
    }
}
