using Seldevel.ExceptionManagement;
namespace CoreLib
{
    internal sealed class OutlineScope
	{
		internal static ExceptionBundle[] JoinDisk(int propStoreLength)
		{
			return new ExceptionBundle[propStoreLength];
		}
	}
}
