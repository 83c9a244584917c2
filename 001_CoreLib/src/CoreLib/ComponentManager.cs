using System;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    internal sealed class ComponentManager
    {
        /// <summary> The row ID of the last row the connection inserted. </summary>
        internal static int JoinDisk(SqliteConnection propStoreLength)
        {
            using (SqliteCommand command = propStoreLength.CreateCommand())
            {
                command.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
