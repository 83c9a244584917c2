namespace CoreLib
{
    internal sealed class StreamLayout
	{
		internal static ProjectInfo JoinDisk(object propStoreLength)
		{
			return (ProjectInfo)propStoreLength;
		}
	}
}
