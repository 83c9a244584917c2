using System.Runtime.CompilerServices;
namespace CoreLib
{
    internal sealed class LineResolver
	{
		internal static void JoinDisk(ref TaskAwaiter<ComponentContext> propStoreLength)
		{
			propStoreLength = default(TaskAwaiter<ComponentContext>);
		}
	}
}
