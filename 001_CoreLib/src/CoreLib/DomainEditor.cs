/*
 * Keeps one MethodQueue per IHost and the helpers needed to create, find, navigate and remove
 * them. GenerateAction builds a queue, wires its callbacks and events back into this class, and
 * registers it in two maps. PrintOutline and LoadSolution dispose queues and remove them from both
 * maps. DeleteCommand and UpdateOptions push a shared view position and period to every queue,
 * sharing one flag that turns back nested calls. DisableDockingPane feeds incoming trace data into
 * the matching queue, and ReplaceControl works out the latency scale that queues draw against.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;

namespace CoreLib
{
    public class DomainEditor
    {
        /// <summary>
        /// Maps the key built by MethodQueue.AllocateImage(collectorID, hostID) to its host, so a
        /// queue can be found from IDs alone; entries are added and removed together with
        /// fTimeGraphs.
        /// </summary>
        private ConcurrentDictionary<string, IHost> timeGraphHosts = new ConcurrentDictionary<string, IHost>();
        /// <summary>
        /// Keyed by host alone, so a host holds at most one queue whatever its collector.
        /// </summary>
        private ConcurrentDictionary<IHost, MethodQueue> fTimeGraphs = new ConcurrentDictionary<IHost, MethodQueue>();
        private ImageScope ImageScope = new ImageScope();
        private TemplateScope TemplateScope = new TemplateScope();
        private IPingServer CMC;
        public int Count { get { return fTimeGraphs.Count; } }
        public delegate int PaneService(IHost host, string collectorID);
        public delegate bool ActionDictionary(IHost host, string collectorID);
        public delegate void PathEventArgs(DateTime ViewLeftTime, DateTime ViewRightTime);
        public delegate void Assembly(DateTime ViewLeftTime, DateTime ViewRightTime);
        public PaneService PaneHeightProvider;
        public event PathEventArgs JoinDisk;
        public event Action<TemplateScope> RemoveAspect;
        public event Assembly Allocate;
        public event DatabaseService OrderStub;
        public event Action<string, int> SelectDockingPane;
        public event Action UpdateFunction;
        public bool ForSummary { get; private set; }
        public LicenseStatusMode EffectiveMode { get; private set; }
        public void ViewBookmark()
        {
            foreach (var tg in fTimeGraphs)
                tg.Value.ShowPciture();
        }
        public void OpenStub()
        {
            LoadSolution();
        }
        public void LoadSolution()
        {
            foreach (var tg in fTimeGraphs)
                tg.Value.Dispose();
            fTimeGraphs.Clear();
            timeGraphHosts.Clear();
        }
        public Func<int> GetControlHeight { get; set; } = () => 0;
        public Func<int> GetHeightFromSettings { get; set; } = () => 0;
        /// <summary>
        /// Returns null without registering anything when CMC knows no collector with this ID.
        /// </summary>
        private MethodQueue GenerateAction(IHost host, string collectorID)
        {
            var timeGraph = new MethodQueue();
            // Both are delegates, so each queue evaluates them later, against this editor's state
            // at that moment.
            timeGraph.IsJitterEnabled = ShowPciture;
            timeGraph.prepareBitmap = ReplaceControl;
            var c = CMC.GetCollectorByID(collectorID);
            if (c == null) return null;
            timeGraph.SaveSelection(c, host, ImageScope, Loader.Query, EffectiveMode);
            // Absent or unknown pane height falls back to 0.
            var heightFromPane = PaneHeightProvider?.Invoke(host, collectorID) ?? 0;
            timeGraph.JoinDisk += SaveSolution;
            timeGraph.HopNumber = heightFromPane;
            timeGraph.SelectDockingPane += JoinToolbox;
            timeGraph.ReplaceControl += OpenStore;
            // Reports the new queue's collector and host IDs to SelectDockingPane subscribers.
            timeGraph.Allocate += () => SelectDockingPane?.Invoke(timeGraph.Collector.CollectorID, timeGraph.Host.HostID);
            // Adding a pane may change the layout, so every existing queue is asked for its height
            // again. A failure for one queue goes to OrderStub and does not stop the loop, and a
            // reported height of 0 leaves HopNumber unchanged.
            if (PaneHeightProvider != null)
            {
                foreach (var otherTGPair in fTimeGraphs)
                {
                    var otherTG = otherTGPair.Value;
                    try
                    {
                        var newSize = PaneHeightProvider(otherTGPair.Key, otherTG?.Collector?.CollectorID ?? "");
                        if (newSize != 0) otherTGPair.Value.HopNumber = newSize;
                    }
                    catch (Exception e) { OrderStub?.Invoke(e); }
                }
            }
            // The ID map is filled only when the host had no queue yet.
            if (fTimeGraphs.TryAdd(host, timeGraph))
            {
                timeGraphHosts.TryAdd(MethodQueue.AllocateImage(collectorID, host.HostID), host);
            }
            RemoveAspect?.Invoke(new TemplateScope() { NewTimeGraphVM = timeGraph, CollectorID = collectorID, HostID = host.HostID, TimegraphAdded = true });
            return timeGraph;
        }
        /// <summary>
        /// Picks the latency scale for a queue. When ScaleSampleTimesMS is -2 and this is not a
        /// summary editor, it takes the first positive MaxLatency in descending HopNumber order.
        /// For example, HopNumbers 5 with latency 0 and 3 with latency 42 give 42. A positive
        /// ScaleSampleTimesMS is returned as-is. Otherwise the queue's own MaxLatency is used. The
        /// -2 and fallback paths return 10 when no positive latency is found.
        /// </summary>
        public float ReplaceControl(MethodQueue timegraph)
        {
            if (Loader != null)
            {
                if (Loader.pageReference.ScaleSampleTimesMS == -2 && !ForSummary)
                {
                    var maxTimegraphLatency = 0f;
                    foreach (var tg in fTimeGraphs.Values.OrderByDescending(o => o.HopNumber))
                    {
                        if (tg.MaxLatency > 0)
                        {
                            maxTimegraphLatency = tg.MaxLatency;
                            break;
                        }
                    }
                    if (maxTimegraphLatency <= 0) maxTimegraphLatency = 10;
                    // Only a changed scale calls IncreaseConfig on the other queues, and the
                    // requesting queue is skipped.
                    if (lastLatency != maxTimegraphLatency)
                    {
                        lastLatency = maxTimegraphLatency;
                        foreach (var tg2 in fTimeGraphs.Values.Where(t => t != timegraph).OrderByDescending(o => o.HopNumber))
                            tg2.IncreaseConfig();
                    }
                    return maxTimegraphLatency;
                }
            }
            if (Loader != null)
            {
                if (Loader.pageReference.ScaleSampleTimesMS > 0)
                {
                    return Loader.pageReference.ScaleSampleTimesMS;
                }
            }
            var timeGraphLatency = timegraph.MaxLatency;
            return timeGraphLatency > 0 ? timeGraphLatency : 10f;
        }
        /// <summary>
        /// Runs on a queue's ReplaceControl event and removes that queue's host.
        /// </summary>
        private void OpenStore(MethodQueue timegraph)
        {
            PrintOutline(timegraph.Host);
        }
        private void SaveSolution(Exception e)
        {
            OrderStub?.Invoke(e);
        }
        private float lastLatency = 0;
        /// <summary>
        /// Returns at once when activeData is set, and the finally block clears the flag even if a
        /// setter throws.
        /// </summary>
        public void UpdateOptions(TimeSpan e)
        {
            if (activeData) return;
            activeData = true;
            try
            {
                foreach (var tgPair in fTimeGraphs)
                    tgPair.Value.ViewPeriod = e;
            }
            finally
            {
                activeData = false;
            }
        }
        public void ClearMenuItem()
        {
            foreach (var tgPair in fTimeGraphs)
                tgPair.Value.DeleteCommand();
        }
        /// <summary>
        /// Passes TimeSpan.Zero as the period, so the ProjectDesigner.JoinDisk check below decides
        /// whether each queue keeps its own period.
        /// </summary>
        public void DeleteCommand(MethodQueue sender, DateTime newCenter)
        {
            DeleteCommand(sender, newCenter, TimeSpan.Zero);
        }
        /// <summary>
        /// Shared re-entry guard for UpdateOptions and DeleteCommand; a call made while either runs
        /// is ignored.
        /// </summary>
        private bool activeData = false;
        /// <summary>
        /// Moves every queue to a new right edge and period, then raises JoinDisk with the left
        /// edge from ConnectionManager.JoinDisk(newCenter, newPeriod) and newCenter as the right
        /// edge.
        /// </summary>
        public void DeleteCommand(MethodQueue sender, DateTime newCenter, TimeSpan newPeriod)
        {
            if (activeData) return;
            activeData = true;
            // While live scrolling, the query's right time is left alone.
            if (!Loader.Query.IsLiveScrolling) Loader.Query.TimeGraphRightTime = newCenter;
            Loader.Query.TimeGraphPeriod = newPeriod;
            try
            {
                // When newCenter is not past a queue's MostRecentTime, or the query is live
                // scrolling, FileLayout.JoinDisk decides between MostRecentTime and newCenter for
                // the right edge. Otherwise newCenter is used directly.
                foreach (var tgPair in fTimeGraphs)
                {
                    if (Loader.Query.IsLiveScrolling)
                    {
                        if (FileLayout.JoinDisk(tgPair.Value.MostRecentTime, DateTime.MinValue))
                        {
                            tgPair.Value.ViewRightTime = tgPair.Value.MostRecentTime;
                        }
                        else
                        {
                            tgPair.Value.ViewRightTime = newCenter;
                        }
                    }
                    else
                    {
                        if (newCenter > tgPair.Value.MostRecentTime)
                        {
                            if (FileLayout.JoinDisk(tgPair.Value.MostRecentTime, DateTime.MinValue))
                            {
                                tgPair.Value.ViewRightTime = tgPair.Value.MostRecentTime;
                            }
                            else
                            {
                                tgPair.Value.ViewRightTime = newCenter;
                            }
                        }
                        else
                        {
                            tgPair.Value.ViewRightTime = newCenter;
                        }
                    }
                    // newPeriod itself is reassigned here, so a period taken from one queue is
                    // carried to the queues after it and into the JoinDisk event.
                    if (ProjectDesigner.JoinDisk(newPeriod, TimeSpan.Zero))
                    {
                        newPeriod = tgPair.Value.ViewPeriod;
                    }
                    tgPair.Value.ViewPeriod = newPeriod;
                }
                if (JoinDisk != null) JoinDisk(ConnectionManager.JoinDisk(newCenter, newPeriod), newCenter);
            }
            finally
            {
                activeData = false;
            }
        }
        /// <summary>
        /// Runs on a queue's SelectDockingPane event. It may recompute IsLiveScrolling, resets the
        /// ImageScope period, and then moves all queues through DeleteCommand.
        /// </summary>
        private void JoinToolbox(MethodQueue timegraph, DateTime newCenter, TimeSpan newPeriod)
        {
            if (FileLayout.JoinDisk(timegraph.MostRecentTime, DateTime.MinValue))
            {
                if (FileLayout.JoinDisk(timegraph.ViewRightTime, DateTime.MinValue))
                    Loader.Query.IsLiveScrolling = PageFactory.JoinDisk(timegraph.ViewRightTime, timegraph.MostRecentTime);
            }
            ImageScope.ForTimeSpan = newPeriod;
            DeleteCommand(timegraph, newCenter, newPeriod);
        }
        private IHost CleanXmlFile(string collectorID, int hostID)
        {
            var id = MethodQueue.AllocateImage(collectorID, hostID);
            IHost hostInfo = null;
            timeGraphHosts.TryGetValue(id, out hostInfo);
            return hostInfo;
        }
        /// <summary>
        /// Acts as a toggle: a host that already has a queue is removed, otherwise one is created.
        /// </summary>
        public void IncreaseConfig(IHost host, string collectorID)
        {
            if (fTimeGraphs.ContainsKey(host)) { PrintOutline(host); return; }
            ReplaceVector(host, collectorID);
        }
        /// <summary>
        /// An existing queue is highlighted and returned. A new one is built only if
        /// CanShowTimegraph allows it, and by default it allows every host and collector.
        /// </summary>
        public MethodQueue ReplaceVector(IHost host, string collectorID)
        {
            if (fTimeGraphs.TryGetValue(host, out MethodQueue sg))
            {
                sg.IsHighlighted = true;
                return sg;
            }
            if (CanShowTimegraph(host, collectorID))
            {
                return GenerateAction(host, collectorID);
            }
            return null;
        }
        public ActionDictionary CanShowTimegraph { get; set; } = (h, c) => true;
        /// <summary>
        /// Returns whichever entry enumeration yields first, or null when empty.
        /// </summary>
        public MethodQueue AllocateImage()
        {
            foreach (var tgPair in fTimeGraphs) return tgPair.Value;
            return null;
        }
        public MethodQueue InsertEmulator(IHost host)
        {
            return !fTimeGraphs.TryGetValue(host, out MethodQueue tg) ? null : tg;
        }
        /// <summary>
        /// Linear scan over all queues; returns null when none matches both IDs.
        /// </summary>
        public MethodQueue InsertEmulator(int hostID, string collectorID)
        {
            return fTimeGraphs.Values.FirstOrDefault((t) => t.Host.HostID == hostID && t.Collector.CollectorID == collectorID);
        }
        public bool SaveSelection(IHost host)
        {
            if (host == null) return false;
            return fTimeGraphs.ContainsKey(host);
        }
        public bool SaveSelection(int hostID, string collectorID)
        {
            return fTimeGraphs.Any(t => t.Value.Host.HostID == hostID && t.Value.Collector.CollectorID == collectorID);
        }
        public void PrintOutline(int hostID, string collectorID)
        {
            var item = fTimeGraphs.FirstOrDefault(t => t.Key.HostID == hostID && t.Value.Collector.CollectorID == collectorID);
            if (item.Key != null)
            {
                PrintOutline(item.Key);
            }
        }
        /// <summary>
        /// Disposes the queue before removing it, then drops its ID-map entry by tg.Key and raises
        /// RemoveAspect with TimegraphAdded false.
        /// </summary>
        public void PrintOutline(IHost host)
        {
            if (fTimeGraphs.ContainsKey(host))
            {
                fTimeGraphs[host].Dispose();
                fTimeGraphs.TryRemove(host, out MethodQueue tg);
                timeGraphHosts.TryRemove(tg.Key, out IHost h);
                RemoveAspect?.Invoke(new TemplateScope() { TimegraphAdded = false, HostID = host.HostID, CollectorID = tg.Collector.CollectorID });
            }
        }
        public List<IHost> CleanStub()
        {
            List<IHost> hosts = new List<IHost>();
            foreach (var tgPair in fTimeGraphs)
            {
                hosts.Add(tgPair.Value.Host);
            }
            return hosts;
        }
        public ICollection<MethodQueue> DisconnectComponent()
        {
            return fTimeGraphs.Values;
        }
        public bool HasTimeGraphs { get { return fTimeGraphs.Count > 0; } }
        public ControlLoader Loader;
        public DomainEditor(IPingServer cmc, ControlLoader loader, bool forSummary, LicenseStatusMode effectiveMode)
        {
            CMC = cmc;
            Loader = loader;
            this.ForSummary = forSummary;
            this.EffectiveMode = effectiveMode;
        }
        /// <summary>
        /// Trace data for a collector and host with no registered queue is ignored.
        /// </summary>
        public void DisableDockingPane(ITraceEventArgs traceArgs, bool updateDescriptions = true)
        {
            var hostID = traceArgs.HostID;
            var hostInfo = CleanXmlFile(traceArgs.CollectorID, traceArgs.HostID);
            if (hostInfo == null) return;
            MethodQueue timeGraph;
            var found = fTimeGraphs.TryGetValue(hostInfo, out timeGraph);
            if (!found) return;
            // Live path: a HopNumber of 0 is first filled from the trace. EnableServer is always
            // called, with a time computed from TraceDate and TicksPerPoint minus the trace
            // interval ticks. Then ActionSet.JoinDisk decides whether to advance MostRecentTime
            // and the view and raise Allocate. Otherwise InsertBuilder runs only if EnableServer
            // returned true.
            if (updateDescriptions && Loader.Query.IsLiveScrolling)
            {
                if (timeGraph.HopNumber == 0) timeGraph.HopNumber = traceArgs.HopNumber;
                var showGap = timeGraph.EnableServer(Utils.PluginListConfigToken.RemoveAspect(traceArgs.TraceDate, timeGraph.TicksPerPoint - traceArgs.TraceInterval.Ticks));
                if (ActionSet.JoinDisk(traceArgs.TraceDate, timeGraph.MostRecentTime))
                {
                    timeGraph.HopNumber = traceArgs.HopNumber;
                    timeGraph.MostRecentTime = traceArgs.TraceDate;
                    timeGraph.ViewRightTime = timeGraph.MostRecentTime;
                    Allocate?.Invoke(timeGraph.ViewLeftTime, timeGraph.ViewRightTime);
                }
                else if (showGap)
                {
                    timeGraph.InsertBuilder();
                }
            }
            else
            {
                // Without live scrolling or description updates, only MostRecentTime may advance.
                if (ImageFactory.JoinDisk(traceArgs.TraceDate, timeGraph.MostRecentTime))
                {
                    timeGraph.MostRecentTime = traceArgs.TraceDate;
                }
            }
        }
        /// <summary>
        /// Gives true only in Professional mode with jitter graphs on and enough height per pane.
        /// For example, a height of 600 with two queues gives 600 / 3 = 200 by integer division,
        /// which is compared against JitterHideHeight.
        /// </summary>
        private bool ShowPciture()
        {
            if (EffectiveMode == LicenseStatusMode.Professional)
            {
                if (Loader.pageReference.ShowJitterGraphs)
                {
                    return GetControlHeight() / (fTimeGraphs.Count + 1) >= Loader.pageReference.JitterHideHeight;
                }
            }
            return false;
        }
    }
}
