using System.Runtime.CompilerServices;
using TResponder = System.Runtime.CompilerServices.TaskAwaiter<Zeroconf.IZeroconfHost>;
namespace CoreLib
{
    internal sealed class ProcessEditor
	{
		internal static void JoinDisk(ref TResponder propStoreLength)
		{
			propStoreLength = default(TResponder);
		}
	}
}
