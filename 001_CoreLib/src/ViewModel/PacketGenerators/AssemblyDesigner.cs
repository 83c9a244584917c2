/*
 * Sends ICMP echo requests over IPv4 and IPv6 and matches each reply to the request that caused
 * it. Callers queue requests with SendPackets. A long-running sender task takes them in order,
 * gives each a 16-bit sequence number, records it in a shared completion map keyed by that number
 * and sends it with the request's Hop as TTL. Two receiver tasks keep replies that carry this
 * process's identifier and remove the matching entry, while a fourth task expires entries whose
 * deadline passed. Each finished request, whether answered or timed out, leaves through
 * OnPacketResponse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace CoreLib
{
	[Obsolete("This generator is unsupported, instead use IcmpSocketsPInvoke")]
	public class AssemblyDesigner : IPacketGenerator
	{
		public const string Name = "IcmpSocketsManaged";

		/// <summary>
		/// Smallest IPv4 request accepted, and the part of PacketSize that SendIPv4 does not turn
		/// into payload: a request of 64 gets 64 - 28 = 36 payload bytes.
		/// </summary>
		private const short MinPacketSize = 28;

		public decimal PacketsSent { get; set; }

		public Action ThreadPrioritySetter { get; set; }

		/// <summary>
		/// Requests waiting for the sender task; Start replaces it once Stop has completed adding,
		/// because a completed collection refuses further Add calls.
		/// </summary>
		private BlockingCollection<PacketInformation> _ingress = new BlockingCollection<PacketInformation>();

		/// <summary>
		/// Requests sent but not yet answered or expired, keyed by sequence number; the receive and
		/// timeout paths both remove entries with TryRemove, so only one of them can report a given
		/// request.
		/// </summary>
		private readonly ConcurrentDictionary<ushort, PacketInformation> _completions = new ConcurrentDictionary<ushort, PacketInformation>();

		private ushort _sequence;

		/// <summary>
		/// Echo identifier written into every request and required in every accepted reply; Start
		/// takes it from the process id truncated to 16 bits, so pid 70000 gives 4464.
		/// </summary>
		private ushort _id;

		private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		private CancellationToken _token;

		private Socket _v4RawSocket;

		private Socket _v6RawSocket;

		private byte[] _v4ProbePacket;

		/// <summary>
		/// Wakes the timeout task early; set after each new completion entry and by Stop.
		/// </summary>
		private readonly AutoResetEvent _management = new AutoResetEvent(false);

		private readonly AutoResetEvent _intelligence = new AutoResetEvent(false);

		private bool _running;

		public bool IsOverScheduled
		{
			get
			{
				// True when more than 10 requests are queued but not yet taken by the sender task.
				return _ingress.Count > 10;
			}
		}

		public event ProcessOptions ContextException;

		public event EventHandler<PacketInformation> OnPacketResponse;

		public void Start()
		{
			this._running = true;
			// Stop leaves a cancelled token source and a completed queue behind; replacing them
			// lets a stopped generator start again.
			if (this._cancellationTokenSource.IsCancellationRequested)
			{
				this._cancellationTokenSource = new CancellationTokenSource();
			}
			if (this._ingress.IsAddingCompleted)
			{
				this._ingress = new BlockingCollection<PacketInformation>();
			}
			// Each worker copies this token when it begins, so later restarts do not change the
			// token an earlier worker watches.
			this._token = this._cancellationTokenSource.Token;
			this._id = (ushort)System.Diagnostics.Process.GetCurrentProcess().Id;
			// Prepared once and sent ahead of flagged IPv4 requests; its identifier and sequence
			// are zero, unlike the requests SendIPv4 builds.
			XmlFileType.DomainSite probePacket = new XmlFileType.DomainSite();
			probePacket.propStoreLength = XmlFileType.LineToken.activeData;
			probePacket.bov = 0;
			probePacket.bow = 0;
			probePacket.activeData = 0;
			probePacket.box = new byte[1];
			this._v4ProbePacket = probePacket.JoinDisk();
			// ThreadPrioritySetter must be assigned before Start, because both receivers and the
			// sender call it first; the timeout task does not.
			Task.Factory.StartNew(RunIPv4Receiver, TaskCreationOptions.LongRunning);
			Task.Factory.StartNew(RunIPv6Receiver, TaskCreationOptions.LongRunning);
			Task.Factory.StartNew(RunSender, TaskCreationOptions.LongRunning);
			Task.Factory.StartNew(RunTimeouts, TaskCreationOptions.LongRunning);
		}

		public void EnsureStarted()
		{
			if (!this._running)
			{
				this.Start();
			}
		}

		public void Stop()
		{
			if (!this._running)
			{
				return;
			}
			this._running = false;
			// Completing the queue lets the sender drain the remaining requests and leave its
			// loop; cancelling stops the timeout and receive loops at their next check, and
			// setting _management wakes a timeout task that is waiting with no deadline.
			this._ingress.CompleteAdding();
			this._cancellationTokenSource.Cancel();
			this._management.Set();
		}

		public void SendPackets(params PacketInformation[] packetRequests)
		{
			PacketInformation[] array = packetRequests;
			// Requests are checked one by one as they are queued, so an invalid request throws
			// after earlier ones in the same call are already queued; the size minimum applies to
			// IPv4 targets only.
			foreach (PacketInformation packetInformation in array)
			{
				if (packetInformation.TargetAddress.AddressFamily != AddressFamily.InterNetwork)
				{
					if (packetInformation.TargetAddress.AddressFamily != AddressFamily.InterNetworkV6)
					{
						throw new ArgumentException($"This PacketGenerator supports only InterNetwork and InterNetworkV6 IPs, not {packetInformation.TargetAddress.AddressFamily}");
					}
				}
				else if (packetInformation.PacketSize < MinPacketSize)
				{
					throw new ArgumentException($"Specified PacketSizeBytes is below minimum of {MinPacketSize}");
				}
				this._ingress.Add(packetInformation);
			}
		}

		/// <summary>
		/// Scans every pending entry, reports the expired ones, then sleeps until the earliest
		/// remaining deadline or until woken.
		/// </summary>
		private void ProcessTimeouts()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format("Starting {0}", "Timeouts"));
			ManualResetEventSlim always = new ManualResetEventSlim();
			CancellationToken token = this._token;
			while (!token.IsCancellationRequested)
			{
				List<ushort> list = new List<ushort>();
				long num = PcitureSettings.JoinDisk();
				long num2 = long.MaxValue;
				foreach (KeyValuePair<ushort, PacketInformation> completion in this._completions)
				{
					long timeoutTimestamp = completion.Value.TimeoutTimestamp;
					// Entries with a zero timestamp are neither expired nor counted toward the
					// next deadline.
					if (timeoutTimestamp != 0L)
					{
						if (timeoutTimestamp <= num)
						{
							list.Add(completion.Key);
						}
						else if (timeoutTimestamp < num2)
						{
							num2 = timeoutTimestamp;
						}
					}
				}
				foreach (ushort item in list)
				{
					PacketInformation value;
					// TryRemove fails if a reply removed the entry after the scan, so that request
					// is not reported twice.
					if (this._completions.TryRemove(item, out value))
					{
						value.SetDidTimeout();
						if (this.OnPacketResponse != null)
						{
							this.OnPacketResponse(this, value);
						}
					}
				}
				if (num2 <= num)
				{
					continue;
				}
				// No deadline is pending, so sleep until a send or Stop sets _management.
				if (num2 == long.MaxValue)
				{
					this._management.WaitOne();
					continue;
				}
				long num3 = num2 - num;
				// Deadlines under 500000 ticks away (50 ms as a TimeSpan) get a fixed 50 ms sleep
				// on an event nothing sets, which neither a send nor Stop can cut short; farther
				// ones wait on _management, so a new send triggers an early rescan. Example: a
				// deadline 2 s away waits up to 2 s.
				if (num3 < 500000)
				{
					always.Wait(TimeSpan.FromTicks(500000L));
				}
				else
				{
					TimeSpan timeout = TimeSpan.FromTicks(num3);
					this._management.WaitOne(timeout);
				}
			}
		}

		private void OnResponsePacketReceived(byte[] receiveBuffer, int bytesReceived, IPAddress remoteAddress)
		{
			AddressFamily addressFamily = remoteAddress.AddressFamily;
			try
			{
				long nowTimestamp = PcitureSettings.JoinDisk();
				// Byte 20 is read as the type just past a 20-byte IPv4 header; IPv6 replies are
				// classified by byte 0 instead.
				XmlFileType.LineToken icmpType = (XmlFileType.LineToken)receiveBuffer[20];
				byte code = receiveBuffer[21];
				short offset;
				if (addressFamily == AddressFamily.InterNetworkV6)
				{
					XmlFileType.PcitureLoader icmpV6Type = (XmlFileType.PcitureLoader)receiveBuffer[0];
					if (icmpV6Type != XmlFileType.PcitureLoader.activeCancel && icmpV6Type != XmlFileType.PcitureLoader.firstContainer)
					{
						return;
					}
					offset = NativeSockets.GetIcmpV6PayloadOffset(icmpV6Type);
				}
				else if (icmpType == 0)
				{
					// Echo header starts at 20, so the identifier comes from bytes 24-25 and the
					// sequence from bytes 26-27.
					offset = 20;
				}
				else if (icmpType == XmlFileType.LineToken.parentOutput)
				{
					// For this type the echo header sits 48 bytes in, giving identifier bytes
					// 52-53 and sequence bytes 54-55.
					offset = 48;
				}
				else
				{
					return;
				}
				ushort num2 = BitConverter.ToUInt16(receiveBuffer, offset + 4);
				ushort key = BitConverter.ToUInt16(receiveBuffer, offset + 6);
				// Replies whose identifier differs from _id are dropped; the sequence then serves
				// as the completion key.
				if (num2 != this._id)
				{
					return;
				}
				PacketInformation value;
				// A missing key means the request already timed out or this reply repeats an
				// earlier one, and nothing is reported.
				if (this._completions.TryRemove(key, out value))
				{
					value.SetDidReplyAtTimestamp(nowTimestamp);
					value.SetReplyAddress(remoteAddress);
					this.OnPacketResponse(this, value);
				}
			}
			catch (Exception ex)
			{
				this.ContextException(ex, null);
			}
		}

		private void ProcessIngress()
		{
			// Sending uses its own pair of sockets, separate from the ones each receive loop
			// opens.
			this._v4RawSocket = GetIPv4Socket();
			this._v4RawSocket.Blocking = true;
			this._v6RawSocket = GetIPv6Socket();
			this._v6RawSocket.Blocking = true;
			try
			{
				foreach (PacketInformation item in _ingress.GetConsumingEnumerable())
				{
					// Sequence numbers run from 1 to 65535: after 65535 is used, the counter
					// resets to 0, so the next request gets 1. A key still pending from 65535
					// requests earlier makes TryAdd fail in the send methods.
					ushort sequence = ++this._sequence;
					if (this._sequence == ushort.MaxValue)
					{
						this._sequence = 0;
					}
					switch (item.TargetAddress.AddressFamily)
					{
					case AddressFamily.InterNetwork:
						SendIPv4(item, sequence);
						break;
					case AddressFamily.InterNetworkV6:
						SendIPv6(item, sequence);
						break;
					default:
						ProcessOptions exceptionHandlers = this.ContextException;
						if (exceptionHandlers != null)
							exceptionHandlers(new Exception($"IcmpPacketGenerator only supports Ipv4 and Ipv6 at this time. Not: {item.TargetAddress.AddressFamily}"), null);
						break;
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		private void ReceiveIPv4Loop()
		{
			Socket socket = GetIPv4Socket();
			socket.Bind(new IPEndPoint(IPAddress.Any, 0));
			EndPoint endPoint = new IPEndPoint(IPAddress.None, 0);
			byte[] buffer = new byte[1024];
			CancellationToken token = this._token;
			while (!token.IsCancellationRequested)
			{
				// ReceiveFrom blocks, so the loop sees cancellation only after the next datagram
				// arrives.
				int bytesReceived = socket.ReceiveFrom(buffer, ref endPoint);
				OnResponsePacketReceived(buffer, bytesReceived, ((IPEndPoint)endPoint).Address);
			}
		}

		private void ReceiveIPv6Loop()
		{
			Socket socket = GetIPv6Socket();
			socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
			EndPoint endPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
			byte[] buffer = new byte[1024];
			CancellationToken token = this._token;
			while (!token.IsCancellationRequested)
			{
				int bytesReceived = socket.ReceiveFrom(buffer, ref endPoint);
				OnResponsePacketReceived(buffer, bytesReceived, ((IPEndPoint)endPoint).Address);
			}
		}

		/// <summary>
		/// Tries a datagram ICMP socket first and falls back to a raw one; if the fallback fails,
		/// both handlers report it to ContextException before it is rethrown.
		/// </summary>
		private Socket GetIPv4Socket()
		{
			try
			{
				try
				{
					return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp);
				}
				catch (SocketException)
				{
				}
				try
				{
					return new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
				}
				catch (SocketException ex2)
				{
					this.ContextException(ex2, null);
					throw ex2;
				}
			}
			catch (Exception ex3)
			{
				this.ContextException(ex3, null);
				throw ex3;
			}
		}

		private Socket GetIPv6Socket()
		{
			try
			{
				try
				{
					return new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.IcmpV6);
				}
				catch (SocketException)
				{
				}
				try
				{
					return new Socket(AddressFamily.InterNetworkV6, SocketType.Raw, ProtocolType.IcmpV6);
				}
				catch (SocketException ex2)
				{
					this.ContextException(ex2, null);
					throw ex2;
				}
			}
			catch (Exception ex3)
			{
				this.ContextException(ex3, null);
				throw ex3;
			}
		}

		private void SendIPv4(PacketInformation packetInformation, ushort itemId)
		{
			XmlFileType.DomainSite echoPacket = new XmlFileType.DomainSite();
			echoPacket.propStoreLength = XmlFileType.LineToken.activeData;
			echoPacket.bov = 0;
			echoPacket.bow = this._id;
			echoPacket.activeData = itemId;
			// Payload is PacketSize - 28 bytes, each set to 32.
			echoPacket.box = Enumerable.ToArray<byte>(Enumerable.Repeat<byte>(32, packetInformation.PacketSize - MinPacketSize));
			byte[] data = echoPacket.JoinDisk();
			// The entry is stored and the timeout task woken before sending, so a very fast reply
			// still finds its completion.
			if (!this._completions.TryAdd(itemId, packetInformation))
			{
				throw new Exception("Could not save completion");
			}
			this._management.Set();
			// Socket errors while sending are dropped without a report and the completion entry
			// stays in the map; other errors go to ContextException with the request's
			// CollectorID.
			try
			{
				// A flagged request is preceded by the prepared probe at TTL 1 and a pause of up
				// to 30 ms; nothing in this class sets _intelligence, so the pause runs the full
				// 30 ms.
				if (TemplateQueue.Allocate && packetInformation.IsTargetProbe)
				{
					this._v4RawSocket.Ttl = 1;
					this._v4RawSocket.SendTo(this._v4ProbePacket, new IPEndPoint(packetInformation.TargetAddress, 0));
					this._intelligence.WaitOne(30);
				}
				this._v4RawSocket.Ttl = (short)packetInformation.Hop;
				packetInformation.SetSentNow();
				this._v4RawSocket.SendTo(data, new IPEndPoint(packetInformation.TargetAddress, 0));
			}
			catch (SocketException)
			{
			}
			catch (Exception ex2)
			{
				this.ContextException(ex2, packetInformation.CollectorID);
			}
		}

		private void SendIPv6(PacketInformation packetInformation, ushort itemId)
		{
			// Unlike SendIPv4, every failure here, including an occupied completion key and socket
			// errors, is reported to ContextException.
			try
			{
				XmlFileType.FunctionOptions echoPacket = new XmlFileType.FunctionOptions();
				echoPacket.propStoreLength = XmlFileType.PcitureLoader.childUri;
				echoPacket.bos = 0;
				echoPacket.activeData = this._id;
				echoPacket.firstContainer = itemId;
				// The payload is PacketSize minus 48 bytes long and is built from the request's
				// Cargo.
				echoPacket.bou = XmlFileCollection.RemoveAspect(packetInformation.PacketSize - 48, packetInformation.Cargo);
				byte[] data = echoPacket.JoinDisk();
				if (!this._completions.TryAdd(itemId, packetInformation))
				{
					throw new Exception("Could not save completion");
				}
				this._management.Set();
				this._v6RawSocket.Ttl = (short)packetInformation.Hop;
				packetInformation.SetSentNow();
				this._v6RawSocket.SendTo(data, new IPEndPoint(packetInformation.TargetAddress, 0));
			}
			catch (Exception ex)
			{
				this.ContextException(ex, packetInformation.CollectorID);
			}
		}

		private void RunIPv4Receiver()
		{
			ThreadPrioritySetter();
			ReceiveIPv4Loop();
		}

		private void RunIPv6Receiver()
		{
			ThreadPrioritySetter();
			ReceiveIPv6Loop();
		}

		private void RunSender()
		{
			ThreadPrioritySetter();
			ProcessIngress();
		}

		private void RunTimeouts()
		{
			ProcessTimeouts();
		}

		/// <summary>
		/// Holds a receive timestamp, buffer and sender endpoint, all fixed by the constructor.
		/// </summary>
		private class ReceivedPacket
		{
			public long Timestamp
			{
				get;
				private set;
			}

			public byte[] Buffer
			{
				get;
				private set;
			}

			public EndPoint EndPoint
			{
				get;
				private set;
			}

			public ReceivedPacket(long timestamp, EndPoint endPoint, byte[] buffer)
			{
				Timestamp = timestamp;
				Buffer = buffer;
				EndPoint = endPoint;
			}
		}
	}
}
