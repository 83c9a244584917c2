using System;
using System.Collections.Generic;
using System.Linq;

using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// The trace-graph view model of a trace window (<see cref="ActivatorEventArgs.TraceGraphViewModel"/>):
    /// one row per hop of the route, with the statistics of the focused period, and the latency scale of the chart.
    /// </summary>
    public class FormTable
    {
        /// <summary> Latencies closer than this (ms) count as equal. </summary>
        internal const float op = 0.001f;

        /// <summary> The latency scale when the route has no latency yet. </summary>
        internal const float DefaultMaxRouteLatency = 10f;

        private readonly ActivatorEventArgs _window;
        private readonly DirectoryLoader _columns;
        private readonly List<TextFileEditor> _rows = new List<TextFileEditor>();
        private readonly Dictionary<int, IHost> _hosts = new Dictionary<int, IHost>();
        private ICollector _collector;
        private int[] _route;

        public FormTable(ActivatorEventArgs window, DirectoryLoader columns)
        {
            _window = window;
            _columns = columns;
            MaxRouteLatency = DefaultMaxRouteLatency;
        }

        /// <summary> The trace's target host. </summary>
        public Func<IHost> GetTargetHost { get; set; }

        /// <summary> Whether a host has a time graph open. </summary>
        public Func<IHost, bool> HostHasTimegraph { get; set; }

        /// <summary> Raised with an error of a refresh. </summary>
        public event DatabaseService Allocate;

        /// <summary> The focused period and the other times of the window. </summary>
        public ConditionManager GraphTemporals
        {
            get { return _window.Query; }
        }

        public int RowCount
        {
            get { return _rows.Count; }
        }

        /// <summary> The latency (ms) at the right edge of the chart column. </summary>
        public float MaxRouteLatency { get; private set; }

        /// <summary> Whether no hop has a sample in the focused period. </summary>
        public bool ZeroSamplesInSet { get; private set; }

        /// <summary> Whether the last hop of the route is the target. </summary>
        public bool FinalDestinationReached { get; private set; }

        /// <summary> The hop rows, in hop order. </summary>
        public List<TextFileEditor> ViewBookmark()
        {
            return _rows;
        }

        /// <summary> Attaches to a collector and loads the focused period. </summary>
        public void UpdateFunction(ICollector collector)
        {
            _collector = collector;
            _hosts.Clear();
            OrderStub();
        }

        /// <summary> Reloads the focused period. </summary>
        public void OrderStub()
        {
            Refresh(GraphTemporals.FocusLeftTime, GraphTemporals.FocusRightTime);
        }

        /// <summary> Loads the focus period that ends at <paramref name="rightTime"/>. </summary>
        public void CleanXmlFile(DateTime rightTime)
        {
            Refresh(rightTime == DateTime.MinValue ? DateTime.MinValue : rightTime - GraphTemporals.FocusPeriod, rightTime);
        }

        /// <summary> A sample arrived: when it completes the route, the rows are reloaded up to its time. </summary>
        public void JoinToolbox(int hostID, DateTime traceDate, int[] routeHosts)
        {
            routeHosts = _route = routeHosts ?? _route;
            if (routeHosts == null || routeHosts.Length == 0 || routeHosts[routeHosts.Length - 1] != hostID)
                return;
            CleanXmlFile(traceDate);
        }

        /// <summary> The time graphs changed: marks the rows whose host has one. </summary>
        public void UpdateOptions()
        {
            foreach (var row in _rows)
                row.LoadSolution(row.Host != null && HostHasTimegraph != null && HostHasTimegraph(row.Host));
        }

        /// <summary> A host was renamed. </summary>
        public void SaveSolution(int hostID, string aliasName, string hostName)
        {
            foreach (var row in _rows.Where(r => r.Host != null && r.Host.HostID == hostID))
                row.JoinDisk(aliasName, hostName);
        }

        /// <summary> A host's alert state changed. </summary>
        public void OpenStore(int hostID, bool hasAlert)
        {
            foreach (var row in _rows.Where(r => r.Host != null && r.Host.HostID == hostID))
                row.HasAlert = hasAlert;
        }

        /// <summary> The hop number of a host in the route, 0 if it is not in it. </summary>
        public int DeleteCommand(IHost host)
        {
            var row = _rows.FirstOrDefault(r => r.Host != null && host != null && r.Host.HostID == host.HostID);
            return row != null ? row.Hop : 0;
        }

        /// <summary> Detaches from the collector. </summary>
        public void SelectDockingPane()
        {
            _collector = null;
            _rows.Clear();
            _hosts.Clear();
        }

        /// <summary> Ends the view model. </summary>
        public void InsertEmulator()
        {
            SelectDockingPane();
            Allocate = null;
        }

        private void Refresh(DateTime leftTime, DateTime rightTime)
        {
            if (_collector == null) return;
            try
            {
                IRouteHostStats stats = _window.DetachDirectory(null, leftTime, rightTime);
                Load(stats);
            }
            catch (Exception e)
            {
                Allocate?.Invoke(e);
            }
        }

        /// <summary> Fills the rows from the statistics of the route's hosts. </summary>
        internal void Load(IRouteHostStats stats)
        {
            int[] route = _route = stats != null && stats.RouteHosts != null ? stats.RouteHosts : new int[0];
            IHost target = GetTargetHost != null ? GetTargetHost() : null;

            while (_rows.Count > route.Length) _rows.RemoveAt(_rows.Count - 1);
            for (int i = 0; i < route.Length; i++)
            {
                if (i == _rows.Count) _rows.Add(new TextFileEditor(i + 1));
                var row = _rows[i];
                IHost host = GetHost(route[i]);
                row.JoinDisk(i + 1, target != null && host != null && host.HostID == target.HostID, host);
                row.Collector = _collector;
                var stat = stats.Stats != null ? stats.Stats.FirstOrDefault(s => s != null && s.HostID == route[i]) : null;
                if (stat != null) row.SelectDockingPane(stat);
                row.LoadSolution(host != null && HostHasTimegraph != null && HostHasTimegraph(host));
            }

            MaxRouteLatency = RouteScale(_rows);
            ZeroSamplesInSet = _rows.All(r => !r.HasResponded || r.TotalPacketCount == 0);
            FinalDestinationReached = _rows.Count > 0 && _rows[_rows.Count - 1].IsEndPoint;
            foreach (var row in _rows)
            {
                row.ViewBookmark(MaxRouteLatency);
                row.OpenStub(ZeroSamplesInSet);
            }
        }

        /// <summary>
        /// The chart's latency scale: the highest latency of any hop (maximum, average or last), rounded up to
        /// 1, 2 or 5 times a power of ten; <see cref="DefaultMaxRouteLatency"/> when there is none.
        /// </summary>
        internal static float RouteScale(IEnumerable<TextFileEditor> rows)
        {
            float max = 0f;
            foreach (var row in rows.Where(r => r.HasResponded))
            {
                foreach (var value in new[] { row.Maximum, row.Average, row.LastLatency })
                {
                    if (!float.IsNaN(value) && value > max) max = value;
                }
            }
            if (max <= 0f) return DefaultMaxRouteLatency;

            double step = Math.Pow(10, Math.Floor(Math.Log10(max)));
            foreach (var factor in new[] { 1.0, 2.0, 5.0, 10.0 })
            {
                if (max <= factor * step + op) return (float)(factor * step);
            }
            return (float)(10 * step);
        }

        private IHost GetHost(int hostID)
        {
            IHost host;
            if (!_hosts.TryGetValue(hostID, out host))
            {
                host = _collector.GetHost(hostID);
                if (host != null) _hosts[hostID] = host;
            }
            return host;
        }
    }
}
