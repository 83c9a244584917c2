namespace CoreLib
{
    internal sealed class GroupStream
	{
		internal static BuilderSite JoinDisk(object propStoreLength)
		{
			return (BuilderSite)propStoreLength;
		}
	}
}
