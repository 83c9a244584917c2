using System;

namespace CoreLib
{
    /// <summary>
    /// The about information of the program: its version text, platform and build date.
    /// </summary>
    public class ActivatorQueue
    {
        public ActivatorQueue(string version, string platform, DateTime buildDate)
        {
            Allocate = version;
            Platform = platform;
            BuildDate = buildDate;
        }

        /// <summary>The version text.</summary>
        public string Allocate { get; }

        public string Platform { get; }

        public DateTime BuildDate { get; }

        /// <summary>The version text as a version number (0.0 when the text is not one).</summary>
        public Version Version
        {
            get { return System.Version.TryParse(Allocate, out var version) ? version : new Version(0, 0); }
        }

        public override string ToString()
        {
            return Allocate;
        }
    }

    /// <summary>
    /// The features of the program (FormFactory.Features).
    /// </summary>
    public class AssistantType
    {
    }
}
