using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Native.Json;
using Jint.Runtime.Interop;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Runs a JavaScript script in a Jint engine: the script's generatePacket function is called
    /// once for each queued packet, one at a time, and results come back through OnPacketResponse.
    /// </summary>
    public class JavascriptPacketGen : IPacketGenerator
    {
        public bool IsDebugging = false;

        protected bool _started;

        private Jint.Engine _engine;
        // waaah, blocking :/ => fortunately in it's own TPL thread
        private BufferBlock<PacketInformation> _packetRequests;
        private CancellationTokenSource _cancelToken;
        private ConcurrentExclusiveSchedulerPair _syncCtx;

        PacketGenInfo _genInfo;
        string _engineJsCode;


        public JavascriptPacketGen(PacketGenInfo genInfo = null)
        {
            _genInfo = genInfo;
        }
        public decimal PacketsSent
        {
            get;
            set;
        }
        public Action ThreadPrioritySetter { get; set; }
        public event CoreLib.ProcessOptions ContextException;
        public event EventHandler<PacketInformation> OnPacketResponse;
        public event Action AboutToExecuteJSEngine;
        public bool IsOverScheduled { get { return false; } }
        public Jint.Engine Engine { get { return _engine; } }
        public Func<string> GetEngineJavascriptCode { get; set; }
        public Func<System.Net.Http.HttpClient> PlatformHttpClientFactory;

        public void EnsureStarted()
        {
            if (!_started)
            {
                Start();
            }
        }

        // start the TPL dataflow that will dispatch packets to the engine
        public void Start()
        {
            if (_started)
            {
                throw new Exception("The packet sequencer has already been started. Call Stop first.");
            }

            // The script is loaded and checked before _started is set, so a missing script leaves
            // the generator stopped and Start can be called again.
            _engineJsCode = this.GetEngineJavascriptCode();
            if (String.IsNullOrWhiteSpace(_engineJsCode))
            {
                throw new Exception("There's not any javascript to execute. Did the script fail to load?");
            }

            _started = true;
            _cancelToken = new CancellationTokenSource();
            _packetRequests = new BufferBlock<PacketInformation>();
            _syncCtx = new ConcurrentExclusiveSchedulerPair();
            // in my testing the js (but not the dotnet methods they call) was orders or magintude slower 
            // with even a single boxed object array argument or other complex obect arg. 
            // This SynchContext class seems to directly address most (not all) of these performance issues
            // unfortunately I didn't find this sychContext thing till after rolling my own methods.
            SynchronizationContext.SetSynchronizationContext(new SingleThreadSynchronizationContext());

            Task.Factory.StartNew(() =>
            {
                ThreadPrioritySetter();
                this.PacketSendServicer();
            },
            _cancelToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.FromCurrentSynchronizationContext());

            // AllowClr takes assemblies, not types, so every type in each listed type's assembly
            // becomes reachable from the script, not only these types.
            var allowedTypes = new Type[]
            {
                typeof(object), typeof(Console),
                typeof(BufferBlock<>), // BufferBlocks used by model class initializers
                typeof(PacketGenInfo), typeof(PacketInformation),
                typeof(JavascriptPacketGen)
            };

            _engine = new Jint.Engine(cfg => cfg
                .AllowClr(allowedTypes.Select(t => t.GetTypeInfo().Assembly).ToArray())
                .DebugMode(IsDebugging)
            );


            // inject the .NET objects to the javascript VM context that we want exposed
            _engine.SetValue("_JS", this);
            // Exposed as a global `await(task, callback)`. The callback gets `(error, result)`,
            // and only one of the two is non-null.
            _engine.SetValue("await", new Action<Task, Func<JsValue, JsValue[], JsValue>>(JsAwait));
            _engine.SetValue("Console", new Action<object>(Console.WriteLine));
            _engine.SetValue("await_PacketResponse", new Action<PacketInformation>(p => OnPacketResponse(this, p)));
            _engine.SetValue("HttpClient", new Func<System.Net.Http.HttpClient>(CreateNewHttpClient));

            if (AboutToExecuteJSEngine != null)
                AboutToExecuteJSEngine();

            // Start and PacketSendServicer both call into the same engine, so each Invoke is taken
            // under a lock on the engine.
            lock (_engine)
            {
                _engine.Execute(this._engineJsCode); // execute to load all functions

                var result = _engine.Invoke("generatePackets");
            }
        }
        public async void JsAwait(System.Threading.Tasks.Task task, Func<JsValue, JsValue[], JsValue> callback)
        {
            // getting the Result is safer than casting with dynamic because we don't know what the return 
            // type of the Task will be. dynamic invoke should fail with a null reference on a Complete task 
            // without a return type, but that wouldn't help us if it was the wrong object type.
            try
            {
                await task;
                // If the task's type has no public Result property, the script receives null as
                // the result.
                var result = task.GetType().GetProperty("Result")?.GetValue(task);
                var result_ = JsValue.FromObject(_engine, result);
                try
                {
                    callback(JsValue.Undefined, new JsValue[] { JsValue.Null, result_ });
                }
                catch (Exception e)
                {
                    // An exception thrown inside the script callback is reported with a null
                    // collector id. It is not passed back to the callback as an error.
                    this.ContextException(e, null);
                }
            }
            catch (Exception ex)
            {
                // A faulted or cancelled task reaches the script as the first callback argument.
                callback(JsValue.Undefined, new JsValue[] { JsValue.FromObject(_engine, ex), JsValue.Null });
            }
        }

        public void Stop()
        {
            if (_started)
            {
                _started = false;
            }

            // Completing the block lets OutputAvailableAsync return false once the queued packets
            // are drained, which ends the servicer loop.
            _packetRequests.Complete();
            _cancelToken.Cancel();
        }
        public void SendPackets(params PacketInformation[] packetRequests)
        {
            foreach (var p in packetRequests)
                _packetRequests.Post(p);
        }
        private async void PacketSendServicer()
        {
            // jint kept randomly deadlocking the main thread for no reason that I could find. so that strategy was abandonded
            // and this method was marked async and given an xwait to let it steal a thread from the pool thread to itself.
            try
            {
                while (await _packetRequests.OutputAvailableAsync())
                {
                    var packet = await _packetRequests.ReceiveAsync();
                    try
                    {
                        lock (this._engine)
                        {
                            this._engine.Invoke("generatePacket", packet);
                        }
                    }
                    catch (Exception ex)
                    {
                        // an exception is thrown when the packet is dropped 
                        packet.SetNotParticipating();
                        // A packet that failed in the script is still reported, marked as not
                        // participating, so listeners get one response per packet either way.
                        OnPacketResponse(this, packet);
                        // Only one level of InnerException is unwrapped.
                        if (ex.InnerException != null)
                            ex = ex.InnerException;
                        this.ContextException(ex, packet.CollectorID);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                this.ContextException(e, null);
            }
        }
        public HttpClient CreateNewHttpClient()
        {
            if (PlatformHttpClientFactory != null) return PlatformHttpClientFactory();
            else return new HttpClient();
        }

        /// <summary>
        /// Runs posted callbacks one at a time and in posting order, on a single long-running task.
        /// </summary>
        private class SingleThreadSynchronizationContext : SynchronizationContext, IDisposable
        {
            private BlockingCollection<Tuple<SendOrPostCallback, object>> _queue =
                new BlockingCollection<Tuple<SendOrPostCallback, object>>();
            public SingleThreadSynchronizationContext()
            {
                var xwaittagg = Task.Factory.StartNew(ServiceQueue, TaskCreationOptions.LongRunning);
            }
            private void ServiceQueue()
            {
                foreach (var workItem in _queue.GetConsumingEnumerable())
                    workItem.Item1(workItem.Item2);
            }
            public override void Post(SendOrPostCallback d, object state)
            {
                // After Dispose, TryAdd returns false and the callback is silently dropped.
                var __ = _queue.TryAdd(new Tuple<SendOrPostCallback, object>(d, state));
            }
            public override void Send(SendOrPostCallback d, object state)
            {
                // Send does not go through the queue. The base class runs the callback at once on
                // the caller's thread.
                base.Send(d, state);
            }

            public void Dispose()
            {
                // The worker finishes the items already queued and then exits.
                _queue.CompleteAdding();
            }
        }
    }

}
