using System;
using System.Net.Http;
namespace CoreLib
{
    internal sealed class FileLoader
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(HttpClient).TypeHandle;
		}
	}
}
