/*
 * Wraps an AngleSharp input or textarea element as a text box control whose text and placeholder
 * can be read and written. Setters change the element and then notify subscribers. DOM mutations
 * passed to ProcessMutation raise the same notifications, so subscribers hear about changes made
 * from either side. Inputs keep their text in the value attribute, while textareas keep it in
 * TextContent.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using CoreLib;
using System;
using System.Linq;
using System.Threading;

namespace Seldevel.ScriptedDOMPage
{
	public class TextBoxControlHtmlElement : ControlHtmlElement
	{
		/// <summary>
		/// Throws for any element that is neither an input nor a textarea. It also throws for an
		/// input whose Type is not text, textarea, search or email, so an input of type "password"
		/// is rejected.
		/// </summary>
		public TextBoxControlHtmlElement(IHtmlElement htmlElement, ControlList invokeOnUIThread) : base(htmlElement, invokeOnUIThread)
		{
			if ((!(htmlElement is IHtmlInputElement) && !(htmlElement is IHtmlTextAreaElement)) || (htmlElement is IHtmlInputElement &&
				!new string[] { "text", "textarea", "search", "email" }.Contains(((IHtmlInputElement)htmlElement).Type)))
				throw new ArgumentException("Element is not an input of type text, textarea, search, password, tel, url, email or number");
		}

		private Action<TextBoxControlHtmlElement, string> textChanged;
		public Action<TextBoxControlHtmlElement, string> PlaceHolderChanged;

		public event Action<TextBoxControlHtmlElement, string> TextChanged
		{
			// Retries a compare-and-swap until no other thread has replaced the delegate in
			// between, so concurrent subscriptions are not lost.
			add
			{
				Action<TextBoxControlHtmlElement, string> prev = textChanged;
				Action<TextBoxControlHtmlElement, string> curr;
				do
				{
					curr = prev;
					Action<TextBoxControlHtmlElement, string> next = (Action<TextBoxControlHtmlElement, string>)Delegate.Combine(curr, value);
					prev = Interlocked.CompareExchange(ref textChanged, next, curr);
				} while (prev != curr);
			}
			remove
			{
				Action<TextBoxControlHtmlElement, string> prev = textChanged;
				Action<TextBoxControlHtmlElement, string> curr;
				do
				{
					curr = prev;
					Action<TextBoxControlHtmlElement, string> next = (Action<TextBoxControlHtmlElement, string>)Delegate.Remove(curr, value);
					prev = Interlocked.CompareExchange(ref textChanged, next, curr);
				} while (prev != curr);
			}
		}

		public string Text
		{
			get => HtmlElement is IHtmlInputElement ? ((IHtmlInputElement)HtmlElement).GetAttribute("value") : HtmlElement.TextContent;
			set
			{
				// An unchanged value returns early, so assigning the current text raises no
				// events.
				if (Text != value)
				{
					if (HtmlElement is IHtmlInputElement)
						((IHtmlInputElement)HtmlElement).SetAttribute("value", value);
					else
						HtmlElement.TextContent = value;
					textChanged?.Invoke(this, value);
					RaiseChanged();
				}
			}
		}

		public string Placeholder
		{
			get => HtmlElement.GetAttribute("placeholder");
			set
			{
				if (Placeholder != value)
				{
					HtmlElement.SetAttribute("placeholder", value);
					PlaceHolderChanged?.Invoke(this, value);
				}
			}
		}

		public override string Type => "text";

		public string InputType => (HtmlElement as IHtmlInputElement)?.Type;

		protected override void ProcessMutation(IMutationRecord record)
		{
			base.ProcessMutation(record);

			// Both value-attribute and character-data mutations reread Text, so handlers get the
			// element's current text.
			if (record.AttributeName == "value" || record.Type == "characterData")
			{
				textChanged?.Invoke(this, Text);
				RaiseChanged();
			}
			else if (record.AttributeName == "placeholder")
				PlaceHolderChanged?.Invoke(this, Placeholder);
		}
	}
}
