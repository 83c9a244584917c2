/*
 * Holds the details gathered for one network device, keyed by an IP address that is fixed at
 * construction: MAC address, MAC vendor, ping latency, protocol and description lists, and
 * hostname. Each mutable property's setter stores a value only when it counts as different. Where
 * a cached display string exists, the setter refreshes it and then raises that property's own
 * change event, so listeners can react one field at a time. SaveSolution returns a comparable
 * value for each DeviceInfoColumnType. ToString and UpdateOptions flatten the same data into one
 * formatted line or an ordered list of strings.
 */
using System.Net.NetworkInformation;
using System.Linq;
using Seldevel.NetworkDiscovery;
using Utils;
using System.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace CoreLib
{
    public class EmulatorSettings
    {
        /// <summary>
        /// The IP text is computed once here. Because the address is readonly, the cached text
        /// never goes stale. A null address throws at the ToString call.
        /// </summary>
        public EmulatorSettings(System.Net.IPAddress ipAddress)
        {
            this.ip = ipAddress;
            ipString = ipAddress.ToString();
        }

        /// <summary>
        /// Backs the JoinDisk event. The RemoveAspect setter invokes it after a new physical
        /// address is stored.
        /// </summary>
        private System.Action macAddressChanged;

        /// <summary>
        /// Subscription is lock-free. Each accessor reads the current delegate, builds a new one,
        /// and publishes it with Interlocked.CompareExchange only if the field still holds the
        /// delegate it read. Otherwise it retries with the value another thread wrote. Delegates
        /// are immutable, so a reference check is enough to detect a concurrent change. The other
        /// five events repeat this pattern.
        /// </summary>
        public event System.Action JoinDisk
        {
            add
            {
                var originalValue = macAddressChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref macAddressChanged, combined, comparand);
                    // CompareExchange returns what the field held before the call. If that equals
                    // comparand, this write landed; otherwise the loop runs again with the fresher
                    // value.
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = macAddressChanged;
                while (true)
                {
                    System.Action comparand = originalValue;
                    // comparand - value is null when the last handler is removed, and it is
                    // unchanged when value was never subscribed.
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref macAddressChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Backs Allocate, which the OrderStub setter raises.
        /// </summary>
        private System.Action macVendorChanged;

        public event System.Action Allocate
        {
            add
            {
                var originalValue = macVendorChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref macVendorChanged, combined, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = macVendorChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref macVendorChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Backs SelectDockingPane, which the UpdateFunction setter raises.
        /// </summary>
        private System.Action pingLatencyChanged;

        public event System.Action SelectDockingPane
        {
            add
            {
                var originalValue = pingLatencyChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref pingLatencyChanged, combined, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = pingLatencyChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref pingLatencyChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Backs ViewBookmark, which the OpenStub setter raises.
        /// </summary>
        private System.Action protocolsChanged;

        public event System.Action ViewBookmark
        {
            add
            {
                var originalValue = protocolsChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref protocolsChanged, combined, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = protocolsChanged;
                while (true)
                {
                    System.Action comparand = originalValue;
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref protocolsChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Backs LoadSolution, which the GenerateAction setter raises.
        /// </summary>
        private System.Action descriptionsChanged;

        public event System.Action LoadSolution
        {
            add
            {
                var originalValue = descriptionsChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref descriptionsChanged, combined, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = descriptionsChanged;
                while (true)
                {
                    System.Action comparand = originalValue;
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref descriptionsChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Backs ReplaceControl, which the OpenStore setter raises.
        /// </summary>
        private System.Action hostnameChanged;

        public event System.Action ReplaceControl
        {
            add
            {
                var originalValue = hostnameChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var combined = DialogStream.JoinDisk(comparand + value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref hostnameChanged, combined, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
            remove
            {
                var originalValue = hostnameChanged;
                while (true)
                {
                    var comparand = originalValue;
                    var remaining = DialogStream.JoinDisk(comparand - value);
                    originalValue = System.Threading.Interlocked.CompareExchange(ref hostnameChanged, remaining, comparand);
                    if ((object)originalValue == comparand)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value held for the given column, typed as IComparable. String columns return
        /// their cached display text. PingLatency returns the boxed float, which float.CompareTo
        /// orders below every number while it is still NaN. IP and any unlisted column fall through
        /// to OptionsSettingsConfigToken.Allocate(IP); its result must implement IComparable, or
        /// the cast throws InvalidCastException.
        /// </summary>
        public System.IComparable SaveSolution(Seldevel.NetworkDiscovery.DeviceInfoColumnType columnType)
        {
            switch (columnType)
            {
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.Descriptions:
                    return DescriptionsString;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.Hostname:
                    return OpenStore;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.MacAddr:
                    return MacAddressString;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.MacVender:
                    return OrderStub;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.PingLatency:
                    return UpdateFunction;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.Protocols:
                    return DiscoveryProtocolsString;
                case Seldevel.NetworkDiscovery.DeviceInfoColumnType.IP:
                default:
                    return (System.IComparable)Utils.OptionsSettingsConfigToken.Allocate(IP);
            }
        }

        private readonly System.Net.IPAddress ip;

        public System.Net.IPAddress IP
        {
            get { return ip; }
        }

        private readonly string ipString;

        public string IPString
        {
            get { return ipString; }
        }

        /// <summary>
        /// Display form of RemoveAspect, rebuilt only by that setter. It stays empty until a first
        /// address arrives.
        /// </summary>
        private string macAddressString = String.Empty;

        public string MacAddressString
        {
            get { return macAddressString; }
            private set { macAddressString = value; }
        }

        private System.Net.NetworkInformation.PhysicalAddress macAddress;

        public System.Net.NetworkInformation.PhysicalAddress RemoveAspect
        {
            get { return macAddress; }
            // Null is ignored, so the address cannot be cleared once set. PhysicalAddress.Equals
            // compares address bytes, so assigning an equal address in a new instance does not
            // raise JoinDisk.
            set
            {
                if (value == null)
                    return;

                if (macAddress == null || !macAddress.Equals(value))
                {
                    macAddress = value;
                    // Each byte is formatted with one format string, and the results are joined
                    // with a separator; both come from MenuItemInfo.JoinDisk. The display string
                    // is updated before the event fires, so handlers already see the new text.
                    MacAddressString = string.Join(MenuItemInfo.JoinDisk(3373), macAddress.GetAddressBytes().Select(addressByte => addressByte.ToString(MenuItemInfo.JoinDisk(108965))));
                    macAddressChanged?.Invoke();
                }
            }
        }

        private string macVendor = string.Empty;

        public string OrderStub
        {
            get { return macVendor; }
            set
            {
                // EditorHelper.JoinDisk decides whether the new vendor counts as a change. Only
                // when it does is the vendor stored and Allocate raised.
                if (EditorHelper.JoinDisk(macVendor, value))
                {
                    macVendor = value;
                    macVendorChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// NaN marks a latency that has not been set. UpdateOptions turns it into an empty string.
        /// </summary>
        private float pingLatency = float.NaN;

        public float UpdateFunction
        {
            get { return pingLatency; }
            set
            {
                // NaN never equals itself under !=, so assigning NaN while the field is already
                // NaN still stores it and raises SelectDockingPane.
                if (pingLatency != value)
                {
                    pingLatency = value;
                    pingLatencyChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Joined form of OpenStub, kept in step only by that setter.
        /// </summary>
        private string protocolsString = String.Empty;

        public string DiscoveryProtocolsString
        {
            get { return protocolsString; }
            private set { protocolsString = value; }
        }

        private string[] protocols;

        public string[] OpenStub
        {
            get { return protocols; }
            set
            {
                // Arrays are compared by reference. A new array with the same items counts as a
                // change, while editing the current array in place neither updates
                // DiscoveryProtocolsString nor raises ViewBookmark. Unlike GenerateAction, null is
                // not screened out here, and String.Join throws ArgumentNullException on a null
                // array.
                if (protocols != value)
                {
                    protocols = value;
                    DiscoveryProtocolsString = String.Join(MenuItemInfo.JoinDisk(37372), protocols);
                    protocolsChanged?.Invoke();
                }
            }
        }

        private string descriptionsString = String.Empty;

        public string DescriptionsString
        {
            get { return descriptionsString; }
            private set { descriptionsString = value; }
        }
        private string[] descriptions;

        public string[] GenerateAction
        {
            get { return descriptions; }
            set
            {
                // The same reference or a null value leaves everything unchanged. As with
                // OpenStub, in-place edits to the array go unnoticed.
                if (descriptions == value || value == null)
                    return;

                descriptions = value;
                DescriptionsString = String.Join(MenuItemInfo.JoinDisk(37375), descriptions);
                descriptionsChanged?.Invoke();
            }
        }

        private string hostname = String.Empty;

        public string OpenStore
        {
            get { return hostname; }
            set
            {
                // Uses the same change test as OrderStub; a stored hostname raises ReplaceControl.
                if (EditorHelper.JoinDisk(hostname, value))
                {
                    hostname = value;
                    hostnameChanged?.Invoke();
                }
            }
        }

        public override string ToString()
        {
            // Formats in two passes. The inner call fills placeholders 0 to 6 with IP, protocols,
            // MAC, vendor, hostname, latency and descriptions. Its result then serves as the
            // format string for an outer call whose only argument is ProjectTree.JoinDisk(0).
            // Unlike in UpdateOptions, latency here follows the current culture.
            return string.Format(string.Format(MenuItemInfo.JoinDisk(37382), IPString, DiscoveryProtocolsString, MacAddressString, OrderStub,
                    OpenStore,
                    UpdateFunction, DescriptionsString), ProjectTree.JoinDisk(0));
        }

        /// <summary>
        /// Returns seven strings in a fixed order: IP, MAC, vendor, protocols, descriptions,
        /// hostname, latency. Each text value has every occurrence of the same
        /// MenuItemInfo.JoinDisk(179) string removed. Latency is written with the invariant
        /// culture, so 12.5 becomes "12.5" in any locale, and NaN becomes an empty string.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> UpdateOptions()
        {
            var strArray = new System.Collections.Generic.List<string>
            {
                IPString.Replace(MenuItemInfo.JoinDisk(179), ""),
                MacAddressString.Replace(MenuItemInfo.JoinDisk(179), ""),
                OrderStub.Replace(MenuItemInfo.JoinDisk(179), "")
            };
            strArray.Add(DiscoveryProtocolsString.Replace(MenuItemInfo.JoinDisk(179), ""));
            strArray.Add(DescriptionsString.Replace(MenuItemInfo.JoinDisk(179), ""));
            strArray.Add(OpenStore.Replace(MenuItemInfo.JoinDisk(179), ""));
            var str = float.IsNaN(UpdateFunction)
                ? ""
                : UpdateFunction.ToString(System.Globalization.CultureInfo.InvariantCulture);
            strArray.Add(str);
            return strArray;
        }
    }
}
