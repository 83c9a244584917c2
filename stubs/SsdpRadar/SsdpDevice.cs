// Stand-in for the SsdpRadar library (SSDP device discovery), which no registry serves: only the types the
// project uses so far.
namespace SsdpRadar
{
    /// <summary>A device that answered an SSDP search.</summary>
    public class SsdpDevice
    {
    }
}
