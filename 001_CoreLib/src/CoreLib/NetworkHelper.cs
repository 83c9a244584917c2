using Newtonsoft.Json;
namespace CoreLib
{
    internal sealed class NetworkHelper
	{
		internal static GroupLoader JoinDisk(object propStoreLength)
		{
			return (GroupLoader)propStoreLength;
		}
	}
}
