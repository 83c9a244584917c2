using Microsoft.Data.Sqlite;
using NexusException = Microsoft.Data.Sqlite.SqliteException;
namespace CoreLib
{
    internal sealed class MemoryStack
	{
		internal static NexusException JoinDisk(object propStoreLength)
		{
			return propStoreLength as SqliteException;
		}
	}
}
