/*
 * Exception carrying only a message; SettingsFile throws it when its file lock wait fails.
 */
using System;

namespace CoreLib
{
	public class EditorConverter : Exception
	{
		public EditorConverter(string message) : base(message)
		{
		}
	}
}
