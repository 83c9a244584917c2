namespace CoreLib
{
    internal sealed class DomainQueue
	{
		internal static string JoinDisk(object propStoreLength)
		{
			return propStoreLength as string;
		}
	}
}
