using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScreenResources
{
    /// <summary>
    /// The screen texts shipped in CoreLib as embedded resources named "ScreenResources/" + name
    /// (the style sheet "MasterCss", the licences page "licenses" and one "licenses_*" text per licence).
    /// </summary>
    public static class Resources
    {
        const string Prefix = "ScreenResources/";

        public static string GetString(string name, bool throwIfNotFound)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(Prefix + name))
            {
                if (stream == null)
                {
                    if (throwIfNotFound)
                        throw new FileNotFoundException("No screen resource " + name);
                    return null;
                }

                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>The names of the resources that start with <paramref name="prefix"/>.</summary>
        public static IEnumerable<string> GetResourceEntries(string prefix)
        {
            return typeof(Resources).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(Prefix + prefix))
                .Select(n => n.Substring(Prefix.Length))
                .OrderBy(n => n)
                .ToList();
        }
    }
}
