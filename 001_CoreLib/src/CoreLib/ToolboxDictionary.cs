using System;
namespace CoreLib
{
    internal sealed class ToolboxDictionary
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(object).TypeHandle;
		}
	}
}
