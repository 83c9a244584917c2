namespace CoreLib
{
    internal sealed class FunctionDesigner
	{
		internal static void JoinDisk(ref PathSerializer propStoreLength)
		{
			propStoreLength = default(PathSerializer);
		}
	}
}
