// Stand-in for the MacAddressVendorLookup library (MAC address prefix → vendor), which no registry serves:
// the members the project calls. The vendor table is the small OUI file that ships with it (oui.txt,
// embedded): one "XX:XX:XX<TAB>Organization" line per IEEE OUI prefix.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace MacAddressVendorLookup
{
    /// <summary>Reads the vendor table.</summary>
    public class MacVendorBinaryReader
    {
        private readonly Dictionary<string, MacVendorInfo> vendors = new Dictionary<string, MacVendorInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the table from a stream of OUI lines.</summary>
        public async Task Init(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length < 2 || line.StartsWith("#"))
                        continue;
                    string prefix = fields[0].Replace(":", "").Replace("-", "").Trim();
                    vendors[prefix] = new MacVendorInfo(prefix, fields[1].Trim());
                }
            }
        }

        internal MacVendorInfo Find(string prefix)
        {
            MacVendorInfo info;
            return vendors.TryGetValue(prefix, out info) ? info : null;
        }
    }

    /// <summary>The vendor of an OUI prefix.</summary>
    public class MacVendorInfo
    {
        public MacVendorInfo(string identifier, string organization)
        {
            Identifier = identifier;
            Organization = organization;
        }

        public string Identifier { get; }

        public string Organization { get; }
    }

    /// <summary>Finds the vendor of a MAC address by its first three bytes.</summary>
    public class AddressMatcher
    {
        private readonly MacVendorBinaryReader reader;

        public AddressMatcher(MacVendorBinaryReader reader)
        {
            this.reader = reader;
        }

        public MacVendorInfo FindInfo(PhysicalAddress macAddress)
        {
            if (macAddress == null)
                return null;
            byte[] bytes = macAddress.GetAddressBytes();
            if (bytes.Length < 3)
                return null;
            return reader.Find(BitConverter.ToString(bytes, 0, 3).Replace("-", ""));
        }
    }

    /// <summary>The OUI file that ships with the library.</summary>
    public static class ManufBinResource
    {
        public static Task<Stream> GetStream()
        {
            return Task.FromResult(typeof(ManufBinResource).Assembly.GetManifestResourceStream("MacAddressVendorLookup.oui.txt"));
        }
    }
}
