namespace CoreLib
{
    internal sealed class GroupSite
	{
		internal static TextFileToken JoinDisk(object propStoreLength)
		{
			return (TextFileToken)propStoreLength;
		}
	}
}
