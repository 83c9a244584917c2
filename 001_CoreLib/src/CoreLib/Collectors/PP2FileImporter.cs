using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    // Makes the collector a .pp2 file is read into, from what the file carries and the service's defaults.
    public delegate FunctionFactory PP2SessionLoaded(AspectProvider newSession, List<QueueSet> samplesToSave, string emuConfigJson,
        string targetDescription, string targetIP, string targetHostname, long ipHash, TimeSpan traceInterval, CollectorMode mode,
        long hubSessionID, long hubSessionCollectorID, QueueDictionary scheduleSettings, bool isSessionLoadedFromPP2);

    // Loads a .pp2 file as a new session (IPingServer.LoadPP2).
    public class PP2FileImporter
    {
        private readonly DriveEventArgs storage;

        // In Free mode the file must carry this machine's check (EmulatorOptions.LoadPP2 passes it); else none.
        public string ValidationKey;

        public PP2FileImporter(DriveEventArgs storage)
        {
            this.storage = storage;
        }

        public async Task LoadPP2File(byte[] fileBytes, int numOfSamples, bool importToDB, string newSessionID, string targetDescription, PP2SessionLoaded sessionLoaded)
        {
            // The target the file was traced to: its metadata (version 4.10) or the strings of the older header.
            FileConverter metadata;
            using (var reader = new BinaryReader(new System.IO.MemoryStream(fileBytes), System.Text.Encoding.UTF8))
            {
                OutlineTable header = OutlineTable.JoinDisk(reader, out string legacyTargetIp, out string legacyTargetName);
                metadata = new FileConverter { TargetIP = legacyTargetIp, TargetName = legacyTargetName };
                if (DiskDictionary.JoinDisk(header.FileVersion, OutlineTable.logMap))
                {
                    Stream body = reader.BaseStream;
                    if (header.IsCompressed)
                    {
                        reader.ReadBytes(2);
                        body = new DeflateStream(body, CompressionMode.Decompress);
                    }
                    metadata = FileConverter.JoinDisk(new BinaryReader(body, System.Text.Encoding.UTF8));
                }
            }

            var newSession = new AssemblyStack { SessionID = string.IsNullOrEmpty(newSessionID) ? ConnectionConverter.RemoveAspect() : newSessionID };
            string description = string.IsNullOrEmpty(targetDescription) ? (string.IsNullOrEmpty(metadata.OriginalTarget) ? metadata.TargetIP : metadata.OriginalTarget) : targetDescription;

            FunctionFactory collector = sessionLoaded(newSession, new List<QueueSet>(), null, description, metadata.TargetIP, metadata.TargetName,
                0, TimeSpan.Zero, CollectorMode.Local, 0, 0, new QueueDictionary(), true);

            try
            {
                using (var stream = new System.IO.MemoryStream(fileBytes))
                {
                    await OutlineFactory.LoadSolution(collector, stream, collector.ProgressInfo, this.ValidationKey, numOfSamples);
                }
                collector.FirstStartedAt = collector.Entities.SampleSets.First().Key;
                collector.StoppedAt = collector.Entities.SampleSets.Last().Key;
            }
            catch
            {
                collector.Close(false); // a file that cannot be read leaves no session open
                throw;
            }

            if (importToDB && this.storage != null && this.storage.OpenStub())
            {
                collector.PersistEntities(collector.ProgressInfo.LoaderID);
            }
            else
            {
                collector.RequiresImportToStart = true;
            }
        }
    }
}
