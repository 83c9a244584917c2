namespace CoreLib
{
    internal sealed class LineSet
	{
		internal static PackageStream JoinDisk(object propStoreLength)
		{
			return (PackageStream)propStoreLength;
		}
	}
}
