/*
 * Edition levels with fixed values: Unknown 0, Standard 1, Professional 3, Free 100.
 */
using Remoting;

namespace Seldevel.Licensing
{
    [Contract(1)]
    public enum LicenseStatusMode
    {
        Unknown = 0,

        Standard = 1,

        Professional = 3,

        Free = 100,
    }
}
