/*
 * Describes a server endpoint as either an IP address with an optional alias or a host name with
 * an optional IP-version directive. The two UpdateFunction parsers build it from a free-text
 * endpoint or from a URI query. RemoveAspect and SelectDockingPane format it back as display text
 * and as a URI. After the string parser succeeds, exactly one of IPAddress and Hostname is set;
 * the other is IPAddress.None or empty. A directive combined with an IP address and an alias
 * combined with a host name are both rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    public class StubOptions
    {
        private const string Ipv4Prefix = "ipv4:";
        private const string Ipv6Prefix = "ipv6:";

        private string hostname;
        private PageEventArgs ipDirective;
        private IPAddress ipAddr;
        private string alias;

        /// <summary>
        /// Directive text: activeData picks one string, and every other value, including the
        /// default, picks the other.
        /// </summary>
        public string JoinDisk
        {
            get
            {
                return IPDirective == PageEventArgs.activeData ? MenuItemInfo.JoinDisk(57930) : MenuItemInfo.JoinDisk(57919);
            }
        }

        /// <summary>
        /// An IP address wins, with the alias appended after a separator when present. Otherwise a
        /// set directive is prefixed to the host name, and without one the bare host name is
        /// returned.
        /// </summary>
        public string RemoveAspect
        {
            get
            {
                string tmp = string.Empty;
                if (IPAddress != null && !IPAddress.Equals(IPAddress.None))
                {
                    tmp = IPAddress.ToString();
                    if (!string.IsNullOrEmpty(Alias))
                    {
                        tmp = string.Concat(tmp, MenuItemInfo.JoinDisk(1708), Alias);
                    }
                }
                else if (IPDirective != default(PageEventArgs))
                {
                    tmp = string.Concat((IPDirective == PageEventArgs.activeData) ? MenuItemInfo.JoinDisk(57930) : MenuItemInfo.JoinDisk(57919), Hostname);
                }
                else
                {
                    tmp = Hostname;
                }
                return tmp;
            }
        }

        public string Hostname
        {
            get { return hostname; }
            private set { hostname = value; }
        }
        public PageEventArgs IPDirective
        {
            get { return ipDirective; }
            private set { ipDirective = value; }
        }
        /// <summary>
        /// Maps the directive to a socket family: activeData to InterNetwork, firstContainer to
        /// InterNetworkV6, and anything else, including no directive, to Unspecified.
        /// </summary>
        public AddressFamily Allocate
        {
            get
            {
                return IPDirective == PageEventArgs.activeData ? System.Net.Sockets.AddressFamily.InterNetwork : (IPDirective == PageEventArgs.firstContainer ? System.Net.Sockets.AddressFamily.InterNetworkV6 : System.Net.Sockets.AddressFamily.Unspecified);
            }
        }
        public string OrderStub
        {
            get
            {
                return IPDirective == PageEventArgs.activeData ? MenuItemInfo.JoinDisk(35890) : MenuItemInfo.JoinDisk(35881);
            }
        }
        /// <summary>
        /// Writes the same query keys and type values that UpdateFunction(Uri) reads, so parsing
        /// this URI gives back the address, alias, host name and directive. The alias is only
        /// written with an address and the directive only with a host name.
        /// </summary>
        public Uri SelectDockingPane
        {
            get
            {
                NameValueCollection nvc = new NameValueCollection();
                if (!IPAddress.Equals(IPAddress.None))
                {
                    nvc.Add(MenuItemInfo.JoinDisk(57941), IPAddress.ToString());
                    if (!string.IsNullOrEmpty(Alias))
                    {
                        nvc.Add(MenuItemInfo.JoinDisk(57946), Alias);
                    }
                }
                else
                {
                    nvc.Add(MenuItemInfo.JoinDisk(57957), Hostname);
                    if (IPDirective != default(PageEventArgs))
                    {
                        nvc.Add(MenuItemInfo.JoinDisk(57974), (IPDirective == PageEventArgs.activeData ? MenuItemInfo.JoinDisk(58004) : MenuItemInfo.JoinDisk(57999)));
                    }
                }
                return new Uri(string.Concat(MenuItemInfo.JoinDisk(58009), DockingPaneOptions.RemoveAspect(nvc)));
            }
        }

        /// <summary>Gets the IP address.</summary>
        /// <value>The IP address or <see cref="IPAddress.None"/>, if this object contains a hostname.</value>
        public IPAddress IPAddress
        {
            get { return ipAddr; }
            set { ipAddr = value; }
        }

        /// <summary>
        /// Gets the alias of the server.<br />
        /// Aliases can be appended to the endpoint using a white space.
        /// </summary>
        /// <value>The alias.</value>
        public string Alias
        {
            get { return alias; }
            private set { alias = value; }
        }

        /// <summary>
        /// A missing host name becomes empty and a missing address becomes IPAddress.None.
        /// IPAddress.Parse throws FormatException on a malformed address value.
        /// </summary>
        public static StubOptions UpdateFunction(Uri uri)
        {
            StubOptions so = new StubOptions();

            NameValueCollection collection = DockingPaneOptions.JoinDisk(uri.Query);

            so.Hostname = collection[MenuItemInfo.JoinDisk(57957)] ?? string.Empty;
            so.IPAddress = collection[MenuItemInfo.JoinDisk(57941)] != null ? IPAddress.Parse(collection[MenuItemInfo.JoinDisk(57941)]) : IPAddress.None;

            string type = collection[MenuItemInfo.JoinDisk(57974)];
            // The type is matched case-insensitively against the two values that SelectDockingPane
            // writes. An unknown value leaves the directive at its default.
            if (type != null)
            {
                type = type.ToLowerInvariant();
                if (type.Equals(MenuItemInfo.JoinDisk(58004)))
                {
                    so.IPDirective = PageEventArgs.activeData;
                }
                else if (type.Equals(MenuItemInfo.JoinDisk(57999)))
                {
                    so.IPDirective = PageEventArgs.firstContainer;
                }
            }

            so.Alias = collection[MenuItemInfo.JoinDisk(57946)];

            return so;
        }

        /// <summary>
        /// Steps run in order: trim backslashes, reject empty input, strip a directive prefix,
        /// split off an alias, drop any text before '@', take the URI host, then check the IP or
        /// host-name rules. Each rejection throws DeviceProvider.
        /// </summary>
        public static StubOptions UpdateFunction(string endpoint)
        {
            // Only leading and trailing backslashes are trimmed. A backslash left in the middle is
            // rejected below.
            if (endpoint.Contains('\\'))
	        {
                endpoint = endpoint.Trim(new char[]{ '\\' });
	        }
            StubOptions so = new StubOptions();
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), MenuItemInfo.JoinDisk(58069));
            }

            if (endpoint.Contains('\\'))
            {
                throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), MenuItemInfo.JoinDisk(58132));
            }

            string target = endpoint;
            // Splitting with an empty separator array splits on whitespace, and RemoveEmptyEntries
            // collapses runs of it into single separators.
            target = string.Join(MenuItemInfo.JoinDisk(1708), target.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));

            if (target.ToLowerInvariant().StartsWith(MenuItemInfo.JoinDisk(57930)))
            {
                // Removes the five characters of the matched prefix and trims what follows.
                target = target.Remove(0, 5).Trim();
                so.IPDirective = PageEventArgs.activeData;
            }
            else if (target.ToLowerInvariant().StartsWith(MenuItemInfo.JoinDisk(57919)))
            {
                target = target.Remove(0, 5).Trim();
                so.IPDirective = PageEventArgs.firstContainer;
            }

            so.Alias = "";
            if (target.Count(p => p == ' ') > 0)
            {
                string[] split = target.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                target = split[0].Trim();
                so.Alias = split[1].Trim();
            }

            if (target.Contains('@'))
            {
                // Keeps the part after the first '@': "user@db1" becomes "db1".
                target = target.Split(new char[] { '@' })[1].Trim();
            }

            Uri uri;
            if (!Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out uri))
            {
                throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), string.Format(MenuItemInfo.JoinDisk(58163), target));
            }
            string host = uri.IsAbsoluteUri ? uri.Host : uri.OriginalString;


            if (!string.IsNullOrWhiteSpace(host))
            {
                target = host;
            }

            if (IPAddress.TryParse(target, out IPAddress ipAddress))
            {
                // Unspecified and broadcast-style addresses (Any, None and their IPv6
                // counterparts) are refused as targets.
                if ((ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && (ipAddress.Equals(System.Net.IPAddress.Any)
                    || ipAddress.Equals(IPAddress.None))) || (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    && (ipAddress.Equals(IPAddress.IPv6Any) || ipAddress.Equals(IPAddress.IPv6None))))
                {
                    throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), MenuItemInfo.JoinDisk(58246));
                }
                so.IPAddress = ipAddress;
                so.Hostname = string.Empty;

                // A directive only makes sense for a host name, so an explicit address with a
                // prefix is refused.
                if (so.IPDirective != default(PageEventArgs))
                {
                    throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), string.Format(MenuItemInfo.JoinDisk(58315), so.JoinDisk));
                }
            }
            else
            {
                so.Hostname = target.Trim(new char[] { '\\' });
                so.IPAddress = System.Net.IPAddress.None;

                // An alias is only accepted with an IP address. Example: "db1 primary" parses to
                // host "db1" and throws here.
                if (!string.IsNullOrEmpty(so.Alias))
                {
                    throw new DeviceProvider(MenuItemInfo.JoinDisk(58054), string.Format(MenuItemInfo.JoinDisk(58479), so.Alias, target));
                }
            }

            return so;
        }
    }
}
