using System;
using System.Reflection;
namespace CoreLib
{
    internal sealed class ControlService
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(TargetInvocationException).TypeHandle;
		}
	}
}
