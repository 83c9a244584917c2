namespace CoreLib
{
    internal sealed class PackageOptions
	{
		internal static Plugin JoinDisk(object propStoreLength)
		{
			return (Plugin)propStoreLength;
		}
	}
}
