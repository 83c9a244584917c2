/*
 * Exception that passes its message and inner exception to its base.
 */
using System;

namespace Seldevel.Controller
{
	public class DeletedMissingRouteDataException : Exception
	{
		public DeletedMissingRouteDataException(string msg, Exception inner) : base(msg, inner)
		{ }
	}
}
