using Seldevel.Model;
namespace CoreLib
{
    internal sealed class RegistryStream
	{
		internal static IRouteHostStat JoinDisk(object propStoreLength)
		{
			return (IRouteHostStat)propStoreLength;
		}
	}
}
