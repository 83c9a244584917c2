namespace CoreLib
{
    internal sealed class ClientToken
	{
		internal static byte[] JoinDisk(int propStoreLength)
		{
			return new byte[propStoreLength];
		}
	}
}
