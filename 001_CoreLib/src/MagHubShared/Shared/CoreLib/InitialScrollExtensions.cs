/*
 * Stores an element's initial scroll position as an integer data attribute and reads it back.
 */
using AngleSharp.Html.Dom;

namespace CoreLib
{
	public static class InitialScrollExtensions
	{
		public static void SetInitialScroll(this IHtmlElement element, int value)
		{
			((AngleSharp.Dom.IElement)element).SetAttribute("data-initial-scroll", value.ToString());
		}

		public static int GetInitialScroll(this IHtmlElement element)
		{
			// Throws when the attribute was never set or is not an integer.
			return int.Parse(((AngleSharp.Dom.IElement)element).GetAttribute("data-initial-scroll"));
		}
	}
}
