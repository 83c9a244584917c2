using Seldevel.ExceptionManagement;
namespace CoreLib
{
    internal sealed class NodeDictionary
	{
		internal static Outline JoinDisk(object propStoreLength)
		{
			return (Outline)propStoreLength;
		}
	}
}
