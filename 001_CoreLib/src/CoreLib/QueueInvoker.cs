using Seldevel.Controller;
namespace CoreLib
{
    internal sealed class QueueInvoker
	{
		internal static nuint JoinDisk(ICollectorSessionData[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
