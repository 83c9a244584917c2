namespace CoreLib
{
    internal sealed class PathOptions
	{
		internal static nuint JoinDisk(float[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
