using Seldevel.Persistence;
namespace CoreLib
{
    internal sealed class DriveType
	{
		internal static ISessionSnapshot[] JoinDisk(int propStoreLength)
		{
			return new ISessionSnapshot[propStoreLength];
		}
	}
}
