using System;
using Seldevel.ScriptedDOMPage;
namespace CoreLib
{
    internal sealed class FormCollection
	{
		internal static Action<ControlHtmlElement> JoinDisk(object propStoreLength)
		{
			return (Action<ControlHtmlElement>)propStoreLength;
		}
	}
}
