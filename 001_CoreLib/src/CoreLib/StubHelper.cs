namespace CoreLib
{
    internal sealed class StubHelper
	{
		internal static float[] JoinDisk(int propStoreLength)
		{
			return new float[propStoreLength];
		}
	}
}
