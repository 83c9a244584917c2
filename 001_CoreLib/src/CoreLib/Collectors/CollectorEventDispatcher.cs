using Seldevel.Controller;

namespace CoreLib
{
    // The summary database id of a host added to the all-targets summary before it is stored.
    internal enum CollectorEventDispatcher
    {
        Solution
    }

    internal sealed class PacketAttribute
    {
        internal static CollectorStatusEventArgs CreateCollectorSatusEventArg(FunctionFactory collector, bool firstTimeStarted)
        {
            return new CollectorStatusEventArgs
            {
                Action = CollectorAction.Initialized,
                CollectorID = collector.CollectorID,
                NewStatus = collector.Status,
                FirstTimeStarted = firstTimeStarted
            };
        }
    }
}
