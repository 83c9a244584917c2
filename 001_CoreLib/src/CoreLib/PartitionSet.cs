namespace CoreLib
{
    internal sealed class PartitionSet
	{
		internal static DockingPaneSite JoinDisk(object propStoreLength)
		{
			return (DockingPaneSite)propStoreLength;
		}
	}
}
