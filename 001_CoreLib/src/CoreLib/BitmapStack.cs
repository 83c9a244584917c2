namespace CoreLib
{
    internal sealed class BitmapStack
	{
		internal static void JoinDisk(ref MemoryConverter propStoreLength)
		{
			propStoreLength = default(MemoryConverter);
		}
	}
}
