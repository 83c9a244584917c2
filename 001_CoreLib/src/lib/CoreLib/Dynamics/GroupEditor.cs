/*
 * Sweeps the IPv4 subnets of the machine's active interfaces with a caller-supplied ping method
 * and streams each reply into a dataflow buffer. GetActiveInterfaces selects interfaces that are
 * up, not loopback and have an IPv4 gateway. GetScanTargets expands each of their IPv4 addresses
 * into the addresses to probe, each paired with that local source. JoinDisk repeats whole sweeps
 * in a background task for as long as the settings callback returns a value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Utils;

namespace CoreLib
{
    public static class GroupEditor
    {
        private class InterfaceInfo
        {
            public NetworkInterface NetworkInterface { get; set; }
            public UnicastIPAddressInformation[] IPAddresses { get; set; }
        }

        /// <summary>
        /// Returns the buffer at once while sweeps run in the background. The buffer completes when
        /// settings come back null, or when settings ask to cancel and the previous sweep posted a
        /// result for every target. It faults if the loop throws, including when the delay is
        /// cancelled.
        /// </summary>
        public static BufferBlock<TreeNodeProvider> JoinDisk(Func<PaneContext> getSettings,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var results = new BufferBlock<TreeNodeProvider>();
            var pending = new List<Task<bool>>();
            InterfaceInfo[] interfaces = GetActiveInterfaces().ToArray();
            // GetScanTargets is a lazy iterator, so every Count() and Select below enumerates the
            // interfaces' addresses again.
            IEnumerable<Tuple<IPAddress, IPAddress>> targets = GetScanTargets(interfaces);
            var stopSignal = new ManualResetEventSlim();
            Task.Run(async () =>
            {
                try
                {
                PaneContext settings;
                while ((settings = getSettings()) != null)
                {
                    // Waits for the previous sweep's posts; on the first pass the list is empty
                    // and postedCount is 0.
                    bool[] posted = await Task.WhenAll(pending);

                    int postedCount = posted.Count(i => i);
                    foreach (Task<bool> task in pending)
                        task.Dispose();

                    pending.Clear();

                    // Example: with 254 targets and 254 accepted posts in the last round, 254 −
                    // 254 = 0 is below 1, so the buffer completes; if any post was refused,
                    // another sweep runs first.
                    if (settings.Cancel && targets.Count() - postedCount < 1)
                    {
                        results.Complete();
                        return;
                    }


                    if (settings.DelayMS > 0)
                        await Task.Delay(settings.DelayMS, cancellationToken);

                    // Creates one task per target, and each continuation posts the reply and
                    // yields whether the buffer accepted it, which the next pass counts.
                    pending =
                        targets
                            .Select(
                                i =>
                                    Task.Run(
                                        () =>
                                            Ping(i.Item1, i.Item2, (int)settings.TimeoutMS, settings.RetryCount, settings.TreeNodeProviderOptions, settings.Method),
                                        cancellationToken)
                                        .ContinueWith(t => results.Post(t.Result), cancellationToken))
                            .ToList();


                    foreach (Task<bool> continuation in pending)
                    {
                        bool wasStopped = stopSignal.IsSet;
                        await continuation;
                        if (!wasStopped && stopSignal.IsSet)
                            break;
                    }
                }
                results.Complete();
                }
                catch (Exception ex)
                {
                    ((IDataflowBlock)results).Fault(ex);
                }
            });
            return results;
        }

        /// <summary> Pings the target from the source address through the ping method, trying again on no reply. </summary>
        private static TreeNodeProvider Ping(IPAddress target, IPAddress source, int timeoutMS, int retryCount, byte flags, PaneContext method)
        {
            TreeNodeProvider reply = null;
            // Makes up to retryCount + 1 attempts and stops at the first reply whose JoinDisk flag
            // is false; the last reply is returned either way. Each attempt blocks on the call's
            // Result, passing 64 and a zeroed 32-byte buffer with the other arguments.
            for (int attempt = 0; attempt <= retryCount; attempt++)
            {
                reply = method.JoinDisk(target, source, 64, flags, timeoutMS, new byte[32], CancellationToken.None).Result;
                if (!reply.JoinDisk)
                    break;
            }
            return reply;
        }

        private static IEnumerable<Tuple<IPAddress, IPAddress>> GetScanTargets(InterfaceInfo[] interfaces)
        {
            foreach (InterfaceInfo info in interfaces)
            {
                foreach (UnicastIPAddressInformation unicast in info.IPAddresses)
                {
                    IPAddress address = unicast?.Address;
                    byte[] addressBytes = address?.GetAddressBytes();
                    byte[] mask = unicast?.IPv4Mask?.GetAddressBytes();
                    if (addressBytes == null || mask == null)
                        continue;

                    bool[] maskBits = new BitArray(mask.Reverse().ToArray()).OfType<bool>().Reverse().ToArray();
                    int hostBits = maskBits.Length - maskBits.TakeWhile(i => i).Count();
                    foreach (IPAddress ip in Utils.NetworkLayoutConfigToken.RemoveAspect(address, hostBits))
                        yield return Tuple.Create(ip, address);
                }
            }
        }

        private static IEnumerable<InterfaceInfo> GetActiveInterfaces()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface t in interfaces)
            {
                if ((OperationalStatus.Up != t.OperationalStatus) ||
                    (t.NetworkInterfaceType == NetworkInterfaceType.Loopback))
                    continue;

                IPInterfaceProperties ip = t.GetIPProperties();
                if (!ip.GatewayAddresses.Any(i => i.Address.AddressFamily == AddressFamily.InterNetwork))
                    continue;

                var ipaddresses =
                    ip.UnicastAddresses.Where(i => i.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();

                if (ipaddresses.Count() == 0)
                    continue;

                var interfaceInfo = new InterfaceInfo
                {
                    NetworkInterface = t,
                    IPAddresses = ipaddresses
                };

                yield return interfaceInfo;
            }
        }
    }
}
