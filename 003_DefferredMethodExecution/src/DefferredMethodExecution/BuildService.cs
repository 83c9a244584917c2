/*
 * Client-side base for remote contract proxies. Remotable turns a call into an InvokeFunction
 * message sent over an IClientTransport. It parks a waiter keyed by the message ID in the shared
 * _waitableMessages map and completes that waiter when ReceivedMessage gets the matching Response.
 * Incoming InvokeFunction and InvokeEvent messages go the other way: the transport dispatches
 * them, and they run by reflection on this object or through the registered event callbacks. Event
 * subscriptions are counted per event name, so only the first and last local callbacks send
 * subscribe or unsubscribe messages, and they are sent again after a reconnect. RemotableBase
 * holds the state that client and service share, and its Dispose cancels every waiter still
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace Remoting
{
    public abstract class Remotable : RemotableBase
    {
        /// <summary>
        /// Raised when handling an incoming function call or event throws, after any error response
        /// has been sent.
        /// </summary>
        public event EventHandler<Exception> ContextExceptionEvent;

        /// <summary>
        /// Leaves ContractID and the transport unset, so SetTransport must be called before any
        /// remote call, since CheckUsable reads Transport.IsConnected.
        /// </summary>
        public Remotable()
        {
        }

        public Remotable(string contractID, IClientTransport transport)
        {
            ContractID = contractID;
            SetTransport(transport);
        }

        public IClientTransport Transport
        {
            get { return _transport; }
        }

        private IClientTransport _transport;

        /// <summary>
        /// Registers this object with the transport so incoming messages can reach it, and listens
        /// for connection changes so events are resubscribed on reconnect and the object is
        /// disposed on a forced disconnect.
        /// </summary>
        public virtual void SetTransport(IClientTransport transport)
        {
            _transport = transport;
            _transport.RegisterRemotable(this);
            _transport.ConnectionChangedEvent += OnConnectionChanged;
        }

        /// <summary>
        /// Runs on the transport's dispatcher. A function call is resolved by name among this
        /// object's public methods, and the return value, or a RemoteError when the name is not
        /// found, is sent back as a response to the same message. An event is handed to the local
        /// callback map.
        /// </summary>
        private void ProcessMessage(Message message)
        {
            try
            {
                if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
                {
                    object retVal = null;
                    // Only the name is matched, so a method overloaded under that name makes
                    // GetMethod throw; the catch below then reports that as a RemoteError
                    // response.
                    MethodInfo mi = GetType().GetMethod(message.FunctionName);
                    if (mi != null)
                    {
                        retVal = mi.Invoke(this, message.Args);
                    }
                    else
                    {
                        retVal = new RemoteError(new Exception("Method [" + message.FunctionName + "]: could not be found."));
                    }
                    _transport.SendMessageAsync(Message.CreateResponse(message, retVal));
                }
                else if (message.Type == MessageType.InvokeEvent)
                {
                    _eventHandlers.Invoke(message.FunctionName, message.Args);
                }
            }
            catch (Exception ex)
            {
                // The caller is waiting on this message ID, so a failure still produces a
                // response; events expect no reply.
                if (message.Type == MessageType.InvokeFunction)
                    _transport.SendMessageAsync(Message.CreateResponse(message, new RemoteError(ex)));
                if (ContextExceptionEvent != null)
                    ContextExceptionEvent(this, ex);
            }
        }

        private static readonly object syncRoot = new object();

        /// <summary>
        /// Blocks until the remote side responds, rethrowing the remote error as an exception; the
        /// result is discarded.
        /// </summary>
        protected void DoRemoteFunction(string functionName, params object[] args)
        {
            CheckUsable();
            try
            {
                var task = DoRemoteFunctionAsync<object>(functionName, args);
                task.GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException;
            }
        }

        protected T DoRemoteFunction<T>(string functionName, params object[] args)
        {
            CheckUsable();
            var task = DoRemoteFunctionAsync<T>(functionName, args);
            try
            {
                return task.GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException;
            }
        }

        /// <summary>
        /// Sends the call and registers a waiter, but the caller never observes the result or any
        /// error.
        /// </summary>
        protected void DoRemoteFunctionNoWait(string functionName, params object[] args)
        {
            CheckUsable();
            DoRemoteFunctionAsync<object>(functionName, args);
        }

        protected Task DoRemoteFunctionAsync(string functionName, params object[] args)
        {
            CheckUsable();
            return DoRemoteFunctionAsync<object>(functionName, args);
        }

        /// <summary>
        /// The waiter is registered before the message is sent, so a response that arrives at once
        /// still finds it. If the ID cannot be added (duplicate ID, or the map is null), the task
        /// is cancelled and nothing is sent.
        /// </summary>
        protected Task<T> DoRemoteFunctionAsync<T>(string functionName, params object[] args)
        {
            CheckUsable();
            Message message = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
            WaitableMessage<T> waiter = new WaitableMessage<T>(message.MessageID);
            if (_waitableMessages?.TryAdd(message.MessageID, waiter) != true)
            {
                waiter.SetCancelled();
            }
            else
            {
                _transport.SendMessageAsync(message);
            }
            return waiter.TaskCompletionSource.Task;
        }

        /// <summary>
        /// Entry point for every message the transport routes to this contract. Calls and events
        /// are queued on the transport's dispatcher; responses are matched to their waiter here by
        /// message ID.
        /// </summary>
        public void ReceivedMessage(Message message)
        {
            CheckUsable();

            if (message.Type == MessageType.InvokeFunction || message.Type == MessageType.InvokeEvent)
            {
                _transport.DispatchAction(() =>
                { // dispatching keeps an individual message from stepping on itself
                    ProcessMessage(message);
                });
            }
            else if (message.Type == MessageType.Response)
            {
                WaitableMessageBase waiting = null;
                // TryRemove makes each response complete its waiter at most once; a second
                // response with the same ID falls through to HandleMissingRemoteMessage.
                if (_waitableMessages?.TryRemove(message.MessageID, out waiting) == true)
                {
                    if(message.Error != null)
                    {
                        waiting.SetException(message.Error.GetException());
                        return;
                    }

                    object result = message.GetSingleResult();
                    // A remotable object returned by the service is attached to this proxy's
                    // transport so it can make its own calls.
                    if (result is Remotable remotable)
                    {
                        remotable.SetTransport(Transport);
                    }
                    waiting.SetResult(result);
                }
                else
                {
                    HandleMissingRemoteMessage(message);
                }
            }
        }

        /// <summary>
        /// Reached for a response with no waiter. After Dispose such responses are ignored; before
        /// it they throw, carrying the remote error when there is one.
        /// </summary>
        protected virtual void HandleMissingRemoteMessage(Message message)
        {
            if (!IsDisposed)
            {
                if (message.Error != null)
                {
                    throw new Exception(string.Format("Exception from service in response to '{0}' on '{1}'", message.FunctionName, message.Contract), message.Error.GetException());
                }
                else
                {
                    throw new Exception(string.Format("Could not find waitable message of ID {0}, message function {1}, contract {2}", message.MessageID, message.FunctionName, message.Contract));
                }
            }
        }

        /// <summary>
        /// On reconnect the server has a fresh connection with no subscriptions (RemotableService
        /// drops a client's subscriptions when it disconnects), so they are sent again. A forced
        /// disconnect ends this object for good.
        /// </summary>
        private void OnConnectionChanged(IClientTransport transport, ConnectionState state)
        {
            if (transport.IsConnected)
            {
                ResubscribeEvents();
            }
            else if(state == ConnectionState.ForcefullyDisconnected)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Sends one EventSubscribe per event name that has local callbacks, however many callbacks
        /// share that name.
        /// </summary>
        public void ResubscribeEvents()
        {
            CheckUsable();
            foreach (var eventHandlers in _eventHandlers)
            {
                Message message = new Message(MessageType.EventSubscribe, ContractID, eventHandlers.Key);
                _transport.SendMessageAsync(message);
            }
        }

        public void SubscribeEventFirstCalled(string eventName, Delegate callback)
        {
            CheckUsable();
            _eventHandlers.SetFirstCalled(eventName, callback);
        }

        /// <summary>
        /// The event name defaults to the calling member, so an event's add accessor can call this
        /// with just the callback. Example: two handlers added to Changed send one EventSubscribe;
        /// the second only raises the count to 2.
        /// </summary>
        public void SubscribeEvent(Delegate callback, [CallerMemberName] string eventName = null)
        {
            CheckUsable();
            // add the callback
            _eventHandlers.Add(eventName, callback);
            // if this is the first then subscribe to the remote service
            if (_eventHandlers.GetCount(eventName) == 1)
            {
                Message message = new Message(MessageType.EventSubscribe, ContractID, eventName);
                _transport.SendMessageAsync(message);
            }
        }

        /// <summary>
        /// Disposal is checked before connection. With throwExIfUnusable false the method only
        /// reports false, which lets cleanup paths skip sending without failing.
        /// </summary>
        protected bool CheckUsable(bool throwExIfUnusable = true)
        {
            if (IsDisposed)
            {
                if (throwExIfUnusable)
                {
                    throw new OperationCanceledException(string.Format("{0} remotable service is disposed", GetType().FullName));
                }
                else
                {
                    return false;
                }
            }
            if (!Transport.IsConnected)
            {
                if (throwExIfUnusable)
                {
                    throw new OperationCanceledException(string.Format("{0} remotable service's transport is not connected", GetType().FullName));
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike subscribing, this does nothing once disposed and never throws when disconnected;
        /// the local callback is still removed while disconnected, but no message is sent. Example:
        /// with two callbacks on Changed, removing one leaves the count at 1 and sends nothing.
        /// </summary>
        public void UnsubscribeEvent(Delegate callback, [CallerMemberName] string eventName = null)
        {
            if (IsDisposed)
            {
                return;
            }
            // only do anything if there are any handlers with this event name
            if (_eventHandlers.ContainsKey(eventName))
            {
                // remove the callback from the handler list
                _eventHandlers.Remove(eventName, callback);
                // if this was the last callback removed then unsubscribe on the remote service
                if (_eventHandlers.GetCount(eventName) == 0 && CheckUsable(false))
                {
                    Message message = new Message(MessageType.EventUnscubscribe, ContractID, eventName);
                    _transport.SendMessageAsync(message);
                }
            }
        }

        /// <summary>
        /// Detaches from the transport only on the first call; base.Dispose then clears callbacks
        /// and cancels pending waiters, so blocked callers of DoRemoteFunction see a cancellation.
        /// </summary>
        public override void Dispose()
        {
            if (!IsDisposed)
            {
                _transport?.UnregisterRemotable(this);
                if (_transport != null)
                    _transport.ConnectionChangedEvent -= OnConnectionChanged;
            }
            base.Dispose();
        }
    }
      

    /// <summary>
    /// State shared by client proxies and services: the local event callback map, the
    /// pending-response waiters keyed by message ID, and the contract ID messages are addressed to.
    /// </summary>
    public abstract class RemotableBase : IDisposable
    {
        protected EventCallbackMap _eventHandlers;
        /// <summary>
        /// Static, so one formatter pair is shared by every remotable object in the process.
        /// </summary>
        public static FormatExceptionToJSON ServerExceptionFormatter { get; set; }
        public static FormatJsonToException ServerExceptionUnformatter { get; set; }

        /// <summary>
        /// Concurrent because waiters are added by callers and removed by the transport's receive
        /// path on other threads.
        /// </summary>
        protected ConcurrentDictionary<int, WaitableMessageBase> _waitableMessages;

        public string ContractID { get; set; }

        public RemotableBase()
        {
            _eventHandlers = new EventCallbackMap();
            _waitableMessages = new ConcurrentDictionary<int, WaitableMessageBase>();
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Lets code outside the class ask whether a response with this ID is still expected.
        /// </summary>
        internal bool IsWaitingFor(int messageID) => _waitableMessages.ContainsKey(messageID);

        /// <summary>
        /// Returns the name of whichever member calls it, supplied by the compiler through
        /// CallerMemberName.
        /// </summary>
        public string GetMemberName([CallerMemberName] string memberName = null)
        {
            return memberName;
        }

        public delegate TResult RefFunc<T, TResult>(ref T item);

        /// <summary>The name of the method that <paramref name="member"/> picks from this object, e.g. <c>(ref Proxy x) => x.GetStatus</c>.</summary>
        public string GetMemberName<T>(RefFunc<T, Delegate> member)
        {
            // The cast throws InvalidCastException when this object is not a T. The ref parameter
            // lets the lambda name a method group on the instance without calling it.
            T self = (T)(object)this;
            return member(ref self).Method.Name;
        }

        /// <summary>
        /// Sets IsDisposed first, so CheckUsable rejects new calls while cleanup runs. Waiters are
        /// cancelled from a snapshot and re-read before use, because responses may remove entries
        /// concurrently; completed waiters are left alone.
        /// </summary>
        public virtual void Dispose()
        {
            if(!IsDisposed)
            {
                IsDisposed = true;
                _eventHandlers.Clear();
                WaitableMessageBase waitable;
                foreach(var kvp in _waitableMessages.ToArray())
                {
                    if(_waitableMessages.TryGetValue(kvp.Key, out waitable) && !waitable.IsComplete)
                    {
                        waitable.SetCancelled();
                    }
                }
            }            
        }

        /// <summary>
        /// For each event declared on an interface this type implements, it compiles a delegate of
        /// the event's exact type that forwards its arguments to an EventCallbackHelper bound to
        /// the event name and eventCallback, and adds that delegate to the event. Raising such an
        /// event therefore calls eventCallback with the event name and arguments.
        /// </summary>
        protected void InjectEventHandlers(EventCallbackHandler eventCallback)
        {
            var eventHandlers = GetType().GetInterfaces().SelectMany(t => t.GetEvents()).ToArray();
            foreach (var handler in eventHandlers)
            {
                var parameters = handler.EventHandlerType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
                EventCallbackHelper eventHelper = new EventCallbackHelper(handler.Name, eventCallback);
                // The helper method is chosen by arity: the first public method whose name starts
                // with "Args" and takes as many parameters as the event delegate. Example: an
                // EventHandler<T> event has two parameters, so a two-parameter Args method is
                // picked.
                var invoke = eventHelper.GetType().GetMethods().FirstOrDefault(mi => mi.Name.StartsWith("Args", StringComparison.Ordinal) && mi.GetParameters().Length == parameters.Length);
                if (invoke == null)
                    throw new Exception("Add a delegate that supports " + parameters.Length +
                        " parameters!");
                var eventDelegate = Expression.Lambda(handler.EventHandlerType,
                    Expression.Call(Expression.Constant(eventHelper), invoke, parameters), parameters).Compile();
                handler.AddEventHandler(this, eventDelegate);
            }
        }
    }
}
