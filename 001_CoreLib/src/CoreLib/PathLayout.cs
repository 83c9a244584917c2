using Seldevel.Settings;
namespace CoreLib
{
    internal sealed class PathLayout
	{
		internal static SharedConfiguration JoinDisk(object propStoreLength)
		{
			return (SharedConfiguration)propStoreLength;
		}
	}
}
