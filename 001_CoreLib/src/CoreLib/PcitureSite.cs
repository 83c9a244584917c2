using System.Numerics;
namespace CoreLib
{
    internal sealed class PcitureSite
	{
		internal static void JoinDisk(ref BigInteger? propStoreLength)
		{
			propStoreLength = default(BigInteger?);
		}
	}
}
