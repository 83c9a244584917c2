namespace CoreLib
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Seldevel.Controller;
    using Seldevel.Licensing;

    /// <summary>Manages component data in memory. Custodian is to keep samples in memory for a certain period of time.</summary>
    class AspectAttribute
    {
        /// <summary>
        /// Seconds. The loop also wakes early whenever wakeEvent is signalled.
        /// </summary>
        private const double CleanupInterval = 30; //seconds
        private const double RequestTimeout = 120; //seconds
        /// <summary>
        /// Seconds, since it is passed to AddSeconds. It is also the default cutoff when no request
        /// limits the trim.
        /// </summary>
        private const double RetentionPeriod = 600;

        private readonly Func<FunctionFactory[]> getCollectors;

        private readonly AutoResetEvent wakeEvent;
        private readonly CancellationTokenSource cancellation;

        private readonly Func<LicenseStatusMode> getLicenseMode;
        private readonly Action<Exception> onError;

        private readonly Task cleanupTask;

        /// <summary>
        /// The cleanup task starts at the end of the constructor, so every field it reads must be
        /// assigned before that line.
        /// </summary>
        public AspectAttribute(CancellationTokenSource cancellation, AutoResetEvent wakeEvent, Action<Exception> onError, Func<LicenseStatusMode> getLicenseMode, Func<FunctionFactory[]> getCollectors)
        {
            this.cancellation = cancellation;
            this.wakeEvent = wakeEvent;
            this.getCollectors = getCollectors;
            this.getLicenseMode = getLicenseMode;
            this.onError = onError;

            //start the thread
            this.cleanupTask = Task.Factory.StartNew(this.CleanupLoop, TaskCreationOptions.LongRunning);
        }

        private void CleanupLoop()
        {
            Utils.MenuInfoConfigToken.JoinDisk(MenuItemInfo.JoinDisk(66452));

            while (!this.cancellation.IsCancellationRequested)
            {
                //run every 30 seconds or when signalled. if cancellation is requested, stop
                bool signalled = this.wakeEvent.WaitOne(TimeSpan.FromSeconds(AspectAttribute.CleanupInterval));
                try
                {
                    // Checked again after waking, so a signal sent together with cancellation ends
                    // the loop without running a pass.
                    if (this.cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    FunctionFactory[] collectors = this.getCollectors();

                    for (int i = 0; i < collectors.Length; i++)
                    {
                        this.RemoveAspect(collectors[i]);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is reported and the loop keeps going. The next pass runs on the
                    // next signal or timeout.
                    this.onError(ex);
                }
            }
        }

        public void RemoveAspect(FunctionFactory collector)
        {
            try
            {
                var defaultTrace = ImageConverter._sampleSet;

                if (collector.Status != CollectorStatus.Running)
                {
                    return;
                }

                // Skips this collector rather than blocking while another thread holds its
                // entities. The try below is entered only after the lock is taken, so the finally
                // never exits a lock this thread does not own. The nested lock statements on
                // Entities re-enter the same monitor.
                if (!Monitor.TryEnter(collector.Entities))
                {
                    return;
                }

                try
                {
                    //set minimum date to some time before, so that all samples are gone after trim
                    DateTime currentTraceDt = DateTime.UtcNow.AddSeconds(-AspectAttribute.RetentionPeriod);

                    if (this.getLicenseMode() == LicenseStatusMode.Free)
                    {
                        //for free mode only keep last 1000 traces. delete the older ones

                        lock (collector.Entities)
                        {
                            int traceCount = collector.Entities.SampleSets.Count();

                            if (traceCount > 1000)
                            {
                                // Count - 1000 is the oldest of the newest 1000 traces. With 1500
                                // traces it is 500, which keeps indexes 500 to 1499.
                                QueueSet lastTrace1000 = collector.Entities.SampleSets.DeployBitmap[collector.Entities.SampleSets.Count() - 1000];
                                if (!lastTrace1000.IsStartTrace)
                                {
                                    lastTrace1000.IsStartTrace = true;
                                }
                                // The cutoff becomes the value at that same index, so only traces
                                // before it are dropped below.
                                currentTraceDt = collector.Entities.SampleSets.UnregisterNetwork[collector.Entities.SampleSets.Count() - 1000];

                                collector.OrderStub.JoinToolbox(collector.Entities, collector.Hosts, Utils.PluginListConfigToken.UpdateFunction(0L), currentTraceDt.AddSeconds(-1));
                            }
                            else if (collector.Entities.SampleSets.Count() > 0)
                            {
                                // With 1000 or fewer traces the cutoff is the first trace's own
                                // time, so nothing is dropped.
                                currentTraceDt = collector.Entities.SampleSets.DeployBitmap[0].TraceDatime;
                            }
                        }
                        lock (collector.asv)
                        {
                            collector.asv.Clear();
                        }
                    }
                    else
                    {
                        lock (collector.asv)
                        {
                            int removed = collector.asv.RemoveAll(ah => FileStream.JoinDisk(BuilderInfo.JoinDisk(DateTime.UtcNow, ah.DateRequested), TimeSpan.FromSeconds(AspectAttribute.RequestTimeout)));

                            if (collector.asv.Count() > 0)
                            {
                                // The cutoff is the earliest LoadedTo among the remaining
                                // requests, so traces from that point on are kept.
                                currentTraceDt = collector.asv.Min(ah => ah.LoadedTo);
                            }
                            else
                            {
                                currentTraceDt = DateTime.UtcNow.AddSeconds(-AspectAttribute.RetentionPeriod);
                            }
                        }
                    }

                    //delete traces earlier than current trace date
                    lock (collector.Entities)
                    {
                        int currentTraceIndex = collector.Entities.SampleSets.DisableDockingPane(currentTraceDt);

                        if (currentTraceIndex < 0)
                        {
                            // A negative result is read as the complement of the insertion point.
                            // For example, -3 gives 2, and minus 1 gives index 1, the last trace
                            // before the cutoff.
                            currentTraceIndex = ~currentTraceIndex - 1; // find the last smaller

                            if (currentTraceIndex == collector.Entities.SampleSets.Count())
                            {
                                return;
                            }
                        }

                        // -1 means every trace is at or after the cutoff, so nothing is removed.
                        if (currentTraceIndex > -1)
                        {
                            // Walk back to the nearest trace that has a DbID and is complete.
                            // Index 0 ends the walk even when that trace is neither.
                            for (; currentTraceIndex > 0; currentTraceIndex--)
                            {
                                QueueSet trace = collector.Entities.SampleSets.DeployBitmap[currentTraceIndex];

                                if (trace.DbID == 0)
                                {
                                    continue;
                                }

                                if (!trace.IsComplete)
                                {
                                    continue;
                                }

                                break;
                            }

                            collector.Entities.SampleSets.DisconnectComponent(0, currentTraceIndex);
                        }

                        // Entities is taken before arw here. Code that takes both in the reverse
                        // order could deadlock with this pass.
                        lock (collector.arw)
                        {
                            // ToArray takes a snapshot, so RemoveTrace can change OpenTraces
                            // during the sweep. An open trace stays if a remaining sample set or
                            // an entry in arw still refers to it. Traces with DbID 0 are never
                            // removed here.
                            foreach (WindowTable sample in collector.Entities.Routes.OpenTraces.ToArray())
                            {
                                if (sample.DbID == 0)
                                    continue;

                                bool found = false;

                                foreach (QueueSet trace in collector.Entities.SampleSets.DeployBitmap.ToArray())
                                {
                                    if (sample == trace.Trace)
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    foreach (WindowTable activeHud in collector.arw.ToArray())
                                    {
                                        if (sample == activeHud)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                if (!found)
                                {
                                    if (sample.DbID != 0)
                                        collector.Entities.Routes.RemoveTrace(sample);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(collector.Entities);
                }
            }
            catch (Exception ex)
            {
                this.onError(ex);
            }
        }
    }
}
