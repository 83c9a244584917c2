namespace CoreLib
{
    internal sealed class PackageType
	{
		internal static ActionStream JoinDisk(object propStoreLength)
		{
			return propStoreLength as ActionStream;
		}
	}
}
