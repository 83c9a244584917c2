namespace CoreLib
{
    internal sealed class ContextContext
	{
		internal static DriveList JoinDisk(object propStoreLength)
		{
			return propStoreLength as DriveList;
		}
	}
}
