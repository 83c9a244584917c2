using System;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
  public class PackageTable : DirectoryToken<SqliteConnection>
  {
    /// <summary>
    /// Called once per operation. This class never disposes the connection it gets, so the factory
    /// owns the connection's lifetime.
    /// </summary>
    readonly Func<SqliteConnection> getConnection;

    /// <summary>
    /// Recursion lets a callback re-enter this instance on the same thread. Asking for the write
    /// lock while holding only the read lock still throws LockRecursionException.
    /// </summary>
    readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public PackageTable(Func<SqliteConnection> connection) => this.getConnection = connection;

    /// <summary>For writing.</summary>
    public void Allocate(Action<SqliteConnection> action)
    {
      // Exclusive: blocks until every reader and writer on this instance has left.
      this.locker .EnterWriteLock();
      try                        {        action(this.getConnection());                      }
      finally                    {this.locker .ExitWriteLock ();                            }
    }
    /// <summary>For reading.</summary>
    public void JoinDisk(Action<SqliteConnection> action)
    {
      this.locker .EnterReadLock();
      try                        {        action(this.getConnection());                      }
      finally                    {this.locker .ExitReadLock ();                             }
    }
    /// <summary>For for reading and returning data</summary>
    public T JoinDisk<T>(Func<SqliteConnection, T> func)
    {
      this.locker .EnterReadLock();
      // The result is built while the read lock is held. Any work done on it after the return runs
      // without the lock.
      try                        {return  func (this.getConnection());                      }
      finally                    {this.locker .ExitReadLock ();                             }
    }
    /// <summary>For writing and returning data.</summary>
    public T Allocate<T>(Func<SqliteConnection, T> func)
    {
      this.locker .EnterWriteLock();
      try                        {return  func (this.getConnection());                      }
      finally                    {this.locker .ExitWriteLock();                             }
    }

    /// <summary>PREFER CALLING A METHOD THAT RETURNS. This is for legacy code only. Because we don't want to pass internal data outside the strong consistency boundary, we should read, malloc and return in a single statement, such that we we want to do more processing of the data, we do so with the return value, outside the strong consistency boundary.</summary>
    [Obsolete(@"For legacy code only. We should be returning a value immediately from a read, not manipulating state while the connection is open.")]
    public void RemoveAspect(Action<SqliteConnection> action)
    {
      this.locker .EnterWriteLock();
      try                        {        action(this.getConnection());                      }
      finally                    {this.locker .ExitWriteLock ();                            }
    }
  }
}
