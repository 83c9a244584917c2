using System;
using System.Collections.Generic;
using System.Net;

namespace Utils
{
    /// <summary>
    /// Parses a "key=value" reply (the licence server's): pairs separated by '&amp;' or line breaks, keys and values
    /// URL-decoded, keys compared without case; a later pair replaces an earlier one with the same key.
    /// </summary>
    public static class DialogDesignerConfigToken
    {
        public static Dictionary<string, string> JoinDisk(string data)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(data))
                return result;
            foreach (string pair in data.Split(new[] { '&', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0)
                    continue;
                string key = WebUtility.UrlDecode(pair.Substring(0, equals)).Trim();
                result[key] = WebUtility.UrlDecode(pair.Substring(equals + 1)).Trim();
            }
            return result;
        }
    }
}
