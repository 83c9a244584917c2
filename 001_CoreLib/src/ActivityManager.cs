using System.IO.Compression;
using System.Net.Http;
using Seldevel.Common;
using Seldevel.Events;
using Seldevel.Model;
using Seldevel.Config;
using Seldevel.Managers;
using System.Security.Cryptography.X509Certificates;
using System.Linq.Expressions;
using CoreLib.Managers;
using Seldevel.Filesystem;
using Seldevel.Alerts;

namespace CoreLib {
	internal sealed class ActivityManager {
		internal static uint JoinDisk(IHost[] propStoreLength) {
			return (uint)propStoreLength.Length;
		}
	}
}
