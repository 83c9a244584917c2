using System;
using System.Threading.Tasks;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Settings.Server;

namespace Seldevel.Controller
{
    /// <summary>
    /// The service's side of the cloud hub: keeps the Magneto (controller) and Sentinel (agent) clients as the
    /// cloud settings say, registers the controller from a licence, tests configuration URLs, and answers
    /// on the sentinel side what is sent to it. The hub's address always comes from the settings' ConfigUrl.
    /// </summary>
    public partial class MagHubService : IDisposable
    {
        private readonly object sync = new object();
        private readonly Action saveCloudSettings;
        private readonly string machineID;
        private CloudServerSettings cloudSettings;
        private MagHubConfigUrl magnetoUrl;
        private MagHubConfigUrl sentinelUrl;

        /// <param name="cloudSettings">The cloud part of the server settings.</param>
        /// <param name="saveCloudSettings">Saves the server settings after this service changed the cloud part.</param>
        /// <param name="machineID">This machine's ID.</param>
        public MagHubService(CloudServerSettings cloudSettings, Action saveCloudSettings, string machineID)
        {
            this.cloudSettings = cloudSettings;
            this.saveCloudSettings = saveCloudSettings;
            this.machineID = machineID;
        }

        public MagnetoClient MagnetoClient { get; private set; }

        public SentinelClient SentinelClient { get; private set; }

        /// <summary> Sentinel side: a controller asks for local network discovery (the LND part starts it). </summary>
        public event Action<LndRequestMessage> LndRequestReceived;

        /// <summary> Sentinel side: a controller stops a discovery. </summary>
        public event Action<LndStopMessage> LndStopReceived;

        /// <summary> Sentinel side: a controller asks for a new trace session (EmulatorOptions runs it and answers). </summary>
        public event Action<CreateNewSessionMessage> SessionRequested;

        /// <summary> Controller side: devices a sentinel found. </summary>
        public event Action<LndDataMessage> LndDataReceived;

        /// <summary> Takes the given cloud settings as the ones to follow; with neither role on, the configuration URL is forgotten. </summary>
        public void UpdateCloudSettings(CloudServerSettings settings)
        {
            lock (sync)
            {
                cloudSettings = settings;
                if (!settings.IsMagnetoClient && !settings.IsSentinelClient && settings.ConfigUrl != null)
                {
                    settings.ConfigUrl = null;
                    saveCloudSettings?.Invoke();
                }
            }
        }

        /// <summary>
        /// Starts, keeps or stops the two clients as the cloud settings say. With reconnect, a client whose
        /// configuration URL changed or whose connection failed connects again, and a new sentinel configuration
        /// URL turns the agent on. The controller is only turned on by EnableMagnetoFromLicense.
        /// </summary>
        public void UpdateMagHubClients(bool reconnect = true)
        {
            lock (sync)
            {
                var url = MagHubConfigUrl.Parse(cloudSettings.ConfigUrl);
                if (reconnect && url != null && url.Mode == MagHubConfigUrl.SentinelMode && !cloudSettings.IsSentinelClient && url != sentinelUrl)
                {
                    cloudSettings.IsSentinelClient = true;
                    saveCloudSettings?.Invoke();
                }

                var wantedMagneto = cloudSettings.IsMagnetoClient && url != null && url.Mode == MagHubConfigUrl.MagnetoMode ? url : null;
                if (wantedMagneto == null)
                {
                    MagnetoClient?.Dispose();
                    MagnetoClient = null;
                }
                else if (MagnetoClient == null || (reconnect && (wantedMagneto != magnetoUrl || MagnetoClient.ConnectionState != MagHubClientConnectionState.Connected)))
                {
                    MagnetoClient?.Dispose();
                    MagnetoClient = new MagnetoClient(wantedMagneto);
                    MagnetoClient.MessageReceived += OnMagnetoMessage;
                    MagnetoClient.Connect();
                    magnetoUrl = wantedMagneto;
                }

                var wantedSentinel = cloudSettings.IsSentinelClient && url != null && url.Mode == MagHubConfigUrl.SentinelMode ? url : null;
                if (wantedSentinel == null)
                {
                    SentinelClient?.Dispose();
                    SentinelClient = null;
                    if (reconnect)
                        sentinelUrl = url != null && url.Mode == MagHubConfigUrl.SentinelMode ? url : null;
                }
                else if (SentinelClient == null || (reconnect && (wantedSentinel != sentinelUrl || SentinelClient.ConnectionState != MagHubClientConnectionState.Connected)))
                {
                    SentinelClient?.Dispose();
                    SentinelClient = new SentinelClient(wantedSentinel, machineID);
                    SentinelClient.MessageReceived += OnSentinelMessage;
                    SentinelClient.Connect();
                    sentinelUrl = wantedSentinel;
                }
            }
        }

