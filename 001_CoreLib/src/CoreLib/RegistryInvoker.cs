namespace CoreLib
{
    internal sealed class RegistryInvoker
	{
		internal static string JoinDisk(string propStoreLength, string activeData)
		{
			return propStoreLength + activeData;
		}
	}
}
