using Seldevel.Persistence;
namespace CoreLib
{
    internal sealed class DriveSite
	{
		internal static TreeNodeStack JoinDisk(object propStoreLength)
		{
			return (TreeNodeStack)propStoreLength;
		}
	}
}
