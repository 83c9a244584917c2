using System.Collections.Generic;
namespace CoreLib
{
    internal sealed class PcitureQueue
	{
		internal static IDictionary<string, object> JoinDisk(object propStoreLength)
		{
			return propStoreLength as IDictionary<string, object>;
		}
	}
}
