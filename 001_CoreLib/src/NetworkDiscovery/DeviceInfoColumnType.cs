/*
 * Device information columns, each carrying a Display name used as its label: IP, MAC address, MAC
 * vendor, host name, ping latency, protocols and description.
 */
using System.ComponentModel.DataAnnotations;

namespace Seldevel.NetworkDiscovery
{
    public enum DeviceInfoColumnType
    {
        [Display(Name = "IP")]
        IP,

        [Display(Name = "MAC Address")]
        MacAddr,

        [Display(Name = "MAC Vendor")]
        MacVender,

        [Display(Name = "Hostname")]
        Hostname,

        [Display(Name = "Ping")]
        PingLatency,

        [Display(Name = "Protocols")]
        Protocols,

        [Display(Name = "Description")]
        Descriptions,
    }
}
