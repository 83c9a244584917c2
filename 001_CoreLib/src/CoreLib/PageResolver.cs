using Seldevel.Alerts.Conditions;
namespace CoreLib
{
    internal sealed class PageResolver
	{
		internal static RouteChangedCondition JoinDisk(object propStoreLength)
		{
			return propStoreLength as RouteChangedCondition;
		}
	}
}
