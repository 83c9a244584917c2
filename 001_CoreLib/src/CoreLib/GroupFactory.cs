using System.Reflection;
namespace CoreLib
{
    internal sealed class GroupFactory
	{
		internal static bool JoinDisk(MethodInfo propStoreLength, MethodInfo activeData)
		{
			return propStoreLength == activeData;
		}
	}
}
