/*
 * Caches values by key and evicts those not touched within a fixed span. Each write records the
 * key's last-touch time in a min-priority queue alongside the dictionary. Every method changes
 * both structures under the write lock so they stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Priority_Queue;
using Seldevel.Common;

namespace CoreLib
{
	public class DockingPane<T0, T1> : PageToken
	{
		private readonly TimeSpan _longTime;
		private readonly SimplePriorityQueue<T0, DateTimeOffset> _voice;
		private readonly Dictionary<T0, T1> _sessionCache;
		private readonly ReaderWriterLockSlim _syncRoot;

		public DockingPane(TimeSpan longTime)
		{
			_syncRoot = new ReaderWriterLockSlim ();
			_sessionCache = new Dictionary<T0, T1>();
			_longTime = longTime;
			_voice = new SimplePriorityQueue<T0, DateTimeOffset>();
		}

		/// <summary>
		/// add and update run while the write lock is held, so they must not call back into this
		/// cache.
		/// </summary>
		public T1 RemoveAspect(T0 key, Func<T0, T1> add, Func<T0, T1, T1> update)
		{
			_syncRoot.EnterWriteLock ();

			try {
				T1 item;
				if (_sessionCache.TryGetValue (key, out item)) {
					item = update (key, item);
					_sessionCache [key] = item;
					_voice.UpdatePriority(key, DateTimeOffset.UtcNow);
				} else {
					item = add (key);
					_sessionCache.Add(key, item);
					_voice.Enqueue (key, DateTimeOffset.UtcNow);
				}
				return item;
			} finally {
				_syncRoot.ExitWriteLock ();
			}
		}

		public void Allocate ()
		{
			_syncRoot.EnterWriteLock ();

			try {
				_voice.Clear ();
				_sessionCache.Clear ();
			} finally {
				_syncRoot.ExitWriteLock ();
			}
		}

		public void JoinDisk()
		{
			_syncRoot.EnterWriteLock ();

			try {
				DateTimeOffset stale = DateTimeOffset.UtcNow.Subtract (_longTime);

				// The queue yields the oldest touch first, so eviction stops at the first fresh
				// key. With a 10-minute span, a key touched 12 minutes ago is removed.
				while (_voice.Count > 0
					&& DateTimeOffset.Compare (_voice.GetPriority (_voice.First), stale) < 0) {
					var key = _voice.Dequeue ();
					_sessionCache.Remove(key);
				}
			} finally {
				_syncRoot.ExitWriteLock ();
			}
		}
	}
}
