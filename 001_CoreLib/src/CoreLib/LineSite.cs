using System.Net;
namespace CoreLib
{
    internal sealed class LineSite
	{
		internal static nuint JoinDisk(IPAddress[] propStoreLength)
		{
			return (nuint)propStoreLength.Length;
		}
	}
}
