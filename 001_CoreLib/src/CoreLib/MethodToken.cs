namespace CoreLib
{
    internal sealed class MethodToken
	{
		internal static nuint JoinDisk(QueueSet[] propStoreLength)
		{
			return (nuint)propStoreLength.Length; 
		}
	}
}
