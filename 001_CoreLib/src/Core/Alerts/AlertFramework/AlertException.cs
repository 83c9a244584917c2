using System;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Exception for alert handling (actions and conditions) errors that
	/// are recoverable and may be user-visible.
	/// </summary>
	public class AlertException : Exception
	{
		public AlertException()
		{
		}

		public AlertException(string message) : base(message)
		{
		}

		/// <summary>
		/// The original failure is kept as InnerException while the message stays user-visible.
		/// </summary>
		public AlertException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
