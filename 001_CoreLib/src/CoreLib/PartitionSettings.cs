using Seldevel.Share;
namespace CoreLib
{
    internal sealed class PartitionSettings
	{
		internal static ShareEntry JoinDisk(object propStoreLength)
		{
			return propStoreLength as ShareEntry;
		}
	}
}
