// Stand-in for the outside "Magnethub" cloud hub (not rebuilt here): an in-memory hub per configuration-URL
// address, reachable only at this machine's own address. It keeps what the hub would keep: registered
// Magneto controllers, the sentinels of each with their names, keys and online state, the configuration
// links it issued, LND requests and sessions (counted when the sentinel's create result comes back); it
// routes messages between the connected Magneto and Sentinel clients. Nothing is sent over a network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Messaging.Messages.ClientMessages;

namespace MagHubClient
{
    internal sealed class Hub
    {
        internal sealed class Magneto
        {
            public string UniqueID, Key, Name, LicenseKey, MachineID;
        }

        internal sealed class Sentinel
        {
            public SentinelInfo Info;
            public string MagnetoUniqueID;
        }

        private static readonly ConcurrentDictionary<string, Hub> hubs = new ConcurrentDictionary<string, Hub>(StringComparer.OrdinalIgnoreCase);

        private readonly object sync = new object();
        private readonly Dictionary<string, Magneto> magnetos = new Dictionary<string, Magneto>();
        private readonly Dictionary<long, Sentinel> sentinels = new Dictionary<long, Sentinel>();
        private readonly Dictionary<string, string> autoLinkTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, long> autoRegistered = new Dictionary<string, long>();
        private readonly Dictionary<string, LndRequestMessage> lndRequests = new Dictionary<string, LndRequestMessage>();
        private readonly Dictionary<long, Dictionary<long, string>> sessions = new Dictionary<long, Dictionary<long, string>>();
        private readonly List<MagnetoClient> magnetoClients = new List<MagnetoClient>();
        private readonly Dictionary<long, SentinelClient> sentinelClients = new Dictionary<long, SentinelClient>();
        private long nextSentinelID;
        private long nextSessionID;

        private Hub(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        /// <summary> The hub a configuration URL names; null with a message when it is not this machine. </summary>
        public static Hub Find(MagHubConfigUrl url, out string error)
        {
            error = null;
            if (url == null || string.IsNullOrEmpty(url.HubAddress))
            {
                error = "No hub configuration URL is set.";
                return null;
            }
            if (!IsThisMachine(url.Host))
            {
                error = "The hub at " + url.HubAddress + " cannot be reached: the hub stand-in answers only at this machine's own address.";
                return null;
            }
            return hubs.GetOrAdd(url.HubAddress, a => new Hub(a));
        }

        private static bool IsThisMachine(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress ip;
            return IPAddress.TryParse(host, out ip) && IPAddress.IsLoopback(ip);
        }

        private static string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }

        private MagHubConfigUrl Url(string mode, string id, string key)
        {
            return new MagHubConfigUrl { HubAddress = Address, Mode = mode, UniqueID = id, Key = key };
        }

        // ---- Magneto controllers ----

        public MagHubConfigUrl RegisterMagneto(string licenseKey, string name, string machineID)
        {
            lock (sync)
            {
                var magneto = magnetos.Values.FirstOrDefault(m => m.LicenseKey == licenseKey && m.MachineID == machineID);
                if (magneto == null)
                {
                    magneto = new Magneto { UniqueID = Guid.NewGuid().ToString(), Key = NewKey(), LicenseKey = licenseKey, MachineID = machineID };
                    magnetos.Add(magneto.UniqueID, magneto);
                }
                magneto.Name = name;
                return Url(MagHubConfigUrl.MagnetoMode, magneto.UniqueID, magneto.Key);
            }
        }

        public string ConnectMagneto(MagHubConfigUrl url, MagnetoClient client)
        {
            lock (sync)
            {
                Magneto magneto;
                if (url.UniqueID == null || !magnetos.TryGetValue(url.UniqueID, out magneto))
                    return "The hub knows no Magneto controller " + url.UniqueID + ".";
                if (magneto.Key != url.Key)
                    return "The hub refused the Magneto controller's key.";
                magnetoClients.Add(client);
                return null;
            }
        }

        public void Disconnect(MagnetoClient client)
        {
            lock (sync)
                magnetoClients.Remove(client);
        }

