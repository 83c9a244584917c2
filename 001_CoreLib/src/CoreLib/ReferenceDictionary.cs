namespace CoreLib
{
    internal sealed class ReferenceDictionary
	{
		internal static decimal JoinDisk(double propStoreLength)
		{
			return (decimal)propStoreLength;
		}
	}
}
