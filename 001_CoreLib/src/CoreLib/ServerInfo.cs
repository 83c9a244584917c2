namespace CoreLib
{
    internal sealed class ServerInfo
	{
		internal static string JoinDisk(string propStoreLength, string activeData, string queueLength)
		{
			return propStoreLength + activeData + queueLength;
		}
	}
}
