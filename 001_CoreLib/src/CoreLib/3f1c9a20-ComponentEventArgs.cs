using System;
using Seldevel.Licensing;

namespace CoreLib
{
	internal sealed class ComponentEventArgs
	{
		internal static bool JoinDisk(Func<LicenseStatusMode> propStoreLength)
		{
			return propStoreLength() == LicenseStatusMode.Free;
		}
	}
}
