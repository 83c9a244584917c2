namespace CoreLib
{
    internal sealed class ProjectEventArgs
	{
		internal static nuint JoinDisk(int[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
