using System;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;

namespace Seldevel.ScriptedDOMPage
{
	/// <summary>
	/// A control of a scripted HTML page bound to its element; changes are reported on the UI thread.
	/// </summary>
	public abstract class ControlHtmlElement
	{
		readonly ControlList invokeOnUIThread;

		protected ControlHtmlElement(IHtmlElement htmlElement, ControlList invokeOnUIThread)
		{
			HtmlElement = htmlElement;
			this.invokeOnUIThread = invokeOnUIThread;
		}

		public IHtmlElement HtmlElement { get; }

		public abstract string Type { get; }

		public event Action<ControlHtmlElement> Changed;

		protected void RaiseChanged()
		{
			var changed = Changed;
			if (changed == null)
				return;

			if (invokeOnUIThread != null)
				invokeOnUIThread(() => changed(this));
			else
				changed(this);
		}

		protected virtual void ProcessMutation(IMutationRecord record)
		{
		}
	}
}
