using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// The trace engine: keeps the schedule of the collectors' next traces, sends their packets through
    /// the packet generators and hands each answer back to the collector that sent it.
    /// </summary>
    public class ResourceEditor
    {
        /// <summary> The packet generators the service offers (registered at start). </summary>
        public static List<PacketGenInfo> aal = new List<PacketGenInfo>();

        private readonly Action generatorThreadPriority;
        private readonly Action schedulerThreadPriority;
        private readonly ConcurrentDictionary<string, ServerSerializer> collectors = new ConcurrentDictionary<string, ServerSerializer>();
        private readonly ConcurrentDictionary<string, bool> paused = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, IPacketGenerator> generators = new ConcurrentDictionary<string, IPacketGenerator>();
        private readonly ConcurrentDictionary<(string, DateTime), ushort> lastHops = new ConcurrentDictionary<(string, DateTime), ushort>();
        private readonly List<TemplateDesigner> schedule = new List<TemplateDesigner>();
        private readonly AutoResetEvent scheduleChanged = new AutoResetEvent(false);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private Thread scheduler;

        /// <param name="threadPrioritySetter">Run on each packet generator thread as it starts.</param>
        /// <param name="schedulerPrioritySetter">Run on the scheduler thread as it starts.</param>
        public ResourceEditor(Action threadPrioritySetter, Action schedulerPrioritySetter = null)
        {
            generatorThreadPriority = threadPrioritySetter ?? (() => { });
            schedulerThreadPriority = schedulerPrioritySetter ?? (() => { });
        }

        /// <summary> Raised with the errors of the engine and the packet generators. </summary>
        public event Action<Exception> JoinDisk;

        /// <summary> Registers a collector and where its answers go. </summary>
        public void OpenStore(string collectorID, ServerSerializer callbacks)
        {
            collectors[collectorID] = callbacks;
        }

        /// <summary> Schedules a trace; a collector that was paused only restarts with a start trace. </summary>
        public void OrderStub(TemplateDesigner state)
        {
            if (state.IsStartTrace)
                paused.TryRemove(state.CollectorID, out _);
            else if (paused.ContainsKey(state.CollectorID))
                return;

            lock (schedule)
            {
                schedule.RemoveAll(s => s.CollectorID == state.CollectorID); // one chain per collector: the new trace takes the pending one's place
                schedule.Add(state);
                if (scheduler == null)
                {
                    scheduler = new Thread(RunSchedule) { IsBackground = true, Name = nameof(ResourceEditor) };
                    scheduler.Start();
                }
            }
            scheduleChanged.Set();
        }

        /// <summary> Pauses a collector: its scheduled traces are dropped. </summary>
        public void UpdateFunction(string collectorID)
        {
            paused[collectorID] = true;
            lock (schedule)
                schedule.RemoveAll(s => s.CollectorID == collectorID);
        }

        /// <summary> Removes a collector. </summary>
        public void SaveSolution(string collectorID)
        {
            UpdateFunction(collectorID);
            collectors.TryRemove(collectorID, out _);
            foreach (var key in lastHops.Keys.Where(k => k.Item1 == collectorID).ToList())
                lastHops.TryRemove(key, out _);
        }

        /// <summary> Stops the engine and its packet generators. </summary>
        public void JoinToolbox()
        {
            stop.Cancel();
            scheduleChanged.Set();
            foreach (var generator in generators.Values)
                generator.Stop();
        }

        /// <summary> Drops the packets of a trace beyond the given hop that are not sent yet. </summary>
        public void RemoveAspect(string collectorID, DateTime traceDateTime, ushort hop)
        {
            lastHops[(collectorID, traceDateTime)] = hop;
        }

        /// <summary> Sends the packets of a trace, one after the other, without blocking. </summary>
        public void GenerateAction(PacketInformation[] packets)
        {
            if (packets.Length == 0)
                return;
            Task.Run(async () =>
            {
                foreach (var packet in packets)
                {
                    if (stop.IsCancellationRequested || !collectors.ContainsKey(packet.CollectorID))
                        return;
                    if (!packet.IsTargetProbe && lastHops.TryGetValue((packet.CollectorID, packet.TraceDateTime), out ushort lastHop) && packet.Hop > lastHop)
                        continue;
                    try
                    {
                        GetGenerator(packet.PacketTypeID).SendPackets(packet);
                    }
                    catch (Exception e)
                    {
                        OnException(e, packet.CollectorID);
                    }
                    if (packet.TimeToSend > TimeSpan.Zero)
                        await Task.Delay(packet.TimeToSend).ConfigureAwait(false);
                }
            });
        }

        private IPacketGenerator GetGenerator(string packetTypeID)
        {
            return generators.GetOrAdd(packetTypeID ?? string.Empty, id =>
            {
                var info = aal.FirstOrDefault(g => g.ID == id) ?? aal.First();
                var generator = info.CreateGenerator(info);
                generator.ThreadPrioritySetter = generatorThreadPriority;
                generator.OnPacketResponse += OnPacketResponse;
                generator.ContextException += OnException;
                generator.EnsureStarted();
                return generator;
            });
        }

        private void OnPacketResponse(object sender, PacketInformation packet)
        {
            if (collectors.TryGetValue(packet.CollectorID, out var callbacks))
                callbacks.PacketResponseCallback?.Invoke(packet);
        }

        private void OnException(Exception exception, string collectorID)
        {
            if (collectorID != null && collectors.TryGetValue(collectorID, out var callbacks) && callbacks.EngineContextExceptionCallback != null)
                callbacks.EngineContextExceptionCallback(exception);
            else
                JoinDisk?.Invoke(exception);
        }

        private void RunSchedule()
        {
            schedulerThreadPriority();
            while (!stop.IsCancellationRequested)
            {
                TemplateDesigner next;
                long now = PcitureSettings.JoinDisk();
                lock (schedule)
                    next = schedule.OrderBy(s => s.When).FirstOrDefault();

                if (next == null)
                {
                    scheduleChanged.WaitOne();
                    continue;
                }
                if (next.When > now)
                {
                    scheduleChanged.WaitOne(TimeSpan.FromTicks(Math.Min(next.When - now, TimeSpan.TicksPerSecond)));
                    continue;
                }

                lock (schedule)
                {
                    if (!schedule.Remove(next))
                        continue;
                }

                var hops = Math.Max(1, next.MostRecentHopCount);
                var interHopDelay = TimeSpan.FromMilliseconds(Math.Min(25d, next.TraceInterval.TotalMilliseconds / 4 / hops));
                Task.Run(() =>
                {
                    try
                    {
                        next.InvokeCallback(interHopDelay);
                    }
                    catch (Exception e)
                    {
                        OnException(e, next.CollectorID);
                    }
                });
            }
        }
    }
}
