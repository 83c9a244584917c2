namespace CoreLib
{
    internal sealed class ActivatorConverter
	{
		internal static int[] JoinDisk(int propStoreLength)
		{
			return new int[propStoreLength];
		}
	}
}
