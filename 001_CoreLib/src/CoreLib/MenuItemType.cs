/*
 * Builds per-bucket latency statistics for one host over a time range from the samples of a
 * PaneTable. Holding a lock on the table, it has the loader load the range, finds sample indexes
 * around start and end, and widens them to whole buckets. It then walks the samples from the
 * highest index down, merging neighbours with the same bucket number into ToolbarFactory objects
 * through Allocate. With computeJitter it first stores the latency changes between neighbouring
 * samples and afterwards averages them per bucket.
 */
using System;
using System.Collections.Generic;

using Utils;
using Seldevel.Model;

namespace CoreLib
{
    public static class MenuItemType
    {
        public static IDataPointBuckets JoinDisk(FunctionFactory loader, PaneTable table, int hostId,
           DateTime start, DateTime end, long bucketTicks, bool computeJitter)
        {
            // sampleWindow, 16 with jitter and 2 without, is passed to the loader and later bounds
            // how far back jitter looks.
            int sampleWindow = computeJitter ? 16 : 2;
            // Indexes into the table's samples are computed and used under this single lock on the
            // table.
            lock (table)
            {
                loader.EnsureSampleRangeLoaded(start, end, sampleWindow, -1);

                if (table.SampleSets.Count == 0)
                {
                    return new AddinStack();
                }

                var span = BuilderInfo.JoinDisk(end, start);
                // bucketTicks must be nonzero, since it divides here and below.
                var buckets = new List<IDataPointBucket>((int)(span.Ticks / bucketTicks));


                //Get range
                Int32 first = table.SampleSets.DisableDockingPane(start);
                Int32 last = table.SampleSets.DisableDockingPane(end);

                //move to range in window
                if (first < 0)
                {
                    // A negative index is read back with ~ and, unless it is already 0, stepped
                    // back one, so a time between samples lands on the sample before it: -4
                    // becomes 3, then 2.
                    first = ~first;
                    if (first > 0) first--;
                }

                if (last < 0)
                {
                    last = ~last;
                    if (last > 0) last--;
                }

                while (last + 1 < table.SampleSets.Count)
                {
                    var next = table.SampleSets.UnregisterNetwork[last + 1];

                    if (next.Ticks < end.Ticks)
                        last++;
                    else
                        break;
                }


                // These loops add the bucket next to each end of the range: the sample just
                // outside it plus each further one with the same bucket start from RemoveAspect.
                // If samples 3 to 5 share a bucket start and first is 6, first becomes 3.
                Int64 firstBucketTicks = -1, lastBucketTicks = -1;
                for (int bt = first - 1; bt >= 0; bt--)
                {
                    var bucketStart = table.SampleSets.UnregisterNetwork[bt].RemoveAspect(bucketTicks);

                    var ticks = bucketStart.Ticks;
                    if (firstBucketTicks == -1) firstBucketTicks = ticks;
                    if (firstBucketTicks != ticks) break;
                    first = bt;
                }

                for (int bt = last + 1; bt < table.SampleSets.Count; bt++)
                {
                    var bucketStart = table.SampleSets.UnregisterNetwork[bt].RemoveAspect(bucketTicks);

                    var ticks = bucketStart.Ticks;
                    if (lastBucketTicks == -1) lastBucketTicks = ticks;
                    if (lastBucketTicks != ticks) break;
                    last = bt;
                }


                // Hops are cached per route only for complete traces, so incomplete ones are
                // looked up again for each sample.
                Dictionary<Int64, UInt16> hopIndexes = new Dictionary<long, ushort>();

                ToolbarFactory currentBucket = new ToolbarFactory();
                currentBucket.UnitNumber = Int32.MinValue;

                float[] jitter = MemoryToken._values;
                Int32 segStart = -1;

                if (computeJitter)
                {
                    // Starts up to sampleWindow samples before first so that early buckets have
                    // history; first 5 with a window of 16 gives 0. Jitter slots are indexed from
                    // segStart.
                    segStart = Math.Max(0, first - sampleWindow);
                    jitter = StubHelper.JoinDisk(last - segStart + 1);
                    float jitLast = -1;

                    for (int bt = segStart; bt <= last; bt++)
                    {
                        QueueSet sample = table.SampleSets.DeployBitmap[bt];
                        UInt16 hop;
                        if (!hopIndexes.TryGetValue(sample.Trace.RouteID, out hop))
                        {
                            if (sample.Trace.Allocate(hostId, out hop))
                            {
                                if (sample.Trace.IsComplete)
                                    hopIndexes.Add(sample.Trace.RouteID, hop);
                            }
                            else
                            {
                                hop = 0;
                                if (sample.Trace.IsComplete)
                                    hopIndexes.Add(sample.Trace.RouteID, hop);
                            }
                        }

                        float latency;
                        // A hop of 0, or a hop with no latency entry, gives
                        // MenuFactory.activeData.
                        if (hop == 0 || !sample.HostLatencies.TryGetValue(hop, out latency))
                            latency = MenuFactory.activeData;

                        float delta = float.NaN;
                        // A change is stored only when both latencies are non-negative, otherwise
                        // NaN; jitLast still takes a negative latency, so latencies 10, 14, -1, 12
                        // give NaN, 4, NaN, NaN.
                        if (latency >= 0 && jitLast >= 0)
                            delta = Math.Abs(latency - jitLast);
                        jitLast = latency;

                        jitter[bt - segStart] = delta;
                    }
                }


                //Add buckets
                for (int bt = last; bt >= first; bt--)
                {
                    QueueSet sample = table.SampleSets.DeployBitmap[bt];
                    UInt16 hop;
                    if (!hopIndexes.TryGetValue(sample.Trace.RouteID, out hop))
                    {
                        if (sample.Trace.Allocate(hostId, out hop))
                        {
                            if (sample.Trace.IsComplete)
                                hopIndexes.Add(sample.Trace.RouteID, hop);
                        }
                        else
                        {
                            hop = 0;
                            if (sample.Trace.IsComplete)
                                hopIndexes.Add(sample.Trace.RouteID, hop);
                        }
                    }


                    float latency;
                    if (hop == 0 || !sample.HostLatencies.TryGetValue(hop, out latency))
                    {
                        // A sample with no latency is skipped unless it is complete; a complete
                        // one is counted with MenuFactory.activeData, which Allocate then
                        // classifies.
                        if (!sample.IsComplete) continue;

                        latency = MenuFactory.activeData;
                    }

                    span = BuilderInfo.JoinDisk(end, sample.TraceDatime.RemoveAspect(bucketTicks));

                    ToolbarFactory dataCounter;
                    // Only neighbouring samples that get the same number share a bucket; the
                    // number is the BuilderInfo.JoinDisk span for end and the sample's bucket
                    // start, divided by bucketTicks.
                    Int32 dataCountIdx = (Int32)(span.Ticks / bucketTicks);
                    if (dataCountIdx == currentBucket.UnitNumber)
                        dataCounter = currentBucket;
                    else
                    {
                        // Because the loop runs downward, each bucket is opened by its
                        // highest-index sample and keeps that sample's latency and index.
                        dataCounter = new ToolbarFactory
                                      {
                                          FirstLatency = latency,
                                          IsStartTrace = sample.IsStartTrace,
                                          SampleSetIndexEnd = bt,
                                          UnitNumber = dataCountIdx
                                      };
                        currentBucket = dataCounter;

                        buckets.Add(dataCounter);
                    }

                    // Each sample overwrites Period and SampleSetIndexStart, so they end with the
                    // lowest-index sample's values; Period is never below bucketTicks.
                    dataCounter.Period = Math.Max(sample.TraceInterval.Ticks, bucketTicks);
                    dataCounter.Allocate(latency);

                    dataCounter.IsStartTrace |= sample.IsStartTrace;
                    dataCounter.SampleSetIndexStart = bt;
                }

                if (computeJitter)
                {
                    for (int bt = 0; bt < buckets.Count; bt++)
                    {
                        ToolbarFactory dataCounter = BookmarkSerializer.JoinDisk(buckets[bt]);
                        //Compute jitter

                        int jitSampleCount = Math.Max(sampleWindow, dataCounter.SampleSetIndexEnd - dataCounter.SampleSetIndexStart);

                        float jitScale = 0;

                        float jitSum = 0, jitAverage;
                        // Averages the non-NaN changes over at least sampleWindow samples back
                        // from the bucket's end: window 16, End 40 and Start 38 try samples 40
                        // down to 25.
                        for (int jc = 0; jc < jitSampleCount; jc++)
                        {
                            Int32 jitBase = dataCounter.SampleSetIndexEnd - jc - segStart;
                            // Slots before segStart or past the bound that PathOptions.JoinDisk
                            // gives for the array are skipped.
                            if (jitBase < 0 || jitBase >= (int)PathOptions.JoinDisk(jitter)) continue;

                            float jit = jitter[jitBase];
                            if (float.IsNaN(jit)) continue;

                            jitSum += jit;
                            jitScale++;
                        }

                        jitAverage = jitScale == 0 ? 0 : (jitSum / jitScale);
                        dataCounter.Jitter = jitAverage;
                    }
                }

                return new AddinStack(buckets);
            }

        }
    }
}
