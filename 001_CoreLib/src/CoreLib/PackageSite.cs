using System.Runtime.CompilerServices;
using WebsiteResult = System.Runtime.CompilerServices.TaskAwaiter<System.Linq.ILookup<string, string>>;
namespace CoreLib
{
    internal sealed class PackageSite
	{
		internal static void JoinDisk(ref WebsiteResult propStoreLength)
		{
			propStoreLength = default(WebsiteResult);
		}
	}
}
