/*
 * Reads a binary measurement file and imports it into a document. ReadFile parses the header,
 * optionally switches to a Deflate stream, and reads metadata and an optional CRC checked against
 * a validation key. It then reads routes, per-sample times, hosts with latency arrays, and
 * comments, with layouts chosen by file version. Import adds the file's hosts to the document and
 * resolves the target host. It then builds one sample set per sample index for each route, with a
 * latency per hop, registers routes and sets, and attaches comments by sample time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Each instance carries the parsed state of one file, so the constructor is private and
    /// callers go through GenerateAction or LoadSolution.
    /// </summary>
    public class OutlineFactory
    {
        private OutlineTable header = null;
        private FileConverter metadata = null;
        private uint crc = 0;
        private int hostCount = 0;
        private int routeCount = 0;
        private List<ClientScope> routes = null;
        private int totalSampleCount = 0;
        private List<System.DateTime> sampleTimes = null;
        private List<DeviceQueue> hosts = null;
        private int commentCount = 0;
        private List<CommandEventArgs> comments = null;
        /// <summary>
        /// Starts on the raw stream and is replaced by a decompressing reader when the header says
        /// the file is compressed; every Read method uses whichever reader is current.
        /// </summary>
        private BinaryReader reader;

        private OutlineFactory()
        {
        }

        public OutlineTable PptHeader
        {
            get => header;
            private set => header = value;
        }

        public FileConverter PptMetadata
        {
            get => metadata;
            set => metadata = value;
        }

        public uint PptCRC
        {
            get => crc;
            set => crc = value;
        }

        public int PptHostCount
        {
            get => hostCount;
            set => hostCount = value;
        }

        public int PptRouteCount
        {
            get => routeCount;
            set => routeCount = value;
        }

        public List<ClientScope> PptRoutes
        {
            get => routes;
            set => routes = value;
        }

        public int PptTotalSampleCount
        {
            get => totalSampleCount;
            set => totalSampleCount = value;
        }

        public List<System.DateTime> PptSampleTimes
        {
            get => sampleTimes;
            set => sampleTimes = value;
        }

        public List<DeviceQueue> PptHosts
        {
            get => hosts;
            set => hosts = value;
        }

        public int PptCommentCount
        {
            get => commentCount;
            set => commentCount = value;
        }

        public List<CommandEventArgs> PptComments
        {
            get => comments;
            set => comments = value;
        }

        /// <summary>
        /// The hop count is one byte in one version range and a 32-bit integer in the other, chosen
        /// by comparing the file version with 2.32.
        /// </summary>
        private int ReadHopCount()
        {
            int hopCount = 0;
            if (ImageTree.JoinDisk(PptHeader.FileVersion, 2.32m))
            {
                hopCount = Convert.ToInt32(reader.ReadByte());
            }
            else
            {
                hopCount = reader.ReadInt32();
            }
            return hopCount;
        }

        /// <summary>
        /// HopCount must already be set, since it sizes the array; each of the HopCount 32-bit
        /// values is an index into PptHosts.
        /// </summary>
        private void ReadHostIndexes(ClientScope route)
        {
            route.HostIndexes = ActivatorConverter.JoinDisk(route.HopCount);
            for (int i = 0; i < route.HopCount; i++)
            {
                route.HostIndexes[i] = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Route records lie back to back: hop count, first sample, end sample, then the host
        /// indexes. PptRouteCount must be read beforehand.
        /// </summary>
        private void ReadRoutes()
        {
            PptRoutes = new List<ClientScope>(PptRouteCount);
            for (int i = 0; i < PptRouteCount; i++)
            {
                ClientScope route = new ClientScope();
                route.HopCount = ReadHopCount();
                route.SampleStart = reader.ReadInt32();
                route.SampleEnd = reader.ReadInt32();
                ReadHostIndexes(route);
                PptRoutes.Add(route);
            }
        }

        /// <summary>
        /// A host's position in the file becomes its HostID, which is what route HostIndexes refer
        /// to; Import later adds 2 to form document host IDs.
        /// </summary>
        private void ReadHosts()
        {
            PptHosts = new List<DeviceQueue>(PptHostCount);
            for (int i = 0; i < PptHostCount; i++)
            {
                DeviceQueue host = new DeviceQueue();
                host.HostID = i;
                host.IPAddress = ActivitySet.Allocate(reader);
                host.HostName = ActivitySet.Allocate(reader);
                // The unique ID string is present only in files on one side of version 4.00.
                if (DiskDictionary.JoinDisk(PptHeader.FileVersion, 4.00m))
                {
                    host.UniqueID = ActivitySet.Allocate(reader);
                }
                host.SampleCount = reader.ReadInt32();
                host.StartOffset = reader.ReadInt32();
                short[] latencies = ServerContext.JoinDisk(host.SampleCount);
                // Latencies are 16-bit values, so for example 500 samples read 1000 bytes, copied
                // into 500 shorts. If the stream ends early, ReadBytes returns fewer bytes and
                // BlockCopy throws.
                int byteCount = host.SampleCount * 2;
                Buffer.BlockCopy(reader.ReadBytes(byteCount), 0, latencies, 0, byteCount);
                host.Latencies = new List<short>(latencies);
                PptHosts.Add(host);
            }
        }

        /// <summary>
        /// A count is followed by that many records, each holding comment text, then a sample
        /// number and a host number as 32-bit integers.
        /// </summary>
        private void ReadComments()
        {
            PptCommentCount = reader.ReadInt32();
            PptComments = new List<CommandEventArgs>(PptCommentCount);
            for (int i = 0; i < PptCommentCount; i++)
            {
                CommandEventArgs comment = new CommandEventArgs();
                comment.Comment = ActivitySet.Allocate(reader);
                comment.SampleNum = reader.ReadInt32();
                comment.HostNum = reader.ReadInt32();
                PptComments.Add(comment);
            }
        }

        /// <summary>
        /// The order of reads below is the file layout. The version checks decide which fields
        /// exist, so moving any read shifts every field after it.
        /// </summary>
        private void ReadFile(Stream stream, string validationKey)
        {
            reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
            OutlineTable outlineTable = OutlineTable.JoinDisk(reader, out string legacyTargetIp, out string legacyTargetName);
            PptHeader = outlineTable;
            // DeflateStream reads raw deflate data, so these two bytes are consumed from the
            // uncompressed stream before the reader is swapped.
            if (PptHeader.IsCompressed)
            {
                byte[] compressionHeader = reader.ReadBytes(2);
            }
            if (PptHeader.IsCompressed)
            {
                reader = new BinaryReader(new DeflateStream(reader.BaseStream, CompressionMode.Decompress), System.Text.Encoding.UTF8);
            }
            // Newer files carry a metadata block; otherwise metadata is built from the target IP
            // and name taken from the header.
            if (DiskDictionary.JoinDisk(PptHeader.FileVersion, 4.10m))
            {
                PptMetadata = FileConverter.JoinDisk(reader);
            }
            else
            {
                PptMetadata = new FileConverter();
                PptMetadata.TargetIP = legacyTargetIp;
                PptMetadata.TargetName = legacyTargetName;
            }
            bool hasCrc;
            // The time offset is read as 16 bits only inside one version range. For the other
            // range it is the local standard UTC offset in minutes, negated, so for example UTC+2
            // gives -120.
            if (DiskDictionary.JoinDisk(PptHeader.FileVersion, 4.01m))
            {
                if (ImageTree.JoinDisk(PptHeader.FileVersion, 4.10m))
                {
                    PptMetadata.TimeOffset = reader.ReadInt16();
                }
            }
            else if (ImageTree.JoinDisk(PptHeader.FileVersion, 4.01m))
            {
                PptMetadata.TimeOffset = (int)Math.Round(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes * -1d);
            }
            hasCrc = false;
            // The CRC field exists only from one side of version 4.01, and hasCrc records whether
            // it was read.
            if (DiskDictionary.JoinDisk(PptHeader.FileVersion, 4.01m))
            {
                PptCRC = reader.ReadUInt32();
                hasCrc = true;
            }
            // A null or empty key skips the check. Otherwise the file fails if it has no CRC, or
            // if its CRC is nonzero and differs from the key's checksum. A stored CRC of 0 accepts
            // any key.
            if (!string.IsNullOrEmpty(validationKey))
            {
                uint keyCrc = ComponentConverter.RemoveAspect(System.Text.Encoding.UTF8.GetBytes(validationKey));
                if (!hasCrc || (PptCRC != 0 && keyCrc != PptCRC))
                {
                    throw new Seldevel.ImportExport.CrcValidationFailedException(hasCrc);
                }
            }
            PptHostCount = reader.ReadInt32();
            PptRouteCount = reader.ReadInt32();
            ReadRoutes();
            PptTotalSampleCount = reader.ReadInt32();
            // A last route stored with SampleEnd 0 is stretched to the last sample index, for
            // example 300 samples give 299. With PptRouteCount 0 this index throws.
            if (PptRoutes[PptRouteCount - 1].SampleEnd == 0)
            {
                PptRoutes[PptRouteCount - 1].SampleEnd = PptTotalSampleCount - 1;
            }
            // Index 0 holds a leading time (from the file, or MinValue), and each sample i sits at
            // index i + 1. GetSampleTime and the comment loop both rely on this shift.
            PptSampleTimes = new List<System.DateTime>();
            double firstSampleTime;
            if (DiskDictionary.JoinDisk(PptHeader.FileVersion, 2.31m))
            {
                firstSampleTime = reader.ReadDouble();
                // A stored first time of 0 counts as absent and becomes MinValue.
                if (firstSampleTime == 0)
                {
                    PptSampleTimes.Add(System.DateTime.MinValue);
                }
                else
                {
                    PptSampleTimes.Add(ActivitySet.JoinDisk(firstSampleTime, PptMetadata.TimeOffset));
                }
            }
            else
            {
                PptSampleTimes.Add(System.DateTime.MinValue);
            }
            for (int i = 0; i < PptTotalSampleCount; i++)
            {
                PptSampleTimes.Add(ActivitySet.JoinDisk(reader.ReadDouble(), PptMetadata.TimeOffset));
            }
            ReadHosts();
            ReadComments();
            // For files with a CRC, when the furthest host sample end equals the list length,
            // another MinValue is put at the front, moving every time up by one. For example, a
            // host with StartOffset 10 and 290 samples against 300 entries gives 301 entries. Max
            // throws if there are no hosts.
            if (hasCrc)
            {
                if (PptHosts.Max(host => host.SampleCount + host.StartOffset) == PptSampleTimes.Count)
                {
                    PptSampleTimes.Insert(0, System.DateTime.MinValue);
                }
            }
            // When index 0 is still a placeholder and two more times exist, it is derived from the
            // times at indexes 1 and 2 instead of staying MinValue.
            if (PageFactory.JoinDisk(PptSampleTimes[0], System.DateTime.MinValue))
            {
                if (PptSampleTimes.Count > 2)
                {
                    PptSampleTimes[0] = ConnectionManager.JoinDisk(PptSampleTimes[1], BuilderInfo.JoinDisk(PptSampleTimes[2], PptSampleTimes[1]));
                }
            }
            // Disposing the reader also closes the underlying stream, so the caller's stream is
            // closed once reading ends.
            reader.Dispose();
        }

        /// <summary>
        /// Null, empty or one fixed string give IPAddress.None; any other text goes to
        /// IPAddress.Parse, which throws on invalid input.
        /// </summary>
        private IPAddress ParseAddress(string address)
        {
            if (address == null || SelectionContext.JoinDisk(address, MenuItemInfo.JoinDisk(3430)) || SelectionContext.JoinDisk(address, ""))
            {
                return IPAddress.None;
            }
            return IPAddress.Parse(address);
        }

        /// <summary>
        /// Returns the time of sample sampleIndex (list index sampleIndex + 1) and the gap back to
        /// the previous entry. Past the end, times continue in one-second steps: with 101 entries,
        /// sample 100 gives last + 1 s and sample 101 gives last + 2 s.
        /// </summary>
        private System.DateTime GetSampleTime(int sampleIndex, out System.TimeSpan interval)
        {
            System.DateTime result;
            int nextIndex = sampleIndex + 1;
            if (nextIndex < PptSampleTimes.Count)
            {
                result = PptSampleTimes[sampleIndex + 1];
                interval = BuilderInfo.JoinDisk(result, PptSampleTimes[sampleIndex]);
            }
            else
            {
                interval = TimeSpan.FromSeconds(1.0);
                System.DateTime dateTime = PptSampleTimes.Last();
                result = dateTime.AddSeconds(interval.TotalSeconds * (nextIndex - PptSampleTimes.Count + 1));
            }
            return result;
        }

        /// <summary>
        /// Runs the import on a thread-pool thread; its exceptions, including cancellation, surface
        /// through the returned Task.
        /// </summary>
        public static Task LoadSolution(FunctionFactory document, Stream stream, ProgressInfo progress, string validationKey, int sampleSetLimit = -1)
        {
            return Task.Run(delegate
            {
                OutlineFactory.GenerateAction(document, stream, progress, validationKey, sampleSetLimit);
            });
        }

        public static void GenerateAction(FunctionFactory document, Stream stream, ProgressInfo progress, string validationKey, int sampleSetLimit = -1)
        {
            OutlineFactory measurementDataFile = new OutlineFactory();
            measurementDataFile.Import(document, stream, progress, validationKey, sampleSetLimit);
        }

        /// <summary>
        /// The file is parsed fully before the document is touched. Any exception after the host
        /// loop leaves the hosts already added in the document.
        /// </summary>
        private void Import(FunctionFactory document, Stream stream, ProgressInfo progress, string validationKey, int sampleSetLimit = -1)
        {
            ReadFile(stream, validationKey);
            // The file's target address must parse. If the document already has a target with an
            // address, the two must be equal.
            if (!IPAddress.TryParse(PptMetadata.TargetIP, out var targetAddress))
            {
                throw new Exception(string.Format(MenuItemInfo.JoinDisk(44934), PptMetadata.TargetIP));
            }
            WindowList currentTarget = document.GenerateAction;
            if (currentTarget?.IPAddress != null && !document.GenerateAction.IPAddress.Equals(targetAddress))
            {
                throw new Exception(MenuItemInfo.JoinDisk(45011));
            }
            // Cancellation is checked before any change to the document and again inside each loop
            // below.
            CancellationToken cancellationToken = progress.CancelTokenSource.Token;
            cancellationToken.ThrowIfCancellationRequested();
            if (document == null)
            {
                throw new Exception(MenuItemInfo.JoinDisk(45145));
            }
            if (document.LoadSolution)
            {
                throw new Exception(MenuItemInfo.JoinDisk(45224));
            }
            if (document.Entities == null)
            {
                throw new Exception(MenuItemInfo.JoinDisk(45366));
            }
            WindowList existingTarget = document.GenerateAction;
            // Document host IDs are the file index plus 2; the route loop looks hosts up with the
            // same offset.
            foreach (DeviceQueue pptHost in PptHosts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                IPAddress address = ParseAddress(pptHost.IPAddress);
                // Text that is a valid DNS name or IP literal, empty, or one fixed string is used
                // as the host name. Other text is kept as the nickname, and the name falls back to
                // the address text when PageInfo.pageHtml is null.
                bool isHostName = Uri.CheckHostName(pptHost.HostName) != UriHostNameType.Unknown || SelectionContext.JoinDisk(pptHost.HostName, "") || SelectionContext.JoinDisk(pptHost.HostName, MenuItemInfo.JoinDisk(3397));
                string name = (isHostName ? pptHost.HostName : PageInfo.pageHtml) ?? address.ToString();
                string nickname = isHostName ? PageInfo.pageHtml : pptHost.HostName;
                WindowList host = new WindowList(pptHost.HostID + 2, name, address, nickname);
                document.Hosts.AddHostWithKnownID(host);
            }
            // With no existing target, or when its Allocate check fails for the file's address,
            // the target is looked up or added by name and address; otherwise the existing target
            // is kept.
            if (existingTarget == null || !existingTarget.Allocate(targetAddress))
            {
                document.Hosts.SetTargetHost(document.Hosts.GetOrAddHost(document.OpenStub, PptMetadata.TargetName, targetAddress, string.Empty, null));
            }
            else
            {
                document.Hosts.SetTargetHost(existingTarget);
            }
            TimeSpan traceInterval = TimeSpan.Zero;
            float processedSamples = 0f;
            float totalSamples = 0f;
            float lastReportedFraction = 0f;
            // Counts hops × (SampleEnd − SampleStart) over all routes, end exclusive, so a route
            // with 3 hops and samples 0 to 100 adds 300. The counting uses the same bounds as the
            // processing loop below.
            foreach (ClientScope pptRoute in PptRoutes)
            {
                int[] hostIndexes = pptRoute.HostIndexes;
                foreach (int hostIndex in hostIndexes)
                {
                    for (int sample = pptRoute.SampleStart; sample < pptRoute.SampleEnd; sample++)
                    {
                        totalSamples++;
                    }
                }
            }
            // Routes registered during this import, keyed by the hash code of their host
            // signature.
            Dictionary<int, WindowTable> knownRoutes = new Dictionary<int, WindowTable>();
            for (int routeIndex = 0; routeIndex < PptRoutes.Count; routeIndex++)
            {
                ClientScope measurementRoute = PptRoutes[routeIndex];
                DriveSet<int, QueueSet> sampleSets = new DriveSet<int, QueueSet>();
                RouteHosts routeHosts = new RouteHosts();
                // Hops are numbered from 1. A host at the target's address maps to the document
                // target; others map by ID index + 2. A host not found in the document stops the
                // import with its name, address and route index.
                for (int hop = 0; hop < measurementRoute.HostIndexes.Length; hop++)
                {
                    int hostIndex = measurementRoute.HostIndexes[hop];
                    DeviceQueue pptHost = PptHosts[hostIndex];
                    WindowList routeHost = ParseAddress(pptHost.IPAddress).Equals(document.Hosts.TargetHost.IPAddress) ? document.Hosts.TargetHost : document.Hosts.GetHostByHostID(hostIndex + 2);
                    if (routeHost == null)
                    {
                        throw new Exception(string.Format(MenuItemInfo.JoinDisk(45461), ServerInfo.JoinDisk(pptHost.HostName, MenuItemInfo.JoinDisk(269), pptHost.IPAddress), routeIndex));
                    }
                    routeHosts[(ushort)(hop + 1)] = routeHost;
                }
                WindowTable traceSignature = new WindowTable(routeHosts);
                for (int hop = 0; hop < measurementRoute.HostIndexes.Length; hop++)
                {
                    int hostIndex = measurementRoute.HostIndexes[hop];
                    DeviceQueue pptHost = PptHosts[hostIndex];
                    for (int sample = measurementRoute.SampleStart; sample < measurementRoute.SampleEnd; sample++)
                    {
                        processedSamples += 1f;
                        float fraction = processedSamples / totalSamples;
                        // Reports progress whenever the fraction has grown by more than 1 percent
                        // since the last report. With 10,000 samples that is about every 101
                        // samples, and cancellation is checked at the same point.
                        if (fraction - lastReportedFraction > 0.01f)
                        {
                            lastReportedFraction = fraction;
                            progress.UpdateProgress(fraction * 100f, PageInfo.pageHtml);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        // One set per sample index, shared by all hops of the route. It is created
                        // on the first hop with its time and interval, and sample 0 is marked as
                        // the start.
                        if (!sampleSets.TryGetValue(sample, out QueueSet queueSet))
                        {
                            queueSet = new QueueSet(traceSignature);
                            queueSet.IsComplete = true;
                            queueSet.TraceDatime = GetSampleTime(sample, out traceInterval);
                            queueSet.TraceInterval = traceInterval;
                            if (sample == 0)
                            {
                                queueSet.IsStartTrace = true;
                            }
                            sampleSets.Add(sample, queueSet);
                        }
                        // Sample numbers are global, so the host's StartOffset is subtracted.
                        // Samples beyond the host's data keep the MenuFactory.activeData value.
                        int latencyIndex = sample - pptHost.StartOffset;
                        float latency = MenuFactory.activeData;
                        if (pptHost.Latencies.Count > latencyIndex)
                        {
                            latency = ActivitySet.UpdateFunction(pptHost.Latencies[latencyIndex]);
                        }
                        // A sessionCache value marks the set as a start and stores nothing for
                        // this hop. activeData, childUri and firstContainer are stored as
                        // activeData.
                        if (latency == MenuFactory.sessionCache)
                        {
                            queueSet.IsStartTrace = true;
                        }
                        else
                        {
                            if (latency == MenuFactory.activeData || latency == MenuFactory.childUri || latency == MenuFactory.firstContainer)
                            {
                                latency = MenuFactory.activeData;
                            }
                            queueSet.HostLatencies[(ushort)(hop + 1)] = latency;
                        }
                    }
                }
                bool isExistingRoute;
                // A signature hash already seen in this import goes through HandleMenu, which
                // returns the signature to use and whether it already exists. A first-seen
                // signature is added with LoadHost and always counts as new.
                if (knownRoutes.ContainsKey(traceSignature.GetHashCode()))
                {
                    traceSignature = document.Entities.Routes.HandleMenu(traceSignature, out isExistingRoute);
                    if (!isExistingRoute)
                    {
                        knownRoutes.Add(traceSignature.GetHashCode(), traceSignature);
                    }
                }
                else
                {
                    isExistingRoute = false;
                    document.Entities.Routes.LoadHost(traceSignature);
                    knownRoutes.Add(traceSignature.GetHashCode(), traceSignature);
                }
                if (isExistingRoute)
                {
                    // For existing routes, each set is linked to the route and added by its time.
                    // A duplicate time raises ArgumentException, which is rethrown with the local
                    // date and time of the clash.
                    foreach (QueueSet value in sampleSets.DeployBitmap)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        value.Trace = traceSignature;
                        try
                        {
                            document.Entities.SampleSets.Add(value.TraceDatime, value);
                        }
                        catch (ArgumentException innerException)
                        {
                            throw new Exception(string.Format(MenuItemInfo.JoinDisk(45582), value.TraceDatime.ToLocalTime().Date, Utils.PluginListConfigToken.GenerateAction(value.TraceDatime.ToLocalTime())), innerException);
                        }
                    }
                    continue;
                }
                // New routes add their sets in bulk. With a limit set, Count − limit sets are then
                // removed from index 0, for example limit 1000 and 1200 sets remove 200.
                int existingSetCount = document.Entities.SampleSets.ShowPciture(sampleSets.DeployBitmap);
                if (sampleSetLimit != -1)
                {
                    if (sampleSetLimit < document.Entities.SampleSets.Count)
                    {
                        document.Entities.SampleSets.DisconnectComponent(0, document.Entities.SampleSets.Count - sampleSetLimit);
                    }
                }
            }
            foreach (CommandEventArgs pptComment in PptComments)
            {
                // A comment's sample number is shifted by one to match the time list. Comments
                // past its end are skipped.
                if (pptComment.SampleNum + 1 < PptSampleTimes.Count)
                {
                    System.DateTime sampleDateTime = PptSampleTimes[pptComment.SampleNum + 1];
                    string comment = pptComment.Comment;
                    SelectionHelper selectionHelper = document.Entities.Comments.GenerateAction(sampleDateTime, comment);
                }
            }
        }
    }
}
