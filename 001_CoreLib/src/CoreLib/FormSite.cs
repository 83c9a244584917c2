namespace CoreLib
{
    internal sealed class FormSite
	{
		internal static DatabaseService JoinDisk(object propStoreLength)
		{
			return (DatabaseService)propStoreLength;
		}
	}
}
