using System;
using System.Linq;

namespace CoreLib
{
    /// <summary>
    /// A licence key as typed: five groups of five letters or digits, the first letter naming the product
    /// (S: Standard, P: Professional). The key holds no signature, dates or distribution data of its own, so
    /// every key that reads is marked for a check with the licence server, which alone can accept it.
    /// </summary>
    public class PluginSettings
    {
        /// <summary>The product a key is for.</summary>
        public enum DomainToken
        {
            propStoreLength,
            /// <summary>Standard.</summary>
            activeData,
            /// <summary>Professional.</summary>
            firstContainer,
        }

        /// <summary>How a key was distributed.</summary>
        public enum NodeAttribute
        {
            propStoreLength,
            activeData,
            firstContainer,
            /// <summary>A temporary key.</summary>
            sessionCache,
        }

        /// <summary>The key reads.</summary>
        public bool JoinDisk { get; private set; }

        /// <summary>Why the key does not read.</summary>
        public string UpdateFunction { get; private set; }

        public DomainToken Product { get; private set; }

        public NodeAttribute DistMethod { get; private set; }

        /// <summary>The key must be checked with the licence server.</summary>
        public bool Allocate { get; private set; }

        /// <summary>The maintenance end the key carries.</summary>
        public DateTime? SelectDockingPane { get; private set; }

        /// <summary>The issue date of a temporary key.</summary>
        public DateTime? OrderStub { get; private set; }

        public string FormattedKey { get; private set; }

        /// <summary>Parses a key; with <paramref name="throwIfInvalid"/> a key that does not read throws.</summary>
        public static PluginSettings OpenStub(string licenseKey, bool throwIfInvalid)
        {
            var key = new PluginSettings();
            var groups = (licenseKey ?? string.Empty).Trim().ToUpperInvariant().Split('-');

            key.FormattedKey = string.Join("-", groups);

            if (groups.Length != 5 || groups.Any(g => g.Length != 5 || !g.All(char.IsAsciiLetterOrDigit)))
            {
                key.UpdateFunction = "A key is five groups of five letters or digits, separated by dashes.";

                if (throwIfInvalid)
                    throw new FormatException(key.UpdateFunction);

                return key;
            }

            key.JoinDisk = true;
            key.Allocate = true;

            switch (groups[0][0])
            {
                case 'S':
                    key.Product = DomainToken.activeData;
                    break;
                case 'P':
                    key.Product = DomainToken.firstContainer;
                    break;
                default:
                    key.Product = DomainToken.propStoreLength;
                    break;
            }

            return key;
        }
    }
}
