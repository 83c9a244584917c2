namespace CoreLib
{
    internal sealed class PageStream
	{
		internal static ClientConverter JoinDisk(object propStoreLength)
		{
			return (ClientConverter)propStoreLength;
		}
	}
}
