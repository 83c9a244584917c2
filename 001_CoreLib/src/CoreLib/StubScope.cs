using Seldevel.ExceptionManagement;
namespace CoreLib
{
    internal sealed class StubScope
	{
		internal static Outline JoinDisk(object propStoreLength)
		{
			return propStoreLength as Outline;
		}
	}
}
