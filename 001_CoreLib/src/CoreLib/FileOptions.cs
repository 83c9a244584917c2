using System;
using Seldevel.Alerts;
namespace CoreLib
{
    internal sealed class FileOptions
	{
		internal static RuntimeTypeHandle JoinDisk()
		{
			return typeof(AlertTemplateDataSource).TypeHandle;
		}
	}
}
