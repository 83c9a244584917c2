namespace CoreLib
{
    internal sealed class PartitionScope
	{
		internal static ushort[] JoinDisk(int propStoreLength)
		{
			return new ushort[propStoreLength];
		}
	}
}
