namespace CoreLib
{
    internal sealed class NetworkAttribute
	{
	    internal static double[] JoinDisk(int propStoreLength)
		{
			return new double[propStoreLength];
		}
	}
}
