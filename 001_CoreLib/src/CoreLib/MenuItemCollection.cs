using System;
namespace CoreLib
{
    internal sealed class MenuItemCollection
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(Guid).TypeHandle;
		}
	}
}
