/*
 * Turns a model's trace data into a binary log written to a caller's stream. JoinDisk runs the
 * private constructor on a worker task while holding a lock on the model's entities. The
 * constructor first builds everything in memory: the header, the context, then ParseData, which
 * fills the timestamps, per-trace hop tables, per-device latency lists and comments. Only then
 * does it write: the header goes out uncompressed, then two fixed bytes, and everything after that
 * goes through a DeflateStream. DeviceQueue and CommandEventArgs are the in-memory records for
 * devices and comments, and AssemblyResolver is thrown when the data cannot be laid out.
 */
using Jint.Parser.Ast;
using Jint.Runtime.Descriptors;
using Newtonsoft.Json;
using NGraphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Seldevel;
using Seldevel.ImportExport;
using Seldevel.Model;
using System.Net;

namespace CoreLib
{
    // Used to store device information to be serialized when exporting a log file.
    public class DeviceQueue
    {
        string ipAddress = string.Empty;
        string hostName = string.Empty;
        /// <summary>
        /// StartOffset is the sample index where the device first appears, and Latencies holds one
        /// value per sample from there on. The code below keeps SampleCount equal to
        /// Latencies.Count, because the writer uses SampleCount to size the bytes copied out of
        /// Latencies.
        /// </summary>
        string uniqueId;
        int hostId, sampleCount, startOffset;
        List<short> latencies;

