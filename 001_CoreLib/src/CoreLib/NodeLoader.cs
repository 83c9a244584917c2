namespace CoreLib
{
    internal sealed class NodeLoader
	{
		internal static void JoinDisk(ref VectorResolver propStoreLength)
		{
			propStoreLength = default(VectorResolver);
		}
	}
}
