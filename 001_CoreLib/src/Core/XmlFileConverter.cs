/*
 * Holds one internal static CancellationTokenSource, null until assigned and visible to every
 * thread.
 */
namespace CoreLib 
{
	using System.Threading;

	internal sealed class XmlFileConverter {
		internal static CancellationTokenSource propStoreLength;
	}
}
