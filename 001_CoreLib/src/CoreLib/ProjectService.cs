namespace CoreLib
{
    internal sealed class ProjectService
	{
		internal static DirectoryLoader JoinDisk(object propStoreLength)
		{
			return (DirectoryLoader)propStoreLength;
		}
	}
}
