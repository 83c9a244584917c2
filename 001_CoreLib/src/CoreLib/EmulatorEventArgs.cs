using System;
using System.Net;
namespace CoreLib
{
    internal sealed class EmulatorEventArgs
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(IPAddress).TypeHandle;
		}
	}
}
