/*
 * Packet protocols ICMP, UDP and TCP, each with a lowercase Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace Seldevel.PacketGenerator
{
    public enum GenericPacketType
    {
        [Display(Name = "icmp")]
        ICMP,

        [Display(Name = "udp")]
        UDP,

        [Display(Name = "tcp")]
        TCP
    }
}
