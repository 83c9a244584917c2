// Replacement for the Zeroconf library (mDNS / DNS-SD browsing), which no registry serves: the members the
// project calls, handed on to the served Makaretu.Dns.Multicast (its MulticastService sends the mDNS queries
// on the network interfaces ZeroconfResolver.NetworkInterfaces picks and reads the answers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>A host that answered a query.</summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }

        string Id { get; }

        string IPAddress { get; }

        IReadOnlyList<string> Services { get; }
    }

    internal class ZeroconfHost : IZeroconfHost
    {
        public string DisplayName { get; set; }

        public string Id { get; set; }

        public string IPAddress { get; set; }

        public IReadOnlyList<string> Services { get; set; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>Picks the network interfaces the queries go out on from the package's (those up, not loopback); null: all of them.</summary>
        public static Func<IEnumerable<NetworkInterface>, IEnumerable<NetworkInterface>> NetworkInterfaces;

        /// <summary>
        /// Asks for the service types announced on the network (DNS-SD service enumeration): a lookup of each
        /// service type to the addresses of the hosts that announce it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime, int retries = 2, int retryDelayMilliseconds = 2000, Action<string, string> callback = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            await Query(new[] { ServiceDiscovery.ServiceName }, scanTime, retries, retryDelayMilliseconds, (records, from) =>
            {
                foreach (PTRRecord record in records.OfType<PTRRecord>().Where(r => r.Name == ServiceDiscovery.ServiceName))
                {
                    KeyValuePair<string, string> pair = new KeyValuePair<string, string>(record.DomainName.ToString(), from.ToString());
                    lock (found)
                    {
                        if (found.Contains(pair))
                            continue;
                        found.Add(pair);
                    }
                    callback?.Invoke(pair.Key, pair.Value);
                }
            }, cancellationToken);
            return found.ToLookup(p => p.Key, p => p.Value);
        }

        /// <summary>Asks for the instances of the given service types; one host per answering address.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime, int retries = 2, int retryDelayMilliseconds = 2000, Action<IZeroconfHost> callback = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            DomainName[] names = protocols.Select(p => new DomainName(p)).ToArray();
            Dictionary<string, ZeroconfHost> hosts = new Dictionary<string, ZeroconfHost>();
            await Query(names, scanTime, retries, retryDelayMilliseconds, (records, from) =>
            {
                PTRRecord instance = records.OfType<PTRRecord>().FirstOrDefault(r => names.Contains(r.Name));
                if (instance == null)
                    return;
                ARecord address = records.OfType<ARecord>().FirstOrDefault();
                string ip = address != null ? address.Address.ToString() : from.ToString();
                SRVRecord service = records.OfType<SRVRecord>().FirstOrDefault();
                ZeroconfHost host = new ZeroconfHost
                {
                    DisplayName = instance.DomainName.Labels[0],
                    Id = service != null ? service.Target.ToString() : ip,
                    IPAddress = ip,
                    Services = records.OfType<PTRRecord>().Select(r => r.Name.ToString()).Distinct().ToList()
                };
                lock (hosts)
                {
                    if (hosts.ContainsKey(ip))
                        return;
                    hosts.Add(ip, host);
                }
                callback?.Invoke(host);
            }, cancellationToken);
            return hosts.Values.ToList();
        }

        /// <summary>Sends a PTR query for the names (retries times, retryDelay apart) and hands each answer's records on, for scanTime after each send.</summary>
        private static async Task Query(DomainName[] names, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<List<ResourceRecord>, IPAddress> onAnswer, CancellationToken cancellationToken)
        {
            using (MulticastService mdns = new MulticastService(NetworkInterfaces))
            {
                mdns.AnswerReceived += (sender, e) => onAnswer(e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList(), e.RemoteEndPoint.Address);
                mdns.Start();
                for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(retryDelayMilliseconds, cancellationToken);
                    Message query = new Message();
                    query.Questions.AddRange(names.Select(name => new Question { Name = name, Type = DnsType.PTR }));
                    mdns.SendQuery(query);
                    await Task.Delay(scanTime, cancellationToken);
                }
            }
        }
    }
}
