namespace CoreLib
{
    internal sealed class TreeNodeFactory
	{
		internal static double JoinDisk(decimal propStoreLength)
		{
			return (double)propStoreLength;
		}
	}
}
