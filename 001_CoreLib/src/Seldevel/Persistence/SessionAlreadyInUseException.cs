using System;

namespace Seldevel.Persistence
{
	/// <summary>
	/// Adds no data of its own. The three constructors pass straight to Exception.
	/// </summary>
	public class SessionAlreadyInUseException : Exception
	{
		public SessionAlreadyInUseException()
			: base() { }

		public SessionAlreadyInUseException(string message)
			: base(message) { }

		public SessionAlreadyInUseException(string message, Exception inner)
			: base(message, inner) { }
	}
}
