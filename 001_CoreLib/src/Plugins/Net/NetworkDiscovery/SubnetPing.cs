using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
    /// <summary>
    /// The subnet ping of local network discovery (GroupEditor's sweep settings and ping method): one ICMP echo
    /// to each address of this machine's networks per sweep, through the system's ping.
    /// </summary>
    public class SubnetPing : PaneContext
    {
        public bool Cancel { get { return true; } }
        public int DelayMS { get { return 0; } }
        public double TimeoutMS { get { return 1000; } }
        public int RetryCount { get { return 1; } }
        public byte TreeNodeProviderOptions { get { return 0; } }
        public PaneContext Method { get { return this; } }

        /// <summary> Pings synchronously (the sweep calls it from its own tasks and waits for the result). </summary>
        public Task<TreeNodeProvider> JoinDisk(IPAddress dstAddr, IPAddress srcAddr, byte maxTTL, byte flags, int timeout, byte[] payload, CancellationToken cancellationToken)
        {
            using (var ping = new Ping())
            {
                PingReply reply = ping.Send(dstAddr, timeout, payload, new PingOptions(maxTTL, true));
                if (reply.Status != IPStatus.Success)
                    return Task.FromResult(new TreeNodeProvider(dstAddr, reply.Status.ToString()));
                return Task.FromResult(new TreeNodeProvider(dstAddr, reply.Address, TimeSpan.FromMilliseconds(reply.RoundtripTime), reply.Status.ToString()));
            }
        }

        public void Dispose()
        {
        }
    }
}
