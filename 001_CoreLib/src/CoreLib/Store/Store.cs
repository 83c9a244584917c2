/*
 * Imports a project's targets and summaries into a running server in one background pass and
 * reports progress through events. The constructor queues the project's targets and summaries and
 * wraps the work in a Lazy task, so nothing runs until ImportTask.Value or BatchTask is first
 * read. The pass creates a collector per target through ReplaceControl, then builds summaries and
 * their host lists from those collectors, then links time graphs. Last, it starts the collectors
 * for targets not marked paused. CancelToken can stop the pass between items, which leaves a
 * partial AspectStream.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Utils;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
    public class StoreSettings : ServerDictionary
    {
        /// <summary>
        /// Lazy makes the import start at most once; in Lazy's default thread-safe mode, concurrent
        /// first reads share one task.
        /// </summary>
        private System.Lazy<System.Threading.Tasks.Task<AspectStream>> importTask;

        private int count;

        private readonly string dataFolder;

        /// <summary>
        /// Items are dequeued as they are processed, so after a cancelled run only the unprocessed
        /// items remain here.
        /// </summary>
        private readonly System.Collections.Generic.Queue<BitmapService> pendingTargets;

        private readonly System.Collections.Generic.Queue<TextFileInfo> pendingSummaries;

        private readonly Seldevel.Controller.IPingServer pingServer;

        private readonly bool loadSessionData;

        private string lastStatusMessage;

        /// <summary>
        /// Targets finished so far; incremented only after ReplaceControl returns, so while a
        /// target loads it equals that target's zero-based index.
        /// </summary>
        private int processedCount;

        private System.Threading.CancellationTokenSource cancelToken = new System.Threading.CancellationTokenSource();

        public StoreSettings(string dataFolder, ProjectInfo project, Seldevel.Controller.IPingServer pingServer, bool loadSessionData)
        {
            this.pingServer = pingServer;
            this.dataFolder = dataFolder;
            Count = System.Linq.Enumerable.Count(project.Targets);
            pendingTargets = new System.Collections.Generic.Queue<BitmapService>(project.Targets);
            pendingSummaries = new System.Collections.Generic.Queue<TextFileInfo>(project.Summaries);
            this.loadSessionData = loadSessionData;
            ImportTask = new System.Lazy<System.Threading.Tasks.Task<AspectStream>>(OpenStore);
        }

        public System.Lazy<System.Threading.Tasks.Task<AspectStream>> ImportTask
        {
            get
            {
                return importTask;
            }

            private set
            {
                importTask = value;
            }
        }

        /// <summary>
        /// Reading this starts the import if it has not started yet.
        /// </summary>
        public System.Threading.Tasks.Task BatchTask
        {
            get
            {
                return ImportTask.Value;
            }
        }

        public int Count
        {
            get
            {
                return count;
            }

            set
            {
                count = value;
            }
        }

        public event ResourceAttribute OrderStub;

        public event DriveInvoker Allocate;

        public event SelectionAttribute JoinDisk;

        public event SymbolConverter RemoveAspect;

        public System.Threading.CancellationTokenSource CancelToken
        {
            get
            {
                return cancelToken;
            }

            private set
            {
                cancelToken = value;
            }
        }

        public string LastStatusMessage
        {
            get
            {
                return lastStatusMessage;
            }

            private set
            {
                lastStatusMessage = value;
            }
        }

        /// <summary>
        /// Relays loader progress for one target. A non-null status message is wrapped with a
        /// position and a total: with processedCount 2 and Count 5, the format gets 3 and 5 plus
        /// the target name and the raw message. The progress event is raised even when the message
        /// is null, so percentages still get through.
        /// </summary>
        private void UpdateFunction(Seldevel.Model.IProgressChangedEventArgs progressArgs, string targetName)
        {
            string message = progressArgs.StatusMessage;
            if (message != null)
            {
                string format = MenuItemInfo.JoinDisk(4209);
                object[] args = ProjectTree.JoinDisk(4);
                args[0] = processedCount + 1;
                args[1] = Count;
                args[2] = targetName;
                args[3] = progressArgs.StatusMessage;
                message = string.Format(format, args);
            }

            if (message != null)
            {
                LastStatusMessage = message;
                RemoveAspect?.Invoke(message);
            }

            JoinDisk?.Invoke(new Seldevel.Model.ProgressChangedEventArgs() { StatusMessage = message, ProgressPercent = progressArgs.ProgressPercent });
        }

        /// <summary>
        /// Runs the whole import in three ordered phases; summaries must follow targets because
        /// their host lists are looked up in ImportTargetResults.
        /// </summary>
        private AspectStream GenerateAction()
        {
            AspectStream result = new AspectStream();
            while (pendingTargets.Count > 0)
            {
                // On cancellation the partial result is returned without starting any collectors,
                // because the start loop comes last.
                if (CancelToken.IsCancellationRequested)
                {
                    OrderStub?.Invoke(MenuItemInfo.JoinDisk(4282));
                    return result;
                }

                CancelToken.Token.ThrowIfCancellationRequested();
                BitmapService target = pendingTargets.Dequeue();
                FunctionConverter targetResult = ReplaceControl(target);
                processedCount += 1;
                result.ImportTargetResults.Add(targetResult);
                // A failed target does not stop the loop; it stays in the results with its
                // exception and is reported through Allocate.
                if (targetResult.Exception != null)
                {
                    Allocate?.Invoke(string.Format(MenuItemInfo.JoinDisk(4315), targetResult.LegacyTarget.TargetName), targetResult.Exception);
                }
            }

            Seldevel.Persistence.ISquad runningSquad = pingServer.GetRunningSquad();
            while (pendingSummaries.Count > 0)
            {
                if (CancelToken.IsCancellationRequested)
                {
                    OrderStub?.Invoke(MenuItemInfo.JoinDisk(4282));
                    return result;
                }

                CancelToken.Token.ThrowIfCancellationRequested();
                TextFileInfo legacySummary = pendingSummaries.Dequeue();
                Seldevel.Model.ISummary summary;
                // An AllTargets value of 1 reuses the server's all-targets summary instead of
                // creating one, and such summaries get no AddHost calls below.
                if (legacySummary.AllTargets == 1)
                {
                    summary = pingServer.GetAllTargetsSummary();
                }
                else
                {
                    summary = pingServer.CreateNewSummary(legacySummary.SummaryCaption);
                }

                ClientInfo summaryResult = new ClientInfo() { Summary = summary, LegacySummary = legacySummary };
                result.ImportSummaryResults.Add(summaryResult);
                foreach (FunctionDictionary summaryTarget in legacySummary.Targets)
                {
                    // Matches the legacy target entry to an import result via
                    // SelectionContext.JoinDisk on UniqueID and TargetID; if there is no match or
                    // the import failed, collector stays null and the entry is skipped.
                    FunctionConverter targetResult = System.Linq.Enumerable.FirstOrDefault(result.ImportTargetResults, item => SelectionContext.JoinDisk(item.LegacyTarget.UniqueID, summaryTarget.TargetID));
                    Seldevel.Controller.ICollector collector;
                    if (targetResult == null)
                    {
                        collector = null;
                    }
                    else
                    {
                        collector = targetResult.Collector;
                    }

                    if (collector != null)
                    {
                        if (legacySummary.AllTargets != 1)
                        {
                            summary.AddHost(collector.CollectorID, collector.TargetHost.HostID);
                        }

                        summaryResult.SummaryItems.Add((collector, collector.TargetHost));
                    }
                }
            }

            foreach (ClientInfo summaryResult in result.ImportSummaryResults)
            {
                foreach (ConfigStack timeGraph in summaryResult.LegacySummary.TimeGraphs)
                {
                    // Finds the target entry for this time graph's HostID by searching the targets
                    // of every imported summary, not just the current one, then maps its TargetID
                    // back to an import result.
                    string targetId = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.SelectMany(result.ImportSummaryResults, item => item.LegacySummary.Targets), item => SelectionContext.JoinDisk(item.HostID, timeGraph.HostID))?.TargetID;
                    if (targetId != null)
                    {
                        FunctionConverter targetResult = System.Linq.Enumerable.FirstOrDefault(result.ImportTargetResults, item => SelectionContext.JoinDisk(item.LegacyTarget.UniqueID, targetId));
                        if (targetResult != null && targetResult.Collector != null)
                        {
                            summaryResult.VisibleTimeGraphs.Add((targetResult.Collector, targetResult.Collector.TargetHost));
                        }
                    }
                }
            }

            // Only collectors that were created and whose target is not paused are started, and
            // only after all summaries are built.
            foreach (FunctionConverter targetResult in System.Linq.Enumerable.Where(result.ImportTargetResults, item => item.Collector != null && !item.LegacyTarget.TargetPaused))
            {
                targetResult.Collector.Start();
            }

            OrderStub?.Invoke(MenuItemInfo.JoinDisk(4358));
            return result;
        }

        /// <summary>
        /// Creates the collector for one target and does not throw. Any exception, including the
        /// OperationCanceledException from a cancellation check, is returned in
        /// FunctionConverter.Exception instead. A cancelled target is therefore reported through
        /// Allocate before the loop's next cancellation check returns.
        /// </summary>
        private FunctionConverter ReplaceControl(BitmapService target)
        {
            Seldevel.Controller.ICollector collector;
            string sessionId;
            string caption;
            string dataFile;
            byte[] data = null;
            Seldevel.Model.IProgressInfo progressInfo;
            string loadedId;
            System.Net.IPAddress address;
            string traceId;
            System.TimeSpan interval = default(System.TimeSpan);
            try
            {
                collector = null;
                sessionId = target.JoinDisk();
                // Errors from deleting an earlier session with the same ID are ignored, so a
                // missing session does not fail the target.
                try
                {
                    pingServer.DeleteSession(sessionId);
                }
                catch
                {
                }

                caption = string.Format(MenuItemInfo.JoinDisk(4389), target.IP, target.TargetName);
                string pathFormat = MenuItemInfo.JoinDisk(4404);
                string folder = dataFolder;
                if (folder == null)
                {
                    folder = string.Empty;
                }

                // A null data folder or a null WorkspaceDataFile becomes an empty string before
                // the path is formatted.
                dataFile = string.Format(pathFormat, folder, target.WorkspaceDataFile ?? string.Empty);
                // Saved data is loaded only when loadSessionData is set and OpenStub reports
                // success, with data filled by reference; otherwise a new trace is created from
                // the target's address.
                if (loadSessionData && Utils.NetworkResolverConfigToken.OpenStub(dataFile, ref data))
                {
                    progressInfo = pingServer.CreateProgressInfo();
                    progressInfo.ProgressChanged += new SelectionAttribute(progressArgs => UpdateFunction(progressArgs, target.TargetName));
                    // Cancelling the token cancels the running load through progressInfo.
                    CancelToken.Token.Register(new System.Action(() => progressInfo?.Cancel()));
                    // .Result blocks this worker thread until the load finishes; a failing load
                    // surfaces as an AggregateException, which is caught below.
                    loadedId = pingServer.LoadPP2(data, progressInfo.LoaderID, -1, true, sessionId, caption).Result;
                    // The cancel callback captured this variable, so clearing it makes later
                    // cancellations do nothing for this target.
                    progressInfo = null;
                    CancelToken.Token.ThrowIfCancellationRequested();
                    collector = pingServer.GetCollectorByID(loadedId);
                }
                else
                {
                    // IPAddress.Parse throws on a malformed address, which ends up as this
                    // target's Exception.
                    address = System.Net.IPAddress.Parse(target.IP);
                    PackageStack.JoinDisk(ref interval);
                    traceId = pingServer.CreateNewTrace(caption, address, target.Dns, null, interval, sessionId, false);
                    collector = pingServer.GetCollectorByID(traceId);
                }

                CancelToken.Token.ThrowIfCancellationRequested();
                collector.SetPersistenceMode(Seldevel.Persistence.SessionPersistenceMode.PersistLocally);
                return new FunctionConverter() { LegacyTarget = target, Collector = collector };
            }
            catch (System.Exception ex)
            {
                return new FunctionConverter() { LegacyTarget = target, Exception = ex };
            }
        }

        private System.Threading.Tasks.Task<AspectStream> OpenStore()
        {
            // Task.Run moves the import onto the thread pool; an exception thrown outside
            // ReplaceControl faults the returned task.
            return System.Threading.Tasks.Task.Run<AspectStream>(SaveSolution);
        }

        private AspectStream SaveSolution()
        {
            return GenerateAction();
        }
    }
}
