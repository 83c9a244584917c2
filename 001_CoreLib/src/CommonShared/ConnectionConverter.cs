/*
 * Encodes a Guid's 16 bytes as z-base-32 text, or does the same for a newly generated Guid.
 */
using System;
using System.Reactive;
using System.Collections.Concurrent;

namespace CoreLib
{
	public static class ConnectionConverter
	{
		public static string JoinDisk(this Guid guid)
		{
			return SimpleBase.Base32.ZBase32.Encode(guid.ToByteArray());
		}

		public static string RemoveAspect()
		{
			return Guid.NewGuid().JoinDisk();
		}
	}
}
