/*
 * Orders TextFileEditor items by collector ID followed by host ID, joined and compared as
 * culture-sensitive strings.
 */
using System.Collections.Generic;
using MagHubClient;

namespace CoreLib
{
    public class DriveScope : IComparer<TextFileEditor>
    {
        public int Compare(TextFileEditor x, TextFileEditor y)
        {
            var hostIDx = string.Concat(x.Collector.CollectorID, x.Host.HostID);
            var hostIDy = string.Concat(y.Collector.CollectorID, y.Host.HostID);

            return hostIDx.CompareTo(hostIDy);
        }
    }
}
