/*
 * Names the collector and the configuration ID whose settings changed.
 */
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISettingsChangedEventArgs
    {
        [Member(order: 1)]
        string CollectorID { get; set; }

        [Member(order: 2)]
        string ConfigID { get; set; }
    }
}
