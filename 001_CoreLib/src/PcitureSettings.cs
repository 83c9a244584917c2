/*
 * Reads the high-resolution Stopwatch timestamp and converts it to 100-nanosecond units.
 */
using System.Diagnostics;

namespace CoreLib
{
    public static class PcitureSettings
    {
        public static long JoinDisk()
        {
            return (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1e7);
        }
    }
}
