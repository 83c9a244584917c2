/*
 * Builds a MIME message from the email settings, the recipient list, text and optional HTML bodies
 * and attachments, then sends it over one MailKit SMTP connection under a shared 15-second
 * timeout. Settings are checked before any connection is opened, and each problem found is
 * reported as an AlertException.
 */
using Seldevel.Common;
using Seldevel.Settings.Server;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using NGraphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Seldevel.Alerts
{
	public static class SmtpUtil
	{
		/// <summary>
		/// Accepts the server certificate only when the TLS handshake reported no policy errors.
		/// </summary>
		private static Boolean ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public static async Task SendEmail(EmailSettings emailSettings, String to, String subject, String body, String htmlBody, IEnumerable<SmtpAttachment> attachments = null)
		{
			if (string.IsNullOrEmpty(emailSettings.ReturnAddress))
				throw new AlertException("Please indicate the email address that the email should appear to be sent from");

			var theMessage = new MimeMessage();

			InternetAddress fromAddress;
			if (!InternetAddress.TryParse(Encoding.UTF8.GetBytes(emailSettings.ReturnAddress), out fromAddress))
				throw new AlertException($"The return email address '{emailSettings.ReturnAddress}' doesn't appear to be a valid email address");

			if (string.IsNullOrEmpty(emailSettings.SmtpServer))
				throw new AlertException("You haven't specified an SMTP mail server.\r\n\r\nThis prevents MagHub from connecting to your mail account to send email reports.\r\n\r\nConfigure this in the Email tab of the Settings window.");

			theMessage.From.Add(fromAddress);
			theMessage.ReplyTo.Add(fromAddress);

			var splits = to.Split( new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < splits.Length; i++)
			{
				var str = splits[i];

				InternetAddress address;
				if (InternetAddress.TryParse(str, out address))
					theMessage.To.Add(address);
				else
					throw new AlertException($"Unable to interpret '{str}' as an email address");
			}

			theMessage.Subject = subject;

			var builder = new BodyBuilder();

			builder.TextBody = body;

			if(htmlBody != null)
				builder.HtmlBody = htmlBody;

			if (attachments != null)
			{
				foreach (var attachment in attachments)
				{
					var mimeEntity = builder.Attachments.Add(attachment.FileName, attachment.DataStream);
					mimeEntity.ContentId = MimeKit.Utils.MimeUtils.GenerateMessageId();
				}
			}

			theMessage.Body = builder.ToMessageBody();
				
			try
			{
				// One token bounds connect, authenticate and send together, so a slow connect
				// leaves less time for the rest. Expiry surfaces as OperationCanceledException and
				// becomes the timeout exception below.
				var cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));


				using (var smtpClient = new SmtpClient())
				{
					smtpClient.ServerCertificateValidationCallback = ValidateServerCertificate;

					var token = cancelSource.Token;

					// With UseStartTls, port 465 selects implicit TLS and any other port uses
					// STARTTLS. Without it, the connection is unencrypted.
					await smtpClient.ConnectAsync(emailSettings.SmtpServer, emailSettings.ServerPort, emailSettings.UseStartTls ? (emailSettings.ServerPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls) : SecureSocketOptions.None, token);

					// Removing XOAUTH2 keeps MailKit from choosing OAuth, since only a username
					// and password are available.
					smtpClient.AuthenticationMechanisms.Remove("XOAUTH2");

					if (emailSettings.UseSmtpAuth)
					{
						if (string.IsNullOrEmpty(emailSettings.SmtpServerUsername) || string.IsNullOrEmpty(emailSettings.SmtpServerPassword))
						{
							// This AlertException, like any non-cancellation error from MailKit,
							// passes through the catch below unchanged.
							throw new AlertException("You have indicated you force a login to the SMTP server when sending email, but have left the username and/or password blank in the Settings - Email tab");
						}
						await smtpClient.AuthenticateAsync(emailSettings.SmtpServerUsername, emailSettings.SmtpServerPassword, token);
					}

					await smtpClient.SendAsync(theMessage, token);

					// Disconnect uses its own token, so the 15-second timeout does not cut it
					// short.
					await smtpClient.DisconnectAsync(true, new CancellationToken());
				}
			}
			catch (OperationCanceledException)
			{
				throw new Exception("A timeout occured when sending email");
			}
		}
	}
}
