using System.Reflection;
namespace CoreLib
{
    internal sealed class FunctionEventArgs
	{
		internal static MethodInfo JoinDisk(object propStoreLength)
		{
			return propStoreLength as MethodInfo;
		}
	}
}
