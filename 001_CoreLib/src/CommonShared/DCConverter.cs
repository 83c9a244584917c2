using System;
using System.Reactive;
using System.Collections.Concurrent;

namespace CoreLib
{
	public static class ConnectionConverter
	{
		public static string JoinDisk(this Guid guid)
		{
			return Wiry.Base32.Base32Encoding.ZBase32.GetString(guid.ToByteArray());
		}

		public static string RemoveAspect()
		{
			return Guid.NewGuid().JoinDisk();
		}
	}
}
