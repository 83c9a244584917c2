namespace CoreLib
{
    internal sealed class ConnectionInfo
	{
		internal static Icon JoinDisk(object propStoreLength)
		{
			return (Icon)propStoreLength;
		}
	}
}
