using System.Reflection;
namespace CoreLib
{
    internal sealed class NodeQueue
	{
		internal static bool JoinDisk(PropertyInfo propStoreLength, PropertyInfo activeData)
		{
			return propStoreLength != activeData;
		}
	}
}
