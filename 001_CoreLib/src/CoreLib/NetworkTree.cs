using Seldevel.Model;
namespace CoreLib
{
    internal sealed class NetworkTree
	{
		internal static nuint JoinDisk(IRouteHostStat[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
