using TempTracking = System.Runtime.CompilerServices.TaskAwaiter<string>;
namespace CoreLib
{
    internal sealed class FunctionService
	{
		internal static void JoinDisk(ref TempTracking propStoreLength)
		{
			propStoreLength = default(TempTracking);
		}
	}
}
