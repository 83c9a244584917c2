using System;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    /// <summary>A stable Guid for an ID string: the ID itself when it is a Guid, else one made from its MD5 hash.</summary>
    public static class PackageTableConfigToken
    {
        public static Guid SelectDockingPane(string id)
        {
            Guid guid;
            if (Guid.TryParse(id, out guid))
                return guid;
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(id ?? string.Empty)));
        }
    }
}
