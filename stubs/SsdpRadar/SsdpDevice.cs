// Stand-in for the SsdpRadar library (SSDP device discovery), which no registry serves: the members the
// project calls. FinderService sends real SSDP M-SEARCH requests (UDP, to FinderService.SearchEndPoint,
// by default the SSDP multicast group 239.255.255.250:1900) and reads the devices' answers and their
// description documents.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;

namespace SsdpRadar
{
    /// <summary>A device that answered an SSDP search.</summary>
    public class SsdpDevice
    {
        /// <summary>The address the answer came from.</summary>
        public IPAddress RemoteEndPoint { get; set; }

        /// <summary>The SERVER header of the answer.</summary>
        public string Server { get; set; }

        /// <summary>The LOCATION header: the URL of the device description.</summary>
        public Uri Location { get; set; }

        /// <summary>The USN header.</summary>
        public string Usn { get; set; }

        /// <summary>The device description, when it could be read.</summary>
        public DeviceInfo Info { get; set; }
    }

    /// <summary>The device element of a UPnP device description.</summary>
    public class DeviceInfo
    {
        public string FriendlyName { get; set; }

        public string Manufacturer { get; set; }

        public string ModelName { get; set; }
    }

    public static class FinderService
    {
        /// <summary>Where the searches go.</summary>
        public static IPEndPoint SearchEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        /// <summary>
        /// Sends searchCount M-SEARCH requests, searchInterval apart, and posts each device that answers
        /// (once per address and USN) until timeout has passed; then completes the block.
        /// </summary>
        public static BufferBlock<SsdpDevice> StreamDevices(int searchCount, TimeSpan searchInterval, TimeSpan timeout, CancellationToken? cancellationToken = null)
        {
            BufferBlock<SsdpDevice> devices = new BufferBlock<SsdpDevice>();
            CancellationToken token = cancellationToken ?? CancellationToken.None;
            Task.Run(() => Search(devices, searchCount, searchInterval, timeout, token));
            return devices;
        }

        private static async Task Search(BufferBlock<SsdpDevice> devices, int searchCount, TimeSpan searchInterval, TimeSpan timeout, CancellationToken token)
        {
            IPEndPoint target = SearchEndPoint;
            HashSet<string> seen = new HashSet<string>();
            List<Task> lookups = new List<Task>();
            try
            {
                using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
                using (UdpClient client = new UdpClient(new IPEndPoint(target.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0)))
                {
                    stop.CancelAfter(timeout);
                    byte[] request = Encoding.ASCII.GetBytes(
                        "M-SEARCH * HTTP/1.1\r\n" +
                        "HOST: " + target + "\r\n" +
                        "MAN: \"ssdp:discover\"\r\n" +
                        "MX: " + Math.Max(1, (int)searchInterval.TotalSeconds) + "\r\n" +
                        "ST: ssdp:all\r\n\r\n");
                    Task sender = Task.Run(async () =>
                    {
                        for (int i = 0; i < searchCount && !stop.IsCancellationRequested; i++)
                        {
                            await client.SendAsync(request, request.Length, target);
                            await Task.Delay(searchInterval, stop.Token);
                        }
                    });
                    while (!stop.IsCancellationRequested)
                    {
                        UdpReceiveResult result = await client.ReceiveAsync(stop.Token);
                        SsdpDevice device = Parse(result.Buffer, result.RemoteEndPoint.Address);
                        if (device != null && seen.Add(device.RemoteEndPoint + " " + device.Usn))
                            lookups.Add(Describe(device, devices, stop.Token));
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (SocketException)
            {
            }
            finally
            {
                try
                {
                    await Task.WhenAll(lookups);
                }
                catch (Exception)
                {
                }
                devices.Complete();
            }
        }

        /// <summary>An HTTP/1.1 200 OK answer (or NOTIFY) to a search, or null.</summary>
        internal static SsdpDevice Parse(byte[] buffer, IPAddress from)
        {
            string[] lines = Encoding.ASCII.GetString(buffer).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || !(lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase) || lines[0].StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase)))
                return null;
            SsdpDevice device = new SsdpDevice { RemoteEndPoint = from };
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim().ToUpperInvariant();
                string value = line.Substring(colon + 1).Trim();
                Uri location;
                if (name == "SERVER")
                    device.Server = value;
                else if (name == "USN")
                    device.Usn = value;
                else if (name == "LOCATION" && Uri.TryCreate(value, UriKind.Absolute, out location))
                    device.Location = location;
            }
            return device;
        }

        /// <summary>Reads the device description at its LOCATION, then posts the device.</summary>
        private static async Task Describe(SsdpDevice device, BufferBlock<SsdpDevice> devices, CancellationToken token)
        {
            if (device.Location != null)
            {
                try
                {
                    using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                    {
                        XDocument description = XDocument.Parse(await http.GetStringAsync(device.Location, token));
                        XElement element = null;
                        foreach (XElement e in description.Descendants())
                        {
                            if (e.Name.LocalName == "device")
                            {
                                element = e;
                                break;
                            }
                        }
                        if (element != null)
                            device.Info = new DeviceInfo
                            {
                                FriendlyName = Child(element, "friendlyName"),
                                Manufacturer = Child(element, "manufacturer"),
                                ModelName = Child(element, "modelName")
                            };
                    }
                }
                catch (Exception)
                {
                }
            }
            devices.Post(device);
        }

        private static string Child(XElement element, string name)
        {
            foreach (XElement e in element.Elements())
                if (e.Name.LocalName == name)
                    return e.Value;
            return null;
        }
    }
}
