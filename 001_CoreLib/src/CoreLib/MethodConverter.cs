using WInvoiceList = System.Collections.Generic.List<MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData>;
namespace CoreLib
{
    internal sealed class MethodConverter
	{
		internal static void JoinDisk(ref WInvoiceList.Enumerator propStoreLength)
		{
			propStoreLength = default(WInvoiceList.Enumerator);
		}
	}
}
