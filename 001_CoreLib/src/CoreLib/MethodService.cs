using System.Collections.Generic;
namespace CoreLib
{
    internal sealed class MethodService
	{
		internal static void JoinDisk(ref KeyValuePair<ushort, WindowList> propStoreLength)
		{
			propStoreLength = default(KeyValuePair<ushort, WindowList>);
		}
	}
}
