namespace CoreLib
{
    internal sealed class PartitionDictionary
	{
		internal static Dialog JoinDisk(object propStoreLength)
		{
			return (Dialog)propStoreLength;
		}
	}
}
