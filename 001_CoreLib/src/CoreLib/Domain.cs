using System;
namespace CoreLib
{
    internal sealed class Domain
	{
		internal static bool JoinDisk(DateTime propStoreLength, DateTime activeData)
		{
			return propStoreLength <= activeData;
		}
	}
}
