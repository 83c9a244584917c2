using System;
using Seldevel.Common;
namespace CoreLib
{
    internal sealed class FormScope
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(SerializableSetting).TypeHandle;
		}
	}
}
