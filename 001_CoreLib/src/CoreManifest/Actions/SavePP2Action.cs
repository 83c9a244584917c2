/*
 * Saves a time window of collector data to a file when an alert fires, either immediately or once
 * the current trace finishes. PerformAction either saves right away for a completed trace or
 * records the trace number as pending. The TraceHopEvent handler, subscribed in PerformStart and
 * removed in PerformStop, then saves once when that trace completes. Each save renders the PP2Path
 * template, fetches the bytes for the last SecondsToSave seconds from the ping server, and writes
 * them to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Seldevel;
using Seldevel.Settings;
using Seldevel.Model;
using Seldevel.Common;

using Newtonsoft.Json.Linq;

namespace Seldevel.Alerts.Actions
{
    public class SavePP2Action : AlertAction
    {
        /// <summary>
        /// Trace numbers that triggered the alert before they completed. PerformAction and the
        /// trace event handler both touch this list, so each access holds a lock on it.
        /// </summary>
        private List<long> _triggeredSampleSets = new List<long>();

        public SavePP2Action() { }

        public override string TypeID
        {
            get { return "SavePP2Action"; }
        }

        public override string TypeName
        {
            get { return "Save Datamap Image"; }
        }

        [SettingAttribute]
        public string PP2Path { get; set; }
        [SettingAttribute("{{Host.PreferredName}}", ProductOS.NotSpecified)]
        public string DefaultPP2FileName { get; set; }
        [SettingAttribute]
        public double SecondsToSave { get; set; }
        
        /// <summary>
        /// Deferred saves only work when the collector is a FunctionFactory, because only then is
        /// the completion handler attached.
        /// </summary>
        protected override void PerformStart()
        {
            var hardCollector = Collector as CoreLib.FunctionFactory;
            if(hardCollector != null)
            {
                hardCollector.TraceHopEvent += HardCollector_TraceCompleteEvent;
            }
        }

        /// <summary>
        /// Detaches the same handler that PerformStart attached, so a stopped action no longer
        /// saves on trace completion.
        /// </summary>
        protected override void PerformStop()
        {
            var hardCollector = Collector as CoreLib.FunctionFactory;
            if(hardCollector != null)
            {
                hardCollector.TraceHopEvent -= HardCollector_TraceCompleteEvent;
            }
        }
        
        /// <summary>
        /// Renders the path template, sanitizes it with a "pp2" extension and creates the parent
        /// directory. File.Create can then open the file without the directory already existing.
        /// </summary>
        private string GetTemplatedFilePath(AlertTemplateDataSource dataSource)
        {
            string filePath = global::Utils.PathUtils.SanitizeFilePath(RenderTemplateFilePath(PP2Path, dataSource, null), "pp2", true);
            var dirToCreate = Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            return filePath;
        }
        
        /// <summary>
        /// Runs a save synchronously and returns a JSON string. On success it holds "file_path",
        /// and if any step throws it holds "error". A collector that is not a FunctionFactory
        /// throws instead of being reported in the JSON.
        /// </summary>
        public override string PerformTestAlert()
        {
            var result = new JObject();

            var hardCollector = this.Collector as CoreLib.FunctionFactory;
            if(hardCollector == null)
            {
                throw new Exception("This Alert Action cannot be tested due to a malformed configuration on the Collector");
            }
            
            AlertTemplateDataSource ds1 = this.CreateDefaultTemplateDataSource();
            {
                try
                {
                    string filePath = this.GetTemplatedFilePath(ds1);

                    AlertSystem alertSystem = this.AlertSystem as AlertSystem;
                    if (alertSystem != null)
                    {
                        using (var outputFile = File.Create(filePath))
                        {
                            var temporalOrder = hardCollector.GetDataTemporals();
                            var start = temporalOrder.Start;
                            var end = temporalOrder.End;
                            // Keeps the later of the data start and end minus SecondsToSave. With
                            // start 0s, end 100s and 30 seconds, the window starts at 70s. With
                            // 200 seconds, 100 minus 200 falls before 0s, so the window starts at
                            // 0s.
                            var clampedStart = (start >= end - TimeSpan.FromSeconds(SecondsToSave)) ? start : end - TimeSpan.FromSeconds(SecondsToSave);

                            // Blocks on the task's Result, so the test call waits for the server's
                            // reply before the file is closed.
                            var fileBytes = alertSystem.PingServer.SavePP2(hardCollector.CollectorID, clampedStart, end, 10000, alertSystem.LicenseService.GetCurrent()).Result;
                            if (fileBytes != null)
                                outputFile.Write(fileBytes, 0, fileBytes.Length);
                            outputFile.Flush();
                        }
                    }

                    result["file_path"] = filePath;
                }
                catch(Exception err)
                {
                    result["error"] = err.Message;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// A trace that is already complete is saved at once. Otherwise its number is queued for
        /// HardCollector_TraceCompleteEvent.
        /// </summary>
        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            if(traceEventArgs.TraceComplete)
            {
                SavePP2Entry(traceEventArgs);
            }
            else
            {
                lock (_triggeredSampleSets)
                {
                    // Removing before adding keeps one entry per trace number, even if the alert
                    // fires several times during one trace.
                    var didRemove = _triggeredSampleSets.Remove(traceEventArgs.TraceNumber);
                    _triggeredSampleSets.Add(traceEventArgs.TraceNumber);
                }
            }

            LastPerformResultDescription = $"Saving PP2: {GetTemplatedFilePath(CreateDefaultTemplateDataSource())}";
        }

        /// <summary>
        /// Saves only for completed traces that were queued. Remove both checks membership and
        /// clears the entry, so each queued trace is saved once.
        /// </summary>
        void HardCollector_TraceCompleteEvent(ITraceEventArgs traceEventArgs)
        {
            if (!traceEventArgs.TraceComplete)
                return;
            lock (_triggeredSampleSets)
            {
                // if not in the triggered sampleset
                if(!_triggeredSampleSets.Remove(traceEventArgs.TraceNumber))
                    return;
                // proceed saving
            }

            SavePP2Entry(traceEventArgs);
        }

        /// <summary>
        /// Runs as async void, so callers do not wait for it. Failures are caught here and reported
        /// through TriggerContextException rather than surfacing to the caller.
        /// </summary>
        async void SavePP2Entry(ITraceEventArgs traceEventArgs) {
            try
            {
                AlertTemplateDataSource ds = this.CreateDefaultTemplateDataSource();
                string filePath = this.GetTemplatedFilePath(ds);

                var alertSystem = this.AlertSystem as AlertSystem;
                if (alertSystem != null)
                {
                    using (var outputFile = File.Create(filePath))
                    {
                        var temporalOrder = this.Collector.GetDataTemporals();
                        var start = temporalOrder.Start;
                        var end = temporalOrder.End;
                        var clampedStart = (start >= end - TimeSpan.FromSeconds(SecondsToSave)) ? start : end - TimeSpan.FromSeconds(SecondsToSave);

                        // Unlike the test path, this awaits the server call, so the file stays
                        // open until the bytes arrive.
                        var fileBytes = await alertSystem.PingServer.SavePP2(this.Collector.CollectorID, clampedStart, end, 10000, alertSystem.LicenseService.GetCurrent());
                        if (fileBytes != null)
                            outputFile.Write(fileBytes, 0, fileBytes.Length);
                        outputFile.Flush();
                    }
                }
            }
            catch(Exception err)
            {
                TriggerContextException(new Exception($"Unable to Save PP2: {err.Message}", err));
            }
        }
    }
}
