/*
 * Sends batches of PacketInformation requests and raises OnPacketResponse with PacketInformation.
 * It has Start, EnsureStarted and Stop calls, a decimal PacketsSent counter, an IsOverScheduled
 * flag and a ThreadPrioritySetter action.
 */
using System;
using CoreLib;
using Utils;

namespace Seldevel.PacketGenerator
{
    public interface IPacketGenerator
    {
        Action ThreadPrioritySetter { get; set; }

        event EventHandler<PacketInformation> OnPacketResponse;

        void SendPackets(params PacketInformation[] packetRequests);

        event ProcessOptions ContextException;

        void Start();

        void EnsureStarted();

        void Stop();

        decimal PacketsSent { get; set; }

        bool IsOverScheduled { get; }
    }
}
