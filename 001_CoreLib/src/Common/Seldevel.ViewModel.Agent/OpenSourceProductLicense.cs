using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using NGraphics;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using Seldevel.Model;
using Seldevel.Controller;

namespace Seldevel.ViewModel
{
	public class OpenSourceProductLicense
	{
		public OpenSourceProductLicense()
		{

		}

		public string ID { get; set; }
		public string ProductName { get; set; }
		public string LicenseType { get; set; }
		public string LicenseLink { get; set; }
		public string LicenseContent { get; set; }
	}
}
