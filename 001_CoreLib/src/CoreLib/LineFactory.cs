using Newtonsoft.Json.Linq;
namespace CoreLib
{
    internal sealed class LineFactory
	{
		internal static JToken JoinDisk(string propStoreLength)
		{
			return (JToken)propStoreLength; 
		}
	}
}
