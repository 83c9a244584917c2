using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Seldevel.Licensing;

namespace CoreLib
{
    /// <summary>
    /// The licence service behind <see cref="AssistantFactory"/>: the stored key and bundle, the trial record,
    /// the re-check scheduler and the calls to the licence server, whose address is given (no fixed address).
    /// </summary>
    public class MethodOptions : ILicenseService
    {
        readonly string storePath;
        readonly string trialPath;
        readonly Uri licenseServer;
        readonly ConcurrentDictionary<string, AssistantFactory> licenses = new ConcurrentDictionary<string, AssistantFactory>();
        readonly object currentLock = new object();
        AssistantFactory current;
        LicenseStore store;

        /// <param name="dataFolder">The folder of the licence store and the trial record.</param>
        /// <param name="licenseServer">The licence server's address, or null when there is none.</param>
        public MethodOptions(string dataFolder, Uri licenseServer)
        {
            System.IO.Directory.CreateDirectory(dataFolder);
            storePath = Path.Combine(dataFolder, "license.json");
            trialPath = Path.Combine(dataFolder, "trial.json");
            this.licenseServer = licenseServer;
            Scheduler = new LicenseScheduler();
            InsertBuilder();
        }

        public event ControlManager LicenseApplied;
        public event ControlManager RemoteLicenseApplied;

        /// <summary>The timed re-checks of the current licence.</summary>
        public LicenseScheduler Scheduler { get; }

        /// <summary>The stored licence record.</summary>
        public LicenseStore OpenStub
        {
            get { return store; }
        }

        /// <summary>The trial record on disk, or null.</summary>
        public DiskHelper UpdateFunction
        {
            get { return DiskHelper.Load(trialPath); }
        }

        /// <summary>The effective mode last applied.</summary>
        public LicenseStatusMode SelectDockingPane
        {
            get { return store.agx; }
        }

        /// <summary>The licence server answered the last call.</summary>
        public bool OrderStub { get; private set; }

        /// <summary>Reads the licence store.</summary>
        public void InsertBuilder()
        {
            store = File.Exists(storePath) ? JsonConvert.DeserializeObject<LicenseStore>(File.ReadAllText(storePath)) ?? new LicenseStore() : new LicenseStore();
        }

        void SaveStore()
        {
            File.WriteAllText(storePath, JsonConvert.SerializeObject(store, Formatting.Indented));
        }

        /// <summary>Keeps a new licence so that it can be applied by its ID.</summary>
        public void CleanStub(AssistantFactory license)
        {
            licenses[license.ID] = license;
        }

        /// <summary>The local time at which to check a licence date.</summary>
        public DateTime DisconnectComponent(DateTime date)
        {
            return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        }

        public bool CanApplyLicenseKey(string licenseKey, out PluginSettings parsedKey, out string error)
        {
            return AssistantFactory.UpdateOptions(licenseKey, out parsedKey, out error);
        }

        public ILicense ValidateLicense()
        {
            var license = new AssistantFactory(this);
            license.OpenStub();
            return license;
        }

        public async Task<ILicense> ValidateLicenseKey(string licenseKey, string username, string email, string overuseOverride)
        {
            var license = new AssistantFactory(this);
            license.ViewBookmark(licenseKey, username);

            if (license.InvalidReason == InvalidReason.InvalidKeyString || license.InvalidReason == InvalidReason.WrongProduct)
                return license;

            try
            {
                var bundle = await InsertEmulator(license.LicenseKeyCode, username, email, false, overuseOverride).ConfigureAwait(false);
                license.UpdateFunction(bundle, license.LicenseKeyCode, username);
            }
            catch (Exception ex)
            {
                license.CleanXmlFile(ex);
            }

            return license;
        }

        public Task<ILicense> HandlePowerUpUrl(Uri uri)
        {
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            return ValidateLicenseKey(query["key"], query["name"], query["email"], null);
        }

        public void ApplyLicense(string licenseID, LicenseStatusMode effectiveMode)
        {
            var license = licenses[licenseID];

            lock (currentLock)
            {
                license.DisconnectComponent(effectiveMode);
                if (!license.Entitled)
                {
                    // an unentitled licence is Free to its callers, whatever mode was asked for or stored
                    license.SaveSelection(LicenseStatusMode.Free);
                    license.EffectiveMode = LicenseStatusMode.Free;
                    license.LockLicense();
                }
                current = license;
                SaveStore();
            }

            LicenseApplied?.Invoke(license);
        }

        public void ApplyLicenseOnRestart(string licenseID, LicenseStatusMode mode)
        {
            licenses[licenseID].DisableDockingPane(mode);
            SaveStore();
        }

        public void ContinueOveruse(string licenseID)
        {
            licenses[licenseID].ContinueOveruse();
        }

