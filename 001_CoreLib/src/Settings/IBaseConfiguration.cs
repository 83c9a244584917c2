/*
 * A named configuration with a string ID and ISharedSettings, ordered 1 to 3.
 */
using Remoting;

namespace Seldevel.Settings
{
    [Contract(1)]
    public interface IBaseConfiguration
    {
        [Member(1)]
        string Name { get; set; }

        [Member(2)]
        string ID { get; set; }

        [Member(3)]
        ISharedSettings Shared { get; set; }
    }
}
