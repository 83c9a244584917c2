namespace CoreLib
{
    internal sealed class PartitionStream
	{
		internal static ActionService JoinDisk(object propStoreLength)
		{
			return (ActionService)propStoreLength;
		}
	}
}
