using System;
namespace CoreLib
{
    internal sealed class DomainConverter
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(string).TypeHandle;
		}
	}
}
