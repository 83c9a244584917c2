/*
 * Forwards sentinel requests from this remoting service to the MagnetoClient reached through
 * ReplaceControl, and reshapes the replies for callers. Several methods first check ReplaceControl
 * and its client and throw an exception whose text comes from MenuItemInfo.JoinDisk when either is
 * missing. Each then awaits one client call or message send. The link methods share one
 * convention: a false result flag becomes an exception carrying the returned message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Seldevel.Controller;
using Remoting;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace CoreLib
{
    public partial class EmulatorOptions : RemotableService, IPingServer, IDisposable
    {
        public async Task<bool> PolarizeQueue(long sentinelID, string requestGuid, bool useProtocolArp, bool useProtocolSsdp, bool useProtocolSubnetPing, bool useProtocolZeroconf)
        {
            var client = (ReplaceControl?.MagnetoClient) ?? throw new Exception(MenuItemInfo.JoinDisk(113001));
            // The reply is matched on RequestGuid, so acknowledgments for other requests are not
            // taken as this one's; the token is set to cancel after 10 seconds.
            var response = await client.SendMessageWithExpectedResponse<LndRequestAcceptedMessage>(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token, new LndRequestMessage()
            {
                SentinelID = sentinelID,
                MagnetoUniqueID = client.MagnetoUniqueID,
                RequestGuid = requestGuid,
                UseProtocolArp = useProtocolArp,
                UseProtocolSsdp = useProtocolSsdp,
                UseProtocolSubnetPing = useProtocolSubnetPing,
                UseProtocolZeroconf = useProtocolZeroconf
            }, (m) => m.RequestGuid == requestGuid);

            // True is returned once the matching acknowledgment has been awaited; the
            // acknowledgment's fields are not read.
            return true;
        }

        public async Task<bool> ToggleAction(long sentinelID, string requestGuid)
        {
            var client = (ReplaceControl?.MagnetoClient) ?? throw new Exception(MenuItemInfo.JoinDisk(113001));
            var lndStopMessage = new LndStopMessage()
            {
                SentinelID = sentinelID,
                MagnetoUniqueID = client.MagnetoUniqueID,
                RequestGuid = requestGuid,
            };

            // No reply is awaited here; the result is the dataflow SendAsync outcome, true when
            // the outbox queue accepts the stop message and false when it declines it.
            return await client.MagnetoMessageOutboxQueue.SendAsync(lndStopMessage);
        }

        public async Task<ClientSentinelInfo> RegisterConfigProvider(string name)
        {
            // The sentinel is created remotely first, and only the converted client-side form is
            // stored locally and returned.
            ClientSentinelInfo sentinel = ClientSentinelInfo.FromSentinelInfo(await (ReplaceControl?.MagnetoClient?.CreateSentinel(name)));

            // add to local settings
            var settings = SettingStorage.GetMagHubClientSettings();

            // The add and the save run under one lock on the settings object, so other code
            // locking the same instance cannot change the list between them.
            lock (settings)
            {
                settings.SentinelInfos.Add(sentinel);
                SettingStorage.SaveMagHubClientSettings(settings);
            }

            return sentinel;
        }

        public async Task RemoveSessionRecord(string sentinel)
        {
            if (ReplaceControl == null)
                throw new Exception(MenuItemInfo.JoinDisk(113066));

            if (ReplaceControl.MagnetoClient == null)
                throw new Exception(MenuItemInfo.JoinDisk(113125));

            await ReplaceControl.MagnetoClient.DeleteSentinel(sentinel);
        }

        public async Task<SentinelInfoWithSessionCounts> LoadFilterWithMagnetoSessionCounts(long sentinel)
        {
            // When DisableDockingPane() is true, default is returned at once and the client is
            // never contacted.
            if (DisableDockingPane())
                return default;

            if (ReplaceControl == null)
                throw new Exception(MenuItemInfo.JoinDisk(113066));

            if (ReplaceControl.MagnetoClient == null)
                throw new Exception(MenuItemInfo.JoinDisk(113125));

            // The tuple carries the count of all sessions, the count of associated sessions and
            // the sentinel info, in that order.
            var info = await ReplaceControl.MagnetoClient.GetSentinelInfo(sentinel);
            return new SentinelInfoWithSessionCounts()
            {
                AllSessions = info.Item1,
                AssociatedSessions = info.Item2,
                Info = ClientSentinelInfo.FromSentinelInfo(info.Item3)
            };
        }

        public async Task<string> SendMagicLink(string email, string magicLink)
        {
            if (ReplaceControl == null)
                throw new Exception(MenuItemInfo.JoinDisk(113066));

            if (ReplaceControl.MagnetoClient == null)
                throw new Exception(MenuItemInfo.JoinDisk(113125));

            var response = await ReplaceControl.MagnetoClient.SendMagicLink(email, magicLink);

            // Only the string in the second tuple slot is returned to the caller.
            return response.Item2;
        }

        public async Task<string> AssessPlugin()
        {
            bool result;
            string message;

            (result, message) = await (ReplaceControl?.MagnetoClient?.GetAutoSentinelConfigLink())!;

            // Callers therefore get either the link text or an exception whose message is the text
            // the client returned.
            if (result)
                return message;
            else
                throw new Exception(message);
        }

        /// <summary>
        /// Same pattern as the overload above, but the link is requested for the given repository.
        /// </summary>
        public async Task<string> AssessPlugin(string repository)
        {
            bool result;
            string message;

            (result, message) = await (ReplaceControl?.MagnetoClient?.GetSentinelConfigLink(repository))!;

            if (result)
                return message;
            else
                throw new Exception(message);
        }

        /// <summary>
        /// This sends the auto-config link for the repository instead of returning it, and signals
        /// failure the same way.
        /// </summary>
        public async Task<string> ConfigureAutopilot(string repository)
        {
            bool result;
            string message;

            (result, message) = await (ReplaceControl?.MagnetoClient?.SendSentinelAutoConfigLink(repository))!;

            if (result)
                return message;
            else
                throw new Exception(message);
        }
    }
}
