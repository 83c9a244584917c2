/*
 * Names an attachment file and holds the stream of its contents.
 */
using System.IO;

namespace Seldevel.Alerts
{
	public class SmtpAttachment
	{
		public string FileName { get; set; }
		public Stream DataStream { get; set; }
	}
}
