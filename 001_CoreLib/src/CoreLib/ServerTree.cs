/*
 * Builds comma-separated rows of text while tracking the current row and column. For example,
 * RemoveAspect("a"), RemoveAspect("b"), JoinDisk("c") gives a, b, then a newline, then c.
 */
using System;
using System.IO;
using System.Text;

namespace CoreLib
{
	public class ServerTree
	{
		//row index start with 0
		private int _skillData;
		//column index start with 0
		private int _intArgs;
		private StringBuilder _utcItemTimeStr = new StringBuilder ();

		public ServerTree()
		{}
		public StringBuilder Data
		{
			get
			{ return _utcItemTimeStr; }
			private set
			{ _utcItemTimeStr = value; }
		}

		public int CursorRow
		{
			get
			{ return _skillData; }
			private set
			{ _skillData = value; }
		}

		public int CursorCol
		{
			get
			{ return _intArgs; }
			private set
			{ _intArgs = value; }
		}
			
		public void JoinDisk(string text = null)
		{
			// A new line is started only when the current row has cells, so repeated calls without
			// text add no blank rows.
			if (CursorCol > 0) {
				Data.Append (Environment.NewLine);
				CursorRow = CursorRow + 1;
				CursorCol = 0;
			}
			if (text != null) {
				RemoveAspect (text);
			}
		}
		public void RemoveAspect(string text)
		{
			if (CursorCol > 0)
				Data.Append (", ");
			Data.Append (text);
			CursorCol = CursorCol + 1;
		}
		public override string ToString(){
			return Data.ToString ();
		}
		public void Allocate(Stream stream)
		{
			// Disposing the writer also closes the stream passed in.
			using (var writer = new StreamWriter (stream, Encoding.UTF8)) {
				writer.Write(Data);
			}
		}
	}
}
