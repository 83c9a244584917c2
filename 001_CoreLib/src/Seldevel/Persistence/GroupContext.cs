using Remoting;
using Seldevel.Persistence;

namespace CoreLib
{
	// This enables tracking which rows have been updated on both sides, and therefore must be IN SYNC
	[ConstructClass(ConstructType.BinaryMessagePack)]
	public class GroupContext : ISessionSyncState
	{
		/// <summary>
		/// Every Last…ID stays 0 until it is set. A blank instance therefore reports nothing synced
		/// yet.
		/// </summary>
		public GroupContext() { }

		public long HubSessionID { get; set; }
		public long HubSentinelID { get; set; }
		public string SessionUniqueID { get; set; }
		public long LastCommentUpdateID { get; set; }
		public long LastExceptionBundleID { get; set; }
		public long LastHostUpdateID { get; set; }
		public long LastRouteID { get; set; }
		public long LastSampleSetID { get; set; }
	}
}
