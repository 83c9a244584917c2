namespace Remoting
{
    public enum SerializePhase
    {
        PreSerialize,
        PostSerialize,
        PreDeserialize,
        PostDeserialize,
    }

    /// <summary>
    /// Told of each phase together with the API version in effect, so the work done can depend on
    /// the version both sides negotiated.
    /// </summary>
    public interface ISerializeProcessor
    {
        void SerializePhaseChange(int version, SerializePhase phase);
    }
}

namespace Remoting
{
    /// <summary>The API versions a side speaks: its own and the lowest it still accepts.</summary>
    public class APIInfo
    {
        public int APIVersion { get; set; }
        public int LowestAPIVersion { get; set; }

        public APIInfo(int apiVersion, int lowestAPIVersion)
        {
            APIVersion = apiVersion;
            LowestAPIVersion = lowestAPIVersion;
        }
    }

    /// <summary>The contract types of one API version.</summary>
    public class VersionInfo
    {
        public int Version { get; set; }
        public System.Collections.Generic.IEnumerable<System.Type> Types { get; set; }
    }
}
