using System.Net.NetworkInformation;
namespace CoreLib
{
    internal sealed class DiskFactory
	{
		internal static nuint JoinDisk(UnicastIPAddressInformation[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