        public SentinelInfo[] GetClusterSentinels(string magnetoUniqueID)
        {
            lock (sync)
                return sentinels.Values.Where(s => s.MagnetoUniqueID == magnetoUniqueID).Select(s => Copy(s.Info)).ToArray();
        }

        private Sentinel Register(string magnetoUniqueID, string name)
        {
            var sentinel = new Sentinel
            {
                MagnetoUniqueID = magnetoUniqueID,
                Info = new SentinelInfo { ID = ++nextSentinelID, UniqueID = Guid.NewGuid().ToString(), Name = name, SecurityKey = NewKey() }
            };
            sentinels.Add(sentinel.Info.ID, sentinel);
            return sentinel;
        }

        public SentinelInfo CreateSentinel(string magnetoUniqueID, string name)
        {
            lock (sync)
                return Copy(Register(magnetoUniqueID, name).Info);
        }

        private Sentinel FindSentinel(string magnetoUniqueID, string uniqueID)
        {
            return sentinels.Values.FirstOrDefault(s => s.MagnetoUniqueID == magnetoUniqueID && s.Info.UniqueID == uniqueID);
        }

        public bool DeleteSentinel(string magnetoUniqueID, string uniqueID)
        {
            SentinelClient connected;
            lock (sync)
            {
                var sentinel = FindSentinel(magnetoUniqueID, uniqueID);
                if (sentinel == null)
                    return false;
                sentinels.Remove(sentinel.Info.ID);
                sessions.Remove(sentinel.Info.ID);
                sentinelClients.TryGetValue(sentinel.Info.ID, out connected);
                sentinelClients.Remove(sentinel.Info.ID);
            }
            connected?.Dropped("The sentinel was deleted from the hub.");
            return true;
        }

        public bool GetSentinelInfo(string magnetoUniqueID, long sentinelID, out int allSessions, out int associatedSessions, out SentinelInfo info)
        {
            lock (sync)
            {
                Sentinel sentinel;
                Dictionary<long, string> running;
                allSessions = associatedSessions = 0;
                info = null;
                if (!sentinels.TryGetValue(sentinelID, out sentinel) || sentinel.MagnetoUniqueID != magnetoUniqueID)
                    return false;
                if (sessions.TryGetValue(sentinelID, out running))
                {
                    allSessions = running.Count;
                    associatedSessions = running.Values.Count(m => m == magnetoUniqueID);
                }
                info = Copy(sentinel.Info);
                return true;
            }
        }

        public string GetSentinelConfigLink(string magnetoUniqueID, string uniqueID)
        {
            lock (sync)
            {
                var sentinel = FindSentinel(magnetoUniqueID, uniqueID);
                return sentinel == null ? null : Url(MagHubConfigUrl.SentinelMode, sentinel.Info.UniqueID, sentinel.Info.SecurityKey).ToString();
            }
        }

        public string GetAutoSentinelConfigLink(string magnetoUniqueID)
        {
            lock (sync)
            {
                var token = autoLinkTokens.FirstOrDefault(t => t.Value == magnetoUniqueID).Key;
                if (token == null)
                    autoLinkTokens.Add(token = NewKey(), magnetoUniqueID);
                return Url(MagHubConfigUrl.SentinelMode, null, token).ToString();
            }
        }

        // ---- Sentinels ----

        public string ConnectSentinel(MagHubConfigUrl url, string machineID, SentinelClient client, out SentinelInfo info)
        {
            info = null;
            lock (sync)
            {
                Sentinel sentinel;
                if (string.IsNullOrEmpty(url.UniqueID))
                {
                    string magnetoUniqueID;
                    if (url.Key == null || !autoLinkTokens.TryGetValue(url.Key, out magnetoUniqueID))
                        return "The hub refused the sentinel configuration link.";
                    long id;
                    var slot = url.Key + "/" + machineID;
                    if (!autoRegistered.TryGetValue(slot, out id) || !sentinels.TryGetValue(id, out sentinel))
                    {
                        sentinel = Register(magnetoUniqueID, machineID);
                        autoRegistered[slot] = sentinel.Info.ID;
                    }
                }
                else
                {
                    sentinel = sentinels.Values.FirstOrDefault(s => s.Info.UniqueID == url.UniqueID);
                    if (sentinel == null)
                        return "The hub knows no sentinel " + url.UniqueID + ".";
                    if (sentinel.Info.SecurityKey != url.Key)
                        return "The hub refused the sentinel's key.";
                }
                sentinel.Info.IsOnline = true;
                sentinelClients[sentinel.Info.ID] = client;
                info = Copy(sentinel.Info);
                return null;
            }
        }

