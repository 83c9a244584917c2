using Seldevel.Model;
namespace CoreLib
{
    internal sealed class FileQueue
	{
		internal static IHost[] JoinDisk(int propStoreLength)
		{
			return new IHost[propStoreLength];
		}
	}
}
