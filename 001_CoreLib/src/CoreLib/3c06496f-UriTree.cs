using AngleSharp.Dom.Html;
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
