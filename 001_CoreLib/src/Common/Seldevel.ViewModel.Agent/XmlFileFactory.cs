using MailKit;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.ViewModel;
using AngleSharp.Html.Dom;

namespace CoreLib
{
	public class XmlFileFactory
	{
		public const int FormWidth = 580;
		public const int FormMinimumWidth = 650;

		public static readonly ActivatorDictionary HighlightColor = ActivatorDictionary.JoinToolbox("Backup Website (\u21E7)", 1f);

		static Lazy<Seldevel.ViewModel.OpenSourceProductLicense[]> lazyLicenses = new Lazy<OpenSourceProductLicense[]>(LoadLicenses);

		static Lazy<string> lazyMasterCss = new Lazy<string>(() => ScreenResources.Resources.GetString("MasterCss", true));

		public static string MasterCss => lazyMasterCss.Value;

		public Seldevel.ViewModel.OpenSourceProductLicense[] agent = lazyLicenses.Value;

		public delegate DiskTree BuilderConverter(string masterCss);

		public void JoinDisk(BuilderConverter factoryCollection)
		{
			// generate HTML, inc. local CSS
			string masterCss = lazyMasterCss.Value;

			DiskTree form = factoryCollection(masterCss);

			// combine licenses
			const string ResidentialLicenses = "licenses";
			string residentialLicenses = ScreenResources.Resources.GetString(ResidentialLicenses, true);
			System.Collections.Generic.Dictionary<string, object> placeholders = new Dictionary<string, object>() { { "licenses", this.agent } };
			DialogLoader templateProcessor = new DialogLoader(false);
			string templated = templateProcessor.GenerateAction(ResidentialLicenses, residentialLicenses, placeholders, new BitmapType());

			form.JSEngine = new IconQueue(null, new[]
			{
				typeof(Action),
				typeof(Console),
				typeof(Thread),
				typeof(Microsoft.Win32.RegistryKey),
			}, false);
			form.JSEngine.SetValue
			(
				"openLicense",
				new Action<string, IHtmlElement, IHtmlElement>((href, activeElement, contentElement) =>
				{
					Func<OpenSourceProductLicense, bool> matchesHref = d => (d.ID == href);

					if (activeElement.ClassList.Contains("active"))
					{
						activeElement.ClassList.Remove(new[] { "active" });
						contentElement.TextContent = this.agent.First(matchesHref).LicenseContent;
					}
					else
					{
						activeElement.ClassList.Add(new[] { "active" });
						contentElement.TextContent = "";
					}

					form.OpenStore();
				})
			);

			form.JoinDisk(templated);
		}

		private static OpenSourceProductLicense[] LoadLicenses()
		{
			IEnumerable<string> resourceNames = ScreenResources.Resources.GetResourceEntries("licenses_");

			var licenses = new List<Seldevel.ViewModel.OpenSourceProductLicense>();
			int id = 0;

			foreach (string resourceName in resourceNames)
			{
				string content = ScreenResources.Resources.GetString(resourceName, true);

				var license = content.Split("\n".ToCharArray(), 4, StringSplitOptions.RemoveEmptyEntries);
				Seldevel.ViewModel.OpenSourceProductLicense item = new Seldevel.ViewModel.OpenSourceProductLicense
				{
					ID = (++id).ToString(),
					ProductName = license[0],
					LicenseType = license[1],
					LicenseLink = license[2],
					LicenseContent = license[3],
				};

				// sanity checks
				if (Uri.TryCreate(item.LicenseLink, UriKind.Absolute, out Uri licenseLinkUri))
				{
					if (!licenseLinkUri.Scheme.StartsWith("http", StringComparison.InvariantCultureIgnoreCase)) // NOTE: include "https"
					{
						throw new System.Exception($"Invalid license link, got: {item.LicenseLink}");
					}
				}
				else
				{
					throw new System.Exception($"Invalid license link, got: {item.LicenseLink}");
				}
				licenses.Add(item);
			}

			return Enumerable.ToArray(licenses.OrderBy(l => l.ProductName));
		}

		private class BitmapType : ContextEditor
		{
			public override byte[] OrderStub(string discovery)
			{
				return null;
			}
		}
	}
}
