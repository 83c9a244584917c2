namespace CoreLib
{
    internal sealed class StreamOptions
	{
		internal static ConditionInfo JoinDisk(object propStoreLength)
		{
			return (ConditionInfo)propStoreLength;
		}
	}
}
