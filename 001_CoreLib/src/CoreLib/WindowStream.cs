namespace CoreLib
{
    internal sealed class WindowStream
	{
		internal static ActionEventArgs JoinDisk(object propStoreLength)
		{
			return (ActionEventArgs)propStoreLength;
		}
	}
}
