namespace CoreLib
{
    internal sealed class AddinHelper
	{
		internal static nuint JoinDisk(byte[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
