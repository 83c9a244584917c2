using System;
using System.Collections.Generic;

namespace MagHubShared
{
    /// <summary>
    /// A hub configuration URL: the hub's address plus the identity a client connects as,
    /// <c>maghub://host[:port]/?mode=magneto|sentinel&amp;id=UNIQUEID&amp;key=KEY</c>.
    /// A sentinel link without an id is a smart-connect (auto-configuration) link: its key is the hub's token.
    /// Two URLs are equal when they say the same thing.
    /// </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class MagHubConfigUrl
    {
        public const string Scheme = "maghub";
        public const string MagnetoMode = "magneto";
        public const string SentinelMode = "sentinel";

        /// <summary> host[:port] of the hub. </summary>
        public string HubAddress { get; set; }
        /// <summary> "magneto" or "sentinel". </summary>
        public string Mode { get; set; }
        public string UniqueID { get; set; }
        public string Key { get; set; }

        /// <summary> The host part of HubAddress. </summary>
        public string Host
        {
            get
            {
                var address = HubAddress ?? "";
                if (address.StartsWith("["))
                    return address.Substring(1, Math.Max(0, address.IndexOf(']') - 1));
                int colon = address.LastIndexOf(':');
                return colon > 0 && address.IndexOf(':') == colon ? address.Substring(0, colon) : address;
            }
        }

        /// <summary> Reads a configuration URL; null when it is not one. </summary>
        public static MagHubConfigUrl Parse(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || uri.Scheme != Scheme)
                return null;
            var query = new Dictionary<string, string>();
            foreach (var part in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                    query[Uri.UnescapeDataString(part.Substring(0, eq))] = Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            string mode;
            query.TryGetValue("mode", out mode);
            if (mode != MagnetoMode && mode != SentinelMode)
                return null;
            string id, key;
            query.TryGetValue("id", out id);
            query.TryGetValue("key", out key);
            return new MagHubConfigUrl { HubAddress = uri.Authority, Mode = mode, UniqueID = id, Key = key };
        }

        public override string ToString()
        {
            var parts = new List<string> { "mode=" + Mode };
            if (!string.IsNullOrEmpty(UniqueID))
                parts.Add("id=" + Uri.EscapeDataString(UniqueID));
            if (!string.IsNullOrEmpty(Key))
                parts.Add("key=" + Uri.EscapeDataString(Key));
            return Scheme + "://" + HubAddress + "/?" + string.Join("&", parts);
        }

        public override bool Equals(object obj)
        {
            var other = obj as MagHubConfigUrl;
            return other != null && other.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(MagHubConfigUrl a, MagHubConfigUrl b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(MagHubConfigUrl a, MagHubConfigUrl b)
        {
            return !(a == b);
        }
    }
}
