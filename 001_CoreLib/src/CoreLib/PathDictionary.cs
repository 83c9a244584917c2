namespace CoreLib
{
    internal sealed class PathDictionary
	{
		internal static DriveInvoker JoinDisk(object propStoreLength)
		{
			return (DriveInvoker)propStoreLength;
		}
	}
}
