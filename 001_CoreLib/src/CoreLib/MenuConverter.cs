using System;
namespace CoreLib
{
    internal sealed class MenuConverter
	{
		internal static EventHandler<SolutionInfo> JoinDisk(object propStoreLength)
		{
			return (EventHandler<SolutionInfo>)propStoreLength;
		}
	}
}
