using System;
namespace CoreLib
{
    internal sealed class EditorStack
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(DialogLoader).TypeHandle;
		}
	}
}
