using AngleSharp.Html.Dom;
namespace CoreLib
{
    internal sealed class FunctionResolver
	{
		internal static IHtmlTextAreaElement JoinDisk(object propStoreLength)
		{
			return propStoreLength as IHtmlTextAreaElement;
		}
	}
}
