using System;
namespace CoreLib
{
    internal sealed class LineOptions
	{
		internal static Action<Exception> JoinDisk(object propStoreLength)
		{
			return (Action<Exception>)propStoreLength;
		}
	}
}
