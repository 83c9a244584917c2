using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    /// <summary>
    /// A prepared command of the session database: the SQL of the derived class (<see cref="JoinDisk"/>) and the
    /// parameters it declares in <see cref="RemoveAspect"/>. The command is made by the connection, so it joins
    /// the transaction pending on it.
    /// </summary>
    public abstract class ReferenceProvider : IDisposable
    {
        protected readonly SqliteConnection uk;

        readonly SqliteCommand command;

        protected ReferenceProvider(SqliteConnection uk)
        {
            this.uk = uk;
            command = uk.CreateCommand();
            command.CommandText = JoinDisk;
            RemoveAspect();
        }

        protected abstract string JoinDisk { get; }

        protected virtual void RemoveAspect()
        {
        }

        protected SqliteParameter Allocate(string name, DbType type)
        {
            SqliteParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            command.Parameters.Add(parameter);
            return parameter;
        }

        public int OrderStub()
        {
            return command.ExecuteNonQuery();
        }

        public SqliteDataReader SelectDockingPane()
        {
            return command.ExecuteReader();
        }

        public object UpdateFunction()
        {
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
