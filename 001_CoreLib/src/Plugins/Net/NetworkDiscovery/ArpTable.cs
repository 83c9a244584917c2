using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace CoreLib
{
    /// <summary>
    /// The ARP table of this machine (Linux: /proc/net/arp): the IP and MAC address of each neighbour the
    /// kernel has resolved. Reading it sends nothing.
    /// </summary>
    public class ArpTable : NetworkSet
    {
        private readonly string path;

        public ArpTable(string path = "/proc/net/arp")
        {
            this.path = path;
        }

        public IList<ResourceSet> JoinDisk()
        {
            List<ResourceSet> entries = new List<ResourceSet>();
            if (!File.Exists(path))
                return entries;
            string[] lines = File.ReadAllLines(path);
            // IP address, HW type, Flags, HW address, Mask, Device; flags 0x0 = incomplete.
            for (int i = 1; i < lines.Length; i++)
            {
                string[] fields = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                IPAddress ip;
                if (fields.Length < 4 || !IPAddress.TryParse(fields[0], out ip))
                    continue;
                int flags;
                if (int.TryParse(fields[2].Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flags) && flags == 0)
                    continue;
                PhysicalAddress mac;
                if (!PhysicalAddress.TryParse(fields[3].Replace(':', '-').ToUpperInvariant(), out mac))
                    continue;
                entries.Add(new ResourceSet(ip, mac));
            }
            return entries;
        }
    }
}
