namespace CoreLib
{
    internal sealed class DiskDictionary
	{
		internal static bool JoinDisk(decimal propStoreLength, decimal activeData)
		{
			return propStoreLength >= activeData;
		}
	}
}
