using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
namespace CoreLib
{
    internal sealed class PluginScope
	{
		internal static Task[] JoinDisk(int propStoreLength)
		{
			return new Task[propStoreLength];
		}
	}
}
