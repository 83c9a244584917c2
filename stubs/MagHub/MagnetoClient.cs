// Stand-in for MagHubClient.MagnetoClient, the client a Magneto controller keeps to the outside cloud hub.
// It talks to the in-memory hub stand-in (Hub.cs) that its configuration URL names; only the members the
// project calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MagHubShared;

namespace MagHubClient
{
    public class MagnetoClient : IDisposable
    {
        private readonly MagHubConfigUrl configUrl;
        private readonly ActionBlock<object> inbox;
        private Hub hub;

        public MagnetoClient(MagHubConfigUrl configUrl)
        {
            this.configUrl = configUrl;
            MagnetoUniqueID = configUrl?.UniqueID;
            inbox = new ActionBlock<object>(m => MessageReceived?.Invoke(m));
            MagnetoMessageOutboxQueue = new BufferBlock<object>();
            MagnetoMessageOutboxQueue.LinkTo(new ActionBlock<object>(m => hub?.FromMagneto(MagnetoUniqueID, m)));
        }

        public MagHubClientConnectionState ConnectionState { get; private set; }

        public string LastConnectionErrorMessage { get; private set; }

        public string MagnetoUniqueID { get; private set; }

        /// <summary> Messages for the sentinels (session commands, LND requests); the hub routes them by SentinelID. </summary>
        public BufferBlock<object> MagnetoMessageOutboxQueue { get; private set; }

        /// <summary> A message relayed from a sentinel (LND answers and data, batch updates). </summary>
        public event Action<object> MessageReceived;

        /// <summary> Registers this machine at the hub as the Magneto controller of a licence; gives its configuration URL. </summary>
        public static Task<MagHubConfigUrl> RegisterMagneto(MagHubConfigUrl hubUrl, string licenseKeyCode, string magnetoName, string machineID)
        {
            string error;
            var target = Hub.Find(hubUrl, out error);
            if (target == null)
                return Task.FromException<MagHubConfigUrl>(new InvalidOperationException(error));
            return Task.FromResult(target.RegisterMagneto(licenseKeyCode, magnetoName, machineID));
        }

        public StreamConnectionResult Connect()
        {
            string error;
            var target = Hub.Find(configUrl, out error);
            if (target != null && configUrl.Mode != MagHubConfigUrl.MagnetoMode)
                error = "The configuration URL is not a Magneto controller's.";
            if (error == null)
                error = target.ConnectMagneto(configUrl, this);
            hub = error == null ? target : null;
            ConnectionState = error == null ? MagHubClientConnectionState.Connected : MagHubClientConnectionState.Failed;
            LastConnectionErrorMessage = error ?? "";
            return new StreamConnectionResult { IsConnected = error == null, ErrorMessage = error };
        }

        private Hub Connected()
        {
            var target = hub;
            if (target == null)
                throw new InvalidOperationException(string.IsNullOrEmpty(LastConnectionErrorMessage) ? "The Magneto client is not connected." : LastConnectionErrorMessage);
            return target;
        }

        internal void Deliver(object message)
        {
            inbox.Post(message);
        }

        /// <summary> Sends a message and waits for the first received message of type T that isResponse accepts. </summary>
        public async Task<T> SendMessageWithExpectedResponse<T>(CancellationToken cancellationToken, object message, Func<T, bool> isResponse) where T : class
        {
            var target = Connected();
            var response = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<object> handler = m =>
            {
                var typed = m as T;
                if (typed != null && isResponse(typed))
                    response.TrySetResult(typed);
            };
            MessageReceived += handler;
            try
            {
                using (cancellationToken.Register(() => response.TrySetCanceled(cancellationToken)))
                {
                    target.FromMagneto(MagnetoUniqueID, message);
                    return await response.Task;
                }
            }
            finally
            {
                MessageReceived -= handler;
            }
        }

        public Task<SentinelInfo[]> GetClusterSentinels()
        {
            return Task.FromResult(Connected().GetClusterSentinels(MagnetoUniqueID));
        }

        public Task<SentinelInfo> CreateSentinel(string name)
        {
            return Task.FromResult(Connected().CreateSentinel(MagnetoUniqueID, name));
        }

        public Task DeleteSentinel(string sentinelUniqueID)
        {
            if (!Connected().DeleteSentinel(MagnetoUniqueID, sentinelUniqueID))
                return Task.FromException(new InvalidOperationException("The hub knows no sentinel " + sentinelUniqueID + " of this controller."));
            return Task.CompletedTask;
        }

        public Task<(int, int, SentinelInfo)> GetSentinelInfo(long sentinelID)
        {
            int all, associated;
            SentinelInfo info;
            if (!Connected().GetSentinelInfo(MagnetoUniqueID, sentinelID, out all, out associated, out info))
                return Task.FromException<(int, int, SentinelInfo)>(new InvalidOperationException("The hub knows no sentinel " + sentinelID + " of this controller."));
            return Task.FromResult((all, associated, info));
        }

        /// <summary> The hub mails a link that opens a client connected to the sentinel. </summary>
        public Task<(bool, string)> SendMagicLink(string sentinelUniqueID, string destinationEmail)
        {
            var link = Connected().GetSentinelConfigLink(MagnetoUniqueID, sentinelUniqueID);
            return Task.FromResult(Mail(destinationEmail, link, "The hub knows no sentinel " + sentinelUniqueID + " of this controller."));
        }

        public Task<(bool, string)> GetSentinelConfigLink(string sentinelUniqueID)
        {
            var link = Connected().GetSentinelConfigLink(MagnetoUniqueID, sentinelUniqueID);
            return Task.FromResult(link == null ? (false, "The hub knows no sentinel " + sentinelUniqueID + " of this controller.") : (true, link));
        }

        public Task<(bool, string)> GetAutoSentinelConfigLink()
        {
            return Task.FromResult((true, Connected().GetAutoSentinelConfigLink(MagnetoUniqueID)));
        }

        public Task<(bool, string)> SendSentinelAutoConfigLink(string destinationEmail)
        {
            return Task.FromResult(Mail(destinationEmail, Connected().GetAutoSentinelConfigLink(MagnetoUniqueID), null));
        }

        private (bool, string) Mail(string destinationEmail, string link, string noLinkError)
        {
            if (link == null)
                return (false, noLinkError);
            if (string.IsNullOrWhiteSpace(destinationEmail) || destinationEmail.IndexOf('@') <= 0)
                return (false, "Not an e-mail address: " + destinationEmail);
            return (true, "The link was sent to " + destinationEmail + ".");
        }

        public void Dispose()
        {
            hub?.Disconnect(this);
            hub = null;
            ConnectionState = MagHubClientConnectionState.NotConnected;
            MagnetoMessageOutboxQueue.Complete();
        }
    }
}
