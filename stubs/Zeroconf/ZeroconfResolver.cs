// Stand-in for the Zeroconf library (mDNS / DNS-SD browsing), which no registry serves: the members the
// project calls. It sends real mDNS queries (UDP, to ZeroconfResolver.MulticastEndPoint, by default the mDNS
// group 224.0.0.251:5353, from an ephemeral port so responders answer by unicast) and reads the answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
        private const string ServicesQuery = "_services._dns-sd._udp.local.";
        private const ushort TypeA = 1, TypePtr = 12, TypeSrv = 33;

        /// <summary>Where the queries go.</summary>
        public static IPEndPoint MulticastEndPoint = new IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353);

        /// <summary>
        /// Asks for the service types announced on the network (DNS-SD service enumeration): a lookup of each
        /// service type to the addresses of the hosts that announce it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime, int retries = 2, int retryDelayMilliseconds = 2000, Action<string, string> callback = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            await Query(new[] { ServicesQuery }, scanTime, retries, retryDelayMilliseconds, (records, from) =>
            {
                foreach (Record record in records.Where(r => r.Type == TypePtr && r.Name.Equals(ServicesQuery, StringComparison.OrdinalIgnoreCase)))
                {
                    KeyValuePair<string, string> pair = new KeyValuePair<string, string>(record.Target, from.ToString());
                    if (!found.Contains(pair))
                    {
                        found.Add(pair);
                        callback?.Invoke(pair.Key, pair.Value);
                    }
                }
            }, cancellationToken);
            return found.ToLookup(p => p.Key, p => p.Value);
        }

        /// <summary>Asks for the instances of the given service types; one host per answering address.</summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime, int retries = 2, int retryDelayMilliseconds = 2000, Action<IZeroconfHost> callback = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            string[] names = protocols.ToArray();
            Dictionary<string, ZeroconfHost> hosts = new Dictionary<string, ZeroconfHost>();
            await Query(names, scanTime, retries, retryDelayMilliseconds, (records, from) =>
            {
                Record instance = records.FirstOrDefault(r => r.Type == TypePtr && names.Contains(r.Name, StringComparer.OrdinalIgnoreCase));
                if (instance == null)
                    return;
                Record address = records.FirstOrDefault(r => r.Type == TypeA);
                string ip = address != null ? address.Target : from.ToString();
                if (hosts.ContainsKey(ip))
                    return;
                Record service = records.FirstOrDefault(r => r.Type == TypeSrv);
                ZeroconfHost host = new ZeroconfHost
                {
                    DisplayName = instance.Target.Split('.')[0],
                    Id = service != null ? service.Target : ip,
                    IPAddress = ip,
                    Services = records.Where(r => r.Type == TypePtr).Select(r => r.Name).Distinct().ToList()
                };
                hosts.Add(ip, host);
                callback?.Invoke(host);
            }, cancellationToken);
            return hosts.Values.ToList();
        }

        /// <summary>Sends a PTR query for the names (retries times, retryDelay apart) and hands each answer on, for scanTime after each send.</summary>
        private static async Task Query(string[] names, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<List<Record>, IPAddress> onAnswer, CancellationToken cancellationToken)
        {
            IPEndPoint target = MulticastEndPoint;
            byte[] query = BuildQuery(names);
            using (UdpClient client = new UdpClient(target.AddressFamily))
            {
                for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(retryDelayMilliseconds, cancellationToken);
                    await client.SendAsync(query, query.Length, target);
                    using (CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        window.CancelAfter(scanTime);
                        try
                        {
                            while (true)
                            {
                                UdpReceiveResult result = await client.ReceiveAsync(window.Token);
                                List<Record> records = ParseAnswers(result.Buffer);
                                if (records != null)
                                    onAnswer(records, result.RemoteEndPoint.Address);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }
                }
            }
        }

        internal static byte[] BuildQuery(string[] names)
        {
            List<byte> message = new List<byte> { 0, 0, 0, 0, (byte)(names.Length >> 8), (byte)names.Length, 0, 0, 0, 0, 0, 0 };
            foreach (string name in names)
            {
                foreach (string label in name.TrimEnd('.').Split('.'))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(label);
                    message.Add((byte)bytes.Length);
                    message.AddRange(bytes);
                }
                message.Add(0);
                message.AddRange(new byte[] { 0, (byte)TypePtr, 0x80, 1 }); // PTR, class IN with the unicast-response bit
            }
            return message.ToArray();
        }

        internal sealed class Record
        {
            public string Name;
            public ushort Type;
            public string Target;
        }

        /// <summary>The answer and additional records of a response (PTR/SRV targets, A addresses), or null.</summary>
        internal static List<Record> ParseAnswers(byte[] data)
        {
            try
            {
                if (data.Length < 12 || (data[2] & 0x80) == 0)
                    return null;
                int questions = (data[4] << 8) | data[5];
                int records = ((data[6] << 8) | data[7]) + ((data[8] << 8) | data[9]) + ((data[10] << 8) | data[11]);
                int offset = 12;
                for (int i = 0; i < questions; i++)
                {
                    ReadName(data, ref offset);
                    offset += 4;
                }
                List<Record> result = new List<Record>();
                for (int i = 0; i < records; i++)
                {
                    Record record = new Record { Name = ReadName(data, ref offset) };
                    record.Type = (ushort)((data[offset] << 8) | data[offset + 1]);
                    int length = (data[offset + 8] << 8) | data[offset + 9];
                    offset += 10;
                    int rdata = offset;
                    if (record.Type == TypePtr)
                        record.Target = ReadName(data, ref rdata);
                    else if (record.Type == TypeSrv)
                    {
                        rdata += 6;
                        record.Target = ReadName(data, ref rdata);
                    }
                    else if (record.Type == TypeA && length == 4)
                        record.Target = new IPAddress(new[] { data[offset], data[offset + 1], data[offset + 2], data[offset + 3] }).ToString();
                    offset += length;
                    result.Add(record);
                }
                return result;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        private static string ReadName(byte[] data, ref int offset)
        {
            StringBuilder name = new StringBuilder();
            int position = offset;
            bool jumped = false;
            for (int hops = 0; hops < 64; hops++)
            {
                int length = data[position];
                if (length == 0)
                {
                    position++;
                    break;
                }
                if ((length & 0xC0) == 0xC0)
                {
                    int pointer = ((length & 0x3F) << 8) | data[position + 1];
                    if (!jumped)
                        offset = position + 2;
                    jumped = true;
                    position = pointer;
                    continue;
                }
                name.Append(Encoding.UTF8.GetString(data, position + 1, length)).Append('.');
                position += length + 1;
            }
            if (!jumped)
                offset = position;
            return name.ToString();
        }
    }
}