        public DeviceQueue() { }
        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }
        public string UniqueID
        {
            get { return uniqueId; }
            set { uniqueId = value; }
        }
        public int HostID
        {
            get { return hostId; }
            set { hostId = value; }
        }
        public int SampleCount
        {
            get { return sampleCount; }
            set { sampleCount = value; }
        }
        public int StartOffset
        {
            get { return startOffset; }
            set { startOffset = value; }
        }
        public List<short> Latencies
        {
            get { return latencies; }
            set { latencies = value; }
        }
        /// <summary>
        /// Pads with fill until StartOffset plus the stored count reaches count, so the next value
        /// added lands at sample index count. Example: StartOffset 3, one latency, count 6 adds two
        /// fills and raises SampleCount by 2. Nothing is added if the device is already at or past
        /// count.
        /// </summary>
        public void JoinDisk(int count, short fill)
        {
            while ((Latencies.Count + StartOffset) < count)
            {
                Latencies.Add(fill);
                SampleCount++;
            }
        }
    }

    // Used to store command information to be serialized when exporting a log file.
    public class CommandEventArgs
    {
        string comment;
        int sampleNum;
        int hostNum;

        /// <summary>
        /// ParseComments never sets HostNum, so every comment is written with -1.
        /// </summary>
        public CommandEventArgs()
        {
            Comment = string.Empty;
            SampleNum = 0;
            HostNum = -1;
        }
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }   
        public int SampleNum
        {
            get { return sampleNum; }
            set { sampleNum = value; }
        }
        public int HostNum
        {
            get { return hostNum; }
            set { hostNum = value; }
        }
    }

    // Exception class used to distinguish failures in internal coding of serializer class.
    public class AssemblyResolver : Exception
    {
        /// <summary>
        /// Thrown by ParseData when there are no sets and by AddLatencies on a duplicate latency.
        /// Thrown inside the task started by JoinDisk, so it surfaces through that Task.
        /// </summary>
        public AssemblyResolver(string message) : base(message)
        { }
    }

    // Serializer used to write provided data to a trace log file.
    public class ActivatorInvoker
    {
        /// <summary>
        /// Filled in order by CreateHeader, CreateContext and ParseData inside the constructor.
        /// They are only read afterwards, when the constructor writes them out.
        /// </summary>
        OutlineTable header;
        FileConverter context;
        uint crc;
        List<ClientScope> indices;
        double[] timestamps;
        List<DeviceQueue> devices;
        List<CommandEventArgs> commands;

        // A private constructor for serializing the supplied mode data to the supplied stream.
        private ActivatorInvoker(FunctionFactory model, Stream stream, string checkText, Directory platform, string os, string build, int count, ActionResolver session = null)
        {
            // A missing or empty checkText gives 0. Otherwise the value comes from
            // ComponentConverter.RemoveAspect over the text's UTF-8 bytes.
            crc = string.IsNullOrEmpty(checkText) ? 0 : ComponentConverter.RemoveAspect(System.Text.Encoding.UTF8.GetBytes(checkText));

            // Parse model map data to intermediate serialization storage structures
            CreateHeader(model.Entities);
            CreateContext(model.Entities, model.Hosts, platform, os, build);
            ParseData(model, count, session);

            // leaveOpen is true, so disposing this writer, or the later one, does not close the
            // caller's stream.
            BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            this.header.RemoveAspect(writer);

            DeflateStream ds = null;
            if (this.header.IsCompressed)
            {
                // 2007 adds two bytes of header to compressed file (seems more complicated than this link and not involved with windows)
                // https://msdn.microsoft.com/en-us/library/system.io.compression.deflatestream(v=vs.110).aspx#Anchor_5
                writer.Write(new byte[] { 0x78, 0X9C });
                writer.Flush();
                // Disposing flushes the uncompressed header and marker bytes to the raw stream
                // before the DeflateStream starts writing after them.
                writer.Dispose();
                ds = new DeflateStream(stream, CompressionMode.Compress, true);
                writer = new BinaryWriter(ds, System.Text.Encoding.UTF8, true);
            }

            // Serialize intermediate structures
            context.RemoveAspect(writer);
            // From here on, the write order is the file layout: checksum, device count, then each
            // trace index with its hop table, then the timestamps, then the devices, then the
            // comments.
            writer.Write(crc);
            writer.Write(devices.Count);
            writer.Write(indices.Count);
            foreach (var clientScope in indices)
            {
                writer.Write(clientScope.HopCount);
                writer.Write(clientScope.SampleStart);
                writer.Write(clientScope.SampleEnd);

                // HostIndexes was created with exactly HopCount entries in ParseSamples, so the
                // copy takes the whole hop-to-device table.
                byte[] bytes = new byte[clientScope.HopCount * sizeof(int)];
                System.Buffer.BlockCopy(clientScope.HostIndexes.ToArray(), 0, bytes, 0, bytes.Length);

                writer.Write(bytes);
            }
            // The count written is one less than the array length, while the whole array follows
            // it.
            writer.Write(timestamps.Length - 1);
            byte[] latencyBuffer = new byte[timestamps.Length * sizeof(double)];
            System.Buffer.BlockCopy(timestamps, 0, latencyBuffer, 0, latencyBuffer.Length);
            writer.Write(latencyBuffer);
            foreach (var deviceQueue in devices)
            {
                ActivitySet.OrderStub(writer, deviceQueue.IPAddress);
                ActivitySet.OrderStub(writer, deviceQueue.HostName);
                ActivitySet.OrderStub(writer, deviceQueue.UniqueID);
                writer.Write(deviceQueue.SampleCount);
                writer.Write(deviceQueue.StartOffset);
                // Sized from SampleCount, so it relies on SampleCount matching Latencies.Count.
                byte[] shortBuffer = new byte[deviceQueue.SampleCount * sizeof(short)];
                System.Buffer.BlockCopy(deviceQueue.Latencies.ToArray(), 0, shortBuffer, 0, shortBuffer.Length);
                writer.Write(shortBuffer);
            }
            writer.Write(commands.Count);
            foreach (var commandEvent in commands)
            {
                ActivitySet.OrderStub(writer, commandEvent.Comment);
                writer.Write(commandEvent.SampleNum);
                writer.Write(commandEvent.HostNum);
            }
            // The writer must be disposed before ds. Disposing ds flushes the final compressed
            // block to the stream, which stays open.
            writer.Flush();
            writer.Dispose();

            ds?.Dispose();
        }

        /// <summary>
        /// Serializes on a thread-pool task. Holding the lock on model.Entities keeps out other
        /// code that locks the same object while the model is read. Exceptions reach the caller
        /// through the returned Task.
        /// </summary>
        public static Task JoinDisk(FunctionFactory model, Stream stream, string checkText, Directory platform, string os, string build, int count, ActionResolver session = null)
        {
            return Task.Run(() =>
            {
                lock (model.Entities)
                {
                    new ActivatorInvoker(model, stream, checkText, platform, os, build, count, session);
                }
            });
        }

        #region Inclusion of potentially sensitive information
        /// <summary>
        /// Allocates the file header.
        /// </summary>
        private void CreateHeader(PaneTable entities) => 
            this.header = new OutlineTable
            {
                // This should never change!
                FileId = 0xFF,
                // Ditto!
                HeaderString = MenuItemInfo.JoinDisk(44099),
                FileVersion = 4.10m,
                IsCompressed = true
            };

        /// <summary>
        /// Allocates the serializable file context.
        /// </summary>
        private void CreateContext(PaneTable entities, Seldevel.Model.Hosts hosts, Directory platform, string os, string build)
        {
            // Read once, so the offset below is the one in effect at save time.
            DateTime now = DateTime.Now;

            context = new FileConverter();
            context.Version = 1.00m;
            context.Platform = platform;
            context.OS = os;
            context.Build = build;
            context.OriginalTarget = hosts.TargetHost.AliasName;
            context.TargetIP = hosts.TargetHost.IPAddress.ToString();
            context.TargetName = hosts.TargetHost.HostName;
            context.TimeZone = RegistryInvoker.JoinDisk(MenuItemInfo.JoinDisk(44429), TimeZoneInfo.Local.BaseUtcOffset.TotalHours.ToString().Replace(MenuItemInfo.JoinDisk(717), MenuItemInfo.JoinDisk(3373)));
            // Unlike the base offset above, this includes any daylight-saving shift, in minutes.
            // Example: UTC+5:30 gives 330.
            context.TimeOffset = (short)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;
            context.TimeOfSave = ActivitySet.RemoveAspect(DateTime.UtcNow);
        }
        #endregion

        // Tries to compute a full address, or fallback to the IP address as a string.
        private string ToAddressString(System.Net.IPAddress address)
        {
            // The same check decides in AddDevices whether HostName is left empty.
            if (Utils.OptionsSettingsConfigToken.JoinDisk(address))
            {
                // Omit since this has happened only when a host file originally assigned the literal
                // value to the address in the model, and this value has been lost.
                return MenuItemInfo.JoinDisk(3430);
            }
            else
            {
                return address.ToString();
            }
        }

        // Parses the data portion of the model.
        private void ParseData(FunctionFactory model, int count, ActionResolver session = null)
        {
            commands = new List<CommandEventArgs>();
            devices = new List<DeviceQueue>();
            indices = new List<ClientScope>();

            IEnumerable<QueueSet> sets;
            
            // With a session, count is applied here by keeping the last count sets. Example: 10
            // sets and count 4 skip the first 6. A count of 0 or less keeps them all.
            if (session != null)
            {
                // Have a trace session
                sets = model.AllocateVector(session, count);
                // Count is not respected by ITraceResults()
                if(count > 0) {
                    if(sets.Count() > count) {
                        sets = sets.Skip(sets.Count() - count);
                    }
                }
            }
            else
            {
                sets = model.AllocateVector(count);
            }

            // This check also guards the First() call just below.
            if (sets.Count() == 0)
            {
                throw new AssemblyResolver(MenuItemInfo.JoinDisk(44436));
            }

            // One timestamp per set plus an extra one per start trace, plus one more when the
            // first set is not a start trace, because ParseSamples always emits a start timestamp
            // first. Example: 5 sets, 2 of them start traces, first not a start trace gives 5 + 2
            // + 1 = 8. Incomplete sets are counted here even though ParseSamples skips them.
            int totalSamples = sets.Count() + sets.Count(m => m.IsStartTrace);
            if (!sets.First().IsStartTrace)
            {
                totalSamples++;
            }

            timestamps = new double[totalSamples];

            ParseSamples(model, sets);
            ParseComments(model);
        }

        // Parses the comments portion of the model.
        private void ParseComments(FunctionFactory model)
        {
            // Only comments not marked Deleted are included.
            foreach (var comment in model.Entities.Comments.ViewBookmark(m => !m.Deleted))
            {
                var cargs = new CommandEventArgs();
                // A negative result is turned into its bitwise complement, so -4 becomes sample 3.
                // A non-negative result is used as is.
                int index = model.Entities.SampleSets.DisableDockingPane(comment.Date);
                if (index < 0)
                {
                    index = ~index;
                }
                cargs.SampleNum = index;
                cargs.Comment = comment.Contents;
                commands.Add(cargs);
            }
        }
        
        // Parses the samples portion of the model.
        private void ParseSamples(FunctionFactory model, IEnumerable<QueueSet> sets)
        {
            // Maps a host-and-occurrence key to an index in devices. It is shared across all
            // traces, so a host seen again in a later trace reuses its DeviceQueue.
            Dictionary<string, int> uniqueIDXRef = new Dictionary<string, int>(model.Hosts.Count);

            QueueSet lastSet = null;
            ClientScope currentIndice = null;

            int uniqueSampleIndex = 0;
            int latencyIndex = 0;

            foreach (var set in sets)
            {
                if (!set.IsComplete)
                {
                    continue;
                }

                // A new hop table starts whenever the set belongs to a different Trace object from
                // the previous complete set.
                if (lastSet == null || !ReferenceEquals(set.Trace, lastSet.Trace))
                {
                    var lastHopNumber = set.Trace.Hosts.LastHopNumber;
                    currentIndice = new ClientScope
                    {
                        SampleStart = uniqueSampleIndex,
                        HopCount = set.Trace.Hosts.LastHopNumber,
                        HostIndexes = Enumerable.Repeat(0, lastHopNumber).ToArray()
                    };
                    indices.Add(currentIndice);
                    AddDevices(model, set, uniqueSampleIndex, uniqueIDXRef, model.Entities, currentIndice, lastHopNumber);
                }

                // Have to create a "start" sample, but don't have one for recorded, trace file (will have to check hops for underflow)
                if (set.IsStartTrace || latencyIndex == 0)
                {
                    // The start timestamp comes from the set's time and interval. It is also
                    // forced for the very first stored set, so the timestamps always begin with a
                    // start entry.
                    timestamps[latencyIndex] = ActivitySet.RemoveAspect(ConnectionManager.JoinDisk(set.TraceDatime, set.TraceInterval));
                    latencyIndex++;
                    // Example: first set, a start trace, stores timestamps 0 and 1 and leaves
                    // uniqueSampleIndex at 1. A later start trace at uniqueSampleIndex 2 moves it
                    // to 3 before its own sample, making 4.
                    if (uniqueSampleIndex != 0)
                    {
                        // A start sample finishes the previous sample, but doesn't carry its own latency readings
                        uniqueSampleIndex++;
                    }
                }
                // Rewritten for each set, so it ends one past the last sample of this trace.
                currentIndice.SampleEnd = uniqueSampleIndex + 1;
                timestamps[latencyIndex] = ActivitySet.RemoveAspect(set.TraceDatime);
                latencyIndex++;
                uniqueSampleIndex++;

                // Passes the index already advanced past this set, so AddLatencies places the
                // value at position uniqueSampleIndex - 1.
                AddLatencies(set, uniqueSampleIndex, uniqueIDXRef, model.Entities, model.Hosts);
                lastSet = set;
            }
        }

        /// <summary>
        /// Fills indice.HostIndexes for hops 1..hopCount with device indexes, creating a
        /// DeviceQueue the first time a host-and-occurrence key is seen. Example: a host on hops 2
        /// and 5 gets occurrences 1 and 2, so the two keys differ and it becomes two devices.
        /// </summary>
        private void AddDevices(FunctionFactory model, QueueSet set, int sampleIndex, Dictionary<string, int> uniqueIDXRef, PaneTable entities, ClientScope indice, ushort hopCount)
        {
            Dictionary<WindowList, int> dictionary = new Dictionary<WindowList, int>();
            for (int i = 0; i < hopCount; i++)
            {
                string text = string.Empty;
                // A hop number with no host falls back to the model's EmptyHost, which is counted
                // like any other host.
                if (!set.Trace.Hosts.TryGetHost((ushort)(i + 1), out WindowList poolHost))
                {
                    poolHost = model.Hosts.EmptyHost;
                }
                if (dictionary.TryGetValue(poolHost, out int dictVal))
                {
                    dictVal++;
                }
                else
                {
                    dictVal = 1;
                }
                dictionary[poolHost] = dictVal;
                text = ClientSet.JoinDisk(poolHost.HostID, MenuItemInfo.JoinDisk(3464), dictVal);
                if (!uniqueIDXRef.TryGetValue(text, out int num))
                {
                    // UniqueID is built from the bytes of the host ID and of the model's hash
                    // code, each rendered with BitConverter.ToString and passed through Replace.
                    string empty = ToolbarSerializer.JoinDisk(MenuItemInfo.JoinDisk(44505), BitConverter.ToString(BitConverter.GetBytes(poolHost.HostID)).Replace(MenuItemInfo.JoinDisk(3430), string.Empty), MenuItemInfo.JoinDisk(3430), BitConverter.ToString(BitConverter.GetBytes(model.GetHashCode())).Replace(MenuItemInfo.JoinDisk(3430), string.Empty));
                    // The new device's index is the current list length, taken before the Add
                    // below.
                    num = devices.Count;
                    uniqueIDXRef.Add(text, num);
                    DeviceQueue item = new DeviceQueue
                    {
                        IPAddress = ToAddressString(poolHost.IPAddress),
                        HostName = (Utils.OptionsSettingsConfigToken.JoinDisk(poolHost.IPAddress) ? string.Empty : poolHost.PreferredName),
                        UniqueID = empty,
                        StartOffset = sampleIndex,
                        Latencies = new List<short>(sampleIndex)
                    };
                    devices.Add(item);
                }
                indice.HostIndexes[i] = num;
            }
        }

        /// <summary>
        /// Appends this set's latency for each hop host to the matching DeviceQueue, padding any
        /// skipped samples first. It rebuilds the same host-and-occurrence keys as AddDevices, so
        /// the uniqueIDXRef indexer throws KeyNotFoundException if a key was never registered.
        /// </summary>
        private void AddLatencies(QueueSet set, int sampleIndex, Dictionary<string, int> uniqueIDXRef, PaneTable entities, Seldevel.Model.Hosts hosts)
        {
            Dictionary<WindowList, int> dictionary = new Dictionary<WindowList, int>();
            foreach (KeyValuePair<ushort, WindowList> item6 in set.Trace.Hosts)
            {
                ushort key = item6.Key;
                WindowList value = item6.Value;
                string key2 = string.Empty;
                if (dictionary.TryGetValue(value, out int dictVal))
                {
                    dictVal++;
                }
                else
                {
                    dictVal = 1;
                }
                dictionary[value] = dictVal;
                key2 = ClientSet.JoinDisk(value.HostID, MenuItemInfo.JoinDisk(3464), dictVal);
                // Hops with no recorded latency get MenuFactory.activeData.
                if (!set.HostLatencies.TryGetValue(key, out float val))
                {
                    val = MenuFactory.activeData;
                }
                DeviceQueue deviceQueue = devices[uniqueIDXRef[key2]];
                // The device already holds a value at or beyond this sample, so this is a second
                // value for the same sample. That is tolerated only for EmptyHost.
                if (deviceQueue.SampleCount + deviceQueue.StartOffset >= sampleIndex)
                {
                    if (!ReferenceEquals(value, hosts.EmptyHost))
                    {
                        throw new AssemblyResolver(MenuItemInfo.JoinDisk(44514));
                    }
                }
                else
                {
                    // A start trace needs an extra slot for its start sample. The code pads to
                    // sampleIndex - 2, then adds a start entry. Example: sampleIndex 5 pads to 3,
                    // adds the start entry at 3, and the value then lands at 4.
                    if (set.IsStartTrace && sampleIndex > 2)
                    {
                        deviceQueue.JoinDisk(sampleIndex - 2, ActivitySet.StubSerializer.sessionCache);
                        deviceQueue.Latencies.Add(ActivitySet.SelectDockingPane(MenuFactory.sessionCache));
                        deviceQueue.SampleCount++;
                    }
                    else
                    {
                        // Pads to sampleIndex - 1, so the value lands at sampleIndex - 1. Example:
                        // StartOffset 0, two entries, sampleIndex 4 adds one fill and then the
                        // value.
                        deviceQueue.JoinDisk(sampleIndex - 1, ActivitySet.StubSerializer.sessionCache);
                    }
                    deviceQueue.Latencies.Add(ActivitySet.SelectDockingPane(val));
                    deviceQueue.SampleCount++;
                }
            }
        }
    }
}

namespace Seldevel.ImportExport
{
    public class CrcValidationFailedException : Exception
    {
        /// <summary>
        /// HasCrc records which of the two messages was chosen.
        /// </summary>
        public CrcValidationFailedException(bool hasCrc) : base(ToCrcExceptionMessage(hasCrc))
        {
            HasCrc = hasCrc;
        }

        public bool HasCrc { get; private set; }

        public static string ToCrcExceptionMessage(bool hasCrc)
        {
            if (!hasCrc)
            {
                return CoreLib.MenuItemInfo.JoinDisk(44627);
            }

            return CoreLib.MenuItemInfo.JoinDisk(44734);
        }
    }
}
