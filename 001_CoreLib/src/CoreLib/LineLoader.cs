using System.Threading.Tasks;
using TTurbineLink = System.Runtime.CompilerServices.TaskAwaiter<System.Threading.Tasks.Task>;
namespace CoreLib
{
    internal sealed class LineLoader
	{
		internal static void JoinDisk(ref TTurbineLink propStoreLength)
		{
			propStoreLength = default(TTurbineLink);
		}
	}
}
