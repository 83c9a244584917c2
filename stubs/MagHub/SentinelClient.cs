// Stand-in for MagHubClient.SentinelClient, the client a Sentinel agent keeps to the outside cloud hub.
// It talks to the in-memory hub stand-in (Hub.cs) that its configuration URL names; only the members the
// project calls.
using System;
using System.Threading.Tasks.Dataflow;
using MagHubShared;

namespace MagHubClient
{
    public class SentinelClient : IDisposable
    {
        private readonly MagHubConfigUrl configUrl;
        private readonly string machineID;
        private readonly ActionBlock<object> inbox;
        private Hub hub;

        public SentinelClient(MagHubConfigUrl configUrl, string machineID)
        {
            this.configUrl = configUrl;
            this.machineID = machineID;
            inbox = new ActionBlock<object>(m => MessageReceived?.Invoke(m));
        }

        public MagHubClientConnectionState ConnectionState { get; private set; }

        public string LastConnectionErrorMessage { get; private set; }

        public string SentinelUniqueID { get; private set; }

        public long SentinelID { get; private set; }

        /// <summary> A message from a Magneto controller (session commands, LND requests). </summary>
        public event Action<object> MessageReceived;

        public StreamConnectionResult Connect()
        {
            string error;
            SentinelInfo info = null;
            var target = Hub.Find(configUrl, out error);
            if (target != null && configUrl.Mode != MagHubConfigUrl.SentinelMode)
                error = "The configuration URL is not a sentinel's.";
            if (error == null)
                error = target.ConnectSentinel(configUrl, machineID, this, out info);
            hub = error == null ? target : null;
            if (info != null)
            {
                SentinelID = info.ID;
                SentinelUniqueID = info.UniqueID;
            }
            ConnectionState = error == null ? MagHubClientConnectionState.Connected : MagHubClientConnectionState.Failed;
            LastConnectionErrorMessage = error ?? "";
            return new StreamConnectionResult { IsConnected = error == null, ErrorMessage = error };
        }

        internal void Deliver(object message)
        {
            inbox.Post(message);
        }

        internal void Dropped(string reason)
        {
            hub = null;
            ConnectionState = MagHubClientConnectionState.Failed;
            LastConnectionErrorMessage = reason;
        }

        /// <summary> Sends a message to the Magneto controller it is for; false when the hub could not deliver it. </summary>
        public bool PostOutboundMessage(object message)
        {
            var target = hub;
            return target != null && target.FromSentinel(SentinelID, message);
        }

        public void Dispose()
        {
            hub?.Disconnect(this);
            hub = null;
            ConnectionState = MagHubClientConnectionState.NotConnected;
        }
    }
}
