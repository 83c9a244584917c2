/*
 * Shared host identity made of an ID, host name, alias and IP address, with rules for choosing a
 * display name.
 */
using System;
using System.Net;

namespace Seldevel.Model {
    public abstract class BasicHost : IHost {
        /// <summary>
        /// Starts at -1, so a new host counts as empty until it is given a positive ID.
        /// </summary>
        public int HostID { get; set; } = -1;

        public const string UnknownHostName = " -------------- ";
        string _hostName = string.Empty;
        string _aliasName = string.Empty;

        public string HostName {
            get => _hostName;
            set => _hostName = value ?? string.Empty;
        }

        public string AliasName {
            get => _aliasName;
            set => _aliasName = value ?? string.Empty;
        }

        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Prefers the alias, then a host name other than the placeholder, then the IP; with no
        /// usable IP it falls back to HostName, even when that is the placeholder.
        /// </summary>
        public string PreferredName =>
           !string.IsNullOrWhiteSpace(AliasName) ? AliasName :
           !string.IsNullOrWhiteSpace(HostName) && !HostName.Equals(UnknownHostName) ? HostName :
           IPAddress == null || IPAddress.Equals(IPAddress.None) ? HostName :
           IPAddress.ToString();

        /// <summary>
        /// Here a missing IP still shows as empty parentheses, e.g. "gateway ()".
        /// </summary>
        public string FullDisplayName => !string.IsNullOrEmpty(AliasName) ? $"{AliasName} ({IPAddress?.ToString()})" :
            !string.IsNullOrEmpty(HostName) && !HostName.Equals(UnknownHostName) ? $"{HostName} ({IPAddress?.ToString()})" : IPAddress?.ToString() ?? HostName;

        public override string ToString() => PreferredName;

        public string ToText() => $"{HostID}:{ToString()}";

        public bool IsSpecialEmptyHost => HostID == 0;

        /// <summary>
        /// True for the default -1 and for 0, whereas IsSpecialEmptyHost is true only for 0.
        /// </summary>
        public bool IsEmpty() => HostID <= 0;
    }
}
