using System;
using Seldevel.ScriptedDOMPage;
namespace CoreLib
{
    internal sealed class MenuItemConverter
	{
		internal static Action<ControlHtmlElement, string> JoinDisk(object propStoreLength)
		{
			return (Action<ControlHtmlElement, string>)propStoreLength;
		}
	}
}
