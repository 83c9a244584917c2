using System.Collections.Generic;
namespace CoreLib
{
    internal sealed class IconInfo
	{
		internal static IEnumerable<object> JoinDisk(object propStoreLength)
		{
			return (IEnumerable<object>)propStoreLength;
		}
	}
}
