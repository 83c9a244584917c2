namespace CoreLib
{
    internal sealed class ImageTree
	{
		internal static bool JoinDisk(decimal propStoreLength, decimal activeData)
		{
			return propStoreLength < activeData;
		}
	}
}
