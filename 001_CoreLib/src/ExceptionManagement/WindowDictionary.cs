/*
 * Keeps exception bundles in one JSON log file and packs that file, with others, into an in-memory
 * zip. The constructor starts a background loop that creates the log file and runs the initialize
 * callback. The loop then drains bundles posted by JoinDisk in batches and writes them, while
 * RemoveAspect writes on the caller's thread. Each write reads the whole file, merges the bundles
 * into the parsed state and rewrites it as indented JSON under one exclusive handle. Every file
 * open goes through OpenFile's timed retry, and Dispose ends the loop once the queue is empty.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Seldevel.ExceptionManagement;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Threading.Tasks.Dataflow;
using System.Linq;

namespace CoreLib
{
    public class WindowDictionary : IDisposable
    {
        string logFilePath;
        /// <summary>
        /// If each open fails at once, OpenFile tries about 17 times: it retries every 30 ms until
        /// 500 ms have passed.
        /// </summary>
        const double MaxWaitMilliseconds = 500;
        const double RetryDelayMilliseconds = 30;

        /// <summary>
        /// Only ProcessQueue reads from this buffer, so posting never waits on disk.
        /// </summary>
        System.Threading.Tasks.Dataflow.BufferBlock<ExceptionBundle> pendingBundles = new System.Threading.Tasks.Dataflow.BufferBlock<ExceptionBundle>();
        QueueType initializeCallback;
        /// <summary>
        /// Nothing sets this event, so Wait simply blocks for the full timeout; Lazy creates it on
        /// the first retry.
        /// </summary>
        System.Lazy<ManualResetEventSlim> retryWaitHandle = new Lazy<ManualResetEventSlim>(() => new ManualResetEventSlim());

        public WindowDictionary(string logFilePath, QueueType initializeCallback)
        {
            this.logFilePath = logFilePath;
            this.initializeCallback = initializeCallback;
            // LongRunning gives the loop its own thread, because the loop blocks synchronously
            // while it waits for bundles.
            var processingTask = Task.Factory.StartNew(ProcessQueue, TaskCreationOptions.LongRunning);
        }

        public void JoinDisk(ExceptionBundle bundle)
        {
            // After Dispose has completed the block, Post returns false and the bundle is dropped
            // without error.
            var posted = System.Threading.Tasks.Dataflow.DataflowBlock.Post(pendingBundles, bundle);
        }

        public void RemoveAspect(ExceptionBundle bundle)
        {
            var bundles = new ExceptionBundle[] { bundle };
            // Writes on the caller's thread; it takes turns with the background loop through the
            // exclusive open in WriteBundles.
            WriteBundles(bundles);
        }

        /// <summary>
        /// Zips the given files plus the log file, unless a listed path resolves to it. A file that
        /// cannot be read is left out. Truncations are returned as actions rather than run, so the
        /// caller chooses when to clear. Any failure outside a single entry returns null.
        /// </summary>
        public PaneDictionary Allocate(IEnumerable<ActivatorTree> files = null)
        {
            try
            {
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    List<Action> cleanupActions = new List<Action>();

                    // leaveOpen keeps memoryStream usable, and the archive must be disposed before
                    // ToArray so its central directory is written.
                    using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        var entries = new List<ActivatorTree>();

                        if (files != null)
                            entries.AddRange(files);

                        if (!entries.Any(IsLogFile))
                            entries.Add(new ActivatorTree(Path.GetFileName(this.logFilePath), this.logFilePath));

                        foreach (var entry in entries)
                        {
                            try
                            {
                                var entryName = entry.FileName;

                                var filePath = entry.FilePath;
                                using (var fileStream = OpenFile(filePath))
                                using (var reader = new StreamReader(fileStream, Encoding.UTF8))
                                {
                                    var content = reader.ReadToEnd();
                                    using (var entryStream = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
                                    using (var writer = new StreamWriter(entryStream))
                                        writer.Write(content);
                                }

                                // The truncation opens the file exclusively when it runs, so it
                                // uses the same retry as a write.
                                if (SelectionContext.JoinDisk(filePath, this.logFilePath))
                                    cleanupActions.Add(new Action(() =>
                                    {
                                        using (var clearStream = OpenFile(filePath, true))
                                        {
                                            clearStream.SetLength(0);
                                            clearStream.Flush();
                                        }
                                    }));
                            }
                            catch { }
                        }
                    }

                    var data = memoryStream.ToArray();

                    return new PaneDictionary(data, cleanupActions);
                }
            }
            catch { return default; }
        }

        void ProcessQueue()
        {
            Utils.MenuInfoConfigToken.JoinDisk(MenuItemInfo.JoinDisk(46179));
            try
            {
                // The exclusive open creates a missing log file, and that handle is still held,
                // with no sharing, while the callback runs.
                using (OpenFile(logFilePath, true))
                    initializeCallback(logFilePath);
            }
            catch { }

            while (true)
            {
                // Returns false only once the block is completed and empty, which is how Dispose
                // stops this loop.
                if (!pendingBundles.OutputAvailableAsync().GetAwaiter().GetResult())
                    break;

                try
                {
                    // Takes everything queued so far, so a burst of posts costs one file rewrite.
                    if (!pendingBundles.JoinDisk(out var received))
                        continue;

                    WriteBundles(received.ToArray());
                }
                catch (Exception)
                {
                    // After a failed write, any bundles queued meanwhile are taken and discarded
                    // unwritten.
                    pendingBundles.JoinDisk(out var discarded);
                }
            }
        }

        void WriteBundles(params ExceptionBundle[] bundles)
        {
            using (var fileStream = OpenFile(this.logFilePath, true))
            using (var reader = new StreamReader(fileStream, Encoding.UTF8))
            {
                var content = reader.ReadToEnd();

                var state = ParseState(content);
                MergeBundles(state, bundles);
                var fileData = JsonConvert.SerializeObject(state, Formatting.Indented);

                // The reader has moved the position to the end, so the file is cut to zero and
                // rewound before the new JSON is written.
                fileStream.SetLength(0);
                fileStream.Flush();
                fileStream.Position = 0;

                using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
                    writer.Write(fileData);
            }
        }

        /// <summary>
        /// Empty, whitespace or unparsable text gives a fresh empty state, so a corrupt log is
        /// overwritten on the next write.
        /// </summary>
        ExceptionLogState ParseState(string json)
        {
            var state = new ExceptionLogState();

            if (string.IsNullOrWhiteSpace(json))
                return state;

            try { state = JsonConvert.DeserializeObject<ExceptionLogState>(json); }
            catch (Exception) { state = new ExceptionLogState(); }

            return state;
        }

        /// <summary>
        /// Example: the state holds bundle A. Merging a newer A replaces it and adds its time to
        /// A's occurrence. A new hash B adds both a bundle and an occurrence.
        /// </summary>
        void MergeBundles(ExceptionLogState state, ExceptionBundle[] bundles)
        {
            foreach (var bundle in bundles)
            {
                var exceptionOccurrence = state.Occurrences.FirstOrDefault(occurrence => SelectionContext.JoinDisk(occurrence.ExceptionHash, bundle.StackTraceHash));

                if (exceptionOccurrence == null)
                {
                    exceptionOccurrence = new ExceptionOccurrence { ExceptionHash = bundle.StackTraceHash };
                    state.Occurrences.Add(exceptionOccurrence);
                }

                var removed = state.Bundles.RemoveAll(exceptionLog => SelectionContext.JoinDisk(exceptionLog.StackTraceHash, bundle.StackTraceHash));
                state.Bundles.Add(bundle);

                exceptionOccurrence.OccurrenceTimestamps.Add(bundle.DateTimeOccured);
            }
        }

        System.IO.FileStream OpenFile(string path, bool exclusive = false)
        {
            DateTime utcNow = DateTime.UtcNow;
            Exception lastError = new Exception();

            double elapsed = 0;

            do
            {
                try
                {
                    // An exclusive open creates the file and blocks all other opens. A shared open
                    // needs an existing file and allows other readers only.
                    return exclusive ? File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) : File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex) { lastError = ex; }

                retryWaitHandle.Value.Wait(TimeSpan.FromMilliseconds(RetryDelayMilliseconds));

                elapsed = (DateTime.UtcNow - utcNow).TotalMilliseconds;
            } while (elapsed < MaxWaitMilliseconds);

            // Reached only after every attempt has failed, and it throws the error from the last
            // attempt.
            throw lastError;
        }

        public void Dispose()
        {
            // Does not wait for the loop: bundles already queued are still written after this
            // returns.
            pendingBundles.Complete();
        }

        /// <summary>
        /// Deferred: the file is read only when enumeration starts, and a missing or locked file
        /// yields nothing. With lastCloudId 5, bundles with CloudIDs 3, 6 and 9 yield 6 and 9.
        /// </summary>
        public IEnumerable<ExceptionBundle> LoadSolution(long lastCloudId)
        {
            string content = null;
            try
            {
                using (var fileStream = OpenFile(logFilePath))
                using (var reader = new StreamReader(fileStream, Encoding.UTF8))
                    content = reader.ReadToEnd();
            }
            catch { }

            var state = ParseState(content);

            foreach (var exceptionLog in state.Bundles)
            {
                if (exceptionLog.CloudID <= lastCloudId)
                    continue;

                yield return exceptionLog;
            }
        }

        bool IsLogFile(ActivatorTree file)
        {
            // Full paths let a relative and an absolute path to the log be compared as the same
            // file.
            return SelectionContext.JoinDisk(Path.GetFullPath(file.FilePath), Path.GetFullPath(this.logFilePath));
        }
    }
}
