using System.Net.NetworkInformation;
namespace CoreLib
{
    internal sealed class ReferenceTree
	{
		internal static nuint JoinDisk(NetworkInterface[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
