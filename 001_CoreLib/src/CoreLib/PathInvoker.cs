/*
 * A plain data holder with three public fields and no methods or logic.
 */
using System.IO.Pipes;

namespace CoreLib
{
    public class PathInvoker
	{
		public string propStoreLength;

		public WindowList oy;

		public bool oz;
	}
}
