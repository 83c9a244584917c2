using MagHubShared;
namespace CoreLib
{
    internal sealed class DriveTable
	{
		internal static bool JoinDisk(MagHubConfigUrl propStoreLength, MagHubConfigUrl activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
