using Seldevel.Model;
namespace CoreLib
{
    internal sealed class FormQueue
	{
		internal static IRouteHostStat[] JoinDisk(int propStoreLength)
		{
			return new IRouteHostStat[propStoreLength];
		}
	}
}
