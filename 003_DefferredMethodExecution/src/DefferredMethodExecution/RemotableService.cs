/*
 * Server-side base for a service instance. Each instance registers with an IServerTransport under
 * a contract ID unique to that instance, and OnMessageReceived handles everything clients send it.
 * Function calls run by reflection but are limited to methods of the named contract interface, and
 * a response is always returned, carrying a RemoteError on failure. Clients subscribe to events by
 * name; raising an interface event on the service (wired through InjectEventHandlers to FireEvent)
 * sends an InvokeEvent to each subscribed client. A client's subscriptions are dropped when it
 * disconnects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Remoting
{
    public class RemotableService : RemotableBase
    {
        public IServerTransport Transport { get { return _transport; } }
        private IServerTransport _transport;
        private readonly string _serviceContractTypeName;

        /// <summary>
        /// Maps event name to the clients subscribed to it; entries are created on first
        /// subscription and never removed.
        /// </summary>
        private ConcurrentDictionary<string, ClientSubscriptions> _eventSubscriptions = new ConcurrentDictionary<string, ClientSubscriptions>();

        public RemotableService(IServerTransport transport, string serviceContractTypeName, bool isSingletonService = false)
        {
            // The random suffix gives every instance its own contract ID even when several
            // implement the same contract type.
            ContractID =  $"{serviceContractTypeName}-{Guid.NewGuid().ToBase62()}";
            _serviceContractTypeName = serviceContractTypeName;
            _transport = transport;
            // Without a transport the service is neither registered nor wired for events, so
            // raising its interface events reaches no client.
            if(transport != null)
            {
                if (isSingletonService)
                {
                    transport.RegisterAsServiceSingleton(serviceContractTypeName, this);
                }
                transport.RegisterRemotable(this);
                _transport.ClientDisconnectedEvent += OnClientDisconnect;

                InjectEventHandlers(FireEvent);
            }            
        }

        /// <summary>
        /// Calls a function on one client. The TaskCompletionSource itself is returned rather than
        /// its task, and if the message ID is already waiting the result is cancelled and nothing
        /// is sent.
        /// </summary>
        protected TaskCompletionSource<T> DoRemoteFunctionAsync<T>(int clientID, string functionName, params object[] args)
        {
            Message message = new Message(MessageType.InvokeFunction, ContractID, functionName, args);
            message.Contract = ContractID;
            WaitableMessage<T> waiter = new WaitableMessage<T>(message.MessageID);
            if (_waitableMessages?.TryAdd(message.MessageID, waiter) != true)
            {
                waiter.SetCancelled();
            }
            else
            {
                _transport.SendMessageAsync(clientID, message);
            }
            return waiter.TaskCompletionSource;
        }

        /// <summary>
        /// An event with no subscriptions is dropped silently. GetInvokeList receives the event
        /// arguments and returns the subscribers to send to, and the same message object is sent to
        /// each.
        /// </summary>
        protected void FireEvent(string eventName, params object[] args)
        {
            if (_eventSubscriptions.TryGetValue(eventName, out ClientSubscriptions subscriptions))
            {
                var invokeSubscriptions = subscriptions.GetInvokeList(args);

                var msg = new Message(MessageType.InvokeEvent, ContractID, eventName, args);
                msg.Contract = ContractID;
                msg.Type = MessageType.InvokeEvent;
                foreach (var temp in invokeSubscriptions)
                {
                    _transport.SendMessageAsync(temp.ClientID, msg);
                }
            }
        }

        /// <summary>
        /// Iterates a snapshot of the keys, because subscriptions may be added concurrently while
        /// this runs.
        /// </summary>
        private void OnClientDisconnect(ClientInfo client)
        {
            var subscriptions = _eventSubscriptions.Keys.ToArray();
            foreach (var key in subscriptions)
            {
                if (_eventSubscriptions.TryGetValue(key, out var sub))
                {
                    sub.Remove(client.ID);
                }
            }
        }

        /// <summary>
        /// Set just before each contract method is invoked, so during a call it names the client
        /// that made it; every later call overwrites it.
        /// </summary>
        public ClientInfo LastInvoker { get { return _lastInvoker; } }
        private ClientInfo _lastInvoker;

        public int LastInvokerID {  get { return _lastInvoker == null ? 0 : _lastInvoker.ID; } }

        /// <summary>
        /// Dispatches on message type. Calls are answered on the same client, while responses,
        /// events and (un)subscriptions get no reply. A response whose ID has no waiter is ignored
        /// here, unlike on the client.
        /// </summary>
        public void OnMessageReceived(ClientInfo client, Message message)
        {
            if (message.Type == MessageType.InvokeFunction && !string.IsNullOrEmpty(message.FunctionName))
            {
                // define at function scope so it can be used outside of try-catch
                object retVal = null;

                var t = GetType();
                try
                {
                    // define at try-catch function scope for message creation
                    var mi = t.GetTypeInfo().GetMethod(message.FunctionName);
                    // A public method that is not part of the contract is treated as not found, so
                    // a client gets the same "could not be found" error as for an unknown name.
                    if (mi != null && !IsContractMethod(mi))
                    {
                        mi = null;
                    }
                    if (mi != null)
                    {
                        _lastInvoker = client;
                        // IsSubclassOf(Task) holds for Task<T> but not for Task itself, so
                        // value-returning async methods take this branch and plain Task methods
                        // the next one, which leaves retVal null.
                        if(mi.ReturnType.GetTypeInfo().IsSubclassOf(typeof(Task)))
                        {
                            Task task = (Task)mi.Invoke(this, message.Args);
                            task.Wait();
                            retVal = task.GetResult();
                        }
                        else if(mi.ReturnType == typeof(Task))
                        {
                            ((Task)mi.Invoke(this, message.Args)).Wait();
                        }
                        else 
                        {
                            retVal = mi.Invoke(this, message.Args);
                        }
                    }
                    else
                    {
                        throw new Exception("Method [" + message.FunctionName + "]: could not be found.");
                    }
                } catch (Exception ex)
				{
                    // grab the inner exception if there is one.
					if (ex is AggregateException)
					{
						// Wait wraps failures in AggregateException; one level is unwrapped so the
						// client sees the method's own exception.
						ex = (ex as AggregateException).InnerException;
					}
					retVal = new RemoteError(ex);
				}
                Message retMessage = Message.CreateResponse(message, retVal);
                _transport.SendMessageAsync(client.ID, retMessage);
            }
            else if (message.Type == MessageType.InvokeEvent)
            {
                _eventHandlers.Invoke(message.FunctionName, message.Args);
            }
            else if (message.Type == MessageType.Response)
            {
                WaitableMessageBase waiting = null;
                if (_waitableMessages?.TryRemove(message.MessageID, out waiting) == true)
                {
                    waiting.SetResult(message.GetSingleResult());
                }
            }
            else if (message.Type == MessageType.EventSubscribe)
            {
                SubscribeClient(message.FunctionName, client.ID);
            }
            else if (message.Type == MessageType.EventUnscubscribe)
            {
                UnsubscribeEvent(message.FunctionName, client.ID);
            }
        }

        /// <summary>
        /// Only names are compared: a method counts if the contract interface, found by full or
        /// short name, or any interface it inherits declares a method with that name. Example: with
        /// a contract ICalc declaring Add, a call to Add passes, while a public Reset on the class
        /// is rejected unless an ICalc interface declares it.
        /// </summary>
        private bool IsContractMethod(MethodInfo mi)
        {
            var contract = GetType().GetTypeInfo().ImplementedInterfaces
                .FirstOrDefault(i => i.FullName == _serviceContractTypeName || i.Name == _serviceContractTypeName);
            if (contract == null)
            {
                return false;
            }
            var contracts = new[] { contract }.Concat(contract.GetTypeInfo().ImplementedInterfaces);
            return contracts.Any(c => c.GetTypeInfo().DeclaredMethods.Any(m => m.Name == mi.Name));
        }

        private void UnsubscribeEvent(string eventName, int clientID)
        {
            if(_eventSubscriptions.TryGetValue(eventName, out var subscription))
            {
                subscription.Remove(clientID);
            }
        }

        /// <summary>
        /// GetOrAdd creates the subscription list on the first subscriber to an event.
        /// </summary>
        protected void SubscribeClient(string eventName, int clientID)
        {
            var subscriptions = _eventSubscriptions.GetOrAdd(eventName, (s) => new ClientSubscriptions(eventName));
            if(subscriptions == null)
            {
                throw new Exception($"null subscriptions for {eventName}, {clientID}");
            }
            subscriptions?.Add(clientID);
        }

        public override void Dispose()
        {
            if(!IsDisposed)
            {
                _transport?.UnregisterRemotable(this);
            }
            base.Dispose();
        }
    }
}
