using System;

namespace Utils
{
    /// <summary>Number helpers.</summary>
    public static class ConfigServiceConfigToken
    {
        /// <summary>The value rounded to the number of decimals (halves away from zero).</summary>
        public static double JoinDisk(double value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }
    }
}
