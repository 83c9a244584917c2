/*
 * Sends ICMP echo requests over native IPv4 and IPv6 sockets and matches the replies, using
 * background threads. Callers queue PacketInformation requests with SendPackets. The sender thread
 * gives each request a 16-bit sequence id, records it in pendingPackets, sets hop and IP options
 * and transmits it. Receiver threads push raw datagrams with a receive timestamp into
 * receiveQueue, and ProcessReplies matches them back by identifier and sequence id. A timeout
 * monitor expires pending entries. Every outcome (reply, timeout or send failure) is reported
 * through OnPacketResponse only after the entry is removed, so each packet is reported at most
 * once.
 */
using Seldevel.PacketGenerator;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace CoreLib
{
	public partial class ConnectionTree : Seldevel.PacketGenerator.IPacketGenerator
	{
		public const string propStoreLength = "IcmpSocketsPInvoke";

		/// <summary>
		/// Filled by SendPackets and drained by SendLoop. Start recreates it together with
		/// receiveQueue after a Stop, because a BlockingCollection that has been marked complete
		/// cannot accept items again.
		/// </summary>
		private BlockingCollection<PacketInformation> sendQueue = new BlockingCollection<PacketInformation>();
		private BlockingCollection<ReceivedPacket> receiveQueue = new BlockingCollection<ReceivedPacket>();
		/// <summary>
		/// Packets sent but not yet resolved, keyed by sequence id. SendLoop adds entries.
		/// ProcessReplies, MonitorTimeouts and the send-failure path each remove with TryRemove, so
		/// only the first remover reports the packet.
		/// </summary>
		private ConcurrentDictionary<ushort, PacketInformation> pendingPackets = new ConcurrentDictionary<ushort, PacketInformation>();

		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Wakes MonitorTimeouts early. SendLoop sets it after each successful send so a new
		/// deadline is noticed, and Stop sets it so the thread can observe cancellation.
		/// </summary>
		private readonly AutoResetEvent timeoutSignal = new AutoResetEvent(false);

		private nint ipv4Socket = System.IntPtr.Zero;
		private nint ipv6Socket = System.IntPtr.Zero;
		private decimal packetsSent;

		private Action threadPrioritySetter;
		private EventHandler<PacketInformation> onPacketResponse;
		private ProcessOptions contextException;

		private bool supportsIPv4;
		private bool supportsIPv6;

		private ManualResetEventSlim probeReplyEvent = new ManualResetEventSlim();

		/// <summary>
		/// When OrderStub is set, ICMPv6 uses a datagram socket with a numeric address family
		/// instead of a raw InterNetworkV6 socket.
		/// </summary>
		private static readonly AddressFamily ipv6DatagramFamily = TemplateQueue.OrderStub ? (AddressFamily)30 : AddressFamily.InterNetworkV6;
		private static readonly SocketType ipv6SocketType = TemplateQueue.OrderStub ? SocketType.Dgram : SocketType.Raw;

		/// <summary>
		/// Read and written only by the sender thread; SendLoop describes how it wraps.
		/// </summary>
		private ushort sequenceNumber;
		/// <summary>
		/// Low 16 bits of the process id. It is written into each echo and compared on replies, so
		/// echoes with another identifier are ignored.
		/// </summary>
		private ushort identifier;
		private CancellationToken cancellationToken;

		private bool isRunning;

		private byte[] ipv4ProbePacket;
		private byte[] ipv6ProbePacket;

		[DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
		private static extern int Fcntl(nint descriptor, FcntlCommand command);

		/// <summary>
		/// True once more than 10 requests are waiting to be sent, for example 11 queued items.
		/// </summary>
		public bool IsOverScheduled => sendQueue.Count > 10;

		public decimal PacketsSent
		{
			get
			{
				return packetsSent;
			}
			set
			{
				packetsSent = value;
			}
		}

		public Action ThreadPrioritySetter
		{
			get
			{
				return threadPrioritySetter;
			}
			set
			{
				threadPrioritySetter = value;
			}
		}

		public event EventHandler<PacketInformation> OnPacketResponse
		{
			add
			{
				// Lock-free add: Delegate.Combine is retried until CompareExchange confirms that
				// no other thread changed the handler list in between.
				EventHandler<PacketInformation> eventHandler = onPacketResponse;
				EventHandler<PacketInformation> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<PacketInformation> value2 = (EventHandler<PacketInformation>)Delegate.Combine(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange(ref onPacketResponse, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler<PacketInformation> eventHandler = onPacketResponse;
				EventHandler<PacketInformation> eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler<PacketInformation> value2 = (EventHandler<PacketInformation>)Delegate.Remove(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange(ref onPacketResponse, value2, eventHandler2);
				}
				while (eventHandler != eventHandler2);
			}
		}

		public event ProcessOptions ContextException
		{
			add
			{
				// Same compare-and-swap retry loop as OnPacketResponse, applied to the exception
				// handler.
				ProcessOptions processOptions = contextException;
				ProcessOptions processOptions2;
				do
				{
					processOptions2 = processOptions;
					ProcessOptions value2 = (ProcessOptions)Delegate.Combine(processOptions2, value);
					processOptions = Interlocked.CompareExchange(ref contextException, value2, processOptions2);
				}
				while (processOptions != processOptions2);
			}
			remove
			{
				ProcessOptions processOptions = contextException;
				ProcessOptions processOptions2;
				do
				{
					processOptions2 = processOptions;
					ProcessOptions value2 = (ProcessOptions)Delegate.Remove(processOptions2, value);
					processOptions = Interlocked.CompareExchange(ref contextException, value2, processOptions2);
				}
				while (processOptions != processOptions2);
			}
		}

		public bool SupportsIPv4
		{
			get
			{
				return supportsIPv4;
			}
			private set
			{
				supportsIPv4 = value;
			}
		}

		public bool SupportsIPv6
		{
			get
			{
				return supportsIPv6;
			}
			private set
			{
				supportsIPv6 = value;
			}
		}

		public void Start()
		{
			isRunning = true;
			// A cancelled source means Stop has run. Stop completed both queues, so they are
			// recreated here for the new threads; pendingPackets is kept as it is.
			if (cancellationTokenSource.IsCancellationRequested)
			{
				cancellationTokenSource = new CancellationTokenSource();
				sendQueue = new BlockingCollection<PacketInformation>();
				receiveQueue = new BlockingCollection<ReceivedPacket>();
			}
			cancellationToken = cancellationTokenSource.Token;
			// Truncated to 16 bits. For example, process id 70000 gives identifier 4464.
			identifier = (ushort)System.Diagnostics.Process.GetCurrentProcess().Id;
			InitializeWinsock();
			// A raw ICMP socket is preferred; if it is invalid, an ICMP datagram socket is tried.
			// The resulting support flags decide whether each family's receiver thread starts.
			ipv4Socket = NativeSockets.CreateIcmpSocket(SocketType.Raw);
			SupportsIPv4 = IsSocketValid(ipv4Socket) || TryCreateIPv4DatagramSocket(ref ipv4Socket);
			ipv6Socket = NativeSockets.CreateIcmpV6Socket(ipv6SocketType);
			SupportsIPv6 = IsSocketValid(ipv6Socket) || TryCreateIPv6DatagramSocket(ref ipv6Socket);
			// Prebuilt one-byte echo packets, sent as target probes by the two send methods.
			XmlFileType.DomainSite probe = new XmlFileType.DomainSite();
			probe.propStoreLength = XmlFileType.LineToken.activeData;
			probe.box = new byte[1];
			ipv4ProbePacket = probe.JoinDisk();
			XmlFileType.FunctionOptions probeV6 = new XmlFileType.FunctionOptions();
			probeV6.propStoreLength = XmlFileType.PcitureLoader.childUri;
			probeV6.bou = new byte[1];
			ipv6ProbePacket = probeV6.JoinDisk();
			if (SupportsIPv4)
			{
				new Thread(RunIPv4Receiver) { IsBackground = true }.Start();
			}
			if (SupportsIPv6)
			{
				new Thread(RunIPv6Receiver) { IsBackground = true }.Start();
			}
			// The sender, timeout monitor and reply processor always start. All threads are
			// background threads, so they do not keep the process alive.
			new Thread(RunSender) { IsBackground = true }.Start();
			new Thread(MonitorTimeouts) { IsBackground = true }.Start();
			new Thread(ProcessReplies) { IsBackground = true }.Start();
		}

		public void EnsureStarted()
		{
			if (!isRunning)
			{
				Start();
			}
		}

		public void Stop()
		{
			if (!isRunning)
			{
				return;
			}
			isRunning = false;
			// Completing both queues ends the consuming loops in SendLoop and ProcessReplies.
			// Cancelling ends the receive loops and MonitorTimeouts, and setting timeoutSignal
			// wakes the monitor if it is waiting with no deadline.
			receiveQueue.CompleteAdding();
			sendQueue.CompleteAdding();
			cancellationTokenSource.Cancel();
			timeoutSignal.Set();
			NativeSockets.CloseSocket(ipv4Socket);
			NativeSockets.CloseSocket(ipv6Socket);
		}

		private void InitializeWinsock()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				try
				{
					// On Windows, creating and disposing a managed Socket makes the runtime start
					// Winsock before the native socket calls; any failure here is ignored.
					using (new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
					{
					}
				}
				catch
				{
				}
			}
		}

		public void SendPackets(params PacketInformation[] packetRequests)
		{
			PacketInformation[] array = packetRequests;
			for (int i = 0; i < (int)DockingPaneQueue.JoinDisk(array); i++)
			{
				PacketInformation packetInformation = array[i];
				// Each validation failure is reported through ContextException with that packet's
				// CollectorID, and the remaining packets are still processed.
				try
				{
					AddressFamily addressFamily = packetInformation.TargetAddress.AddressFamily;
					if (addressFamily != AddressFamily.InterNetwork)
					{
						if (addressFamily != AddressFamily.InterNetworkV6)
						{
							throw new ArgumentException(ClientSet.JoinDisk(MenuItemInfo.JoinDisk(34901), packetInformation.TargetAddress.AddressFamily, MenuItemInfo.JoinDisk(34912)));
						}
						if (!SupportsIPv6)
						{
							throw new Exception(MenuItemInfo.JoinDisk(35367));
						}
						// IPv6 packets must be at least 48 bytes, the same amount SendIPv6Echo
						// subtracts to size the payload.
						if (packetInformation.PacketSize < 48)
						{
							throw new ArgumentException(ActionLayout.JoinDisk(MenuItemInfo.JoinDisk(35555), (short)48));
						}
					}
					else
					{
						if (!SupportsIPv4)
						{
							throw new Exception(MenuItemInfo.JoinDisk(35185));
						}
						// The IPv4 minimum is 28, matching what SendIPv4Echo subtracts. For
						// example, PacketSize 64 leaves 36 bytes for the payload.
						if (packetInformation.PacketSize < 28)
						{
							throw new ArgumentException(ActionLayout.JoinDisk(MenuItemInfo.JoinDisk(34820), (short)28));
						}
					}
					sendQueue.Add(packetInformation);
				}
				catch (Exception e)
				{
					contextException(e, packetInformation.CollectorID);
				}
			}
		}

		private void MonitorTimeouts()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format(MenuItemInfo.JoinDisk(34941), MenuItemInfo.JoinDisk(35636)));
			ManualResetEventSlim manualResetEventSlim = new ManualResetEventSlim();
			while (!cancellationToken.IsCancellationRequested)
			{
				// Each pass collects expired ids and tracks the nearest future deadline in num2. A
				// TimeoutTimestamp of 0 means no deadline, and the entry is skipped.
				List<ushort> list = new List<ushort>();
				long num = PcitureSettings.JoinDisk();
				long num2 = long.MaxValue;
				foreach (KeyValuePair<ushort, PacketInformation> item in pendingPackets)
				{
					long timeoutTimestamp = item.Value.TimeoutTimestamp;
					if (timeoutTimestamp != 0L)
					{
						if (timeoutTimestamp <= num)
						{
							list.Add(item.Key);
						}
						else if (timeoutTimestamp < num2)
						{
							num2 = timeoutTimestamp;
						}
					}
				}
				foreach (ushort item2 in list)
				{
					PacketInformation value;
					// TryRemove fails if ProcessReplies or SendLoop already took the entry, and
					// then nothing is reported here.
					if (pendingPackets.TryRemove(item2, out value))
					{
						value.SetDidTimeout();
						this.onPacketResponse?.Invoke(this, value);
					}
				}
				if (num2 <= num)
				{
					continue;
				}
				// With no deadline pending, the thread sleeps until SendLoop or Stop sets the
				// signal.
				if (num2 == long.MaxValue)
				{
					timeoutSignal.WaitOne();
					continue;
				}
				// A deadline less than 500000 ticks (50 ms) away waits a fixed 50 ms on a local
				// event that nothing sets, so near deadlines are rescanned at most every 50 ms.
				// Longer gaps wait on timeoutSignal, so a new send can cut the wait short.
				long num3 = num2 - num;
				if (num3 < 500000)
				{
					manualResetEventSlim.Wait(TimeSpan.FromTicks(500000L));
				}
				else
				{
					TimeSpan timeout = TimeSpan.FromTicks(num3);
					timeoutSignal.WaitOne(timeout);
				}
			}
		}

		private void SendLoop()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format(MenuItemInfo.JoinDisk(35673), MenuItemInfo.JoinDisk(35636)));
			try
			{
				int num = 0;
				bool flag2;
				// flag records whether the send succeeded and flag2 whether the hop option was
				// set. num receives the error code of whichever step failed.
				bool flag = (flag2 = true);
				using (IEnumerator<PacketInformation> enumerator = sendQueue.GetConsumingEnumerable().GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						PacketInformation current = enumerator.Current;
						// The id is pre-incremented, and reaching 65535 resets the counter to 0.
						// So after id 65535 the next id is 1, and 0 is never handed out.
						ushort num2 = sequenceNumber = (ushort)(sequenceNumber + 1);
						if (sequenceNumber == 65535)
						{
							sequenceNumber = 0;
						}
						// A duplicate id means an earlier packet with that id is still pending.
						// Only OperationCanceledException is caught below, so this exception
						// leaves the loop.
						if (!pendingPackets.TryAdd(num2, current))
						{
							throw new Exception(MenuItemInfo.JoinDisk(35084));
						}
						if (current.TargetAddress.AddressFamily == AddressFamily.InterNetwork)
						{
							if (flag2 = SetIPv4HopLimit(current.Hop, ref num))
							{
								flag = SendIPv4Echo(current, num2, ref num);
							}
						}
						else if (flag2 = SetIPv6HopLimit(current.Hop, ref num))
						{
							flag = SendIPv6Echo(current, num2, ref num);
						}
						// On success, the monitor is woken so it picks up the new deadline.
						if (flag && flag2)
						{
							timeoutSignal.Set();
							continue;
						}
						// On failure, the entry is taken back and reported as a timeout. Its
						// reason names the failed step (hop option or send), the address family
						// and the error code.
						if (pendingPackets.TryRemove(num2, out var value))
						{
							string reason = string.Format(MenuItemInfo.JoinDisk(35706), flag2 ? MenuItemInfo.JoinDisk(35796) : MenuItemInfo.JoinDisk(35735), (current.TargetAddress.AddressFamily == AddressFamily.InterNetwork) ? MenuItemInfo.JoinDisk(35890) : MenuItemInfo.JoinDisk(35881), num);
							current.SetDidTimeout(reason);
							onPacketResponse?.Invoke(this, current);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		private bool SendIPv4Echo(PacketInformation collector, ushort packetId, ref int errorMessage)
		{
			try
			{
				XmlFileType.DomainSite domain = new XmlFileType.DomainSite();
				domain.propStoreLength = XmlFileType.LineToken.activeData;
				domain.bov = 0;
				domain.bow = identifier;
				domain.activeData = packetId;
				// The payload length is PacketSize minus the 28-byte minimum checked in
				// SendPackets, built from the collector's Cargo.
				domain.box = XmlFileCollection.RemoveAspect(collector.PacketSize - 28, collector.Cargo);
				byte[] array = domain.JoinDisk();

				// For target probes, the prebuilt probe is first sent with hop limit 1. The thread
				// then waits up to 30 ms on probeReplyEvent and restores the requested hop before
				// sending the real echo.
				if (TemplateQueue.Allocate && collector.IsTargetProbe)
				{
					int num = 0;
					SetIPv4HopLimit(1, ref num);
					NativeSockets.SendTo(ipv4Socket, ipv4ProbePacket, collector.TargetAddress, AddressFamily.InterNetwork);
					probeReplyEvent.Wait(30);
					SetIPv4HopLimit(collector.Hop, ref num);
				}

				int value = collector.ToS;
				NativeSockets.SetSocketOption(ipv4Socket, SocketOptionLevel.IP, SocketOptionName.TypeOfService, ref value, 4);
				// DontFragment is set to 1 unless the request allows fragmentation.
				int value2 = collector.AllowFragmentation ? 0 : 1;
				NativeSockets.SetSocketOption(ipv4Socket, SocketOptionLevel.IP, SocketOptionName.DontFragment, ref value2, 4);
				// The send time is recorded after the packet and options are prepared, just before
				// the native send.
				collector.SetSentNow();
				if (NativeSockets.SendTo(ipv4Socket, array, collector.TargetAddress, AddressFamily.InterNetwork) == -1)
				{
					// A native -1 stores the last OS error for SendLoop's failure reason.
					// Exceptions are reported through ContextException and use -1 as the code.
					errorMessage = Marshal.GetLastWin32Error();
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				contextException(e, collector.CollectorID);
				errorMessage = -1;
				return false;
			}
		}

		private bool SendIPv6Echo(PacketInformation collector, ushort packetId, ref int errorMessage)
		{
			try
			{
				XmlFileType.FunctionOptions v6 = new XmlFileType.FunctionOptions();
				v6.propStoreLength = XmlFileType.PcitureLoader.childUri;
				v6.bos = 0;
				v6.activeData = identifier;
				v6.firstContainer = packetId;
				// The payload is PacketSize minus 48. Unlike the IPv4 path, no ToS or DontFragment
				// options are set.
				v6.bou = XmlFileCollection.RemoveAspect(collector.PacketSize - 48, collector.Cargo);
				byte[] array = v6.JoinDisk();

				if (TemplateQueue.Allocate && collector.IsTargetProbe)
				{
					int num = 0;
					SetIPv6HopLimit(1, ref num);
					NativeSockets.SendTo(ipv6Socket, ipv6ProbePacket, collector.TargetAddress, AddressFamily.InterNetworkV6);
					probeReplyEvent.Wait(30);
					SetIPv6HopLimit(collector.Hop, ref num);
				}

				collector.SetSentNow();
				if (NativeSockets.SendTo(ipv6Socket, array, collector.TargetAddress, AddressFamily.InterNetworkV6) == -1)
				{
					errorMessage = Marshal.GetLastWin32Error();
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				contextException(e, collector.CollectorID);
				errorMessage = -1;
				return false;
			}
		}

		private bool SetIPv4HopLimit(ushort hopLimit, ref int errorCode)
		{
			int num = hopLimit;
			// Writes hopLimit as a 4-byte int socket option on the IPv4 socket. The method returns
			// true when that call does not return -1.
			if (NativeSockets.SetSocketOption(ipv4Socket, SocketOptionLevel.IP, SocketOptionName.ReuseAddress, ref num, 4) == -1)
			{
				errorCode = Marshal.GetLastWin32Error();
				// When Allocate is set, errors 9 (BadFileDescriptor) and 22 (InvalidArgument) lead
				// to a new raw socket and one retry of the option. For 22 the old handle is closed
				// first.
				if (TemplateQueue.Allocate)
				{
					if (errorCode == 9 || errorCode == 22)
					{
						if (errorCode == 22)
						{
							NativeSockets.CloseSocket(ipv4Socket);
						}
						ipv4Socket = NativeSockets.CreateIcmpSocket(SocketType.Raw);
						if (IsSocketValid(ipv4Socket))
						{
							return NativeSockets.SetSocketOption(ipv4Socket, SocketOptionLevel.IP, SocketOptionName.ReuseAddress, ref num, 4) != -1;
						}
					}
					// Otherwise a datagram socket is tried. TryCreateIPv4DatagramSocket only
					// creates one when the current socket is invalid, so the recursive retry stops
					// once a valid socket still fails.
					if (TryCreateIPv4DatagramSocket(ref ipv4Socket))
					{
						int num3 = 0;
						return SetIPv4HopLimit(hopLimit, ref num3);
					}
					return false;
				}
				return false;
			}
			return true;
		}

		private bool SetIPv6HopLimit(ushort hopLimit, ref int errorCode)
		{
			int num = hopLimit;
			// Same recovery sequence as SetIPv4HopLimit, applied to the IPv6 socket at the IPv6
			// option level.
			if (NativeSockets.SetSocketOption(ipv6Socket, SocketOptionLevel.IPv6, SocketOptionName.ReuseAddress, ref num, 4) == -1)
			{
				errorCode = Marshal.GetLastWin32Error();
				if (TemplateQueue.Allocate)
				{
					if (errorCode == 9 || errorCode == 22)
					{
						if (errorCode == 22)
						{
							NativeSockets.CloseSocket(ipv6Socket);
						}
						ipv6Socket = NativeSockets.CreateIcmpV6Socket(SocketType.Raw);
						if (IsSocketValid(ipv6Socket))
						{
							return NativeSockets.SetSocketOption(ipv6Socket, SocketOptionLevel.IPv6, SocketOptionName.ReuseAddress, ref num, 4) != -1;
						}
					}
					if (TryCreateIPv6DatagramSocket(ref ipv6Socket))
					{
						int num3 = 0;
						return SetIPv6HopLimit(hopLimit, ref num3);
					}
					return false;
				}
				return false;
			}
			return true;
		}

		private void ReceiveIPv4Loop()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format(MenuItemInfo.JoinDisk(35899), MenuItemInfo.JoinDisk(35636)));
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					IPAddress address;
					// A fresh buffer is used for each receive, because it is handed to
					// receiveQueue and read later by ProcessReplies.
					byte[] buffer = ClientToken.JoinDisk(1024);
					int num = NativeSockets.ReceiveFrom(ipv4Socket, AddressFamily.InterNetwork, buffer, out address, out var _);
					// The timestamp is taken right after the receive returns, so time spent queued
					// before ProcessReplies does not count toward the reply time.
					long timestamp = PcitureSettings.JoinDisk();
					// Data read after cancellation is dropped.
					if (cancellationToken.IsCancellationRequested)
					{
						break;
					}
					// Negative results are skipped and the loop receives again.
					if (num >= 0)
					{
						receiveQueue.TryAdd(new ReceivedPacket(timestamp, address, buffer));
					}
					else
					{
						Marshal.GetLastWin32Error();
					}
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception e)
				{
					contextException(e, PageInfo.pageHtml);
				}
			}
		}

		private void ReceiveIPv6Loop()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format(MenuItemInfo.JoinDisk(35932), MenuItemInfo.JoinDisk(35636)));
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					IPAddress address;
					byte[] buffer = ClientToken.JoinDisk(1024);
					// Mirrors ReceiveIPv4Loop for the IPv6 socket. Here OperationCanceledException
					// is not caught separately and goes to ContextException.
					int num = NativeSockets.ReceiveFrom(ipv6Socket, AddressFamily.InterNetworkV6, buffer, out address, out var _);
					long timestamp = PcitureSettings.JoinDisk();
					if (cancellationToken.IsCancellationRequested)
					{
						break;
					}
					if (num >= 0)
					{
						receiveQueue.TryAdd(new ReceivedPacket(timestamp, address, buffer));
					}
					else
					{
						int lastWin32Error2 = Marshal.GetLastWin32Error();
					}
				}
				catch (Exception e)
				{
					contextException(e, PageInfo.pageHtml);
				}
			}
		}

		private void ProcessReplies()
		{
			Utils.MenuInfoConfigToken.JoinDisk(string.Format(MenuItemInfo.JoinDisk(35965), MenuItemInfo.JoinDisk(35636)));
			short num = 0;
			ushort num2 = 0;
			try
			{
				using (IEnumerator<ReceivedPacket> enumerator = receiveQueue.GetConsumingEnumerable().GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ReceivedPacket current = enumerator.Current;
						IPAddress address;
						try
						{
							address = current.Address;
							if (address.AddressFamily == AddressFamily.InterNetwork)
							{
								// IPv4 buffers include the IP header, so the ICMP type is read at
								// byte 20. Only two type values are processed, each mapped to its
								// payload offset by GetIcmpPayloadOffset.
								XmlFileType.LineToken byteValue = (XmlFileType.LineToken)current.Buffer[20];
								_ = current.Buffer[21];
								switch (byteValue)
								{
								case XmlFileType.LineToken.propStoreLength:
								case XmlFileType.LineToken.parentOutput:
									num = NativeSockets.GetIcmpPayloadOffset(byteValue);
									break;
								default:
									continue;
								}
							}
							else if (address.AddressFamily == AddressFamily.InterNetworkV6)
							{
								// IPv6 buffers start at the ICMPv6 header, so the type is byte 0.
								// Only two type values pass this check.
								XmlFileType.PcitureLoader byteValue2 = (XmlFileType.PcitureLoader)current.Buffer[0];
								_ = current.Buffer[1];
								if (byteValue2 != XmlFileType.PcitureLoader.activeCancel && byteValue2 != XmlFileType.PcitureLoader.firstContainer)
								{
									continue;
								}
								num = NativeSockets.GetIcmpV6PayloadOffset(byteValue2);
							}
							// The identifier and sequence id are read 4 and 6 bytes past the
							// offset, in host byte order. For example, an offset of 8 reads bytes
							// 12–13 and 14–15.
							ushort key = BitConverter.ToUInt16(current.Buffer, num + 4);
							num2 = BitConverter.ToUInt16(current.Buffer, num + 6);
							// Replies carrying another identifier are ignored.
							if (key != identifier)
							{
								continue;
							}
							// A missing id means the packet already timed out or failed, so late
							// replies are dropped.
							if (pendingPackets.TryRemove(num2, out var value))
							{
								value.SetDidReplyAtTimestamp(current.Timestamp);
								value.SetReplyAddress(address);
								onPacketResponse?.Invoke(this, value);
							}
						}
						catch (Exception e)
						{
							contextException(e, PageInfo.pageHtml);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		/// <summary>
		/// Returns 48 for ICMPv6 types 1 to 4 (error messages, which quote the offending packet)
		/// and 0 for types 128 and 129 (echo request and reply). Any other type also gets 48.
		/// </summary>
		private short GetIcmpV6HeaderOffset(XmlFileType.PcitureLoader responseCode)
		{
			byte type = (byte)responseCode;
			if (type >= 1 && type <= 4)
			{
				return 48;
			}
			if (type == 128 || type == 129)
			{
				return 0;
			}
			return 48;
		}

		private bool TryCreateIPv4DatagramSocket(ref nint socket)
		{
			// Only an invalid socket is replaced; a valid one makes this return false without
			// change.
			if (!IsSocketValid(socket))
			{
				socket = NativeSockets.CreateSocket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp);
				if (IsSocketValid(socket))
				{
					return true;
				}
			}
			return false;
		}

		private bool TryCreateIPv6DatagramSocket(ref nint socket)
		{
			if (!IsSocketValid(socket))
			{
				socket = NativeSockets.CreateSocket(ipv6DatagramFamily, SocketType.Dgram, ProtocolType.IcmpV6);
				if (IsSocketValid(socket))
				{
					return true;
				}
			}
			return false;
		}

		private bool IsSocketValid(nint socket)
		{
			// When JoinDisk is set, every handle counts as valid without any check.
			if (TemplateQueue.JoinDisk)
			{
				return true;
			}
			if (!socket.Equals(System.IntPtr.Zero))
			{
				// An fcntl result of 0 with GetDescriptorFlags counts as a live descriptor. Any
				// other result closes the handle and reports it invalid.
				if (Fcntl(socket, FcntlCommand.GetDescriptorFlags) == 0)
				{
					return true;
				}
				int obj = NativeSockets.CloseSocket(socket);
				return false;
			}
			return false;
		}

		private void RunIPv4Receiver()
		{
			// ThreadPrioritySetter must be assigned before Start, because RunIPv4Receiver,
			// RunIPv6Receiver and RunSender each call it first.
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
			SendLoop();
		}

		/// <summary>
		/// The hop-limit recovery compares these error codes as the literals 9 and 22.
		/// </summary>
		private enum ErrorNumber
		{
			BadFileDescriptor = 9,
			InvalidArgument = 22,
			ResourceUnavailable = 35,
		}

		/// <summary>
		/// A snapshot of one received datagram (receive time, sender address and raw buffer),
		/// passed from the receive threads to ProcessReplies. Its setters are private, so the
		/// fields are set only by the constructor.
		/// </summary>
		private class ReceivedPacket
		{
			private long timestamp;

			private byte[] buffer;

			private IPAddress address;

			public long Timestamp
			{
				get
				{
					return timestamp;
				}
				private set
				{
					timestamp = value;
				}
			}

			public byte[] Buffer
			{
				get
				{
					return buffer;
				}
				private set
				{
					buffer = value;
				}
			}

			public IPAddress Address
			{
				get
				{
					return address;
				}
				private set
				{
					address = value;
				}
			}

			public ReceivedPacket(long timestamp, IPAddress address, byte[] buffer)
			{
				Timestamp = timestamp;
				Buffer = buffer;
				Address = address;
			}
		}

		private enum FcntlCommand
		{
			GetDescriptorFlags = 1,
		}
	}
}
