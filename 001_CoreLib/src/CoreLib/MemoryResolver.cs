namespace CoreLib
{
    internal sealed class MemoryResolver
	{
		internal static SolutionContext JoinDisk(object propStoreLength)
		{
			return (SolutionContext)propStoreLength;
		}
	}
}
