/*
 * Plain settable record of one column's index, width, definition name and hidden flag, with no
 * validation.
 */
using System;

namespace Seldevel.ViewModel
{
	public class ColumnDisplayState
	{
		public ColumnDisplayState()
		{
		}
		public int Index
		{
			get;
			set;
		}
		public double Width
		{
			get;
			set;
		}
		public string ColDefName
		{
			get;
			set;
		}
		public bool Hidden
		{
			get;
			set;
		}
	}
}
