using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;

namespace Seldevel.Model
{
    /// <summary>
    /// The hosts of one collector: the target, the empty host (a hop without answer) and every
    /// host found on the way. Host IDs are given here: 0 is the empty host, 1 the target.
    /// </summary>
    public class Hosts
    {
        private readonly object sync = new object();
        private readonly Dictionary<int, WindowList> byHostID = new Dictionary<int, WindowList>();
        private int nextHostID = 2;
        private long lastUpdateNumber;

        public Hosts()
        {
            EmptyHost = new WindowList(0, string.Empty, IPAddress.None);
            byHostID[0] = EmptyHost;
        }

        public event DockingPaneSite HostNameChanged;
        public event Action<WindowList> HostCreated;
        public event AssistantQueue HostUpdated;

        public WindowList TargetHost { get; private set; }

        public WindowList EmptyHost { get; private set; }

        public long LastUpdateNumber => Interlocked.Read(ref lastUpdateNumber);

        public int Count
        {
            get { lock (sync) return byHostID.Count; }
        }

        public void SetTargetHost(WindowList host)
        {
            lock (sync)
            {
                if (host.HostID < 1)
                    host.HostID = 1;
                byHostID[host.HostID] = host;
                nextHostID = Math.Max(nextHostID, host.HostID + 1);
                TargetHost = host;
            }
            HostCreated?.Invoke(host);
        }

        /// <summary> Adds a host read back from storage, keeping its ID. </summary>
        public void AddHostWithKnownID(WindowList host)
        {
            lock (sync)
            {
                byHostID[host.HostID] = host;
                nextHostID = Math.Max(nextHostID, host.HostID + 1);
                if (host.HostID == 1)
                    TargetHost = host;
            }
        }

        public void ReplaceEmptyHost(WindowList host)
        {
            lock (sync)
            {
                host.HostID = 0;
                EmptyHost = host;
                byHostID[0] = host;
            }
        }

        /// <summary>
        /// The host that answered from the address: one of the candidates (hosts already at that hop),
        /// else a known host with the address, else a new host whose name is then looked up.
        /// </summary>
        public WindowList GetOrAddHost(PartitionConverter dnsResolver, string hostName, IPAddress address, string aliasName, List<WindowList> candidates)
        {
            WindowList host = candidates?.FirstOrDefault(h => h != null && h.Allocate(address));
            if (host != null)
                return host;

            lock (sync)
            {
                host = byHostID.Values.FirstOrDefault(h => h.HostID > 0 && h.Allocate(address));
                if (host != null)
                    return host;

                host = new WindowList(nextHostID++, hostName, address, aliasName);
                byHostID[host.HostID] = host;
                host.UpdateNumber = Interlocked.Increment(ref lastUpdateNumber);
            }

            HostCreated?.Invoke(host);

            if (string.IsNullOrEmpty(hostName))
                BeginResolveDnsName(dnsResolver, host);

            return host;
        }

        public WindowList GetHostByHostID(int hostID)
        {
            lock (sync)
            {
                byHostID.TryGetValue(hostID, out var host);
                return host;
            }
        }

        public WindowList GetByDbID(int dbID)
        {
            lock (sync)
                return byHostID.Values.FirstOrDefault(h => h.DbID == dbID);
        }

        public WindowList FindHostByIP(IPAddress address)
        {
            lock (sync)
                return byHostID.Values.FirstOrDefault(h => h.HostID > 0 && h.Allocate(address));
        }

        public List<WindowList> GetHostsCopy()
        {
            lock (sync)
                return byHostID.Values.ToList();
        }

        public int[] GetHostDbIDs()
        {
            lock (sync)
                return byHostID.Values.Where(h => h.DbID > 0).Select(h => h.DbID).ToArray();
        }

        public void SetIPAddress(WindowList host, IPAddress address)
        {
            host.IPAddress = address;
            OnHostUpdated(host);
        }

        public void SetAliasName(WindowList host, string aliasName)
        {
            host.AliasName = aliasName;
            OnHostUpdated(host);
            HostNameChanged?.Invoke(new ProcessService(host));
        }

        /// <summary> Looks the host's name up in the background, then reports it. </summary>
        public Task BeginResolveDnsName(PartitionConverter dnsResolver, WindowList host)
        {
            if (dnsResolver == null || host == null || host.IPAddress == null || host.IsEmpty())
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                string[] names;
                try
                {
                    names = dnsResolver.JoinDisk(host.IPAddress, false);
                }
                catch
                {
                    names = new string[0];
                }

                var name = names.FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? string.Empty;
                if (name == host.HostName)
                    return;

                host.HostName = name;
                OnHostUpdated(host);
                HostNameChanged?.Invoke(new ProcessService(host));
            });
        }

        private void OnHostUpdated(WindowList host)
        {
            var updateNumber = Interlocked.Increment(ref lastUpdateNumber);
            host.UpdateNumber = updateNumber;
            HostUpdated?.Invoke(host, updateNumber);
        }
    }
}
