using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Remoting
{
    /// <summary>The local handlers of each remote event, by event name.</summary>
    public class EventCallbackMap : IEnumerable<KeyValuePair<string, List<Delegate>>>
    {
        private readonly Dictionary<string, List<Delegate>> _handlers = new Dictionary<string, List<Delegate>>();

        public void Add(string eventName, Delegate callback)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list))
                    _handlers[eventName] = list = new List<Delegate>();
                list.Add(callback);
            }
        }

        /// <summary>Puts the callback first in the event's list, so that it runs before the others.</summary>
        public void SetFirstCalled(string eventName, Delegate callback)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list))
                    _handlers[eventName] = list = new List<Delegate>();
                list.Remove(callback);
                list.Insert(0, callback);
            }
        }

        public void Remove(string eventName, Delegate callback)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(eventName, out var list))
                {
                    list.Remove(callback);
                    if (list.Count == 0)
                        _handlers.Remove(eventName);
                }
            }
        }

        public int GetCount(string eventName)
        {
            lock (_handlers)
                return _handlers.TryGetValue(eventName, out var list) ? list.Count : 0;
        }

        public bool ContainsKey(string eventName)
        {
            lock (_handlers)
                return _handlers.ContainsKey(eventName);
        }

        public void Invoke(string eventName, object[] args)
        {
            Delegate[] callbacks;
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var list))
                    return;
                callbacks = list.ToArray();
            }
            foreach (var callback in callbacks)
                callback.DynamicInvoke(args);
        }

        public void Clear()
        {
            lock (_handlers)
                _handlers.Clear();
        }

        public IEnumerator<KeyValuePair<string, List<Delegate>>> GetEnumerator()
        {
            lock (_handlers)
                return _handlers.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Stands behind each event of a served object: whatever the event's delegate, its arguments reach the callback under the event's name.
    /// </summary>
    public class EventCallbackHelper
    {
        private readonly string _eventName;
        private readonly EventCallbackHandler _callback;

        public EventCallbackHelper(string eventName, EventCallbackHandler callback)
        {
            _eventName = eventName;
            _callback = callback;
        }

        public void Args0() => _callback(_eventName, new object[0]);

        public void Args1(object arg1) => _callback(_eventName, new[] { arg1 });

        public void Args2(object arg1, object arg2) => _callback(_eventName, new[] { arg1, arg2 });
    }

    /// <summary>The clients subscribed to one event of a served object.</summary>
    public class ClientSubscriptions
    {
        public class Subscription
        {
            public int ClientID { get; set; }
        }

        private readonly HashSet<int> _clientIDs = new HashSet<int>();

        public string EventName { get; }

        public ClientSubscriptions(string eventName)
        {
            EventName = eventName;
        }

        public void Add(int clientID)
        {
            lock (_clientIDs)
                _clientIDs.Add(clientID);
        }

        public void Remove(int clientID)
        {
            lock (_clientIDs)
                _clientIDs.Remove(clientID);
        }

        public IEnumerable<Subscription> GetInvokeList(object[] args)
        {
            lock (_clientIDs)
                return _clientIDs.Select(id => new Subscription { ClientID = id }).ToArray();
        }
    }
}
