using CoreLib;
using Remoting;
using System.Net;
using Utils;

namespace Seldevel.Model
{
    /// <summary>
    /// HostID is the same int field carried by ISummaryItem, ITraceEventArgs and the host-change
    /// args. PreferredName, FullDisplayName, ToText and IsEmpty are computed and carry no [Member]
    /// order.
    /// </summary>
    [Contract(1)]
    public interface IHost
    {
        /// <summary>
        /// The unique ID of the host.
        /// </summary>
        [Member(order: 1)]
        [ContextConverter]
        int HostID { get; set; }

        /// <summary>
        /// The IP address of the host.
        /// </summary>
        [Member(order: 2)]
        IPAddress IPAddress { get; set; }

        /// <summary>
        /// The resolved host name of the host.
        /// </summary>
        [Member(order: 3)]
        string HostName { get; set; }

        /// <summary>
        /// The custom alias name setup by the user of the host.
        /// </summary>
        [Member(order: 4)]
        string AliasName { get; set; }

        /// <summary>
        /// The preferred display name for the host.
        /// </summary>
        string PreferredName { get; }

        /// <summary>
        /// A formatting for the full "host name" based on the available data.
        /// </summary>
        string FullDisplayName { get; }

        /// <summary>
        /// Returns the IP address.
        /// </summary>
        /// <returns></returns>
        string ToText();

        /// <summary>
        /// Returns true if all data contained in the host is empty/missing.
        /// </summary>
        /// <returns></returns>
        bool IsEmpty();
    }
}
