namespace CoreLib
{
    internal sealed class MemoryStream
	{
		internal static DeploymentDictionary JoinDisk(object propStoreLength)
		{
			return (DeploymentDictionary)propStoreLength;
		}
	}
}
