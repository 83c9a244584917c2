using System;
using PlayerEnumerator = Seldevel.Utils.Enumeration;
namespace CoreLib
{
    internal sealed class OptionsToken
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(PlayerEnumerator).TypeHandle;
		}
	}
}
