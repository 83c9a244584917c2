/*
 * Describes one probe packet of a trace and records its outcome. The sending time and deadline are
 * stamped when the packet goes out, and the latency when a reply arrives. Negative latencies are
 * sentinels: -1 timeout, -2 not participating, -3 ignored. The methods that set them also set
 * ReplyAddress to IPAddress.None. A Hop equal to MaxTTL marks a target probe.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;

namespace Seldevel.PacketGenerator
{
	public class PacketInformation
	{
		public PacketInformation (string collectorID, DateTime traceDateTime, IPAddress targetAddress, string packetTypeID, ushort hop, int packetSize, TimeSpan timeout, TimeSpan timeToSend, byte tos, byte[] cargo, bool allowFragmentation, string networkInterface)
		{
			CollectorID = collectorID;
			TargetAddress = targetAddress;
			TraceDateTime = traceDateTime;
			PacketTypeID = packetTypeID;
			Hop = hop;
			PacketSize = packetSize;
			Timeout = timeout;
			TimeToSend = timeToSend;
			ToS = tos;
			Cargo = cargo;
			AllowFragmentation = allowFragmentation;
			NetworkInterface = networkInterface;
		}

		/// <summary>
		/// This is static and writable, so changing it changes which hops count as target probes
		/// for every instance.
		/// </summary>
		public static ushort MaxTTL = 255;

		public string CollectorID { get; private set; }

		public DateTime TraceDateTime { get; private set; }

		public IPAddress TargetAddress { get; private set; }

		public IPAddress ReplyAddress { get; private set; }

		public string PacketTypeID { get; private set; }

		public ushort Hop { get; private set; }

		public int PacketSize { get; private set; }

		public byte ToS { get; private set; }

		public byte[] Cargo { get; private set; }

		public bool AllowFragmentation { get; private set; }

		public TimeSpan Timeout { get; private set; }

		public TimeSpan TimeToSend { get; private set; }

		/// <summary>
		/// Milliseconds between TimeSent and the reply, or a negative sentinel. It stays 0 until a
		/// setter runs.
		/// </summary>
		public float Latency { get; private set; }

		public bool IsTimeout {
			get {
				return Latency == -1;
			}
		}

		public bool IsNotParticipating {
			get {
				return Latency == -2;
			}
		}

		public bool IsTimeoutOrNotParticipating {
			get {
				return Latency == -1 || Latency == -2;
			}
		}

		public bool IsIgnore {
			get {
				return Latency == -3;
			}
		}

		public string RefusedMessage { get; private set; }

		public string NetworkInterface { get; private set; }

		public long TimeSent { get; private set; }

		public IPacketGeneratorSettings GeneratorSettings { get; set; }

		public long TimeoutTimestamp { get; private set; }

		public bool IsIPv4 {
			get {
				return TargetAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
			}
		}

		public bool IsIPv6 {
			get {
				return TargetAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
			}
		}

		public void SetDidTimeout ()
		{
			ReplyAddress = IPAddress.None;
			Latency = -1;
		}

		public void SetDidTimeout (string msg)
		{
			ReplyAddress = IPAddress.None;
			Latency = -1;
			RefusedMessage = msg;
		}

		public void SetReplyAddress (IPAddress address)
		{
			ReplyAddress = address;
		}

		public void SetSentNow ()
		{
			// The deadline is TimeSent plus Timeout in ticks. For example, a 2 s timeout adds
			// 20,000,000 ticks.
			TimeSent = CoreLib.PcitureSettings.JoinDisk ();
			TimeoutTimestamp = TimeSent + Timeout.Ticks;
		}

		public void SetSentAtDate (DateTime dt, long stopwatchNowTimestamp)
		{
			TimeSent = dt.Ticks;
			// TimeSent takes the date's ticks, but the deadline is counted from the separate
			// stopwatch timestamp.
			TimeoutTimestamp = stopwatchNowTimestamp + Timeout.Ticks;
		}

		public void SetDidReplyNow ()
		{
			// Uses the same JoinDisk clock as SetSentNow. For example, a difference of 150,000
			// ticks gives 15 ms.
			Latency = (float)TimeSpan.FromTicks (CoreLib.PcitureSettings.JoinDisk () - TimeSent).TotalMilliseconds;
		}

		public void SetDidReplyAtDate (DateTime dt)
		{
			// Pairs with SetSentAtDate, since TimeSent must then hold DateTime ticks.
			Latency = (float)TimeSpan.FromTicks (dt.Ticks - TimeSent).TotalMilliseconds;
		}

		public void SetDidReplyAtTimestamp (long timeReceived)
		{
			// timeReceived must use the same tick scale as TimeSent.
			Latency = (float)TimeSpan.FromTicks (timeReceived - TimeSent).TotalMilliseconds;
		}

		public void SetLatency (float latency)
		{
			Latency = latency;
		}

		public void MakeTargetProbe ()
		{
			// After this call, IsTargetProbe returns true.
			Hop = MaxTTL;
		}

		public bool IsTargetProbe {
			get {
				return Hop == MaxTTL;
			}
		}

		public bool IsTargetIP {
			get {
				// Throws if ReplyAddress is still null, that is, before any reply or outcome
				// setter has run.
				return ReplyAddress.Equals (TargetAddress);
			}
		}

		public void SetNotParticipating (string message = null)
		{
			ReplyAddress = IPAddress.None;
			Latency = -2;
			RefusedMessage = message;
		}

		public void SetIgnored ()
		{
			ReplyAddress = IPAddress.None;
			Latency = -3;
		}
	}
}
