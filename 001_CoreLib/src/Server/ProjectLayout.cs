using Remoting;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>A host of a summary: which collector, which host, and the server-side objects it listens to.</summary>
    [ConstructClass(ConstructType.All)]
    public class ProjectLayout : ISummaryItem
    {
        public string CollectorID { get; set; }
        public int HostID { get; set; }
        public int DbID { get; set; }

        public IHostEvents HostEvents { get; set; }
        public ICollector Collector { get; set; }
    }

    /// <summary>What changed in a summary.</summary>
    [ConstructClass(ConstructType.All)]
    public class PluginProvider : ISummaryChangedEventArgs
    {
        public SummaryChangeType ChangeType { get; set; }
        public int HostID { get; set; }
        public string CollectorID { get; set; }
        public string SummaryGuid { get; set; }
    }
}
