namespace CoreLib
{
    internal sealed class MemoryLayout
	{
		internal static nuint JoinDisk(PageProvider.SolutionConverter[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
