using MagHubShared.Messaging.Messages.SentinelMessages;
namespace CoreLib
{
    internal sealed class PackageService
	{
		internal static nuint JoinDisk(ExceptionBundleMessageData[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
