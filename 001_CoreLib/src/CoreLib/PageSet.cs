namespace CoreLib
{
    internal sealed class PageSet
	{
		internal static SelectionLoader JoinDisk(object propStoreLength)
		{
			return (SelectionLoader)propStoreLength;
		}
	}
}
