namespace CoreLib
{
    internal sealed class SelectionContext
	{
		internal static bool JoinDisk(string propStoreLength, string activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
