using TReservation = System.Runtime.CompilerServices.TaskAwaiter<bool>;
namespace CoreLib
{
    internal sealed class FileDictionary
	{
		internal static void JoinDisk(ref TReservation propStoreLength)
		{
			propStoreLength = default(TReservation);
		}
	}
}
