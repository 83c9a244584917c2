using Seldevel.Controller;
namespace CoreLib
{
    internal sealed class MemoryManager
	{
		internal static nuint JoinDisk(ICollector[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
