namespace CoreLib
{
    internal sealed class ProjectTree
	{
		internal static object[] JoinDisk(int propStoreLength)
		{
			return new object[propStoreLength];
		}
	}
}
