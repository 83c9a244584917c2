/*
 * Returns the element count of an IHost array as an unsigned integer, so an empty array gives zero
 * and null throws.
 */
using System.IO.Compression;
using System.Net.Http;
using Seldevel.Common;
using Seldevel.Model;
using System.Security.Cryptography.X509Certificates;
using System.Linq.Expressions;
using Seldevel.Alerts;

namespace CoreLib {
	internal sealed class ActivityManager {
		internal static uint JoinDisk(IHost[] propStoreLength) {
			return (uint)propStoreLength.Length;
		}
	}
}
