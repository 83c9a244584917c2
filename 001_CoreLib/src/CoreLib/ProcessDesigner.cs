using AngleSharp.Html.Dom;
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
