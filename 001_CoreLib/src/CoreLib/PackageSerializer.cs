using MagHubShared;
namespace CoreLib
{
    internal sealed class PackageSerializer
	{
		internal static bool JoinDisk(MagHubConfigUrl propStoreLength, MagHubConfigUrl activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
