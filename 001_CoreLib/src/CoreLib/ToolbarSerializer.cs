namespace CoreLib
{
    internal sealed class ToolbarSerializer
	{
		internal static string JoinDisk(string propStoreLength, string activeData, string queueLength, string preStoreLength)
		{
			return propStoreLength + activeData + queueLength + preStoreLength;
		}
	}
}
