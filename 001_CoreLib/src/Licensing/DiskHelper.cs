using System;
using System.IO;
using Newtonsoft.Json;

namespace CoreLib
{
    /// <summary>
    /// The trial record on disk: install date, trial end and run count. Trials are granted by the licence
    /// server, whose signature this code cannot verify, so a record read here counts as an expired trial;
    /// nothing here starts one.
    /// </summary>
    public class DiskHelper
    {
        [JsonIgnore]
        string path;

        /// <summary>The install date.</summary>
        [JsonProperty("InstallDate")]
        public DateTime JoinDisk { get; set; }

        /// <summary>The trial end.</summary>
        [JsonProperty("TrialExpiration")]
        public DateTime RemoveAspect { get; set; }

        /// <summary>The days (runs) counted in the trial.</summary>
        [JsonProperty("DaysRun")]
        public int SelectDockingPane { get; set; }

        [JsonProperty("Signature")]
        public string Signature { get; set; }

        /// <summary>The signature verifies with the licence server's public key, which this code does not have.</summary>
        [JsonIgnore]
        public bool ValidSignature
        {
            get { return false; }
        }

        /// <summary>The trial is over.</summary>
        [JsonIgnore]
        public bool OrderStub
        {
            get { return !ValidSignature || DateTime.UtcNow > RemoveAspect; }
        }

        /// <summary>The days left in the trial.</summary>
        [JsonIgnore]
        public int UpdateFunction
        {
            get { return OrderStub ? 0 : (int)Math.Ceiling((RemoveAspect - DateTime.UtcNow).TotalDays); }
        }

        /// <summary>Counts this run in the record.</summary>
        public void OpenStub()
        {
            SelectDockingPane++;
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>The trial record at <paramref name="filePath"/>, or null when there is none.</summary>
        public static DiskHelper Load(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            DiskHelper record;
            try
            {
                record = JsonConvert.DeserializeObject<DiskHelper>(File.ReadAllText(filePath));
            }
            catch (JsonException)
            {
                return null;
            }

            if (record != null)
                record.path = filePath;

            return record;
        }
    }
}
