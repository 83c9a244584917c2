using System.Dynamic;
namespace CoreLib
{
    internal sealed class MethodCollection
	{
		internal static QueueSet[] JoinDisk(int propStoreLength)
		{
			return new QueueSet[propStoreLength];
		}
	}
}
