namespace Neon
{
    /// <summary>The program's version for exception reports.</summary>
    public static class Version
    {
        /// <summary>The version, platform and build date of the program.</summary>
        public static string GetFullVersion()
        {
            var about = CoreLib.FormFactory.JoinDisk;
            return $"{about.Allocate} {about.Platform} {about.BuildDate:yyyy-MM-dd}";
        }
    }
}
