/*
 * Probes targets by launching an external ping command for each request in turn and parsing its
 * text output into the request's PacketInformation. SendPackets is async void, so the caller
 * regains control at the first await, and results arrive only through OnPacketResponse, with
 * failures going to ContextException. Start and Stop only toggle the running flag and token, and
 * sending does not consult them.
 */
using System;
using System.Net;
using System.Threading;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
	public class ViewContext : IPacketGenerator
	{
		public decimal PacketsSent { get; set; }

		public Action ThreadPrioritySetter { get; set; }

		/// <summary>
		/// FormatArguments fills the braced fields; the first space-separated word becomes the
		/// executable and the rest its argument string.
		/// </summary>
		private const string PingFormat = @"ping -n -c 1 -t {hop} -W {timeout} {target}";

		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		private CancellationToken _token;

		private bool _running;

		/// <summary>
		/// Requests are never queued here, so there is no backlog to report.
		/// </summary>
		public bool IsOverScheduled
		{
			get
			{
				return false;
			}
		}

		public event ProcessOptions ContextException;

		public event EventHandler<PacketInformation> OnPacketResponse;

		public void Stop()
		{
			if (!this._running)
			{
				return;
			}
			this._running = false;
			this._cancellationTokenSource.Cancel();
		}

		public void Start()
		{
			this._running = true;
			this._token = this._cancellationTokenSource.Token;
		}

		public void EnsureStarted()
		{
			if (!this._running)
			{
				this.Start();
			}
		}

		private string FormatArguments(string template, IPAddress targetAddress, TimeSpan timeout, ushort hop, int packetSize)
		{
			return template.Replace("{timeout}", Math.Round(timeout.TotalSeconds).ToString()).Replace("{hop}", hop.ToString()).Replace("{target}", targetAddress.ToString())
				.Replace("{size}", packetSize.ToString());
		}

		private void ParsePingOutput(PacketInformation packetInformation, string output)
		{
			if (output.Contains("bytes from"))
			{
				string[] array = output.Split(new string[1] { "bytes from " }, 2, StringSplitOptions.None);
				string replyText = array[1].Split(' ')[0];
				IPAddress replyAddress = IPAddress.Parse(replyText.EndsWith(":") ? replyText.Substring(0, replyText.Length - 1) : replyText);
				packetInformation.SetDidReplyNow();
				packetInformation.SetReplyAddress(replyAddress);
			}
			if (output.Contains("time="))
			{
				string[] array2 = output.Split(new string[2] { "time=", "ms" }, 3, StringSplitOptions.RemoveEmptyEntries);
				float latency = float.Parse(array2[1]);
				packetInformation.SetLatency(latency);
				packetInformation.SetReplyAddress(packetInformation.TargetAddress);
			}
			else if (!output.Contains("bytes from"))
			{
				packetInformation.SetDidTimeout();
			}
		}

		public async void SendPackets(params PacketInformation[] packetRequests)
		{
			PacketInformation[] array = packetRequests;
			foreach (PacketInformation packetInformation in array)
			{
				try
				{
					string[] array2 = FormatArguments(PingFormat, packetInformation.TargetAddress, packetInformation.Timeout, packetInformation.Hop, packetInformation.PacketSize).Split(new char[1] { ' ' }, 2);
					string fileName = array2[0];
					string arguments = array2[1];
					System.Diagnostics.Process process = new System.Diagnostics.Process
					{
						StartInfo = new System.Diagnostics.ProcessStartInfo
						{
							FileName = fileName,
							Arguments = arguments,
							RedirectStandardOutput = true,
							RedirectStandardError = true,
							UseShellExecute = false
						}
					};
					packetInformation.SetSentNow();
					process.Start();
					// Reading standard output to its end waits for the command to close it, so
					// requests are handled strictly one after another.
					string result = await process.StandardOutput.ReadToEndAsync();
					process.Kill();
					ParsePingOutput(packetInformation, result);
					if (this.OnPacketResponse != null)
						this.OnPacketResponse(this, packetInformation);
				}
				catch (Exception ex)
				{
					// Any failure, including unparsable output, is reported with a null second
					// argument; that request gets no OnPacketResponse and the loop moves on.
					if (this.ContextException != null)
						this.ContextException(ex, null);
					continue;
				}
			}
		}
	}
}
