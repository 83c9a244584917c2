using Newtonsoft.Json.Linq;
namespace CoreLib
{
    internal sealed class FunctionLoader
	{
		internal static JObject JoinDisk(object propStoreLength)
		{
			return (JObject)propStoreLength;
		}
	}
}