        public void RefreshFromServer(string licenseID)
        {
            licenses[licenseID].RefreshFromServer();
        }

        public ILicense ChangeEffectiveMode(LicenseStatusMode mode)
        {
            ApplyLicense(GetCurrent().ID, mode);
            return GetCurrent();
        }

        public ILicense GetCurrent()
        {
            lock (currentLock)
            {
                if (current == null)
                {
                    var license = ValidateLicense();
                    ApplyLicense(license.ID, store.agx == LicenseStatusMode.Unknown ? license.AttemptedMode : store.agx);
                }

                return current;
            }
        }

        public string[] GetDebugInfo(bool incBundleValues, bool includeKey)
        {
            return ((AssistantFactory)GetCurrent()).Allocate(incBundleValues, includeKey);
        }

        /// <summary>A licence checked with the server in the background: it becomes the current one.</summary>
        public void PrintOutline(AssistantFactory license)
        {
            ApplyLicense(license.ID, store.agx == LicenseStatusMode.Unknown ? license.AttemptedMode : store.agx);
            RemoteLicenseApplied?.Invoke(license);
        }

        /// <summary>Checks a stored key with the licence server in the background.</summary>
        public async void IncreaseConfig(string licenseKey, string username, string email)
        {
            var license = await ValidateLicenseKey(licenseKey, username, email, null).ConfigureAwait(false);
            PrintOutline((AssistantFactory)license);
        }

        /// <summary>Asks the licence server for the bundle of a key.</summary>
        public async Task<ComponentContext> InsertEmulator(string licenseKey, string username, string email, bool privacyMode, string overuseOverride)
        {
            var request = new Dictionary<string, object>
            {
                { "LicenseKey", licenseKey },
                { "Username", username },
                { "Email", email },
                { "PrivacyMode", privacyMode },
                { "OveruseOverride", overuseOverride },
                { "MachineID", FormFactory.ProductInfo.Allocate },
                { "Version", FormFactory.JoinDisk.Allocate },
            };

            var answer = await CallServer("bundle", request).ConfigureAwait(false);
            return ComponentContext.SaveSolution(answer, AssistantFactory.BundleKey, true);
        }

        /// <summary>Tells the licence server about a licence session (released when silent); returns its answer.</summary>
        public Task<string> DisableDockingPane(string sessionID, bool silent)
        {
            return CallServer("session", new Dictionary<string, object> { { "SessionID", sessionID }, { "Release", silent } });
        }

        async Task<string> CallServer(string path, Dictionary<string, object> request)
        {
            if (licenseServer == null)
                throw new InvalidOperationException("No license server is set.");

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                HttpResponseMessage response;
                try
                {
                    response = await http.PostAsync(new Uri(licenseServer, path), new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    OrderStub = true;
                }
                catch (Exception)
                {
                    OrderStub = false;
                    throw;
                }

                var answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(answer);

                return answer;
            }
        }
    }

    /// <summary>The stored licence record: key, registrant, bundle and the last effective mode.</summary>
    public class LicenseStore
    {
        [JsonProperty("LicenseKey")]
        public string activeData;

        [JsonProperty("Username")]
        public string firstContainer;

        [JsonProperty("Email")]
        public string sessionCache;

        [JsonProperty("Bundle")]
        public string agw;

        [JsonProperty("EffectiveMode")]
        public LicenseStatusMode agx;

        /// <summary>A bundle is stored.</summary>
        [JsonIgnore]
        public bool Allocate
        {
            get { return !string.IsNullOrEmpty(agw); }
        }

        /// <summary>A key is stored.</summary>
        [JsonIgnore]
        public bool LoadSolution
        {
            get { return !string.IsNullOrEmpty(activeData); }
        }
    }

    /// <summary>Runs the licence re-checks at their times, one per name.</summary>
    public class LicenseScheduler
    {
        static readonly TimeSpan longestWait = TimeSpan.FromDays(30);
        readonly Dictionary<string, Timer> timers = new Dictionary<string, Timer>();

        /// <summary>Runs <paramref name="action"/> at <paramref name="when"/> (local time), in place of the check of the same name.</summary>
        public void Allocate(DateTime when, Action action, string name)
        {
            var wait = when - DateTime.Now;
            if (wait < TimeSpan.Zero)
                wait = TimeSpan.Zero;

            lock (timers)
            {
                if (timers.TryGetValue(name, out var old))
                    old.Dispose();

                timers[name] = wait > longestWait
                    ? new Timer(_ => Allocate(when, action, name), null, longestWait, Timeout.InfiniteTimeSpan)
                    : new Timer(_ => action(), null, wait, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Drops every check.</summary>
        public void SelectDockingPane()
        {
            lock (timers)
            {
                foreach (var timer in timers.Values)
                    timer.Dispose();
                timers.Clear();
            }
        }
    }
}
