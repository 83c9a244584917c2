using Seldevel.ExceptionManagement;
namespace CoreLib
{
    internal sealed class EmulatorSite
	{
		internal static ProcessOptions JoinDisk(object propStoreLength)
		{
			return (ProcessOptions)propStoreLength;
		}
	}
}
