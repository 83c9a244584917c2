using System.Collections.Concurrent;

using Seldevel.Alerts.Actions;
using Seldevel.Persistence;
using Seldevel.Events;
using Seldevel.Config;
using Seldevel.Model;
using Seldevel.Common;
using Seldevel.Filesystem;
using Seldevel.Alerts;

namespace CoreLib {
	internal sealed class ActionManager {
		internal static uint JoinDisk(ISquadSummary[] propStoreLength) {
			return (uint)propStoreLength.Length;
		}
	}
}
