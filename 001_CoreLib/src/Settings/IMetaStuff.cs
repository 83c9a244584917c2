/*
 * Three string members, Traits, Settings and Template, ordered 1 to 3.
 */
using Remoting;

namespace Seldevel.Settings
{
    [Contract(1)]
    public interface IMetaStuff
    {
        [Member(1)]
        string Traits { get; set; }

        [Member(2)]
        string Settings { get; set; }

        [Member(3)]
        string Template { get; set; }
    }
}
