using System;
namespace CoreLib
{
    internal sealed class PluginService
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(bool).TypeHandle;
		}
	}
}
