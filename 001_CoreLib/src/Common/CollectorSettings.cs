/*
 * Holds a collector's run settings, with defaults declared in the Setting attributes. The packet
 * generator settings are kept twice: as a typed object built on demand, and as
 * PacketGenSettingsJSON, which is what gets stored and copied. The getter builds the object from
 * the JSON and PingTypeID when it is null. OnSerializing writes the object back into the JSON.
 * CopyFrom flushes the source the same way before copying its JSON, so any change made to the
 * typed object travels with the copy.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LocalizationResources;
using CoreLib;
using MetaUI;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace Seldevel.Controller
{
    [MetaSettingOption(MemberInclusion.OptOut)]
    public class CollectorSettings : SettingsBase
    {
        private IPacketGeneratorSettings _packetGenSettings;
        private bool _firstCopy = false;

        public CollectorSettings(string pingTypeID, TimeSpan traceInterval, byte maxHops, int maxTraceCount, TimeSpan timeToRun, TimeSpan timeout, TimeSpan interHopDelay, string dataFolder, DateTime scheduleDatime, RepeatAt scheduleRepeat)
        {
            this.PingTypeID = pingTypeID;
            this.TraceInterval = traceInterval;          
            this.MaxHops = maxHops;
            this.MaxTraceCount = maxTraceCount;
            this.TimeToRun = timeToRun;
            this.Timeout = timeout;
            this.InterHopDelay = interHopDelay;
            this.DataFolder = dataFolder;
        }

        public CollectorSettings()
        {

        }

        [Setting]
        public string PingTypeID { get; set; }

        /// <summary>
        /// Parsed as days:hours:minutes:seconds, this default is five minutes, and the
        /// TraceInterval default below is 2.5 seconds.
        /// </summary>
        [Setting(typeof(TimeSpan), "0:00:05:00.0")]
        public TimeSpan AggregationBucketSize { get; set; }

        [Setting(typeof(TimeSpan), "0:00:00:02.5", CanCopy=false)]
        public TimeSpan TraceInterval { get; set; }
        
        [Setting((byte)35)]
        public byte MaxHops { get; set; }

        [Setting(0)]
        public int MaxTraceCount { get; set; }

        [Setting(typeof(TimeSpan), "0:00:00:00.0")]
        public TimeSpan TimeToRun { get; set; }

        [Setting(typeof(TimeSpan), "0:00:00:03.0")]
        public TimeSpan Timeout { get; set; }

        [Setting(typeof(TimeSpan), "0:00:00:00.00")]
        public TimeSpan InterHopDelay { get; set; }

        [Setting]
        public string DataFolder { get; set; }

        [Setting(56)]
        public int PacketSize { get; set; }

        /// <summary>
        /// Setting this to null makes the next read rebuild the object from PacketGenSettingsJSON.
        /// </summary>
        public IPacketGeneratorSettings PacketGenSettings
        {
            get
            {
                if (_packetGenSettings == null)
                {
                    InitPacketGenSettings();
                }
                return _packetGenSettings;
            }
            set
            {
                _packetGenSettings = value;
            }
        }

        /// <summary>
        /// Picks the generator type whose ID equals PingTypeID in ResourceEditor.aal. An empty
        /// PingTypeID takes the first entry and stores its ID. An unknown ID also falls back to the
        /// first entry but leaves PingTypeID unchanged. First() throws InvalidOperationException if
        /// the list is empty.
        /// </summary>
        private void InitPacketGenSettings()
        {
            PacketGenInfo type = null;
            if (string.IsNullOrEmpty(PingTypeID))
            {
                // Set to state the default
                type = CoreLib.ResourceEditor.aal.First();
                PingTypeID = type.ID;
            }
            else
            {
                type = CoreLib.ResourceEditor.aal.FirstOrDefault(i => i.ID == PingTypeID);
            }

            if (type == null)
            {
                type = CoreLib.ResourceEditor.aal.First();
            }

            // The default settings serve two purposes: they seed the JSON when none is stored, and
            // their runtime type tells Deserialize which concrete class to build.
            var defaultSettings = type.CreateSettings(type);

            if (PacketGenSettingsJSON == null)
            {
                PacketGenSettingsJSON = defaultSettings.SerializeAsJObject();
            }
            // The JSON stays as stored, and only the typed object is rebuilt from it.
            this._packetGenSettings = (IPacketGeneratorSettings)Deserialize(PacketGenSettingsJSON, defaultSettings.GetType());
        }

        [Setting]
        [MetaSettingIgnore]
        public JObject PacketGenSettingsJSON { get; set; }

        [Setting(true)]
        public bool AllowPacketFragmentation { get; set; }

        [Setting]
        public string NetworkInterface { get; set; }

        [Setting]
        public byte TosDSCPHeaderByte { get; set; }

        [Setting(-1)]
        public int StartingHop { get; set; }

        [Setting]
        public bool UseNonThreadingNameLookups { get; set; }

        [Setting(100)]
        public int MaxConcurrentRequests { get; set; }

        [Setting((int)AdvancedCargo.Default)]
        public AdvancedCargo AdvCargo { get; set; }

        [Setting]
        public string AdvCargoValue { get; set; }

        [Setting]
        public string AdvCargoFilePath { get; set; }

        [MetaSettingIgnore]
        public byte[] GetCargoValue()
        {
            switch (AdvCargo)
            {
                case AdvancedCargo.Default:
                    return ClientToken.JoinDisk(0);
                default:
                    // Every value other than Default sends the UTF-8 bytes of AdvCargoValue, and
                    // Encoding.GetBytes throws ArgumentNullException if that string is null.
                    return Encoding.UTF8.GetBytes(AdvCargoValue);
            }
        }

        public string ConfigurationID
        {
            get;
            set;

        }

        /// <summary>
        /// Returns eight localized lines, with durations shown in milliseconds through
        /// Strings.IntFormat. For example, a TraceInterval of 2.5 seconds prints as 2500.
        /// </summary>
        public string[] ToText()
        {
            List<string> txt = new List<string>();
            txt.Add(string.Format(Strings.PingMethod_Label, PingTypeID));
            txt.Add(string.Format(Strings.TraceInterval_Label, TraceInterval.TotalMilliseconds.ToString(Strings.IntFormat)));
            txt.Add(string.Format(Strings.MaxHops_Label, MaxHops));
            txt.Add(string.Format(Strings.MaxTraceCount_Label, MaxTraceCount.ToString(Strings.IntFormat)));
            txt.Add(string.Format(Strings.TimeToRun_Label, this.TimeToRun));
            txt.Add(string.Format(Strings.Timeout_ClientConfig, Timeout.TotalMilliseconds.ToString(Strings.IntFormat)));
            txt.Add(string.Format(Strings.InterHopDelay_ClientConfig, this.InterHopDelay.TotalMilliseconds.ToString(Strings.IntFormat)));
            txt.Add(string.Format(Strings.RootFolder_Label, this.DataFolder));
            return txt.ToArray();
        }

        /// <summary>
        /// If the typed object was never built, the existing JSON is left as it is.
        /// </summary>
        public override void OnSerializing()
        {
            if (_packetGenSettings != null)
            {
                PacketGenSettingsJSON = _packetGenSettings.SerializeAsJObject();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when the source is not a CollectorSettings.
        /// </summary>
        public override void CopyFrom(SettingsBase copyFrom)
        {
            CollectorSettings cfg = (CollectorSettings)copyFrom;
            // Clearing the cached object makes the next read of PacketGenSettings rebuild it from
            // the copied JSON.
            this._packetGenSettings = null; // Protect when we do reference the _packet
            // Flushes the source's live generator object into its JSON, so unsaved edits are
            // included in the copy.
            cfg.OnSerializing();

            if (cfg.PacketGenSettingsJSON != null)
            {
                this.PacketGenSettingsJSON = JObject.FromObject(cfg.PacketGenSettingsJSON);
            }
            else if (cfg.PacketGenSettings != null)
            {
                this.PacketGenSettingsJSON = cfg.PacketGenSettings.SerializeAsJObject();
            }
            else
            {
                this.PacketGenSettingsJSON = new JObject();
            }

            // Runs after the JSON is in place, so the base copy sees the updated
            // PacketGenSettingsJSON.
            base.CopyFrom(copyFrom);
            if (_firstCopy)
            {
                TraceInterval = cfg.TraceInterval;
                _firstCopy = false;
            }
        }
    }
}
