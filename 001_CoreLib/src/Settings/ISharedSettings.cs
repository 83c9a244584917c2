/*
 * Settings shared by configurations: a description and integer latency thresholds for the warning
 * and critical levels.
 */
using CoreLib;
using Remoting;
using System.ComponentModel;

namespace Seldevel.Settings
{
    [Contract(1)]
    public interface ISharedSettings
    {
        [Member(1)]
        string Description { get; set; }

        [Member(2)]
        int LatencyLevelWarn { get; set; }

        [Member(3)]
        int LatencyLevelCritical { get; set; }
    }
}
