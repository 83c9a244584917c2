using Seldevel.ScriptedDOMPage;
namespace CoreLib
{
    internal sealed class MethodSerializer
	{
		internal static ControlElementSize JoinDisk(object propStoreLength)
		{
			return propStoreLength as ControlElementSize;
		}
	}
}
