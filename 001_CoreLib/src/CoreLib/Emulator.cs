using System;
using System.Linq;
using Seldevel.Controller;
namespace CoreLib
{
    internal sealed class Emulator
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return (typeof(Enumerable)).TypeHandle;
		}
	}
}
