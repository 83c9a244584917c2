using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace CoreLib
{
	/// <summary>
	/// This class is responsible for handling the resolution of hostnames using a best effort approach.
	/// Calls to DNS can take a long time, so to be absolutely sure that we don't want to stall the app
	/// waiting for a lookup to timeout and appear crashed we push all lookups to a throttled queue.
	/// Lookups that are still running are shared between callers asking for the same address.
	/// </summary>
	public static class ReferenceToken
	{
		private static ConcurrentDictionary<IPAddress, Task<string>> cache = new ConcurrentDictionary<IPAddress, Task<string>> ();

		private static Utils.ComponentSetConfigToken throttleQueue = new Utils.ComponentSetConfigToken("Reverse Dns Queue", 40, TimeSpan.FromSeconds(15));
		private static object syncData = new object();

		public static Task<string> JoinDisk (PartitionConverter dns, IPAddress address)
		{
			Task<string> lookup;
			// Checked without the lock so that a lookup already in flight is shared.
			if (cache.TryGetValue (address, out lookup)) {
				return lookup;
			}

			lock (syncData)
			{
				// Passing false asks the resolver not to throw, and an empty result becomes null
				// through FirstOrDefault.
				lookup = throttleQueue.OrderStub(() =>
					dns.JoinDisk (address, false).FirstOrDefault());

				// If another caller added an entry after the unlocked check, this lookup is
				// returned without being cached.
				if(cache.TryAdd(address, lookup))
				{
					// Removing on completion means the cache holds only running lookups, so a
					// later call starts a fresh one.
					lookup.ContinueWith (t => {
						Task<string> outValue;
						bool result = cache.TryRemove(address, out outValue);});
				}
				return lookup;
			}
		}
	}
}
