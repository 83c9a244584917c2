using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;

namespace CoreLib
{
    /// <summary>
    /// A licence bundle as the licence server sends it: a JSON object whose bundle-key member holds the
    /// licence values, beside the server's signature. The server's public key is not part of this code, so
    /// no bundle verifies (<see cref="ValidSignature"/> is false) and a bundle kept in the store is never
    /// read back; a bundle fresh from the server is read so that its message reaches the user.
    /// </summary>
    public class ComponentContext
    {
        public DateTime RequestIssuedTime { get; set; }
        public DateTime? StopDate { get; set; }
        public DateTime Expiration { get; set; }
        public List<string> Flags { get; set; } = new List<string>();
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<string> Groups { get; set; } = new List<string>();
        public string OveruseOverride { get; set; }
        public string OveruseMessage { get; set; }
        public bool CanOveruseOverride { get; set; }
        public bool Overuse { get; set; }
        public string MaintenanceMessage { get; set; }
        public Uri MaintenanceUrl { get; set; }
        public DateTime MaintenanceExpiration { get; set; }
        public bool IsSubscription { get; set; }
        public DateTime SubRenew { get; set; }
        public SubscriptionStatus SubscriptionStatus { get; set; }
        public bool CloudConnectEnabled { get; set; }
        public string LicenseKey { get; set; }
        public string SessionID { get; set; }
        public float? SessionTimeoutMinutes { get; set; }
        public string Message { get; set; }
        public bool KeyOK { get; set; }
        public string MachineSpecificID { get; set; }
        public string BuildVersion { get; set; }
        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }
        public LicenseStatusMode Edition { get; set; }
        public bool PrivacyMode { get; set; }
        public string Email { get; set; }
        public int LicenseCount { get; set; }

        /// <summary>The bundle's text as received.</summary>
        [JsonIgnore]
        public string OriginalSerializedBundle { get; private set; }

        [JsonIgnore]
        public string Signature { get; private set; }

        [JsonIgnore]
        public bool FreshFromServer { get; private set; }

        /// <summary>The signature verifies with the licence server's public key, which this code does not have.</summary>
        [JsonIgnore]
        public bool ValidSignature
        {
            get { return false; }
        }

        /// <summary>The bundle has expired.</summary>
        [JsonIgnore]
        public bool LoadSolution
        {
            get { return Expiration < DateTime.UtcNow; }
        }

        /// <summary>The stop date has passed.</summary>
        [JsonIgnore]
        public bool UpdateFunction
        {
            get { return StopDate != null && StopDate.Value < DateTime.UtcNow; }
        }

        /// <summary>The subscription has ended.</summary>
        [JsonIgnore]
        public bool OpenStub
        {
            get { return SubscriptionStatus != SubscriptionStatus.Active; }
        }

        /// <summary>The subscription is due for renewal and the server has not renewed it.</summary>
        [JsonIgnore]
        public bool ViewBookmark
        {
            get { return SubRenew < DateTime.UtcNow; }
        }

        /// <summary>Maintenance is running.</summary>
        [JsonIgnore]
        public bool GenerateAction
        {
            get { return MaintenanceExpiration > DateTime.UtcNow; }
        }

        /// <summary>Maintenance ended before the given build date.</summary>
        public bool ReplaceControl(DateTime buildDate)
        {
            return MaintenanceExpiration < buildDate;
        }

        /// <summary>A value the server set in the bundle, or the empty string.</summary>
        public string OrderStub(string name)
        {
            return Values != null && Values.TryGetValue(name, out var value) ? value : string.Empty;
        }

        /// <summary>Drops the licence session (after the server released it).</summary>
        public void RemoveAspect()
        {
            SessionID = null;
        }

        /// <summary>The bundle's values as text.</summary>
        public string JoinDisk()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Reads a bundle; null when the text is empty or not a bundle, and for a stored (not fresh) bundle
        /// whose signature does not verify.
        /// </summary>
        public static ComponentContext SaveSolution(string serialized, string bundleKey, bool fresh)
        {
            if (string.IsNullOrWhiteSpace(serialized))
                return null;

            ComponentContext bundle;

            try
            {
                var document = JObject.Parse(serialized);
                var values = document[bundleKey] as JObject;
                if (values == null)
                    return null;

                bundle = values.ToObject<ComponentContext>();
                bundle.Signature = (string)document["Signature"];
            }
            catch (JsonException)
            {
                return null;
            }

            bundle.OriginalSerializedBundle = serialized;
            bundle.FreshFromServer = fresh;

            if (!fresh && !bundle.ValidSignature)
                return null;

            return bundle;
        }
    }
}