        /// <summary> Tries a configuration URL for a role: "Success" or why not. </summary>
        public Task<string> TestClientConnectionConfiguration(string configUrl, string machineID, MagHubConfigMode mode)
        {
            var url = MagHubConfigUrl.Parse(configUrl);
            var modeName = mode == MagHubConfigMode.Magneto ? MagHubConfigUrl.MagnetoMode : MagHubConfigUrl.SentinelMode;
            if (url == null || url.Mode != modeName)
                return Task.FromResult(MagHubCommunicationResult.InvalidConfiguration.ToString());

            StreamConnectionResult result;
            if (mode == MagHubConfigMode.Magneto)
            {
                using (var client = new MagnetoClient(url))
                    result = client.Connect();
            }
            else
            {
                var running = SentinelClient;
                if (running != null && url == sentinelUrl && running.ConnectionState == MagHubClientConnectionState.Connected)
                    return Task.FromResult(MagHubCommunicationResult.Success.ToString());
                using (var client = new SentinelClient(url, machineID))
                    result = client.Connect();
            }
            return Task.FromResult(result.IsConnected ? MagHubCommunicationResult.Success.ToString() : result.ErrorMessage);
        }

        /// <summary>
        /// Makes this machine the Magneto controller of its licence: a MagHubCommunicationResult name.
        /// A null licence key (no entitled, valid licence) is refused without asking the hub.
        /// </summary>
        public async Task<string> UpdateMagnetoLicense(string licenseKeyCode, string magnetoName, string machineID)
        {
            if (string.IsNullOrEmpty(licenseKeyCode))
                return MagHubCommunicationResult.NotLicensed.ToString();
            if (MagHubConfigUrl.Parse(cloudSettings.ConfigUrl) == null)
                return MagHubCommunicationResult.NotConfigured.ToString();
            try
            {
                return (await EnableMagnetoFromLicense(licenseKeyCode, magnetoName, machineID) ? MagHubCommunicationResult.Success : MagHubCommunicationResult.Refused).ToString();
            }
            catch (InvalidOperationException)
            {
                return MagHubCommunicationResult.Unreachable.ToString();
            }
        }

        /// <summary> Registers the licence's controller at the hub of the configuration URL and turns the controller role on. </summary>
        public async Task<bool> EnableMagnetoFromLicense(string licenseKeyCode, string magnetoName, string machineID)
        {
            if (string.IsNullOrEmpty(licenseKeyCode))
                return false;
            var hubUrl = MagHubConfigUrl.Parse(cloudSettings.ConfigUrl);
            if (hubUrl == null)
                return false;
            var url = await MagnetoClient.RegisterMagneto(hubUrl, licenseKeyCode, magnetoName, machineID);
            if (url == null)
                return false;
            lock (sync)
            {
                cloudSettings.ConfigUrl = url.ToString();
                cloudSettings.IsMagnetoClient = true;
                saveCloudSettings?.Invoke();
            }
            return true;
        }

        /// <summary> Leaves the hub as controller. </summary>
        public Task UnregisterMagnetoClient()
        {
            lock (sync)
            {
                MagnetoClient?.Dispose();
                MagnetoClient = null;
                magnetoUrl = null;
            }
            return Task.CompletedTask;
        }

        /// <summary> Leaves the hub as agent (the hub shows the sentinel offline). </summary>
        public Task UnregisterSentinelClient()
        {
            lock (sync)
            {
                SentinelClient?.Dispose();
                SentinelClient = null;
            }
            return Task.CompletedTask;
        }

        private void OnSentinelMessage(object message)
        {
            var client = SentinelClient;
            var request = message as LndRequestMessage;
            if (request != null)
            {
                var handler = LndRequestReceived;
                if (handler == null || client == null)
                    return;
                client.PostOutboundMessage(new LndRequestAcceptedMessage { SentinelID = client.SentinelID, MagnetoUniqueID = request.MagnetoUniqueID, RequestGuid = request.RequestGuid });
                handler(request);
                return;
            }
            var stop = message as LndStopMessage;
            if (stop != null)
            {
                LndStopReceived?.Invoke(stop);
                return;
            }
            var create = message as CreateNewSessionMessage;
            if (create != null)
            {
                SessionRequested?.Invoke(create);
                return;
            }
            var forSession = message as IMagnetoMessageForSession;
            if (forSession != null)
                OnSessionMessage(forSession);
        }

        private void OnMagnetoMessage(object message)
        {
            var data = message as LndDataMessage;
            if (data != null)
            {
                LndDataReceived?.Invoke(data);
                return;
            }
            var batch = message as BatchUpdateMessage;
            if (batch != null)
                OnBatchUpdate(batch);
        }

        /// <summary> Sentinel side: a session command for a session this agent runs (MagHubService.Collectors.cs). </summary>
        partial void OnSessionMessage(IMagnetoMessageForSession message);

        /// <summary> Controller side: new data of a session a sentinel runs (MagHubService.Collectors.cs). </summary>
        partial void OnBatchUpdate(BatchUpdateMessage message);

        public void Dispose()
        {
            UnregisterMagnetoClient();
            UnregisterSentinelClient();
        }
    }
}
