namespace CoreLib
{
    internal sealed class ServerContext
	{
		internal static short[] JoinDisk(int propStoreLength)
		{
			return new short[propStoreLength];
		}
	}
}
