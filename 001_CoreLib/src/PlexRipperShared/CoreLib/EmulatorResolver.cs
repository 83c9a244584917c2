/*
 * Read-only view over a list of column display states. ReadOnlyCollection wraps the given list
 * without copying it, so later changes to that list show through.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Seldevel.ViewModel;

namespace CoreLib
{
	public class EmulatorResolver : ReadOnlyCollection<Seldevel.ViewModel.ColumnDisplayState>
	{
		public EmulatorResolver( IList<Seldevel.ViewModel.ColumnDisplayState> sortedColDefNames ) : base( sortedColDefNames )
		{
		}
	}
}
