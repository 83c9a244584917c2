namespace CoreLib
{
    internal sealed class NetworkTable
	{
		internal static string[] JoinDisk(int propStoreLength)
		{
			return new string[propStoreLength];
		}
	}
}
