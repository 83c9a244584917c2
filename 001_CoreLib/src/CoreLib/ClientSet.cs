namespace CoreLib
{
    internal sealed class ClientSet
	{
		internal static string JoinDisk(object propStoreLength, object activeData, object queueLength)
		{
			return string.Concat(propStoreLength, activeData, queueLength);
		}
	}
}
