using AngleSharp.Dom.Html;
namespace CoreLib
{
    internal sealed class ProcessDesigner
	{
		internal static IHtmlSelectElement JoinDisk(object propStoreLength)
		{
			return propStoreLength as IHtmlSelectElement;
		}
	}
}
