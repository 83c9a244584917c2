using System.IO;

namespace Utils
{
    /// <summary>Reads whole files.</summary>
    public static class NetworkResolverConfigToken
    {
        /// <summary>The text of a file.</summary>
        public static string JoinDisk(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>Reads the bytes of a file when it exists; false (data unchanged) when it does not.</summary>
        public static bool OpenStub(string path, ref byte[] data)
        {
            if (!File.Exists(path))
                return false;
            data = File.ReadAllBytes(path);
            return true;
        }
    }
}
