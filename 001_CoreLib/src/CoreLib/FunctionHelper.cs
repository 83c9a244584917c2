using System.Collections.Generic;
using ExceptionBundleList = System.Collections.Generic.List<Seldevel.ExceptionManagement.ExceptionBundle>;
using ErrorBundleEnumerator = System.Collections.Generic.List<Seldevel.ExceptionManagement.ExceptionBundle>.Enumerator;
namespace CoreLib
{
    internal sealed class FunctionHelper
	{
		internal static void JoinDisk(ref ErrorBundleEnumerator propStoreLength)
		{
			propStoreLength = default(ErrorBundleEnumerator);
		}
	}
}
