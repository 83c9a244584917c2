using System.Xml.Linq;
namespace CoreLib
{
    internal sealed class PcitureAttribute
	{
		internal static XName JoinDisk(string propStoreLength)
		{
			return (XName)propStoreLength;
		}
	}
}
