using System;
using Seldevel.Settings;
namespace CoreLib
{
    internal sealed class MethodStream
	{
		internal static Action<ServerConfiguration> JoinDisk(object propStoreLength)
		{
			return (Action<ServerConfiguration>)propStoreLength;
		}
	}
}
