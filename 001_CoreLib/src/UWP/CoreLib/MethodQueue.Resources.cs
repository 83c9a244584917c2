using System;
using System.Threading.Tasks;

namespace CoreLib
{
    public partial class MethodQueue
    {
        /// <summary>
        /// Runs <paramref name="function"/> and gives its result; TimeoutException when it takes longer than
        /// <paramref name="timeout"/> (it is then left to finish on its own).
        /// </summary>
        private T CleanAssistant<T>(Func<T> function, TimeSpan timeout)
        {
            Task<T> work = Task.Run(function);
            if (!work.Wait(timeout))
                throw new TimeoutException();
            return work.GetAwaiter().GetResult();
        }

        /// <summary> The texts of a time graph (labels, tool tip, latency format). </summary>
        internal static class Resources
        {
            /// <summary> The host name of a hop that did not answer. </summary>
            internal const string BrowserTable = "*";

            /// <summary> The name shown for a hop without host or address. </summary>
            internal const string Registration = "-";

            /// <summary> {0}: the period, {1}: its start, {2}: its end. </summary>
            internal const string ThinTabLabel = "{0} ({1} - {2})";

            /// <summary> Between collector id and host id in a time graph's key. </summary>
            internal const string FutureTabLabel = ":";

            /// <summary> The name of the background loader's thread. </summary>
            internal const string UpdateMarkUI = "Time graph loader";

            /// <summary> The latency label format: FlakyThread + fractional digits + Gross. </summary>
            internal const string FlakyThread = "{0:F";
            internal const string Gross = "}";
            internal const string PrimaryViewTitleFormat = "{0:F0}";

            // The tool tip of a sample bucket.
            internal const string ProtGraph = "Time: ";
            internal const string PlaceMark = ", ";
            internal const string DiscussionPortAddress = "Latency: ";
            internal const string Correct = " ms";
            internal const string BookmarkLabel = "Samples: ";
            internal const string Parse = "Average: ";
            internal const string DirsParentsInImport = "Minimum: ";
            internal const string StudioElement = "Maximum: ";
            internal const string Proj = "No response";
            internal const string Export = "Packet loss: ";
            internal const string Dialog = "%";
        }
    }
}
