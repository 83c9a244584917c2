using System;
namespace CoreLib
{
    internal sealed class DialogStream
	{
		internal static Action JoinDisk(object propStoreLength)
		{
			return (Action)propStoreLength;
		}
	}
}
