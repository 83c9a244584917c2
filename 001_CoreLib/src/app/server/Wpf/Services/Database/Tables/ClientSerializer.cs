/*
 * Runs caller-supplied delegates against a SQLite database, giving each call its own connection,
 * opened from one stored connection string and disposed when the delegate returns. One
 * ReaderWriterLockSlim per instance lets JoinDisk calls run side by side, while RemoveAspect and
 * Allocate calls each run alone, excluding readers and other writers.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading;

namespace CoreLib
{
  public class ClientSerializer : DirectoryToken<SqliteConnection>
  {
    public ClientSerializer(string connectionString) => this.connectionString = connectionString;
    public void JoinDisk(Action<SqliteConnection> action)
    {
      // The lock is built with the default policy, which forbids recursion, so a delegate that
      // calls back into this same instance throws LockRecursionException.
      this.locker.EnterReadLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          action(connection);
        }
      }
      finally
      {
        this.locker.ExitReadLock();
      }
    }
    public T JoinDisk<T>(Func<SqliteConnection, T> func)
    {
      this.locker.EnterReadLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          // The using block disposes the connection before the finally releases the lock, so func
          // must not return a reader or anything else that still needs this connection open.
          return func(connection);
        }
      }
      finally
      {
        this.locker.ExitReadLock();
      }
    }
    public void RemoveAspect(Action<SqliteConnection> action)
    {
      // Exclusive entry waits until every running reader and writer on this instance has finished.
      // RemoveAspect and Allocate share this lock and behave alike.
      this.locker.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          action(connection);
        }
      }
      finally
      {
        this.locker.ExitWriteLock();
      }
    }
    public void Allocate(Action<SqliteConnection> action)
    {
      this.locker.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          action(connection);
        }
      }
      finally
      {
        this.locker.ExitWriteLock();
      }
    }
    public T Allocate<T>(Func<SqliteConnection, T> func)
    {
      this.locker.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          return func(connection);
        }
      }
      finally
      {
        this.locker.ExitWriteLock();
      }
    }
    string connectionString;
    ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
  }
}