        public void Disconnect(SentinelClient client)
        {
            lock (sync)
            {
                var entry = sentinelClients.FirstOrDefault(c => c.Value == client);
                if (entry.Value == null)
                    return;
                sentinelClients.Remove(entry.Key);
                Sentinel sentinel;
                if (sentinels.TryGetValue(entry.Key, out sentinel))
                    sentinel.Info.IsOnline = false;
            }
        }

        // ---- Messages ----

        /// <summary> A message from a Magneto controller to one of its sentinels. False when it could not be delivered. </summary>
        public bool FromMagneto(string magnetoUniqueID, object message)
        {
            var forSentinel = message as IMagnetoMessageForSentinel;
            if (forSentinel == null)
                return false;
            SentinelClient target;
            lock (sync)
            {
                Sentinel sentinel;
                if (!sentinels.TryGetValue(forSentinel.SentinelID, out sentinel) || sentinel.MagnetoUniqueID != magnetoUniqueID)
                    return false;
                var lnd = message as LndRequestMessage;
                if (lnd != null)
                    lndRequests[lnd.RequestGuid] = lnd;
                var create = message as CreateNewSessionMessage;
                if (create != null)
                    create.SessionID = ++nextSessionID;
                var forSession = message as IMagnetoMessageForSession;
                if (forSession != null)
                {
                    Dictionary<long, string> running;
                    if (!sessions.TryGetValue(forSentinel.SentinelID, out running))
                        sessions.Add(forSentinel.SentinelID, running = new Dictionary<long, string>());
                    if (message is CloseMessage)
                        running.Remove(forSession.SessionID);
                    else if (create == null)
                        running[forSession.SessionID] = magnetoUniqueID;
                }
                if (!sentinelClients.TryGetValue(forSentinel.SentinelID, out target))
                    return false;
            }
            target.Deliver(message);
            return true;
        }

        /// <summary> A message from a sentinel, relayed to the Magneto controller it is for. </summary>
        public bool FromSentinel(long sentinelID, object message)
        {
            List<MagnetoClient> targets;
            lock (sync)
            {
                Sentinel sentinel;
                if (!sentinels.TryGetValue(sentinelID, out sentinel))
                    return false;
                string magnetoUniqueID = sentinel.MagnetoUniqueID;
                LndRequestMessage request;
                var accepted = message as LndRequestAcceptedMessage;
                var data = message as LndDataMessage;
                var requestGuid = accepted != null ? accepted.RequestGuid : data != null ? data.RequestGuid : null;
                if (accepted != null || data != null)
                {
                    if (requestGuid == null || !lndRequests.TryGetValue(requestGuid, out request) || request.SentinelID != sentinelID)
                        return false;
                    magnetoUniqueID = request.MagnetoUniqueID ?? magnetoUniqueID;
                }
                var batch = message as BatchUpdateMessage;
                if (batch != null && !string.IsNullOrEmpty(batch.MagnetoUniqueID))
                    magnetoUniqueID = batch.MagnetoUniqueID;
                var created = message as CreateNewSessionResultMessage;
                if (created != null)
                {
                    Dictionary<long, string> running;
                    if (!sessions.TryGetValue(sentinelID, out running))
                        sessions.Add(sentinelID, running = new Dictionary<long, string>());
                    running[created.SessionID] = magnetoUniqueID;
                }
                targets = magnetoClients.Where(c => c.MagnetoUniqueID == magnetoUniqueID).ToList();
            }
            foreach (var target in targets)
                target.Deliver(message);
            return targets.Count > 0;
        }

        private static SentinelInfo Copy(SentinelInfo s)
        {
            return new SentinelInfo { ID = s.ID, UniqueID = s.UniqueID, Name = s.Name, IsOnline = s.IsOnline, SecurityKey = s.SecurityKey };
        }
    }
}
