/*
 * Returns how many elements an ISquadSummary array holds, as an unsigned integer; a null array
 * throws.
 */
using System.Collections.Concurrent;

using Seldevel.Alerts.Actions;
using Seldevel.Persistence;
using Seldevel.Model;
using Seldevel.Common;
using Seldevel.Alerts;

namespace CoreLib {
	internal sealed class ActionManager {
		internal static uint JoinDisk(ISquadSummary[] propStoreLength) {
			return (uint)propStoreLength.Length;
		}
	}
}
