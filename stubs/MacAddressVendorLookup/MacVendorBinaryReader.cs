// Stand-in for the MacAddressVendorLookup library (MAC address prefix → vendor), which no registry serves:
// only the types the project uses so far.
namespace MacAddressVendorLookup
{
    /// <summary>Reads the vendor table.</summary>
    public class MacVendorBinaryReader
    {
    }
}
