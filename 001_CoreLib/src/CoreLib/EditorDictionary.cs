using System;
namespace CoreLib
{
    internal sealed class EditorDictionary
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(Exception).TypeHandle;
		}
	}
}
