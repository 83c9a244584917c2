namespace CoreLib
{
    internal sealed class BookmarkSerializer
	{
		internal static ToolbarFactory JoinDisk(object propStoreLength)
		{
			return (ToolbarFactory)propStoreLength;
		}
	}
}
