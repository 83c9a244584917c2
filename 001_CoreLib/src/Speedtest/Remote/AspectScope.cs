using Microsoft.Data.Sqlite;
using System.Data;

namespace CoreLib
{
	class AspectScope : SqliteConnection
	{
		object dbOperationLock = new object();

		public AspectScope(string cs)
		  : base(cs)
		{
		}

		/// <summary>
		/// One lock covers command creation, transaction start and close, so these calls don't
		/// overlap on this connection.
		/// </summary>
		public override SqliteCommand CreateCommand()
		{
			lock(dbOperationLock)
				return base.CreateCommand();
		}

		/// <summary>
		/// An already open transaction is handed back instead of starting another, so callers end
		/// up sharing it.
		/// </summary>
		public override SqliteTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			lock (dbOperationLock)
				return (Transaction == null)
				  ? base.BeginTransaction(isolationLevel)
				  : Transaction;
		}

		public override void Close()
		{
			lock(dbOperationLock)
				base.Close();
		}
	}
}
