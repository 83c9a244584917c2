using TTracking = System.Runtime.CompilerServices.TaskAwaiter<Seldevel.Controller.ICollector>;
namespace CoreLib
{
    internal sealed class DriveStream
	{
		internal static void JoinDisk(ref TTracking propStoreLength)
		{
			propStoreLength = default(TTracking);
		}
	}
}
