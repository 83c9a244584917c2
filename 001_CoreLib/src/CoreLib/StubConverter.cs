using Seldevel.Controller;
namespace CoreLib
{
    internal sealed class StubConverter
	{
		internal static ClientSentinelInfo JoinDisk(object propStoreLength)
		{
			return (ClientSentinelInfo)propStoreLength;
		}
	}
}
