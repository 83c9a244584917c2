/*
 * Appends templated log entries for a collector's traces to a file whose path is also rendered
 * from a template. PerformAction writes at once when the trace event is already complete.
 * Otherwise it records the trace date, and the TraceHopEvent handler subscribed in PerformStart
 * writes the entry when that trace completes. Each entry is rendered from a data source built from
 * the matching sample set: the hop route, the per-hop latencies and whether the route ID differs
 * from the one last written. A write is tried up to three times before the last error goes to
 * TriggerContextException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;

using Seldevel;
using Seldevel.Settings;
using Seldevel.Model;
using Seldevel.Common;

using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace Seldevel.Alerts.Actions
{
    public class LogToFile : AlertAction
    {
        /// <summary>
        /// Trace dates of triggers that arrived before their trace completed. PerformAction and the
        /// event handler both use this list, so every access locks on it.
        /// </summary>
        private List<DateTime> _triggeredSampleSets = new List<DateTime>();
        /// <summary>
        /// Nothing in this class sets this event, so WaitOne only blocks for its timeout; it serves
        /// as the 15 ms pause between write attempts.
        /// </summary>
        private ManualResetEvent waitEvent = new ManualResetEvent(false);

        public LogToFile() { }

        const long NO_ROUTE_ID = -1;
        /// <summary>
        /// Route ID of the last entry written with trace data. Starting at -1 means the first such
        /// entry is marked as a changed route unless its route ID is also -1.
        /// </summary>
        long lastRouteID = NO_ROUTE_ID;

        public override string TypeID
        {
            get { return "LogToFile"; }
        }

        public override string TypeName
        {
            get { return "Log to File"; }
        }

        [SettingAttribute]
        public string LogFile { get; set; }
        /// <summary>
        /// The default template prints the route table, one tab-separated row per hop, only when
        /// RouteChanged is true. It then prints a line with the current time, followed by every hop
        /// latency, each one followed by a comma and a tab.
        /// </summary>
        [SettingAttribute("{{#if RouteChanged}}\n\t{{#each Route}}\n\t{{Hop}}\t{{IPAddress}}\t{{Hostname}}{{/each}}\n\n{{/if}}{{Now}},\t{{#each HopLatencies}}{{this}},\t{{/each}}", ProductOS.NotSpecified)]
        public string EntryTemplate { get; set; }
        [SettingAttribute("{{Host.PreferredName}}", ProductOS.NotSpecified)]
        public string DefaultLogFileName { get; set; }

        protected override void PerformStart()
        {
            // Subscribes to every hop event; the handler drops events that are not complete traces
            // or were not recorded by PerformAction.
            Collector.TraceHopEvent += HardCollector_TraceCompleteEvent;
        }

        protected override void PerformStop()
        {
            Collector.TraceHopEvent -= HardCollector_TraceCompleteEvent;
        }

        private class RouteHost
        {
            public int Hop { get; set; }
            public string IPAddress { get; set; }
            public string Hostname { get; set; }
        }
        
        private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
        {
            // Renders LogFile as a template and sanitizes the result into a path. It then creates
            // the parent directory so that the later append does not fail on a missing folder.
            string filePath = global::Utils.PathUtils.SanitizeFilePath(RenderTemplateFilePath(LogFile, dataSource, null), null, true);
            var dirToCreate = Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            return filePath;
        }
        
        private IEnumerable<string> GetTemplatedEntryLines(LogTemplateDataSource dataSource)
        {
            string entry = RenderTemplate(EntryTemplate, dataSource);

            // Splits on both newline and carriage return, so a CRLF pair yields an extra empty
            // line: "a\r\nb" becomes "a", "" and "b".
            return entry.Split("\n\r".ToCharArray());
        }

        /// <summary>
        /// Extends the default template data with the route, latency and timing fields used by
        /// EntryTemplate.
        /// </summary>
        private class LogTemplateDataSource : AlertTemplateDataSource
        {
            public List<RouteHost> Route { get; } = new List<RouteHost>();
            public bool RouteChanged { get; set; }
            public List<string> HopLatencies { get; } = new List<string>();
            public DateTime TraceStarted { get; set; }
        }

        private void AddTraceDataToTemplateSource(LogTemplateDataSource dataSource, CoreLib.QueueSet sampleSet)
        {
            dataSource.TraceStarted = sampleSet.TraceDatime;

            // Adds one route row per hop key. A host whose address equals IPAddress.None is shown
            // as Timeout instead of an address.
            foreach (var kvp in sampleSet.Trace.Hosts)
            {
                dataSource.Route.Add(new RouteHost() 
                {
                    Hop = kvp.Key, 
                    Hostname = kvp.Value.PreferredName,
                    IPAddress = !kvp.Value.IPAddress.Equals(IPAddress.None) ? kvp.Value.IPAddress.ToString() : "Timeout"
                });
            }

            foreach (var kvp in sampleSet.HostLatencies)
            {
                // Latencies of zero or more are rounded to two decimals, so 12.3456 becomes 12.35.
                // Negative values become either * or an empty field, depending on the
                // MenuFactory.Allocate check, which keeps one column per hop.
                if (kvp.Value >= 0)
                {
                    dataSource.HopLatencies.Add(Math.Round(kvp.Value, 2).ToString());
                }
                else if (CoreLib.MenuFactory.Allocate(kvp.Value))
                {
                    // missed
                    dataSource.HopLatencies.Add("*");
                }
                else
                {
                    dataSource.HopLatencies.Add("");
                }
            }
        }

        private LogTemplateDataSource CreateLogTemplateDataSource(CoreLib.QueueSet sampleSet)
        {
            AlertTemplateDataSource defaultDS = CreateDefaultTemplateDataSource();
            // Copies the identity fields from the default data source. The trace fields stay empty
            // when no sample set is given.
            var dataSource = new LogTemplateDataSource()
            {
                AlertAction = defaultDS.AlertAction,
                Collector = defaultDS.Collector,
                Host = defaultDS.Host,
                AlertName = defaultDS.AlertName
            };

            if (sampleSet != null)
            {
                AddTraceDataToTemplateSource(dataSource, sampleSet);
            }

            return dataSource;
        }

        public override string PerformTestAlert()
        {
            var result = new JObject();

            var hardCollector = Collector as CoreLib.FunctionFactory;
            // Testing needs a FunctionFactory collector to reach its sample sets. Any other
            // collector makes the test throw rather than return an error entry.
            if(hardCollector == null)
            {
                throw new Exception("Context Overlay Alert Actions cannot be tested, they function on any Collector, similar to a global alert");
            }

            // Scans the sample sets from the end to find the newest complete one. This can be
            // null, which leaves the test entry without trace data.
            var lastCompletedSampleSet = hardCollector.Entities.SampleSets.DeployBitmap.Reverse().FirstOrDefault(t => t.IsComplete);
            LogTemplateDataSource ds = CreateLogTemplateDataSource(lastCompletedSampleSet);
            {
                // Forces the route table into the test entry; the test never reads or updates
                // lastRouteID.
                ds.RouteChanged = true;
                try
                {
                    string filePath = GetTemplatedFilePath(ds);

                    var entryLines = GetTemplatedEntryLines(ds);
                    result["file_path"] = filePath;
                    result["entry"] = string.Join(Environment.NewLine, entryLines);

                    List<string> fileLines = new List<string>(entryLines);
                    // The inserted string already ends with a newline and AppendAllLines adds its
                    // own terminator, so the test entry is preceded by two line breaks.
                    fileLines.Insert(0, "" + Environment.NewLine);
                    File.AppendAllLines(filePath, fileLines, Encoding.UTF8);
                }
                catch (Exception err)
                {
                    // Failures are returned in the JSON result's error field instead of being
                    // thrown.
                    result["error"] = err.Message;
                }
            }
            return result.ToString();
        }

        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // A complete trace is written now. Otherwise the date is removed and then re-added, so
            // it appears at most once, and the handler writes the entry when the trace completes.
            if(traceEventArgs.TraceComplete)
            {
                WriteLogEntry(traceEventArgs);
            }
            else
            {
                lock (_triggeredSampleSets)
                {
                    _triggeredSampleSets.Remove(traceEventArgs.TraceDate);
                    _triggeredSampleSets.Add(traceEventArgs.TraceDate);
                }
            }

            // The description path is rendered from the default data source, without the trace
            // fields.
            LastPerformResultDescription = $"Writing Log to File: {GetTemplatedFilePath(CreateDefaultTemplateDataSource())}";
        }

        void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
        {
            // Only complete traces that PerformAction recorded are written. Removing the date
            // under the lock lets each recorded trace be written once.
            if (!traceEventArgs.TraceComplete)
                return;
            lock (_triggeredSampleSets)
            {
                // if not in the triggered sampleset
                if(!_triggeredSampleSets.Remove(traceEventArgs.TraceDate))
                    return;
                // proceed saving
            }

            WriteLogEntry(traceEventArgs);
        }

        private void WriteLogEntry(ITraceEventArgs traceEventArgs)
        {
            var hardCollector = Collector as CoreLib.FunctionFactory;

            // Finds the sample set whose trace date matches the event. It is null when the
            // collector is not a FunctionFactory or no set matches; the entry then has no trace
            // data and RouteChanged stays false.
            var lastCompletedSampleSet = hardCollector?.Entities.SampleSets.DeployBitmap.Reverse().FirstOrDefault(t => t.TraceDatime == traceEventArgs.TraceDate);
            LogTemplateDataSource ds = CreateLogTemplateDataSource(lastCompletedSampleSet);

            // update RouteChanged
            if (lastCompletedSampleSet != null)
            {
                // Compares with the route of the previous write, then stores this one. Route IDs
                // 5, 5, 7 give true, false, true when starting from -1.
                ds.RouteChanged = lastCompletedSampleSet.Trace.RouteID != this.lastRouteID;
                this.lastRouteID = lastCompletedSampleSet.Trace.RouteID;
            }

            string filePath = GetTemplatedFilePath(ds);

            var fileLines = GetTemplatedEntryLines(ds);

            // Retry 3x, wait 15ms
            Exception writeResultException = null;
            bool didWrite = false;
            // Makes up to three attempts and pauses 15 ms after each failure. The error from the
            // last failed attempt is reported only if no attempt succeeded.
            for (int i = 0; i < 3; i++) {
                try 
                {
                    File.AppendAllLines(filePath, fileLines, Encoding.UTF8);

                    didWrite = true;
                    break;
                } 
                catch(Exception err)
                {
                    writeResultException = err;

                    waitEvent.WaitOne(15);
                }
            }
            if(!didWrite && writeResultException != null)
            {
                this.TriggerContextException(writeResultException);
            }
        }
    }
}
